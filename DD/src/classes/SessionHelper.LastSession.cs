using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NortaRo;

namespace DD.classes
{
	/// <summary>
	/// The last session of each disk, found among the recent sessions (RecentSessions records,
	/// matched by DiskUID).
	/// </summary>
	public partial class SessionHelper
	{
		/// <summary>The newest session file of the disk that still exists; null when there is none.</summary>
		public static string GetLastSessionPath(string diskUID) {
			if (string.IsNullOrEmpty(diskUID))
				return null;
			var last = LoadLastSessions()
				.Where(s => string.Equals(s.DiskUID, diskUID, StringComparison.InvariantCultureIgnoreCase))
				.OrderByDescending(s => s.DateTime)
				.FirstOrDefault();
			return last?.SessionFile;
		}

		/// <summary>The disk's last session now lives at path (saved elsewhere): its record points there.</summary>
		public static void SaveLastSession(string diskUID, string path) {
			if (string.IsNullOrEmpty(diskUID) || string.IsNullOrEmpty(path))
				return;
			var last = LoadLastSessions()
				.Where(s => string.Equals(s.DiskUID, diskUID, StringComparison.InvariantCultureIgnoreCase))
				.OrderByDescending(s => s.DateTime)
				.FirstOrDefault();
			if (last == null)
				return;
			last.SessionFile = path;
			SaveSession(last);
		}

		/// <summary>
		/// Drops the records whose session files are gone, and the older records of a file that
		/// is recorded twice.
		/// </summary>
		public static void ClearLastSessions() {
			try {
				RegistryKey rkRecent = GetRegKey(recentSessionsPath);
				if (rkRecent == null)
					return;
				var seen = new System.Collections.Generic.Dictionary<string, SessionInfo>(StringComparer.OrdinalIgnoreCase);
				foreach (string uid in rkRecent.GetSubKeyNames()) {
					SessionInfo si;
					using (RegistryKey rkSession = rkRecent.OpenSubKey(uid, false)) {
						si = rkSession == null ? null : GetSessionInfo(rkSession, new SessionInfo { uid = uid });
					}
					if (si == null || si.SessionFile == null || (!File.Exists(si.SessionFile) && !File.Exists(si.AutoSaveFile ?? string.Empty))) {
						rkRecent.DeleteSubKeyTree(uid, false);
						continue;
					}
					si.uid = uid;
					if (seen.TryGetValue(si.SessionFile, out var other)) {
						var older = other.DateTime <= si.DateTime ? other : si;
						rkRecent.DeleteSubKeyTree(older.uid, false);
						seen[si.SessionFile] = ReferenceEquals(older, other) ? si : other;
					}
					else {
						seen[si.SessionFile] = si;
					}
				}
				rkRecent.Close();
			}
			catch (Exception ex) {
				Logger.Info("ClearLastSessions: {0}", ex.Message);
			}
		}
	}
}
