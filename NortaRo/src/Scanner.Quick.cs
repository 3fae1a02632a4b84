using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NortaRo.Scanners
{
    /// <summary>
    /// The quick scan: the files of a file system that TSK opened, live ones, deleted entries or
    /// both, walked from the root directory. Each becomes a found file with its folder path, size,
    /// modification date and the blocks its data lies in (in sectors of the scanned source), and
    /// goes to the session through SessionManager._quickProcessList.
    /// </summary>
    internal static unsafe class QuickScan
    {
        // libtsk 4.x structure offsets (64-bit; the same under Windows and Linux).
        private const int FS_INFO_offset = 16, FS_INFO_root_inum = 32, FS_INFO_block_size = 88, FS_INFO_ftype = 112;
        private const int FILE_name = 8, FILE_meta = 16;
        private const int NAME_name = 8, NAME_meta_addr = 40, NAME_type = 80, NAME_flags = 84;

        /// <summary>
        /// The attribute that keeps the data of a file stored inside its file-system record (no
        /// blocks of its own), read during the scan.
        /// </summary>
        internal const string ResidentDataKey = "ResidentData";

        /// <summary>The largest resident data kept (NTFS records hold well under this).</summary>
        private const int ResidentMax = 64 * 1024;
        private const int META_flags = 4, META_type = 16, META_size = 32, META_mtime = 48;
        private const int ATTR_flags = 16, ATTR_size = 48, ATTR_run = 56;
        private const int RUN_next = 0, RUN_addr = 16, RUN_len = 24, RUN_flags = 40;

        private const uint WALK_ALLOC = 0x01, WALK_UNALLOC = 0x02, WALK_RECURSE = 0x04;
        private const int WALK_CONT = 0, WALK_STOP = 1;
        private const uint NAME_FLAG_UNALLOC = 0x02, META_FLAG_UNALLOC = 0x02;
        private const uint NAME_TYPE_UNDEF = 0, NAME_TYPE_DIR = 3, NAME_TYPE_REG = 5, NAME_TYPE_VIRT = 10, NAME_TYPE_VIRT_DIR = 11;
        private const uint META_TYPE_DIR = 2, META_TYPE_VIRT_DIR = 11;
        private const uint ATTR_NONRES = 0x02;
        private const uint RUN_FILLER = 0x01, RUN_SPARSE = 0x02;

        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte tsk_fs_dir_walk(TSK_FS_INFO* fs, ulong inode, uint flags,
            delegate* unmanaged[Cdecl]<TSK_FS_FILE*, byte*, void*, int> action, void* ptr);

        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern byte* tsk_fs_file_attr_get(TSK_FS_FILE* file);

        private class Walk
        {
            public DiskInfo disk;
            public int sectorSize;
            public long fsOffsetOnSource;
            public uint blockSize;
            public byte liveCategory, deletedCategory;
            public QUICKSCAN_FS_TYPE partType;
            public List<AbstractFSObject> batch = new List<AbstractFSObject>();
            public ulong count;
        }

        /// <summary>
        /// Lists the files of disk (a file system, or every file system on a disk's partitions);
        /// e.Argument is a QuickScanArgument saying which files. An error goes to e.Result.
        /// </summary>
        internal static void run(DiskInfo disk, DoWorkEventArgs e)
        {
            var arg = e.Argument as QuickScanArgument ?? new QuickScanArgument();
            if (hasFileTree(disk))
            {
                scanFileSystem(disk, arg, e);
                return;
            }
            bool any = false;
            foreach (DiskInfo part in disk.children)
            {
                if (Scanner.shared.isCancelled)
                    break;
                if (!hasFileTree(part))
                    continue;
                any = true;
                string saved = Scanner.shared.appendedName;
                Scanner.shared.appendedName = "\\" + volumeFolder(part);
                try
                {
                    scanFileSystem(part, arg, e);
                }
                finally
                {
                    Scanner.shared.appendedName = saved;
                }
            }
            if (!any)
                e.Result = "Error: the file system of this source can not be read";
        }

        /// <summary>The folder a partition's files lie in: its label, or "Partition".</summary>
        internal static string volumeFolder(DiskInfo part) => DiskInfo.fixFileName(string.IsNullOrEmpty(part.label) ? "Partition" : part.label);

        /// <summary>
        /// Whether the source holds a file system with files to list (TSK's raw and swap views of
        /// a disk have none).
        /// </summary>
        internal static bool hasFileTree(DiskInfo disk)
        {
            TSK_FS_INFO* fs = disk.activeFS != null ? disk.activeFS.tskFS() : null;
            if (fs == null)
                return false;
            uint ftype = *(uint*)((byte*)fs + FS_INFO_ftype);
            return ftype != (uint)TSK_FS_TYPE_ENUM.TSK_FS_TYPE_RAW && ftype != (uint)TSK_FS_TYPE_ENUM.TSK_FS_TYPE_SWAP;
        }

        private static void scanFileSystem(DiskInfo disk, QuickScanArgument arg, DoWorkEventArgs e)
        {
            TSK_FS_INFO* fs = disk.activeFS.tskFS();
            byte* p = (byte*)fs;
            var w = new Walk();
            w.disk = disk;
            w.sectorSize = disk.sectorSize > 0 ? disk.sectorSize : 512;
            w.blockSize = *(uint*)(p + FS_INFO_block_size);
            // The file system lies at its offset in the image; the session counts from the start
            // of the scanned source.
            DiskInfo scanned = Scanner.shared.scanDisk ?? disk;
            w.fsOffsetOnSource = *(long*)(p + FS_INFO_offset);
            // A decrypted BitLocker file system counts from the start of the decrypted volume,
            // which is what the scan reads of it.
            if (disk.encfs == null || disk.encfs != disk.activeFS)
                w.fsOffsetOnSource -= (long)scanned.offset;
            uint ftype = *(uint*)(p + FS_INFO_ftype);
            if (ftype == (uint)TSK_FS_TYPE_ENUM.TSK_FS_TYPE_EXFAT)
            {
                w.liveCategory = (byte)FileGroupType.EXFAT;
                w.deletedCategory = (byte)FileGroupType.DeletedExFAT;
                w.partType = QUICKSCAN_FS_TYPE.PART_TYPE_EXFAT;
            }
            else if ((ftype & (uint)TSK_FS_TYPE_ENUM.TSK_FS_TYPE_APFS) != 0)
            {
                w.liveCategory = (byte)FileGroupType.EXT4;
                w.deletedCategory = (byte)FileGroupType.DeletedAPFS;
                w.partType = QUICKSCAN_FS_TYPE.QUICKSCAN_FS_EXISTING;
            }
            else
            {
                w.liveCategory = FileCategory.unreadable;
                w.deletedCategory = FileCategory.undelete;
                w.partType = (ftype & (uint)TSK_FS_TYPE_ENUM.TSK_FS_TYPE_NTFS) != 0
                    ? QUICKSCAN_FS_TYPE.PART_TYPE_NTFS : QUICKSCAN_FS_TYPE.QUICKSCAN_FS_EXISTING;
            }

            uint flags = WALK_RECURSE;
            if (arg.scanLive) flags |= WALK_ALLOC;
            if (arg.scanDeleted) flags |= WALK_UNALLOC;
            ulong root = *(ulong*)(p + FS_INFO_root_inum);

            Scanner.shared.ReportScanProgress(new RangeWithStage(0UL, 0UL, Localizer.LocalizeString("msg3036")), true);
            var handle = GCHandle.Alloc(w);
            AbstractFileSystem.QScanNow = true;
            try
            {
                if (tsk_fs_dir_walk(fs, root, flags, &onFile, (void*)GCHandle.ToIntPtr(handle)) != 0 && w.count == 0)
                {
                    e.Result = "Error: " + (Module1.tsk_error_text() ?? "the file system can not be read");
                }
            }
            finally
            {
                AbstractFileSystem.QScanNow = false;
                handle.Free();
            }
            flush(w);
        }

        private static void flush(Walk w)
        {
            if (w.batch.Count == 0)
                return;
            var list = w.batch;
            w.batch = new List<AbstractFSObject>();
            SessionManager.shared._quickProcessList(list, w.disk);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int onFile(TSK_FS_FILE* file, byte* path, void* ptr)
        {
            try
            {
                var w = (Walk)GCHandle.FromIntPtr((IntPtr)ptr).Target;
                if (Scanner.shared.isCancelled || Module1.tsk_stop_orphan != 0)
                    return WALK_STOP;
                addFile(w, file, path);
                if (w.batch.Count >= 1000)
                {
                    flush(w);
                    Scanner.shared.ReportScanProgress(new RangeWithStage(w.count, 0UL, Localizer.LocalizeString("msg3036")), false);
                }
                return WALK_CONT;
            }
            catch (Exception ex)
            {
                Logger.Trace("{0}", "quick scan: " + ex.Message);
                return WALK_CONT;
            }
        }

        private static void addFile(Walk w, TSK_FS_FILE* file, byte* path)
        {
            byte* f = (byte*)file;
            byte* name = *(byte**)(f + FILE_name);
            byte* meta = *(byte**)(f + FILE_meta);
            if (name == null)
                return;
            byte* namePtr = *(byte**)(name + NAME_name);
            if (namePtr == null)
                return;
            string fileName = Marshal.PtrToStringUTF8((IntPtr)namePtr);
            // TSK lists a FAT volume's label as an entry of the root folder, named with this mark.
            if (string.IsNullOrEmpty(fileName) || fileName == "." || fileName == ".." || fileName.EndsWith(" (Volume Label Entry)", StringComparison.Ordinal))
                return;
            uint nameType = *(uint*)(name + NAME_type);
            uint nameFlags = *(uint*)(name + NAME_flags);
            if (nameType == NAME_TYPE_DIR || nameType == NAME_TYPE_VIRT_DIR || nameType == NAME_TYPE_VIRT)
                return;
            if (nameType == NAME_TYPE_UNDEF && meta != null)
            {
                uint metaType = *(uint*)(meta + META_type);
                if (metaType == META_TYPE_DIR || metaType == META_TYPE_VIRT_DIR)
                    return;
            }
            bool deleted = (nameFlags & NAME_FLAG_UNALLOC) != 0
                           || (meta != null && (*(uint*)(meta + META_flags) & META_FLAG_UNALLOC) != 0);

            string dir = path != null ? Marshal.PtrToStringUTF8((IntPtr)path) : "";
            string full = "\\" + (dir ?? "").Replace('/', '\\') + fileName;

            var dd = new DDFile();
            dd._fileName = full;
            dd.fileCategory = deleted ? w.deletedCategory : w.liveCategory;
            if (meta != null)
            {
                long size = *(long*)(meta + META_size);
                dd.size = size > 0 ? (ulong)size : 0;
                long mtime = *(long*)(meta + META_mtime);
                if (mtime > 0)
                    dd._date = DateTime.UnixEpoch.AddSeconds(mtime);
            }
            dd.index = *(ulong*)(name + NAME_meta_addr);
            dd.filePlace = runsOf(w, file);
            if (dd.filePlace == null && dd.size > 0 && dd.size <= ResidentMax)
            {
                var data = new byte[dd.size];
                nint n;
                fixed (byte* d = data)
                    n = Module1.tsk_fs_file_read(file, 0, d, (nuint)data.Length, 0);
                if (n == data.Length)
                    dd.setAttribute(ResidentDataKey, new Claunia.PropertyList.NSData(data));
            }
            RecoveryChance.setFileQuickscanPartitionType(dd, w.disk.fs != null && w.disk.fs.isVirtual ? QUICKSCAN_FS_TYPE.QUICKSCAN_FS_VIRTUAL : w.partType);
            w.batch.Add(dd);
            w.count++;
        }

        /// <summary>
        /// The blocks of a file's data, in sectors of the scanned source; null when its data is
        /// kept inside its record (resident) or TSK gives no runs.
        /// </summary>
        private static AbstractFilePlace runsOf(Walk w, TSK_FS_FILE* file)
        {
            byte* attr = tsk_fs_file_attr_get(file);
            if (attr == null)
                return null;
            if ((*(uint*)(attr + ATTR_flags) & ATTR_NONRES) == 0)
                return null;
            var runs = new List<FileRun>();
            ulong sector = (ulong)w.sectorSize;
            for (byte* run = *(byte**)(attr + ATTR_run); run != null; run = *(byte**)(run + RUN_next))
            {
                ulong addr = *(ulong*)(run + RUN_addr);
                ulong len = *(ulong*)(run + RUN_len);
                uint rflags = *(uint*)(run + RUN_flags);
                if (len == 0)
                    continue;
                ulong blocks = len * w.blockSize / sector;
                if ((rflags & (RUN_FILLER | RUN_SPARSE)) != 0)
                {
                    runs.Add(new FileRun { startBlock = ulong.MaxValue, blockCount = blocks });
                    continue;
                }
                long bytes = w.fsOffsetOnSource + (long)(addr * w.blockSize);
                if (bytes < 0)
                    continue;
                var fr = new FileRun { startBlock = (ulong)bytes / sector, blockCount = blocks };
                if (runs.Count > 0)
                {
                    var last = runs[runs.Count - 1];
                    if (last.startBlock != ulong.MaxValue && last.startBlock + last.blockCount == fr.startBlock)
                    {
                        last.blockCount += fr.blockCount;
                        runs[runs.Count - 1] = last;
                        continue;
                    }
                }
                runs.Add(fr);
            }
            if (runs.Count == 0)
                return null;
            var fp = new AbstractFilePlace();
            fp.size = runs.Count;
            runs.CopyTo(fp.m_block);
            return fp;
        }
    }
}
