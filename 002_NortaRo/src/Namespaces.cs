// Namespaces and static classes of the module that the files name in using directives. Most of
// them hold nothing the translated files use; NortaRo.Extensions holds the string extension the
// deep scanners call.
using System;

namespace NortaRo.API
{
    /// <summary>A directory of the recovery API.</summary>
    public class directory { }

    /// <summary>A member (entry) of a recovery API directory.</summary>
    public class member { }

    /// <summary>The recovery API's functions.</summary>
    public static class Recover { }
}

namespace NortaRo
{
    public static class Strings { }

    public static class Settings { }

    public static class DiskExplorer { }

    public static class DDUtils { }

    public static class DC { }

    public static class MyPaths { }

    public static class Miscellaneous { }

    public static class P2Tools { }

    public static class Object1 { }

    public static class FileSearch { }

    public static class IOBuffer { }

    /// <summary>The kernel32 directory-walk functions (FindFirstFile and its kin).</summary>
    public static partial class Kernel32_Methods { }
}

namespace NortaRo.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// Whether a name read from file contents can serve as a file name: not blank, and free of
        /// control characters and of the replacement character that undecodable bytes turn into.
        /// </summary>
        public static bool isFileNameValid(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            foreach (char c in name)
            {
                if (char.IsControl(c) || c == '\uFFFD')
                {
                    return false;
                }
            }
            return true;
        }
    }
}

namespace NortaRo.Tree
{
    /// <summary>Marks the folder-tree namespace.</summary>
    internal static class TreeNamespace { }
}

namespace NortaRo.Constants
{
    /// <summary>Marks the constants namespace.</summary>
    internal static class ConstantsNamespace { }
}

namespace k
{
}

namespace j
{
}
