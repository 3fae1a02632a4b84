using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using NortaRo;
using NortaRo.Cleanup;
using DD.Commands;
using Default_aspx = DD.Resources.Strings.Default_aspx;

namespace DD.classes.Cleanup
{
    /// <summary>
    /// The clean-up's size analysis of one drive or custom folder (through NortaRo's
    /// FolderSizeScanner) and the items the user put in the Caddy for removal.
    /// </summary>
    public class CleanupScanner
    {
        private bool _needRecalcSize;
        private ulong _total;
        private ulong _free;

        public CleanupScanner()
        {
            OperationErrors = new Dictionary<CopyEngineResult, string>();
            foreach (CopyEngineResult code in Enum.GetValues(typeof(CopyEngineResult)))
            {
                OperationErrors[code] = MessageFor(code);
            }
        }

        private static string MessageFor(CopyEngineResult code)
        {
            uint hr = (uint)code;
            // Win32 errors carry their system message; the copy engine's own codes are named.
            if ((hr & 0xFFFF0000) == 0x80070000)
            {
                return new Win32Exception((int)(hr & 0xFFFF)).Message;
            }
            switch (code)
            {
                case CopyEngineResult.UserCancelled:
                case CopyEngineResult.Cancelled: return "The operation was cancelled.";
                case CopyEngineResult.RequiresElevation: return "Administrator rights are needed.";
                case CopyEngineResult.SameFile: return "Source and destination are the same file.";
                case CopyEngineResult.DiffFs: return "The destination is on another file system.";
                case CopyEngineResult.AlreadyExistsNormal:
                case CopyEngineResult.AlreadyExistsReadonly:
                case CopyEngineResult.AlreadyExistsSystem: return "A file with this name already exists at the destination.";
                case CopyEngineResult.AlreadyExistsFolder: return "A folder with this name already exists at the destination.";
                case CopyEngineResult.DiskFull: return "The destination is full.";
                case CopyEngineResult.RecycleUnknownError: return "The item could not be moved to the Recycle Bin.";
                default: return "The operation failed.";
            }
        }

        /// <summary>
        /// The items chosen for removal.
        /// </summary>
        public List<AbstractFSObject> Caddy { get; } = new List<AbstractFSObject>();

        public Dictionary<CopyEngineResult, string> OperationErrors { get; }

        public ConcurrentDictionary<string, AbstractFSObject> FilesDictionary { get; private set; } = new ConcurrentDictionary<string, AbstractFSObject>(StringComparer.OrdinalIgnoreCase);

        public ConcurrentDictionary<string, AbstractFSObject> FoldersDictionary { get; private set; } = new ConcurrentDictionary<string, AbstractFSObject>(StringComparer.OrdinalIgnoreCase);

        public ExistingFolder rootFolder { get; private set; }

        public DiskInfoWrapper scannedDisk { get; private set; }

        public CustomFolder scannedFolder { get; private set; }

        public string scannedPath { get; private set; }

        public string ScannedDiskUID => scannedDisk?.dInfo?.diskUID;

        /// <summary>
        /// True once a scan has given a result.
        /// </summary>
        public bool IsExists => rootFolder != null;

        public ulong SizeForRemove { get; set; }

        public ulong CountForRemove { get; set; }

        public ulong SourceDiskTotalNumberOfBytes
        {
            get { Recalc(); return _total; }
        }

        public ulong SourceDiskFreeNumberOfBytes
        {
            get { Recalc(); return _free; }
        }

        private void Recalc()
        {
            if (_needRecalcSize && scannedPath != null)
            {
                FolderSizeScanner.VolumeSpace(scannedPath, out _total, out _free);
                _needRecalcSize = false;
            }
        }

        /// <summary>
        /// After a removal the volume's free space is read again on next use.
        /// </summary>
        public void SetNeedRecalcSize()
        {
            _needRecalcSize = true;
        }

        /// <summary>
        /// Scans a DiskInfoWrapper's volume or a CustomFolder on a worker thread. progress and
        /// complete are called on the UI thread; progress returns false to stop, and complete gets
        /// null or the error.
        /// </summary>
        public void Start(object source, Func<RangeWithStage, bool> progress, Action<string> complete)
        {
            scannedFolder = source as CustomFolder;
            // A folder gets a wrapper of no disk, marked as a custom folder.
            scannedDisk = source as DiskInfoWrapper ?? (scannedFolder != null ? DiskInfoWrapper.Get(null, true) : null);
            if (scannedFolder != null)
            {
                scannedDisk.customFolder = scannedFolder;
            }
            scannedPath = scannedFolder != null ? scannedFolder.FullPath : scannedDisk?.dInfo?.VolumeDosPath;
            rootFolder = null;
            Caddy.Clear();
            SizeForRemove = CountForRemove = 0;
            FilesDictionary = new ConcurrentDictionary<string, AbstractFSObject>(StringComparer.OrdinalIgnoreCase);
            FoldersDictionary = new ConcurrentDictionary<string, AbstractFSObject>(StringComparer.OrdinalIgnoreCase);
            string path = scannedPath;
            if (path == null)
            {
                OnUI(() => complete?.Invoke(Default_aspx.msg3734));
                return;
            }
            FolderSizeScanner.VolumeSpace(path, out _total, out _free);

            Task.Run(() =>
            {
                string error = null;
                ExistingFolder root = null;
                try
                {
                    // A source that cannot be opened at all is reported as access denied, which
                    // the clean-up screen shows with its own title and text.
                    using (var probe = System.IO.Directory.EnumerateFileSystemEntries(path).GetEnumerator())
                    {
                        probe.MoveNext();
                    }
                    root = FolderSizeScanner.Scan(path,
                        range =>
                        {
                            bool go = true;
                            OnUI(() => go = progress == null || progress(range));
                            return go;
                        },
                        FilesDictionary, FoldersDictionary, out error);
                }
                catch (UnauthorizedAccessException)
                {
                    error = Default_aspx.msg3668;
                }
                catch (Exception e)
                {
                    error = e.Message;
                }
                rootFolder = root;
                OnUI(() => complete?.Invoke(error));
            });
        }

        private static void OnUI(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }

        /// <summary>
        /// Asks whether to leave while items wait in the Caddy; true to leave.
        /// </summary>
        public bool ShowExitMessage()
        {
            return Utils.ShowInterruptMessage(Default_aspx.msg3478) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The scanned source went away: tells the user, drops the result and goes home.
        /// </summary>
        public void ShowOfflineMessageAndExit()
        {
            OnUI(() =>
            {
                var mbox = new CustomMessageBoxWindow(Default_aspx.msg3734, Default_aspx.msg3734, MessageBoxButton.OK, MessageBoxImage.Warning);
                mbox.OkButtonText = Default_aspx.msgok;
                Global.Instance.OverlayVisible = true;
                mbox.ShowDialog();
                Global.Instance.OverlayVisible = false;
                ResetScaner();
                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
            });
        }

        /// <summary>
        /// Forgets the scan and the Caddy.
        /// </summary>
        public void ResetScaner()
        {
            rootFolder = null;
            scannedDisk = null;
            scannedFolder = null;
            scannedPath = null;
            Caddy.Clear();
            SizeForRemove = CountForRemove = 0;
            FilesDictionary.Clear();
            FoldersDictionary.Clear();
        }
    }
}
