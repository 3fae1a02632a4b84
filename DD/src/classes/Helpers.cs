using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NortaRo;

namespace DD.classes
{
    /// <summary>Conversions of GDI bitmaps and icons to WPF image sources.</summary>
    public static class ImageExtension
    {
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        public static ImageSource ImageSourceFromBitmap(this System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return null;
            IntPtr handle = bitmap.GetHbitmap();
            try
            {
                var source = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                source.Freeze();
                return source;
            }
            finally
            {
                DeleteObject(handle);
            }
        }

        public static ImageSource Icon2ImageSource(this System.Drawing.Icon icon)
        {
            if (icon == null)
                return null;
            var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
    }

    /// <summary>Shell icons of files, folders and drives (SHGetFileInfo and the shell's image lists).</summary>
    public static class IconReader
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;
        private const uint SHGFI_SMALLICON = 0x1;
        private const uint SHGFI_SYSICONINDEX = 0x4000;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;
        private const int SHIL_EXTRALARGE = 0x2;
        private const int SHIL_JUMBO = 0x4;
        private const int ILD_TRANSPARENT = 0x1;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", EntryPoint = "#727")]
        private static extern int SHGetImageList(int iImageList, ref Guid riid, out IntPtr ppv);

        [DllImport("comctl32.dll")]
        private static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private static System.Drawing.Icon TakeIcon(IntPtr hIcon)
        {
            if (hIcon == IntPtr.Zero)
                return null;
            var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(hIcon).Clone();
            DestroyIcon(hIcon);
            return icon;
        }

        /// <summary>The small (16 px) shell icon of a path.</summary>
        public static System.Drawing.Icon GetPathIcon(string path)
        {
            var info = new SHFILEINFO();
            SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_SMALLICON);
            return TakeIcon(info.hIcon);
        }

        /// <summary>The 48 px shell icon of a path.</summary>
        public static System.Drawing.Icon GetPathExtraLargeIcon(string path)
        {
            return FromImageList(path, 0, false, SHIL_EXTRALARGE);
        }

        /// <summary>The 256 px shell icon of a path.</summary>
        public static System.Drawing.Icon GetPathJumboIcon(string path)
        {
            return FromImageList(path, 0, false, SHIL_JUMBO);
        }

        /// <summary>The 256 px folder icon (of this folder, or of folders in general when it does not exist).</summary>
        public static System.Drawing.Icon GetJumboFolderIcon(string path, bool isFolder)
        {
            return FromImageList(path, isFolder ? FILE_ATTRIBUTE_DIRECTORY : 0, !Directory.Exists(path), SHIL_JUMBO);
        }

        private static System.Drawing.Icon FromImageList(string path, uint attributes, bool byAttributes, int list)
        {
            var info = new SHFILEINFO();
            uint flags = SHGFI_SYSICONINDEX | (byAttributes ? SHGFI_USEFILEATTRIBUTES : 0);
            if (SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(info), flags) == IntPtr.Zero)
                return null;
            var iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
            if (SHGetImageList(list, ref iidImageList, out IntPtr imageList) != 0 || imageList == IntPtr.Zero)
            {
                var large = new SHFILEINFO();
                SHGetFileInfo(path, attributes, ref large, (uint)Marshal.SizeOf(large), SHGFI_ICON | SHGFI_LARGEICON | (byAttributes ? SHGFI_USEFILEATTRIBUTES : 0));
                return TakeIcon(large.hIcon);
            }
            return TakeIcon(ImageList_GetIcon(imageList, info.iIcon, ILD_TRANSPARENT));
        }
    }

    /// <summary>The folder picker.</summary>
    public static class FolderBrowser
    {
        /// <summary>Lets the user choose a folder; null when cancelled.</summary>
        public static string Show(Window owner, string title, string initialPath, string description)
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = description ?? title ?? string.Empty,
                UseDescriptionForTitle = title != null,
                ShowNewFolderButton = true
            };
            if (!string.IsNullOrEmpty(initialPath) && Directory.Exists(initialPath))
                dialog.SelectedPath = initialPath;
            System.Windows.Forms.DialogResult result;
            if (owner != null)
            {
                var handle = new WindowInteropHelper(owner).Handle;
                result = dialog.ShowDialog(new Win32Owner(handle));
            }
            else
            {
                result = dialog.ShowDialog();
            }
            return result == System.Windows.Forms.DialogResult.OK ? dialog.SelectedPath : null;
        }

        private sealed class Win32Owner : System.Windows.Forms.IWin32Window
        {
            public Win32Owner(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }

    /// <summary>Facts about the file systems files are saved to, and the results' sort.</summary>
    public static class FSObjectBase
    {
        /// <summary>The sort of the results: the "LastSort" value the column headers save.</summary>
        public static FolderObjectSort CurrentSort
        {
            get => (FolderObjectSort)RegistryHelper.GetIntValue("LastSort", (int)FolderObjectSort.Name);
            set => RegistryHelper.SaveIntValue((int)value, "LastSort");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>Free bytes of the volume that holds the folder path, a local or a network one
        /// (\\server\share); false when it cannot be read.</summary>
        public static bool DriveFreeBytes(string path, out ulong freeBytes)
        {
            freeBytes = 0;
            try
            {
                // A UNC name must end with a backslash.
                string folder = Path.GetFullPath(path);
                return GetDiskFreeSpaceEx(Path.EndsInDirectorySeparator(folder) ? folder : folder + "\\", out freeBytes, out _, out _);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>True for a FAT volume (no file above 4 GB).</summary>
        public static bool isFAT(string root)
        {
            try
            {
                var drive = new DriveInfo(root);
                return drive.IsReady && drive.DriveFormat.StartsWith("FAT", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The WinSparkle updater (WinSparkle.dll beside the program).</summary>
    public static class WinSparkle
    {
        [DllImport("WinSparkle.dll", EntryPoint = "win_sparkle_check_update_with_ui", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CheckWithUi();

        [DllImport("WinSparkle.dll", EntryPoint = "win_sparkle_check_update_without_ui", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CheckWithoutUi();

        [DllImport("WinSparkle.dll", EntryPoint = "win_sparkle_init", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Init();

        private static bool initialized;

        private static bool Ensure()
        {
            if (initialized)
                return true;
            try
            {
                Init();
                initialized = true;
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException)
            {
                Logger.Info("WinSparkle not available: {0}", ex.Message);
            }
            return initialized;
        }

        /// <summary>Checks for an update and shows WinSparkle's window.</summary>
        public static void win_sparkle_check_update_with_ui()
        {
            if (Ensure())
                CheckWithUi();
        }

        /// <summary>
        /// Checks for an update; WinSparkle asks only when one is found. Skipped when the
        /// preference "CheckForUpdates" is off (on when never saved).
        /// </summary>
        public static void win_sparkle_check_update_without_ui()
        {
            if (RegistryHelper.GetIntValue("CheckForUpdates", 1) != 0 && Ensure())
                CheckWithoutUi();
        }
    }

    /// <summary>A S.M.A.R.T. attribute as the attribute lists show it.</summary>
    public class SmartAttributeWrapper
    {
        private static readonly Dictionary<byte, string> Names = new Dictionary<byte, string>
        {
            { 1, "Raw Read Error Rate" }, { 2, "Throughput Performance" }, { 3, "Spin-Up Time" },
            { 4, "Start/Stop Count" }, { 5, "Reallocated Sectors Count" }, { 7, "Seek Error Rate" },
            { 8, "Seek Time Performance" }, { 9, "Power-On Hours" }, { 10, "Spin Retry Count" },
            { 11, "Calibration Retry Count" }, { 12, "Power Cycle Count" }, { 170, "Available Reserved Space" },
            { 171, "Program Fail Count" }, { 172, "Erase Fail Count" }, { 173, "Wear Leveling Count" },
            { 174, "Unexpected Power Loss Count" }, { 177, "Wear Range Delta" }, { 179, "Used Reserved Block Count" },
            { 181, "Program Fail Count" }, { 182, "Erase Fail Count" }, { 183, "Runtime Bad Block" },
            { 184, "End-to-End Error" }, { 187, "Reported Uncorrectable Errors" }, { 188, "Command Timeout" },
            { 189, "High Fly Writes" }, { 190, "Airflow Temperature" }, { 191, "G-Sense Error Rate" },
            { 192, "Power-off Retract Count" }, { 193, "Load/Unload Cycle Count" }, { 194, "Temperature" },
            { 195, "Hardware ECC Recovered" }, { 196, "Reallocation Event Count" }, { 197, "Current Pending Sector Count" },
            { 198, "Uncorrectable Sector Count" }, { 199, "UltraDMA CRC Error Count" }, { 200, "Write Error Rate" },
            { 231, "SSD Life Left" }, { 232, "Available Reserved Space" }, { 233, "Media Wearout Indicator" },
            { 241, "Total LBAs Written" }, { 242, "Total LBAs Read" }
        };

        public SmartInfoAttribute Attribute { get; set; }
        public DiskInfo dInfo { get; set; }

        /// <summary>The attribute's threshold, when the drive reported one.</summary>
        public byte? Threshold { get; set; }

        public byte Id => Attribute?.Id ?? 0;
        public string AttributeName => Attribute == null ? string.Empty : (Names.TryGetValue(Attribute.Id, out var n) ? n : "Vendor Specific");
        public byte CurrentValue => Attribute?.CurrentValue ?? 0;
        public string ThresholdValue => Threshold?.ToString() ?? Attribute?.BadValue.ToString() ?? string.Empty;
        public uint Value => Attribute?.RawDECValue ?? 0;
        public string Flag => Attribute == null ? string.Empty : "0x" + Attribute.StatusFlags.ToString("X4");

        public string StatusFlagsStrValue
        {
            get
            {
                if (Attribute == null)
                    return string.Empty;
                var status = Attribute.Status;
                if (status == SmartStatus.Good)
                    return "OK";
                if (status == SmartStatus.Warning)
                    return "Warning";
                if (status == SmartStatus.Critical)
                    return "Critical";
                if (status == SmartStatus.Bad)
                    return "Bad";
                return "Unknown";
            }
        }
    }

    /// <summary>A ListView whose GridView headers show the sorted column.</summary>
    public class BaseListView : ListView
    {
        public System.ComponentModel.ListSortDirection SortDirection { get; set; } = System.ComponentModel.ListSortDirection.Ascending;

        public void SetSort(GridView view, int index)
        {
            if (view == null)
                return;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                var column = view.Columns[i];
                string text = (column.Header as string ?? (column.Header as GridViewColumnHeader)?.Content as string ?? string.Empty).TrimEnd(' ', '\u25B4', '\u25BE');
                string header = i == index ? text + (SortDirection == System.ComponentModel.ListSortDirection.Ascending ? " \u25B4" : " \u25BE") : text;
                if (column.Header is GridViewColumnHeader h)
                    h.Content = header;
                else
                    column.Header = header;
            }
        }
    }

    /// <summary>A toggle button showing an image and a caption (the removal methods).</summary>
    public class ImageTButton : ToggleButton
    {
        public ImageSource Image { get; set; }
    }

    /// <summary>Helpers for found files.</summary>
    public static class AbstractFSObjectExtension
    {
        private static readonly Dictionary<AbstractFSObject, ImageSource> thumbs = new Dictionary<AbstractFSObject, ImageSource>();

        /// <summary>The file's preview image, kept until ClearThumbCache.</summary>
        public static ImageSource GetThumb(this AbstractFSObject o)
        {
            if (o == null)
                return null;
            lock (thumbs)
            {
                if (thumbs.TryGetValue(o, out var image))
                    return image;
            }
            var preview = o.GetPreview(out _);
            lock (thumbs)
                thumbs[o] = preview;
            return preview;
        }

        /// <summary>Forgets the previews of the results (a new scan, the session closed).</summary>
        public static void ClearThumbCache()
        {
            lock (thumbs)
                thumbs.Clear();
        }
    }
}
