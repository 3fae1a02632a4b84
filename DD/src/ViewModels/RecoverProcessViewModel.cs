/*
 * Drives the screen shown while selected files are being recovered. StartRecover snapshots the
 * selected sizes and a start time, then hands RecoverProgress and CompleteRecover to
 * SessionManager.recoverFiles as callbacks. RecoverProgress refreshes the progress value, labels,
 * taskbar and any open log window. It returns false once UserCancelProcess is set, which
 * StopRecover and the cancel and quit handlers do. CompleteRecover settles telemetry,
 * restored-size accounting and error flags. Video and structured recoveries then scan for
 * VR-suitable files on a BackgroundWorker, and every path ends in FinalyzeAndShowCompliteView.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Input;
using DD.classes;
using NortaRo;
using System.Linq;
using static System.Net.WebRequestMethods;
using static AT.MIN.Tools;
using DiskDrill.GA;
using DD.Resources.Strings;
using static DD.classes.Utils;
using DD.Commands;
using DiskDrill;
using AT.MIN.Common;
using System.Net.Http.Headers;
using System.Windows.Media.Media3D;

namespace DD.ViewModels
{
    public class RecoverProcessViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds SessionManager.selectedSize as it was when recovery started. CompleteRecover then
        /// reduces it by the bytes that failed.
        /// </summary>
        ulong recovered { get; set; }
        /// <summary>
        /// Snapshot of the vault-selected size at start. CompleteRecover compares it with the
        /// current value to find how much vault data was consumed.
        /// </summary>
        ulong selectedSizeVault { get; set; }
        RecoverParameters recoverParams { get; set; }
        DateTime StartDate { get; set; }
        DateTime startDate;
        bool prevProgressVisible { get; set; }

        bool isIndeterminate;
        public bool IsIndeterminate
        {
            get { return isIndeterminate; }
            set { isIndeterminate = value; OnPropertyChanged(nameof(IsIndeterminate)); }
        }
        bool isRunningProgress;
        public bool IsRunningProgress
        {
            get => isRunningProgress;
            set { isRunningProgress = value; OnPropertyChanged("IsRunningProgress"); }
        }
        ImageSource mainImageSource;
        public ImageSource MainImageSource
        {
            get => mainImageSource;
            set
            { mainImageSource = value; OnPropertyChanged("MainImageSource"); }
        }
        string mainProgressLabel;
        public string MainProgressLabel
        {
            get => mainProgressLabel;
            set
            { mainProgressLabel = value;OnPropertyChanged("MainProgressLabel"); }
        }
        string sourceNameLabel;
        public string SourceNameLabel
        {
            get => sourceNameLabel;
            set { sourceNameLabel = value; OnPropertyChanged("SourceNameLabel"); }
        }
        string leftProgressLabel;
        public string LeftProgressLabel
        {
            get => leftProgressLabel;
            set { leftProgressLabel = value; OnPropertyChanged("LeftProgressLabel"); }
        }
        string rightProgressLabel;
        public string RightProgressLabel
        {
            get => rightProgressLabel;
            set { rightProgressLabel = value; OnPropertyChanged("RightProgressLabel"); }
        }
        bool descriptionProgressLabelVisible;
        public bool DescriptionProgressLabelVisible
        {
            get => descriptionProgressLabelVisible;
            set { descriptionProgressLabelVisible = value;OnPropertyChanged("DescriptionProgressLabelVisible"); }
        }
        string descriptionProgressLabel;
        public string DescriptionProgressLabel
        {
            get => descriptionProgressLabel;
            set { descriptionProgressLabel = value; OnPropertyChanged("DescriptionProgressLabel"); }
        }
        string issuesLabel;
        public string IssuesLabel
        {
            get => issuesLabel;
            set { issuesLabel = value; OnPropertyChanged("IssuesLabel"); }
        }
        bool issuesLabelVisible;
        public bool IssuesLabelVisible
        {
            get => issuesLabelVisible;
            set { issuesLabelVisible = value;OnPropertyChanged("IssuesLabelVisible"); }
        }
        double progressVal;
        public double ProgressVal
        {
            get => progressVal;
            set { progressVal = value; OnPropertyChanged("ProgressVal"); }
        }
        string pauseResumeTitle = DD.Resources.Strings.Default_aspx.msg0681;
        public string PauseResumeTitle
        {
            get => pauseResumeTitle;
            set { pauseResumeTitle = value; OnPropertyChanged("PauseResumeTitle"); }
        }
        bool pauseResumeVisible;
        public bool PauseResumeVisible
        {
            get => pauseResumeVisible;
            set { pauseResumeVisible = value; OnPropertyChanged("PauseResumeVisible"); }
        }
        bool pauseResumeEnabled;
        public bool PauseResumeEnabled
        {
            get => pauseResumeEnabled;
            set { pauseResumeEnabled = value; OnPropertyChanged("PauseResumeEnabled"); }
        }
        bool smallProgressVisible = true;
        public bool SmallProgressVisible 
        {
             get=> smallProgressVisible;
             set { smallProgressVisible = value; OnPropertyChanged("SmallProgressVisible"); }
        }
        MainCommands pauseResumeCommand = MainCommands.cmdStop;
        public MainCommands PauseResumeCommand
        {
            get => pauseResumeCommand;
            set { pauseResumeCommand = value; OnPropertyChanged("PauseResumeCommand"); }
        }
        public ICommand PauseResumeCommandAction
        {
            // Each read of this property builds a new DelegateCommand that can always execute.
            get => new DelegateCommand
            {
                CanExecuteFunc = () => true,
                CommandAction = (parameter) =>
                {
                    switch (PauseResumeCommand)
                    {
                        case MainCommands.cmdResume:
                            break;
                        default:
                            break;
                    }
                }
            };
        }

        string cancelHomeTitle = DD.Resources.Strings.Default_aspx.msgcancel;
        public string CancelHomeTitle
        {
            get => cancelHomeTitle;
            set { cancelHomeTitle = value; OnPropertyChanged("CancelHomeTitle"); }
        }
        MainCommands cancelHomeCommand = MainCommands.cmdCancel;
        public MainCommands CancelHomeCommand
        {
            get => cancelHomeCommand;
            set { cancelHomeCommand = value; OnPropertyChanged("CancelHomeCommand"); }
        }
        public ICommand CancelHomeCommandAction
        {
            // Forwards a cancel to the global main command only while CancelHomeCommand still
            // holds cmdCancel. Any other value makes the action do nothing.
            get => new DelegateCommand
            {
                CanExecuteFunc = () => true,
                CommandAction = (parameter) =>
                {
                   if (CancelHomeCommand == MainCommands.cmdCancel)
                        Global.Instance.MainCommand.Execute(MainCommands.cmdCancel);
                }
            };
        }

        DD.classes.PrState completeSate;
        public PrState CompleteSate
        {
            get => completeSate;
            set { completeSate = value;OnPropertyChanged("CompleteSate"); }
        }
        public RecoverProcessViewModel(RecoverParameters p)
        {
            // Hides and disables the browsing, sorting, view-mode, save, preview and help buttons.
            // Only the log button stays usable, and cancel is enabled but not visible.
            recoverParams = p;
            HomeButtonEnable = HomeButtonVisible = false;
            StartStopButtonEnable = StartStopButtonVisible = false;
            SaveButtonEnable = SaveButtonVisible = false;
            PreviewButtonEnable = PreviewButtonVisible = false;
            SortButtonVisible = SortButtonEnable = false;
            IconsViewButtonEnable = IconsViewButtonVisible = false;
            TableViewButtonEnable = TableViewButtonVisible = false;
            PlainViewButtonVisible = PlainViewButtonEnable = false;
            StructViewButtonVisible = StructViewButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            ViewLogButtonEnable = ViewLogButtonVisible = true;
            ViewLogButtonTitle = DD.Resources.Strings.Default_aspx.msg2703;
            CancelButtonVisible = false;
            CancelButtonEnable = true;
            CancelButtonTitle = DD.Resources.Strings.Default_aspx.msgcancel;
            MainProgressLabel = DD.Resources.Strings.Default_aspx.msg2929;
            sourceNameLabel = recoverParams.DiskItem.Label;
            MainImageSource = recoverParams.DiskItem.ImageJumbo;
            SearchBoxVisible = false;
        }
        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            // Marks the open request handled and does nothing else, so no file is opened from this
            // screen.
            args.Handled = true;
        }
        public override void UpdateControls()
        {
            base.UpdateControls();
            // Records the global progress-bar visibility before hiding this view's own progress
            // bar.
            prevProgressVisible = Global.Instance.ProgressBarVisible;
            ProgressBarVisible = false;
        }
        public override void WillClosingView()
        {
            base.WillClosingView();
        }
        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);
            args.Handled = true;
            StartRecover();
        }
        public override void InterruptCurrentOperation(object sender, HandledEventArgs args)
        {
            // Only raises the cancel flag. The recovery stops when RecoverProgress next returns
            // false.
            StopRecover();
        }
        public override void CancelAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            // If the user declines, the event is still marked handled, so recovery continues and
            // the base cancel never runs.
            if (DD.classes.Utils.ShowInterruptMessage(DD.Resources.Strings.Default_aspx.msg3395)
                != MessageBoxResult.Yes)
                return;
            StopRecover();
            base.CancelAction(sender, args);
        }
        public override void ViewLogAction(object sender, HandledEventArgs args)
        {
            base.ViewLogAction(sender, args);
            args.Handled = true;
            // Keeps a single recovery log window in Global. A second request brings the existing
            // window to the front instead of creating another.
            if (Global.Instance.LogWindow == null)
            {
                var wi = new RecoveryLogWindow();
                Global.Instance.LogWindow = wi;
                wi.SetData();
                wi.RecoveryPath = recoverParams.RecoverPath;
                var t = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3326"),
                    new object[] { "Disk Drill", DD.classes.Utils.ScanTypeToString(NortaRo.SessionManager.shared.scanType) });
                wi.Title = t;
                // The global Closed handler is attached so Global can react when this log window
                // closes.
                wi.Closed += Global.Instance.LogWindow_Closed;
                wi.Show();
                
            }
            else Global.Instance.LogWindow.Activate();
        }
        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            args.Handled = true;
            StartRecover();
        }
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            // While recovery is running, quitting is deferred rather than performed. It asks for
            // confirmation, raises the cancel flag and stores cmdQuit as the finalization command.
            // Because of that command, FinalyzeAndShowCompliteView will not open the completion
            // view, and base.QuitAction is not called here.
            if (NortaRo.SessionManager.shared.isRecoveringNow)
            {
                args.Handled = true;
                if (DD.classes.Utils.ShowInterruptMessage(DD.Resources.Strings.Default_aspx.msg3395)
                   != MessageBoxResult.Yes)
                    return;
                StopRecover();
                Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                return;
            }

            // Closes the log window and clears the global reference, so a later ViewLogAction
            // creates a fresh one.
            if (Global.Instance.LogWindow != null)
            {
                Global.Instance.LogWindow.Close();
                Global.Instance.LogWindow = null;
            }
            ResetSession();
            SaveButtonVisible = SaveButtonEnable = false;
            base.QuitAction(sender, args);
        }

        void SaveSessionComplete(object sender, EventArgs e)
        {
            ResetSession();
        }
        void ResetSession()
        {
            DD.classes.Utils.ResetSession();
        }

        Stack<AbstractFSObject> vrList { get; set; }

        /// <summary>
        /// Runs on the worker thread and walks the direct children of the selected-files folder. It
        /// collects recovered files flagged as VR-suitable onto a stack and reports progress for
        /// each file child. Children that are not AbstractFile are skipped without reporting.
        /// </summary>
        void SuitableVRWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            vrList = new Stack<AbstractFSObject>();
            var mr = NortaRo.SessionManager.shared.selectedFilesFolder();
            for (int i = 0; i < mr.childrenCount; i++)
            {
                var f = mr.childAtIndex(i) as AbstractFile;
                if (f != null)
                {
                    if (f.recovered && f.isSuitableForVR)
                        vrList.Push(f);
                    // The fraction uses the index before the item, so progress runs from 0 up to
                    // just under 100. For example, i = 5 of 20 children reports 25.
                    var abs = (float)(i) / mr.childrenCount;
                    bgWorker.ReportProgress((Int32)(abs * 100), f);
                }
                // Both conditions must hold to break early. CancellationPending is set by
                // SuitableVRWorker_Progress when it sees UserCancelProcess.
                if (bgWorker.CancellationPending && UserCancelProcess)
                    break;
            }
            NortaRo.Logger.Info("SuitableVR files count {0}", vrList.Count);
        }
        void SuitableVRWorker_Progress(object sender, ProgressChangedEventArgs e)
        {
            // Runs on the UI thread and turns the user's cancel flag into a worker cancellation
            // request, once.
            if (!bgWorker.CancellationPending && UserCancelProcess)
                bgWorker.CancelAsync();
            // Converts the worker's 0–100 percentage back to the 0–1 scale that RecoverProgress
            // also uses.
            ProgressVal = e.ProgressPercentage / 100f;
            var f = e.UserState as NortaRo.AbstractFile;
            if (f != null)
                DescriptionProgressLabel = f.displayName;
            // The taskbar progress is only driven from here while the scanner is idle, the same
            // rule RecoverProgress follows.
            if (!NortaRo.Scanner.shared.isBusy)
            {
                if (Global.Instance.ProgressState != TaskbarItemProgressState.Normal)
                    Global.Instance.ProgressState = TaskbarItemProgressState.Normal;
                Global.Instance.ProgressValue = ProgressVal;
            }
        }
        void SuitableVRWorker_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            // vrFiles is only replaced when suitable files were found. With none, recoverParams
            // keeps whatever value it already had.
            if (vrList != null && vrList.Count > 0)
            {
                recoverParams.vrFiles = vrList;
            }
            FinalyzeAndShowCompliteView();
            // The worker is disposed and cleared after finalization, so CheckForSuitableVR always
            // starts with a new instance.
            bgWorker.Dispose();
            bgWorker = null;
        }
        BackgroundWorker bgWorker { get; set; }
        void CheckForSuitableVR()
        {
            NortaRo.Logger.Info("Check for SuitableVR files");
            LeftProgressLabel = "";
            RightProgressLabel = "";
            bgWorker = new BackgroundWorker();
            bgWorker.RunWorkerCompleted += SuitableVRWorker_Completed;
            bgWorker.ProgressChanged += SuitableVRWorker_Progress;
            bgWorker.DoWork += SuitableVRWorker_DoWork;
            // Progress reporting and cancellation support must both be on before RunWorkerAsync,
            // because DoWork calls ReportProgress and the progress handler calls CancelAsync.
            bgWorker.WorkerReportsProgress = bgWorker.WorkerSupportsCancellation = true;
            bgWorker.RunWorkerAsync();
        }
        void StartRecover()
        {
            IssuesLabelVisible = false;
            DescriptionProgressLabelVisible = false;
            // Clears the previous run's issue and description state, then takes the start time
            // that CalcRemain measures elapsed time from.
            isRunningProgress = true;
            startDate = DateTime.Now;
            recovered = NortaRo.SessionManager.shared.selectedSize;
            // Adds Recover to the active-process flags without clearing any other activity.
            // FinalyzeAndShowCompliteView later completes it.
            Global.Instance.AciveProcesses |= ProcessActivity.Recover;
            SaveButtonVisible = SaveButtonEnable = false;
            selectedSizeVault = NortaRo.SessionManager.shared.selectedSizeVault;
            // Recovery continues asynchronously. RecoverProgress is called per chunk and
            // CompleteRecover once at the end with an error string or null.
            NortaRo.SessionManager.shared.recoverFiles(recoverParams.RecoverPath, RecoverProgress, CompleteRecover);
        }
        void StopRecover()
        {
            UserCancelProcess = true;
        }
        void CompleteRecover(string error)
        {
            BackButtonEnable = true;
            // Turns the start snapshot into the number of bytes actually recovered. For example,
            // 1000 selected with 100 failing leaves 900.
            recovered -= NortaRo.SessionManager.shared.recoverErrorSize;
            var select = SessionManager.shared.selectedSize;
            // Telemetry receives recovered bytes minus what is still selected now. With 900
            // recovered and 200 still selected, it gets 700.
            DiskDrill.GA.Telemetry.SendRecovery(recovered - select, UserCancelProcess, error);
            // Restored-size accounting applies only to unactivated copies and never to
            // vault-structured recoveries.
            if (!ActivationHelper.IsActivated && SessionManager.shared.scanType != ScanType.recoverVaultStructed)
            {
                var selV = SessionManager.shared.selectedSizeVault;
                ulong vRest = 0;
                // vRest is the vault size used during this run. For example, 300 at start and 100
                // now gives 200. It stays 0 when nothing was vault-selected at start.
                if (selectedSizeVault > 0)
                {
                    vRest = selectedSizeVault - selV;
                }
                if (SessionManager.shared.recoverState != null)
                {

                    // Bytes restored outside the vault. With totalSize 5000, 1000 still selected
                    // and vRest 200, rest is 5000 − 1000 − 200 = 3800, which is added to the app's
                    // restored total.
                    var rest = SessionManager.shared.recoverState.totalSize - SessionManager.shared.selectedSize;
                    if (vRest > 0)
                        rest -= vRest;
                    if (rest > 0)
                        (System.Windows.Application.Current as App).AppendRestoredSize(rest);
                }
            }
            // A run counts as having errors if any file failed or the recovery reported an error
            // string. Only the string is logged.
            if (NortaRo.SessionManager.shared.recoverErrorFiles > 0 || error != null)
            {
                recoverParams.HasErrors = true;
                if (error != null)
                    NortaRo.Logger.Info("Recover complete with error: {0}", error);
            }
            else
                NortaRo.Logger.Info("Recover complete");
            // The cancel outcome must be copied into recoverParams before the flag is reset at the
            // end of this method.
            recoverParams.IsCanceled = UserCancelProcess;

            // The VR scan runs only for uncancelled video or structured recoveries. Its completion
            // handler calls FinalyzeAndShowCompliteView, so exactly one of the two branches
            // finalizes.
            if (!UserCancelProcess && (SessionManager.shared.scanType == ScanType.recoverVideo ||
                SessionManager.shared.scanType == ScanType.recoverStructed))
                CheckForSuitableVR();
            else
                FinalyzeAndShowCompliteView();

            // Resetting here lets a later run start uncancelled. A VR scan already started only
            // sees cancellation if StopRecover sets the flag again.
            UserCancelProcess = false;
        }
        void FinalyzeAndShowCompliteView()
        {
            // Removes Recover from the active processes before saving or navigating.
            Global.Instance.CompleteProcess(ProcessActivity.Recover);
            // The session is saved only when the scanner is idle and the session reports unsaved
            // changes.
            if (!Scanner.shared.isBusy && SessionManager.shared.saveRequired)
                DD.classes.Utils.SaveSession(null, null);
            Global.Instance.ResetProgress();
            // The completion view opens only when no finalization command is pending. A quit
            // requested during recovery leaves cmdQuit here and suppresses it.
            if (Global.Instance.FinalizationCommand == MainCommands.nil)
            {
                var m = new RecoverCompleteViewModel(recoverParams);
                Global.Instance.MainCommand.CompleteProcessWithView(m);
            }
        }
        bool RecoverProgress(RangeWithFile range)
        {
            // Progress is a 0–1 fraction. For example, 250 of 1000 bytes gives 0.25.
            ProgressVal = (float)range.curSize / range.totalSize;

            if (!NortaRo.Scanner.shared.isBusy)
            {
                if (Global.Instance.ProgressState != TaskbarItemProgressState.Normal)
                    Global.Instance.ProgressState = TaskbarItemProgressState.Normal;
                Global.Instance.ProgressValue = ProgressVal;
            }
            UpdateLabel(range);
            // The log window is refreshed with every chunk while it is open.
            if (Global.Instance.LogWindow != null)
                ((RecoveryLogWindow)Global.Instance.LogWindow).Refresh(range, false);
            // Returning false is how a cancel request set by StopRecover reaches recoverFiles.
            // Otherwise the callback returns true.
            if (UserCancelProcess)
                return false;
            return true;
        }
        void UpdateLabel(RangeWithFile range)
        {
            // The left label combines the range's location and length with the formatted current
            // and total sizes.
            LeftProgressLabel = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg2941"), range.location,
                range.length, range.curSize.StringFromSize(true), range.totalSize.StringFromSize(true));
            RightProgressLabel = CalcRemain(range);
            DescriptionProgressLabel = range.file.displayName;
            
            ulong errs = NortaRo.SessionManager.shared.recoverErrorFiles;
            // The issues label is only switched on here. StartRecover hides it again at the start
            // of a new run.
            if (errs > 0)
            {
                IssuesLabelVisible = true;
                IssuesLabel = AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg2931"), errs);
            }
        }

        /// <summary>
        /// Estimates the remaining time from the average speed so far. For example, 10 s for 200 of
        /// 1000 bytes gives 0.05 s per byte × 800 bytes = 40 s. With nothing copied yet, the
        /// estimate is 0.
        /// </summary>
        string CalcRemain(RangeWithFile range)
        {
            TimeSpan elapsed = DateTime.Now - startDate;
            double secPerByte = range.curSize > 0 ? elapsed.TotalSeconds / range.curSize : 0;
            return TimeLabel((int)elapsed.TotalSeconds, (int)(secPerByte * (range.totalSize - range.curSize)));
        }

        string TimeLabel(int elapse, int remain)
        {
            // The tilde marks the remaining time as an estimate. The elapsed time is shown without
            // it.
            string rem = "~";
            rem += ((double)remain).StringTimeFromTime();
            string elap = ((double)elapse).StringTimeFromTime();
            return AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg0132"), elap, rem);
        }
    }
}
