using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// The iOS sources of the disk list and their scan: local backups (IdevBackup.Discover, or a
    /// folder the user picks) and attached devices (IdevDetector), each as a DiskInfo whose
    /// extraInfo holds the source's details; run scans one with IdevMaster into a session.
    /// </summary>
    public static class IdevSources
    {
        public const string ExtraIdevInfoKey = "ExtraIdevInfo";
        public const string ExtraIdevDeviceKey = "ExtraIdevDevice";

        private static IdevDetector m_detector;
        private static readonly object m_lock = new object();

        private static DiskInfo diskFor(NSDictionary info, DiskType type, string uidSource)
        {
            var disk = new DiskInfo();
            disk.diskType = type;
            NSObject v;
            disk.label = info.TryGetValue("displayName", out v) ? v.ToString() : "iOS";
            if (info.TryGetValue("serialNumber", out v)) disk.serial = v.ToString();
            if (info.TryGetValue("path", out v)) disk.DevicePath = v.ToString();
            disk.bus = type == DiskType.DTIOS ? "USB" : "Backup";
            disk.vendor = "Apple";
            disk.diskUID = DisksEnumerator.uidFor(uidSource, 0);
            disk.extraInfo[ExtraIdevInfoKey] = info;
            return disk;
        }

        /// <summary>
        /// The backups found in the usual backup folders, as disks (not yet added to the list).
        /// </summary>
        public static List<DiskInfo> backupDisks()
        {
            var found = IdevBackup.Discover(new Dictionary<string, NSDictionary>());
            return found.Select(pair => diskFor(pair.Value, DiskType.DTIOSBackup, pair.Key)).ToList();
        }

        /// <summary>
        /// Adds the backups found that the list does not hold yet.
        /// </summary>
        public static void addBackups()
        {
            foreach (DiskInfo disk in backupDisks())
            {
                if (DisksEnumerator.shared.getDiskByUID(disk.diskUID) == null)
                    DisksEnumerator.shared._addDisk(disk);
            }
        }

        /// <summary>
        /// A backup folder the user picked; throws when it holds no backup.
        /// </summary>
        public static DiskInfo customBackupDisk(string path)
        {
            NSDictionary info = IdevBackup.InfoForFolder(path, true);
            return diskFor(info, DiskType.DTCustomIOSBackup, Path.GetFullPath(path));
        }

        /// <summary>
        /// Starts watching for devices: an attached device is added to the list, a detached one
        /// removed.
        /// </summary>
        public static void watch()
        {
            lock (m_lock)
            {
                if (m_detector != null) return;
                m_detector = new IdevDetector();
                m_detector.OnAttach += onAttach;
                m_detector.OnDetach += onDetach;
                m_detector.Watch();
            }
        }

        public static void stop()
        {
            lock (m_lock)
            {
                if (m_detector == null) return;
                m_detector.Cancel();
                m_detector.Dispose();
                m_detector = null;
            }
        }

        private static void onAttach(string udid, NSDictionary info, nint amDevice)
        {
            if (string.IsNullOrEmpty(udid)) return;
            if (deviceDisk(udid) != null) return;
            DiskInfo disk = diskFor(info, DiskType.DTIOS, "ios-device:" + udid);
            disk.extraInfo[ExtraIdevDeviceKey] = new IdevDeviceHandle(amDevice);
            DisksEnumerator.shared._addDisk(disk);
        }

        private static void onDetach(string udid)
        {
            DiskInfo disk = deviceDisk(udid);
            if (disk == null) return;
            object handle;
            if (disk.extraInfo.TryRemove(ExtraIdevDeviceKey, out handle))
                ((IdevDeviceHandle)handle).Dispose();
            DisksEnumerator.shared._DetachDisk(disk);
        }

        private static DiskInfo deviceDisk(string udid)
        {
            foreach (DiskInfo d in DisksEnumerator.shared.disks())
            {
                object info;
                NSObject u;
                if (d.diskType == DiskType.DTIOS && d.extraInfo.TryGetValue(ExtraIdevInfoKey, out info)
                    && info is NSDictionary dict && dict.TryGetValue("udid", out u) && u.ToString() == udid)
                    return d;
            }
            return null;
        }

        public static bool isIdevDisk(DiskInfo disk)
        {
            return disk != null && disk.extraInfo != null && disk.extraInfo.ContainsKey(ExtraIdevInfoKey);
        }

        /// <summary>
        /// Scans an iOS source into the session: asks for the backup password while the backup
        /// wants one (an empty answer stops), then adds every found item under its group folder.
        /// An error goes to e.Result.
        /// </summary>
        internal static void run(Scanner scanner, DiskInfo disk, ScannerRezult sc, DoWorkEventArgs e)
        {
            object infoObj, handleObj;
            if (!disk.extraInfo.TryGetValue(ExtraIdevInfoKey, out infoObj) || !(infoObj is NSDictionary info))
            {
                e.Result = "Error: not an iOS source";
                return;
            }
            if (!IdevModule.IsReady) IdevModule.Initialize(null);

            var master = new IdevMaster();
            master.WorkspacePath = IdevModule.WorkspacePath;
            master.AFCCookie = IdevAfcRestorer.Cookie;
            if (disk.diskType == DiskType.DTIOS)
            {
                disk.extraInfo.TryGetValue(ExtraIdevDeviceKey, out handleObj);
                master.OpenWithDevice(info, handleObj as IdevDeviceHandle);
                AbstractRestorer.register(IdevAfcRestorer.Cookie, new IdevAfcRestorer(handleObj as IdevDeviceHandle, null));
            }
            else
            {
                master.OpenWithBackup(info);
                AbstractRestorer.register(IdevAfcRestorer.Cookie, new IdevAfcRestorer());
            }

            NSObject udidObj;
            string udid = info.TryGetValue("udid", out udidObj) ? udidObj.ToString() : disk.diskUID;
            var workflow = new IdevPasswordWorkflow();
            workflow.LoadFromVault(udid);
            var files = new List<AbstractFSObject>();
            IdevPacemaker pacemaker = null;
            if (disk.diskType == DiskType.DTIOS)
            {
                pacemaker = new IdevPacemaker(sc, udid, master.m_amDevice);
                pacemaker.Watch();
            }
            try
            {
                while (true)
                {
                    try
                    {
                        master.Process(files);
                        break;
                    }
                    catch (IdevException ex) when (ex.Code == IdevErrorCode.PasswordRequired || ex.Code == IdevErrorCode.WrongPassword)
                    {
                        string password = scanner.askPassword != null ? workflow.AskForBackupPassword(scanner, disk) : null;
                        if (string.IsNullOrEmpty(password) || scanner.isCancelled)
                        {
                            e.Result = ex.Code == IdevErrorCode.WrongPassword ? "Error: wrong backup password" : "Error: the backup is encrypted";
                            return;
                        }
                        master.Password = password;
                    }
                }
                workflow.SaveIntoVault(udid);
            }
            catch (IdevException ex)
            {
                e.Result = "Error: " + ex.ToString();
                return;
            }
            finally
            {
                pacemaker?.Dispose();
                master.Close();
            }

            // Into the session as every scan's finds go: its list of all files (which recovery
            // reads), its database and counts, and the folder tree, where the found items stand
            // under their own groups ("\Messages\..."), in no category folder.
            sc.categoryPrefixes[FileCategory.deep] = "";
            SessionManager.shared._processList(files);
            Logger.Info("[iOS] {0} items found in {1}.", files.Count, disk.label);
        }
    }
}
