/*
 * Runs the cleanup screen in two phases: it scans a folder or disk for cleanup candidates, and it
 * removes the items gathered in the scanner's Caddy. The constructor picks the phase from the type
 * of its parameter. MainAction then either starts the shared CleanupScanner, waiting first if a
 * background size calculation is being cancelled, or calls prepareForRemove, which totals the
 * Caddy and runs a CleanupRemover on a task. The scanner and remover report back through callbacks
 * here. Progress callbacks refresh the labels and return false once UserCancelProcess is set.
 * Per-item callbacks update the lookup dictionaries, the running totals and the folder tree, and
 * completion callbacks go home or open the result or complete view. State is shared through
 * Global.Instance: the active-process flags, the progress values and the pending
 * FinalizationCommand.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Concurrent;
using System.Security.Principal;
using DD.classes;
using DD.classes.Cleanup;
using DD.Resources.Strings;
using DD.Commands;
using NortaRo;
using static NortaRo.Localizer;
using SysCommand = System.Windows.Input.CommandManager;

namespace DD.ViewModels
{
    public class CleanUpProcessViewModel: BaseProcessViewModel, IDisposable
    {
        #region private var

        /// <summary>
        /// Reads the global scanner on every access, so after the constructor installs a new
        /// CleanupScanner this returns the new instance.
        /// </summary>
        private CleanupScanner scanner    { get { return Global.Instance.CleanupScanner; } }
        /// <summary>
        /// Running total of bytes removed successfully, added to in RemoveProcessedFileFromResults
        /// and copied into removeParams after removal.
        /// </summary>
        private ulong removedSize   { get; set; } 
        /// <summary>
        /// Running count of objects removed successfully; a removed folder adds its allCount rather
        /// than 1.
        /// </summary>
        private ulong removedCount  { get; set; } 
        /// <summary>
        /// Reset in MainAction and again in StartRemoving; every elapsed and remaining time shown
        /// on screen is measured from it.
        /// </summary>
        private DateTime startTime { get; set; }
        private Task removeTask    { get; set; }
        private CleanupRemover cleanupRemover { get; set; }
        private RemoveParams removeParams { get; set; }
        /// <summary>
        /// Set only for a CustomFolder or DiskInfoWrapper parameter; when it is non-null,
        /// MainAction starts a scan.
        /// </summary>
        private Object objectToScan { get; set; }
        /// <summary>
        /// Position, counted from 1, of the Caddy item being checked in StartPostRemoveUpdateItems
        /// after a removal with errors; it is passed as the progress location.
        /// </summary>
        private ulong UpdateCount  { get; set; }
        /// <summary>
        /// removeParams.Size divided by 32768 with integer division, set in prepareForRemove;
        /// OnRemoveProgress uses it in place of a range length that has dropped below its location.
        /// </summary>
        private ulong BlocksCount { get; set; }
        #endregion

        #region Properties
        public Stack<Tuple<string, bool, uint>> ProcessedObjects { get; set; } = new Stack<Tuple<string, bool, uint>> ();

        /// <summary>
        /// Created anew in StartRemoving. It receives every object reported to OnPostRemove, plus
        /// any item still present after a cancel, and is handed to removeParams when removal
        /// finishes.
        /// </summary>
        public Stack<AbstractFSObject> ProcessedFiles { get; set; }
        #endregion
        /// <summary>
        /// The runtime type of param picks the mode: CustomFolder or DiskInfoWrapper prepares a
        /// scan, RemoveParams prepares a removal, and any other value leaves both objectToScan and
        /// removeParams null, so MainAction starts nothing.
        /// </summary>
        public CleanUpProcessViewModel(object param)
        {
        
            if (param is CustomFolder || param is DiskInfoWrapper) {
                DiskDrill.GA.Telemetry.ga4ExtraTilesScanStart(param);
                MainImageSource = ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.StorageIcon);
                
                MainProgressLabel = DD.Resources.Strings.Default_aspx.msg0993;
                // Only a custom folder gets an indeterminate bar; a disk scan reports measurable
                // progress.
                IsIndeterminate = Global.Instance.ProgressBarIsIndeterminate = param is CustomFolder;
                Global.Instance.ProgressBarVisible = false;
                CompleteSate = PrState.Default;
                if (param is CustomFolder folder) 
                    SourceNameLabel = folder.FullPath;
                else if (param is DiskInfoWrapper wrapper)
                    SourceNameLabel = wrapper.dInfo.VolumeDosPath;
                else
                    SourceNameLabel = string.Empty;
                objectToScan = param;
                // A fresh scanner replaces the global one, so an earlier scan's results are
                // dropped. Remove mode keeps the existing scanner, whose Caddy holds what is to be
                // removed.
                Global.Instance.CleanupScanner = new CleanupScanner();
                
            }

            if (param is RemoveParams parameters)
            {
                removeParams = parameters;
            }
        }

        #region Scanner
        /// <summary>
        /// Estimates remaining time by linear extrapolation: with 30 s elapsed, location 25 and
        /// length 100, remaining = 30 / 25 * 75 = 90 s. The range is cast to RangeWithStage, so
        /// callers pass that type.
        /// </summary>
        public void SetScanProgressValue(NortaRo.Range range)
        {
            if (!Global.Instance.ProgressBarIsIndeterminate) Global.Instance.SetProgressValue(range);
            var r = (NortaRo.RangeWithStage)range;
            double currentTime = (DateTime.Now - this.startTime).TotalSeconds;
            // Count, size and times are shown only for a determinate bar once the scanner has a
            // rootFolder; otherwise a generic label is used.
            if (!Global.Instance.ProgressBarIsIndeterminate && Global.Instance.CleanupScanner.rootFolder != null)
            {
                ProgressVal = Global.Instance.ProgressValue;
                double location = r.location;
                // A location of 0 gives a remaining time of 0 instead of dividing by zero.
                double remaningTime = location > 0 ? (currentTime /  location) * (r.length - location) : 0;
                LeftProgressLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke ("msg3652"),
                                                  Global.Instance.CleanupScanner.rootFolder.allCount, 
                                                  Global.Instance.CleanupScanner.rootFolder.StringSize, 
                                                  StringExtension.StringTimeFromTime(currentTime, true), 
                                                  StringExtension.StringTimeFromTime(remaningTime, true));
            }
            else
            {
                LeftProgressLabel = Default_aspx.msg0110;
            }
            RightProgressLabel = "";
        }

        /// <summary>
        /// Polls every 100 ms on a pool thread while Global.Instance.CalcSizeCancelToken is
        /// non-null. Once it is null, it sets the Scan flag and starts the scanner on the main
        /// thread, as MainAction would. Whatever owns the background size calculation must clear
        /// the token, or polling continues.
        /// </summary>
        void WaitForCalculateComplete()
        {
            if (NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("Clean up - wait for complete background thread");
            Task.Run(() =>
                     {
                         do
                         {
                             System.Threading.Thread.Sleep(100);
                         } while (Global.Instance.CalcSizeCancelToken != null);
                         Utils.ExecuteActionInMainThread(() =>
                                                         {
                                                             if (NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("Clean up - start scan after complete background thread");
                                                             Global.Instance.AciveProcesses = Global.Instance.AciveProcesses | ProcessActivity.Scan;
                                                             Global.Instance.CleanupScanner.Start(objectToScan, OnScanProgress, OnScanComplete);
                                                         });
                     });
        }
        #endregion

        #region Main Commands
        
        /// <summary>
        /// While a scan or removal is active, the event is marked handled and the user is asked to
        /// confirm. Yes stores cmdHome as the pending command and sets UserCancelProcess, which the
        /// progress callbacks turn into false; the scan completion callback then runs the stored
        /// command. The base action is called in every case.
        /// </summary>
        public override void CancelAction(object sender, HandledEventArgs args)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Scan) || Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Remove))
            {
                args.Handled = true;
                if (Utils.ShowInterruptMessage(Default_aspx.msg3395) == MessageBoxResult.Yes)
                {
                    Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                    UserCancelProcess = true;
                }
            }
            
            base.CancelAction(sender, args);
        }
        

        public override void HomeAction(object sender, HandledEventArgs args)
        {
            base.HomeAction(sender, args);
            // Restores the toolbar padding saved earlier, after the base action has run.
            ToolBarLeftPadding = ToolBarLeftPaddingStored;
        }

        /// <summary>
        /// Scan mode starts the scanner, or defers it through WaitForCalculateComplete when a
        /// background size calculation has been asked to cancel. Remove mode calls
        /// prepareForRemove. startTime is set first so both phases measure from this call.
        /// </summary>
        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            startTime = DateTime.Now;
            if (objectToScan != null)
            {
                // Check calcFoldersForDisk task (in background)
                if (Global.Instance.CalcSizeCancelToken is {IsCancellationRequested: true })
                {
                    WaitForCalculateComplete();
                    return;
                }
                // The Scan flag is set before Start so that the cancel and quit guards already see
                // an active process.
                Global.Instance.AciveProcesses = Global.Instance.AciveProcesses | ProcessActivity.Scan;
                
                Global.Instance.CleanupScanner.Start(objectToScan, OnScanProgress, OnScanComplete);
                
            }

            if (removeParams != null)
                prepareForRemove();
        }

        /// <summary>
        /// While a scan or removal is active, the event is marked handled and the user is asked to
        /// confirm. Yes stores cmdQuit for the completion callback, and the method returns without
        /// quitting either way. With nothing active, the scanner is reset before the base quit.
        /// </summary>
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Scan) || Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Remove))
            {
                args.Handled = true;

                if (Utils.ShowInterruptMessage(Default_aspx.msg3395) == MessageBoxResult.Yes)
                {
                    Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                    UserCancelProcess = true;
                }
                return;
            }
            Global.Instance.CleanupScanner.ResetScaner();
            base.QuitAction(sender, args);
        }

        #endregion
        
        public override void SourceDisconnectedAction(object sender, HandledEventArgs args)
        {
            base.SourceDisconnectedAction(sender, args);
            
            // Setting UserCancelProcess makes the next progress callback return false; the scanner
            // then shows its offline message.
            UserCancelProcess = true;
            if (NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("CleanUpProcessViewModel::SourceDisconnectedAction");
            Global.Instance.CleanupScanner.ShowOfflineMessageAndExit();
        }

        /// <summary>
        /// Does nothing for a custom-folder scan that has no disk info. Otherwise the offline
        /// message is shown only when the removed disk's UID equals the non-empty ScannedDiskUID of
        /// the scanned disk.
        /// </summary>
        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            if (Global.Instance.CleanupScanner.scannedDisk.IsCustomFolder && Global.Instance.CleanupScanner.scannedDisk.dInfo == null) return;
            base.DiskRemoved(diw);
            if (Global.Instance.CleanupScanner.scannedDisk != null && diw.dInfo != null && !String.IsNullOrEmpty(Global.Instance.CleanupScanner.ScannedDiskUID) &&
                Global.Instance.CleanupScanner.ScannedDiskUID == diw.dInfo.diskUID)
            {
                if (NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("CleanUpProcessViewModel::DiskRemoved: '{0}'", diw.Label);
                Global.Instance.CleanupScanner.ShowOfflineMessageAndExit();
            }
        }
        #region Scanner methods
        /// <summary>
        /// A null range is logged and treated as "continue", and any exception is swallowed and
        /// also returns true. The only result that is false is the one after UserCancelProcess is
        /// set.
        /// </summary>
        bool OnScanProgress(NortaRo.RangeWithStage range)
        {
            try
            {
                if (range == null)
                {
                    NortaRo.Logger.Info("Clean Up - progress error: range is NULL");
                    return true;
                }

                SetScanProgressValue(range);
                if (UserCancelProcess)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// The Scan flag is cleared and progress is reset before the outcome is checked. A user
        /// cancel, a missing rootFolder, an error or a pending FinalizationCommand sends telemetry
        /// as "canceled" or "error", with size and count 0 when there is no rootFolder. It then
        /// runs the pending command, or cmdHome if none is pending. A warning dialog follows only
        /// for an error the user did not cause by cancelling.
        /// </summary>
        void OnScanComplete(string error)
        {
            if (error != null)
            {
                NortaRo.Logger.Info("Clean Up - scan error: {0}", error);
            }
            Global.Instance.CompleteProcess(ProcessActivity.Scan);

            Global.Instance.ResetProgress();
            if (UserCancelProcess || Global.Instance.CleanupScanner.rootFolder == null || error != null || Global.Instance.FinalizationCommand != MainCommands.cmdEmpty)
            {
                DiskDrill.GA.Telemetry.ga4ExtraTilesScanEnd(UserCancelProcess ? "canceled" : "error", DateTime.Now - startTime, (Global.Instance.CleanupScanner.rootFolder == null) ? 0 : Global.Instance.CleanupScanner.rootFolder.size, (Global.Instance.CleanupScanner.rootFolder==null)? 0 : Global.Instance.CleanupScanner.rootFolder.allCount );
                if (Global.Instance.FinalizationCommand != MainCommands.cmdEmpty) 
                    Global.Instance.MainCommand.Execute(Global.Instance.FinalizationCommand);
                else
                    Global.Instance.MainCommand.Execute(MainCommands.cmdHome);

                if (error != null && !UserCancelProcess)
                {
                    string text = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2963"), error);
                    string title = Default_aspx.msgerror;

                    // This one error string replaces both the dialog title and its text instead of
                    // being inserted into the generic message.
                    if ( error == Default_aspx.msg3668 )
                    {
                        title = Default_aspx.msg3668;
                        text = Default_aspx.msg3669;
                    }

                    if(NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("CleanUpProcessViewModel::OnScanComplete: Show error and exit");
                    var mbox = new CustomMessageBoxWindow(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    mbox.OkButtonText = Default_aspx.msgok;
                    // The overlay stays visible only for as long as the modal dialog is open.
                    Global.Instance.OverlayVisible = true;
                    mbox.ShowDialog();
                    Global.Instance.OverlayVisible = false;
                }
                return;
            }

            // Success path: the tree is sorted by cleanup type, a toast and log lines report the
            // totals, then the result view opens.
            var complete = (DateTime.Now - startTime);
            NortaRo.Logger.Info("Clean Up - complete scan time: {0}", complete.ToString());
            
            ExistingFolder lt = Global.Instance.CleanupScanner.rootFolder;
            lt.sort = FolderObjectSort.ByCleanupType;
            string completeFileScanLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3534"), 
                                                         Global.Instance.CleanupScanner.rootFolder.RawCount.ToString(), Global.Instance.CleanupScanner.rootFolder.StringSize);
            Global.Instance.ShowToastNotification(Default_aspx.msg3531, completeFileScanLabel);
            NortaRo.Logger.Info("Clean Up - source drive size: {0} ({1})"
                        , StringExtension.StringFromSize(Global.Instance.CleanupScanner.SourceDiskTotalNumberOfBytes, true)
                        , Global.Instance.CleanupScanner.SourceDiskTotalNumberOfBytes);
            NortaRo.Logger.Info("Clean Up - files: {0}, size: {1} ({2})"
                        , lt.allCount, StringExtension.StringFromSize(lt.size, true),
                        lt.size);
            
            // When scanner.IsExists is false, the method stops after the toast and logs: no result
            // view, no success telemetry and CompleteSate stays unchanged.
            if (!scanner.IsExists) return;
            CompleteSate = PrState.CompleteOk;
            var vm = new CleanUpResultViewModel(Global.Instance.CleanupScanner.rootFolder);
            Global.Instance.MainCommand.ShowResultsWithView(vm);
            DiskDrill.GA.Telemetry.ga4ExtraTilesScanEnd("successful", complete, lt.size, lt.allCount);
        }


        
        #endregion      
        #region Remover methods

        /// <summary>
        /// The left label shows processed objects against the total count and removed bytes against
        /// the total size. Elapsed and remaining time appear on the right only when the bar is
        /// determinate, a rootFolder exists and length &gt;= location. Both branches read
        /// ProcessedFiles and removeParams, so StartRemoving must already have run.
        /// </summary>
        public void SetRemoveProgressValue(NortaRo.Range range)
        {
            if (!Global.Instance.ProgressBarIsIndeterminate) Global.Instance.SetProgressValue(range);
            var r = (NortaRo.RangeWithStage)range;
            double currentTime = (DateTime.Now - this.startTime).TotalSeconds;
            if (!Global.Instance.ProgressBarIsIndeterminate && Global.Instance.CleanupScanner.rootFolder != null && r.length >= r.location)
            {
                ProgressVal = Global.Instance.ProgressValue;
                double location = r.location;
                double remaningTime = location > 0 ? (currentTime /  location) * (r.length - location) : 0;
                LeftProgressLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke ("msg3286"), ProcessedFiles.Count, removeParams.Count,
                                                  StringExtension.StringFromSize(removedSize, true),
                                                  StringExtension.StringFromSize(removeParams.Size, true));
                
                RightProgressLabel = AT.MIN.Tools.sprintf(LocalizeString ("msg0132"), StringExtension.StringTimeFromTime(currentTime, true), StringExtension.StringTimeFromTime(remaningTime, true));
            }
            else
            {
                LeftProgressLabel = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString.Invoke ("msg3286"), ProcessedFiles.Count, removeParams.Count, StringExtension.StringFromSize(removedSize, true), StringExtension.StringFromSize(removeParams.Size, true));
                RightProgressLabel = "";
            }
        }

        /// <summary>
        /// Called from the removal task; the label update is marshalled to the main thread. A
        /// non-zero length below location is replaced by BlocksCount, which changes the caller's
        /// range object: for a Size of 3,276,800 bytes the length becomes 100. Exceptions are
        /// swallowed and return true.
        /// </summary>
        bool OnRemoveProgress(NortaRo.RangeWithStage range)
        {
            try
            {
                if (range == null) return true;
                if (UserCancelProcess) return false;
                if (range.length > 0 && range.length < range.location)
                {
                    range.length = BlocksCount;
                }
                Utils.ExecuteActionInMainThread(() => SetRemoveProgressValue(range));
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }

        void OnRemoveComplete(string error, bool success, Stack<Tuple<string, bool>> files)
        {
            // The Remove flag is cleared first. The outcome is then stored in removeParams, and
            // the follow-up work runs on a separate task.
            Global.Instance.CompleteProcess(ProcessActivity.Remove);
           
            if (error != null)
            {
                NortaRo.Logger.Info("Cleanup remove error: {0}", error);
            }
            removeParams.HasErrors = !success;
            removeParams.IsCanceled = UserCancelProcess;
            removeParams.ProcessedFiles = ProcessedFiles;
            Task result = new Task(StartPostRemoveUpdateItems);
            result.Start();
        }

        /// <summary>
        /// Callback call before remove operation (called every time for each object) 
        /// </summary>
        /// <param name="file">Current file</param>
        void OnPreRemove(string file)
        {
            // Shows the path that is about to be removed as the progress description.
            this.DescriptionProgressLabel = file;
        }

        /// <summary>
        /// Callback call after remove operation (called every time for each object) 
        /// </summary>
        /// <param name="path">Current file</param>
        /// <param name="success">Success result for remove operation</param>
        /// <param name="hrRes">Error details</param>
        void OnPostRemove(string path, bool success, uint hrRes)
        {
            // The path is looked up among files first, then among folders. On success its entry
            // leaves that dictionary. A path found in neither is ignored and is not pushed to
            // ProcessedFiles.
            var file = FindFileAtPath(path);
            if (file != null) 
            {
                if (success) {
                    Global.Instance.CleanupScanner.FilesDictionary.TryRemove(path, out _);
                }
                RemoveProcessedFileFromResults(file, success, hrRes);
            } 
            else
            {
                var folder = FindFolderAtPath(path);
                if (folder != null)
                {
                    if (success) {
                        Global.Instance.CleanupScanner.FoldersDictionary.TryRemove(path, out _);
                    }
                    RemoveProcessedFileFromResults(folder, success, hrRes);
                }
            }
        }

        /// <summary>
        /// Recomputes RawCount and RawSize from direct children only. Each file adds 1 and its
        /// size; each non-empty subfolder adds its own RawCount and RawSize, so subfolders must
        /// already be up to date. Example: files of 10 and 20 bytes plus a subfolder with RawCount
        /// 3 and RawSize 100 give RawCount 5 and RawSize 130. Empty subfolders are collected and
        /// detached after the loop.
        /// </summary>
        void UpdateFolder(ExistingFolder folder)
        {
            ulong sFolder = 0;
            ulong cFolder = 0;
            List<ExistingFolder> emptyFolders = new List<ExistingFolder>();
            foreach (AbstractFSObject item in folder.children)
            {
                if (item is ExistingFile)
                {
                    sFolder += item.size;
                    cFolder++;
                }
                if (item is ExistingFolder eFolder)
                {
                    if (eFolder.RawCount == 0)
                        emptyFolders.Add(eFolder);
                    else
                    {
                        sFolder += eFolder.RawSize;
                        cFolder += eFolder.RawCount;
                    }
                    
                }
            }
            emptyFolders.ForEach(item => folder.children.Remove(item));
            folder.RawCount = cFolder;
            folder.RawSize = sFolder;
        }

        #endregion
        #region  Update view while remove
        private delegate void ProgressDelegate(double val);

        /// <summary>
        /// Runs on the task started by OnRemoveComplete. With no errors, the Caddy is cleared,
        /// removeParams takes the actual removed totals and the scanner's pending totals are
        /// zeroed. With errors, each Caddy item is checked against the disk and marked with
        /// per-item progress. Items now gone from the disk are dropped from the Caddy after the
        /// loop; after a cancel, survivors get the cancel error.
        /// </summary>
        void StartPostRemoveUpdateItems()
        {
            // success
            if (!removeParams.HasErrors)
            {
                scanner.Caddy.Clear();

                removeParams.Count = this.removedCount;
                removeParams.Size = this.removedSize;

                Global.Instance.CleanupScanner.SizeForRemove = 0;
                Global.Instance.CleanupScanner.CountForRemove = 0;
            }
            else
            {
                
                UpdateCount = 1;
                // remove from Caddy all success deleted items and sorted. Also update progress.
                var objectsToRemove = new List<AbstractFSObject>();
                foreach (AbstractFSObject item in scanner.Caddy)
                {
                    bool canceledCommon = false;
                    if (item is ExistingFile file) {
                        // A path that no longer exists counts as removed even if the callback
                        // reported failure; this check can only set Removed, never clear it.
                        bool isDeleted = !File.Exists (file.fileName);
                        if (!file.Removed) file.Removed = isDeleted;
                        if (file.Removed) objectsToRemove.Add(item);
                        if (removeParams.IsCanceled && !file.Removed) 
                        {
                            file.Error = Default_aspx.msg0262;
                            canceledCommon = true;
                        }
                    }
                    if (item is ExistingFolder folder) {
                        bool isDeleted = !Directory.Exists(folder.fileName);
                        if (!folder.Removed) folder.Removed = isDeleted;
                        if (folder.Removed) objectsToRemove.Add(item);
                        if (removeParams.IsCanceled && !folder.Removed)
                        {
                            folder.Error = Default_aspx.msg0262;
                            canceledCommon = true;
                        }
                    }
                    // The Contains check keeps an object already pushed by OnPostRemove from being
                    // pushed twice.
                    if (canceledCommon && !ProcessedFiles.Contains(item))
                        ProcessedFiles.Push(item);
                    // Caddy.Count stays fixed during the loop because removals are deferred, so
                    // locations run from 1 to that count.
                    UpdateFilesProgress(new NortaRo.RangeWithStage(UpdateCount, (ulong)scanner.Caddy.Count, Default_aspx.msg2202));
                    UpdateCount++;
                }
                
                objectsToRemove.ForEach(item => scanner.Caddy.Remove(item));
                removeParams.Count = this.removedCount;
                removeParams.Size  = this.removedSize;

                // The scanner's pending byte total is reduced by the bytes actually removed.
                Global.Instance.CleanupScanner.SizeForRemove -= removeParams.Size;
                Global.Instance.CleanupScanner.CountForRemove = removeParams.Count;
            }
            // Both branches end here, so the complete view and toast follow every removal.
            UpdateFilesComplete();
        }

        /// <summary>
        /// Sets the labels, then totals the Caddy with an indeterminate bar. A folder adds its
        /// RawCount (its contents) and any other item adds 1; every item adds its size. Example:
        /// one folder with RawCount 40 plus two files gives Count 42. BlocksCount is Size / 32768,
        /// so 1,048,576 bytes give 32. The bar then becomes determinate at 0 and removal starts.
        /// </summary>
        void prepareForRemove()
        {
            MainImageSource = ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.StorageIcon);
            MainProgressLabel = Default_aspx.msg2961;
            SourceNameLabel = Global.Instance.CleanupScanner.scannedPath;
            Global.Instance.ProgressBarIsIndeterminate = IsIndeterminate = true;
            Global.Instance.ProgressBarVisible = false; 
            CompleteSate = PrState.Default;
            
            // RemoveParams calc all progress
            removeParams.Size = removeParams.Count = 0;
            foreach (AbstractFSObject item in scanner.Caddy)
            {
                // folder - add count of all folder content
                if (item is ExistingFolder folder)
                    removeParams.Count += folder.RawCount;
                else
                {
                    removeParams.Count++;
                }
                removeParams.Size += item.size;
            }

            Global.Instance.ProgressBarIsIndeterminate = IsIndeterminate = false;
            ProgressVal = Global.Instance.ProgressValue = 0;
            BlocksCount = removeParams.Size / (32768);
            StartRemoving();
        }

        /// <summary>
        /// ProcessedFiles is created before the remover because its callbacks push onto it. The
        /// Remove flag is set before the task starts so the cancel and quit guards see it.
        /// </summary>
        void StartRemoving()
        {
            NortaRo.Logger.Info("Clean Up - Start removing");
             this.MainProgressLabel = Default_aspx.msg3266;
            this.startTime = DateTime.Now;
            ProcessedFiles = new Stack<AbstractFSObject>();
            cleanupRemover = new CleanupRemover(OnRemoveProgress, OnRemoveComplete, OnPreRemove, OnPostRemove);
            Global.Instance.AciveProcesses = Global.Instance.AciveProcesses | ProcessActivity.Remove;
            removeTask = new Task(() => cleanupRemover.StartRemoving(removeParams));
            removeTask.Start();
        }

        /// <summary>
        /// Marshals a progress update from the post-removal task to the main thread.
        /// </summary>
        void UpdateFilesProgress(NortaRo.RangeWithStage range)
        {
            Utils.ExecuteActionInMainThread(() =>
            {
                SetRemoveProgressValue(range);
                ProgressVal = Global.Instance.ProgressValue;
                    });
        }

        /// <summary>
        /// Logs the totals, then on the main thread marks the scanner for size recalculation. The
        /// complete view opens only when no FinalizationCommand is pending. Progress is reset and a
        /// toast shows removeParams totals, which by now hold the actual removed figures.
        /// </summary>
        void UpdateFilesComplete()
        {
            TimeSpan complete = (DateTime.Now - startTime);
            NortaRo.Logger.Info("Clean Up - remove method: {0}", removeParams.RemoveType.ToString());
            NortaRo.Logger.Info("Clean Up - remove time: {0}", complete.ToString());
            NortaRo.Logger.Info("Clean Up - removed : {0} files in {1}", removedCount, StringExtension.StringFromSize(removedSize, true));
            
            Utils.ExecuteActionInMainThread(() =>
                                                                    {
                                                                        scanner.SetNeedRecalcSize();
                                                                        if ( Global.Instance.FinalizationCommand == MainCommands.cmdEmpty) 
                                                                        {
                                                                            var vm = new CleanUpCompleteViewModel(removeParams);
                                                                            Global.Instance.MainCommand.CompleteProcessWithView(vm);
                                                                        }

                                                                        Global.Instance.ResetProgress();
                                                                        string str = AT.MIN.Tools.sprintf(LocalizeString ("msg3265"),removeParams.Count, StringExtension.StringFromSize(removeParams.Size, true) );
                                                                        Global.Instance.ShowToastNotification(Default_aspx.msg3264, str);
                                                                    });
        }

        /// <summary>
        /// Called once per removed or failed path; success updates totals, detaches the file or
        /// folder from its parent folder and drops it from the Caddy.
        /// </summary>
        void RemoveProcessedFileFromResults(AbstractFSObject obj, bool success, uint hrRes)
        {
            // Every reported object is pushed, whether it succeeded or failed.
            ProcessedFiles.Push(obj);
            string? error = null;
            if (!success)
            {
                // The message comes from the scanner's OperationErrors, keyed by hrRes cast to
                // CopyEngineResult. An unknown code falls back to the generic IOException message,
                // and the numeric code is appended in parentheses.
                if (!scanner.OperationErrors.TryGetValue((CopyEngineResult) hrRes, out error)) error = new IOException().Message;
                error = $"{error}({hrRes.ToString()})";
                if (NortaRo.Logger.IsVerbose) NortaRo.Logger.Info("Clean up - remove error: {0} - {1}", error, obj.fileName);
            }
            if (obj is ExistingFile file) {
                file.Error = error;
                file.Removed = success;
                file.ViewObject = null;  // For hide, otherwise file remove not work correct
                if (success)
                {
                    removedSize += file.size;
                    removedCount++;
                    // The file is detached from its parent only when it is itself in the Caddy and
                    // still listed among the parent's children.
                    if (scanner.Caddy.Contains(obj) && file.parent != null)
                    {
                        var folderTemp = (ExistingFolder)file.parent;
                        if (folderTemp.children.Contains(file))
                        {
                            folderTemp.removeObject(file);
                        }
                    }
                }
            } else
            {
                var folder = (ExistingFolder)obj;
                folder.Error = error;
                folder.Removed = success;
                folder.ViewObject = null;  // For hide, otherwise file remove not work correct
                if (success)
                {
                    removedSize += folder.size;
                    // A folder adds its allCount, the number of objects it contains, instead of 1.
                    removedCount += (ulong)folder.allCount;
                    if (scanner.Caddy.Contains(obj) && folder.parent is ExistingFolder folderParent && folderParent.children.Contains(folder))
                    {
                        folderParent.removeObject(folder);
                    }
                }
            }
            if (success)
            {
                // Only successful objects leave the Caddy; failed ones stay for the check in
                // StartPostRemoveUpdateItems.
                scanner.Caddy.Remove(obj);
            }
        }
        #endregion
      
        /// <summary>
        /// Exact-key lookup in the scanner's FilesDictionary; returns null when the path is absent.
        /// </summary>
        AbstractFSObject? FindFileAtPath(String path)
        {
            if (Global.Instance.CleanupScanner.FilesDictionary.TryGetValue(path, out var file)) {
                return file;
            }
            return null;
        }

        /// <summary>
        /// Exact-key lookup in the scanner's FoldersDictionary; returns null when the path is
        /// absent.
        /// </summary>
        AbstractFSObject? FindFolderAtPath(String path)
        {
            if (Global.Instance.CleanupScanner.FoldersDictionary.TryGetValue (path, out var folder)) {
                return folder;
            }
            return null;
        }
    }
}
