using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// The Windows file walk: FindFirstFileExW / FindNextFileW over one folder at a time, giving
    /// each entry as a Win32_Find_Data. Where kernel32 is not there (another OS), the same entries
    /// come from System.IO.
    /// </summary>
    public static partial class Kernel32_Methods
    {
        private const int FindExInfoBasic = 1;
        private const int FindExSearchNameMatch = 0;
        private const int FIND_FIRST_EX_LARGE_FETCH = 2;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WIN32_FIND_DATAW
        {
            public uint dwFileAttributes;
            // FILETIMEs are two DWORDs each, so they sit at offset 4 with no 8-byte padding.
            public uint ftCreationTimeLow;
            public uint ftCreationTimeHigh;
            public uint ftLastAccessTimeLow;
            public uint ftLastAccessTimeHigh;
            public uint ftLastWriteTimeLow;
            public uint ftLastWriteTimeHigh;
            public uint nFileSizeHigh;
            public uint nFileSizeLow;
            public uint dwReserved0;
            public uint dwReserved1;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string cFileName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr FindFirstFileExW(string lpFileName, int fInfoLevelId, out WIN32_FIND_DATAW lpFindFileData, int fSearchOp, IntPtr lpSearchFilter, int dwAdditionalFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool FindNextFileW(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Lists the entries of one folder (without "." and ".."); the error is the Win32 error
        /// code, 0 when the folder was read.
        /// </summary>
        public static List<Win32_Find_Data> FindEntries(string folder, out uint error)
        {
            var result = new List<Win32_Find_Data>();
            error = 0;
            if (!OperatingSystem.IsWindows())
            {
                return FindEntriesManaged(folder, out error);
            }
            string pattern = folder.StartsWith(@"\\?\") ? Path.Combine(folder, "*") : @"\\?\" + Path.Combine(Path.GetFullPath(folder), "*");
            WIN32_FIND_DATAW data;
            IntPtr h = FindFirstFileExW(pattern, FindExInfoBasic, out data, FindExSearchNameMatch, IntPtr.Zero, FIND_FIRST_EX_LARGE_FETCH);
            if (h == INVALID_HANDLE_VALUE)
            {
                error = (uint)Marshal.GetLastWin32Error();
                return result;
            }
            try
            {
                do
                {
                    if (data.cFileName == "." || data.cFileName == "..")
                    {
                        continue;
                    }
                    var entry = new Win32_Find_Data();
                    entry.name = data.cFileName;
                    entry.attr = (FileAttributes)data.dwFileAttributes;
                    entry.size = ((ulong)data.nFileSizeHigh << 32) | data.nFileSizeLow;
                    entry.ftLastWriteTime = DateTime.FromFileTimeUtc((long)(((ulong)data.ftLastWriteTimeHigh << 32) | data.ftLastWriteTimeLow));
                    entry.dwReserved0 = data.dwReserved0;
                    result.Add(entry);
                }
                while (FindNextFileW(h, out data));
            }
            finally
            {
                FindClose(h);
            }
            return result;
        }

        private static List<Win32_Find_Data> FindEntriesManaged(string folder, out uint error)
        {
            var result = new List<Win32_Find_Data>();
            error = 0;
            try
            {
                var options = new EnumerationOptions { IgnoreInaccessible = false, AttributesToSkip = 0, RecurseSubdirectories = false, ReturnSpecialDirectories = false };
                foreach (FileSystemInfo info in new DirectoryInfo(folder).EnumerateFileSystemInfos("*", options))
                {
                    var entry = new Win32_Find_Data();
                    entry.name = info.Name;
                    entry.attr = info.Attributes;
                    entry.size = info is FileInfo fi ? (ulong)fi.Length : 0;
                    entry.ftLastWriteTime = info.LastWriteTimeUtc;
                    // A link is reported with the symbolic-link reparse tag, as FindFirstFileEx does.
                    entry.dwReserved0 = info.LinkTarget != null ? 0xA000000Cu : 0u;
                    if (info.LinkTarget != null) entry.attr |= FileAttributes.ReparsePoint;
                    result.Add(entry);
                }
            }
            catch (UnauthorizedAccessException)
            {
                error = 5;
            }
            catch (DirectoryNotFoundException)
            {
                error = 3;
            }
            catch (IOException e)
            {
                error = (uint)(e.HResult & 0xFFFF);
                if (error == 0) error = 0x1F;
            }
            return result;
        }
    }
}
