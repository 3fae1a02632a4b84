/*
 * Static string helpers for labels and file names. They collapse space runs, reject runs of
 * question marks, trim and bound length, put names in file-name form and join text with an
 * ellipsis. The shorter normalizeString overloads all forward to the five-argument version with
 * defaults. normalizeFileName uses it with bounds 128 and 3 and without trimming or space
 * collapsing.
 */
using NortaRo.Extensions;
using System;
using System.Linq;

namespace NortaRo
{
    internal partial class Labeling
    {
        /// <summary>
        /// Null or empty input gives null, and a single character, even "\r", is returned
        /// unchanged. Carriage returns become spaces, then double spaces are halved until the
        /// length stops shrinking. For example, "a\r\r  b" becomes "a    b", then "a  b", then "a
        /// b". Tabs and "\n" are left alone.
        /// </summary>
        public static string normalizeSpaces(string input)
        {
            if (String.IsNullOrEmpty(input))
            {
                return null;
            }
            else
            {
                int previousSize = input.Length;
                if (previousSize < 2)
                {
                    return input;
                }
                else
                {
                    string spacedResult = input.Replace("\r", " ");
                    spacedResult = spacedResult.Replace("  ", " ");

                    int currentSize = spacedResult.Length; //First replacement,

                    // previousSize still holds the original length and CR replacement keeps the
                    // length, so equality here means no double space was found.
                    if (previousSize == currentSize)
                    {
                        return spacedResult;
                    }
                    else
                    {
                        do
                        {
                            previousSize = currentSize;// Keep trying
                            spacedResult = spacedResult.Replace("  ", " ");
                            currentSize = spacedResult.Length;
                        } while (previousSize != currentSize);
                        return spacedResult;
                    }
                }
            }
        }

        /// <summary>
        /// True when the text has no run of four '?'. A null input throws.
        /// </summary>
        public static bool validateByQuestionMark(string input)
        {
            return !input.Contains("????");
        }

        /// <summary>
        /// Checks in order: minimum on the raw length, trim, minimum again, collapse spaces,
        /// minimum again, then truncate. A bound of zero or less is disabled. Truncation keeps
        /// maxSize-1 characters, so maxSize 10 on 15 characters leaves 9.
        /// </summary>
        public static string normalizeString(string input, int maxSize, int minSize, bool trim, bool spaces)
        {
            if (input == null)
            {
                return null;
            }
            else
            {
                string normalized;
                int length = input.Length;
                if (minSize > 0 && length < minSize)
                {
                    return null;
                }
                if (trim)
                {
                    normalized = input.Trim();
                }
                else {
                    normalized = input;
                }
                if (minSize > 0 && normalized.Length < minSize)
                {
                    return null;
                }else if (spaces)
                {
                    normalized = normalizeSpaces(normalized);
                }
                if (normalized == null || minSize > 0 && normalized.Length < minSize)
                {
                    return null;
                }else if (maxSize > 0 && normalized.Length > maxSize)
                {
                    normalized = normalized.Substring(0, maxSize - 1);
                }

                return normalized;
            }
        }

        /// <summary>
        /// Defaults: collapse spaces.
        /// </summary>
        public static string normalizeString(string input, int maxSize, int minSize, bool trim)
        {
            return normalizeString(input, maxSize, minSize, trim, true);
        }

        /// <summary>
        /// Defaults: trim and collapse spaces.
        /// </summary>
        public static string normalizeString(string input, int maxSize, int minSize)
        {
            return normalizeString(input, maxSize, minSize, true, true);
        }

        /// <summary>
        /// Defaults: no minimum, trim and collapse spaces.
        /// </summary>
        public static string normalizeString(string input, int maxSize)
        {
            return normalizeString(input, maxSize, 0, true, true);
        }

        /// <summary>
        /// Defaults: no bounds, trim and collapse spaces.
        /// </summary>
        public static string normalizeString(string input)
        {
            return normalizeString(input, 0, 0, true, true);
        }

        /// <summary>
        /// Names under 3 characters give null. A name over 128 is cut to 127 by normalizeString and
        /// then gains '_' to reach 128, while exactly 128 has its last character replaced by '_'.
        /// For example, "clip/01" becomes "clip-01_".
        /// </summary>
        public static string normalizeFileName(string fileName)
        {
            string name = normalizeString(fileName, 128, 3, false, false); //All file names are normalized to no larger than 128 characters
            if (name != null)
            {
                name = name.Replace('/', '-');
                if (name.Length == 128 && !name.EndsWith("_"))
                {
                    Char chr = '_'; //We like how it looks with an underscore at the end
                    name = name.Substring(0, name.Length - 1) + chr;
                }
                else if (name.Length < 128 && !name.EndsWith("_"))
                {
                    name += '_';
                }
                return name;
            }
            else {
                return null;
            }
        }

        public unsafe static string getStringSafe(void* str_pos, uint ar_size)
        {
            return getStringSafe(str_pos, ar_size, null);
        }

        /// <summary>
        /// When input, one separator and toAdd exceed maxLength, the separator is dropped and the
        /// input is cut so that input, "..." and toAdd total exactly maxLength. For example,
        /// "abcdefghij" plus "xyz" at 10 gives "abcd...xyz". maxLength must be at least
        /// toAdd.Length+3, or Substring throws.
        /// </summary>
        public static string addStringWithEllipsis(string input, string toAdd, char separator, int maxLength)
        {
            int newLength = input.Length + toAdd.Length + 1;
            if (newLength > maxLength)
            {
                int subInputSize = input.Length + ((maxLength - newLength) - 2);
                return input.Substring(0, subInputSize) + "..." + toAdd;
            }
            else {
                return input + separator + toAdd;
            }
        }

    }
}
