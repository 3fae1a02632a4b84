// Namespaces and static classes of the module that the files name in using directives. Most of
// them hold nothing the translated files use; NortaRo.Extensions holds the string extension the
// deep scanners call.
using System;

namespace NortaRo.API
{
    /// <summary>A directory of the recovery API.</summary>
    class directory { }

    /// <summary>A member (entry) of a recovery API directory.</summary>
    class member { }

    /// <summary>The recovery API's functions.</summary>
    static class Recover { }
}

namespace NortaRo
{
    static class Strings { }

    static class Settings { }

    static class DiskExplorer { }

    static class DDUtils { }

    static class DC { }

    static class MyPaths { }

    static class Miscellaneous { }

    static class P2Tools { }

    static class Object1 { }

    static class FileSearch { }

    static class IOBuffer { }

    /// <summary>The kernel32 directory-walk functions (FindFirstFile and its kin).</summary>
    static partial class Kernel32_Methods { }
}

namespace NortaRo.Extensions
{
    static class StringExtensions
    {
        /// <summary>
        /// Whether a name read from file contents can serve as a file name: not blank, and free of
        /// control characters and of the replacement character that undecodable bytes turn into.
        /// </summary>
        internal static bool isFileNameValid(this string name)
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
