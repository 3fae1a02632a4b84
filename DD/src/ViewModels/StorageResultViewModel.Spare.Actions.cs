/*
 * Handles the commands of the scan-results screen: saving the scan session to a file, quitting,
 * going home, starting, stopping, resuming and restarting scans, search and side-menu filtering,
 * preview and view-mode toggles, and starting recovery. Most handlers first call the base handler,
 * then act on shared singletons: the session manager (scan type, completion, save-required flag
 * and filter fields), the scanner's busy flag, and the global state (finalization command,
 * overlay, notifications). Quit and Home follow the same order: confirm and stop a running scan
 * while recording the finalization command, hand off to SaveSessionAndComplite when a save is
 * required, and otherwise reset the session and defer to the base handler. Handlers set
 * args.Handled when they take over the command themselves.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Windows.Interop;

using NortaRo;
using Range = NortaRo.Range;

using DD.classes;
using DD.ViewModels;
using DD.Views;
using DD.UserControls;
using DD.Commands;
using DD.Windows;
using System.Windows.Controls;
using DD.Resources.Strings;


namespace DD.ViewModels
{
    public partial class StorageResultViewModel : BaseViewModel
    {
        #region Commands Implementation

        /// <summary>
        /// Asks for a destination and writes the current session to a scan file. The session is
        /// looked up from SaveSessionPath, and nothing happens unless that session exists and its
        /// session file is on disk. Several outcomes restart the whole flow by calling SaveAction
        /// again: a rejected destination answered Yes, and a low-space warning answered Yes.
        /// </summary>
        public override void SaveAction(object sender, HandledEventArgs args)
        {
            // Set before any check so that every early return below still reports the command as
            // handled.
            args.Handled = true;
            SessionInfo session = SessionHelper.FindSession(SaveSessionPath);

            if (session != null && File.Exists(session.SessionFile))
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Filter = "DiskDrill Scan (*.ddscan)|*.ddscan";

                // DateTime.MinValue means the session holds no timestamp, so the default file name
                // then uses the current time.
                DateTime time = DateTime.Now;

                if (session.DateTime != DateTime.MinValue)
                {
                    time = session.DateTime;
                }

                // The time part follows the installed UI culture's short time pattern, while the
                // month name comes from the current culture when ToString formats the value.
                string shortTimePattern = System.Globalization.CultureInfo.InstalledUICulture.DateTimeFormat.ShortTimePattern;
                string pattern = "MMMM-dd " + shortTimePattern;
                string timestr = time.ToString(pattern);
                // Colons are not allowed in Windows file names. For example, a pattern of "HH:mm"
                // gives "March-05 14:30", which becomes "March-05 14_30", and the suggested name
                // becomes "<disk> March-05 14_30" after fixFileName, plus the extension.
                timestr = timestr.Replace(":", "_");
                dlg.FileName =   DiskInfo.fixFileName(session.DiskName + " " + timestr) + ".ddscan";

                // GetValueOrDefault turns a null dialog result into false, so only an explicit OK
                // continues.
                if (dlg.ShowDialog().GetValueOrDefault())
                {
                    // When the destination check fails, a three-way prompt decides the outcome.
                    // Yes reopens the save flow from the start, Cancel abandons the save, and No
                    // falls through and saves to the chosen path anyway.
                    if (!Utils.CheckSaveDestination(dlg.FileName))
                    {
                        MessageBoxResult mbResult = Utils.ShowMessage(DD.Resources.Strings.Default_aspx.msg0864, DD.Resources.Strings.Default_aspx.msg0863,
                            MessageBoxButton.YesNoCancel, DD.Resources.Strings.Default_aspx.msg0865, DD.Resources.Strings.Default_aspx.msgyes, DD.Resources.Strings.Default_aspx.msgno);
                        if (mbResult == MessageBoxResult.Yes)
                        {
                            SaveAction(sender, args);
                            return;
                        }
                        else
                        if (mbResult == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }

                    try
                    {
                        // The session file size is compared with the free bytes of the drive that
                        // holds the target folder. FileInfo.Length is never negative, so the ulong
                        // cast keeps its value.
                        long sessionSize = new FileInfo(session.SessionFile).Length;
                        ulong availableSpaceInBytes = 0;
                        FSObjectBase.DriveFreeBytes(Path.GetDirectoryName(dlg.FileName), out availableSpaceInBytes);
                        if ((ulong)sessionSize > availableSpaceInBytes)
                        {
                            {
                                // The warning offers Yes or No. Yes restarts the save flow so
                                // another destination can be picked. With either answer this call
                                // returns without saving.
                                CustomMessageBoxWindow cdlg = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg0369, DD.Resources.Strings.Default_aspx.msg0150
                                    ,MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
                                cdlg.YesButtonText = DD.Resources.Strings.Default_aspx.msgyes;
                                cdlg.NoButtonText = DD.Resources.Strings.Default_aspx.msgno;

                                // The global overlay is shown only for as long as the modal
                                // warning is open.
                                Global.Instance.OverlayVisible = true;
                                cdlg.ShowDialog();
                                Global.Instance.OverlayVisible = false;

                                if (cdlg.Result == MessageBoxResult.Yes)
                                {
                                    SaveAction(sender, args);
                                }
                            }
                            return;
                        }

                        string savePath = dlg.FileName;
                        // Forces the scan extension. For example, "scan.txt" becomes
                        // "scan.ddscan", and because the comparison is case-sensitive ".DDSCAN" is
                        // also rewritten to the lower-case form.
                        if(Path.GetExtension(savePath) != ".ddscan")
                        {
                            savePath = Path.ChangeExtension(savePath, ".ddscan");
                        }
                        // Stops without saving when the final path is the session's own file or
                        // any file that already exists.
                        if (savePath == session.SessionFile || File.Exists(savePath))
                            return;
                        
                        // The session record is persisted before the copy starts, and again in the
                        // completion callback once its fields point to the new file.
                        SessionHelper.SaveSession(session);

                        // Shows an indeterminate progress window. The completion callback closes
                        // it with Global.Instance.CloseProgressWindow, on success and on error
                        // alike.
                        ProgressCaption = DD.Resources.Strings.Default_aspx.msg0453;
                        OverlayVisible = true;
                        WindowProgressVisible = true;
                        WindowProgressIsIndeterminate = true;

                        // start save session analiticks
                        DateTime SaveSessionBegin = DateTime.Now;

                        Logger.Info("Save session begin: {0}", savePath);
                        // saveSession takes a per-range callback, which returns true for every
                        // range, and a completion callback. The completion callback's string is
                        // null on success and carries an error text otherwise.
                        NortaRo.SessionManager.shared.saveSession(savePath,
                            (Range range) => {
                                return true;
                            },
                            (string complete) => {
                                Global.Instance.CloseProgressWindow();
                                if(complete == null)
                                {
                                    classes.Utils.WriteToLogCompleteTime(SaveSessionBegin, "Save session complete", savePath);

                                    // On success the session record is repointed to the new file,
                                    // takes the selected disk's autosave file name when there is
                                    // one, and receives a fresh Guid as its uid before it is saved
                                    // again.
                                    session.SessionFile = savePath;
                                    if(DisksEnumerator.shared.selected != null)
                                    {
                                        if(DisksEnumerator.shared.selected.autosavedScanFileName != null)
                                        {
                                            session.AutoSaveFile = DisksEnumerator.shared.selected.autosavedScanFileName;
                                        }
                                    }
                                    session.uid = Guid.NewGuid().ToString();
                                    SessionHelper.SaveSession(session);
                                }
                                else
                                {
                                    NortaRo.Logger.Info("Save session error: {0}", complete);
                                }
                            });
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from the size check, the drive query or the start of the save
                        // are only logged. No message is shown.
                        Logger.Info("Save session error: {0}", ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Exits on the first matching case, in this order. A repeat quit while a quit is already
        /// pending and the scanner is busy is swallowed. During a load, the quit is only recorded
        /// as the finalization command. While the scanner is busy, the user is asked, and Yes stops
        /// the scan and records the quit. A paused-capable, incomplete online Smart or GPR scan
        /// needs confirmation. After that, the session is either saved first or reset before the
        /// base quit runs.
        /// </summary>
        public override void QuitAction(object sender, HandledEventArgs args)
        {
            if(Global.Instance.FinalizationCommand == MainCommands.cmdQuit && NortaRo.Scanner.shared.isBusy)
            {
                args.Handled = true;
                return;
            }
            if(Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load))
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                return;
            }

            if(NortaRo.Scanner.shared.isBusy)
            {
                args.Handled = true;
                // The command is marked handled whatever the answer. Only Yes disables the main
                // button, stops the scan and records the quit so it can finish later.
                if (Utils.ShowInterruptMessage(DD.Resources.Strings.Default_aspx.msg2781, DD.Resources.Strings.Default_aspx.msg0868)  == MessageBoxResult.Yes)
                {
                    this.MainButtonEnable = false;
                    StopScan();
                    Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                }
                return;
            }

            
            if (canPaused)
            {
                // The prompt is the last operand of &&, so it appears only when the earlier
                // conditions hold. Any answer other than Yes cancels the quit.
                if ((SessionManager.shared.scanType == NortaRo.ScanType.stSmartScan || SessionManager.shared.scanType == NortaRo.ScanType.stGPRScan)
                    && (SessionManager.shared.scanComplete == false && !IsOffline) && (Utils.ShowInterruptMessage(DD.Resources.Strings.Default_aspx.msg3274, DD.Resources.Strings.Default_aspx.msg3273) != MessageBoxResult.Yes))
                {
                    args.Handled = true;
                    return;
                }
            }
            

            // Buttons are disabled before branching so they stay off both while the session is
            // being saved and while the app shuts down.
            this.MainButtonEnable = this.StartStopButtonEnable = this.HomeButtonEnable = false;
            if (SessionManager.shared.saveRequired)
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdQuit;
                // The save path takes over the quit. The finalization command tells it what to do
                // once the save completes.
                SaveSessionAndComplite(Global.Instance.FinalizationCommand);
            }
            else
            {
                ResetSession();
                base.QuitAction(sender, args);
            }
        }

        /// <summary>
        /// Offline results never enable the main button. For example, setting true while IsOffline
        /// leaves base.MainButtonEnable false. The final value is mirrored into
        /// MountResultsButtonEnable, so mounting follows the same rule.
        /// </summary>
        public override bool MainButtonEnable
        {
            set
            {
                base.MainButtonEnable = value;
                if (IsOffline && base.MainButtonEnable)
                    base.MainButtonEnable = false;

                MountResultsButtonEnable = base.MainButtonEnable;
            }

            get
            {
                return base.MainButtonEnable;
            }
        }

        /// <summary>
        /// The base handler runs first. When ActivationHelper.IsActivated is false, the mounting
        /// source is recorded for telemetry and the limit alert is shown instead of mounting.
        /// </summary>
        public override void MountResultsAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.MountResultsAction(sender, args);
            if (!ActivationHelper.IsActivated)
            {
                DiskDrill.GA.Telemetry.setActivationSource(DiskDrill.GA.Telemetry.ActivationSource.MountingScanResults);
                (Application.Current as App).ShowLimitAlert(MainCommands.cmdMountResults);
                return;
            }
            MountResults();
        }

        /// <summary>
        /// Works out the disk and scan type from the sender. A ScanObject supplies the disk and the
        /// scan type, cast from its Args. Stored GPRProperties then replace the sender, so they
        /// take precedence over a ScanObject and force a GPR scan on their disk. Without a disk the
        /// call returns after an optional verbose log.
        /// </summary>
        public override void StartAction(object sender, HandledEventArgs args)
        {
            base.StartAction(sender, args);
            DiskInfoWrapper scanItem = null;
            ScanType scanType = ScanType.stSmartScan;

            //классический scan
            if (sender is ScanObject scanObj)
            {
                scanItem = scanObj.Item;
                // Args is cast directly to ScanType, so a ScanObject built for this handler must
                // carry a scan type there.
                scanType = (ScanType)scanObj.Args;
            }

            if (GPRProperties != null)
            {
                sender = GPRProperties;
            }

            if (sender is GPRScanProperties gprProperties)
            {
                GPRProperties = gprProperties;
                scanItem = gprProperties.Disk;
                scanType = ScanType.stGPRScan;
            }

            if (scanItem == null)
            {
                if (Logger.IsVerbose)
                {
                    Logger.Info("StartAction scan item is null");
                }
                return;
            }

            HomeButtonEnable = true;
            HomeButtonVisible = true;
            BackButtonEnable = false;

            // If assigning the scan item or building the side menu throws, the error is logged,
            // the screen goes home through HomeAction with the same sender and args, and no scan
            // is started.
            try
            {
                ScanItem = scanItem;
                TypeOfScan = scanType;
                CreateSideMenuCollection();
            }
            catch (Exception e)
            {
                Logger.Info("StartAction exception");
                Logger.Info(e.Message);
                HomeAction(sender, args);
                return;
            }
            // GPRProperties is null for a classic scan unless it was set earlier.
            StartScan(GPRProperties);
        }

        /// <summary>
        /// The warning text depends on whether recovery-chance calculation is both enabled and
        /// running at this moment.
        /// </summary>
        public override void StopAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            CustomMessageBoxWindow cdlg = null;
            if (SessionManager.shared.isCalculateRecoveryChances && SessionManager.shared.isCalculateRecoveryChancesNow)
            {
                cdlg = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg3478,
                    DD.Resources.Strings.Default_aspx.msg2080, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
            }
            else
            {
                cdlg = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg3395,
                    DD.Resources.Strings.Default_aspx.msg2080, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
            }
            cdlg.YesButtonText = DD.Resources.Strings.Default_aspx.msgyes;
            cdlg.NoButtonText = DD.Resources.Strings.Default_aspx.msgno;
            Global.Instance.OverlayVisible = true;
            cdlg.ShowDialog();
            Global.Instance.OverlayVisible = false;
            // The busy flag is checked again after the dialog closes, because the scan can finish
            // while the dialog is open. Only a busy scanner is stopped.
            if (cdlg.Result == MessageBoxResult.Yes && NortaRo.Scanner.shared.isBusy)
            {
                StopScan();
            }
        }

        public override void ResumeAction(object sender, HandledEventArgs args)
        {
            base.ResumeAction(sender, args);
            ResumeScan();
        }

        /// <summary>
        /// After a confirmation, restarts the scan on the currently selected disk. The ScanObject
        /// is built with the ntScanAbort action type and the session's current scan type. It
        /// returns early when the selected disk has no wrapper.
        /// </summary>
        public override void RestartAction(object sender, HandledEventArgs args)
        {
            CustomMessageBoxWindow cdlg = new CustomMessageBoxWindow(Resources.Strings.Default_aspx.msg3248,
                    DD.Resources.Strings.Default_aspx.msg3247, MessageBoxButton.YesNo, MessageBoxImage.Warning, true);
            cdlg.YesButtonText = DD.Resources.Strings.Default_aspx.msgyes;
            cdlg.NoButtonText = DD.Resources.Strings.Default_aspx.msgno;
            Global.Instance.OverlayVisible = true;
            cdlg.ShowDialog();
            Global.Instance.OverlayVisible = false;

            if (cdlg.Result != MessageBoxResult.Yes)
            {
                return;
            }

            ScanObject args1 = new ScanObject();
            args1.Item = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected, false);
            if (args1.Item == null) { return; }

            args1.ActionType = NotificationActionType.ntScanAbort;
            args1.Args = SessionManager.shared.scanType;

            // When no GPR properties are stored but the session has scan parameters, they are
            // rebuilt with GetGPRProprties so the restart reuses them. StartAction gives stored
            // properties precedence.
            if (GPRProperties == null && SessionManager.shared.scanParameters != null)
            {
                GPRProperties = GetGPRProprties();
                GPRProperties.Disk = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected, false);
                if (GPRProperties.Disk == null) { return; }
            }

            // The session and scan notifications are reset before ScanEntireDisk so the new scan
            // starts from empty results.
            ResetSession();
            ResetScanNotifications();
            ScanEntireDisk(args1);
        }

        /// <summary>
        /// The base handler always runs. If the detailed results are showing, Back only leaves that
        /// view and marks the command handled.
        /// </summary>
        public override void BackAction(object sender, HandledEventArgs args)
        {
            base.BackAction(sender, args);
            if (this.DetailedResultsVisible)
            {
                this.ShowDetailedView(false);
                args.Handled = true;
            }
        }

        public override void InterruptCurrentOperation(object sender, HandledEventArgs args)
        {
            StopScan();
        }

        /// <summary>
        /// homeActionAlertShowed suppresses both prompts once the user has confirmed and a stop has
        /// been issued, so a later call goes straight to teardown. The flag is cleared on a
        /// cancelled prompt and after a teardown without saving.
        /// </summary>
        public override void HomeAction(object sender, HandledEventArgs args)
        {
            if (!homeActionAlertShowed)
            {

                // not canceled
                if (canPaused)
                {
                    // An incomplete online Smart or GPR scan that can pause needs confirmation.
                    // Yes with a busy scanner records Home as the finalization command, disables
                    // the buttons, stops the scan and returns. Yes with an idle scanner falls
                    // through to teardown, and any other answer cancels.
                    if ((SessionManager.shared.scanType == NortaRo.ScanType.stSmartScan || SessionManager.shared.scanType == NortaRo.ScanType.stGPRScan)
                        && (SessionManager.shared.scanComplete == false && !IsOffline))
                    {
                        if(Utils.ShowInterruptMessage(DD.Resources.Strings.Default_aspx.msg3274, DD.Resources.Strings.Default_aspx.msg3273) == MessageBoxResult.Yes)
                        {
                            if (NortaRo.Scanner.shared.isBusy)
                            {
                                args.Handled = true;
                                Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                                this.MainButtonEnable = this.SecondaryButtonEnable = this.StartStopButtonEnable = this.HomeButtonEnable = false;
                                homeActionAlertShowed = true;
                                StopScan();
                                return;
                            }
                        }
                        else
                        {
                            homeActionAlertShowed = false;
                            args.Handled = true;
                            return;
                        }
                    }
                }


                // Every other busy scan gets the generic interrupt prompt. Yes while still busy
                // stops the scan and returns. Yes after the scan already ended clears Handled and
                // continues to teardown. Any other answer returns with the command handled.
                if (NortaRo.Scanner.shared.isBusy)
                {
                    args.Handled = true;
                    String msgInerupt = DD.Resources.Strings.Default_aspx.msg3395;
                    bool doStop = true;
                    if(Utils.ShowInterruptMessage(msgInerupt) == MessageBoxResult.Yes)
                    {
                        if (NortaRo.Scanner.shared.isBusy)
                        {
                            Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                            this.MainButtonEnable = this.SecondaryButtonEnable = this.StartStopButtonEnable = this.HomeButtonEnable = false;
                            homeActionAlertShowed = true;
                            StopScan();
                        }
                        else
                        {
                            args.Handled = false;
                            doStop = false;
                        }
                    }
                    if (doStop)
                    {
                        return;
                    }
                }
            }
            // Teardown starts by disabling the buttons and clearing the complete and offline
            // notifications, whichever branch follows.
            this.MainButtonEnable = this.SecondaryButtonEnable = this.StartStopButtonEnable = this.HomeButtonEnable = false;
            Global.Instance.CloseNotification();
            this.CompleteNotification = null;
            this.OfflineNotification = null;
            // A pending save takes over Home, and the finalization command tells it where to go
            // afterwards. Otherwise the session is reset, the alert flag is cleared, the save
            // button is hidden and the base handler navigates home.
            if (SessionManager.shared.saveRequired)
            {
                args.Handled = true;
                Global.Instance.FinalizationCommand = MainCommands.cmdHome;
                SaveSessionAndComplite(Global.Instance.FinalizationCommand);
            }
            else
            {
                ResetSession();
                homeActionAlertShowed = false;
                this.SaveButtonVisible = this.SaveButtonEnable = false;
                Global.Instance.CompleteNotification = null;
                base.HomeAction(sender, args);
            }
        }

        /// <summary>
        /// Selects the main folder group. Back is enabled only while the scan is still incomplete.
        /// </summary>
        public override void SecondaryAction(object sender, HandledEventArgs args)
        {
            base.SecondaryAction(sender, args);

            this.MainFolderGroup.IsSelected = true;
            if (!SessionManager.shared.scanComplete)
            {
                BackButtonEnable = true;
            }
            else
            {
                BackButtonEnable = false;
            }

            //Вспомогательные действия, применяемые при нажатии на Secondary кнопку.
            UpdateMainActionButton();
            args.Handled = true;
        }

        /// <summary>
        /// Acts only when the detailed results are visible, and keeps filterSearch in step with the
        /// search box. Empty text clears an existing filter, and non-empty text replaces a
        /// different one. The list reloads only when the filter changed. For example, filter "doc"
        /// with an empty box becomes null and reloads, while "doc" typed again does nothing.
        /// </summary>
        public override void SearchAction(object sender, HandledEventArgs args)
        {
            base.SearchAction(sender, args);
            if (DetailedResultsVisible)
            {
                bool changedFilter = false;
                if (SearchBoxText.Length == 0 && SessionManager.shared.filterSearch != null)
                {
                    SessionManager.shared.filterSearch = null;
                    changedFilter = true;
                }

                if (SearchBoxText.Length > 0 && SessionManager.shared.filterSearch != SearchBoxText)
                {
                    SessionManager.shared.filterSearch = SearchBoxText;
                    changedFilter = true;
                }

                if (changedFilter)
                {
                    UpdateFileListWithProgress(true);
                }
            }
        }

        public override void ResetAction(object sender, HandledEventArgs args)
        {
            base.ResetAction(sender, args);
            ClearFilters();
        }

        //переключение разделов таблицы данных с причинами
        public override void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selection events are ignored unless this view model is the one currently shown and
            // side-menu selection is not being suppressed.
            if (Object.ReferenceEquals(ParentModel.CurrentViewModel, this) == false)
            {
                return;
            }
            if (sender == null || IgnoreSideMenuSelection == true)
            {
                return;
            }

            if (sender is SideMenuItem)
            {
                SelectedSideMenuItem = (sender as SideMenuItem);
                switch (SelectedSideMenuItem.ActionType)
                {
                    case SideMenuActionType.smDefault:
                        // The default item clears every filter.
                        ClearFilters(true);
                        break;
                    case SideMenuActionType.smFileGroupType:
                    case SideMenuActionType.smExtension:
                        // File-group and extension items share this setup. The group type also
                        // picks the active filter icon.
                        FilterTypeProperties.IsExtension = SelectedSideMenuItem.IsExtension;
                        FilterTypeProperties.FileType = (FileGroupType)SelectedSideMenuItem.Type;
                        FilterTypeProperties.ActiveIcon = Utils.GetFilterActiveIcon(FilterTypeProperties.FileType);

                        if (SelectedSideMenuItem.ActionType == SideMenuActionType.smExtension)
                        {
                            // An extension item uses its own title as the label, and the filter
                            // title is that label in upper case.
                            FilterTypeProperties.Extension = SelectedSideMenuItem.Title;
                            FilterTypeLabel = FilterTypeProperties.Extension;
                            FilterTypeProperties.FilterTitle = FilterTypeLabel.ToUpper();
                        }
                        else
                        {
                            if (SelectedSideMenuItem.IsOther)
                            {
                                // An "other" item excludes the extensions listed in exts, while
                                // every other group clears the exclusion.
                                FilterTypeProperties.ExcludeExt = SelectedSideMenuItem.exts;
                            }
                            else
                            {
                                FilterTypeProperties.ExcludeExt = null;
                            }

                            FilterTypeProperties.Extension = null;
                            // With ftUnknown the previous FilterTypeLabel is kept as it was. The
                            // type filter counts as active only for a known group.
                            if (FilterTypeProperties.FileType != FileGroupType.ftUnknown)
                            {
                                FilterTypeLabel = Utils.FileGroupTypeToString(FilterTypeProperties.FileType);
                            }
                            FilterTypeProperties.FilterTitle = FilterTypeLabel;
                        }

                        if (FilterTypeProperties.FileType != FileGroupType.ftUnknown)
                        {
                            FilterTypeProperties.isActive = true;
                        }
                        else
                        {
                            FilterTypeProperties.isActive = false;
                        }

                        // Choosing a type filter drops any lost-partition filter before the type
                        // filter is applied.
                        SessionManager.shared.filterLostPartition = null;

                        ApplyFilter(FilterTypeProperties, true);
                        break;
                    case SideMenuActionType.smLostPart:
                        // Choosing a lost partition first clears an active type filter in the
                        // session and in the filter control, so the list is then filtered by
                        // partition alone.
                        if (FilterTypeProperties.isActive)
                        {
                            SessionManager.shared.filterGroup = FileGroupType.ftUnknown;
                            SessionManager.shared.filterExts = null;
                            SessionManager.shared.filterExtsExclude = false;
                            this.DetailedResultsView.TypeFilter.ResetFilter();
                        }
                        SessionManager.shared.filterLostPartition = SelectedSideMenuItem.Title;
                        ProgressBarVisible = true;
                        // реализация фильтра по разделам
                        UpdateFileListWithProgress(true);
                        break;
                }
            }
        }
        #endregion

        #region Utility Methods

        public void CloseAllWindowsIfNeed()
        {
            // Iterates from the end because Close removes the window from Application.Windows.
            // Walking backwards keeps the remaining indices valid. Only hex viewer and preview
            // windows are closed.
            for(int ind = App.Current.Windows.Count - 1; ind >= 0; ind--)
            {
                Window window = App.Current.Windows[ind];
                if(window == null)
                {
                    continue;
                }
                if(window is HexViewerWindow || window is PreviewWindow)
                {
                    window.Close();
                }
            }
        }

        /// <summary>
        /// Does nothing unless the sender is an AbstractFile, and args is left unhandled.
        /// </summary>
        public override void ShowHexAction(object sender, HandledEventArgs args)
        {
            AbstractFile item = sender as AbstractFile;
            if(item != null)
            {
                Utils.ShowHexView(item);
            }
        }

        /// <summary>
        /// Raises ClosePreview when it has subscribers, unchecks the preview button and moves the
        /// main notification to suit the new layout.
        /// </summary>
        public override void ClosePreviewAction(object sender, HandledEventArgs args)
        {   
            args.Handled = true;
            base.ClosePreviewAction(sender, args);
            ClosePreview?.Invoke();
            PreviewButtonChecked = false;
            ChangeMainNotificationPosition();
        }

        /// <summary>
        /// Mirror of ClosePreviewAction: raises ShowPreview, checks the button and repositions the
        /// notification.
        /// </summary>
        public override void ShowPreviewAction(object sender, HandledEventArgs args)
        {
            base.ShowPreviewAction(sender, args);
            args.Handled = true;
            ShowPreview?.Invoke();
            PreviewButtonChecked = true;
            ChangeMainNotificationPosition();
        }

        /// <summary>
        /// Hides all toolbar controls as the view closes. MainButtonEnable is set to false first,
        /// and the later flags copy that value, so they end up false as well. The preview tip is
        /// hidden when a preview notification exists.
        /// </summary>
        public override void WillClosingView()
        {
            base.WillClosingView();
            MainButtonEnable = MainButtonVisible = false;
            SecondaryButtonEnable = SecondaryButtonVisible = false;
            StartStopButtonVisible = StartStopButtonEnable = false;
            PreviewButtonVisible = PreviewButtonEnable = this.MainButtonEnable;
            TableViewButtonEnable = TableViewButtonVisible = this.MainButtonEnable;
            IconsViewButtonEnable = IconsViewButtonVisible = this.MainButtonEnable;
            PlainViewButtonEnable = PlainViewButtonVisible = this.MainButtonEnable;
            StructViewButtonEnable = StructViewButtonVisible = this.MainButtonEnable;
            SortButtonEnable = SortButtonVisible = this.MainButtonEnable;
            DetailedResultsVisible = this.MainButtonEnable;
            SimpleResultsVisible = this.MainButtonEnable;
            SearchBoxVisible = this.MainButtonEnable;
            InfoBoxVisible = this.MainButtonEnable;

            if (PreviewNotification != null)
            {    
                ShowPreviewTip(false);
            }
        }

        /// <summary>
        /// Rebuilds the toolbar in order: main action button, then saved button states, then
        /// scanner stage. The progress bar is then forced on while the scanner is busy. Read-only
        /// mode mirrors offline state and also disables start and stop. Pending complete and
        /// preview notifications are shown again, and the notification area is made visible when
        /// any notifications are queued.
        /// </summary>
        public override void UpdateControls()
        {
            base.UpdateControls();
            UpdateMainActionButton();
            RestoreButtonStates();
            ValidateScannerStage();
            SecondaryButtonTitle = DD.Resources.Strings.Default_aspx.msg2625;

            if (NortaRo.Scanner.shared.isBusy && !Global.Instance.ProgressBarVisible)
            {
                Global.Instance.ProgressBarVisible = true;
            }

            ReadOnlyMode = this.IsOffline;
            if (StartStopButtonEnable && ReadOnlyMode)
            {
                StartStopButtonEnable = false;
            }

            if (CompleteNotification != null)
                Global.Instance.ShowNotification(CompleteNotification);

            if (PreviewNotification != null)
            {   
                ShowPreviewTip(true);
            }

            if(Global.Instance.NotificationsSource.Count > 0)
            {
                Global.Instance.NotificationVisible = true;
            }
        }

        public override void ReloadAction(object sender, HandledEventArgs args)
        {
            args.Handled = true;
            base.ReloadAction(sender, args);
            ReloadData();
        }

        /// <summary>
        /// Table and icons form one exclusive pair, and plain and struct form another. Each toggle
        /// checks its own button, unchecks its partner and recomputes the view mode.
        /// </summary>
        public override void TableViewAction(object sender, HandledEventArgs args)
        {
            base.TableViewAction(sender, args);
            TableViewButtonChecked = true;
            IconsViewButtonChecked = !TableViewButtonChecked;
            ResultsViewModeChange();
        }

        public override void IconViewAction(object sender, HandledEventArgs args)
        {
            base.IconViewAction(sender, args);
            IconsViewButtonChecked = true;
            TableViewButtonChecked = !IconsViewButtonChecked;
            ResultsViewModeChange();
        }

        public override void PlainViewAction(object sender, HandledEventArgs args)
        {
            base.PlainViewAction(sender, args);
            PlainViewButtonChecked = true;
            // Breadcrumbs appear only in structure view.
            BreadCrumbsVisible = !PlainViewButtonChecked;
            StructViewButtonChecked = !PlainViewButtonChecked;
            ResultsViewModeChange();
        }

        public override void StructViewAction(object sender, HandledEventArgs args)
        {
            base.StructViewAction(sender, args);
            StructViewButtonChecked = true;
            PlainViewButtonChecked = !StructViewButtonChecked;
            BreadCrumbsVisible = !PlainViewButtonChecked;
            ResultsViewModeChange();
        }

        public void ResultsViewModeChange()
        {
            ResultsViewModeChange(true);
        }

        /// <summary>
        /// Maps the two button pairs to a mode, falling back to rmStructTableView. doRefresh makes
        /// sure that exactly one reload happens: either UpdateFileListWithProgress when a folder
        /// filter changes, or ReloadData otherwise. Telemetry is sent only when sendstat is true.
        /// </summary>
        public void ResultsViewModeChange(bool sendstat)
        {
            bool doRefresh = true;
            ResultsViewMode mode = ResultsViewMode.rmStructTableView;

            if (StructViewButtonChecked && TableViewButtonChecked)
            {
                mode = ResultsViewMode.rmStructTableView;
                IconViewVisible = false;
                TableViewVisible = true;
                // Structure table view cannot keep a folder filter, so an existing one and the
                // filter's root folders are cleared, and the list reloads through the progress
                // path.
                if (SessionManager.shared.filterFolder != null)
                {
                    SessionManager.shared.filterFolder = null;
                    DetailedResultsView.ViewFilter.FilterProperties.RootFolders = null;
                    doRefresh = false;

                    UpdateFileListWithProgress(true);
                }
            }
            else
            {
                if (StructViewButtonChecked && IconsViewButtonChecked)
                    mode = ResultsViewMode.rmStructIconView;

                if (PlainViewButtonChecked)
                {
                    if (IconsViewButtonChecked)
                        mode = ResultsViewMode.rmPlainIconView;
                    if (TableViewButtonChecked)
                        mode = ResultsViewMode.rmPlainTableView;

                    FilterShow filterShow = DetailedResultsView.ViewFilter.Filter;
                    // In plain view, a folder chosen in the view filter becomes the root and
                    // current path. The filter's root folders are saved only once, while
                    // RootFolders is still null. The list reloads only when the session's folder
                    // filter actually changes.
                    if (filterShow.FilterProperties.ObjectValue != null)
                    {
                        AbstractFolder filterFolder = filterShow.FilterShowItem.ObjectValue as AbstractFolder;
                        if (filterFolder != null)
                        {
                            if (filterShow.FilterProperties.RootFolders == null)
                            {
                                filterShow.SaveRootFolders();
                            }
                            CurrentPath = filterFolder.fileName;
                            RootFolder = filterFolder;
                            if (SessionManager.shared.filterFolder != filterFolder)
                            {
                                SessionManager.shared.filterFolder = filterFolder;
                                doRefresh = false;
                                UpdateFileListWithProgress(true);
                            }
                        }
                    }
                }

                TableViewVisible = false;
                IconViewVisible = true;

            }
            // The reset-filters control follows filterChanged.
            ResetFiltersVisible = filterChanged;

            DetailedResultsView.ChangeViewMode(mode);

            if (doRefresh)
            {
                ReloadData();
            }

            ChangeMainNotificationPosition();

            if(sendstat)
            {
                SendViewModeTelemetry();
            }
        }

        private void SendViewModeTelemetry()
        {
            // Plain plus icons reports FilesIcons and plain plus table reports Files. Structure
            // plus table reports Folders, and structure plus icons reports FoldersIcons.
            var viewMode = DiskDrill.GA.Telemetry.FileViewMode.Default;

            if (PlainViewButtonChecked)
            {
                viewMode = IconsViewButtonChecked
                    ? DiskDrill.GA.Telemetry.FileViewMode.FilesIcons
                    : DiskDrill.GA.Telemetry.FileViewMode.Files;
            }
            else
            {
                viewMode = TableViewButtonChecked
                    ? DiskDrill.GA.Telemetry.FileViewMode.Folders
                    : DiskDrill.GA.Telemetry.FileViewMode.FoldersIcons;
            }

            DiskDrill.GA.Telemetry.setVisitedFileViewMode(viewMode);

        }

        public override void MainAction(object sender, HandledEventArgs args)
        {
            // Button states are saved before anything else, and UpdateControls restores them
            // later. Recovery is skipped for offline results, sessions with zero files, or when
            // there is no root folder.
            SaveButtonStates();
            base.MainAction(sender, args);
            if (IsOffline
                || NortaRo.SessionManager.shared.totalFiles == 0ul
                || RootFolder == null)
            {
                return;
            }

            // Marks every selected item. If the session still counts zero selected files
            // afterwards, the root folder is marked instead.
            foreach(AbstractFSObject item in DetailedResultsView.SelectedItems)
            {
                item.Mark = true;
            }
            if(NortaRo.SessionManager.shared.selectedFiles == 0ul)
            {
                RootFolder.Mark = true;
            }

            NortaRo.Logger.Info("files for recovering: {0}", NortaRo.SessionManager.shared.selectedFiles.ToString());
            // Hex and preview windows, message boxes and popups are closed before the modal path
            // selector opens over the overlay.
            CloseAllWindowsIfNeed();
            Utils.CloseAllMessageBoxes();
            Utils.CloseAllPopups();

            OverlayVisible = true;

            RecoveryPathSelector = new RecoveryPathSelectorWindow();
            RecoveryPathSelector.Owner = Global.Instance.MainWindow;

            bool? result = false;
            try
            {
                // An exception from the dialog counts as a cancel, the same as any result that is
                // not true.
                result = RecoveryPathSelector.ShowDialog();
            }
            catch (Exception ex)
            {
                result = false;
                if (Logger.IsVerbose)
                {
                    Logger.Info("RecoveryPathSelector.ShowDialog exception: {0}", ex.Message);
                }
            }

            OverlayVisible = false;

            if (result != true)
            {
                return;
            }

            if(!(Application.Current as App).CheckAvailableRestoreLimt())
            {
                return;
            }

            // The registry value "IgnoreStructure" defaults to 0. Any non-zero value turns on
            // ignoreDirStructure for the recovery.
            NortaRo.SessionManager.ignoreDirStructure = Convert.ToBoolean(RegistryHelper.GetIntValue("IgnoreStructure", 0));
            Global.Instance.CloseNotification();

            Logger.Info("ignoreDirStructure state: {0}", NortaRo.SessionManager.ignoreDirStructure.ToString());

            RecoverParameters settings = new RecoverParameters();
            // The chosen path is read before RecoveryPathSelector is cleared. The selected disk
            // must resolve to a wrapper, or recovery does not start.
            settings.RecoverPath = RecoveryPathSelector.SelectedPathForRestore;
            settings.DiskItem = DiskInfoWrapper.Get(NortaRo.DisksEnumerator.shared.selected, false);
            if (settings.DiskItem == null) { return; }

            NortaRo.Logger.Info("start recovering to: {0}", RecoveryPathSelector.SelectedPathForRestore);
            RecoverProcessViewModel RVM = new RecoverProcessViewModel(settings);
            RecoveryPathSelector = null;
            // Recovery runs as a new process view driven by RecoverProcessViewModel.
            Global.Instance.MainCommand.StartProcessWithView(RVM);
        }

        public override void SortAction(object sender, HandledEventArgs args)
        {
            base.SortAction(sender, args);
            ApplySort?.Invoke();
        }

        /// <summary>
        /// Stores the sort order and sets SortName to one label per sort key, so the ascending and
        /// descending orders share a label. Values not listed leave SortName unchanged.
        /// </summary>
        public FolderObjectSort Sort
        {
            set
            {
                _sort = value;
                switch (_sort)
                {
                    case FolderObjectSort.foSortNameAsc:
                    case FolderObjectSort.foSortNameDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg0079;
                        break;
                    case FolderObjectSort.foSortSizeAsc:
                    case FolderObjectSort.foSortSizeDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg2753;
                        break;
                    case FolderObjectSort.foSortCreatedAsc:
                    case FolderObjectSort.foSortCreatedDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg0089;
                        break;
                    case FolderObjectSort.foSortModifiedAsc:
                    case FolderObjectSort.foSortModifiedDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg0081;
                        break;
                    case FolderObjectSort.foSortChanceAsc:
                    case FolderObjectSort.foSortChanceDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg3364;
                        break;
                    case FolderObjectSort.foSortTypeAsc:
                    case FolderObjectSort.foSortTypeDesc:
                        SortName = DD.Resources.Strings.Default_aspx.msg2779;
                        break;
                    default:
                        break;
                }
            }

            get
            {
                return _sort;
            }
        }

        #endregion
    }
}
