using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace NortaRo
{
    /// <summary>
    /// Result of opening a BitLocker volume with a password or recovery key.
    /// </summary>
    public enum DDBitlockerStatus
    {
        DDBitlockerStatusOk = 0,
        OK = DDBitlockerStatusOk,
        DDBitlockerStatusWrongPassword = 1,
        WrongPassword = DDBitlockerStatusWrongPassword,
        DDBitlockerStatusNotBitlocker = 2,
        NotBitlocker = DDBitlockerStatusNotBitlocker,
        DDBitlockerStatusError = 3,
        Error = DDBitlockerStatusError
    }

    /// <summary>
    /// The other half of DiskInfo: sizes and offsets, the file system read through TSK, the
    /// partition tree of an opened image, read-only switching and the SSH and BitLocker hooks.
    /// </summary>
    public partial class DiskInfo
    {
        public const string ExtraSSHIPKey = "ExtraSSHIP";
        public const string ExtraSSHPortKey = "ExtraSSHPort";
        public const string ExtraSSHURLKey = "ExtraSSHURL";
        public const string ExtraSSHMDNSKey = "ExtraSSHMDNS";
        public const string ExtraSSHConnectionKey = "ExtraSSHConnection";
        public const string ExtraBitlockerRecoveryKey = "ExtraBitlockerRecoveryKey";

        // Partition type GUIDs of the GPT system partitions: EFI system, Microsoft reserved, Windows recovery.
        private static readonly string[] systemPartitionTypes =
        {
            "c12a7328-f81f-11d2-ba4b-00a0c93ec93b",
            "e3c9e316-0b5c-4db8-817d-f92df00215ae",
            "de94bba4-06d1-4d40-a16a-bfd50179d6ac"
        };

        private List<DiskInfo> _parents;
        private List<DiskInfo> _children;

        /// <summary>
        /// Size in bytes of the disk, partition or volume.
        /// </summary>
        public ulong size;

        /// <summary>
        /// Byte offset of this object inside its disk (0 for a whole disk).
        /// </summary>
        public ulong offset;

        private ulong _freeSize;

        public string diskUID;

        private FSType _fsType = FSType.FSUnknown;

        /// <summary>
        /// Free bytes of a mounted volume as Windows reports them; other objects keep the value
        /// set when they were read.
        /// </summary>
        public ulong freeSize
        {
            get
            {
                if (!String.IsNullOrEmpty(VolumeDosPath))
                {
                    try
                    {
                        var di = new DriveInfo(VolumeDosPath);
                        if (di.IsReady)
                        {
                            _freeSize = (ulong)di.AvailableFreeSpace;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                return _freeSize;
            }
            internal set
            {
                _freeSize = value;
            }
        }

        public FSType fsType
        {
            get
            {
                return _fsType;
            }
            internal set
            {
                _fsType = value;
            }
        }

        /// <summary>
        /// The file system that scans read: the decrypted one when a BitLocker volume is open.
        /// </summary>
        internal AbstractFileSystem activeFS
        {
            get
            {
                return encfs ?? fs;
            }
        }

        public unsafe bool hasTSKFS
        {
            get
            {
                // The raw file system of a disk or partition without a known one counts too: the
                // app offers the hex view and the camera scan of whatever TSK reads.
                var f = activeFS;
                return f != null && f.tskFS() != null;
            }
        }

        public bool isSSH
        {
            get
            {
                // The host carries its URL, each remote disk its connection.
                return diskType == DiskType.DTSSH || diskType == DiskType.DTSSHDisconnected || _extraInfo.ContainsKey(ExtraSSHURLKey) || _extraInfo.ContainsKey(ExtraSSHConnectionKey);
            }
        }

        public bool IosOffline
        {
            get
            {
                return diskType == DiskType.DTIOSUnpaired;
            }
        }

        public DiskInfo firstParent
        {
            get
            {
                var p = parents;
                return p.Length > 0 ? p[0] : null;
            }
        }

        /// <summary>
        /// The topmost object reached through first parents; a disk without parents is its own root.
        /// </summary>
        public DiskInfo rootParent
        {
            get
            {
                var d = this;
                var p = d.firstParent;
                while (p != null)
                {
                    d = p;
                    p = d.firstParent;
                }
                return d;
            }
        }

        /// <summary>
        /// The last direct child that is a RAID.
        /// </summary>
        public DiskInfo lastChildRaid
        {
            get
            {
                var ch = children;
                for (int i = ch.Length - 1; i >= 0; i--)
                {
                    if (isRaidType(ch[i].diskType))
                    {
                        return ch[i];
                    }
                }
                return null;
            }
        }

        private static bool isRaidType(DiskType t)
        {
            return t == DiskType.DTRaid || t == DiskType.DTWinRaid || t == DiskType.DTVirtualRaid || t == DiskType.DTAppleRaid;
        }

        /// <summary>
        /// A RAID whose members could not be assembled into a readable image.
        /// </summary>
        public unsafe bool isCorruptedRaid
        {
            get
            {
                return isRaidType(diskType) && imgInfo == null && parents.Length == 0 && children.Length == 0;
            }
        }

        public bool isSystem()
        {
            object t;
            if (_extraInfo.TryGetValue(ExtraInfoPartitionTypeGuidKey, out t) && t != null)
            {
                var s = t.ToString().Trim('{', '}').ToLowerInvariant();
                if (systemPartitionTypes.Contains(s))
                {
                    return true;
                }
            }
            return isBoot();
        }

        /// <summary>
        /// System partitions without a drive letter, which the lists hide unless asked.
        /// </summary>
        public bool isHidden
        {
            get
            {
                return (diskType == DiskType.DTVolume || diskType == DiskType.DTPartition) && String.IsNullOrEmpty(VolumeDosPath) && isSystem();
            }
        }

        public bool isBitlockerOpened
        {
            get
            {
                return encfs != null;
            }
        }

        public bool haveDataBase()
        {
            return File.Exists(autosavedScanFileName);
        }

        /// <summary>
        /// Only volumes with a drive letter and an NTFS file system can be protected by the service.
        /// </summary>
        public bool canProtected
        {
            get
            {
                return diskType == DiskType.DTVolume && !String.IsNullOrEmpty(VolumeDosPath) && fsType == FSType.NTFS && !isSSH;
            }
        }

        /// <summary>
        /// A quick scan needs a file system that TSK opened and that the quick scanners read.
        /// </summary>
        public unsafe bool canQuickScan
        {
            get
            {
                if (!hasTSKFS || Module1.tsk_fs_type(activeFS.tskFS()) == TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW)
                {
                    return false;
                }
                switch (fsType)
                {
                    case FSType.NTFS:
                    case FSType.FAT32:
                    case FSType.FAT16:
                    case FSType.FAT12:
                    case FSType.EXFAT:
                    case FSType.EXT:
                    case FSType.HFS:
                        return true;
                }
                return false;
            }
        }

        public bool canMakeReadOnly
        {
            get
            {
                var r = rootParent;
                return r.physicalNumber >= 0 && !r.containsWiRaid();
            }
        }

        public unsafe bool canHexView
        {
            get
            {
                // Local objects are read through an image, remote ones through their connection.
                return size > 0 && (disk != null || _extraInfo.ContainsKey(ExtraSSHConnectionKey));
            }
        }

        /// <summary>
        /// Scan methods that apply to this object, best first; null when nothing can be scanned.
        /// </summary>
        public ScanType[] availableScanMethods()
        {
            // An iPhone/iPad backup or device has no size and is read the one way, through its backup.
            if (IdevSources.isIdevDisk(this))
            {
                return new[] { ScanType.QuickScan };
            }
            if (diskType == DiskType.DTSSHDisconnected || size == 0)
            {
                return null;
            }
            var l = new List<ScanType>();
            if (canQuickScan)
            {
                l.Add(ScanType.MegaScan);
                l.Add(ScanType.QuickScan);
            }
            l.Add(ScanType.DeepScan);
            if (!String.IsNullOrEmpty(VolumeDosPath))
            {
                l.Add(ScanType.LiveScan);
            }
            if (canProtected && isProtected)
            {
                l.Add(ScanType.VaultScan);
            }
            return l.ToArray();
        }

        /// <summary>
        /// Reads the file-system type and volume label of the opened file system.
        /// </summary>
        internal unsafe void _readVolume()
        {
            var f = activeFS;
            if (f == null)
            {
                return;
            }
            TSK_FS_INFO* tfs = f.tskFS();
            if (tfs == null)
            {
                return;
            }
            var ftype = Module1.tsk_fs_type(tfs);
            fsType = fsTypeFromTsk(ftype);
            if (size == 0)
            {
                size = Module1.tsk_fs_block_count(tfs) * Module1.tsk_fs_block_size(tfs);
            }
            string l = readLabel(tfs, ftype);
            if (!String.IsNullOrWhiteSpace(l))
            {
                label = l.Trim();
            }
        }

        internal static FSType fsTypeFromTsk(TSK_FS_TYPE_ENUM t)
        {
            switch (t)
            {
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_NTFS: return FSType.NTFS;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT12: return FSType.FAT12;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT16: return FSType.FAT16;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT32: return FSType.FAT32;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXFAT: return FSType.EXFAT;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT2:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT3:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT4: return FSType.EXT;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FFS1:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FFS1B:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FFS2: return FSType.FFS;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_HFS:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_HFS_LEGACY: return FSType.HFS;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_APFS: return FSType.APFS;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_ISO9660: return FSType.ISO9660;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_YAFFS2: return FSType.YAFFS;
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_SWAP: return FSType.SWAP;
            }
            return FSType.RAW;
        }

        private static unsafe byte[] readBytes(TSK_IMG_INFO* img, long off, int len)
        {
            var buf = new byte[len];
            fixed (byte* p = buf)
            {
                var r = Module1.tsk_img_read(img, off, p, (nuint)len);
                if (r != len)
                {
                    return null;
                }
            }
            return buf;
        }

        private static string asciiField(byte[] b, int start, int len)
        {
            if (b == null)
            {
                return null;
            }
            var s = Encoding.ASCII.GetString(b, start, len).TrimEnd('\0', ' ');
            // FAT writes this placeholder when the volume has no label.
            return s == "NO NAME" ? null : s;
        }

        /// <summary>
        /// The label as each file system keeps it: the FAT boot sector, the ext superblock, the
        /// ISO 9660 primary descriptor, the NTFS $Volume name attribute, the exFAT root label entry.
        /// </summary>
        private static unsafe string readLabel(TSK_FS_INFO* tfs, TSK_FS_TYPE_ENUM t)
        {
            TSK_IMG_INFO* img = Module1.tsk_fs_img(tfs);
            long off = Module1.tsk_fs_offset(tfs);
            switch (t)
            {
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT12:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT16:
                    return asciiField(readBytes(img, off, 512), 0x2B, 11);
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_FAT32:
                    return asciiField(readBytes(img, off, 512), 0x47, 11);
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT2:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT3:
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXT4:
                    {
                        var sb = readBytes(img, off + 1024 + 120, 16);
                        return sb == null ? null : Encoding.UTF8.GetString(sb).TrimEnd('\0');
                    }
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_ISO9660:
                    return asciiField(readBytes(img, off + 32768 + 40, 32), 0, 32);
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_NTFS:
                    return ntfsLabel(tfs);
                case TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXFAT:
                    return exfatLabel(img, off);
            }
            return null;
        }

        private static unsafe string ntfsLabel(TSK_FS_INFO* tfs)
        {
            // $Volume is MFT record 3; its VOLUME_NAME attribute (type 0x60) holds the UTF-16 label.
            TSK_FS_FILE* file = Module1.tsk_fs_file_open_meta(tfs, null, 3);
            if (file == null)
            {
                return null;
            }
            try
            {
                var buf = new byte[256];
                fixed (byte* p = buf)
                {
                    var n = Module1.tsk_fs_file_read_type(file, 0x60, 0, 0, p, (nuint)buf.Length, 0x02);
                    if (n <= 0)
                    {
                        return null;
                    }
                    return Encoding.Unicode.GetString(buf, 0, (int)n & ~1).TrimEnd('\0');
                }
            }
            finally
            {
                Module1.tsk_fs_file_close(file);
            }
        }

        private static unsafe string exfatLabel(TSK_IMG_INFO* img, long off)
        {
            var boot = readBytes(img, off, 512);
            if (boot == null)
            {
                return null;
            }
            uint heapOffset = BitConverter.ToUInt32(boot, 88);
            uint rootCluster = BitConverter.ToUInt32(boot, 96);
            int bytesPerSector = 1 << boot[108];
            int sectorsPerCluster = 1 << boot[109];
            long rootOff = off + (heapOffset + (rootCluster - 2) * sectorsPerCluster) * bytesPerSector;
            var root = readBytes(img, rootOff, bytesPerSector * sectorsPerCluster);
            if (root == null)
            {
                return null;
            }
            for (int i = 0; i + 32 <= root.Length; i += 32)
            {
                if (root[i] == 0)
                {
                    break;
                }
                if (root[i] == 0x83)
                {
                    int count = Math.Min((int)root[i + 1], 11);
                    return Encoding.Unicode.GetString(root, i + 2, count * 2);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the children of an opened image: one child per allocated partition of its
        /// partition table (GPT first, then DOS, Mac, BSD, Sun), each with the file system TSK finds
        /// in it. An image without a partition table holds its file system itself.
        /// </summary>
        internal unsafe void _readPartitions()
        {
            TSK_IMG_INFO* img = imgInfo;
            if (img == null)
            {
                return;
            }
            TSK_VS_INFO* vs = Module1.smartVS(img);
            if (vs == null)
            {
                TSK_FS_INFO* tfs = Module1.smartOpenImg(img, 0);
                if (tfs != null)
                {
                    fs = new AbstractFileSystem(tfs);
                    fs.blockSize = sectorSize;
                    _readVolume();
                }
                else
                {
                    // An image of a single BitLocker volume.
                    string keyId = bitlockerRecoveryKeyId(img, 0);
                    if (keyId != null)
                    {
                        _extraInfo[ExtraBitlockerRecoveryKey] = keyId;
                    }
                    openRaw(Module1.tsk_fs_open_img(img, 0, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW));
                }
                return;
            }
            // The whole disk is scanned and matched through a raw file system over all of it; it
            // shows as a partitioned disk.
            openRaw(Module1.tsk_fs_open_img(img, 0, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW));
            fsType = FSType.FSTypeMBR;
            try
            {
                uint blockSize = vs->block_size;
                int partitionNumber = 0;
                for (TSK_VS_PART_INFO* part = vs->part_list; part != null; part = part->next)
                {
                    if ((part->flags & TSK_VS_PART_FLAG_ENUM.TSK_VS_PART_FLAG_ALLOC) == 0)
                    {
                        continue;
                    }
                    partitionNumber++;
                    var child = new DiskInfo();
                    child.diskType = DiskType.DTPartition;
                    child.sectorSize = sectorSize;
                    child.offset = vs->offset + part->start * blockSize;
                    child.size = part->len * blockSize;
                    child.physicalNumber = -1;
                    child.diskUID = diskUID + "-" + part->addr.ToString();
                    string desc = part->desc == null ? null : Marshal.PtrToStringUTF8((IntPtr)part->desc);
                    if (vs->vstype == TSK_VS_TYPE_ENUM.TSK_VS_TYPE_GPT && !String.IsNullOrEmpty(desc))
                    {
                        // GPT keeps a name per partition; other tables only describe the type.
                        child.label = desc;
                    }
                    else
                    {
                        child.label = String.Format("{0} {1}", label, partitionNumber);
                    }
                    if (desc != null)
                    {
                        child._extraInfo["ExtraPartitionDescription"] = desc;
                    }
                    TSK_FS_INFO* tfs = Module1.smartOpen(part);
                    if (tfs != null)
                    {
                        child.fs = new AbstractFileSystem(tfs);
                        child.fs.blockSize = sectorSize;
                        child.diskType = DiskType.DTVolume;
                        child._readVolume();
                    }
                    else
                    {
                        string keyId = bitlockerRecoveryKeyId(img, (long)child.offset);
                        if (keyId != null)
                        {
                            child.diskType = DiskType.DTBitlockerVolume;
                            child._extraInfo[ExtraBitlockerRecoveryKey] = keyId;
                        }
                        else
                        {
                            child._readPool(part);
                        }
                        child.openRaw(Module1.tsk_fs_open_vol(part, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW));
                    }
                    child.addParent(this);
                    addChild(child);
                }
            }
            finally
            {
                Module1.tsk_vs_close(vs);
            }
        }

        /// <summary>
        /// The pool (APFS container) this partition holds, kept open while its volumes are.
        /// </summary>
        internal TSKPOOLContainer pool;

        /// <summary>
        /// Makes a partition that TSK reads as a pool (APFS container) the container of its
        /// volumes: one child per volume, each reading through the pool's image of it.
        /// </summary>
        private unsafe void _readPool(TSK_VS_PART_INFO* part)
        {
            _TSK_POOL_INFO* p = Module1.tsk_pool_open_sing(part, 0);
            if (p == null)
            {
                return;
            }
            pool = new TSKPOOLContainer();
            pool.pool = p;
            diskType = DiskType.DTAPFSContainer;
            fsType = FSType.APFS;
            for (TSK_POOL_VOLUME_INFO* v = p->vol_list; v != null; v = v->next)
            {
                TSK_IMG_INFO* volImg = p->get_img_info(p, v->block);
                if (volImg == null)
                {
                    continue;
                }
                var vol = new DiskInfo();
                vol.diskType = DiskType.DTAPFSVolume;
                vol.imgInfo = volImg;
                vol.sectorSize = sectorSize;
                vol.offset = offset;
                vol.size = v->num_blocks * p->block_size;
                vol.diskUID = diskUID + "-apfs" + v->index.ToString();
                vol.isDiskReadonly = true;
                if (v->desc != null)
                {
                    vol.label = Marshal.PtrToStringUTF8((IntPtr)v->desc);
                }
                TSK_FS_INFO* vfs = Module1.tsk_fs_open_img(volImg, 0, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_APFS);
                if (vfs != null)
                {
                    vol.fs = new AbstractFileSystem(vfs);
                    vol.fs.blockSize = sectorSize;
                    vol.fsType = FSType.APFS;
                }
                vol.addParent(this);
                addChild(vol);
            }
        }

        /// <summary>
        /// Takes a raw TSK file system (no structure, just the blocks) for an object in which no
        /// file system was found, so that deep scans, reads and getPartition have one.
        /// </summary>
        private unsafe void openRaw(TSK_FS_INFO* raw)
        {
            if (raw != null)
            {
                fs = new AbstractFileSystem(raw);
                fs.blockSize = sectorSize;
                if (fsType == FSType.FSUnknown)
                {
                    fsType = FSType.RAW;
                }
            }
        }

        /// <summary>
        /// For a BitLocker volume (boot sector signature "-FVE-FS-") the identifier of its recovery
        /// password key protector, as the unlock prompt shows it; "" when it has none; null when
        /// the volume is not BitLocker.
        /// </summary>
        internal static unsafe string bitlockerRecoveryKeyId(TSK_IMG_INFO* img, long volumeOffset)
        {
            var boot = readBytes(img, volumeOffset, 512);
            if (boot == null || Encoding.ASCII.GetString(boot, 3, 8) != "-FVE-FS-")
            {
                return null;
            }
            // The first of the three FVE metadata block offsets (from the volume start).
            long metaOff = (long)BitConverter.ToUInt64(boot, 0xB0);
            var block = readBytes(img, volumeOffset + metaOff, 64 * 1024);
            if (block == null || Encoding.ASCII.GetString(block, 0, 8) != "-FVE-FS-")
            {
                return "";
            }
            // The metadata header follows the 64-byte block header; its entries follow its 48 bytes.
            int metaSize = (int)BitConverter.ToUInt32(block, 64);
            int end = Math.Min(block.Length, 64 + metaSize);
            int pos = 64 + 48;
            while (pos + 8 <= end)
            {
                int entrySize = BitConverter.ToUInt16(block, pos);
                int entryType = BitConverter.ToUInt16(block, pos + 2);
                int valueType = BitConverter.ToUInt16(block, pos + 4);
                if (entrySize < 8 || pos + entrySize > end)
                {
                    break;
                }
                // A volume master key entry: key identifier (GUID), time, 2 bytes, protection type.
                if (entryType == 0x0002 && valueType == 0x0008 && entrySize >= 8 + 28)
                {
                    int protection = BitConverter.ToUInt16(block, pos + 8 + 26);
                    if (protection == 0x0800)
                    {
                        var id = new byte[16];
                        Array.Copy(block, pos + 8, id, 0, 16);
                        return new Guid(id).ToString("B").ToUpperInvariant();
                    }
                }
                pos += entrySize;
            }
            return "";
        }

        /// <summary>
        /// Adds a found (lost) partition at a byte offset of this object as a virtual child, if TSK
        /// finds a file system there; an existing child at the same offset is returned instead.
        /// A BitLocker or ReFS volume, which TSK does not read, becomes a child over the raw file
        /// system with the length its probe found; BitLocker is marked as such for openBitlocker.
        /// </summary>
        internal unsafe DiskInfo addVirtualPartition(ulong vra, ulong length = 0)
        {
            var d = disk;
            if (d == null)
            {
                return null;
            }
            ulong abs = offset + vra;
            lock (_lockObj)
            {
                foreach (var c in _children)
                {
                    if (c.offset == abs)
                    {
                        return c;
                    }
                }
            }
            TSK_FS_INFO* tfs = Module1.smartOpenImg(d.imgInfo, (long)abs);
            string keyId = null;
            ulong rawSize = 0;
            if (tfs == null)
            {
                keyId = bitlockerRecoveryKeyId(d.imgInfo, (long)abs);
                var boot = keyId == null ? readBytes(d.imgInfo, (long)abs, 512) : null;
                if (keyId == null && (boot == null || Encoding.ASCII.GetString(boot, 3, 5) != "ReFS\0"
                    || Encoding.ASCII.GetString(boot, 16, 4) != "FSRS"))
                {
                    return null;
                }
                tfs = Module1.tsk_fs_open_img(d.imgInfo, (long)abs, TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW);
                if (tfs == null)
                {
                    return null;
                }
                rawSize = length;
            }
            var child = new DiskInfo();
            child.diskType = DiskType.DTVirtualPartition;
            if (keyId != null)
            {
                child.diskType = DiskType.DTBitlockerVolume;
                child._extraInfo[ExtraBitlockerRecoveryKey] = keyId;
            }
            child.size = rawSize;
            child.sectorSize = sectorSize;
            child.offset = abs;
            child.fs = new AbstractFileSystem(tfs);
            child.fs.blockSize = sectorSize;
            child.fs.isVirtual = true;
            child.diskUID = d.diskUID + "-v" + abs.ToString();
            int lostNumber;
            lock (_lockObj)
            {
                lostNumber = _children.Count(c => c.isVirtualFS) + 1;
            }
            child._buildLostName("Lost", lostNumber);
            child.addParent(this);
            addChild(child);
            var cb = DisksEnumerator.shared.addedCallback;
            if (cb != null)
            {
                cb(child);
            }
            return child;
        }

        /// <summary>
        /// Switches a physical disk's read-only attribute (IOCTL_DISK_SET_DISK_ATTRIBUTES) on Windows.
        /// Opened images are read-only already, so only the flag changes for them.
        /// </summary>
        public unsafe bool setReadOnly(bool ro)
        {
            if (physicalNumber < 0)
            {
                // A partition or volume switches the physical disk it lies on.
                var root = rootParent;
                if (root != this && root.physicalNumber >= 0)
                {
                    return root.setReadOnly(ro);
                }
            }
            if (physicalNumber < 0 || !OperatingSystem.IsWindows())
            {
                isDiskReadonly = ro;
                return true;
            }
            string path = String.Format("\\\\.\\PhysicalDrive{0}", physicalNumber);
            using (SafeFileHandle h = DiskIoctl.CreateFileW(path, DiskIoctl.GENERIC_READ | DiskIoctl.GENERIC_WRITE, DiskIoctl.FILE_SHARE_READ | DiskIoctl.FILE_SHARE_WRITE, IntPtr.Zero, DiskIoctl.OPEN_EXISTING, 0, IntPtr.Zero))
            {
                if (h.IsInvalid)
                {
                    return false;
                }
                var attrs = new DiskIoctl.SET_DISK_ATTRIBUTES();
                attrs.Version = (uint)sizeof(DiskIoctl.SET_DISK_ATTRIBUTES);
                attrs.Persist = 0;
                attrs.Attributes = ro ? DiskIoctl.DISK_ATTRIBUTE_READ_ONLY : 0;
                attrs.AttributesMask = DiskIoctl.DISK_ATTRIBUTE_READ_ONLY;
                uint ret;
                if (!DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_DISK_SET_DISK_ATTRIBUTES, &attrs, (uint)sizeof(DiskIoctl.SET_DISK_ATTRIBUTES), null, 0, out ret, IntPtr.Zero))
                {
                    return false;
                }
                // The cached layout must be dropped so the volumes see the new state.
                DiskIoctl.DeviceIoControl(h, DiskIoctl.IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out ret, IntPtr.Zero);
            }
            isDiskReadonly = ro;
            return true;
        }

        /// <summary>
        /// Reconnects a known SSH disk with its stored password and replaces it by the remote disks.
        /// </summary>
        public void connectSSH(CompleteCallback complete)
        {
            object url;
            SSHConnection connection = null;
            if (_extraInfo.TryGetValue(ExtraSSHURLKey, out url) && url != null)
            {
                var uri = new Uri(url.ToString());
                // Passwords are stored under the host's URL without the user (see removePassword).
                connection = SSHConnection.connectionTo(uri, SSHConnection.savedPass(new UriBuilder(uri) { UserName = "" }.Uri, Uri.UnescapeDataString(uri.UserInfo)));
            }
            if (connection == null)
            {
                complete?.Invoke("No stored connection for this disk.");
                return;
            }
            var connect = new SSHConnectObject();
            connect.complete = complete;
            connect.connection = connection;
            connect.sshDisk = this;
            new System.Threading.Thread(connect._connect) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Drops the remote disks of this SSH host and marks it disconnected.
        /// </summary>
        internal void disconnectSSH()
        {
            foreach (var c in children)
            {
                DisksEnumerator.shared._DetachDisk(c);
            }
            diskType = DiskType.DTSSHDisconnected;
            var cb = DisksEnumerator.shared.changedCallback;
            if (cb != null)
            {
                cb(this);
            }
        }

        /// <summary>
        /// Opens a BitLocker volume of this object with a password or recovery key; the decrypted
        /// file system becomes encfs.
        /// </summary>
        public unsafe DDBitlockerStatus openBitlocker(string password)
        {
            var d = disk;
            if (d == null || d.imgInfo == null)
            {
                return DDBitlockerStatus.DDBitlockerStatusError;
            }
            var w = new BitlockerParserWrapper();
            var st = w.open(d.imgInfo, d == this ? 0 : (long)offset, size, password);
            if (st != DDBitlockerStatus.DDBitlockerStatusOk)
            {
                w.Dispose();
                return st;
            }
            bitlocker = w;
            TSK_FS_INFO* tfs = Module1.smartOpenImg(w.tskImg, 0);
            if (tfs == null)
            {
                return DDBitlockerStatus.DDBitlockerStatusError;
            }
            encfs = new AbstractFileSystem(tfs);
            encfs.blockSize = sectorSize;
            _readVolume();
            var cb = DisksEnumerator.shared.changedCallback;
            if (cb != null)
            {
                cb(this);
            }
            return DDBitlockerStatus.DDBitlockerStatusOk;
        }

        internal BitlockerParserWrapper bitlocker;

        private const string BitlockerCredentialPrefix = "BitLocker:";

        /// <summary>
        /// Stores a password that opened the volume with the given recovery-key identifier in the
        /// Windows credential store, so the volume opens by itself when it appears again.
        /// </summary>
        public static void saveBitLockerWithIdentifier(string identifier, string password)
        {
            if (String.IsNullOrEmpty(identifier) || password == null)
            {
                return;
            }
            try
            {
                using (var c = new CredentialManagement.Credential(identifier, password, BitlockerCredentialPrefix + identifier, CredentialManagement.CredentialType.Generic))
                {
                    c.Save();
                }
            }
            catch (Exception e)
            {
                Logger.Info("BitLocker: could not store the password for {0}: {1}", identifier, e.Message);
            }
        }

        internal static string savedBitLockerPassword(string identifier)
        {
            if (String.IsNullOrEmpty(identifier))
            {
                return null;
            }
            try
            {
                using (var c = new CredentialManagement.Credential { Target = BitlockerCredentialPrefix + identifier, Type = CredentialManagement.CredentialType.Generic })
                {
                    return c.Load() ? c.Password : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Opens the BitLocker volumes below this object whose password was saved.
        /// </summary>
        internal void openSavedBitlockers()
        {
            foreach (var c in allChildren.Concat(new[] { this }))
            {
                object id;
                if (c.encfs == null && c._extraInfo.TryGetValue(ExtraBitlockerRecoveryKey, out id))
                {
                    var pw = savedBitLockerPassword(id as string);
                    if (pw != null)
                    {
                        c.openBitlocker(pw);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The disk IOCTLs DiskInfo and DisksEnumerator use on Windows.
    /// </summary>
    internal static unsafe class DiskIoctl
    {
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        internal const uint FILE_SHARE_READ = 1;
        internal const uint FILE_SHARE_WRITE = 2;
        internal const uint OPEN_EXISTING = 3;
        internal const uint IOCTL_DISK_SET_DISK_ATTRIBUTES = 0x0007C0F4;
        internal const uint IOCTL_DISK_GET_DISK_ATTRIBUTES = 0x000700F0;
        internal const uint IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140;
        internal const uint IOCTL_DISK_GET_LENGTH_INFO = 0x0007405C;
        internal const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
        internal const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 0x002D1080;
        internal const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;
        internal const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;
        internal const ulong DISK_ATTRIBUTE_READ_ONLY = 2;

        [StructLayout(LayoutKind.Sequential)]
        internal struct SET_DISK_ATTRIBUTES
        {
            public uint Version;
            public byte Persist;
            public byte Reserved1a, Reserved1b, Reserved1c;
            public ulong Attributes;
            public ulong AttributesMask;
            public uint Reserved2a, Reserved2b, Reserved2c, Reserved2d;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct GET_DISK_ATTRIBUTES
        {
            public uint Version;
            public uint Reserved1;
            public ulong Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct STORAGE_DEVICE_NUMBER
        {
            public uint DeviceType;
            public uint DeviceNumber;
            public uint PartitionNumber;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct STORAGE_PROPERTY_QUERY
        {
            public uint PropertyId;
            public uint QueryType;
            public byte AdditionalParameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DISK_EXTENT
        {
            public uint DiskNumber;
            public long StartingOffset;
            public long ExtentLength;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DeviceIoControl(SafeFileHandle h, uint code, void* inBuf, uint inSize, void* outBuf, uint outSize, out uint returned, IntPtr overlapped);
    }
}
