using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace NortaRo
{
    internal partial class Labeling
    {
        // The metadata slots the carvers fill for makeFileName; the numbers are those of MetaInfo.
        public const ushort META_TITLE = (ushort)MetaInfo.Title;
        public const ushort META_HEAD = (ushort)MetaInfo.Head;
        public const ushort META_MAKE = (ushort)MetaInfo.Make;
        public const ushort META_MODEL = (ushort)MetaInfo.Model;
        public const ushort META_BLURB = (ushort)MetaInfo.Description;
        public const ushort META_CREATOR = (ushort)MetaInfo.Creator;
        public const ushort META_DATE = (ushort)MetaInfo.Date;
        public const ushort META_DOCUMENTNAME = (ushort)MetaInfo.DocName;
        public const ushort META_TIMECODE = (ushort)MetaInfo.TimeCode;
        public const ushort META_WIDTH = (ushort)MetaInfo.Width;
        public const ushort META_HEIGHT = (ushort)MetaInfo.Height;

        /// <summary>
        /// The longest name makeFileName builds, before the found file's extension.
        /// </summary>
        public const int MaxNameLength = 128;

        private static string metaString(Dictionary<ushort, object> meta, ushort key)
        {
            if (!meta.TryGetValue(key, out object v) || v == null)
                return null;
            string s = v as string ?? Convert.ToString(v, CultureInfo.InvariantCulture);
            s = normalizeString(s, MaxNameLength, 1, true, true);
            if (s == null || !validateByQuestionMark(s))
                return null;
            return s;
        }

        /// <summary>
        /// A file name from a found file's metadata: the date first ("2021-03-04 10-20-30"), then
        /// the title (or document name, head line or description), the author, the camera make and
        /// model and the picture size, joined by " - " and kept under MaxNameLength characters.
        /// Null when the metadata holds none of these.
        /// </summary>
        public static string makeFileName(Dictionary<ushort, object> meta)
        {
            if (meta == null || meta.Count == 0)
                return null;

            var parts = new List<string>();
            if (meta.TryGetValue(META_DATE, out object d) && d is DateTime date)
                parts.Add(date.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture));

            string title = metaString(meta, META_TITLE) ?? metaString(meta, META_DOCUMENTNAME)
                ?? metaString(meta, META_HEAD) ?? metaString(meta, META_BLURB);
            if (title != null)
                parts.Add(title);

            string creator = metaString(meta, META_CREATOR);
            if (creator != null)
                parts.Add(creator);

            string make = metaString(meta, META_MAKE);
            string model = metaString(meta, META_MODEL);
            if (make != null && model != null && model.StartsWith(make, StringComparison.OrdinalIgnoreCase))
                make = null;
            string camera = make != null && model != null ? make + " " + model : make ?? model;
            if (camera != null)
                parts.Add(camera);

            if (meta.TryGetValue(META_WIDTH, out object w) && meta.TryGetValue(META_HEIGHT, out object h))
            {
                ulong wi = Convert.ToUInt64(w, CultureInfo.InvariantCulture);
                ulong hi = Convert.ToUInt64(h, CultureInfo.InvariantCulture);
                if (wi > 0 && hi > 0)
                    parts.Add(wi + "x" + hi);
            }

            if (parts.Count == 0)
                return null;

            string name = parts[0];
            for (int i = 1; i < parts.Count; i++)
            {
                if (name.Length + 3 + parts[i].Length > MaxNameLength)
                    break;
                name = name + " - " + parts[i];
            }
            if (name.Length > MaxNameLength)
                name = name.Substring(0, MaxNameLength);
            return name;
        }

        /// <summary>
        /// Joins two parts with a space, shortening the first with "..." past MaxNameLength.
        /// </summary>
        public static string addStringWithEllipsis(string input, string toAdd)
        {
            return addStringWithEllipsis(input, toAdd, ' ', MaxNameLength);
        }

        /// <summary>
        /// Reads a text of at most ar_size bytes that may end early with a zero byte, decoding it
        /// with encoding (UTF-8 when null; Latin-1 when the bytes are not valid UTF-8). Returns the
        /// normalized text, or null when nothing printable is there.
        /// </summary>
        public unsafe static string getStringSafe(void* str_pos, uint ar_size, Encoding encoding)
        {
            if (str_pos == null || ar_size == 0)
                return null;
            byte* p = (byte*)str_pos;
            int len = 0;
            while ((uint)len < ar_size && p[len] != 0)
                len++;
            if (len == 0)
                return null;
            var bytes = new ReadOnlySpan<byte>(p, len);
            string s;
            if (encoding != null)
            {
                s = encoding.GetString(bytes);
            }
            else
            {
                try
                {
                    s = new UTF8Encoding(false, true).GetString(bytes);
                }
                catch (DecoderFallbackException)
                {
                    s = Encoding.Latin1.GetString(bytes);
                }
            }
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                sb.Append(char.IsControl(c) ? ' ' : c);
            return normalizeString(sb.ToString());
        }

        private static readonly string[] dateFormats =
        {
            "yyyy:MM:dd HH:mm:ss", "yyyy:MM:dd HH:mm:sszzz", "yyyy:MM:dd HH:mm", "yyyy:MM:dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mm:ssK", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mmK",
            "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd",
            "yyyyMMddHHmmss", "yyyyMMddTHHmmss", "yyyyMMdd",
            "ddd MMM d HH:mm:ss yyyy", "ddd MMM dd HH:mm:ss yyyy",
            "ddd, dd MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss zzz",
            "D:yyyyMMddHHmmss", "'D:'yyyyMMddHHmmss", "yyyy"
        };

        /// <summary>
        /// A date from the text forms files keep dates in (EXIF "2021:03:04 10:20:30", ISO 8601,
        /// RFC 1123, PDF "D:20210304102030"...), boxed; null when the text is not a date or the
        /// date is before 1970 or after 2100.
        /// </summary>
        public static ValueType getDateTimeFromString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            string s = text.Trim().TrimEnd('\0').Trim();
            if (s.StartsWith("D:") && s.Length >= 16)
                s = s.Substring(2, 14);
            DateTime dt;
            if (!DateTime.TryParseExact(s, dateFormats, CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
            {
                if (s.Length < 8 || !DateTime.TryParse(s, CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                    return null;
            }
            if (dt.Year < 1970 || dt.Year > 2100)
                return null;
            return dt;
        }

        /// <summary>
        /// The date of an IPTC record: date "CCYYMMDD" and time "HHMMSS" with an optional "+HHMM"
        /// zone; null when either does not parse.
        /// </summary>
        public static ValueType getDateTimeFromIptcDateAndTime(string date, string time)
        {
            if (date == null || time == null)
                return null;
            date = date.Trim().TrimEnd('\0');
            time = time.Trim().TrimEnd('\0');
            if (date.Length < 8 || time.Length < 6)
                return null;
            if (!DateTime.TryParseExact(date.Substring(0, 8) + time.Substring(0, 6), "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                return null;
            if (time.Length >= 11 && (time[6] == '+' || time[6] == '-')
                && int.TryParse(time.Substring(7, 2), out int zh) && int.TryParse(time.Substring(9, 2), out int zm))
            {
                var offset = new TimeSpan(zh, zm, 0);
                dt = time[6] == '+' ? dt - offset : dt + offset;
            }
            if (dt.Year < 1970 || dt.Year > 2100)
                return null;
            return dt;
        }
    }
}
