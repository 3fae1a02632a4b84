using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Reads the bytes of a scanned source, from the source's own start: through TSK's image of
    /// the disk it lies on (a partition starts at its offset there; an opened BitLocker volume is
    /// read decrypted), or, for a source with no image, from the device or file its DevicePath
    /// names, in whole sectors as raw devices require.
    /// </summary>
    internal unsafe class SourceReader : IDisposable
    {
        private readonly FileStream stream;
        private readonly TSK_IMG_INFO* img;
        private readonly ulong baseOffset;
        internal readonly ulong size;
        private readonly int sector;

        internal SourceReader(DiskInfo disk, ulong partOffset, int sectorSize)
        {
            if (disk == null)
                throw new ArgumentNullException(nameof(disk));
            sector = sectorSize > 0 ? sectorSize : 512;
            DiskInfo whole = disk.disk;
            if (disk.bitlocker != null && disk.bitlocker.tskImg != null)
            {
                img = disk.bitlocker.tskImg;
                baseOffset = 0;
                size = (ulong)img->size;
                return;
            }
            if (whole != null && whole.imgInfo != null)
            {
                img = whole.imgInfo;
                baseOffset = whole == disk ? 0 : disk.offset;
                ulong imgSize = img->size > 0 ? (ulong)img->size : 0;
                size = disk.size > 0 ? disk.size : (imgSize > baseOffset ? imgSize - baseOffset : 0);
                return;
            }
            string path = disk.DevicePath;
            if (string.IsNullOrEmpty(path) && whole != null)
                path = whole.DevicePath;
            if (string.IsNullOrEmpty(path))
                throw new IOException("the source has no device path");
            // A folder (an iOS backup) has no bytes of its own: its files are read by their restorer.
            if (Directory.Exists(path))
                return;
            // A partition that names its disk's device lies at its offset on that device.
            if (whole != null && whole != disk && (string.IsNullOrEmpty(disk.DevicePath) || disk.DevicePath == whole.DevicePath))
                baseOffset = disk.offset;
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16, FileOptions.RandomAccess);
            ulong len = 0;
            try { len = (ulong)stream.Length; } catch (Exception) { }
            size = disk.size > 0 ? disk.size : (len > baseOffset ? len - baseOffset : 0);
            if (len > 0 && baseOffset + size > len && len > baseOffset)
                size = len - baseOffset;
        }

        internal int read(ulong offset, byte[] buf, int index, int count)
        {
            if (offset >= size)
                return 0;
            if ((ulong)count > size - offset)
                count = (int)(size - offset);
            ulong abs = baseOffset + offset;
            ulong alignedStart = abs / (ulong)sector * (ulong)sector;
            int head = (int)(abs - alignedStart);
            if (head == 0 && count % sector == 0)
                return readRaw(alignedStart, buf, index, count);
            int total = ((head + count + sector - 1) / sector) * sector;
            var tmp = new byte[total];
            int got = readRaw(alignedStart, tmp, 0, total);
            int n = Math.Max(0, Math.Min(count, got - head));
            Buffer.BlockCopy(tmp, head, buf, index, n);
            return n;
        }

        private int readRaw(ulong offset, byte[] buf, int index, int count)
        {
            if (img != null)
            {
                fixed (byte* p = buf)
                {
                    nint r = Module1.tsk_img_read(img, (long)offset, p + index, (nuint)count);
                    return r < 0 ? 0 : (int)r;
                }
            }
            stream.Position = (long)offset;
            int done = 0;
            while (done < count)
            {
                int r = stream.Read(buf, index + done, count - done);
                if (r <= 0)
                    break;
                done += r;
            }
            return done;
        }

        /// <summary>
        /// Writes a found file's bytes, run by run, into its place under folder: its path in the
        /// results or, with volumes (the folder structure ignored), its top folder (its category),
        /// the volume's folder that follows it when volumes names it, and its name. progress gets
        /// the bytes written and stops the copy by returning false. Returns null, or what went
        /// wrong.
        /// </summary>
        internal string recoverFile(AbstractFile file, string folder, ISet<string> volumes, Func<ulong, bool> progress, out string target)
        {
            string rel = (file.fileName ?? file._fileName ?? "file").TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar);
            string[] parts = rel.Split(Path.DirectorySeparatorChar);
            int keep = parts.Length > 2 && volumes != null && volumes.Contains(parts[1]) ? 2 : 1;
            if (volumes != null && parts.Length > keep + 1)
                rel = Path.Combine(Path.Combine(parts[..keep]), parts[^1]);
            target = Path.Combine(folder, rel);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (File.Exists(target))
                {
                    string stem = Path.Combine(Path.GetDirectoryName(target), Path.GetFileNameWithoutExtension(target));
                    string ext = Path.GetExtension(target);
                    int k = 1;
                    do target = stem + " (" + k++ + ")" + ext; while (File.Exists(target));
                }
                var fp = file.filePlace;
                using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write);
                // A file whose scan registered a restorer of its own (the vault, a device) is
                // read by that restorer.
                AbstractRestorer own = AbstractRestorer.registeredFor(file);
                if (own != null)
                {
                    string err = own.restoreFile(file, output, progress);
                    if (err == null && file.modifiedDate is DateTime dt)
                    {
                        output.Close();
                        File.SetLastWriteTimeUtc(target, dt.ToUniversalTime());
                    }
                    return err;
                }
                ulong left = file.size;
                ulong written = 0;
                var buf = new byte[1 << 20];
                AbstractRestorer restorer = AbstractRestorer.registeredFor(file);
                if (restorer != null)
                {
                    // A file its scan keeps a restorer for (iOS) is read through that restorer.
                    string error = restorer.restoreFile(file, output, progress);
                    if (error != null)
                        return error;
                    left = 0;
                }
                else if (fp != null)
                {
                    for (int i = 0; i < fp.size && left > 0; i++)
                    {
                        ulong start = fp.m_block[i].startBlock;
                        ulong runBytes = fp.m_block[i].blockCount * (ulong)sector;
                        ulong take = Math.Min(runBytes, left);
                        ulong pos = 0;
                        while (pos < take)
                        {
                            int n = (int)Math.Min((ulong)buf.Length, take - pos);
                            int got;
                            if (start == ulong.MaxValue)
                            {
                                Array.Clear(buf, 0, n);     // a sparse run reads as zeros
                                got = n;
                            }
                            else
                            {
                                got = read(start * (ulong)sector + pos, buf, 0, n);
                            }
                            if (got <= 0)
                                return "read error at block " + (start + pos / (ulong)sector);
                            output.Write(buf, 0, got);
                            pos += (ulong)got;
                            written += (ulong)got;
                            if (progress != null && !progress(written))
                                return "cancelled";
                        }
                        left -= take;
                    }
                }
                if (left > 0 && (fp == null || fp.size == 0) && file.attributes != null
                    && file.attributes.TryGetValue(NortaRo.Scanners.QuickScan.ResidentDataKey, out NSObject resident)
                    && resident is NSData data && (ulong)data.Bytes.Length >= left)
                {
                    // The file's data lives inside its file-system record.
                    output.Write(data.Bytes, 0, (int)left);
                    written += left;
                    left = 0;
                }
                if (left > 0)
                    return "the file's blocks end before its size";
                if (file.modifiedDate is DateTime d)
                {
                    output.Flush();
                    output.Close();
                    File.SetLastWriteTimeUtc(target, d.ToUniversalTime());
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void Dispose()
        {
            stream?.Dispose();
        }
    }
}

namespace NortaRo.Scanners
{
    /// <summary>
    /// The scan methods Scanner runs on its worker thread.
    /// </summary>
    internal static class ScanMethod
    {
        /// <summary>
        /// Runs the method type stands for; an error goes to e.Result.
        /// </summary>
        internal static void run(Scanner scanner, ScanType type, DiskInfo disk, DBScannerSession sc, bool resume, DoWorkEventArgs e)
        {
            // An iPhone/iPad backup or device is read through its backup, whatever the method.
            if (IdevSources.isIdevDisk(disk))
            {
                IdevSources.run(scanner, disk, sc, e);
                return;
            }
            unlockIfEncrypted(scanner, disk);
            switch (type)
            {
                case ScanType.QuickScan:
                    quick(scanner, disk, true, true, e);
                    break;
                case ScanType.LiveScan:
                    quick(scanner, disk, true, false, e);
                    break;
                case ScanType.DeepScan:
                    deep(scanner, disk, sc, resume, scanner.scanFreeSpaceOnly, e);
                    break;
                case ScanType.MegaScan:
                    if (!resume && canQuickScan(disk))
                        quick(scanner, disk, true, true, e);
                    if (!scanner.isCancelled)
                    {
                        object quickError = e.Result;
                        e.Result = null;
                        deep(scanner, disk, sc, resume, scanner.scanFreeSpaceOnly && quickError == null, e);
                    }
                    break;
                case ScanType.VaultScan:
                    Module1.undeleteVault(disk, e);
                    break;
                case ScanType.LostHFSScan:
                case ScanType.stLostPartitions:
                    lostPartitions(scanner, disk, sc, e);
                    break;
                case ScanType.stGPRScan:
                    gpr(scanner, disk, sc, resume, e);
                    break;
                default:
                    e.Result = "Error: scan method " + type + " is not available for this source";
                    break;
            }
        }

        /// <summary>
        /// A BitLocker volume that is still locked is opened with the password the user gives
        /// (asked up to three times); without it only its raw blocks can be scanned.
        /// </summary>
        internal static void unlockIfEncrypted(Scanner scanner, DiskInfo disk)
        {
            if (disk.diskType != DiskType.DTEncrypted && disk.diskType != DiskType.DTBitlockerVolume)
                return;
            if (disk.isBitlockerOpened || scanner.askPassword == null)
                return;
            string[] buttons = { Localizer.LocalizeString("msgok"), Localizer.LocalizeString("msgcancel") };
            for (int attempt = 0; attempt < 3 && !scanner.isCancelled; attempt++)
            {
                string title = Localizer.LocalizeString(attempt == 0 ? "msg3788" : "msg3691");
                string password = scanner.askPassword(title, disk.label ?? "", buttons);
                if (password == null)
                    return;
                if (disk.openBitlocker(password) == DDBitlockerStatus.DDBitlockerStatusOk)
                    return;
            }
        }

        /// <summary>
        /// Whether a quick scan can read the source: its own file system, or one on a partition
        /// of it.
        /// </summary>
        private static bool canQuickScan(DiskInfo disk)
        {
            try
            {
                if (disk.canQuickScan)
                    return true;
                foreach (DiskInfo child in disk.children)
                    if (child.canQuickScan)
                        return true;
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The file system's files (live) and its deleted entries, through the file system reader.
        /// </summary>
        internal static void quick(Scanner scanner, DiskInfo disk, bool live, bool deleted, DoWorkEventArgs e)
        {
            if (!canQuickScan(disk))
            {
                e.Result = "Error: the file system of this source can not be read";
                return;
            }
            var arg = new QuickScanArgument { scanLive = live, scanDeleted = deleted };
            var args = new DoWorkEventArgs(arg);
            scanner.ReportScanProgress(new RangeWithStage(0UL, 0UL, Localizer.LocalizeString("msg3036")), true);
            QuickScan.run(disk, args);
            if (args.Result != null)
                e.Result = args.Result;
        }

        /// <summary>
        /// Reads the source block by block and hands the blocks to the carvers. With freeOnly, the
        /// blocks the listed files use are skipped. An unfinished scan keeps its state in the
        /// session, so that it can go on later.
        /// </summary>
        internal static unsafe void deep(Scanner scanner, DiskInfo disk, DBScannerSession sc, bool resume, bool freeOnly, DoWorkEventArgs e)
        {
            int bs = sc.sectorSize > 0 ? sc.sectorSize : 512;
            DeepScanner deep = sc.deepScanner;
            if (deep == null)
            {
                deep = new DeepScanner(bs, 0, disk.size);
                if (resume && sc.deepScanState != null)
                    deep.initWithDictionary(sc.deepScanState);
                sc.deepScanner = deep;
            }
            // A source whose file system cannot be opened is treated as damaged by the carvers
            // that rebuild file systems.
            deep.corrupt = disk.activeFS == null && (disk.children == null || disk.children.Length == 0);
            if (deep.deepersList.Count == 0)
                deep.initDeepersList();
            run(scanner, disk, sc, deep, freeOnly, e, files => SessionManager.shared._processList(files));
        }

        /// <summary>
        /// The block loop: read a round of blocks (with a look-ahead past them), give it to the
        /// deep scanner, and pass the files it found on at most every ten seconds.
        /// </summary>
        internal static unsafe void run(Scanner scanner, DiskInfo disk, DBScannerSession sc, DeepScanner deep, bool freeOnly,
            DoWorkEventArgs e, Action<List<AbstractFSObject>> deliver)
        {
            int bs = deep.blocksize;
            SourceReader source;
            try
            {
                source = new SourceReader(disk, sc.partOffset, bs);
            }
            catch (Exception ex)
            {
                e.Result = "Error: cannot read the source: " + ex.Message;
                return;
            }
            using (source)
            {
                if (deep.dataSize == 0 || deep.dataSize > source.size)
                    deep.dataSize = source.size;
                ulong totalBlocks = deep.blockCount;
                const int roundBlocksMax = 2048;
                int look = DeepScanner.lookAhead;
                var buffer = new byte[roundBlocksMax * bs + look];
                var pending = new List<AbstractFSObject>();
                long lastDeliver = Environment.TickCount64;
                AbstractFilePlace free = freeOnly ? scanner.freeSpaceFor(totalBlocks) : null;
                if (free != null)
                    sc.freeSpace = free;
                int freeIndex = 0;
                string stage = Localizer.LocalizeString("msg2301");
                // A whole disk is followed over its partitions (their offsets count from its start).
                var layout = deep.layout ?? DeepLayoutNotifier.create(disk, disk.disk == disk ? disk.children : null);
                deep.layout = layout;
                ulong block = deep.currentBlock;
                TSK_FS_INFO* tsk = disk.fs != null ? disk.fs.tskFS() : null;

                while (block < totalBlocks)
                {
                    if (scanner.isCancelled)
                        break;
                    // Free-space only: go to the next free run and read no further than its end.
                    ulong limit = totalBlocks;
                    if (free != null)
                    {
                        while (freeIndex < free.size && free.m_block[freeIndex].startBlock + free.m_block[freeIndex].blockCount <= block)
                            freeIndex++;
                        if (freeIndex >= free.size)
                            break;
                        if (block < free.m_block[freeIndex].startBlock)
                        {
                            block = free.m_block[freeIndex].startBlock;
                            deep.processList.Clear();   // a file cannot run on through used blocks
                        }
                        limit = free.m_block[freeIndex].startBlock + free.m_block[freeIndex].blockCount;
                    }
                    int round = (int)Math.Min(roundBlocksMax, limit - block);
                    int want = round * bs + look;
                    int got = source.read(block * (ulong)bs, buffer, 0, want);
                    if (got <= 0)
                    {
                        e.Result = "Error: read error at block " + block;
                        break;
                    }
                    ulong roundBytes = Math.Min((ulong)round * (ulong)bs, (ulong)got);
                    deep.validAfter = (ulong)got - roundBytes;
                    List<AbstractFSObject> found;
                    fixed (byte* p = buffer)
                    {
                        found = deep.getFilesFrom(p, roundBytes, block, true);
                    }
                    if (found != null)
                        pending.AddRange(found);
                    // A cancel inside the round stops the carvers at a block of it (their
                    // currentBlock); the rest of the round is left for the resumed scan.
                    block = scanner.isCancelled ? Math.Max(block, deep.currentBlock) : block + (roundBytes + (ulong)bs - 1) / (ulong)bs;
                    deep.currentBlock = block;
                    layout.advanceToPosition(block * (ulong)bs);
                    sc.bytesScanned = block * (double)bs;
                    scanner.ReportScanProgress(new RangeWithStageDeep(block, totalBlocks, stage), false);

                    if (pending.Count > 0 && Environment.TickCount64 - lastDeliver > 10000)
                    {
                        prepare(scanner, disk, sc, pending, tsk, bs, e);
                        deliver(new List<AbstractFSObject>(pending));
                        pending.Clear();
                        lastDeliver = Environment.TickCount64;
                    }
                    if (scanner.isCancelled)
                        break;
                }
                deep.validAfter = 0;
                bool finished = !scanner.isCancelled && (block >= totalBlocks || free != null);
                if (finished)
                {
                    deep.finish();
                    sc.deepScanState = null;
                }
                else
                {
                    sc.deepScanState = deep.encodeToDictionary();
                }
                var last = deep.getFilesFrom(null, 0, block, false);
                if (last != null)
                    pending.AddRange(last);
                if (pending.Count > 0)
                {
                    prepare(scanner, disk, sc, pending, tsk, bs, e);
                    deliver(new List<AbstractFSObject>(pending));
                }
            }
        }

        /// <summary>
        /// What the scan does to its found files before they join the results: sizes checked
        /// against their blocks, a first recovery chance, and a found partition becomes a new
        /// source that is quick-scanned at once.
        /// </summary>
        private static unsafe void prepare(Scanner scanner, DiskInfo disk, DBScannerSession sc, List<AbstractFSObject> files,
            TSK_FS_INFO* tsk, int bs, DoWorkEventArgs e)
        {
            foreach (AbstractFSObject o in files)
            {
                var file = (AbstractFile)o;
                file.fixSize(tsk);
                RecoveryChance.setFileRecoveryChance(file, RECOVERY_CHANCE.RC_GOOD);
                if (scanner.isCancelled || !file.isFoundPartition())
                    continue;
                var fp = file.filePlace;
                if (fp == null || fp.size == 0)
                    continue;
                ulong offset = fp.m_block[0].startBlock * (ulong)bs;
                DiskInfo part = disk.addVirtualPartition(offset, file.size);
                sc.addVirtualPartition(offset);
                // The lost partition is listed under its name, and its files lie in a folder of
                // that name, which the lost-partition filter looks for.
                string lostName = part != null && !string.IsNullOrEmpty(part.label) ? part.label : GlobalMembers.getFileName(file._fileName);
                SessionManager.shared.addLostPartition(lostName);
                if (part != null && !scanner.isCancelled && canQuickScan(part))
                {
                    var args = new DoWorkEventArgs(new QuickScanArgument { scanLive = true, scanDeleted = true });
                    string saved = scanner.appendedName;
                    scanner.appendedName = "\\" + DiskInfo.fixFileName(lostName);
                    try
                    {
                        QuickScan.run(part, args);
                    }
                    finally
                    {
                        scanner.appendedName = saved;
                    }
                    if (e.Result == null)
                        e.Result = args.Result;
                }
            }
        }

        /// <summary>
        /// Looks for partitions that the partition table no longer lists, with the partition
        /// probes; each found one becomes a new source under the disk.
        /// </summary>
        internal static unsafe void lostPartitions(Scanner scanner, DiskInfo disk, DBScannerSession sc, DoWorkEventArgs e)
        {
            int bs = sc.sectorSize > 0 ? sc.sectorSize : 512;
            using var ps = new PartitionScanner(bs, disk);
            ps.scan(scanner, disk, sc, e);
        }

        /// <summary>
        /// Camera recovery: the file system's files first, then the camera engine reads the disk
        /// cluster by cluster and rebuilds the camera files (GprScanner.scanDisk).
        /// </summary>
        internal static void gpr(Scanner scanner, DiskInfo disk, DBScannerSession sc, bool resume, DoWorkEventArgs e)
        {
            var g = scanner.gprScanner ?? new GprScanner();
            scanner.gprScanner = g;
            g.selectedDisk = disk;
            try
            {
                if (g.canQuickScan())
                    g.quickScan(disk);
                if (scanner.isCancelled)
                    return;
                if (!g.scanDisk(disk) && !scanner.isCancelled)
                    e.Result = "Error: the disk cannot be read";
            }
            finally
            {
                g.cleanupAfterQuickScan();
            }
        }
    }
}
