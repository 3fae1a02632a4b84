/*
 * Drives one scan's life cycle for the storage results screen. StartScan or ResumeScan prepares
 * the toolbar, progress and session callbacks and then calls Scanner.shared.beginScan.
 * ScannerProgress then runs on each progress report and ScanComplete runs when the scan ends. Both
 * call ValidateScannerStage, which reads the scanner's busy, pause and resume flags and sets the
 * start/stop button to pause, stop, restart, resume or complete. Shared state lives on
 * SessionManager.shared, Scanner.shared and Global.Instance, so these methods depend on the order
 * in which the scanner reports and finishes, not on their own call order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using AT.MIN;
using Claunia.PropertyList;
using DD;
using DD.classes;
using DD.Commands;
using DD.Resources;
using DD.UserControls;
using DD.Views;
using NortaRo;
using Range = NortaRo.Range;
using DiskDrill.GA;
using Microsoft.Win32;

namespace DD.ViewModels
{
  public partial class StorageResultViewModel : BaseViewModel
  {
    /// <summary>
    /// Clears whichever stored notification reference matches the sender before Global closes it,
    /// so later code that checks these properties for null does not reuse a closed popup. The
    /// preview tip is tracked per view (detailed results or dashboard). The registry flag is
    /// written only once both views have marked it closed.
    /// </summary>
    public override void NotificationCloseAction(object sender, HandledEventArgs args)
    {
      if (this.OfflineNotification == sender)
        this.OfflineNotification = (PopupNotification) null;
      if (this.CompleteNotification == sender)
        this.CompleteNotification = (PopupNotification) null;
      if (this.PreviewNotification == sender)
      {
        this.PreviewNotification = (PopupNotification) null;
        // When activated, closing the tip in the detailed view also marks the dashboard as closed,
        // so one close is enough to write the registry flag. When not activated, each view needs
        // its own close, and the log line is written only the first time in each view.
        if (this.DetailedResultsVisible)
        {
          if (!this.PreviewTipDetailedClosed && !ActivationHelper.IsActivated)
            Logger.Info("Preview notification closed in results");
          this.PreviewTipDetailedClosed = true;
          if (ActivationHelper.IsActivated)
            this.PreviewTipDashboardClosed = true;
        }
        else
        {
          if (!this.PreviewTipDashboardClosed && !ActivationHelper.IsActivated)
            Logger.Info("Preview notification closed in dashboard");
          this.PreviewTipDashboardClosed = true;
        }
        if (this.PreviewTipDetailedClosed && this.PreviewTipDashboardClosed)
          RegistryHelper.SaveIntValue(1, "PreviewTipShowed");
      }
      // The date filter hint is saved as shown as soon as it is closed once, with no per-view
      // tracking.
      if (this.DateFilterNotification == sender)
      {
        RegistryHelper.SaveIntValue(1, "DateFilterShowed");
        this.DateFilterNotification = (ucFloatingNotification) null;
      }
      Global.Instance.CloseNotification(sender);
      base.NotificationCloseAction(sender, args);
    }

    /// <summary>
    /// The main action clears the stored offline and complete notifications the same way the close
    /// action does. It then always returns to the home screen, after the base handler has run.
    /// </summary>
    public override void NotificationMainAction(object sender, HandledEventArgs args)
    {
      if (this.OfflineNotification == sender)
        this.OfflineNotification = (PopupNotification) null;
      if (this.CompleteNotification == sender)
        this.CompleteNotification = (PopupNotification) null;
      base.NotificationMainAction(sender, args);
      if (Logger.IsVerbose)
        Logger.Info("NotificationMainAction return to home screen");
      Global.Instance.MainCommand.Execute((object) MainCommands.cmdHome);
    }

    /// <summary>
    /// After the base class reloads SMART data, the temperature check runs again with the new
    /// values.
    /// </summary>
    public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
    {
      base.ReloadSmartInfoAction(sender, args);
      this.CheckForOverHeating();
    }

    /// <summary>
    /// Returns the view model to a blank pre-scan state. It empties the thumbnail cache, the
    /// selection and the root folder, and restores the initial status label. The ResetFolders
    /// delegate is invoked only if something has subscribed to it.
    /// </summary>
    private void ResetSession()
    {
      AbstractFSObjectExtension.ClearThumbCache();
      this.UnmountResultsButtonVisible = false;
      this.HomeButtonEnable = false;
      this.ToolbarInfoSubLabel = this.CurrentStateLabel = Strings.Default_aspx.msg2862;
      this.SelectedNode = (TreeNode) null;
      DD.classes.Utils.ResetSession();
      this.RootFolder = (AbstractFolder) null;
      Action resetFolders = this.ResetFolders;
      if (resetFolders != null)
        resetFolders();
      this.UserCancelProcess = false;
      this.skippingWrongFilesShowed = false;
    }

    /// <summary>
    /// Forwards to the two-argument overload with afterLoadSession set to false, which marks a live
    /// scan ending rather than a session loaded from disk.
    /// </summary>
    private void ScanComplete(string error)
    {
      this.ScanComplete(error, false);
    }

    /// <summary>
    /// Called when a scan ends or a saved session has been loaded (afterLoadSession true). It
    /// splits into two paths: an error that the user did not cause leaves the screen in a
    /// finished-with-error state, and any other ending refreshes the results, sends telemetry,
    /// shows the completion notice, runs follow-up checks and saves the session.
    /// </summary>
    private void ScanComplete(string error, bool afterLoadSession = false)
    {
      // Errors reported after the user pressed stop are not treated as failures. For example,
      // error "read failed" with userCancelled true gives interruptedByError false.
      this.interruptedByError = !string.IsNullOrEmpty(error) && !Scanner.shared.userCancelled;
      if (this.SelectedItem != null)
        this.OnPropertyChanged("SelectedItem");
      // Setting lastRefresh to MinValue marks the last refresh as long past.
      this.lastRefresh = DateTime.MinValue;
      this.BottomProgressLabel = "";
      Global.Instance.ResetProgress();
      this.SideMenuCollection[0].IsShowProgress = false;
      this.ToolbarInfoLabel = Localizer.LocalizeString("msg2942").sprintf((object) this.CurrentStorageLabel);
      this.HomeButtonEnable = true;
      this.StartStopButtonEnable = false;
      this.ReadOnlyMode = this.IsOffline;
      // Save is offered only when the session found at least one file. With totalFiles 0 both the
      // button's visibility and its enabled state are false.
      this.SaveButtonVisible = this.SaveButtonEnable = SessionManager.shared.totalFiles > 0UL;
      // HomeButtonEnable was set to true above, so these buttons become visible only while this
      // view model is the one on screen.
      if (this.ParentModel.CurrentViewModel == this)
        this.StartStopButtonVisible = this.HomeButtonVisible = this.HomeButtonEnable;
      Global.Instance.CompleteProcess(ProcessActivity.Scan);
      if (this.interruptedByError)
        Telemetry.setScanError(error);
      // Offline sources never take the error path. Their scan falls through to the normal
      // completion path below.
      if (this.interruptedByError && !this.IsOffline)
      {
        this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonComplete");
        this.CanRestartOrResume = false;
        this.StartStopButtonEnable = false;
        this.mustRestart = false;
        this.isNeedContinueScan = false;
        this.canPaused = false;
        this.ScanStoppedWithError(error);
        this.CurrentStateLabel = this.ToolbarInfoSubLabel = string.Format("{0} - {1}", (object) Strings.Default_aspx.msg3271, (object) error);
      }
      else
      {
        this.UpdateCounters();
        this.UpdateSimpleViewResults();
        this.UpdateFileListTypes();
        this.UpdateSummaryLabels();
        this.ReloadData();
        // Reached for a cancelled scan or for an error that arrived after cancelling. Cancelling
        // also clears the continue-scan flag, so no resume is offered for a scan the user stopped
        // on purpose.
        if (!string.IsNullOrEmpty(error) || Scanner.shared.userCancelled)
        {
          if (!string.IsNullOrEmpty(error))
            Logger.Info(SessionManager.shared.scanType.ScanTypeToString() + " - " + error);
          if (Scanner.shared.userCancelled && this.isNeedContinueScan)
            this.isNeedContinueScan = false;
          Logger.Info("{0} - user canceled: {1}", (object) SessionManager.shared.scanType.ScanTypeToString(), (object) SessionManager.shared.userCancelled);
        }
        else
        {
          // Scan duration telemetry is sent only for fresh, online, non-resumed scans.
          if (!afterLoadSession && !this.IsOffline && !Telemetry.isScannResumed())
          {
            ScanType scanType = SessionManager.shared.scanType;
            // num is 0 for deep, mega and GPR scans and 1 for every other type, so only those
            // three scan types report their duration.
            int num = scanType != ScanType.stDeepScan ? (scanType != ScanType.stMegaScan && scanType != ScanType.stGPRScan ? 1 : 0) : 0;
            if (num == 0)
            {
              try
              {
                double elapsedTime = Scanner.shared.elapsedTime;
                // Only scans that ran longer than 10 units of elapsed time on a known, non-vault
                // disk with a non-empty bus name are reported. Any exception while collecting
                // these values is swallowed, so telemetry cannot break scan completion.
                if (elapsedTime > 10.0 && !this.IsOffline)
                {
                  DeviceInfo disk = DisksEnumerator.shared.selected.disk;
                  if (disk != null)
                  {
                    DiskType diskType = disk.diskType;
                    if (diskType != DiskType.Vault)
                    {
                      diskType = disk.diskType;
                      if (diskType != DiskType.Unknown)
                      {
                        string bus = disk.bus;
                        if (!string.IsNullOrEmpty(bus))
                          Telemetry.SendScanDuration(DisksEnumerator.shared.selected, elapsedTime);
                      }
                    }
                  }
                }
              }
              catch
              {
              }
            }
          }
        }
        // A finished, uncancelled scan unlocks recovery chances. Online sources also expand the
        // reconstructed folder and, for a live scan, show the completion popup.
        if (SessionManager.shared.scanComplete && !Scanner.shared.userCancelled)
        {
          this.RecoveryChancesEnabled(true);
          if (!this.IsOffline)
          {
            Logger.Info(SessionManager.shared.scanType.ScanTypeToString() + " - complete");
            this.DetailedResultsView.ExpandReconstructedFolder();
            // GPR scans use their own localized title. Other types format the scan type name into
            // a shared title. The body shows the total file count and the total size.
            if (!afterLoadSession)
              this.CompleteNotification = Global.Instance.ShowNotification(SessionManager.shared.scanType != ScanType.stGPRScan ? Localizer.LocalizeString("msg2642").sprintf((object) SessionManager.shared.scanType.ScanTypeToString()) : Localizer.LocalizeString("msg3767"), Localizer.LocalizeString("msg2724").sprintf((object) SessionManager.shared.totalFiles, (object) SessionManager.shared.totalSize.StringFromSize(true)), (string) null, DD.classes.Utils.FindImageByName("ScanDoneIcon"), NotificationActionType.ntScanComplete);
          }
        }
        // Runs after the summaries are refreshed so that the start/stop button matches the
        // scanner's final resume or restart state.
        this.ValidateScannerStage(afterLoadSession);
        if (!afterLoadSession && (Scanner.shared.userCancelled || this.IsOffline))
          this.SetStoppedLabel();
        this.CheckForScanEntireDisk();
        this.CheckForContinueScan();
        this.CheckForBitlockerPartition();
        // GPR follow-up: an unknown camera type takes priority over the cluster parameter notices,
        // since the two are exclusive branches. The found-camera and low-memory checks run in
        // addition unless the scanner was told to ignore them.
        if (SessionManager.shared.scanType == ScanType.stGPRScan)
        {
          GprScanner gprScanner = Scanner.shared.gprScanner;
          if (gprScanner != null)
          {
            if (gprScanner.IsNeedToNotifyAboutUnknownCameraType)
              this.CheckForGprCameraTypeUnknown();
            else if (gprScanner.IsNeedToNotifyAboutOtherAvailableClusterParams || gprScanner.IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams)
              this.CheckForGprClusterParams();
            if (!gprScanner.IgnoreFoundCameraTypes)
              this.CheckForGprCameraTypes();
            if (gprScanner.IsNeedToNotifyAboutLowVirtualMemory && !gprScanner.IgnoreLowVirtualMemory)
              this.CheckForGprLowVirtualMemory();
          }
          // A loaded GPR session returns here and never raises OnProgressCompleteEvent or saves.
          // An incomplete loaded GPR session is also shown with the error-state label and cannot
          // be paused.
          if (afterLoadSession)
          {
            if (SessionManager.shared.scanComplete)
              return;
            this.ToolbarInfoSubLabel = this.CurrentStateLabel = Strings.Default_aspx.msg3271;
            this.canPaused = false;
            return;
          }
          this.CloseOrModifyGprNotification(afterLoadSession);
        }
        if (!this.IsOffline)
        {
          EventHandler onProgressCompleteEvent = this.OnProgressCompleteEvent;
          if (onProgressCompleteEvent != null)
            onProgressCompleteEvent((object) DisksEnumerator.shared.selected, new EventArgs());
        }
        // If a save is already running, no second save is started.
        if (((ProcessActivity) Global.Instance.AciveProcesses).HasFlag((Enum) ProcessActivity.Save))
          return;
        this.SaveSessionAndComplite(Global.Instance.FinalizationCommand);
      }
    }

    /// <summary>
    /// Logs the error with the scan type and leaves the button showing the completed icon,
    /// disabled, so the stopped scan cannot be restarted or resumed from here.
    /// </summary>
    private void ScanStoppedWithError(string err)
    {
      Logger.Info("{0}: {1}", (object) SessionManager.shared.scanType.ScanTypeToString(), (object) err);
      this.SetStoppedLabel();
      this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonComplete");
      this.CanRestartOrResume = false;
      this.StartStopButtonEnable = false;
    }

    /// <summary>
    /// Continues a paused or interrupted scan on the selected disk. It does nothing if no disk is
    /// selected. The UI is switched to running state before beginScan so that early progress
    /// callbacks see a stop button.
    /// </summary>
    private void ResumeScan()
    {
      if (DisksEnumerator.shared.selected == null)
        return;
      this.interruptedByError = false;
      this.ShowDuplicateEnabled = false;
      this.SaveButtonVisible = this.SaveButtonEnable = false;
      this.OnProgressCompleteEvent = (EventHandler) null;
      this.SideMenuCollection[0].IsShowProgress = true;
      Global.Instance.AciveProcesses |= ProcessActivity.Scan;
      this.ProgressBarVisible = true;
      this.StartStopButtonArg = MainCommands.cmdStop;
      this.StartStopButtonEnable = true;
      this.StartStopButtonTitle = Strings.Default_aspx.stopScan;
      this.CanRestartOrResume = true;
      this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonStop");
      this.HomeButtonEnable = true;
      this.isNeedContinueScan = true;
      this.UserCancelProcess = false;
      if (!this.SimpleResultsVisible)
        this.BackButtonEnable = true;
      // All three session callbacks are bound to this instance's handlers before the scan begins,
      // so file list, selection and autosave events come here.
      SessionManager.shared.fileListChangedCallback = (RawCallback) null;
      SessionManager.shared.fileListChangedCallback = new RawCallback(this.FileListChangedHandler);
      SessionManager.shared.selectionChangedCallback = (RawCallback) null;
      SessionManager.shared.selectionChangedCallback = new RawCallback(this.SelectionChangedHandler);
      SessionManager.shared.autosaveRequiredCallback = (RawCallback) null;
      SessionManager.shared.autosaveRequiredCallback = new RawCallback(this.AutoSaveHandler);
      this.ToolbarInfoLabel = this.CaptionLabel = Localizer.LocalizeString("msg2942").sprintf((object) this.CurrentStorageLabel);
      // Keeps the larger of the device's and the stored bad-block count, so resuming never lowers
      // it. For example, device 3 and stored 5 keeps 5; device 7 and stored 5 gives 7.
      this.BadBlocksCount = DisksEnumerator.shared.selected.badBlocks > this.BadBlocksCount ? DisksEnumerator.shared.selected.badBlocks : this.BadBlocksCount;
      Logger.Info("Bad blocks count before resume scan: {0}", (object) this.BadBlocksCount.ToString());
      this.ReadOnlyMode = this.IsOffline;
      Telemetry.setResumeScan();
      // A resumed GPR session continues as GPR. A resume of any other type always runs as a deep
      // scan.
      Scanner.shared.beginScan(SessionManager.shared.scanType == ScanType.stGPRScan ? ScanType.stGPRScan : ScanType.stDeepScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
      this.CheckForOverHeating();
      if (this.SelectedItem != null)
        this.OnPropertyChanged("SelectedItem");
    }

    /// <summary>
    /// Stop is asynchronous: the buttons are disabled and UserCancelProcess is set, which makes the
    /// next ScannerProgress return false. ScanComplete then sees userCancelled and restores the
    /// buttons.
    /// </summary>
    private void StopScan()
    {
      this.StartStopButtonArg = MainCommands.cmdStart;
      this.StartStopButtonEnable = false;
      this.HomeButtonEnable = false;
      this.UserCancelProcess = true;
      Scanner.shared.cancelScan();
      this.UpdateSummaryLabels();
      // Offline sources skip the cancellation telemetry.
      if (this.IsOffline)
        return;
      Telemetry.setScanCancelledByUser();
    }

    /// <summary>
    /// Starts a new scan of the type in TypeOfScan on ScanItem's device. The properties are used
    /// only by GPR scans. The UI is switched to running state before the device check, so a missing
    /// device leads straight back home. Any exception is logged and not rethrown.
    /// </summary>
    private void StartScan(GPRScanProperties properties)
    {
      try
      {
        this.RecoveryChancesEnabled(false);
        Global.Instance.AciveProcesses |= ProcessActivity.Scan;
        Global.Instance.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
        if (this.ScanNotificationVisible)
          this.ScanNotificationVisible = false;
        this.SaveButtonVisible = this.SaveButtonEnable = false;
        this.ProgressBarVisible = true;
        this.OnProgressCompleteEvent = (EventHandler) null;
        this.SideMenuCollection[0].IsShowProgress = true;
        this.UserCancelProcess = false;
        this.isNeedContinueScan = true;
        this.StartStopButtonArg = MainCommands.cmdStop;
        this.CanRestartOrResume = true;
        this.StartStopButtonVisible = this.StartStopButtonEnable = true;
        this.ShowDuplicateEnabled = false;
        SessionManager.shared.fileListChangedCallback = (RawCallback) null;
        SessionManager.shared.fileListChangedCallback = new RawCallback(this.FileListChangedHandler);
        SessionManager.shared.selectionChangedCallback = (RawCallback) null;
        SessionManager.shared.selectionChangedCallback = new RawCallback(this.SelectionChangedHandler);
        SessionManager.shared.autosaveRequiredCallback = (RawCallback) null;
        SessionManager.shared.autosaveRequiredCallback = new RawCallback(this.AutoSaveHandler);
        SessionManager.adaptiveIgnoreDirStructure = Global.Instance.UseAdaptiveIgnoreStructure;
        Logger.Info("UseAdaptiveIgnoreStructure: {0}", (object) Global.Instance.UseAdaptiveIgnoreStructure);
        this.StartStopButtonTitle = Strings.Default_aspx.stopScan;
        this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonStop");
        this.ToolbarInfoSubLabel = this.CurrentStateLabel = Strings.Default_aspx.msg2862;
        this.BadBlocksCount = 0UL;
        // Without a device there is nothing to scan, so control returns to the home screen instead
        // of starting a scan.
        if (this.ScanItem == null || this.ScanItem.dInfo == (DeviceInfo) null)
        {
          if (Logger.IsVerbose)
            Logger.Info("StartScan ScanItem is null or dInfo is null, back to home screen");
          Global.Instance.MainCommand.Execute((object) MainCommands.cmdHome);
        }
        else
        {
          // The selected disk must be set before any Start* method, because each one reads
          // DisksEnumerator.shared.selected for telemetry.
          DisksEnumerator.shared.selected = this.ScanItem.dInfo;
          this.ReadOnlyMode = this.IsOffline;
          // An offline source is opened read-only and no scan is started.
          if (this.IsOffline)
          {
            if (Logger.IsVerbose)
              Logger.Info("StartScan IsOffline");
            return;
          }
          this.ToolbarInfoLabel = this.CaptionLabel = Localizer.LocalizeString("msg2942").sprintf((object) this.CurrentStorageLabel);
          Logger.Info("Bad blocks count before start scan: {0}", (object) DisksEnumerator.shared.selected.badBlocks.ToString());
          Telemetry.resetRecoveryChancesFiltersAndSortUsed();
          Telemetry.setStartNewScan();
          Logger.Info("Start scan {0}", (object) this.TypeOfScan.ToString());
          DetailedResultsView detailedResultsView = this.DetailedResultsView;
          // Mega scans use a different style for the first level of the results tree.
          if (detailedResultsView != null)
            detailedResultsView.SetChangeFirstLevelStyle(this.TypeOfScan == ScanType.stMegaScan);
          // A TypeOfScan outside these seven cases starts no scan, but the overheating check below
          // still runs.
          switch (this.TypeOfScan)
          {
            case ScanType.stDeepScan:
              this.StartDeepScan();
              break;
            case ScanType.stMegaScan:
              this.StartMegaScan();
              break;
            case ScanType.stVaultScan:
              this.StartVaultScan();
              break;
            case ScanType.stQuickScan:
              this.StartQuickScan();
              break;
            case ScanType.stLiveScan:
              this.StartLiveScan();
              break;
            case ScanType.stLostPartition:
              this.StartLostPartitionsScan();
              break;
            case ScanType.stGPRScan:
              this.StartGPRScan(properties);
              break;
          }
          this.CheckForOverHeating();
        }
      }
      catch (Exception ex)
      {
        if (this.IsOffline)
          Logger.Info("unable start scan: source was not selected");
        else
          Logger.Info("unable start scan: {0}", (object) ex.Message);
      }
    }

    /// <summary>
    /// Each Start* method reports a scan type tag to telemetry and then starts the scanner with the
    /// same progress and completion callbacks. They differ only in the tag and the ScanType.
    /// </summary>
    private void StartMegaScan()
    {
      Telemetry.ScanDisk("mega", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stMegaScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    private void StartQuickScan()
    {
      Telemetry.ScanDisk("quick", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stQuickScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    private void StartLiveScan()
    {
      Telemetry.ScanDisk("live-only", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stLiveScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    private void StartDeepScan()
    {
      Telemetry.ScanDisk("deep", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stDeepScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    private void StartLostPartitionsScan()
    {
      Telemetry.ScanDisk("partitions", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stLostPartition, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    private void StartVaultScan()
    {
      Telemetry.ScanDisk("vault", DisksEnumerator.shared.selected);
      Scanner.shared.beginScan(ScanType.stVaultScan, new ScanProgressCallback(this.ScannerProgress), new CompleteCallback(this.ScanComplete));
    }

    /// <summary>
    /// Telemetry is sent before the null check, so a GPR start with no properties is still counted
    /// but never calls beginScan.
    /// </summary>
    private void StartGPRScan(GPRScanProperties properties)
    {
      Telemetry.ScanDisk("gpr", DisksEnumerator.shared.selected);
      if (properties == null)
        return;
      try
      {
        // The three properties are given change notices by hand so that the bound labels refresh.
        this.CameraType = properties.CameraType.ToString();
        this.OnPropertyChanged(nameof (CameraType));
        this.ClusterSize = properties.ClusterSize.ToString();
        this.OnPropertyChanged(nameof (ClusterSize));
        this.ClusterStart = properties.ClusterStart.ToString();
        this.OnPropertyChanged(nameof (ClusterStart));
        // The user-selected parameter panel is shown when at least one of the three raw values is
        // non-negative. For example, CameraType -1, ClusterSize 64, ClusterStart -1 shows it.
        this.UserSelectedParamsVisible = this.ScanNotificationContainerVisible = (int) properties.CameraType.Value >= 0 || (int) properties.ClusterSize.Value >= 0 || (int) properties.ClusterStart.Value >= 0;
        // Values are passed to the scanner as long numbers in a property-list dictionary under the
        // keys CameraType, ClusterSize and ClusterStart. Each value is first cast to int.
        Scanner.shared.beginScan(ScanType.stGPRScan, new ScanProgressCallback(this.ScannerProgress), (NSDictionary) new NSDictionary()
        {
          {
            "CameraType",
            (long) (int) properties.CameraType.Value
          },
          {
            "ClusterSize",
            (long) (int) properties.ClusterSize.Value
          },
          {
            "ClusterStart",
            (long) (int) properties.ClusterStart.Value
          }
        }, new CompleteCallback(this.ScanComplete));
      }
      catch (Exception ex)
      {
        if (this.IsOffline)
          Logger.Info("unable start scan: source was not selected");
        else
          Logger.Info("unable start scan: " + ex.Message);
      }
    }

    /// <summary>
    /// Returns the session's current save file name, or the selected disk's autosave file name when
    /// there is none. It is null when neither exists.
    /// </summary>
    private string SaveSessionPath
    {
      get
      {
        string currentSaveFilename = SessionManager.shared.currentSaveFilename;
        if (currentSaveFilename == null && DisksEnumerator.shared.selected != null)
          currentSaveFilename = DisksEnumerator.shared.selected.autosavedScanFileName;
        return currentSaveFilename;
      }
    }

    /// <summary>
    /// Forwards with afterLoadSession false, as used by ScannerProgress during a running scan.
    /// </summary>
    private void ValidateScannerStage()
    {
      this.ValidateScannerStage(false);
    }

    /// <summary>
    /// Maps scanner and session flags to the start/stop button. A busy scanner gets pause or stop.
    /// A finished one gets restart when it was both completed and cancelled, resume when it was not
    /// completed and can resume, and otherwise stays on the disabled complete icon.
    /// </summary>
    private void ValidateScannerStage(bool afterLoadSession)
    {
      if (Scanner.shared.isBusy)
      {
        this.canPaused = Scanner.shared.canPaused;
        this.StartStopButtonImage = Scanner.shared.canPaused ? DD.classes.Utils.FindImageByName("GlobalNavButtonPause") : DD.classes.Utils.FindImageByName("GlobalNavButtonStop");
        this.StartStopButtonTitle = Scanner.shared.canPaused ? Strings.Default_aspx.msg2081 : Strings.Default_aspx.stopScan;
        this.CanRestartOrResume = true;
        this.ShowDuplicateEnabled = false;
      }
      else
      {
        this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonComplete");
        this.CanRestartOrResume = false;
        this.StartStopButtonEnable = false;
        this.ShowDuplicateEnabled = true;
        bool flag1 = SessionManager.shared.scanComplete;
        bool flag2 = Scanner.shared.userCancelled;
        // Because | binds tighter than &&, this reads as afterLoadSession and GPR and (not
        // complete or cancelled). So a loaded GPR session that is incomplete or cancelled keeps
        // the complete icon.
        if (afterLoadSession && SessionManager.shared.scanType == ScanType.stGPRScan && !flag1 | flag2)
          return;
        // Saved session statistics, when present, replace the live scanner flags. Both keys are
        // cast to NSNumber.
        if (SessionManager.shared.statistics != null)
        {
          NSDictionary statistics = SessionManager.shared.statistics;
          flag1 = ((NSNumber) statistics.Get((object) "completed")).ToBool();
          flag2 = ((NSNumber) statistics.Get((object) "isCancelled")).ToBool();
        }
        // Both completed and cancelled means restart. The button is disabled offline and
        // duplicates can be shown only when the scanner cannot resume.
        if (flag1 & flag2)
        {
          this.ShowDuplicateEnabled = !Scanner.shared.canResume;
          this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonRestart");
          this.StartStopButtonTitle = Strings.Default_aspx.msg3296;
          this.CanRestartOrResume = true;
          this.StartStopButtonEnable = !this.IsOffline;
          this.StartStopButtonArg = MainCommands.cmdRestart;
          this.isNeedContinueScan = false;
          this.mustRestart = true;
          this.canPaused = false;
          this.SetStoppedLabel();
        }
        else
        {
          // An incomplete scan that can resume gets the resume button. A completed, uncancelled
          // scan returns here with the complete icon.
          if (flag1 || !Scanner.shared.canResume)
            return;
          this.ShowDuplicateEnabled = false;
          this.StartStopButtonImage = DD.classes.Utils.FindImageByName("GlobalNavButtonStart");
          this.StartStopButtonTitle = Strings.Default_aspx.msg2752;
          this.CanRestartOrResume = true;
          this.StartStopButtonEnable = !this.IsOffline;
          this.StartStopButtonArg = MainCommands.cmdResume;
          this.mustRestart = false;
        }
      }
    }

    /// <summary>
    /// Scanner progress callback. It refreshes the buttons, taskbar progress, counters and the
    /// bottom status line. The result is false once the user has asked to stop and true otherwise,
    /// including after any exception and when range is null.
    /// </summary>
    private bool ScannerProgress(Range range)
    {
      try
      {
        this.ValidateScannerStage();
        if (range == null)
        {
          Logger.Info("ScannerProgress error, range is NULL");
          return true;
        }
        // A zero-length range means the total is not known, so the taskbar switches to
        // indeterminate; the state is set only if it is not already indeterminate.
        if (range.length > 0UL)
          Global.Instance.SetProgressValue(range);
        else if (Global.Instance.ProgressState != System.Windows.Shell.TaskbarItemProgressState.Indeterminate)
          Global.Instance.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Indeterminate;
        this.UpdateSummaryLabels();
        this.UpdateCounters();
        // Elapsed time is the current Unix time in seconds minus the scanner's start value,
        // formatted for display.
        double num1 = (double) new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds() - Scanner.shared.startScan;
        string str1 = num1.StringTimeFromTime();
        RangeWithStageDeep withStageDeep = range as RangeWithStageDeep;
        if (withStageDeep != null)
        {
          double elapsedTime = Scanner.shared.elapsedTime;
          double length1 = ((Range) withStageDeep).location;
          double num2 = 0.0;
          if (length1 > 0.0)
            num2 = elapsedTime / length1 * (((Range) withStageDeep).length - length1);
          string str3 = num2.StringTimeFromTime();
          string str4 = Localizer.LocalizeString("msg0132").sprintf((object) str1, (object) str3);
          this.BottomProgressLabel = string.Format("{0}{1}", (object) str4, (object) withStageDeep.stage);
        }
        else if (range is RangeWithGprScanStat)
        {
          RangeWithGprScanStat withGprScanStat = (RangeWithGprScanStat) range;
          string str5 = string.Empty;
          // Only GPR stage 1 shows an estimate of the time left. Later stages show elapsed time
          // only.
          if (withGprScanStat.gprScanner.CurrentStage == 1U)
          {
            double elapsedTime = Scanner.shared.elapsedTime;
            double length1 = ((Range) withGprScanStat).location;
            double num = 0.0;
            if (length1 > 0.0)
              num = elapsedTime / length1 * (((Range) withGprScanStat).length - length1);
            string str3 = num.StringTimeFromTime();
            str5 = Localizer.LocalizeString("msg0132").sprintf((object) str1, (object) str3);
          }
          else
            str5 = Localizer.LocalizeString("msg0324").sprintf((object) str1);
          string str6 = string.Empty;
          // From stage 2 on, the camera type name is prefixed. The detected cluster size and start
          // are added only when suggested cluster parameters exist. For example, Name, 64 and 128
          // give "Name (64x128) - ".
          if (withGprScanStat.gprScanner.CurrentStage > 1U)
          {
            List<string> stringList = new List<string>();
            stringList.Add(withGprScanStat.gprScanner.CameraTypeName);
            if (withGprScanStat.gprScanner.SuggestedClusterParameters.Count > 0)
              stringList.Add(string.Format("({0}x{1})", (object) withGprScanStat.gprScanner.clusterSizeSectorsDetected, (object) withGprScanStat.gprScanner.clusterStartSectorDetected));
            str6 = string.Join<string>(' ', (IEnumerable<string>) stringList);
            str6 += " - ";
          }
          // An explicit stage text wins. Otherwise stage 1 shows nothing and later stages describe
          // the current sub-stage. A sub-stage with no matching arm makes the switch throw, and
          // the catch below returns true.
          string str7 = withGprScanStat.stage != null ? withGprScanStat.stage : (withGprScanStat.gprScanner.CurrentStage == 1U ? string.Empty : withGprScanStat.gprScanner.CurrentSubStage switch
          {
            GprScanSubStage.SearchingFiles => Localizer.LocalizeString("msg3740").sprintf((object) withGprScanStat.gprScanner.CurrentProcessingFileStartBlock),
            GprScanSubStage.AnalyzingChangesInFiles => Localizer.LocalizeString("msg3794").sprintf((object) withGprScanStat.gprScanner.CurrentProcessingFileStartBlock),
            GprScanSubStage.ValidatingFiles => Localizer.LocalizeString("msg3741").sprintf((object) withGprScanStat.gprScanner.CurrentProcessingFileStartBlock),
            GprScanSubStage.ReconstructFile => Localizer.LocalizeString("msg3742").sprintf((object) withGprScanStat.gprScanner.CurrentFileNameForReconstructing, (object) withGprScanStat.gprScanner.CurrentFileFramesProcessed, (object) withGprScanStat.gprScanner.CurrentFileFramesTotal),
            GprScanSubStage.ReconstructFileFrameRGB => Localizer.LocalizeString("msg3743").sprintf((object) withGprScanStat.gprScanner.CurrentFileNameForReconstructing, (object) withGprScanStat.gprScanner.CurrentFileFramesProcessed, (object) withGprScanStat.gprScanner.CurrentFileFramesTotal),
            GprScanSubStage.ReconstructFilePPM => Localizer.LocalizeString("msg3744").sprintf((object) withGprScanStat.gprScanner.CurrentFileNameForReconstructing, (object) withGprScanStat.gprScanner.CurrentFileFramesProcessed, (object) withGprScanStat.gprScanner.CurrentFileFramesTotal)
          });
          // The two-argument format, with current and total stage, is used only when
          // TotalStageCount is above 1.
          string str8 = withGprScanStat.gprScanner.TotalStageCount > 1U ? Localizer.LocalizeString("msg3746").sprintf((object) withGprScanStat.gprScanner.CurrentStage, (object) withGprScanStat.gprScanner.TotalStageCount) : Localizer.LocalizeString("msg3745").sprintf((object) withGprScanStat.gprScanner.CurrentStage);
          string str9 = string.Format("{0}: {1}{2}", (object) str8, (object) str6, (object) str7);
          this.BottomProgressLabel = string.Format("{0}. {1}", (object) str5, (object) str9);
          // Found camera types are checked only during the first two stages. The low-memory and
          // skipped-file checks run on every GPR progress report.
          if (!withGprScanStat.gprScanner.IgnoreFoundCameraTypes && withGprScanStat.gprScanner.CurrentStage < 3U)
            this.CheckForGprCameraTypes();
          if (withGprScanStat.gprScanner.IsNeedToNotifyAboutLowVirtualMemory && !withGprScanStat.gprScanner.IgnoreLowVirtualMemory)
            this.CheckForGprLowVirtualMemory();
          this.CheckForGprSkippingWrongFiles();
        }
        else
        {
          // Any other range is treated as RangeWithStage. A null stage falls back to a default
          // localized label.
          RangeWithStage rangeWithStage = (RangeWithStage) range;
          string str5 = Localizer.LocalizeString("msg0324").sprintf((object) str1);
          this.BottomProgressLabel = string.Format("{0}. {1}", (object) str5, rangeWithStage.stage != null ? (object) rangeWithStage.stage : (object) Strings.Default_aspx.msg3048);
        }
        return !this.UserCancelProcess;
      }
      catch (Exception ex)
      {
        return true;
      }
    }

    /// <summary>
    /// Set true when a scan starts or resumes. It is cleared on a cancelled scan, an error stop or
    /// a switch to restart, so a later continue-scan offer sees only scans that may still continue.
    /// </summary>
    private bool isNeedContinueScan { get; set; }
  }
}
