using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Claunia.PropertyList;

namespace NortaRo
{
	public partial class SessionManager
	{
		static SessionManager()
		{
			_EXT_PICTURE = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"jpg", "jpeg", "jpe", "jfif", "png", "gif", "bmp", "dib", "tif", "tiff", "ico", "icns", "cur", "ani", "psd", "psb",
				"pcx", "ppm", "pgm", "pbm", "tga", "webp", "heic", "heif", "jp2", "jpx", "j2k", "exr", "hdr", "xcf", "svg",
				"emf", "wmf", "cdr", "ai", "eps", "dds", "mpo", "insp", "gpr", "dng", "cr2", "cr3", "crw", "nef", "nrw", "arw",
				"srf", "sr2", "orf", "raf", "rw2", "rwl", "pef", "srw", "x3f", "x3i", "erf", "kdc", "dcr", "mef", "mos", "mrw",
				"iiq", "3fr", "fff", "raw", "ari", "djvu", "pcd", "thm", "sib"
			};
			_EXT_SOUND = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"mp3", "wav", "aif", "aiff", "aifc", "flac", "ogg", "oga", "opus", "m4a", "m4b", "m4p", "aac", "wma", "amr", "au",
				"snd", "mid", "midi", "ra", "ape", "caf", "gsm", "ds2", "dss", "efa", "flp", "als", "rns", "itl", "mus", "mpc", "vox"
			};
			_EXT_VIDEO = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"mp4", "m4v", "mov", "qt", "avi", "mkv", "webm", "wmv", "asf", "flv", "f4v", "swf", "mpg", "mpeg", "m2v", "vob",
				"mts", "m2ts", "ts", "3gp", "3g2", "mxf", "r3d", "braw", "mlv", "vp6", "dv", "insv", "lrv", "lrf", "360", "crm",
				"trec", "rm", "rmvb", "ogv", "m2t"
			};
			_EXT_TEXT = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"txt", "rtf", "doc", "docx", "dot", "dotx", "xls", "xlsx", "xlsb", "ppt", "pptx", "pps", "ppsx", "odt", "ods",
				"odp", "pdf", "xps", "epub", "mobi", "azw", "djv", "htm", "html", "xml", "csv", "json", "md", "tex", "wpd", "wps",
				"pages", "numbers", "key", "one", "pub", "vsd", "vsdx", "mdb", "accdb", "sqlite", "db", "pst", "ost", "msg",
				"eml", "mbx", "nsf", "dwg", "dxf", "skp", "c4d", "blend", "stl", "3dm", "vwx", "ind", "indd", "qxd", "cwk",
				"opj", "gpx", "ged", "sla", "tax", "chm", "hwp", "xhw"
			};
			_EXT_ARCH = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
				"zip", "rar", "7z", "gz", "tgz", "bz2", "xz", "tar", "cab", "arj", "lha", "lzh", "iso", "dmg", "z", "lz",
				"lzma", "zst", "cpio", "rpm", "deb", "jar", "apk", "war", "bkf", "tib", "vdi", "vhd", "vhdx", "vmdk", "sit", "sitx"
			};
		}

		private SessionManager()
		{
			sessionLock = new object();
			deepLock = new object();
			updateQueue = new SerialQueue();
			virtualPartitions = new HashSet<string>();
			filterGroup = FileGroupType.AllFiles;
			filterGroupPrev = FileGroupType.AllFiles;
			filterRecoveryChance = RecoveryChanceFilter.Unset;
			__sortFiles = FolderObjectSort.Undef;
			DoEvents = pumpHostEvents;
		}

		/// <summary>
		/// What DoEvents does unless the host sets its own: while the host's thread waits here for a
		/// worker, the messages queued for that thread (the workers' completion reports among them)
		/// are handled, so the wait can end.
		/// </summary>
		private static void pumpHostEvents()
		{
			var ctx = SynchronizationContext.Current;
			if (ctx == null || ctx.GetType().Name != "DispatcherSynchronizationContext")
				return;
			pumpDispatcher();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static void pumpDispatcher()
		{
			var frame = new System.Windows.Threading.DispatcherFrame();
			System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
				System.Windows.Threading.DispatcherPriority.Background,
				new System.Windows.Threading.DispatcherOperationCallback(f => { ((System.Windows.Threading.DispatcherFrame)f).Continue = false; return null; }),
				frame);
			System.Windows.Threading.Dispatcher.PushFrame(frame);
		}

		/// <summary>
		/// The files keep the folders they were found in (false), or are listed straight under
		/// their category when the host asks to ignore the folder structure (true).
		/// </summary>
		public static bool ignoreDirStructure;

		/// <summary>
		/// Only the files inside this folder are shown; null shows every folder.
		/// </summary>
		public AbstractFolder filterFolder;

		private AbstractFolder filterFolderPrev;

		/// <summary>
		/// The parameters of the current scan (GPR: CameraType, ClusterSize, ClusterStart), or null.
		/// </summary>
		public NSDictionary scanParameters {
			get {
				lock (sessionLock) {
					return scan?.scanParameters;
				}
			}
		}

		/// <summary>
		/// The current session, read without waiting for the session lock.
		/// </summary>
		internal DBScannerSession mek()
		{
			return scan;
		}

		/// <summary>
		/// Starts a new session for a scan, replacing the current one (whose database is closed).
		/// Null when no session can be made.
		/// </summary>
		internal DBScannerSession _createScan()
		{
			DBScannerSession created;
			try {
				created = new DBScannerSession();
			}
			catch (Exception ex) {
				Logger.Trace("{0}", "cannot create a scan session: " + ex.Message);
				return null;
			}
			DBScannerSession old;
			lock (sessionLock) {
				old = scan;
				scan = created;
				virtualPartitions.Clear();
				__selectedFiles = 0;
				__selectedSize = 0;
				__selectedSizeVault = 0;
				_recoverErrorFiles = 0;
				__recoverErrorSize = 0;
				__sortFiles = FolderObjectSort.Undef;
			}
			if (old != null) {
				try { old.Dispose(); } catch (Exception) { }
			}
			return created;
		}

		/// <summary>
		/// Records a lost partition the scan found, under the name its folder has in the results.
		/// </summary>
		internal void addLostPartition(string name)
		{
			lock (sessionLock) {
				if (!string.IsNullOrEmpty(name))
					virtualPartitions.Add(name);
			}
		}

		/// <summary>
		/// Marks or unmarks the given files and folders, and tells the host once at the end.
		/// </summary>
		public void SetMark(AbstractFSObject[] items, bool mark)
		{
			if (items == null || items.Length == 0)
				return;
			lock (sessionLock) {
				foreach (AbstractFSObject o in items) {
					if (o is AbstractFile f)
						f.SetMark(mark, false);
					else if (o is AbstractFolder folder)
						folder.mark = mark ? FSObjectMark.Checked : FSObjectMark.Unchecked;
				}
			}
			selectionChanged();
		}

		#region Filters

		/// <summary>
		/// Extensions of files that keep secrets: password stores, keys and encrypted containers.
		/// </summary>
		internal static readonly HashSet<string> _EXT_ENCRYPTED = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
			"kdbx", "kdb", "pfx", "p12", "p8", "cer", "jks", "keystore", "psafe3", "keychain", "pgd", "pgp", "gpg", "asc",
			"aes", "axx", "tc", "hc", "bek", "fve"
		};

		private static ulong? toSize(ValueType v)
		{
			if (v == null)
				return null;
			try { return Convert.ToUInt64(v); }
			catch (Exception) { return null; }
		}

		private static DateTime? toDate(ValueType v)
		{
			if (v is DateTime d)
				return d;
			if (v is DateTimeOffset o)
				return o.UtcDateTime;
			return null;
		}

		private Regex searchRegex;
		private string searchRegexFor;

		/// <summary>
		/// Whether a name matches the search text: a part of the name, or with * and ? a pattern of
		/// the whole name; case is ignored.
		/// </summary>
		internal bool matchesSearch(string name, string search)
		{
			if (string.IsNullOrEmpty(search))
				return true;
			if (name == null)
				return false;
			if (search.IndexOf('*') < 0 && search.IndexOf('?') < 0)
				return name.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) >= 0;
			if (searchRegexFor != search) {
				searchRegex = new Regex("^" + Regex.Escape(search).Replace("\\*", ".*").Replace("\\?", ".") + "$",
					RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
				searchRegexFor = search;
			}
			return searchRegex.IsMatch(name);
		}

		private static bool chanceMatches(RecoveryChanceFilter filter, FSObjectRecoveryChance chance)
		{
			if (filter == RecoveryChanceFilter.Unset)
				return true;
			RecoveryChanceFilter bit;
			switch (chance) {
			case FSObjectRecoveryChance.Excellent:
			case FSObjectRecoveryChance.Good:
			case FSObjectRecoveryChance.ZeroSize:
				bit = RecoveryChanceFilter.High;
				break;
			case FSObjectRecoveryChance.Above_average:
			case FSObjectRecoveryChance.Average:
				bit = RecoveryChanceFilter.Average;
				break;
			case FSObjectRecoveryChance.Below_average:
			case FSObjectRecoveryChance.Poor:
				bit = RecoveryChanceFilter.Low;
				break;
			default:
				bit = RecoveryChanceFilter.Unknown;
				break;
			}
			return (filter & bit) != 0;
		}

		private HashSet<(ulong, string)> duplicateKeys;

		/// <summary>
		/// The (size, extension) pairs that more than one found file has: the possible duplicates.
		/// </summary>
		private HashSet<(ulong, string)> findDuplicateKeys()
		{
			var seen = new HashSet<(ulong, string)>();
			var dup = new HashSet<(ulong, string)>();
			var sc = scan;
			if (sc?.m_resultFiles == null)
				return dup;
			foreach (AbstractFSObject o in sc.m_resultFiles) {
				if (!(o is AbstractFile f) || f.size == 0)
					continue;
				var key = (f.size, DBScannerSession.extOf(f._fileName));
				if (!seen.Add(key))
					dup.Add(key);
			}
			return dup;
		}

		/// <summary>
		/// Whether a file is shown with the current filters: type group, extensions, name search,
		/// size and date ranges, system files, recovery chance, lost partition, folder and possible
		/// duplicates. A size range whose minimum is above its maximum lets no file through.
		/// </summary>
		internal bool passesFilters(AbstractFile file)
		{
			string name = file.fileName;
			string ext = DBScannerSession.extOf(file._fileName);

			switch (filterGroup) {
			case FileGroupType.AllFiles:
			case FileGroupType.Unknown:
				break;
			case FileGroupType.Encrypted:
				if (!_EXT_ENCRYPTED.Contains(ext)) return false;
				break;
			case FileGroupType.bad:
				var rc = file.deletedState;
				if (!(file.HasError || rc == FSObjectRecoveryChance.Poor || rc == FSObjectRecoveryChance.Below_average)) return false;
				break;
			default:
				if (DBScannerSession.groupForExt(ext) != filterGroup) return false;
				break;
			}

			var exts = filterExts;
			if (exts != null && exts.Length > 0) {
				bool listed = exts.Any(e => e != null && string.Equals(e.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
				if (listed == filterExtsExclude) return false;
			}

			if (!string.IsNullOrEmpty(filterSearch) && !matchesSearch(file.name, filterSearch))
				return false;

			ulong? min = toSize(filterSizeMin), max = toSize(filterSizeMax);
			if (min.HasValue && file.size < min.Value) return false;
			if (max.HasValue && file.size > max.Value) return false;

			DateTime? dmin = toDate(filterDateMin), dmax = toDate(filterDateMax);
			if (dmin.HasValue || dmax.HasValue) {
				if (!(file.modifiedDate is DateTime d)) return false;
				if (dmin.HasValue && d < dmin.Value) return false;
				if (dmax.HasValue && d > dmax.Value) return false;
			}

			if (!filterSystem && scan != null && name != null && scan.isSystemPath(name))
				return false;

			if (!chanceMatches(filterRecoveryChance, file.deletedState))
				return false;

			// A lost partition's files lie in a folder named after it (Scanner puts them there).
			if (!string.IsNullOrEmpty(filterLostPartition)) {
				string folder = "\\" + DiskInfo.fixFileName(filterLostPartition) + "\\";
				if (name == null || name.IndexOf(folder, StringComparison.OrdinalIgnoreCase) < 0)
					return false;
			}

			var ff = filterFolder;
			if (ff != null && ff.fileName != null && ff.fileName != "\\") {
				string prefix = ff.fileName.TrimEnd('\\') + "\\";
				if (name == null || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
			}

			if (filterPossibleDuplicates) {
				var keys = duplicateKeys ??= findDuplicateKeys();
				if (!keys.Contains((file.size, ext))) return false;
			}
			return true;
		}

		/// <summary>
		/// Whether any filter changed since the trees were last built.
		/// </summary>
		internal bool filtersChanged()
		{
			return filterGroup != filterGroupPrev || filterSearch != filterSearchPrev
				|| !Equals(filterSizeMin, filterSizeMinPrev) || !Equals(filterSizeMax, filterSizeMaxPrev)
				|| !Equals(filterDateMin, filterDateMinPrev) || !Equals(filterDateMax, filterDateMaxPrev)
				|| filterSystem != filterSystemPrev || filterLostPartition != filterLostPartitionPrev
				|| filterRecoveryChance != filterRecoveryChancePrev || filterExtsExclude != filterExtsExcludePrev
				|| filterPossibleDuplicates != filterPossibleDuplicatesPrev || filterFolder != filterFolderPrev
				|| !((filterExts ?? new string[0]).SequenceEqual(filterExtsPrev ?? new string[0]));
		}

		private void rememberFilters()
		{
			filterGroupPrev = filterGroup;
			filterSearchPrev = filterSearch;
			filterSizeMinPrev = filterSizeMin;
			filterSizeMaxPrev = filterSizeMax;
			filterDateMinPrev = filterDateMin;
			filterDateMaxPrev = filterDateMax;
			filterSystemPrev = filterSystem;
			filterLostPartitionPrev = filterLostPartition;
			filterRecoveryChancePrev = filterRecoveryChance;
			filterExtsPrev = filterExts == null ? null : (string[])filterExts.Clone();
			filterExtsExcludePrev = filterExtsExclude;
			filterPossibleDuplicatesPrev = filterPossibleDuplicates;
			filterFolderPrev = filterFolder;
		}

		/// <summary>
		/// Rebuilds the folder tree and the plain list from all found files with the current
		/// filters, in the background. progress gets the files gone through; complete gets null or
		/// the error.
		/// </summary>
		public void updateFiles(ProgressCallback progress, CompleteCallback complete)
		{
			lock (sessionLock) {
				_updateFilesProgress = progress;
				_updateFilesComplete = complete;
				if (workerUpdateFiles != null) {
					// A rebuild is running: it starts over with the current filters and reports to
					// this caller, so no one waits here.
					rebuildAgain = true;
					return;
				}
				workerUpdateFiles = new BackgroundWorker();
				workerUpdateFiles.WorkerReportsProgress = true;
				workerUpdateFiles.WorkerSupportsCancellation = true;
				workerUpdateFiles.DoWork += updateFilesWorker_DoWork;
				workerUpdateFiles.ProgressChanged += updateFilesWorker_Progress;
				workerUpdateFiles.RunWorkerCompleted += updateFilesWorker_Compeleted;
				workerUpdateFiles.RunWorkerAsync();
			}
		}

		/// <summary>
		/// Set when the filters changed again while the trees were being rebuilt.
		/// </summary>
		private volatile bool rebuildAgain;

		private void updateFilesWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			var worker = (BackgroundWorker)sender;
			DBScannerSession sc = _currentScan();
			if (sc == null) {
				e.Result = "Error: no scan session";
				return;
			}
			_waitForProcessListFinished();
			do {
				rebuildAgain = false;
				rebuildTrees(sc, worker, e);
			} while (rebuildAgain && !worker.CancellationPending);
		}

		/// <summary>
		/// Builds the trees of a session again from its list of all files.
		/// </summary>
		internal void rebuildTrees(DBScannerSession sc, BackgroundWorker worker, DoWorkEventArgs e)
		{
			List<AbstractFSObject> all;
			var structured = sc._structuredFiles;
			// The list is taken and the trees emptied at once, so a file found meanwhile goes
			// into the new trees and is not lost.
			lock (sessionLock) {
				all = new List<AbstractFSObject>(sc.m_resultFiles);
				duplicateKeys = null;
				searchRegexFor = null;
				structured.removeAllObjects();
				sc._plainFiles.removeAllObjects();
				sc.subFoldersMap.Clear();
				sc.subFoldersMap["\\"] = structured;
				rememberFilters();
			}
			int n = all.Count;
			for (int i = 0; i < n; i++) {
				if (worker != null && worker.CancellationPending) {
					if (e != null) e.Cancel = true;
					return;
				}
				if (rebuildAgain)
					return;
				if (all[i] is AbstractFile f) {
					lock (sessionLock) {
						if (passesFilters(f))
							sc.addToTrees(f);
					}
				}
				if (worker != null && (i & 1023) == 0)
					reportUpdaterProgress(n == 0 ? 100 : (int)(i * 100L / n), new Range((ulong)i, (ulong)n));
			}
			lock (sessionLock) {
				var sort = __sortFiles;
				if (sort != FolderObjectSort.Undef)
					sortTree(structured, sort);
			}
			filesChanged(true);
		}

		private static void sortTree(AbstractFolder folder, FolderObjectSort sort)
		{
			folder._sort = FolderObjectSort.Undef;
			folder.sort = sort;
			foreach (AbstractFSObject o in folder._children.ToArray())
				if (o is AbstractFolder sub)
					sortTree(sub, sort);
		}

		#endregion

		#region Sessions

		/// <summary>
		/// Saves the current session into path (a ".ddscan" file) in the background.
		/// </summary>
		public void saveSession(string path, ProgressCallback progress, CompleteCallback complete)
		{
			lock (sessionLock) {
				if (workerSession != null) {
					complete?.Invoke("Error: a session is being saved or loaded");
					return;
				}
				sessionWorkerInit(progress, complete, false);
				workerSession.RunWorkerAsync(path);
			}
		}

		/// <summary>
		/// Loads a saved session from path in the background, replacing the current one.
		/// </summary>
		public void loadSession(string path, ProgressCallback progress, CompleteCallback complete)
		{
			lock (sessionLock) {
				if (workerSession != null) {
					complete?.Invoke("Error: a session is being saved or loaded");
					return;
				}
				sessionWorkerInit(progress, complete, true);
				workerSession.RunWorkerAsync(path);
			}
		}

		private void backgroundWorkerSessionSave_DoWork(object sender, DoWorkEventArgs e)
		{
			string path = e.Argument as string;
			DBScannerSession sc = _currentScan();
			if (sc == null || sc.database == null) {
				e.Result = "Error: nothing to save";
				return;
			}
			if (string.IsNullOrEmpty(path)) {
				e.Result = "Error: no file name";
				return;
			}
			_waitForProcessListFinished();
			reportSaveLoadProgress(0, new Range(0, 2));
			lock (sessionLock) {
				sc.database.setInfo("statistics", sc.makeStatistics(virtualPartitions.Count));
				sc.database.setInfo("session", sc.encodeSession());
				var lost = new NSArray();
				foreach (string p in virtualPartitions)
					lost.Add(NSObject.Wrap(p));
				sc.database.setInfo("lostPartitions", lost);
			}
			string dir = Path.GetDirectoryName(Path.GetFullPath(path));
			if (!string.IsNullOrEmpty(dir))
				Directory.CreateDirectory(dir);
			sc.database.saveTo(path);
			sc._saveFileName = path;
			sc.saveRequired = false;
			reportSaveLoadProgress(100, new Range(2, 2));
		}

		private void backgroundWorkerSessionLoad_DoWork(object sender, DoWorkEventArgs e)
		{
			string path = e.Argument as string;
			if (string.IsNullOrEmpty(path) || !File.Exists(path)) {
				e.Result = "Error: session file not found";
				return;
			}
			SessionDatabase db;
			try {
				db = SessionDatabase.openCopyOf(path);
			}
			catch (Exception ex) {
				e.Result = "Error: " + ex.Message;
				return;
			}
			var sc = _createScan();
			if (sc == null) {
				db.Close();
				e.Result = "Error: cant create new scan";
				return;
			}
			// The loaded session reads from its own disk (partitionForLoadedSession), not from the
			// disk scanned last.
			Scanner.shared.scanDisk = null;
			Scanner.shared.scanDiskParents.Clear();
			sc.database.Close();
			sc.database = db;
			sc.initSession(db.getInfo("session") as NSDictionary);
			if (db.getInfo("lostPartitions") is NSArray lost) {
				lock (sessionLock) {
					foreach (NSObject p in lost)
						virtualPartitions.Add(p.ToString());
				}
			}
			var files = db.readFiles((done, total) => {
				reportSaveLoadProgress(total == 0 ? 100 : (int)(done * 100 / total), new Range((ulong)done, (ulong)total));
				return true;
			});
			lock (sessionLock) {
				foreach (AbstractFSObject o in files) {
					var f = (AbstractFile)o;
					sc.countFile(f);
					sc._rawFiles.addObject(f);
					if (f._mark) {
						__selectedFiles++;
						__selectedSize += f.size;
						if (f.fileCategory == 3 || f.fileCategory == 4)
							__selectedSizeVault += f.size;
					}
				}
			}
			rebuildTrees(sc, null, null);
			sc._saveFileName = path;
			sc.saveRequired = false;
			reportSaveLoadProgress(100, new Range((ulong)files.Count, (ulong)files.Count));
		}

		#endregion

		#region Recovery

		/// <summary>
		/// Copies the marked files that are not yet recovered into the folder path, keeping their
		/// folders unless ignoreDirStructure is set, in the background. progress gets the file being
		/// written; complete gets null or the error.
		/// </summary>
		public void recoverFiles(string path, RecoverProgressCallback progress, CompleteCallback complete)
		{
			lock (sessionLock) {
				if (workerRecover != null) {
					complete?.Invoke("Error: recovery is already running");
					return;
				}
				DBScannerSession sc = scan;
				if (sc == null) {
					complete?.Invoke("Error: no scan session");
					return;
				}
				cancelledByUser = false;
				_recoverProgress = progress;
				_recoverComplete = complete;
				recoverDisk = Scanner.shared.scanDisk ?? partitionForLoadedSession();
				workerRecover = new BackgroundWorker();
				workerRecover.WorkerReportsProgress = true;
				workerRecover.WorkerSupportsCancellation = true;
				workerRecover.DoWork += recoverWorker_DoWork;
				workerRecover.ProgressChanged += recoverWorker_Progress;
				workerRecover.RunWorkerCompleted += recoverWorker_Completed;
				recoverIdle.Reset();
				workerRecover.RunWorkerAsync(path);
			}
		}

		/// <summary>
		/// Set while no recovery work runs (the worker's completion may still be on its way).
		/// </summary>
		private readonly ManualResetEventSlim recoverIdle = new ManualResetEventSlim(true);

		private void recoverWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			recoverIdle.Reset();
			try {
				recoverFilesWork((BackgroundWorker)sender, e);
			}
			finally {
				recoverIdle.Set();
			}
		}

		private void recoverFilesWork(BackgroundWorker worker, DoWorkEventArgs e)
		{
			string dest = e.Argument as string;
			DBScannerSession sc = _currentScan();
			DiskInfo disk = recoverDisk;
			if (sc == null || disk == null) {
				e.Result = "Error: partition/disk is not selected!";
				return;
			}
			if (string.IsNullOrEmpty(dest)) {
				e.Result = "Error: no destination folder";
				return;
			}
			// Without the folder structure a file goes straight into its category folder and the
			// folder of its volume (a partition of the scanned disk, a lost partition).
			HashSet<string> volumes = null;
			if (ignoreDirStructure) {
				volumes = new HashSet<string>(Scanners.QuickScan.hasFileTree(disk) ? new string[0]
					: disk.children.Where(Scanners.QuickScan.hasFileTree).Select(Scanners.QuickScan.volumeFolder));
				lock (sessionLock)
					volumes.UnionWith(virtualPartitions.Select(DiskInfo.fixFileName));
			}
			List<AbstractFile> files;
			lock (sessionLock) {
				files = sc.m_resultFiles.OfType<AbstractFile>().Where(f => f._mark).ToList();
				// The recovery log (selectedFilesFolder) lists the files of this recovery.
				lock (sc._selectedFiles) {
					sc._selectedFiles._children.Clear();
					sc._selectedFiles._children.AddRange(files);
				}
			}
			ulong total = 0;
			foreach (var f in files) total += f.size;
			ulong done = 0;
			_recoverErrorFiles = 0;
			__recoverErrorSize = 0;
			var log = new System.Text.StringBuilder();
			using (var source = new SourceReader(disk, sc.partOffset, sc.sectorSize)) {
				for (int i = 0; i < files.Count; i++) {
					var f = files[i];
					// As the host reads it: location and length count files, curSize and
					// totalSize count bytes of the whole recovery.
					var state = new RangeWithFile((ulong)i, (ulong)files.Count, done, total, f);
					_recoverState = state;
					reportRecoverProgress(total == 0 ? 0 : (int)(done * 100 / total), state);
					ulong before = done;
					string error = source.recoverFile(f, dest, volumes, (ulong cur) => {
						state.curSize = before + cur;
						// The host answers a progress report with false to stop, also inside a
						// long file.
						reportRecoverProgress(total == 0 ? 0 : (int)(state.curSize * 100 / total), state);
						return !worker.CancellationPending;
					}, out string written);
					if (error != null) {
						_recoverErrorFiles++;
						__recoverErrorSize += f.size;
						f.error = error;
						log.AppendLine(f.fileName + ": " + error);
					}
					else {
						f.recovered = true;
						f.error = null;
						f.recoveredFileName = written;
						(f as DDFile)?.recoveredChanged();
						// A recovered file leaves the selection: what stays marked is what
						// failed or was not reached (the host counts recovered bytes so).
						lock (sessionLock)
							f.SetMark(false, false);
					}
					done += f.size;
					state.location = (ulong)i + 1;
					state.curSize = done;
					// Checked after each file, so that a cancel inside the last one is answered too.
					if (worker.CancellationPending) {
						e.Cancel = true;
						break;
					}
				}
			}
			sc.logError = log.Length > 0 ? log.ToString() : null;
			if (e.Result == null && _recoverErrorFiles > 0)
				e.Result = null;
		}

		private void recoverWorker_Progress(object sender, ProgressChangedEventArgs e)
		{
			if (e.UserState is RangeWithFile r) {
				var prog = _recoverProgress;
				if (prog != null && !prog(r))
					workerRecover?.CancelAsync();
			}
		}

		/// <summary>
		/// What a finished worker reports to its completion callback: the error's message, the
		/// text of a cancel, or the result as text (null when there is none).
		/// </summary>
		internal static string workerResult(RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
				return e.Error.Message;
			if (e.Cancelled)
				return "Error: cancelled by user";
			if (e.Result != null)
				return e.Result.ToString();
			return null;
		}

		private void recoverWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
		{
			string result = workerResult(e);
			var comp = _recoverComplete;
			_clean_workerRecover();
			comp?.Invoke(result);
			selectionChanged();
		}

		/// <summary>
		/// Asks a running recovery to stop, and waits until it has.
		/// </summary>
		internal void _stopRecover()
		{
			var w = workerRecover;
			if (w == null)
				return;
			if (w.WorkerSupportsCancellation)
				w.CancelAsync();
			// The recovery work itself is waited for; its completion report reaches the host on
			// the host's thread afterwards, so this may be called from that thread.
			while (!recoverIdle.Wait(50)) {
				if ((Module1.mainThreadId == Thread.CurrentThread.ManagedThreadId) && (DoEvents != null))
					DoEvents();
			}
		}

		#endregion
	}
}
