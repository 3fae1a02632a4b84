using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Claunia.PropertyList;
using Microsoft.Win32.SafeHandles;

namespace NortaRo
{
    /// <summary>
    /// Keeps the list of disks (physical disks and their volumes on Windows, attached images, SSH
    /// hosts), tells the host about additions, changes and removals through the callbacks, and
    /// watches for device changes.
    /// </summary>
    public class DisksEnumerator
    {
        public static readonly DisksEnumerator shared = new DisksEnumerator();

        internal static AdminAccess m_AdminAccess = new AdminAccess();

        internal static volatile bool knownSSHsLoadded;

        internal static volatile bool terminated;

        private const string SSHListFileName = "ssh.plist";

        public DiskCallback addedCallback;
        public DiskCallback changedCallback;
        public DiskCallback removedCallback;
        public RawCallback detectionStartCallback;
        public RawCallback detectionEndCallback;

        /// <summary>
        /// The object the user works on; scans, previews and mounts read through it.
        /// </summary>
        public DiskInfo selected;

        /// <summary>
        /// UIDs of the physical disks that a scan switched to read-only.
        /// </summary>
        internal readonly HashSet<string> readOnlyByScanUIDS = new HashSet<string>();

        private readonly List<DiskInfo> _disks = new List<DiskInfo>();
        private readonly object _lock = new object();
        private int _detectionDepth;
        private DeviceChange _watcher;
        private Thread _watchThread;

        /// <summary>
        /// The top-level disks; partitions and volumes are their children.
        /// </summary>
        public DiskInfo[] disks()
        {
            lock (_lock)
            {
                return _disks.ToArray();
            }
        }

        /// <summary>
        /// A disk or any of its descendants with the given UID.
        /// </summary>
        public DiskInfo getDiskByUID(string uid)
        {
            if (String.IsNullOrEmpty(uid))
            {
                return null;
            }
            foreach (var d in disks())
            {
                if (d.diskUID == uid)
                {
                    return d;
                }
                foreach (var c in d.allChildren)
                {
                    if (c.diskUID == uid)
                    {
                        return c;
                    }
                }
            }
            return null;
        }

        internal DiskInfo sshDisk(Uri url)
        {
            if (url == null)
            {
                return null;
            }
            string s = url.ToString();
            return findDisk(d => d.extraInfo != null && d.extraInfo.TryGetValue(DiskInfo.ExtraSSHURLKey, out object u) && s.Equals(u as string, StringComparison.OrdinalIgnoreCase));
        }

        internal DiskInfo diskWithMDNS(string instance)
        {
            if (instance == null)
            {
                return null;
            }
            return findDisk(d => d.extraInfo != null && d.extraInfo.TryGetValue(DiskInfo.ExtraSSHMDNSKey, out object u) && instance == (u as string));
        }

        private DiskInfo findDisk(Func<DiskInfo, bool> match)
        {
            foreach (var d in disks())
            {
                if (match(d))
                {
                    return d;
                }
            }
            return null;
        }

        internal void detectionStart()
        {
            if (Interlocked.Increment(ref _detectionDepth) == 1)
            {
                detectionStartCallback?.Invoke();
            }
        }

        internal void detectionEnd()
        {
            if (Interlocked.Decrement(ref _detectionDepth) == 0)
            {
                detectionEndCallback?.Invoke();
            }
        }

        private void notifyAdded(DiskInfo d)
        {
            var cb = addedCallback;
            if (cb == null)
            {
                return;
            }
            cb(d);
            foreach (var c in d.children)
            {
                notifyAdded(c);
            }
        }

        private void notifyRemoved(DiskInfo d)
        {
            var cb = removedCallback;
            foreach (var c in d.children)
            {
                notifyRemoved(c);
            }
            cb?.Invoke(d);
        }

        /// <summary>
        /// Adds a top-level disk and tells the host about it and its partitions.
        /// </summary>
        internal void _addDisk(DiskInfo d)
        {
            lock (_lock)
            {
                _disks.Add(d);
            }
            notifyAdded(d);
        }

        /// <summary>
        /// Adds one disk that another part (SSH, network) made: a disk without parents joins the
        /// top-level list, a child is already linked to its parent; the host is told about it.
        /// </summary>
        internal void _AttachDisk(DiskInfo d)
        {
            if (d == null)
            {
                return;
            }
            if (d.parents.Length == 0)
            {
                lock (_lock)
                {
                    if (!_disks.Contains(d))
                    {
                        _disks.Add(d);
                    }
                }
            }
            addedCallback?.Invoke(d);
        }

        /// <summary>
        /// Opens a disk image through TSK and adds it with its partitions. Returns the new disk,
        /// the disk already attached from that file, or null when TSK cannot open the file.
        /// </summary>
        public unsafe DiskInfo AttachImage(string path)
        {
            if (String.IsNullOrEmpty(path))
            {
                return null;
            }
            string full = Path.GetFullPath(path);
            foreach (var d in disks())
            {
                if (d.diskType == DiskType.DTOpenedImage && String.Equals(d.DevicePath, full, StringComparison.OrdinalIgnoreCase))
                {
                    return d;
                }
            }
            if (!File.Exists(full))
            {
                Logger.Info("AttachImage: {0} not found", full);
                return null;
            }
            TSK_IMG_INFO* img = Module1.tsk_img_open_path(full, 0);
            if (img == null)
            {
                Logger.Info("AttachImage: {0}: {1}", full, Module1.tsk_error_text());
                return null;
            }
            detectionStart();
            try
            {
                var disk = new DiskInfo();
                disk.imgInfo = img;
                disk.diskType = DiskType.DTOpenedImage;
                disk.DevicePath = full;
                disk.label = Path.GetFileName(full);
                disk.size = (ulong)img->size;
                disk.sectorSize = img->sector_size == 0 ? 512 : (int)img->sector_size;
                disk.physicalNumber = -1;
                disk.diskUID = uidFor(full, img->size);
                disk.isDiskReadonly = true;
                disk._readPartitions();
                _addDisk(disk);
                disk.openSavedBitlockers();
                return disk;
            }
            finally
            {
                detectionEnd();
            }
        }

        internal static string uidFor(string path, long size)
        {
            using (var md5 = MD5.Create())
            {
                var h = md5.ComputeHash(Encoding.UTF8.GetBytes(path.ToLowerInvariant() + "|" + size.ToString()));
                return BitConverter.ToString(h).Replace("-", "");
            }
        }

        /// <summary>
        /// Removes a disk (and its descendants) from the list, tells the host and frees it.
        /// </summary>
        internal void _DetachDisk(DiskInfo disk)
        {
            if (disk == null)
            {
                return;
            }
            bool top;
            lock (_lock)
            {
                top = _disks.Remove(disk);
            }
            if (!top && disk.parents.Length == 0)
            {
                return;
            }
            if (selected == disk || (selected != null && disk.allChildren.Contains(selected)))
            {
                selected = null;
            }
            disk.needRemove = true;
            notifyRemoved(disk);
            disk.removeFromParent();
            release(disk);
        }

        /// <summary>
        /// Closes the file systems and images of a disk and its descendants; children go first,
        /// because they read through the parent's image. The objects themselves stay readable for
        /// screens that still show them; their reads then find nothing.
        /// </summary>
        internal static unsafe void release(DiskInfo d)
        {
            foreach (var c in d.children)
            {
                c.removeFromParent();
                release(c);
            }
            closeFS(d.encfs);
            closeFS(d.fs);
            d.encfs = null;
            d.fs = null;
            d.bitlocker?.Dispose();
            d.bitlocker = null;
            d.FreeTSKData();
            // A container's pool goes after its volumes, which read through it.
            d.pool?.Dispose();
            d.pool = null;
        }

        private static unsafe void closeFS(AbstractFileSystem f)
        {
            if (f != null)
            {
                f.Dispose();
                f.setTskFS(null);
            }
        }

        /// <summary>
        /// Ejects an attached image, an SSH host or a virtual partition the user picked.
        /// </summary>
        public void DetachDisk(DiskInfo disk)
        {
            detectionStart();
            try
            {
                _DetachDisk(disk);
            }
            finally
            {
                detectionEnd();
            }
        }

        /// <summary>
        /// Counts bad blocks that the raw reader met on an image (a DiskBadObject) on its disk.
        /// </summary>
        internal unsafe void _addBadBlock(object state)
        {
            var bad = state as DiskBadObject;
            if (bad == null)
            {
                return;
            }
            TSK_IMG_INFO* img = (TSK_IMG_INFO*)bad.img;
            foreach (var d in disks())
            {
                if (d.imgInfo == img)
                {
                    d.badBlocks += (ulong)bad.count;
                    changedCallback?.Invoke(d);
                    return;
                }
            }
        }

        /// <summary>
        /// Connects to an SSH host and adds its disks; complete gets an error text or the host disk.
        /// </summary>
        public void connectSSH(string host, ushort port, string username, string password, bool save, CompleteDiskCallback complete)
        {
            var connection = SSHConnection.connectionTo(host, port, username, password);
            if (connection == null)
            {
                complete?.Invoke("Wrong connection parameters.", null);
                return;
            }
            var obj = new SSHConnectObjectEx();
            obj.complete = complete;
            obj.connection = connection;
            obj.saveToKeychain = save;
            new Thread(obj._connect) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reconnects a network or SSH host and rebuilds its disks.
        /// </summary>
        public void refreshDisks(DiskInfo disk, CompleteDiskCallback complete)
        {
            object url;
            SSHConnection connection = null;
            if (disk != null && disk.extraInfo.TryGetValue(DiskInfo.ExtraSSHURLKey, out url) && url != null)
            {
                var uri = new Uri(url.ToString());
                // Passwords are stored under the host's URL without the user (see removePassword).
                connection = SSHConnection.connectionTo(uri, SSHConnection.savedPass(new UriBuilder(uri) { UserName = "" }.Uri, Uri.UnescapeDataString(uri.UserInfo)));
                if (connection == null)
                {
                    // No stored password: the host cannot be reconnected.
                    complete?.Invoke("Wrong connection parameters.", null);
                    return;
                }
            }
            if (connection == null)
            {
                // Not a remote host: the local list is read again.
                __enumerate();
                complete?.Invoke(null, disk);
                return;
            }
            var obj = new SSHConnectObjectEx();
            obj.complete = complete;
            obj.connection = connection;
            obj.refreshDisk = disk;
            new Thread(obj._connect) { IsBackground = true }.Start();
        }

        private static string sshListPath()
        {
            var dir = Logger.appDataPath();
            return String.IsNullOrEmpty(dir) ? SSHListFileName : Path.Combine(dir, SSHListFileName);
        }

        /// <summary>
        /// The URLs of the SSH hosts the user chose to remember.
        /// </summary>
        internal static NSArray loadSSHList()
        {
            try
            {
                var path = sshListPath();
                if (File.Exists(path))
                {
                    var a = PropertyListParser.Parse(path) as NSArray;
                    if (a != null)
                    {
                        return a;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("loadSSHList: {0}", e.Message);
            }
            return new NSArray();
        }

        internal static void saveSSHList(NSArray list)
        {
            try
            {
                PropertyListParser.SaveAsXml(list, new FileInfo(sshListPath()));
            }
            catch (Exception e)
            {
                Logger.Info("saveSSHList: {0}", e.Message);
            }
        }

        /// <summary>
        /// Adds a disconnected placeholder for each remembered SSH host, once.
        /// </summary>
        private void _loadKnownSSHs()
        {
            try
            {
                foreach (var o in loadSSHList())
                {
                    var s = o.ToString();
                    Uri uri;
                    if (!Uri.TryCreate(s, UriKind.Absolute, out uri) || sshDisk(uri) != null)
                    {
                        continue;
                    }
                    var d = new DiskInfo();
                    d.diskType = DiskType.DTSSHDisconnected;
                    d.label = uri.Host;
                    d.diskUID = uidFor(s, 0);
                    d.extraInfo[DiskInfo.ExtraSSHURLKey] = s;
                    d.extraInfo[DiskInfo.ExtraSSHIPKey] = uri.Host;
                    d.extraInfo[DiskInfo.ExtraSSHPortKey] = (ushort)(uri.Port <= 0 ? 22 : uri.Port);
                    _addDisk(d);
                }
            }
            finally
            {
                knownSSHsLoadded = true;
            }
        }

        public bool isVaultServiceActive
        {
            get
            {
                var a = m_AdminAccess;
                return a != null && a.DDServ != null && a.DDServ.isConnected();
            }
        }

        /// <summary>
        /// Connects to the protection service again when it is not connected.
        /// </summary>
        public void activateVaultService()
        {
            if (!isVaultServiceActive)
            {
                var old = m_AdminAccess;
                m_AdminAccess = new AdminAccess();
                if (old != null)
                {
                    old.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds the remembered SSH hosts, the iOS sources and the hosts announced on the network,
        /// then lists the disks and keeps watching device changes on a background thread
        /// (Windows), so the caller's thread is not held up by the disks.
        /// </summary>
        public void startWatch()
        {
            detectionStart();
            try
            {
                _loadKnownSSHs();
                // iOS backups and devices, and the hosts announced on the network.
                IdevSources.addBackups();
                IdevSources.watch();
                SSHConnection.addMissed();
            }
            finally
            {
                detectionEnd();
            }
            if (!OperatingSystem.IsWindows() || _watchThread != null)
            {
                return;
            }
            _watchThread = new Thread(() =>
            {
                __enumerate();
                if (terminated)
                {
                    return;
                }
                using (var w = new DeviceChange())
                {
                    _watcher = w;
                    w.watch();
                    _watcher = null;
                }
            });
            _watchThread.IsBackground = true;
            _watchThread.SetApartmentState(ApartmentState.STA);
            _watchThread.Start();
        }

        /// <summary>
        /// Stops watching and frees every disk, before the program exits.
        /// </summary>
        public static void cleanUp()
        {
            terminated = true;
            var s = shared;
            var w = s._watcher;
            if (w != null)
            {
                w.stopWatch();
            }
            foreach (var d in s.disks())
            {
                if (d.readonlyByScan)
                {
                    d.restoreReadOnly();
                }
                lock (s._lock)
                {
                    s._disks.Remove(d);
                }
                release(d);
            }
        }

        /// <summary>
        /// Reads the physical disks and volumes again (Windows) and reports what appeared, changed
        /// or went away. Attached images and SSH hosts are kept as they are.
        /// </summary>
        internal void __enumerate()
        {
            if (terminated || !OperatingSystem.IsWindows())
            {
                return;
            }
            detectionStart();
            try
            {
                var found = WindowsDisks.enumerate();
                var current = disks().Where(d => d.physicalNumber >= 0).ToList();
                foreach (var old in current)
                {
                    if (!found.Any(n => n.diskUID == old.diskUID))
                    {
                        _DetachDisk(old);
                    }
                }
                foreach (var n in found)
                {
                    var old = current.FirstOrDefault(d => d.diskUID == n.diskUID);
                    if (old == null)
                    {
                        _addDisk(n);
                    }
                    else if (old.size != n.size || old.children.Length != n.children.Length ||
                             !old.children.Select(c => c.VolumeDosPath ?? "").SequenceEqual(n.children.Select(c => c.VolumeDosPath ?? "")))
                    {
                        // The layout changed: the disk is replaced and the scan read-only state kept.
                        _DetachDisk(old);
                        _addDisk(n);
                    }
                    else
                    {
                        release(n);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Info("__enumerate: {0}", e.Message);
            }
            finally
            {
                detectionEnd();
            }
        }
    }

    /// <summary>
    /// Physical disks and their volumes on Windows: \\.\PhysicalDriveN through the storage IOCTLs
    /// and TSK, drive letters matched to partitions by their disk extents.
    /// </summary>
    internal static unsafe class WindowsDisks
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct STORAGE_DEVICE_DESCRIPTOR
        {
            public uint Version;
            public uint Size;
            public byte DeviceType;
            public byte DeviceTypeModifier;
            public byte RemovableMedia;
            public byte CommandQueueing;
            public uint VendorIdOffset;
            public uint ProductIdOffset;
            public uint ProductRevisionOffset;
            public uint SerialNumberOffset;
            public uint BusType;
            public uint RawPropertiesLength;
        }

        private static readonly string[] busNames =
        {
            "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre", "USB", "RAID", "iSCSI", "SAS", "SATA", "SD", "MMC", "Virtual", "FileBackedVirtual", "Spaces", "NVMe", "SCM", "UFS"
        };

        private static string ascii(byte[] b, uint off)
        {
            if (off == 0 || off >= b.Length)
            {
                return null;
            }
            int end = (int)off;
            while (end < b.Length && b[end] != 0)
            {
                end++;
            }
            var s = Encoding.ASCII.GetString(b, (int)off, end - (int)off).Trim();
            return s.Length == 0 ? null : s;
        }

        // GUID_DEVINTERFACE_DISK
        private static readonly Guid DiskInterface = new Guid("53f56307-b6bf-11d0-94f2-00a0c91efb8b");
        private const uint DIGCF_PRESENT = 0x2;
        private const uint DIGCF_DEVICEINTERFACE = 0x10;

        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public UIntPtr Reserved;
        }

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, IntPtr enumerator, IntPtr hwndParent, uint flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiEnumDeviceInterfaces(IntPtr devInfo, IntPtr devInfoData, ref Guid classGuid, uint index, ref SP_DEVICE_INTERFACE_DATA data);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceInterfaceDetailW(IntPtr devInfo, ref SP_DEVICE_INTERFACE_DATA data, byte* detail, uint detailSize, out uint requiredSize, IntPtr devInfoData);

        [DllImport("setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devInfo);

        /// <summary>
        /// The numbers of the present disks: each disk interface SetupAPI lists is opened and asked
        /// for its device number.
        /// </summary>
        private static List<int> diskNumbers()
        {
            var numbers = new List<int>();
            Guid g = DiskInterface;
            IntPtr set = SetupDiGetClassDevsW(ref g, IntPtr.Zero, IntPtr.Zero, DIGCF_PRESENT | DIGCF_DEVICEINTERFACE);
            if (set == IntPtr.Zero || set == new IntPtr(-1))
            {
                return numbers;
            }
            try
            {
                var data = new SP_DEVICE_INTERFACE_DATA();
                data.cbSize = (uint)sizeof(SP_DEVICE_INTERFACE_DATA);
                for (uint i = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref g, i, ref data); i++)
                {
                    uint need;
                    SetupDiGetDeviceInterfaceDetailW(set, ref data, null, 0, out need, IntPtr.Zero);
                    if (need < 8)
                    {
                        continue;
                    }
                    var detail = new byte[need];
                    string path;
                    fixed (byte* p = detail)
                    {
                        // SP_DEVICE_INTERFACE_DETAIL_DATA_W: cbSize (8 on 64-bit, 6 on 32-bit), then the path.
                        *(uint*)p = IntPtr.Size == 8 ? 8u : 6u;
                        if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, p, need, out need, IntPtr.Zero))
                        {
                            continue;
                        }
                        path = new string((char*)(p + 4));
                    }
                    using (SafeFileHandle h = DiskIoctl.CreateFileW(path, 0, DiskIoctl.FILE_SHARE_READ | DiskIoctl.FILE_SHARE_WRITE, IntPtr.Zero, DiskIoctl.OPEN_EXISTING, 0, IntPtr.Zero))
                    {
                        if (h.IsInvalid)
                        {
                            continue;
                        }
                        var num = new DiskIoctl.STORAGE_DEVICE_NUMBER();
                        uint ret;
                        if (DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_STORAGE_GET_DEVICE_NUMBER, null, 0, &num, (uint)sizeof(DiskIoctl.STORAGE_DEVICE_NUMBER), out ret, IntPtr.Zero))
                        {
                            numbers.Add((int)num.DeviceNumber);
                        }
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(set);
            }
            return numbers;
        }

        internal static List<DiskInfo> enumerate()
        {
            var list = new List<DiskInfo>();
            foreach (var n in diskNumbers())
            {
                var d = openPhysical(n);
                if (d != null)
                {
                    list.Add(d);
                }
            }
            matchVolumes(list);
            return list;
        }

        private static DiskInfo openPhysical(int number)
        {
            string path = String.Format("\\\\.\\PhysicalDrive{0}", number);
            // The length query needs read access.
            using (SafeFileHandle h = DiskIoctl.CreateFileW(path, DiskIoctl.GENERIC_READ, DiskIoctl.FILE_SHARE_READ | DiskIoctl.FILE_SHARE_WRITE, IntPtr.Zero, DiskIoctl.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid)
                {
                    return null;
                }
                uint ret;
                long length = 0;
                if (!DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_DISK_GET_LENGTH_INFO, null, 0, &length, 8, out ret, IntPtr.Zero) || length <= 0)
                {
                    return null;
                }
                var d = new DiskInfo();
                d.physicalNumber = number;
                d.DevicePath = path;
                d.size = (ulong)length;

                // DISK_GEOMETRY_EX starts with DISK_GEOMETRY, whose BytesPerSector is at byte 20.
                var geo = new byte[256];
                fixed (byte* g = geo)
                {
                    if (DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 0, g, (uint)geo.Length, out ret, IntPtr.Zero))
                    {
                        d.sectorSize = (int)BitConverter.ToUInt32(geo, 20);
                    }
                }

                var q = new DiskIoctl.STORAGE_PROPERTY_QUERY(); // StorageDeviceProperty, PropertyStandardQuery
                var desc = new byte[1024];
                bool removable = false;
                fixed (byte* p = desc)
                {
                    if (DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_STORAGE_QUERY_PROPERTY, &q, (uint)sizeof(DiskIoctl.STORAGE_PROPERTY_QUERY), p, (uint)desc.Length, out ret, IntPtr.Zero))
                    {
                        var sd = *(STORAGE_DEVICE_DESCRIPTOR*)p;
                        d.vendor = ascii(desc, sd.VendorIdOffset);
                        d.productId = ascii(desc, sd.ProductIdOffset);
                        d.productRevision = ascii(desc, sd.ProductRevisionOffset);
                        d.serial = ascii(desc, sd.SerialNumberOffset);
                        d.bus = sd.BusType < busNames.Length ? busNames[sd.BusType] : busNames[0];
                        removable = sd.RemovableMedia != 0 || sd.BusType == 7 || sd.BusType == 12 || sd.BusType == 13;
                    }
                }
                d.diskType = removable ? DiskType.DTExternalDisk : DiskType.DTInternalDisk;
                d.extraInfo[DiskInfo.ExtraInfoIsRemovableKey] = removable;
                d.label = String.Join(" ", new[] { d.vendor, d.productId }.Where(s => !String.IsNullOrEmpty(s)));
                if (d.label.Length == 0)
                {
                    d.label = path;
                }
                d.diskUID = DisksEnumerator.uidFor(d._serial() + "|" + number.ToString(), length);

                var attrs = new DiskIoctl.GET_DISK_ATTRIBUTES();
                if (DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_DISK_GET_DISK_ATTRIBUTES, null, 0, &attrs, (uint)sizeof(DiskIoctl.GET_DISK_ATTRIBUTES), out ret, IntPtr.Zero))
                {
                    d.isDiskReadonly = (attrs.Attributes & DiskIoctl.DISK_ATTRIBUTE_READ_ONLY) != 0;
                }

                d.smartInfo = SmartInfoWrapper.wrapperFor(number);
                d.imgInfo = Module1.tsk_img_open_path(path, (uint)d.sectorSize);
                d._readPartitions();
                return d;
            }
        }

        /// <summary>
        /// Gives each partition the drive letter whose volume starts at its offset on its disk.
        /// </summary>
        private static void matchVolumes(List<DiskInfo> disks)
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                {
                    continue;
                }
                string root = drive.Name;
                string vol = "\\\\.\\" + root.TrimEnd('\\');
                using (SafeFileHandle h = DiskIoctl.CreateFileW(vol, 0, DiskIoctl.FILE_SHARE_READ | DiskIoctl.FILE_SHARE_WRITE, IntPtr.Zero, DiskIoctl.OPEN_EXISTING, 0, IntPtr.Zero))
                {
                    if (h.IsInvalid)
                    {
                        continue;
                    }
                    // VOLUME_DISK_EXTENTS: a count (padded to 8) and the extents.
                    var buf = new byte[8 + 24 * 8];
                    uint ret;
                    fixed (byte* p = buf)
                    {
                        if (!DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 0, p, (uint)buf.Length, out ret, IntPtr.Zero))
                        {
                            continue;
                        }
                        var ext = *(DiskIoctl.DISK_EXTENT*)(p + 8);
                        var disk = disks.FirstOrDefault(x => x.physicalNumber == ext.DiskNumber);
                        if (disk == null)
                        {
                            continue;
                        }
                        var part = disk.children.FirstOrDefault(c => c.offset == (ulong)ext.StartingOffset);
                        if (part == null)
                        {
                            continue;
                        }
                        part.VolumeDosPath = root;
                        part.diskType = DiskType.DTVolume;
                        try
                        {
                            if (drive.IsReady)
                            {
                                if (!String.IsNullOrEmpty(drive.VolumeLabel))
                                {
                                    part.label = drive.VolumeLabel;
                                }
                                part.freeSize = (ulong)drive.AvailableFreeSpace;
                            }
                        }
                        catch (IOException)
                        {
                        }
                        string sys = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                        if (!String.IsNullOrEmpty(sys) && sys.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        {
                            part.extraInfo[DiskInfo.ExtraInfoIsBootVolumeKey] = true;
                        }
                    }
                }
            }
        }
    }
}
