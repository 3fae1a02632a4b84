using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NortaRo.Cleanup.Remover
{
    /// <summary>
    /// The file operations of the clean-up: delete for good, move to a folder, or move to the
    /// Recycle Bin through the Windows shell (the host). Each returns 0 on success or an HRESULT.
    /// </summary>
    public static class FileRemover
    {
        public const uint S_OK = 0;
        public const uint E_FAIL = 0x80004005;

        /// <summary>
        /// The HRESULT of an exception: Win32 errors come as 0x8007xxxx.
        /// </summary>
        public static uint ResultOf(Exception e)
        {
            if (e is FileNotFoundException) return 0x80070002;
            if (e is DirectoryNotFoundException) return 0x80070003;
            if (e is UnauthorizedAccessException) return 0x80070005;
            if (e is PathTooLongException) return 0x800700CE;
            return e.HResult != 0 ? (uint)e.HResult : E_FAIL;
        }

        private static uint Missing(string path, bool isFolder)
        {
            return isFolder ? 0x80070003u : 0x80070002u;
        }

        public static uint DeletePermanently(string path, bool isFolder)
        {
            try
            {
                if (isFolder)
                {
                    if (!Directory.Exists(path)) return Missing(path, true);
                    Directory.Delete(path, true);
                }
                else
                {
                    if (!File.Exists(path)) return Missing(path, false);
                    var attr = File.GetAttributes(path);
                    // A read-only file is deleted too, as the user chose it.
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                    File.Delete(path);
                }
                return S_OK;
            }
            catch (Exception e)
            {
                return ResultOf(e);
            }
        }

        /// <summary>
        /// Moves into destination, keeping the name; a name already taken there is an error
        /// (COPYENGINE_E_ALREADY_EXISTS_*), nothing is overwritten.
        /// </summary>
        public static uint MoveToFolder(string path, bool isFolder, string destination)
        {
            try
            {
                if (isFolder ? !Directory.Exists(path) : !File.Exists(path)) return Missing(path, isFolder);
                if (!Directory.Exists(destination)) return 0x80070003;
                string target = Path.Combine(destination, Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)));
                if (Directory.Exists(target)) return 0x80270008;
                if (File.Exists(target)) return 0x80270005;
                if (isFolder)
                {
                    if (string.Equals(Path.GetPathRoot(Path.GetFullPath(path)), Path.GetPathRoot(Path.GetFullPath(target)), StringComparison.OrdinalIgnoreCase))
                        Directory.Move(path, target);
                    else
                    {
                        CopyFolder(path, target);
                        Directory.Delete(path, true);
                    }
                }
                else
                {
                    File.Move(path, target);
                }
                return S_OK;
            }
            catch (Exception e)
            {
                return ResultOf(e);
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
                File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
            foreach (string d in Directory.GetDirectories(from))
                CopyFolder(d, Path.Combine(to, Path.GetFileName(d)));
        }

        private const uint FO_DELETE = 3;
        private const ushort FOF_SILENT = 0x0004;
        private const ushort FOF_NOCONFIRMATION = 0x0010;
        private const ushort FOF_ALLOWUNDO = 0x0040;
        private const ushort FOF_NOERRORUI = 0x0400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCTW
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public int fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperationW(ref SHFILEOPSTRUCTW lpFileOp);

        public static uint MoveToRecycleBin(string path, bool isFolder)
        {
            if (isFolder ? !Directory.Exists(path) : !File.Exists(path)) return Missing(path, isFolder);
            if (!OperatingSystem.IsWindows()) return 0x80270011;
            try
            {
                var op = new SHFILEOPSTRUCTW
                {
                    wFunc = FO_DELETE,
                    pFrom = Path.GetFullPath(path) + "\0\0",
                    fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
                };
                int rc = SHFileOperationW(ref op);
                if (rc != 0) return rc < 0 ? (uint)rc : 0x80070000u | (uint)(rc & 0xFFFF);
                if (op.fAnyOperationsAborted != 0) return 0x80270000;
                return S_OK;
            }
            catch (Exception e)
            {
                return ResultOf(e);
            }
        }
    }
}
