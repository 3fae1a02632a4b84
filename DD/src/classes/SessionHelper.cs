/*
 * Persists recent scan sessions as current-user subkeys named by session uid. Each subkey holds
 * file paths, size, counts, scan type, completion flag, disk type, name and uid, and a binary
 * date. SaveSession writes a SessionInfo, and GetSessionInfo reads one back, returning null when
 * required values are missing or have the wrong type. LoadLastSessions walks every subkey and
 * deletes entries that fail to load or whose file is gone. SaveCurrentSession finds or builds the
 * entry for the current scan file and disk and then calls SaveSession.
 */
using System;
using System.Collections.Generic;
using NortaRo;
using Microsoft.Win32;
using System.IO;

namespace DD.classes
{
	public partial class SessionHelper
	{
		const string CHILDREN_COUNT_KEY = "ChildrenCount";
		const string SIZE_KEY = "Size";
		const string DISK_UID = "DiskUID";
		const string LOST_PARTITION_CNT_KEY = "LostPartitionCount";
		const string SCAN_TYPE_KEY = "ScanType";
		const string SCAN_COMPLETE_KEY = "ScanComplete";
		const string SESSION_DATE_KEY = "SessionDate";
		const string SESSION_SCAN_DATE_KEY = "SessionScanDate";
		const string SESSION_FILE_KEY = "SessionFile";
		const string SESSION_AUTOSAVE_FILE_KEY = "AutoSaveFile";
		const string SESSION_IMG_FILE_KEY = "SessionImgFile";
		const string VOLUME_NAME_KEY = "SessionVolName";
		const string VOLUME_TYPE_KEY = "SessionVolType";

		const string recentSessionsPath = @"Software\RalleRen\Disk Drill\RecentSessions";

		/// <summary>
		/// Same open-or-create logic as RegistryHelper.GetRegKey, but always writable.
		/// </summary>
		static RegistryKey GetRegKey(string keyName) {
			RegistryKey key = Registry.CurrentUser.OpenSubKey(keyName, true);

			if (key == null) {
				key = Registry.CurrentUser.CreateSubKey(keyName);
			}

			return key;
		}

		/// <summary>
		/// CreateSubKey also opens an existing uid subkey, so saving again overwrites values in
		/// place. Optional values are written only when set, so a value from an earlier save stays
		/// if it is now empty. On failure the session subkey is deleted.
		/// </summary>
		public static void SaveSession(SessionInfo si) {
			RegistryKey rkRecent = GetRegKey(recentSessionsPath);
			if (rkRecent != null) {
				RegistryKey rkSession = rkRecent.CreateSubKey(si.uid);
				try {
					rkSession.SetValue(SESSION_FILE_KEY, si.SessionFile);
					if (si.AutoSaveFile != null && si.AutoSaveFile.Length > 0) {
						rkSession.SetValue(SESSION_AUTOSAVE_FILE_KEY, si.AutoSaveFile);
					}

					// These are stored as QWord because GetSessionInfo casts them back to long.
					rkSession.SetValue(SIZE_KEY, si.Size, RegistryValueKind.QWord);
					rkSession.SetValue(CHILDREN_COUNT_KEY, si.ChildrenCount, RegistryValueKind.QWord);
					rkSession.SetValue(LOST_PARTITION_CNT_KEY, si.LostPartitionCount);
					rkSession.SetValue(SCAN_TYPE_KEY, (int)si.ScanType);
					rkSession.SetValue(SCAN_COMPLETE_KEY, si.ScanComplete);
					rkSession.SetValue(VOLUME_TYPE_KEY, (int)si.DiskType);
					long lBinary = si.SessionDateBin;
					// GetSessionInfo reads this back with DateTime.FromBinary.
					rkSession.SetValue(SESSION_DATE_KEY, lBinary, RegistryValueKind.QWord);
					if (si.DiskUID != null) {
						rkSession.SetValue(DISK_UID, si.DiskUID);
					}
					if (si.DeviceImagePath != null && si.DeviceImagePath.Length > 0) {
						rkSession.SetValue(SESSION_IMG_FILE_KEY, si.DeviceImagePath);
					}
					rkSession.SetValue(VOLUME_NAME_KEY, si.DiskName);
				}
				catch (Exception ex) {
					Logger.Info("SaveSession exception: {0}", ex.Message);
					rkRecent.DeleteSubKey(si.uid);
				}
				rkSession.Close();
				rkRecent.Close();
			}
		}

		/// <summary>
		/// Compares path exactly, case-sensitively, against SessionFile and AutoSaveFile of each
		/// subkey, and the first match wins. The result can still be null if GetSessionInfo rejects
		/// that entry.
		/// </summary>
		public static SessionInfo FindSession(string path) {
			RegistryKey rkRecent = GetRegKey(recentSessionsPath);
			if (rkRecent != null) {
				string[] names = rkRecent.GetSubKeyNames();
				foreach (string uid in names) {
					RegistryKey rkSession = rkRecent.OpenSubKey(uid, true);
					SessionInfo si = new SessionInfo();
					if (path == (string)rkSession.GetValue(SESSION_FILE_KEY) || path == (string)rkSession.GetValue(SESSION_AUTOSAVE_FILE_KEY)) {
						si.uid = uid;
						si = GetSessionInfo(rkSession, si);
						return si;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// ScanType acts as the validity marker. The casts need exact kinds: a QWord for
		/// ChildrenCount and a DWORD for LostPartitionCount. ScanComplete was written from a bool
		/// as "True" or "False", which bool.Parse reads. Any mismatch throws and is logged, and the
		/// method returns null.
		/// </summary>
		public static SessionInfo GetSessionInfo(RegistryKey key, SessionInfo si) {
			if (si == null) {
				si = new SessionInfo();
			}

			//get attributes
			try {
				si.SessionFile = (string)key.GetValue(SESSION_FILE_KEY);
				si.AutoSaveFile = (string)key.GetValue(SESSION_AUTOSAVE_FILE_KEY, null);

				if (key.GetValue(SCAN_TYPE_KEY) == null) {
					return null; // exit, not valid at all.
				}

				long lBinary = (long)key.GetValue(SESSION_DATE_KEY, 0);
				// A zero stored date becomes DateTime.MinValue.
				if (lBinary != 0) {
					si.DateTime = DateTime.FromBinary(lBinary);
				}
				else {
					si.DateTime = DateTime.MinValue;
				}

				si.ChildrenCount = (long)key.GetValue(CHILDREN_COUNT_KEY);
				if (key.GetValue(SIZE_KEY) != null) {
					object oVal = key.GetValue(SIZE_KEY, 0);
					// Only a positive long is kept. A size stored as a DWORD reads back as an int
					// and becomes 0.
					if (oVal.GetType() == typeof(long) && ((long)oVal > 0)) {
						si.Size = (ulong)((long)oVal);
					}
					else {
						si.Size = 0;
					}
				}
				si.LostPartitionCount = (int)key.GetValue(LOST_PARTITION_CNT_KEY);
				si.ScanType = (ScanType)key.GetValue(SCAN_TYPE_KEY);
				si.ScanComplete = bool.Parse(key.GetValue(SCAN_COMPLETE_KEY).ToString());
				//disk type (volume type)
				if (key.GetValue(VOLUME_TYPE_KEY) != null) {
					si.DiskType = (DiskType)key.GetValue(VOLUME_TYPE_KEY);
				}
				if (key.GetValue(VOLUME_NAME_KEY) != null) {
					si.DiskName = (string)key.GetValue(VOLUME_NAME_KEY);
				}
				if (key.GetValue(DISK_UID) != null) {
					si.DiskUID = (string)key.GetValue(DISK_UID);
				}
				else {
					si.DiskUID = "";
				}
				if (key.GetValue(SESSION_IMG_FILE_KEY) != null) {
					si.DeviceImagePath = (string)key.GetValue(SESSION_IMG_FILE_KEY);
				}
				else {
					si.DeviceImagePath = "";
				}

				return si;
			}
			catch (Exception ex) {
				Logger.Info("GetSessionInfo exception: {0}", ex.Message);
				return null;
			}
		}

		/// <summary>
		/// The subkey names are fetched before the loop, so deleting entries during the loop is
		/// safe. Entries that fail to parse, or whose session file is missing, are deleted from the
		/// registry.
		/// </summary>
		public static List<SessionInfo> LoadLastSessions() {
			List<SessionInfo> sessions = new List<SessionInfo>();
			RegistryKey rkRecent = GetRegKey(recentSessionsPath);
			if (rkRecent != null) {
				string[] names = rkRecent.GetSubKeyNames();
				foreach (string uid in names) {
					RegistryKey rkSession = rkRecent.OpenSubKey(uid, true);
					SessionInfo si = new SessionInfo();
					si.uid = uid;
					si = GetSessionInfo(rkSession, si);
					rkSession.Close();

					if (si == null || (si != null && si.SessionFile == null)) {
						rkRecent.DeleteSubKey(uid);
						continue;
					}

					try {
						if (si.SessionFile != null && File.Exists(si.SessionFile)) {
							sessions.Add(si);
						}
						else {
							if (si.SessionFile == null) {
								rkRecent.DeleteSubKey(uid);
							}
							else if (Path.GetExtension(si.SessionFile).ToLower() == ".ddwscan") {
								string orgPath = Path.ChangeExtension(si.SessionFile, "ddscan");
								if (File.Exists(orgPath)) {
									si.SessionFile = orgPath;
									SaveSession(si);
									sessions.Add(si);
								}
								else {
									rkRecent.DeleteSubKey(uid);
								}
							}
							else {
								rkRecent.DeleteSubKey(uid);
							}
						}
					}
					catch (Exception ex) {
						// Any exception, for example invalid path characters in Path.GetExtension,
						// deletes the entry.
						rkRecent.DeleteSubKey(uid);
						if (si != null && si.SessionFile != null) {
							Logger.Info("session file: {0}", si.SessionFile);
						}
						Logger.Info("Load session exception: {0}", ex.Message);
					}
				}

				rkRecent.Close();
			}

			return sessions;
		}

		/// <summary>
		/// All errors are ignored, including a uid that no longer exists.
		/// </summary>
		public static void RemoveSession(SessionInfo si) {
			try {
				RegistryKey rkRecent = GetRegKey(recentSessionsPath);
				rkRecent.DeleteSubKey(si.uid);
			}
			catch {
			}
		}

		/// <summary>
		/// The file comes from the session manager's current save filename, or else from the disk's
		/// autosave file. The disk is the selected one, or else the scanner's scanDisk. Nothing is
		/// saved unless both are known and the file exists. A match found by path keeps its uid and
		/// is updated; otherwise a new SessionInfo is built from the disk.
		/// </summary>
		public static void SaveCurrentSession() {
			String fileName = SessionManager.shared.currentSaveFilename;
			DiskInfo curDiskInfo = DisksEnumerator.shared.selected;
			if (curDiskInfo == null) {
				curDiskInfo = Scanner.shared.scanDisk;
			}

			//fall back to the auto saved scan file
			if (fileName == null && curDiskInfo != null && curDiskInfo.autosavedScanFileName != null) {
				fileName = curDiskInfo.autosavedScanFileName;
			}

			if (fileName != null && curDiskInfo != null) {
				if (!File.Exists(fileName)) {
					return;
				}

				SessionInfo si = FindSession(fileName);
				if (si == null) {
					si = new SessionInfo(curDiskInfo);
				}
				else {
					si.UpdateInfo(curDiskInfo);
				}

				// An empty disk name falls back to the volume label.
				if (si.DiskName == null || si.DiskName.Length == 0) {
					if (curDiskInfo.disk.label != null && curDiskInfo.disk.label.Length > 0) {
						si.DiskName = curDiskInfo.disk.label;
					}
				}

				si.SessionFile = fileName;
				// The device path is recorded only for disk images.
				if (curDiskInfo.diskType == DiskType.disk_image && curDiskInfo.DevicePath.Length > 0) {
					si.DeviceImagePath = curDiskInfo.DevicePath;
				}
				si.AutoSaveFile = curDiskInfo.autosavedScanFileName;
				SessionHelper.SaveSession(si);
			}
		}
	}
}
