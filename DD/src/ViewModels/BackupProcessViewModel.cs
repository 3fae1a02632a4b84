/*
 * Runs the screen that copies a source disk into an image file at BackupParams.BackupPath and
 * keeps the session's state between runs. BackupStart sets the Backup activity flag, starts a
 * one-second clock and calls SessionManager.backup2dmg with BackupProgress and BackupComplete as
 * callbacks. Progress reports refresh the labels, stage, block grid and log. Completion branches
 * into a paused state, a user stop, a source-disk check or FinalizeBackup. Disk events for the
 * source switch the screen between offline and resumable. BackupParams.PartialRange carries the
 * position across runs, and StartDate, StartPause and pauseSpent give elapsed time without pauses.
 */
using AT.MIN;
using DD.classes;
using DD.Commands;
using Strings = DD.Resources.Strings.Default_aspx;
using DD.Views;
using DiskDrill.GA;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DD.ViewModels
{
    public class BackupProcessViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the last batch of engine log items that ProcessLog received; each call overwrites
        /// it.
        /// </summary>
        private NortaRo.LogItem[] logItems;
        /// <summary>
        /// Latest range seen by ProcessBlocks; CalcRemain reads its stage to decide whether a very
        /// long estimate is replaced by a fixed message.
        /// </summary>
        private NortaRo.RangeBackup backupRange;
        /// <summary>
        /// Position shown to the view. During stage 0 it follows range.location, in later stages it
        /// is pinned to Length minus StartingPosition, and FinalizeBackup sets it to Length.
        /// </summary>
        private UInt64 location = 0;
        private UInt64 currentBlock = 0;
        private UInt64 blocksCount = 0;
        private bool isRunningProgress = false;
        /// <summary>
        /// Starts at -1, meaning no progress report yet; ProcessBlocks adopts the first reported
        /// stage and afterwards only raises it. BackupStart reads it: at 0 or below it resets the
        /// partial range to the requested Location and Length, otherwise it reuses the range from
        /// the previous run.
        /// </summary>
        private int currStage { get; set; } = -1;
        /// <summary>
        /// Sum of all finished pauses. Each resume grows it by the span since StartPause, and
        /// TotalTimeSec subtracts it.
        /// </summary>
        private TimeSpan pauseSpent { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Moment the current pause began. It is set when a run ends in the paused state or the
        /// source disk disappears, and is MinValue until then.
        /// </summary>
        private DateTime StartPause { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The first BackupStart sets it once and it is kept across resumes, so elapsed time covers
        /// the whole backup rather than the last run.
        /// </summary>
        private DateTime StartDate { get; set; } = DateTime.MinValue;
        /// <summary>
        /// The Yes answer of the stop dialog and SkipStage set it, and every BackupStart clears it.
        /// BackupComplete treats it like a user stop, and with an error it returns home instead of
        /// finalizing.
        /// </summary>
        public bool StopAndSaveBackup { get; set; } = false;
        /// <summary>
        /// May be null; every call into it goes through the null-conditional operator.
        /// </summary>
        public Views.BackupProcessView View { get; set; }
        #region Backup VARS
        /// <summary>
        /// The "--" values are placeholders shown until real counts arrive from a progress report.
        /// </summary>
        private String processedCountLabel = "--";
        private String notProcessedCountLabel = "--";
        private String leftProgressLabel = null;
        private String rightProgressLabel = null;
        private String fullProgressLabel = null;
        private String descriptionProgressLabel = null;
        private String badCountLabel = "--";
        private String completeProgressLabel = null;
        private String leftCountLabel = null;
        private String mainProgressLabel = null;
        private String speedLabel = null;
        private double progressVal = 0.0;
        private ImageSource mainImageSource = null;
        public UInt64 BlockSize { get; set; } = 0;
        public UInt64 badBlocks { get; set; } = 0;
        private UInt64 recoveredBlocks { get; set; } = 0;
        /// <summary>
        /// Gate for the reconnect dialog. BackupStart and the dialog's Closing handler set it,
        /// ContinueBackup clears it when showing the dialog, and the No button leaves it false.
        /// </summary>
        private bool isNeedContinueBackup { get; set; } = false;
        private bool isIndeterminate { get; set; } = false;
        /// <summary>
        /// True once the reconnect dialog was shown. CheckAndContinueBackup does nothing while it
        /// is set, and DiskRemoved clears it so the next reconnection can ask again.
        /// </summary>
        private bool showedContinueAlert { get; set; } = false;
        /// <summary>
        /// True after an error-free completion or after FinalizeBackup; DiskRemoved and
        /// CheckAndContinueBackup then stop early.
        /// </summary>
        private bool isComplete { get; set; } = false;
        /// <summary>
        /// DiskRemoved sets it and reconnection clears it. While it is true, HomeAction asks
        /// whether to keep the partial file even if the user never paused.
        /// </summary>
        private bool SourceIsRemoved { get; set; } = false;
        /// <summary>
        /// Pause total in seconds; only verbose log lines use it.
        /// </summary>
        private double PauseSpent
        {
            get
            {
                if (pauseSpent.TotalSeconds != Double.MinValue)
                    return pauseSpent.TotalSeconds;
                else
                    return 0;
            }
        }
        /// <summary>
        /// Wall-clock time since StartDate minus finished pauses. For example, a start at 10:00
        /// with one 5-minute pause gives 1500 seconds at 10:30. A pause still in progress is not
        /// yet subtracted.
        /// </summary>
        private double TotalTimeSec { get { var ts = DateTime.Now - StartDate; ts -= pauseSpent; return ts.TotalSeconds; } }
        /// <summary>
        /// Formats TotalTimeSec as hh:mm:ss without wrapping hours. For 3725 seconds: 3725/3600 =
        /// 1, 62 % 60 = 2 and 3725 % 60 = 5, giving "01:02:05". At 100 hours the first field prints
        /// "100".
        /// </summary>
        private string TotalTime { get { return string.Format("{0:00}:{1:00}:{2:00}", (int)TotalTimeSec / (60 * 60), ((int)(TotalTimeSec / 60)) % 60, (int)TotalTimeSec % 60); } }
        /// <summary>
        /// When set, BackupProgress answers false to the engine; the error branch of BackupComplete
        /// clears it again.
        /// </summary>
        public virtual Boolean SkipCurrentProcess { get; set; } = false;
        #endregion
        /// <summary>
        /// Any exception here, including a zero BlockSize in the division below, is logged and
        /// sends the user home instead of opening the screen.
        /// </summary>
        public BackupProcessViewModel(BackupParameters p)
        {
            try
            {
                BackupParams = p;
                MainImageSource = p.DiskItem.ImageJumbo;
                SourceNameLabel = BackupParams.DiskItem.Label;
                MainProgressLabel = Strings.msg2896;
                StatusLabel = Strings.msg3722;
                DescriptionProgressLabel = BackupParams.BackupPath;
                BackupParams.DiskUID = BackupParams.DiskItem.dInfo.diskUID;
                BlockSize = BackupParams.BlockSize;
                SecondaryButtonTitle = Strings.msg3461;
                // The chained assignment runs right to left, and the ResumeButtonVisible setter
                // also disables Resume.
                SkipButtonVisible = ResumeButtonVisible = HomeVisible = ShowInExplVisible = false;
                PauseButtonVisible = true;
                HomeButtonTitle = Strings.msg2282;
                // Integer division drops a partial last block; for example, 1,000,000 bytes with
                // 4096-byte blocks gives 244.
                BlocksCount = BackupParams.Length / BackupParams.BlockSize;
                StateImageVisibility = false;
                // Must exist before the first progress report, because ProcessLog appends to the
                // current list.
                LogList = new System.Collections.Generic.List<BackupLogItem>();
                // Comes last, so the hand-off to the main command only happens once every value
                // above was set without throwing.
                Global.Instance.MainCommand.StartProcessWithView(this);
            }
            catch (Exception e)
            {
                NortaRo.Logger.Info("Backup - go to home, exception: {0}", e.Message);
                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
            }
        }
        public NortaRo.RangeBackup BackupRange
        {
            get
            {
                return backupRange;
            }
            set
            {
                backupRange = value;
                OnPropertyChanged("BackupRange");
            }
        }
        public UInt64 Location
        {
            get
            {
                return location;
            }
            set
            {
                location = value;
                OnPropertyChanged("Location");
            }
        }
        public UInt64 CurrentBlock
        {
            get
            {
                return currentBlock;
            }
            set
            {
                currentBlock = value;
                OnPropertyChanged("CurrentBlock");
            }
        }
        public UInt64 BlocksCount
        {
            get
            {
                return blocksCount;
            }
            set
            {
                blocksCount = value;
                OnPropertyChanged("BlocksCount");
            }
        }
        public bool IsIndeterminate
        {
            get
            {
                return isIndeterminate;
            }
            set
            {
                isIndeterminate = value;
                OnPropertyChanged("IsIndeterminate");
            }
        }
        public bool IsRunningProgress
        {
            get
            {
                return isRunningProgress;
            }
            set
            {
                isRunningProgress = value;
                OnPropertyChanged("IsRunningProgress");
            }
        }
        public ImageSource MainImageSource
        {
            get
            {
                return mainImageSource;
            }
            set
            {
                mainImageSource = value;
                OnPropertyChanged("MainImageSource");
            }
        }
        public String MainProgressLabel
        {
            get
            {
                return mainProgressLabel;
            }
            set
            {
                mainProgressLabel = value;
                OnPropertyChanged("MainProgressLabel");
            }
        }
        private String sourceNameLabel;
        public String SourceNameLabel
        {
            get
            {
                return sourceNameLabel;
            }
            set
            {
                sourceNameLabel = value;
                OnPropertyChanged("SourceNameLabel");
            }
        }
        private String statusLabel;
        public String StatusLabel
        {
            get
            {
                return statusLabel;
            }
            set
            {
                statusLabel = value;
                OnPropertyChanged("StatusLabel");
            }
        }
        public String LeftProgressLabel
        {
            get
            {
                return leftProgressLabel;
            }
            set
            {
                leftProgressLabel = value;
                OnPropertyChanged("LeftProgressLabel");
            }
        }
        public String RightProgressLabel
        {
            get
            {
                return rightProgressLabel;
            }
            set
            {
                rightProgressLabel = value;
                OnPropertyChanged("RightProgressLabel");
            }
        }
        public String FullProgressLabel
        {
            get
            {
                return fullProgressLabel;
            }
            set
            {
                fullProgressLabel = value;
                OnPropertyChanged("FullProgressLabel");
            }
        }

        public String DescriptionProgressLabel
        {
            get
            {
                return descriptionProgressLabel;
            }
            set
            {
                descriptionProgressLabel = value;
                OnPropertyChanged("DescriptionProgressLabel");
            }
        }

        public String CompleteProgressLabel
        {
            get
            {
                return completeProgressLabel;
            }
            set
            {

                completeProgressLabel = value;
                OnPropertyChanged("CompleteProgressLabel");
            }
        }
        public String SpeedLabel
        {
            get
            {
                return speedLabel;
            }
            set
            {

                speedLabel = value;
                OnPropertyChanged("SpeedLabel");
            }
        }
        #region Disk Progress
        private UInt64 processedSize { get; set; } = 0;
        private UInt64 notProcessedSize { get; set; } = 0;
        public String ProcessedCountLabel
        {
            get
            {
                return processedCountLabel;
            }
            set
            {
                processedCountLabel = value;
                OnPropertyChanged("ProcessedCountLabel");
            }
        }
        public String NotProcessedCountLabel
        {
            get
            {
                return notProcessedCountLabel;
            }
            set
            {
                notProcessedCountLabel = value;
                OnPropertyChanged("NotProcessedCountLabel");
            }
        }
        public String LeftCountLabel
        {
            get
            {
                return leftCountLabel;
            }
            set
            {
                leftCountLabel = value;
                OnPropertyChanged("LeftCountLabel");
            }
        }
        public String BadCountLabel
        {
            get
            {
                return badCountLabel;
            }
            set
            {
                badCountLabel = value;
                OnPropertyChanged("BadCountLabel");
            }
        }
        #endregion
        private BackupParameters _backupParams;
        public BackupParameters BackupParams
        {
            get
            {
                return _backupParams;
            }
            set
            {
                _backupParams = value;
                OnPropertyChanged("BackupParams");
            }
        }
        public double ProgressVal
        {
            get
            {
                return progressVal;
            }
            set
            {
                progressVal = value;
                OnPropertyChanged("ProgressVal");
            }
        }

        private bool pauseVisible = false;
        private String pauseTitle = Strings.msg0681;
        private String resumeTitle = Strings.msg0682;
        public String ResumeTitle
        {
            get
            {
                return resumeTitle;
            }
            set
            {
                resumeTitle = value;
                OnPropertyChanged("ResumeTitle");
            }
        }
        public String PauseTitle
        {
            get
            {
                return pauseTitle;
            }
            set
            {
                pauseTitle = value;
                OnPropertyChanged("PauseTitle");
            }
        }
        public Boolean PauseButtonVisible
        {
            get
            {
                return pauseVisible;
            }
            set
            {
                pauseVisible = value;
                // Pause and Resume are kept exclusive: showing Pause hides Resume. Only the true
                // case touches the other setter, so the two setters never bounce between each
                // other.
                if (pauseVisible && ResumeButtonVisible == true)
                    ResumeButtonVisible = false;
                OnPropertyChanged("PauseButtonVisible");
            }
        }
        private bool pauseEnable = false;
        public Boolean PauseButtonEnable
        {
            get
            {
                return pauseEnable;
            }
            set
            {
                pauseEnable = value;
                OnPropertyChanged("PauseButtonEnable");
            }
        }
        private String cancelTitle = Strings.msgcancel;

        public String CancelTitle
        {
            get
            {
                return cancelTitle;
            }
            set
            {
                cancelTitle = value;
                OnPropertyChanged("CancelTitle");
            }
        }
        private Visibility cancelImageVisible = System.Windows.Visibility.Visible;
        public Visibility CancelImageVisible
        {
            get
            {
                return cancelImageVisible;
            }
            set
            {
                cancelImageVisible = value;
                OnPropertyChanged("CancelImageVisible");
            }
        }
        private Boolean cancelEnable = true;
        public Boolean CancelEnable
        {
            get
            {
                return cancelEnable;
            }
            set
            {
                cancelEnable = value;
                OnPropertyChanged("CancelEnable");
            }
        }
        private Boolean cancelButtonVisible = false;
        public Boolean CancelVisible
        {
            get
            {
                return cancelButtonVisible;
            }
            set
            {
                cancelButtonVisible = value;
                OnPropertyChanged("CancelVisible");
            }
        }
        private Boolean skipEnable = true;
        public Boolean SkipEnable
        {
            get
            {
                return skipEnable;
            }
            set
            {
                skipEnable = value;
                OnPropertyChanged("SkipEnable");
            }
        }

        private bool resumeEnable = false;
        public bool ResumeButtonEnabled
        {
            get
            {
                return resumeEnable;
            }
            set
            {
                resumeEnable = value;
                OnPropertyChanged("ResumeButtonEnabled");
            }
        }
        private bool resumeVisible = false;
        public bool ResumeButtonVisible
        {
            get
            {
                return resumeVisible;
            }
            set
            {
                resumeVisible = value;
                // Enabled follows visibility but is forced off while IsOffline is set. A caller
                // that needs Resume usable offline assigns ResumeButtonEnabled afterwards, as
                // CheckAndContinueBackup does.
                ResumeButtonEnabled = resumeVisible;
                if (IsOffline)
                    ResumeButtonEnabled = false;
                if (resumeVisible == true && PauseButtonVisible == true)
                    PauseButtonVisible = false;
                OnPropertyChanged("ResumeButtonVisible");
            }
        }
        private bool skipButtonVisible = false;
        public bool SkipButtonVisible
        {
            get
            {
                return skipButtonVisible;
            }
            set
            {
                skipButtonVisible = value;
                OnPropertyChanged("SkipButtonVisible");
            }
        }
        private bool showInExplVisible = false;
        public bool ShowInExplVisible
        {
            get
            {
                return showInExplVisible;
            }
            set
            {
                showInExplVisible = value;
                OnPropertyChanged("ShowInExplVisible");
            }
        }
        private bool homelVisible = false;
        public bool HomeVisible
        {
            get
            {
                return homelVisible;
            }
            set
            {
                homelVisible = value;
                OnPropertyChanged("HomeVisible");
            }
        }
        /// <summary>
        /// Stored as a dependency property. ProcessLog and FinalizeBackup append to the current
        /// list and then assign a fresh copy so the binding picks up the new items.
        /// </summary>
        public static DependencyProperty LogListProperty = DependencyProperty.Register("LogList", typeof(List<BackupLogItem>), typeof(BackupProcessViewModel));
        public List<BackupLogItem> LogList
        {
            get
            {
                return (List<BackupLogItem>)GetValue(LogListProperty);
            }
            set
            {
                SetValue(LogListProperty, value);
                OnPropertyChanged("LogList");
            }
        }
        /// <summary>
        /// cmdStop while a run is active, and cmdResume once paused or after reconnection.
        /// MessageBoxClosing treats cmdStop as the sign that a run is active.
        /// </summary>
        private MainCommands pauseResumeCommand = MainCommands.cmdStop;
        public MainCommands PauseResumeCommand
        {
            get
            {
                return pauseResumeCommand;
            }
            set
            {
                pauseResumeCommand = value;
                OnPropertyChanged("PauseResumeCommand");
            }
        }
        /// <summary>
        /// Switches the cancel button between asking to stop (cmdCancel) and leaving to the home
        /// screen (cmdHome); MakeCancelOrHome sets it.
        /// </summary>
        private MainCommands cancelHomeCommand = MainCommands.cmdCancel;
        public MainCommands CancelHomeCommand
        {
            get
            {
                return cancelHomeCommand;
            }
            set
            {
                cancelHomeCommand = value;
                OnPropertyChanged("CancelHomeCommand");
            }
        }
        /// <summary>
        /// BackupStart resets it to Default, and it becomes Paused when a run ends because the user
        /// paused.
        /// </summary>
        private PrState completeSate = PrState.Default;
        public PrState CompleteSate
        {
            get
            {
                return completeSate;
            }
            set
            {
                completeSate = value;
                OnPropertyChanged("CompleteSate");
            }
        }
        private ImageSource stateImageSource = null;
        public ImageSource StateImageSource
        {
            get
            {
                return stateImageSource;
            }
            set
            {
                stateImageSource = value;
                OnPropertyChanged("StateImageSource");
            }
        }
        private Boolean stateImageVisibility = false;
        public Boolean StateImageVisibility
        {
            get
            {
                return stateImageVisibility;
            }
            set
            {
                stateImageVisibility = value;
                OnPropertyChanged("StateImageVisibility");
            }
        }
        #region UI Helpers
        public override void OpenFileAction(object sender, HandledEventArgs args)
        {
            // Marks the request handled, so file-open requests are ignored on this screen.
            args.Handled = true;
        }
        /// <summary>
        /// Hides every navigation button, clears the selected disk and global progress, and closes
        /// the offline notice, so nothing of this session lingers after the view closes.
        /// </summary>
        public override void WillClosingView()
        {
            base.WillClosingView();
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = false;
            MainButtonVisible = MainButtonEnable = false;
            SecondaryButtonVisible = SecondaryButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
            NortaRo.DisksEnumerator.shared.selected = null;
            Global.Instance.ResetProgress();
            if (OfflineNotification != null)
            {
                Global.Instance.CloseNotification(OfflineNotification);
                OfflineNotification = null;
            }
        }
        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = false;
            HelpButtonEnable = HelpButtonVisible = true;
            MainButtonVisible = MainButtonEnable = false;
            SecondaryButtonVisible = SecondaryButtonEnable = false;
            CancelButtonEnable = CancelButtonVisible = false;
            CancelButtonTitle = Strings.msgcancel;
            Title = "Disk Drill";
            ProgressBarVisible = false;
        }
        /// <summary>
        /// If the backup is paused or the source is gone, the user picks one of three answers. Yes
        /// and No both send telemetry and leave, and No also deletes the partial image. Cancel or a
        /// dismissed box keeps the screen. Without a paused or removed state it leaves at once.
        /// </summary>
        public override void HomeAction(object sender, HandledEventArgs args)
        {
            if (PauseProcess || SourceIsRemoved)
            {
                var userChoice = CustomMessageBox.ShowYesNoCancel(Strings.msg3795,
                      Strings.msg3796,
                      Strings.msg3799,
                      Strings.msg0076,
                      Strings.msgcancel);
                if (userChoice == MessageBoxResult.No)
                {
                    try
                    {
                        File.Delete(BackupParams.BackupPath);
                    }
                    catch (Exception e1)
                    {
                        // A failed delete is only logged; navigation continues.
                        NortaRo.Logger.Info("remove {0} failed. enable Verbose log for show details", BackupParams.BackupPath);
                        if (NortaRo.Logger.IsVerbose)
                            NortaRo.Logger.Info(e1.Message);
                    }
                }
                // None is what a dismissed box returns, and it is treated like Cancel.
                if (userChoice == MessageBoxResult.Cancel || userChoice == MessageBoxResult.None)
                {
                    args.Handled = true;
                    return;
                }
                // Telemetry is sent for both Yes and No before leaving.
                if (UserCancelProcess || SourceIsRemoved)
                    Telemetry.setScanCancelledByUser();

                Telemetry.setBackupParameters(BackupParams, TotalTimeSec);
                Telemetry.sendScanStatistics();
            }
            // Clears the selection, progress and offline notice before moving on, as
            // WillClosingView does.
            NortaRo.DisksEnumerator.shared.selected = null;
            Global.Instance.ResetProgress();
            if (OfflineNotification != null)
                Global.Instance.CloseNotification(OfflineNotification);
            OfflineNotification = null;
            base.MainAction(sender, args);
        }
        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            // This action launches the first run.
            BackupStart();
        }
        public override void CancelAction(object sender, HandledEventArgs args)
        {
            // Cancel and Stop both open the same stop dialog in CancelBackup.
            base.CancelAction(sender, args);
            args.Handled = true;
            CancelBackup();
        }
        public override void StopAction(object sender, HandledEventArgs args)
        {
            base.StopAction(sender, args);
            args.Handled = true;
            CancelBackup();
        }
        public override void PauseAction(object sender, HandledEventArgs args)
        {
            base.PauseAction(sender, args);
            args.Handled = true;
            PauseBackup();
        }
        public override void SkipAction(object sender, HandledEventArgs args)
        {
            base.SkipAction(sender, args);
            args.Handled = true;
            SkipStage();
        }
        public override void ResumeAction(object sender, HandledEventArgs args)
        {
            base.ResumeAction(sender, args);
            args.Handled = true;
            ResumeBackup();
        }
        /// <summary>
        /// Opens Explorer with /select so the image file is highlighted. The path is quoted so
        /// spaces survive, and failures are only logged.
        /// </summary>
        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            base.SecondaryAction(sender, args);
            args.Handled = true;
            try
            {
                NortaRo.Logger.Info("Backup - show in explorer path: {0}", BackupParams.BackupPath);
                System.Diagnostics.Process.Start("explorer.exe", " /select, \"" + BackupParams.BackupPath + "\"");
            }
            catch (Exception ex)
            {
                NortaRo.Logger.Info("Backup - show in explorer exception: {0}", ex.Message);
            }
        }
        /// <summary>
        /// While a run is active, quitting does not happen here. After a Yes, the run is flagged as
        /// cancelled and cmdQuit is stored as the finalization command. Without an active run, a
        /// paused session first sends its telemetry and then the base quit proceeds.
        /// </summary>
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Backup))
            {
                args.Handled = true;
                if (Utils.ShowInterruptMessage(Strings.msg3395) == MessageBoxResult.Yes)
                {
                    UserCancelProcess = true;
                    Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                }
            }
            else
            {
                if (PauseProcess)
                {
                    if (UserCancelProcess)
                        Telemetry.setScanCancelledByUser();

                    Telemetry.setBackupParameters(BackupParams, TotalTimeSec);
                    Telemetry.sendScanStatistics();
                }
                base.QuitAction(sender, args);
            }
        }
        public override void DiskRemoved(DiskInfoWrapper diw)
        {
            base.DiskRemoved(diw);
            // Either check is enough; the UID comparison covers a DiskInfo object that differs
            // from the stored one.
            if ((BackupParams.DiskItem.dInfo != null && BackupParams.DiskItem.dInfo == diw.dInfo) || BackupParams.DiskUID == diw.dInfo.diskUID)
            {
                DiskRemoved();
            }
        }
        public override void DiskAdded(DiskInfoWrapper diw)
        {
            // Reconnection is only handled while the screen is offline; otherwise added disks are
            // ignored.
            if (IsOffline)
            {
                if ((BackupParams.DiskItem.dInfo != null && BackupParams.DiskItem.dInfo == diw.dInfo) || diw.dInfo.diskUID == BackupParams.DiskUID)
                {
                    NortaRo.Logger.Info("Backup - source disk added");
                    CheckAndContinueBackup(diw);
                }
            }
        }
        public override void DiskChanged(DiskInfoWrapper diw)
        {
            bool proc = Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Backup);
            bool rem = diw.dInfo.removed();
            // When the stored DiskInfo object reports a new UID, the stored UID is updated first,
            // so the comparison below and later removal checks keep matching.
            if (BackupParams.DiskItem.dInfo != null && BackupParams.DiskItem.dInfo == diw.dInfo && diw.dInfo.diskUID != BackupParams.DiskUID)
            {
                NortaRo.Logger.Info("Backup - source disk updated");
                BackupParams.DiskUID = diw.dInfo.diskUID;
            }
            if ((BackupParams.DiskItem.dInfo != null && BackupParams.DiskItem.dInfo == diw.dInfo) || diw.dInfo.diskUID == BackupParams.DiskUID)
            {
                // Only a present disk with no active run may trigger the reconnect path, so
                // changes reported during a run are ignored.
                if (!rem && !proc)
                {
                    NortaRo.Logger.Info("Backup - source disk changed");
                    CheckAndContinueBackup(diw);
                }
            }
        }
        public override void NotificationCloseAction(object sender, HandledEventArgs args)
        {
            // Forgets the offline notice when it is the one being closed, so later code does not
            // close it again.
            if (OfflineNotification == sender)
                OfflineNotification = null;
            Global.Instance.CloseNotification(sender);
            base.NotificationCloseAction(sender, args);
        }
        public override void NotificationMainAction(object sender, HandledEventArgs args)
        {
            if (OfflineNotification == sender)
                OfflineNotification = null;
            base.NotificationMainAction(sender, args);
            NortaRo.Logger.Info("Backup - go to home, NotificationMainAction");
            Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
        }
        /// <summary>
        /// Brings the screen back from offline when the source returns. It stops early if the
        /// reconnect dialog was already shown or a run is active, closes the offline notice, and
        /// stops again if the backup is already complete. Otherwise it re-points the selection and
        /// BackupParams.DiskItem to the new wrapper and shows Resume. The continue dialog is
        /// offered only when the stop came from a disconnection, not from a user pause.
        /// </summary>
        private void CheckAndContinueBackup(DiskInfoWrapper diw)
        {
            if (showedContinueAlert || Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Backup))
                return;
            NortaRo.Logger.Info("Backup - source disk connected: {0}/{1}",
                StartPause == DateTime.MinValue ? "--" : StartPause.ToShortDateString(),
                StartPause == DateTime.MinValue ? "--" : StartPause.ToShortTimeString());
            if (OfflineNotification != null)
            {
                if (NortaRo.Logger.IsVerbose)
                    NortaRo.Logger.Info("Backup - close notification");
                Global.Instance.CloseNotification(OfflineNotification);
                OfflineNotification = null;
            }
            if (isComplete)
            {
                return;
            }
            NortaRo.DisksEnumerator.shared.selected = diw.dInfo;
            BackupParams.DiskItem = diw;

            // Runs right to left: CancelVisible first, then ResumeButtonVisible, whose setter may
            // turn Enabled off while offline. The final ResumeButtonEnabled = true overrides that.
            ResumeButtonEnabled = ResumeButtonVisible = CancelVisible = true;
            MakeCancelOrHome(true);
            // Overrides the cmdCancel that MakeCancelOrHome just set, so the button leads home.
            CancelHomeCommand = MainCommands.cmdHome;
            PauseResumeCommand = MainCommands.cmdResume;
            SourceIsRemoved = false;
            if (!PauseProcess)
                ContinueBackup();
        }
        #endregion
        /// <summary>
        /// Locks the controls while the three-way dialog is open. No only sets UserCancelProcess,
        /// which BackupProgress reports back to the engine as false. Yes keeps the file, sets
        /// StopAndSaveBackup and asks the session to stop. Cancel or a dismissed box restores the
        /// controls.
        /// </summary>
        private void CancelBackup()
        {
            SkipEnable = CancelEnable = false;
            PauseButtonEnable = ResumeButtonEnabled = false;
            var userChoice = CustomMessageBox.ShowYesNoCancel(Strings.msg3795,
                Strings.msg3796,
                Strings.msg0309,
                Strings.msg0076,
                Strings.msgcancel);
            if (userChoice == MessageBoxResult.No)
            {
                UserCancelProcess = true;
            }
            else if (userChoice == MessageBoxResult.Yes)
            {
                StopAndSaveBackup = true;
                NortaRo.SessionManager.shared.stopBackup();
            }
            else
            {
                SkipEnable = CancelEnable = true;
                PauseButtonEnable = ResumeButtonEnabled = true;
            }
        }
        private void PauseBackup()
        {
            ResumeButtonEnabled = SkipEnable = false;
            PauseButtonEnable = false;
            // PauseProcess must be set before stopBackup, so that BackupComplete sees the stop as
            // a pause rather than a cancel or an error.
            PauseProcess = true;
            // StartPause here still holds the previous pause (or MinValue), because BackupComplete
            // stamps the new one.
            if (NortaRo.Logger.IsVerbose)
                NortaRo.Logger.Info("Backup UI info - user.paused: {0}/{1}",
                StartPause == DateTime.MinValue ? "--" : StartPause.ToShortDateString(),
                StartPause == DateTime.MinValue ? "--" : StartPause.ToShortTimeString());
            NortaRo.SessionManager.shared.stopBackup();
        }
        private void ResumeBackup()
        {
            // Adds the pause just ended to the total; MinValue means no pause was recorded.
            if (StartPause != DateTime.MinValue)
                pauseSpent += DateTime.Now - StartPause;
            if (NortaRo.Logger.IsVerbose)
            {
                NortaRo.Logger.Info("Backup UI info - resume.after.user.paused: {0}/{1}",
                DateTime.Now.ToShortDateString(),
                DateTime.Now.ToShortTimeString());
                NortaRo.Logger.Info("Backup UI info - full.paused.time: {0}s. / last.paused.time {1}s", PauseSpent.ToString("N0"), StartPause == DateTime.MinValue ? "--" : (DateTime.Now - StartPause).TotalSeconds.ToString("N0"));
            }
            // Disabled at once so the button cannot be pressed again before BackupStart rearranges
            // the controls.
            ResumeButtonEnabled = false;
            BackupStart();
        }
        /// <summary>
        /// Uses the same stop path as the Yes answer of the stop dialog, so the run ends and
        /// BackupComplete treats it as a user stop.
        /// </summary>
        private void SkipStage()
        {
            NortaRo.Logger.Info("Backup - User skipped stage");
            StopAndSaveBackup = true;
            NortaRo.SessionManager.shared.stopBackup();
        }
        /// <summary>
        /// Starts or resumes a run. It refuses while the Backup activity flag is set and sends the
        /// user home when the source has no DiskInfo. It stamps StartDate only once and resets the
        /// partial range only before any later stage was reached. It sets the activity flag just
        /// before handing the path, range and both callbacks to the session manager. Any exception
        /// sends the user home.
        /// </summary>
        private void BackupStart()
        {
            // Cleared first, before the guard, so a previous stop request never carries into a new
            // run.
            StopAndSaveBackup = false;
            if (Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Backup))
            {
                NortaRo.Logger.Info("Backup - trying start or resume while currently in progress");
                return;
            }
            try
            {
                NortaRo.DisksEnumerator.shared.selected = BackupParams.DiskItem.dInfo;
                if (NortaRo.DisksEnumerator.shared.selected == null)
                {
                    NortaRo.Logger.Info("Backup - go to home, trying to start with dInfo == null");
                    Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
                    return;
                }
                if (StartDate == DateTime.MinValue)
                {
                    StartDate = DateTime.Now;
                    if (NortaRo.Logger.IsVerbose)
                        NortaRo.Logger.Info("Backup UI info - start.backup.date/time: {0}/{1}", StartDate.ToShortDateString(), StartDate.ToShortTimeString());
                }
                CompleteSate = PrState.Default;
                UserCancelProcess = PauseProcess = false;
                Telemetry.UseExtra("backup-to-dmg");
                Telemetry.setStartNewScan();
                NortaRo.Logger.Info("Backup - start: {0} to {1}", NortaRo.DisksEnumerator.shared.selected.label, BackupParams.BackupPath);
                NortaRo.Logger.Info("Backup - start from: {0} len: {1} size: {2}", BackupParams.Location, BackupParams.Length, BackupParams.Length.StringFromSize());
                isNeedContinueBackup = true;
                // currStage at 0 or -1 means no later stage was reached, so the range restarts
                // from the requested area. From stage 1 on, the range left by the previous run is
                // passed as is.
                if (currStage <= 0)
                {
                    BackupParams.PartialRange.location = BackupParams.Location;
                    BackupParams.PartialRange.length = BackupParams.Length;
                }
                else
                {
                    SkipButtonVisible = true;
                }
                PauseResumeCommand = MainCommands.cmdStop;
                MakeCancelOrHome(true);
                ResumeButtonEnabled = true;
                SkipEnable = true;
                ResumeButtonVisible = false;
                // Skip reappears once SetProgressValue sees a report with a stage above 0.
                SkipButtonVisible = false;
                HomeButtonVisible = false;
                PauseButtonEnable = PauseButtonVisible = true;
                CancelEnable = CancelVisible = true;
                // The timer starts before the engine call, so the elapsed label ticks from the
                // outset.
                StartUpdate();
                // Set before backup2dmg so that a second BackupStart returns at the guard;
                // BackupComplete clears it through CompleteProcess.
                Global.Instance.AciveProcesses |= ProcessActivity.Backup;
                NortaRo.SessionManager.shared.backup2dmg(
                        BackupParams.BackupPath,
                        BackupParams.PartialRange,
                        (NortaRo.Range range) => { return this.BackupProgress(range); },
                        (String error) => { this.BackupComplete(error); }
                        );

            }
            catch (Exception ex)
            {
                NortaRo.Logger.Info("Backup - go to home, exception: {0}", ex.Message);
                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
            }
        }
        /// <summary>
        /// Runs when the engine reports the end of a run, with an empty error on success. It closes
        /// dialogs, stops the clock and applies the final range. A user pause returns early into a
        /// resumable paused state. A user stop or an error-free end sends telemetry. With an error,
        /// a user stop goes home. Otherwise a missing source marks the range disconnected, a
        /// present source is rechecked in the background, and only a missing destination folder
        /// falls through to FinalizeBackup.
        /// </summary>
        private void BackupComplete(String error)
        {
            Utils.CloseAllMessageBoxes();
            StopUpdate();
            isComplete = string.IsNullOrEmpty(error);
            NortaRo.Logger.Info("Backup - complete with error: {0} / {1}", !string.IsNullOrEmpty(error) ? error : "NoError", NortaRo.DisksEnumerator.shared.selected != null ? NortaRo.DisksEnumerator.shared.selected.label : "--");
            Global.Instance.CompleteProcess(ProcessActivity.Backup);
            // Cancel stays usable after an ordinary end; after a user stop it is left as it is.
            if (!UserCancelProcess && StopAndSaveBackup == false)
                CancelEnable = true;
            // Resets the speed readout to zero.
            SpeedLabel = NortaRo.Localizer.LocalizeString("msg3724").sprintf("0.0");
            // Applies the final range; ProcessBlocks itself skips this while paused or cancelled.
            ProcessBlocks(BackupParams.PartialRange);
            ProcessLog(BackupParams.PartialRange);
            NortaRo.Logger.Info("Backup - BadBlocks: {0}, RecoveredBlocks:{1}", badBlocks, recoveredBlocks);

            // A pause without success offers Resume, replaces Cancel with Home and shows the
            // percent reached. The return skips telemetry, which HomeAction or QuitAction send if
            // the user leaves while paused.
            if (PauseProcess && !isComplete)
            {
                NortaRo.Logger.Info("Backup - complete: paused by user");
                StartPause = DateTime.Now;
                PauseButtonVisible = false;
                ResumeButtonVisible = ResumeButtonEnabled = true;
                PauseResumeCommand = MainCommands.cmdResume;
                CancelHomeCommand = MainCommands.cmdHome;
                SkipButtonVisible = false;
                CompleteSate = PrState.Paused;
                RightProgressLabel = "–  " + Strings.msg3353;
                Global.Instance.CompleteProcess(ProcessActivity.Backup);
                CompleteProgressLabel = NortaRo.Localizer.LocalizeString("msg3505").sprintf(TotalTime, NortaRo.Localizer.LocalizeString("msg3727").sprintf((ProgressVal * 100).ToString("0")));
                View?.ReloadGrid(BackupParams.PartialRange, true);
                return;
            }
            else if (UserCancelProcess || StopAndSaveBackup || isComplete)
            {
                if (UserCancelProcess || StopAndSaveBackup)
                    Telemetry.setScanCancelledByUser();

                Telemetry.setBackupParameters(BackupParams, TotalTimeSec);
                Telemetry.sendScanStatistics();
            }

            if (!String.IsNullOrEmpty(error))
            {
                Telemetry.setScanError(error);
                if (StopAndSaveBackup || UserCancelProcess)
                {
                    if (UserCancelProcess)
                        NortaRo.Logger.Info("Backup - user canceled and remove file");
                    if (StopAndSaveBackup)
                        NortaRo.Logger.Info("Backup - user canceled and save file");
                    UserCancelProcess = false;
                    StopAndSaveBackup = false;
                    NortaRo.DisksEnumerator.shared.selected = null;
                    Global.Instance.ResetProgress();
                    Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
                    return;
                }
                if (SkipCurrentProcess)
                {
                    SkipCurrentProcess = false;
                }
                // The engine's error may come from a lost source. A missing or removed selection
                // is marked disconnected, and Resume stays disabled until the disk returns.
                var d = NortaRo.DisksEnumerator.shared.selected;
                if (d == null || d.removed())
                {
                    NortaRo.Logger.Info("Backup - complete: source disk disconected");
                    BackupParams.PartialRange.disconnectDetected = true;
                    ResumeButtonEnabled = false;
                    View?.ReloadGrid(BackupParams.PartialRange, true);
                }
                else
                {

                    NortaRo.Logger.Info("Backup - complete with error: {0} - check for source removed", error);
                    // Runs without being awaited. After polling, it itself ends in DiskRemoved or
                    // FinalizeBackup on the main thread.
                    CheckForRemovedSourceDisk(error);
                }
                // With the destination folder present, the method ends here and leaves the outcome
                // to the background check or the reconnect path. A missing folder goes on to
                // FinalizeBackup with the error.
                if (!DestDirNotAvailable()) //check for dest removed
                    return;
            }
            FinalizeBackup(error);
        }
        /// <summary>
        /// Puts the screen in its final state. With an empty error it shows the done icon, 100
        /// percent, byte totals and speed, and adds the summary log items. With an error it shows
        /// an alert unless the user cancelled, then goes home. Both paths end by redrawing the
        /// block grid.
        /// </summary>
        private void FinalizeBackup(String error)
        {
            isComplete = true;
            SpeedLabel = "--";
            ResumeButtonVisible = CancelVisible = PauseButtonVisible = SkipButtonVisible = false;
            HomeVisible = ShowInExplVisible = true;
            NortaRo.DisksEnumerator.shared.selected = null;
            Global.Instance.ResetProgress();
            if (String.IsNullOrEmpty(error))
            {
                StateImageVisibility = true;
                StateImageSource = Utils.FindImageByName("ScanDoneIcon");
                CompleteProgressLabel = NortaRo.Localizer.LocalizeString("msg3726").sprintf((100).ToString("0"));
                MainProgressLabel = Strings.msg3725;
                Global.Instance.ProgressValue = ProgressVal = 1;
                Location = BackupParams.Length;
                StatusLabel = Strings.msg3116;
                FullProgressLabel = NortaRo.Localizer.LocalizeString("msg3505").sprintf(BackupParams.DiskItem.GroupName, BackupParams.Length.StringFromSize());
                // Bytes still bad after recovery; for example, 5 bad and 2 recovered blocks of
                // 4096 bytes give 12,288.
                var BadCount = (BackupParams.PartialRange.totalBad - BackupParams.PartialRange.recoveredBad) * BackupParams.BlockSize;
                BadCountLabel = BadCount > 0 ? BadCount.StringFromSize() : "--";
                NotProcessedCountLabel = "--";
                ProcessedCountLabel = (processedSize + BackupParams.PartialRange.recoveredBad * 4).StringFromSize();
                // Whole MiB divided by seconds: 10,737,418,240 bytes from position 0 in 1000 s
                // gives 10240 / 1000 = 10.24 MB/s. The MiB count is integer-divided first, so
                // under 1 MiB copied yields 0 and the slower of the engine's write and read speeds
                // is used instead.
                double speed = ((BackupParams.Length - BackupParams.StartingPosition) / 1024 / 1024) / TotalTimeSec;
                if (speed == 0)
                    speed = Math.Min(BackupParams.PartialRange.wspeed, BackupParams.PartialRange.rspeed);
                // First summary entry, with hours, minutes, seconds and speed split the same way
                // as TotalTime.
                LogList.Add(new BackupLogItem { State = LogState.Done, Caption = DD.Resources.Strings.Default_aspx.msg2713, Description = NortaRo.Localizer.LocalizeString("msg3782").sprintf(((int)TotalTimeSec / 60 / 60), ((int)(TotalTimeSec / 60)) % 60, (int)TotalTimeSec % 60, speed) });
                var BadsCount = BackupParams.PartialRange.totalBad * BackupParams.BlockSize;
                // Final entry, marked IsLast; zero byte counts show as "--".
                LogList.Add(new BackupLogItem { IsLast = true, AvgSpeed = NortaRo.Localizer.LocalizeString("msg3724").sprintf(speed.ToString("0.0")), SpendTime = TotalTime, CopiedCount = ProcessedCountLabel, FixedBads = (BackupParams.PartialRange.recoveredBad * BackupParams.BlockSize) > 0 ? (BackupParams.PartialRange.recoveredBad * BackupParams.BlockSize).StringFromSize() : "--", BadsCount = BadsCount > 0 ? BadsCount.StringFromSize() : "--" });
                // Reassigned as a new list so the binding sees the two added entries.
                LogList = new List<BackupLogItem>(LogList);
                View?.ScrollToLastItem();
                if (NortaRo.Logger.IsVerbose)
                {
                    NortaRo.Logger.Info("Final PartialRange:");
                    NortaRo.Logger.Info("Total bad: {0} Recovered Bad: {1}", BackupParams.PartialRange.totalBad, BackupParams.PartialRange.recoveredBad);
                    NortaRo.Logger.Info("Read speed: {0} Write speed: {1} Last Block Read speed: {2}", BackupParams.PartialRange.rspeed, BackupParams.PartialRange.wspeed, BackupParams.PartialRange.lastBlockRspeed);
                    NortaRo.Logger.Info("Length: {0} Location: {1}", BackupParams.PartialRange.length, BackupParams.PartialRange.location);
                    NortaRo.Logger.Info("Bad List: {0} Recovered Bad List: {1}", BackupParams.PartialRange.badList.Count(), BackupParams.PartialRange.recoveredBadList.Count());
                    NortaRo.Logger.Info("Backup UI info - full.time: {0}s, {1}", TotalTimeSec.ToString("N0"), TotalTime);
                    NortaRo.Logger.Info("Backup UI info - paused.time: {0}s.", PauseSpent.ToString("N0"));
                    NortaRo.Logger.Info("Backup UI info - backup.size: {0}b, {1}", (BackupParams.Length - BackupParams.StartingPosition), (BackupParams.Length - BackupParams.StartingPosition).StringFromSize());
                    NortaRo.Logger.Info("Backup UI info - avg.speed = (backup.size / full.time), {0}b / {1} = {2}", ((BackupParams.Length - BackupParams.StartingPosition)), TotalTimeSec.ToString("N0"), speed.ToString("0.0 MB/sec"));
                }
            }
            else
            {
                NortaRo.Logger.Info("Backup - go to home, FinalizeBackup error: {0}", error);
                if (!UserCancelProcess)
                {
                    // A missing destination folder replaces the engine's error with a message
                    // about the folder.
                    if (DestDirNotAvailable())
                        error = Strings.msg0833;
                    // show alert
                    NortaRo.Logger.Info("Backup - show error alert and finalize backup");
                    // Any earlier custom dialog is closed first; this one is modal, with the
                    // overlay shown while it is open.
                    CloseCustomMessage();
                    CustomMessage = new CustomMessageBoxWindow(error, Strings.msg0831, MessageBoxButton.OK, MessageBoxImage.Warning);
                    CustomMessage.OkButtonText = Strings.msgok;
                    Global.Instance.OverlayVisible = true;
                    CustomMessage.ShowDialog();
                    CustomMessage = null;
                    Global.Instance.OverlayVisible = false;
                }
                Global.Instance.MainCommand.Execute(MainCommands.cmdHome);
            }
            // Runs for both outcomes; on error it comes after the home command.
            View?.ReloadGrid(BackupParams.PartialRange, true);
        }
        /// <summary>
        /// Treats a removed source as an enforced pause. It marks the range as disconnected (a
        /// running copy stops at its next failed read with ltInterruptedSD), stops the timer,
        /// stamps StartPause for pause accounting, closes open dialogs and shows an offline notice.
        /// Resume stays disabled until the disk returns. After a completed backup it does nothing.
        /// </summary>
        private void DiskRemoved()
        {
            if (isComplete)
                return;
            try
            {
                SourceIsRemoved = true;
                BackupParams.PartialRange.disconnectDetected = true;
                StopUpdate();
                StartPause = DateTime.Now;
                NortaRo.Logger.Info("Backup - source disk removed: {0}/{1}",
                    StartPause == DateTime.MinValue ? "--" : StartPause.ToShortDateString(),
                    StartPause == DateTime.MinValue ? "--" : StartPause.ToShortTimeString());
                Utils.CloseAllMessageBoxes();
                Utils.CloseAllWindows();
                // Reopens the reconnect dialog gate for when the disk returns.
                showedContinueAlert = false;
                PauseButtonVisible = false;
                ResumeButtonEnabled = false;
                ResumeButtonVisible = true;
                // While offline, the cancel button leads home.
                MakeCancelOrHome(false);
                ProcessLog(BackupParams.PartialRange);
                if (OfflineNotification != null)
                    Global.Instance.CloseNotification(OfflineNotification);
                if (NortaRo.Logger.IsVerbose)
                    NortaRo.Logger.Info("Backup - show source disk offline notififcation");
                OfflineNotification = Global.Instance.ShowNotification(Strings.msg3233, Strings.msg3232, DD.Resources.Strings.Default_aspx.msg3231, Utils.FindImageByName("YellowAlert"), NotificationActionType.ntOfflineMode);
            }
            catch (Exception e1)
            {
                NortaRo.Logger.Info("Backup - source disk disconnected exception: {0}", e1.ToString());
            }
        }
        private Boolean DestDirNotAvailable()
        {
            // Only existence is checked; a missing folder gives true.
            var dirInfo = new System.IO.DirectoryInfo(BackupParams.BackupFolder);
            if (dirInfo == null || !dirInfo.Exists)
            {
                NortaRo.Logger.Info("Backup - destination folder {0} is not available", BackupParams.BackupFolder);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Progress callback from the engine. It refreshes the labels, blocks and log, and returns
        /// false only when the user cancelled or SkipCurrentProcess is set. A null range returns
        /// true. So does any exception, including one from a range that is not a RangeBackup and so
        /// casts to null. Display errors therefore never ask the engine to stop.
        /// </summary>
        private bool BackupProgress(NortaRo.Range range)
        {
            NortaRo.RangeBackup rangeBackup = range as NortaRo.RangeBackup;
            try
            {
                if (range == null)
                {
                    NortaRo.Logger.Info("BackupProgress error, range is NULL");
                    return true;
                }
                SetProgressValue(rangeBackup);
                ProcessBlocks(rangeBackup);
                ProcessLog(rangeBackup);
                if (UserCancelProcess || SkipCurrentProcess)
                    return false;
                return true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        /// <summary>
        /// Records the bad and recovered counts and the stage, then redraws the grid. It is skipped
        /// while paused or cancelled, so the display keeps the state at the stop.
        /// </summary>
        private void ProcessBlocks(NortaRo.RangeBackup range)
        {
            if (PauseProcess || UserCancelProcess)
                return;
            badBlocks = range.totalBad;
            recoveredBlocks = range.recoveredBad;
            if (currStage < 0)
                currStage = range.stage;
            // Stage 0 shows the real position. With Length 500 GB and StartingPosition 100 GB, any
            // later stage shows 400 GB, the whole area already copied.
            if (range.stage == 0)
                Location = range.location;
            else
                Location = BackupParams.Length - BackupParams.StartingPosition;
            // The stage only moves forward; a lower stage in a later report leaves currStage
            // unchanged.
            if (range.stage > currStage)
            {
                var previousStage = currStage;
                currStage = range.stage;
                if (NortaRo.Logger.IsVerbose && currStage >= 0)
                {
                    NortaRo.Logger.Info("Backup UI info - stage.changed from {0} to {1}", previousStage, range.stage);
                    NortaRo.Logger.Info("Backup UI info - full.time: {0}s, {1}", TotalTimeSec.ToString("N0"), TotalTime);
                    NortaRo.Logger.Info("Backup UI info - paused.time: {0}s.", PauseSpent.ToString("N0"));
                }
            }
            BackupRange = range;
            View?.ReloadGrid(BackupRange);
        }
        private void ProcessLog(NortaRo.RangeBackup range)
        {
            // Fetches the range's log items through takeLog and passes them to the overload below.
            ProcessLog(range.takeLog());
        }
        /// <summary>
        /// Converts each engine item and appends it to the current list; an empty batch leaves the
        /// list and view untouched.
        /// </summary>
        private void ProcessLog(NortaRo.LogItem[] _logItems)
        {
            logItems = _logItems;
            if (logItems.Count() > 0)
            {
                if (NortaRo.Logger.IsVerbose)
                    NortaRo.Logger.Info("Backup - LogItems count: {0}", logItems.Count());
                var list = LogList;
                foreach (var l in logItems)
                    list.Add(MakeLogItem(l));
                LogList = new List<BackupLogItem>(list); // reset collection
                View?.ScrollToLastItem();
            }
        }
        /// <summary>
        /// Maps a range to the labels. Stage 0 uses one title, while later stages use a numbered
        /// one shown as stage + 1, so stage 1 reads as 2. Processed and remaining sizes come from
        /// stage 0 positions. Later stages keep the stage 0 processed size, blank the remaining
        /// count and show Skip.
        /// </summary>
        public void SetProgressValue(NortaRo.RangeBackup range)
        {
            MainProgressLabel = range.stage == 0 ? Strings.msg3768 : NortaRo.Localizer.LocalizeString("msg3769").sprintf(range.stage + 1);
            // The global progress is updated only past position 0; otherwise the previous value
            // stays.
            if (range.location > 0)
                Global.Instance.SetProgressValue(range);
            ProgressVal = Global.Instance.ProgressValue;
            if (range.location > 0 && range.stage == 0)
            {
                processedSize = range.location;
                ProcessedCountLabel = (processedSize).StringFromSize();
                notProcessedSize = range.length - range.location;
                NotProcessedCountLabel = (notProcessedSize).StringFromSize();
            }
            // Bad bytes not yet recovered, computed as blocks times BlockSize.
            var BadCount = (range.totalBad - range.recoveredBad) * BackupParams.BlockSize;
            BadCountLabel = BadCount.StringFromSize();
            if (range.stage > 0)
            {
                if (SkipButtonVisible == false)
                    SkipButtonVisible = true;
                var badCount = range.totalBad - range.recoveredBad;
                NotProcessedCountLabel = "--";
                ProcessedCountLabel = (processedSize + badCount).StringFromSize();
            }
            FullProgressLabel = NortaRo.Localizer.LocalizeString("msg3723").sprintf(range.location.StringFromSize(), range.length.StringFromSize(), CalcRemain(range));

            // Shows the slower of read and write speed; for example, read 40.2 and write 35.7 give
            // "35.7". NaN shows as 0.0.
            var currSpeed = Math.Min(range.rspeed, range.wspeed);
            if (double.IsNaN(currSpeed))
                currSpeed = 0;
            SpeedLabel = NortaRo.Localizer.LocalizeString("msg3724").sprintf(currSpeed.ToString("0.0"));

        }
        #region Continue backup when device connected
        /// <summary>
        /// Closes the current custom dialog with no result. Any error while closing is ignored, and
        /// the reference is always cleared.
        /// </summary>
        private void CloseCustomMessage()
        {
            try
            {
                if (CustomMessage != null)
                {
                    CustomMessage.Result = MessageBoxResult.None;
                    CustomMessage.Close();
                }
            }
            catch
            {

            }
            CustomMessage = null;
        }
        /// <summary>
        /// The one custom dialog this screen keeps open at a time; the dialog's handlers set it to
        /// null.
        /// </summary>
        private CustomMessageBoxWindow CustomMessage { get; set; } = null;
        /// <summary>
        /// Offers to continue after the source reconnected. It shows at most once per gate: it
        /// clears isNeedContinueBackup, sets showedContinueAlert, then shows a non-modal Yes/No
        /// dialog over an overlay. Yes leads to MessageBoxButtonYesClick, No to
        /// MessageBoxButtonNOClick, and closing to MessageBoxClosing.
        /// </summary>
        private void ContinueBackup()
        {
            if (isNeedContinueBackup) //show alert
            {
                if (NortaRo.Logger.IsVerbose)
                    NortaRo.Logger.Info("Backup - show auto continue message box");
                showedContinueAlert = true;
                isNeedContinueBackup = false;
                // Closes any earlier dialog so only one is open.
                CloseCustomMessage();
                CustomMessage = new CustomMessageBoxWindow(Strings.msg3354, Strings.msg3257, MessageBoxButton.YesNo, MessageBoxImage.Information, 20);
                CustomMessage.YesLabel = Strings.msgyes;
                CustomMessage.YesButtonText = Strings.msgyes;
                CustomMessage.NoButtonText = Strings.msgno;
                CustomMessage.Owner = Global.Instance.MainWindow;
                CustomMessage.ButtonYesClickEvent += MessageBoxButtonYesClick;
                CustomMessage.ButtonNOClickEvent += MessageBoxButtonNOClick;
                CustomMessage.Closing += MessageBoxClosing;
                CustomMessage.RunDelay();
                OverlayVisible = true;
                CustomMessage.Show();
            }
        }
        /// <summary>
        /// The user declined. No run starts, the gate stays closed, and the cancel button is set
        /// back to cmdCancel.
        /// </summary>
        private void MessageBoxButtonNOClick(object sender, EventArgs e)
        {
            CustomMessage = null;
            if (NortaRo.Logger.IsVerbose)
                NortaRo.Logger.Info("Backup - continue message NO");
            isNeedContinueBackup = OverlayVisible = false;
            MakeCancelOrHome(true);
        }
        /// <summary>
        /// Reopens the gate so a later reconnection can ask again. When no run is active
        /// (PauseResumeCommand is not cmdStop), the cancel button leads home.
        /// </summary>
        private void MessageBoxClosing(object sender, EventArgs e)
        {
            CustomMessage = null;
            if (NortaRo.Logger.IsVerbose)
                NortaRo.Logger.Info("Backup - continue message CLOSE");
            isNeedContinueBackup = true;
            OverlayVisible = false;
            if (PauseResumeCommand != MainCommands.cmdStop)
            {
                MakeCancelOrHome(true);
                CancelHomeCommand = MainCommands.cmdHome;
            }
        }
        /// <summary>
        /// Counts the pause up to now and restarts, continuing from the stored partial range.
        /// </summary>
        private void MessageBoxButtonYesClick(object sender, EventArgs e)
        {
            OverlayVisible = false;
            CustomMessage = null;
            if (StartPause != DateTime.MinValue)
                pauseSpent += DateTime.Now - StartPause;
            if (NortaRo.Logger.IsVerbose)
            {
                NortaRo.Logger.Info("Backup - continue message YES");
                NortaRo.Logger.Info("Backup UI info - resume.backup.after.reconnect.device: {0}/{1}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString());
                NortaRo.Logger.Info("Backup UI info - full.paused.time: {0}s. / last paused time {1}s", PauseSpent.ToString("N0"), StartPause == DateTime.MinValue ? "--" : (DateTime.Now - StartPause).TotalSeconds.ToString("N0"));
            }
            BackupStart();
        }
        #endregion
        void AddLogItem(LogState state, String caption, String msg)
        {
            LogList.Add(new BackupLogItem { State = state, Caption = caption, Description = msg });
        }
        /// <summary>
        /// Maps an engine log item to a caption and state, keeping the engine's description.
        /// ltUserPaused reads the current PauseProcess, so it shows as an error-state entry while
        /// paused now and as info otherwise. An interruption by the source is always an error,
        /// completion and remap done are Done, and remap start is Resume. Unknown or unlisted types
        /// get the caption "Unknown".
        /// </summary>
        BackupLogItem MakeLogItem(NortaRo.LogItem item)
        {
            LogState state = LogState.Info;
            String caption = "";
            String description = item.description;
            switch (item.type)
            {
                case NortaRo.LogItemType.ltStart:
                    caption = Strings.msg3728;
                    break;
                case NortaRo.LogItemType.ltUserPaused:
                    caption = PauseProcess ? Strings.msg3730 : Strings.msg3729;
                    state = PauseProcess ? LogState.Error : LogState.Info;
                    break;
                case NortaRo.LogItemType.ltContinued:
                    caption = Strings.msg3731;
                    break;
                case NortaRo.LogItemType.ltReconnectedSD:
                    caption = Strings.msg3732;
                    break;
                case NortaRo.LogItemType.ltInterrupted:
                    caption = Strings.msg3733;
                    break;
                case NortaRo.LogItemType.ltInterruptedSD:
                    caption = Strings.msg3734;
                    state = LogState.Error;
                    break;
                case NortaRo.LogItemType.ltComplete:
                    caption = Strings.msg3735;
                    state = LogState.Done;
                    break;
                case NortaRo.LogItemType.ltRemapDone:
                    caption = Strings.msg3736;
                    state = LogState.Done;
                    break;
                case NortaRo.LogItemType.ltRemapStart:
                    caption = Strings.msg3737;
                    state = LogState.Resume;
                    break;
                case NortaRo.LogItemType.ltStageStart:
                    caption = Strings.msg3738;
                    break;
                case NortaRo.LogItemType.ltUnknown:
                default:
                    caption = "Unknown";
                    state = LogState.Info;
                    break;
            }
            return new BackupLogItem { State = state, LogType = item.type, Caption = caption, Description = description };
        }
        /// <summary>
        /// At most one timer exists; StartUpdate replaces it and StopUpdate drops it.
        /// </summary>
        private DispatcherTimer updateTimer { get; set; } = null;
        /// <summary>
        /// Replaces any running timer so only one ticks, ticks once a second, and refreshes at once
        /// instead of waiting a full second.
        /// </summary>
        private void StartUpdate()
        {
            try
            {
                if (updateTimer != null)
                {
                    updateTimer.Stop();
                    updateTimer = null;
                }
            }
            catch
            {
            }

            updateTimer = new DispatcherTimer();
            updateTimer.Tick += new EventHandler(UpdateTimerTick);
            updateTimer.Interval = new TimeSpan(0, 0, 1);
            updateTimer.Start();
            UpdateProgressTime();
        }
        private void StopUpdate()
        {
            try
            {
                if (updateTimer != null)
                {
                    updateTimer.Stop();
                    updateTimer = null;
                }
            }
            catch
            {
            }
            // A final refresh, so the label shows the elapsed time at the stop.
            UpdateProgressTime();
        }
        /// <summary>
        /// At 10 percent or more the percent is a whole number. Below that it has one decimal with
        /// a "." separator whatever the culture, so 0.5 gives "50" and 0.0437 gives "4.4".
        /// </summary>
        private void UpdateProgressTime()
        {
            if (ProgressVal >= 0.1)
                CompleteProgressLabel = NortaRo.Localizer.LocalizeString("msg3505").sprintf(TotalTime, NortaRo.Localizer.LocalizeString("msg3726").sprintf((ProgressVal * 100).ToString("0")));
            else
            {
                NumberFormatInfo numberFormatInfo = new NumberFormatInfo();
                numberFormatInfo.NumberDecimalSeparator = ".";
                CompleteProgressLabel = NortaRo.Localizer.LocalizeString("msg3505").sprintf(TotalTime, NortaRo.Localizer.LocalizeString("msg3726").sprintf((ProgressVal * 100).ToString("0.0", numberFormatInfo)));
            }
        }
        private void UpdateTimerTick(object sender, EventArgs e)
        {
            UpdateProgressTime();
        }
        /// <summary>
        /// Only the command differs between the two modes; the title and image are the same.
        /// </summary>
        private void MakeCancelOrHome(Boolean cancel)
        {

            CancelTitle = Strings.msgstop;
            CancelImageVisible = Visibility.Visible;
            CancelHomeCommand = cancel ? MainCommands.cmdCancel : MainCommands.cmdHome;
        }
        /// <summary>
        /// Polls the selected disk on a pool thread up to 15 times, 200 ms apart (about 3 seconds).
        /// It returns true as soon as the disk is null or reports removed; an exception gives
        /// false.
        /// </summary>
        private async Task<bool> CheckForRemovedSourceDiskAsync()
        {
            bool res = false;
            try
            {
                // ConfigureAwait(false) lets the caller resume off the UI thread, which is why the
                // caller marshals its results back to the main thread.
                return await Task.Run(() =>
                {
                    int ix = 0;
                    do
                    {
                        System.Threading.Thread.Sleep(200);
                        var d = NortaRo.DisksEnumerator.shared.selected;
                        if (d == null || d.removed())
                        {
                            NortaRo.Logger.Info("Backup - DiskInfo is null or removed: {0}", (d == null ? "null" : d.removed().ToString()));
                            res = true;
                            break;
                        }
                        ix++;
                    } while (ix != 15);
                    return res;

                }).ConfigureAwait(false);
            }
            catch
            {
            }
            return res;

        }
        /// <summary>
        /// Acts on the poll result. A gone disk leads to DiskRemoved; anything else, including an
        /// exception, leads to FinalizeBackup with the engine's error. Both run on the main thread.
        /// </summary>
        private async Task CheckForRemovedSourceDisk(String error)
        {
            try
            {
                if (await CheckForRemovedSourceDiskAsync().ConfigureAwait(false))
                {
                    Utils.ExecuteActionInMainThreadSync(() => { DiskRemoved(); });
                    return;
                }
            }
            catch (Exception e)
            {
                NortaRo.Logger.Info("Backup - CheckForRemovedSourceDisk exception: {0}", e);
            }
            NortaRo.Logger.Info("Backup - CheckForRemovedSourceDisk finalize");
            Utils.ExecuteActionInMainThreadSync(() => { FinalizeBackup(error); });
        }
        /// <summary>
        /// Throttles the verbose estimate log to one line per 120 seconds.
        /// </summary>
        DateTime lastwrite = DateTime.MinValue;
        /// <summary>
        /// Estimates the remaining time by extrapolating the pace so far over the bytes left,
        /// counted from StartingPosition. For example, position 25 GB of 100 GB from 0 after 600 s
        /// gives 600 / 25 × 75 = 1800 seconds.
        /// </summary>
        private String CalcRemain(NortaRo.Range range)
        {
            UInt64 proc = range.location - BackupParams.StartingPosition;
            UInt64 full = range.length - BackupParams.StartingPosition;
            Int32 totalseconds = (Int32)((TotalTimeSec / proc) * (full - proc));
            if (NortaRo.Logger.IsVerbose)
            {
                if ((DateTime.Now - lastwrite).TotalSeconds > 120)
                {
                    NortaRo.Logger.Info("Backup - remain time: ~{0} / elapsed: {1}", ((Double)totalseconds).StringTimeFromTime(), TotalTime);
                    lastwrite = DateTime.Now;
                }
            }
            // Hours are integer-divided, so the message appears from 25 whole hours: 90,000 s
            // gives 25 > 24, while 89,999 s gives 24. It applies only in a stage above 0;
            // otherwise the time is formatted.
            if (((totalseconds / 60) / 60) > 24)
                if (BackupRange != null && BackupRange.stage > 0)
                    return Strings.msg3773;
            return ((Double)totalseconds).StringTimeFromTime();
        }
    }

}
