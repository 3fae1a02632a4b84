using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Runs the scans of the selected source (DisksEnumerator.shared.selected): quick (the file
    /// system's files, deleted ones included), deep (signature carving), all methods in turn,
    /// existing files only, the recovery vault, lost partitions and camera (GPR) recovery. One scan
    /// runs at a time, on a background worker; the host gets progress and completion through the
    /// callbacks it passes to beginScan, on the thread that started the scan. The source is made
    /// read-only while it is scanned.
    /// </summary>
    public class Scanner
    {
        private static Scanner _shared;
        private static readonly object _sharedLock = new object();

        public static Scanner shared
        {
            get
            {
                if (_shared != null)
                    return _shared;
                lock (_sharedLock)
                {
                    if (_shared == null)
                        _shared = new Scanner();
                    return _shared;
                }
            }
        }

        private BackgroundWorker worker;
        private ScanProgressCallback _progress;
        private CompleteCallback _complete;
        private readonly Stopwatch clock = new Stopwatch();
        private double elapsedBefore;
        private long lastReport;
        private volatile bool _cancelled;

        /// <summary>The source being scanned, and the disks it lies on.</summary>
        public DiskInfo scanDisk;
        internal readonly List<DiskInfo> scanDiskParents = new List<DiskInfo>();

        /// <summary>The scan method running now.</summary>
        public ScanType currentScanType = ScanType.UnknownScan;

        /// <summary>The user stopped the scan (not an error).</summary>
        internal bool cancelledByUser;

        /// <summary>The deep scan reads only the space the file system does not use.</summary>
        public bool scanFreeSpaceOnly;

        /// <summary>The scan rates the recovery chances of what it finds.</summary>
        public bool isCalculateRecoveryChances = true;

        /// <summary>
        /// The scan read one volume of a larger disk: the host offers to scan the entire disk,
        /// where more may be found.
        /// </summary>
        public bool needNotifyAboutDiskScan;

        /// <summary>The text put in front of the names of files a quick scan lists.</summary>
        internal string appendedName;

        /// <summary>When the scan started, in seconds since 1970 (UTC).</summary>
        public double startScan;

        /// <summary>The camera-recovery engine of a GPR scan, or null.</summary>
        public GprScanner gprScanner;

        /// <summary>
        /// Asks the user for a password (title, text, buttons); returns it, or null when cancelled.
        /// </summary>
        public Func<string, string, string[], string> askPassword;

        /// <summary>Withdraws a password question that is still shown.</summary>
        public Action cancelPassword;

        /// <summary>
        /// The free space of the scanned file system, as runs of blocks: what the deep scan reads
        /// when scanFreeSpaceOnly is on. The quick scan takes the files it lists out of it.
        /// </summary>
        internal AbstractFilePlace freeSpace;
        private readonly List<FileRun> usedRuns = new List<FileRun>();

        private Scanner()
        {
        }

        public bool isBusy => worker != null;

        public bool isCancelled => _cancelled;

        public bool userCancelled => cancelledByUser;

        /// <summary>
        /// A deep scan is running: stopping it keeps where it got to, so it can go on later
        /// (the host shows "pause" instead of "stop").
        /// </summary>
        public bool canPaused => worker != null && isDeepMethod(currentScanType);

        /// <summary>The current session is a deep scan that stopped before its end.</summary>
        public bool canResume
        {
            get
            {
                if (worker != null)
                    return false;
                var sc = SessionManager.shared._currentScan();
                return sc != null && !sc.completed && sc.deepScanState != null;
            }
        }

        /// <summary>The seconds the scan has run, pauses left out.</summary>
        public double elapsedTime => elapsedBefore + clock.Elapsed.TotalSeconds;

        /// <summary>
        /// The methods whose block reading can stop and go on later.
        /// </summary>
        private static bool isDeepMethod(ScanType t)
        {
            return t == ScanType.DeepScan || t == ScanType.MegaScan;
        }

        /// <summary>
        /// The number the session keeps for a scan method.
        /// </summary>
        internal static int sessionScanType(ScanType t)
        {
            switch (t)
            {
                case ScanType.DeepScan: return 0;
                case ScanType.QuickScan: return 1;
                case ScanType.VaultScan: return 2;
                case ScanType.LostHFSScan: return 8;
                case ScanType.MegaScan: return 16;
                case ScanType.LiveScan: return 32;
                case ScanType.stLostPartitions: return 64;
                case ScanType.stGPRScan: return 128;
                default: return 0;
            }
        }

        public void beginScan(ScanType type, ScanProgressCallback progress, CompleteCallback complete)
        {
            beginScan(type, progress, null, complete);
        }

        /// <summary>
        /// Starts a scan of the selected source. parameters holds the scan's own settings (GPR:
        /// CameraType, ClusterSize, ClusterStart). A deep scan of the source whose unfinished deep
        /// scan is the current session goes on where it stopped. complete gets null, or the error.
        /// </summary>
        public void beginScan(ScanType type, ScanProgressCallback progress, NSDictionary parameters, CompleteCallback complete)
        {
            if (worker != null)
            {
                complete?.Invoke("Error: a scan is already running");
                return;
            }
            DiskInfo disk = DisksEnumerator.shared.selected;
            if (disk == null)
            {
                complete?.Invoke("Error: partition/disk is not selected!");
                return;
            }

            DBScannerSession sc = SessionManager.shared._currentScan();
            // A deep scan of the source whose deep (or all-methods) scan stopped early goes on
            // from there; the session keeps its own scan type.
            bool resume = isDeepMethod(type) && sc != null && !sc.completed && sc.deepScanState != null
                          && sc.diskUID == disk.diskUID
                          && (sc.scanType == sessionScanType(type)
                              || (type == ScanType.DeepScan && sc.scanType == sessionScanType(ScanType.MegaScan)));
            if (!resume)
            {
                SessionManager.shared.cleanScanSession();
                sc = SessionManager.shared._createScan();
                if (sc == null)
                {
                    complete?.Invoke("Error: cant create new scan");
                    return;
                }
                sc.diskUID = disk.diskUID;
                sc.diskName = disk.label;
                sc.diskType = disk.diskType;
                sc.partOffset = disk.offset;
                sc.partSize = disk.size;
                sc.sectorSize = disk.sectorSize > 0 ? disk.sectorSize : 512;
                sc.scanType = sessionScanType(type);
                if (type == ScanType.stGPRScan)
                    sc.useCameraCategories();
                sc.scanParameters = parameters;
                sc.badBlocksCount = disk.badBlocks;
                elapsedBefore = 0;
            }
            else
            {
                elapsedBefore = sc.elapsedTime;
                if (parameters != null)
                    sc.scanParameters = parameters;
            }
            sc.isCalculateRecoveryChances = isCalculateRecoveryChances && RecoveryChance.isScanTypeRequireRecoveryChances(sc.scanType);
            sc.completed = false;
            sc.isCancelled = false;

            scanDisk = disk;
            scanDiskParents.Clear();
            scanDiskParents.AddRange(disk.allParents);
            currentScanType = type;
            _cancelled = false;
            cancelledByUser = false;
            needNotifyAboutDiskScan = false;
            appendedName = null;
            _progress = progress;
            _complete = complete;
            startScan = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            lastReport = 0;
            clock.Restart();

            disk.makeReadOnly();

            worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.WorkerSupportsCancellation = true;
            worker.DoWork += worker_DoWork;
            worker.ProgressChanged += worker_ProgressChanged;
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync(new ScanJob { type = type, disk = disk, session = sc, resume = resume });
        }

        private class ScanJob
        {
            public ScanType type;
            public DiskInfo disk;
            public DBScannerSession session;
            public bool resume;
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var job = (ScanJob)e.Argument;
            Logger.Trace("{0}", "scan " + job.type.ScanTypeToString() + " of " + job.disk.label + " started");
            Scanners.ScanMethod.run(this, job.type, job.disk, job.session, job.resume, e);
            SessionManager.shared._waitForProcessListFinished();

            DBScannerSession sc = job.session;
            sc.elapsedTime = elapsedTime;
            sc.isCancelled = _cancelled;
            sc.completed = !_cancelled && e.Result == null;
            if (sc.completed)
                sc.deepScanState = null;
            if (sc.isCalculateRecoveryChances && !_cancelled)
            {
                sc.calculateRecoveryChancesNow = true;
                try
                {
                    ReportScanProgress(new RangeWithStage(0UL, 0UL, Localizer.LocalizeString("msg2779")), true);
                    using var rc = new RecoveryChance((BackgroundWorker)sender, e, sc);
                    rc.calculate(sc, job.disk);
                }
                finally
                {
                    sc.calculateRecoveryChancesNow = false;
                }
            }
            sc.saveRequired = true;
            DiskInfo whole = job.disk.disk;
            needNotifyAboutDiskScan = !_cancelled && whole != null && whole != job.disk
                                      && job.type != ScanType.VaultScan && job.type != ScanType.stLostPartitions;
        }

        /// <summary>
        /// Tells the host how far the scan is. Reports come at most four times a second unless
        /// force is set. The host's false answer stops the scan.
        /// </summary>
        public void ReportScanProgress(Range range, bool force)
        {
            var w = worker;
            if (w == null || range == null)
                return;
            long now = Environment.TickCount64;
            if (!force && now - Interlocked.Read(ref lastReport) < 250)
                return;
            Interlocked.Exchange(ref lastReport, now);
            var sc = SessionManager.shared._currentScan();
            if (sc != null)
                sc.elapsedTime = elapsedTime;
            try
            {
                w.ReportProgress(0, range);
            }
            catch (InvalidOperationException) { }
        }

        private void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            var prog = _progress;
            if (prog != null && e.UserState is Range r)
            {
                if (!prog(r))
                    cancelScan();
            }
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            clock.Stop();
            elapsedBefore += clock.Elapsed.TotalSeconds;
            clock.Reset();
            string result = SessionManager.workerResult(e);
            try
            {
                scanDisk?.restoreReadOnly();
            }
            catch (Exception ex)
            {
                Logger.Trace("{0}", "restore read-only: " + ex.Message);
            }
            var comp = _complete;
            worker = null;
            _progress = null;
            _complete = null;
            Logger.Trace("{0}", "scan " + currentScanType.ScanTypeToString() + " ended: " + (result ?? "complete"));
            SessionManager.shared._autosaveFiles();
            comp?.Invoke(result);
        }

        /// <summary>
        /// The user stops the scan; what it found so far stays.
        /// </summary>
        public void cancelScan()
        {
            cancelledByUser = true;
            SessionManager.shared.cancelledByUser = true;
            _cancelScan();
        }

        /// <summary>
        /// Stops the scan: the methods see isCancelled and end at their next block or file.
        /// </summary>
        internal void _cancelScan()
        {
            if (worker == null)
                return;
            _cancelled = true;
            cancelPassword?.Invoke();
            worker?.CancelAsync();
        }

        /// <summary>
        /// Starts the free space over as the whole source (nothing known to be used).
        /// </summary>
        internal void clearFreeSpace()
        {
            lock (usedRuns)
            {
                usedRuns.Clear();
                freeSpace = null;
            }
        }

        /// <summary>
        /// Takes the blocks of a file the file system lists out of the free space.
        /// </summary>
        internal void subtractFromFreeSpace(AbstractFile file)
        {
            var fp = file?.filePlace;
            if (fp == null || fp.size == 0)
                return;
            lock (usedRuns)
            {
                for (int i = 0; i < fp.size; i++)
                {
                    if (fp.m_block[i].startBlock != ulong.MaxValue && fp.m_block[i].blockCount > 0)
                        usedRuns.Add(fp.m_block[i]);
                }
                freeSpace = null;
            }
        }

        /// <summary>
        /// The runs of blocks in [0, totalBlocks) that no listed file uses (blocks of the file
        /// system's own sector size, as the files' runs count them).
        /// </summary>
        internal AbstractFilePlace freeSpaceFor(ulong totalBlocks)
        {
            lock (usedRuns)
            {
                if (freeSpace != null)
                    return freeSpace;
                var used = new List<FileRun>(usedRuns);
                used.Sort((a, b) => a.startBlock.CompareTo(b.startBlock));
                var fp = new AbstractFilePlace();
                var runs = new List<FileRun>();
                ulong pos = 0;
                foreach (var r in used)
                {
                    if (r.startBlock > pos)
                        runs.Add(new FileRun { startBlock = pos, blockCount = Math.Min(r.startBlock, totalBlocks) - pos });
                    ulong end = r.startBlock + r.blockCount;
                    if (end > pos)
                        pos = end;
                    if (pos >= totalBlocks)
                        break;
                }
                if (pos < totalBlocks)
                    runs.Add(new FileRun { startBlock = pos, blockCount = totalBlocks - pos });
                runs.RemoveAll(r => r.blockCount == 0);
                fp.size = runs.Count;
                runs.CopyTo(fp.m_block);
                freeSpace = fp;
                return fp;
            }
        }
    }
}
