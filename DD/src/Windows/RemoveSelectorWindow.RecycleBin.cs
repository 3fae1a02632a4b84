using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using NortaRo;

namespace DD.Windows
{
	public partial class RemoveSelectorWindow
	{
		[StructLayout(LayoutKind.Sequential, Pack = 4)]
		private struct SHQUERYRBINFO
		{
			public int cbSize;
			public long i64Size;
			public long i64NumItems;
		}

		[DllImport("shell32.dll", CharSet = CharSet.Unicode)]
		private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		private static extern bool GetVolumeNameForVolumeMountPoint(string lpszVolumeMountPoint, StringBuilder lpszVolumeName, int cchBufferLength);

		/// <summary>
		/// Free room in the Recycle Bin of the drive the clean-up scanned, in bytes: -1 when the
		/// drive has no Recycle Bin (removable drives, or files are deleted at once), 0 when its
		/// size is not known.
		/// </summary>
		private long GetRecycleBinFreeSizeForNodeDrive()
		{
			try
			{
				var scanner = Global.Instance.CleanupScanner;
				string drive = scanner?.scannedDisk?.dInfo?.VolumeDosPath
					?? (scanner?.scannedFolder != null ? Path.GetPathRoot(scanner.scannedFolder.FullPath) : null);
				if (string.IsNullOrEmpty(drive))
					return -1;
				string root = Path.GetPathRoot(drive);
				if (!root.EndsWith("\\"))
					root += "\\";
				if (new DriveInfo(root).DriveType != DriveType.Fixed)
					return -1;

				var volume = new StringBuilder(64);
				if (!GetVolumeNameForVolumeMountPoint(root, volume, volume.Capacity))
					return 0;
				// "\\?\Volume{GUID}\" -> "{GUID}"
				string name = volume.ToString();
				int open = name.IndexOf('{');
				int close = name.IndexOf('}');
				if (open < 0 || close < open)
					return 0;
				string guid = name.Substring(open, close - open + 1);
				using var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\BitBucket\Volume\" + guid);
				if (key == null)
					return 0;
				if (Convert.ToInt32(key.GetValue("NukeOnDelete", 0)) == 1)
					return -1;
				long maxMBytes = Convert.ToInt64(key.GetValue("MaxCapacity", 0));
				if (maxMBytes <= 0)
					return 0;
				var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
				long used = SHQueryRecycleBin(root, ref info) == 0 ? info.i64Size : 0;
				return Math.Max(1, maxMBytes * 1024 * 1024 - used);
			}
			catch (Exception ex)
			{
				Logger.Info("GetRecycleBinFreeSizeForNodeDrive: {0}", ex.Message);
				return 0;
			}
		}
	}
}
