/*
 * Holds the single shared scan session of the process and the state around it: the loaded
 * DBScannerSession, file filters, selection and recovery totals, and four BackgroundWorker slots
 * for session load/save, backup, recovery and file updates. Each worker slot is paired with
 * progress and completion callbacks, and the session and update-files completion handlers copy the
 * callback, clear the slot under sessionLock, then invoke the copy, so a null worker field means
 * that job is over. Scanned file lists pass through updateQueue to makeFolderLikeList, which hands
 * them to the session. cleanScanSession stops scanning, recovery and pending workers before it
 * closes the session and resets filters and counters. Many members call GC.KeepAlive(this) so the
 * instance stays reachable until that point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;

using Claunia.PropertyList;

namespace NortaRo
{
	public partial class SessionManager : IDisposable
	{
		/// <summary>
		/// The loaded session, or null when there is none. Most readers take sessionLock and copy
		/// it to a local first. cleanScanSession closes its database and sets it back to null.
		/// </summary>
		internal DBScannerSession scan;
		internal UInt64 _recoverErrorFiles;

		/// <summary>
		/// Static extension sets shared by every instance. extFor intersects the found extensions
		/// with one of them, or removes all five for the remaining group.
		/// </summary>
		internal static HashSet<string> _EXT_PICTURE;
		internal static HashSet<string> _EXT_SOUND;
		internal static HashSet<string> _EXT_VIDEO;
		internal static HashSet<string> _EXT_TEXT;
		internal static HashSet<string> _EXT_ARCH;

		private UInt64 __recoverErrorSize;
		/// <summary>
		/// Lazily created singleton. cleanUp clears it, and the next read of shared builds a fresh
		/// instance.
		/// </summary>
		private static SessionManager _shared = null;
		private static readonly object _sharedLock = new object();

		/// <summary>
		/// Tick count of the last forced collection. makeFolderLikeList uses it to space GC.Collect
		/// calls at least 10 seconds apart.
		/// </summary>
		private uint lastGCCollect;

		/// <summary>
		/// Each worker slot has a progress and a completion callback. The matching _clean_worker
		/// method clears all of them together under sessionLock.
		/// </summary>
		private ProgressCallback _sessionProgress;
		private CompleteCallback _sessionComplete;
		private BackgroundWorker workerSession;

		private ProgressCallback _backupProgress;
		private CompleteCallback _backupComplete;
		private BackgroundWorker workerBackup;

		private RecoverProgressCallback _recoverProgress;
		private CompleteCallback _recoverComplete;
		private DiskInfo recoverDisk;
		private BackgroundWorker workerRecover;

		private ProgressCallback _updateFilesProgress;
		private CompleteCallback _updateFilesComplete;
		private BackgroundWorker workerUpdateFiles;
		/// <summary>
		/// Tick count of the last fileListChangedCallback dispatch, used by filesChanged to
		/// throttle unforced reports.
		/// </summary>
		private uint lastFilesChangeReport;

		internal static uint lastProcess = 0;

		internal readonly SerialQueue updateQueue;

		/// <summary>
		/// Second copy of the filter settings. cleanScanSession resets both copies, but not always
		/// to the same value: minimum size becomes 0 here and null in the public field.
		/// </summary>
		internal FileGroupType filterGroupPrev;
		internal String filterSearchPrev;
		internal ValueType filterSizeMinPrev;
		internal ValueType filterSizeMaxPrev;
		internal ValueType filterDateMinPrev;
		internal ValueType filterDateMaxPrev;
		internal String filterLostPartitionPrev;
		internal bool filterSystemPrev;
		internal RecoveryChanceFilter filterRecoveryChancePrev = RecoveryChanceFilter.Unset;

		internal string[] filterExtsPrev;
		internal bool filterExtsExcludePrev;
		internal bool filterPossibleDuplicatesPrev;

		/// <summary>
		/// Lost partition names. lostPartitionCount, foundLostPartitions and statistics read it,
		/// and cleanScanSession clears it.
		/// </summary>
		internal HashSet<string> virtualPartitions;

		/// <summary>
		/// Guards scan and the clearing of worker slots. The readers below take it so they see
		/// either a whole session or none.
		/// </summary>
		internal readonly object sessionLock;
		internal readonly object deepLock;

		/// <summary>
		/// Set true by stopRecover and during cleanScanSession while it stops work, then reset to
		/// false at the end of cleanScanSession.
		/// </summary>
		internal bool cancelledByUser;

		/// <summary>
		/// Selection totals exposed read-only below. cleanScanSession zeroes all three.
		/// </summary>
		internal UInt64 __selectedFiles;
		internal UInt64 __selectedSize;
		internal UInt64 __selectedSizeVault;
		internal FolderObjectSort __sortFiles;
		internal RangeWithFile _recoverState;

		/// <summary>
		/// Dictionary keys written by the statistics property.
		/// </summary>
		public const string SessionStatDiskUIDKey = "diskUID";
		public const string SessionStatDiskNameKey = "diskName";
		public const string SessionStatSizeKey = "size";
		public const string SessionStatScanTypeKey = "scanType";
		public const string SessionStatFilesKey = "files";
		public const string SessionStatCompletedKey = "completed";
		public const string SessionStatLostKey = "lost";
		public const string SessionStatDateKey = "date";
		public const string SessionStatDiskTypeKey = "diskType";
		public const string SessionStatIsCancelledKey = "isCancelled";

		public bool activated;

		/// <summary>
		/// Optional notification hooks. They may be null, and the wrappers below invoke them from a
		/// new thread or task, not from the caller's thread.
		/// </summary>
		public RawCallback autosaveRequiredCallback;
		public RawCallback fileListChangedCallback;
		public RawCallback selectionChangedCallback;
		/// <summary>
		/// Called from the wait loops in cleanScanSession, and only on the main thread, so events
		/// keep being processed while that thread waits.
		/// </summary>
		public RawCallback DoEvents;

		public FileGroupType filterGroup;
		public string filterSearch;
		public ValueType filterSizeMin;
		public ValueType filterSizeMax;
		public ValueType filterDateMin;
		public ValueType filterDateMax;
		public bool filterSystem;
		public RecoveryChanceFilter filterRecoveryChance;
		public string filterLostPartition;
		public string[] filterExts;
		public bool filterExtsExclude;
		public bool filterPossibleDuplicates;

		/// <summary>
		/// Clears the worker reference and both callbacks together under sessionLock.
		/// cleanScanSession polls workerSession for null to know a load or save has finished.
		/// </summary>
		private void _clean_workerSession()
		{
			lock (sessionLock) {
				workerSession = null;
				_sessionComplete = null;
				_sessionProgress = null;
			}
		}

		private void _clean_workerBackup()
		{
			lock (sessionLock) {
				workerBackup = null;
				_backupComplete = null;
				_backupProgress = null;
			}
		}

		private void _clean_workerUpdateFiles()
		{
			lock (sessionLock) {
				workerUpdateFiles = null;
				_updateFilesComplete = null;
				_updateFilesProgress = null;
			}
		}

		private void _clean_workerRecover()
		{
			lock (sessionLock) {
				workerRecover = null;
				_recoverProgress = null;
				_recoverComplete = null;
				recoverDisk = null;
			}
		}

		/// <summary>
		/// Creates the session worker but does not start it. load selects the load or save
		/// handlers, and the caller must run the worker afterwards. WorkerReportsProgress is set to
		/// true so that reportSaveLoadProgress passes its check.
		/// </summary>
		private void sessionWorkerInit(ProgressCallback progress, CompleteCallback complete, bool load)
		{
			workerSession = new BackgroundWorker();
			_sessionProgress = progress;
			_sessionComplete = complete;

			if (load) {
				workerSession.DoWork += backgroundWorkerSessionLoad_DoWork;
				workerSession.RunWorkerCompleted += backgroundWorkerSessionLoad_RunWorkerCompleted;
			}
			else {
				workerSession.DoWork += backgroundWorkerSessionSave_DoWork;
				workerSession.RunWorkerCompleted += backgroundWorkerSessionSave_RunWorkerCompleted;
			}
			workerSession.ProgressChanged += backgroundWorkerSession_ProgressChanged;
			workerSession.WorkerReportsProgress = true;

			GC.KeepAlive(this);
		}

		private void backgroundWorkerSessionSave_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			String result = workerResult(e);

			// The callback is copied before _clean_workerSession nulls the field, so the caller is
			// still notified after the slot has been freed.
			var comp = _sessionComplete;
			_clean_workerSession();
			if (comp != null) comp(result);

			GC.KeepAlive(this);
		}

		private void backgroundWorkerSessionLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			String result = workerResult(e);

			var comp = _sessionComplete;
			_clean_workerSession();
			if (comp != null) comp(result);

			GC.KeepAlive(this);
		}

		private void backgroundWorkerSession_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// The check uses the exact runtime type, so a UserState whose type merely derives from
			// Range is not forwarded.
			if (e.UserState != null && e.UserState.GetType() == typeof(Range)) {
				var prog = _sessionProgress;
				if (prog != null) {
					var rng = (Range)e.UserState;
					prog(rng);
				}
			}

			GC.KeepAlive(this);
		}

		/// <summary>
		/// Frees the update slot before calling back, then tells the Mounter about the session
		/// mount path, if any, so the mounted view can pick up the changed files.
		/// </summary>
		private void updateFilesWorker_Compeleted(object sender, RunWorkerCompletedEventArgs e)
		{
			String result = workerResult(e);

			var comp = _updateFilesComplete;
			_clean_workerUpdateFiles();
			if (comp != null) comp(result);

			string mountPath = Mounter.shared.sessionMountPath;
			if (mountPath != null)
				Mounter.shared.notifyChange(mountPath);

			GC.KeepAlive(this);
		}

		private void updateFilesWorker_Progress(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState != null && e.UserState.GetType() == typeof(Range)) {
				var prog = _updateFilesProgress;
				if (prog != null) {
					var rng = (Range)e.UserState;
					prog(rng);
				}
			}

			GC.KeepAlive(this);
		}

		private void _makeFolderLikeListDoIt(object list)
		{
			// The queue passes an object, and the `as` cast turns anything that is not a
			// List<AbstractFSObject> into null.
			makeFolderLikeList(list as List<AbstractFSObject>);
		}

		private void _filesChanged()
		{
			var del = fileListChangedCallback;
			if (del != null) del();
			GC.KeepAlive(this);
		}

		private void _selectionChanged()
		{
			var del = selectionChangedCallback;
			if (del != null) del();
			GC.KeepAlive(this);
		}

		private void _autosaveRequired()
		{
			var del = autosaveRequiredCallback;
			if (del != null) del();
			GC.KeepAlive(this);
		}

		internal void _autosaveFiles()
		{
			// The callback runs on a new thread, so the caller does not wait for the autosave.
			if (autosaveRequiredCallback != null)
				new Thread(new ThreadStart(_autosaveRequired)).Start();
			GC.KeepAlive(this);
		}

		internal void _processList(List<AbstractFSObject> list)
		{
			// Queues the list for makeFolderLikeList, so lists are merged into the session in the
			// order they are queued.
			updateQueue.Enqueue(_makeFolderLikeListDoIt, list, true);
			GC.KeepAlive(this);
		}

		/// <summary>
		/// Prepares each file before queuing the list: it fixes sizes against the disk's TSK
		/// filesystem, prefixes names with the scanner's appended name, and retags categories for
		/// virtual filesystems. It also takes unreadable and undelete files out of the scanner's
		/// free-space count.
		/// </summary>
		internal unsafe void _quickProcessList(List<AbstractFSObject> list, DiskInfo disk)
		{
			// With no list or no disk nothing can be prepared, so the input goes to the queue
			// unchanged, null included.
			if (list == null) {
				updateQueue.Enqueue(_makeFolderLikeListDoIt, list, true);
				return;
			}

			if (disk == null) {
				updateQueue.Enqueue(_makeFolderLikeListDoIt, list, true);
				return;
			}

			Int32 cnt = list.Count;
			String appendedName;
			// A null appended name becomes an empty prefix, so file names stay as scanned.
			if (Scanner.shared.appendedName != null)
				appendedName = Scanner.shared.appendedName;
			else
				appendedName = "";

			var fs = disk.fs;
			TSK_FS_INFO* tskfs;
			if (fs != null)
				tskfs = fs.tskFS();
			else
				tskfs = null;

			for (Int32 i = 0; i < cnt; ++i) {
				// Every element must be an AbstractFile, or the cast throws.
				var file = (AbstractFile)list[i];
				file.fixSize(tskfs);
				file.fileName = appendedName + file._fileName;
				// The retagging runs before the category test below. On a virtual filesystem an
				// unreadable file becomes virtual and an undelete file becomes virtualU, so those
				// files are never subtracted from free space.
				if (fs != null && fs.isVirtual && (file.fileCategory == FileCategory.unreadable))
					file.fileCategory = FileCategory.@virtual;
				if (fs != null && fs.isVirtual && (file.fileCategory == FileCategory.undelete))
					file.fileCategory = FileCategory.virtualU;
				var cat = file.fileCategory;
				if ((cat == FileCategory.unreadable) || (cat == FileCategory.undelete)) {
					// Free space is adjusted only when the disk has a filesystem.
					if (fs != null)
						Scanner.shared.subtractFromFreeSpace(file);
				}
			}

			updateQueue.Enqueue(_makeFolderLikeListDoIt, list, true);
			GC.KeepAlive(this);
		}

		internal void _waitForProcessListFinished()
		{
			// Queues a null action through the two-argument overload, with false where the list
			// calls pass true.
			updateQueue.Enqueue((Action)null, false);
			GC.KeepAlive(this);
		}

		internal DBScannerSession _currentScan()
		{
			DBScannerSession s;
			lock (sessionLock) {
				GC.KeepAlive(this);
				s = scan;
			}
			return s;
		}

		/// <summary>
		/// Only drops the static reference. It neither disposes nor cleans the old instance.
		/// </summary>
		static internal void cleanUp()
		{
			lock (_sharedLock) {
				_shared = null;
			}
		}

		public AbstractFolder getFolderFor(String path)
		{
			var sc = scan;
			if (sc == null) return null;
			var tmp = sc.getFolderFor(path, false);
			GC.KeepAlive(this);
			return tmp;
		}

		public static SessionManager shared {
			get {
				// The lock-free fast path covers the case where the instance already exists. The
				// second null check inside the lock stops two threads from each creating one.
				if (_shared != null) return _shared;
				SessionManager tmp;
				lock (_sharedLock) {
					if (_shared == null) {
						_shared = new SessionManager();
						// Each new singleton switches adaptiveIgnoreDirStructure on, overriding
						// any earlier setting.
						_adaptiveIgnoreDirStructure = true;
					}
					tmp = _shared;
				}
				return tmp;
			}
		}

		public void filesChanged(bool forced)
		{
			var del = fileListChangedCallback;
			if (del == null) return;

			// Unsigned subtraction keeps the one-second throttle right across tick wraparound. For
			// example, last = 4294967000 and tc = 500 give 796, which is under 1000, so the report
			// is skipped. forced skips the check.
			uint tc = (uint)Environment.TickCount;
			if (!forced && ((tc - lastFilesChangeReport) < 1000)) return;
			lastFilesChangeReport = tc;
			// The callback runs as a task, so the caller is not blocked. lastFilesChangeReport
			// changes only when a report is actually sent.
			new Task(_filesChanged).Start();

			GC.KeepAlive(this);
		}

		public void selectionChanged()
		{
			var del = selectionChangedCallback;
			if (del == null) return;

			new Task(_selectionChanged).Start();
			GC.KeepAlive(this);
		}

		public HashSet<String> EXT_PICTURE { get { return _EXT_PICTURE; } }
		public HashSet<String> EXT_SOUND { get { return _EXT_SOUND; } }
		public HashSet<String> EXT_VIDEO { get { return _EXT_VIDEO; } }
		public HashSet<String> EXT_TEXT { get { return _EXT_TEXT; } }
		public HashSet<String> EXT_ARCH { get { return _EXT_ARCH; } }

		public bool saveRequired {
			get {
				DBScannerSession scanRef;
				lock (sessionLock) {
					scanRef = scan;
					if (scanRef == null)
						return false;
					return scanRef.saveRequired;
				}
			}
		}

		public void reportSaveLoadProgress(int percent, Range range)
		{
			// The field is copied first because a completion handler can null it at any moment.
			// Exceptions from ReportProgress are swallowed, so a late report is simply dropped.
			var worker = workerSession;
			if (worker != null && worker.WorkerReportsProgress) {
				try {
					worker.ReportProgress(percent, range);
				}
				catch (Exception e) { }
			}

			GC.KeepAlive(this);
		}

		public void reportBackupProgress(int percent, Range range)
		{
			var worker = workerBackup;
			if (worker != null && worker.WorkerReportsProgress) {
				try {
					worker.ReportProgress(percent, range);
				}
				catch (Exception e) { }
			}

			GC.KeepAlive(this);
		}

		public void reportRecoverProgress(int percent, Range range)
		{
			var worker = workerRecover;
			if (worker != null && worker.WorkerReportsProgress) {
				try {
					worker.ReportProgress(percent, range);
				}
				catch (Exception e) { }
			}

			GC.KeepAlive(this);
		}

		public void reportUpdaterProgress(int percent, Range range)
		{
			var worker = workerUpdateFiles;
			// Unlike the other report methods, this one also requires the update worker to be
			// running.
			if (worker != null && worker.IsBusy && worker.WorkerReportsProgress) {
				try {
					worker.ReportProgress(percent, range);
				}
				catch (Exception e) { }
			}

			GC.KeepAlive(this);
		}

		public void makeFolderLikeList(List<AbstractFSObject> list)
		{
			var sc = scan;
			if (sc != null) {
				sc._makeFolderLikeList(list);

				// Forcing a collection after each list could be costly, so it happens at most once
				// every 10000 ms of tick count.
				uint tc = (uint)Environment.TickCount;
				if (tc - lastGCCollect > 10000) {
					lastGCCollect = tc;
					GC.Collect();
				}
				GC.KeepAlive(this);
			}
		}

		public DiskInfo partitionForLoadedSession()
		{
			lock (sessionLock) {
				if (scan == null)
					return null;

				// Once the disk is found by UID, it is returned as is when it is not its own
				// parent disk, or when the session covers the whole disk (offset 0, size equal).
				// Otherwise the partition is looked up by the session's offset and size.
				var disk = DisksEnumerator.shared.getDiskByUID(scan.diskUID);
				if (disk != null) {
					if (disk != disk.disk || (scan.partOffset == 0 && scan.partSize == disk.size)) {
						GC.KeepAlive(this);
						return disk;
					}

					long psize = (Int64)scan.partSize;
					long poff = (Int64)scan.partOffset;
					var part = disk.getPartition(poff, psize, 0, 1);
					GC.KeepAlive(this);
					return part;
				}

				// When no disk matches the UID, the first enumerated disk whose offset and size
				// equal the session's is used. An empty list gives null.
				var disks = DisksEnumerator.shared.disks();
				int di = 0;
				DiskInfo d;
				if (disks.Length > 0) do {
						d = disks[di];
						if ((d.offset == scan.partOffset) && (d.size == scan.partSize)) {
							GC.KeepAlive(this);
							return d;
						}
						di++;
					} while (di < disks.Length);

				return null;
			}
		}

		/// <summary>
		/// The order matters: mounts are dropped and the scan is cancelled and awaited first, then
		/// recovery is stopped, then the update and session workers are awaited. Only after that is
		/// the session closed and the state reset under sessionLock.
		/// </summary>
		public void cleanScanSession()
		{
			// Stop deepscan
			Mounter.shared.unmountPreview();
			Mounter.shared.unmountSession();
			Scanner.shared._cancelScan();
			// Polls every 100 ms. On the main thread DoEvents is pumped so that work needing that
			// thread can finish, otherwise the wait might never end.
			if (Scanner.shared.isBusy) do {
					Thread.Sleep(100);
					if ((Module1.mainThreadId == Thread.CurrentThread.ManagedThreadId) && (DoEvents != null))
						DoEvents();
				} while (Scanner.shared.isBusy);

			cancelledByUser = true;
			_stopRecover();

			// Waits until the completion handlers have nulled the worker slots, so no worker is
			// still touching the session when it is closed.
			if (workerUpdateFiles != null) do {
					Thread.Sleep(100);
					if ((Module1.mainThreadId == Thread.CurrentThread.ManagedThreadId) && (DoEvents != null))
						DoEvents();
				} while (workerUpdateFiles != null);

			if (workerSession != null) do {
					Thread.Sleep(100);
					if ((Module1.mainThreadId == Thread.CurrentThread.ManagedThreadId) && (DoEvents != null))
						DoEvents();
				} while (workerSession != null);

			// Every reset happens under one lock, so readers see either the old session or the
			// fully reset state.
			lock (sessionLock) {
				// Clean up
				if (scan != null)
					scan.database.Close();
				scan = null;
				__sortFiles = FolderObjectSort.Undef;		// sort order undefined

				filterGroup = FileGroupType.AllFiles;			// Use All Files by Default
				filterSizeMin = null;					// -- not use "Minimum Size" filter
				filterSizeMax = null;					// -- not use "Maximum Size" filter
				filterSearch = null;					// -- not use "Filename" filter
				filterDateMin = null;					// -- not use "Creation date" filter
				filterDateMax = null;					// -- not use "Creation date" filter
				filterSystem = false;					// -- not show system files
				filterLostPartition = null; // nothing to show

				filterGroupPrev = FileGroupType.AllFiles;		// Use All Files by default
				// The second copy's minimum size is reset to 0 rather than null, unlike
				// filterSizeMin.
				filterSizeMinPrev = (UInt64)0;		// Size >= 0
				filterSizeMaxPrev = null;				// Size Unrestricted
				filterSearchPrev = null;				// No search
				filterDateMinPrev = null;				// Date Start Unrestricted
				filterDateMaxPrev = null;				// Date End Unrestricted
				filterSystemPrev = false;				// Files Only
				filterLostPartitionPrev = null;	// Lost partition

				virtualPartitions.Clear();		// nothing to show
				filterRecoveryChance = RecoveryChanceFilter.Unset;
				filterRecoveryChancePrev = RecoveryChanceFilter.Unset;

				__selectedFiles = 0;
				__selectedSize = 0;
				__selectedSizeVault = 0;

				// The per-group counters are static, so they must be zeroed here or the next
				// session would start with stale counts.
				ScannerRezult._fileGroupCntInfo[FileGroupType.AllFiles] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Pictures] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Video] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Audio] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Documents] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Archives] = 0;
				ScannerRezult._fileGroupCntInfo[FileGroupType.Other] = 0;

				var now = DateTime.Now;
				Mounter.shared.modificationDate = now;

				Scanner.shared.scanDisk = null;
				Scanner.shared.scanDiskParents.Clear();
				// Both cancellation flags are cleared so that the next scan does not start out
				// cancelled.
				cancelledByUser = false;
				Scanner.shared.cancelledByUser = false;
				Scanner.shared.clearFreeSpace();

				// Runs a full collection and waits for finalizers, so the memory of the dropped
				// session is reclaimed right away.
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			GC.KeepAlive(this);
		}

		public AbstractFolder structuredFiles()
		{
			lock (sessionLock) {
				GC.KeepAlive(this);
				var s = scan;
				return s != null ? s._structuredFiles : null;
			}
		}

		public AbstractFolder plainFiles()
		{
			lock (sessionLock) {
				GC.KeepAlive(this);
				var s = scan;
				return s != null ? s._plainFiles : null;
			}
		}

		public AbstractFolder selectedFilesFolder()
		{
			lock (sessionLock) {
				GC.KeepAlive(this);
				var s = scan;
				return s != null ? s._selectedFiles : null;
			}
		}

		/// <summary>
		/// Maps the session's numeric scan code to ScanType. Both 2 and 4 map to VaultScan, and any
		/// other code, or having no session, gives UnknownScan.
		/// </summary>
		public ScanType scanType {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s != null) {
						switch (s.scanType) {
						case 0:
							GC.KeepAlive(this);
							return ScanType.DeepScan;
						case 1:
							GC.KeepAlive(this);
							return ScanType.QuickScan;
						case 2:
						case 4:
							GC.KeepAlive(this);
							return ScanType.VaultScan;
						case 8:
							GC.KeepAlive(this);
							return ScanType.LostHFSScan;
						case 16:
							GC.KeepAlive(this);
							return ScanType.MegaScan;
						case 32:
							GC.KeepAlive(this);
							return ScanType.LiveScan;
						case 64:
							GC.KeepAlive(this);
							return ScanType.stLostPartitions;
						case 128:
							GC.KeepAlive(this);
							return ScanType.stGPRScan;
						default:
							// all others
							break;
						}
					}
				}
				return ScanType.UnknownScan;
			}
		}

		public bool scanComplete {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s == null) {
						GC.KeepAlive(this);
						return false;
					}
					var res = s.completed;
					GC.KeepAlive(this);
					return res;
				}
			}
		}

		public int lostPartitionCount { get { lock (sessionLock) { GC.KeepAlive(this); return virtualPartitions.Count; } } }

		public string[] foundLostPartitions { get { lock (sessionLock) { GC.KeepAlive(this); return virtualPartitions.ToArray(); } } }

		/// <summary>
		/// Returns 0 without a session even though the static counters may still hold values.
		/// </summary>
		public ulong countForFileGroup(FileGroupType type)
		{
			lock (sessionLock) {
				if (scan == null) return 0;
				var res = ScannerRezult._fileGroupCntInfo[type];
				GC.KeepAlive(this);
				return res;
			}
		}

		public ulong countForFileExt(String ext)
		{
			// Null or empty extensions return 0 without taking the lock. An unknown extension also
			// gives 0, because TryGetValue leaves the default in stat.
			if (String.IsNullOrEmpty(ext)) {
				GC.KeepAlive(this);
				return 0;
			}
			lock (sessionLock) {
				UInt64 stat = 0;
				if (scan != null)
					DBScannerSession._extCount.TryGetValue(ext, out stat);
				GC.KeepAlive(this);
				return stat;
			}
		}

		/// <summary>
		/// Returns null with no session or when the group's count is 0. Otherwise it returns the
		/// found extensions of that group, sorted by CompareByExtCount for this session.
		/// </summary>
		public String[] extFor(FileGroupType type)
		{
			lock (sessionLock) {
				if (scan != null && ScannerRezult._fileGroupCntInfo[type] > 0) {
					var tmp = new HashSet<string>(DBScannerSession._extCount.Keys);
					switch (type) {
					case FileGroupType.AllFiles:
						break;
					case FileGroupType.Pictures:
						tmp.IntersectWith(_EXT_PICTURE);
						break;
					case FileGroupType.Video:
						tmp.IntersectWith(_EXT_VIDEO);
						break;
					case FileGroupType.Audio:
						tmp.IntersectWith(_EXT_SOUND);
						break;
					case FileGroupType.Documents:
						tmp.IntersectWith(_EXT_TEXT);
						break;
					case FileGroupType.Archives:
						tmp.IntersectWith(_EXT_ARCH);
						break;
					// Any other group, such as Other, keeps only the extensions that are in none
					// of the five known sets.
					default:
						tmp.ExceptWith(_EXT_PICTURE);
						tmp.ExceptWith(_EXT_VIDEO);
						tmp.ExceptWith(_EXT_SOUND);
						tmp.ExceptWith(_EXT_TEXT);
						tmp.ExceptWith(_EXT_ARCH);
						break;
					}

					var list = new List<string>(tmp);
					var sc = scan;
					list.Sort(new CompareByExtCount(sc));
					var arr = list.ToArray();
					GC.KeepAlive(this);
					return arr;
				}
				GC.KeepAlive(this);
				return null;
			}
		}

		public UInt64 totalFiles {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s != null) {
						var cnt = s._rawFiles._count;
						GC.KeepAlive(this);
						return cnt;
					}
					GC.KeepAlive(this);
					return 0;
				}
			}
		}

		public UInt64 totalSize {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s != null) {
						var cnt = s._rawFiles._rawSize;
						return cnt;
					}
					return 0;
				}
			}
		}

		/// <summary>
		/// Returns null with no session or no disk UID. Otherwise it snapshots the session under
		/// sessionLock, using a localized name when the disk name is empty.
		/// </summary>
		public NSDictionary statistics {
			get {
				NSDictionary res;
				lock (sessionLock) {
					var s = scan;
					if ((s == null) || (s.diskUID == null)) {
						GC.KeepAlive(this);
						return null;
					}
					res = new NSDictionary();
					res[SessionStatDiskUIDKey] = NSObject.Wrap(scan.diskUID);
					res[SessionStatScanTypeKey] = NSObject.Wrap((int)scanType);
					res[SessionStatFilesKey] = NSObject.Wrap((long)scan._rawFiles._count);
					res[SessionStatSizeKey] = NSObject.Wrap((long)scan._rawFiles._rawSize);
					res[SessionStatCompletedKey] = NSObject.Wrap(scan.completed);
					res[SessionStatLostKey] = NSObject.Wrap(virtualPartitions.Count);
					res[SessionStatDiskNameKey] = NSObject.Wrap(String.IsNullOrEmpty(scan.diskName) ? Localizer.LocalizeString("msg0059") : scan.diskName);
					res[SessionStatDiskTypeKey] = NSObject.Wrap((int)scan.diskType);
					res[SessionStatIsCancelledKey] = NSObject.Wrap(scan.isCancelled);
					GC.KeepAlive(this);
				}
				return res;
			}
		}

		public NSDictionary statForSession(String path)
		{
			var tmp = DBScannerSession.sessionStatictics(path);
			GC.KeepAlive(this);
			return tmp;
		}


		public UInt64 selectedFiles { get { return __selectedFiles; } }
		public UInt64 selectedSize { get { return __selectedSize; } }
		public UInt64 selectedSizeVault { get { return __selectedSizeVault; } }

		/// <summary>
		/// Marks every plain file that is neither marked nor recovered. Files that are already
		/// marked or already recovered keep their current state.
		/// </summary>
		public void checkOnlyUnrecovered()
		{
			DBScannerSession sc;
			lock (sessionLock)
				sc = scan;
			if (sc == null) return;

			// Locks the plain-file folder itself, not sessionLock, while walking its children.
			lock (sc._plainFiles) {
				var changed = false;
				foreach (AbstractFile f in sc._plainFiles._children) {
					if (f._mark) continue;
					if (f._recovered) continue;
					f.SetMark(true, false);
					changed = true;
				}
				// Only one selection notification is sent, and only when at least one mark
				// changed.
				if (changed)
					shared.selectionChanged();
			}
			GC.KeepAlive(this);
		}

		public UInt64 recoverErrorFiles { get { return _recoverErrorFiles; } }
		public UInt64 recoverErrorSize { get { return __recoverErrorSize; } }

		public RangeWithFile recoverState { get { return _recoverState; } }

		public string recoverLog {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s == null)
						return null;

					var res = s.logError;
					return res;
				}
			}
		}

		public string currentSaveFilename {
			get {
				lock (sessionLock) {
					var s = scan;
					if (s == null) {
						GC.KeepAlive(this);
						return null;
					}

					var res = s.saveFileName;
					GC.KeepAlive(this);
					return res;
				}
			}
		}

		/// <summary>
		/// When both workers exist, the recover worker's cancellation flag wins, and the backup
		/// worker is never checked.
		/// </summary>
		public bool isStopped {
			get {
				{
					var wr = workerRecover;
					if (wr != null)
						return wr.CancellationPending;
				}
				{
					var wr = workerBackup;
					if (wr != null) {
						var pnd = wr.CancellationPending;
						GC.KeepAlive(this);
						return pnd;
					}
				}
				GC.KeepAlive(this);
				return false;
			}
		}

		/// <summary>
		/// The user-cancel flag is set before the stop, unlike stopBackup, which sets nothing.
		/// </summary>
		public void stopRecover()
		{
			cancelledByUser = true;
			_stopRecover();
		}

		public void stopBackup()
		{
			_stopBackup();
		}

		public bool isRecoveringNow { get { return workerRecover != null; } }

		/// <summary>
		/// The inverse of the scanType mapping: VaultScan is passed as 2, and stLostPartitions,
		/// stGPRScan and UnknownScan give false without asking RecoveryChance.
		/// </summary>
		public bool isScanTypeRequireRecoveryChances(ScanType scanType)
		{
			bool res;
			switch (scanType) {
			case ScanType.QuickScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(1);
				break;
			case ScanType.VaultScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(2);
				break;
			case ScanType.DeepScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(0);
				break;
			case ScanType.LostHFSScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(8);
				break;
			case ScanType.MegaScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(16);
				break;
			case ScanType.LiveScan:
				res = RecoveryChance.isScanTypeRequireRecoveryChances(32);
				break;
			default:
				res = false;
				break;
			}
			GC.KeepAlive(this);
			return res;
		}

		/// <summary>
		/// Reads the session's setting under sessionLock. Without a session it is false.
		/// </summary>
		public bool isCalculateRecoveryChances {
			get {
				lock (sessionLock) {
					var session = scan;
					if (session == null) {
						GC.KeepAlive(this);
						return false;
					}

					GC.KeepAlive(this);
					var res = session.isCalculateRecoveryChances;
					return res;
				}
			}
		}

		/// <summary>
		/// Same pattern as above, but for the session's calculateRecoveryChancesNow flag. Without a
		/// session it is false.
		/// </summary>
		public bool isCalculateRecoveryChancesNow {
			get {
				lock (sessionLock) {
					var session = scan;
					if (session == null) {
						return false;
					}

					var res = session.calculateRecoveryChancesNow;
					return res;
				}
			}
		}

        /// <summary>
        /// Static, so it is shared by every instance. Creating the singleton sets it to true.
        /// </summary>
        private static bool _adaptiveIgnoreDirStructure = false;

        public static bool adaptiveIgnoreDirStructure
        {
            get { return _adaptiveIgnoreDirStructure; }
            set { _adaptiveIgnoreDirStructure = value; }
        }

        public bool userCancelled{ get { return cancelledByUser; } }

        private void releaseSession()
        {
            cleanScanSession();
        }

        private void disposeSession()
        {
            releaseSession();
        }

        /// <summary>
        /// With disposing true, the session is cleaned and updateQueue is disposed in finally, even
        /// if the cleanup throws. With false, only the session is released and updateQueue is left
        /// alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                try {
                    disposeSession();
                } finally {
                    updateQueue.Dispose();
                }
            } else {
                releaseSession();
            }
        }

        /// <summary>
        /// SuppressFinalize follows the full cleanup, so Dispose(false) is not run again for this
        /// instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
