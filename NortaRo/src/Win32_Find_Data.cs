/*
 * Holds one directory-entry record (last write time, size, name, attributes and a reserved tag
 * value) and offers static tests on FileAttributes flags. A caller fills the properties, then
 * passes attr, and dwReserved0 for links, to the static predicates. clear() resets size, name and
 * the reserved value so an instance can be reused; the constructor calls it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using static NortaRo.Kernel32_Methods;

namespace NortaRo
{
    public class Win32_Find_Data
    {
        DateTime lastWriteTime;
        ulong fileSize;
        string fileName;
        FileAttributes fileAttributes;
        /// <summary>
        /// Holds a reparse tag that IsSymLink compares against ReparseTagType values; it means
        /// nothing unless the ReparsePoint attribute is set.
        /// </summary>
        uint reserved0;

        public Win32_Find_Data()
        {
            clear();
        }

        public void clear()
        {
            fileSize = 0;
            fileName = null;
            reserved0 = 0;
        }

        public DateTime ftLastWriteTime { get => lastWriteTime; set => lastWriteTime = value; }
        public ulong size { get => fileSize; set => fileSize = value; }
        public string name { get => fileName; set => fileName = value; }
        public FileAttributes attr { get => fileAttributes; set => fileAttributes = value; }
        public uint dwReserved0 { get => reserved0; set => reserved0 = value; }

        /// <summary>
        /// Each predicate's result is marshalled as a one-byte boolean for native callers.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsFile(FileAttributes __attr)
        {
            // Anything without the Directory bit counts as a file, including reparse points that
            // are not directories.
            return (__attr & FileAttributes.Directory) == 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsDirectory(FileAttributes __attr)
        {
            return (__attr & FileAttributes.Directory) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsReparsePoint(FileAttributes __attr)
        {
            return (__attr & FileAttributes.ReparsePoint) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsSymLink(FileAttributes __attr, uint dwReserved0)
        {
            // Both symbolic links and mount points count as links, and both need the ReparsePoint
            // bit. A matching tag without that attribute gives false.
            return (__attr & FileAttributes.ReparsePoint) != 0 &&
                ((dwReserved0 == ReparseTagType.SYMLINK ||
                dwReserved0 == ReparseTagType.MOUNT_POINT));
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsCompressed(FileAttributes __attr)
        {
            return (__attr & FileAttributes.Compressed) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsSparseFile(FileAttributes __attr)
        {
            return (__attr & FileAttributes.SparseFile) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsHidden(FileAttributes __attr)
        {
            return (__attr & FileAttributes.Hidden) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsSystem(FileAttributes __attr)
        {
            return (__attr & FileAttributes.System) != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsHiddenSystem(FileAttributes __attr)
        {
            // Both bits must be set: Hidden alone or System alone gives false.
            return (__attr & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsReadOnly(FileAttributes __attr)
        {
            return (__attr & FileAttributes.ReadOnly) != 0;
        }
    }
}
