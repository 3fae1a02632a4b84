/*
 * View model for the storage start screen, which lists disks and launches scans on the selected
 * one. SelectionChanged sets the scan button's label and visibility, giving locked BitLocker
 * volumes priority over SSH entries and those over other disks. MainAction routes the main button
 * through a driver check, then SSH connect or refresh, then GPR and RAID prompts, and finally
 * either the lost-partition dialog or a results view that starts the scan. The side menu switches
 * between local storage modes and an SSH mode with its own empty placeholder. The sort direction
 * and the hidden-device flag come from registry values.
 */
using DD.classes;
using DD.Commands;
using DD.Windows;
using NortaRo;

namespace DD.ViewModels
{
    public partial class StorageStartViewModel : StorageStartBaseViewModel
    {
        /// <summary>
        /// Backs SSHEmptyPlaceholderVisible and defaults to false, so the SSH placeholder stays
        /// hidden until ShowNASviaSSH finds no SSH entries.
        /// </summary>
        public static System.Windows.DependencyProperty SSHEmptyPlaceholderVisibleProperty = System.Windows.DependencyProperty.Register( "SHEmptyPlaceholderVisible", typeof (bool), typeof (StorageStartViewModel), new System.Windows.PropertyMetadata(false));

        public StorageStartViewModel(HomeViewModel home)
        {
            this.homeViewModel = home;
            this.DiskListCmd = new DD.Commands.StorageCommand(this);
            this.ScanMethods = new System.Collections.Generic.List<DD.classes.StorageScanMethod>();
            this.AttachButtonLabel = DD.Resources.Strings.Default_aspx.msg2775;
            int lastDiskSort = DD.classes.RegistryHelper.GetIntValue("LastDiskSort", 0);
            // Stored sort codes below 4 give true and codes of 4 or more give false: 2 gives true,
            // 5 gives false.
            this.SortDirection = lastDiskSort < 4;
            this.ShowHiddenStoragesVisible = true;
            // Only the stored value 1 shows hidden devices; a missing value reads as 0.
            this.ShowHiddenStorages = DD.classes.RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
        }

        public override void WillClosingView()
        {
            base.WillClosingView();
            // Copies the selection into CurrentItem while the view closes.
            this.CurrentItem = this.SelectedItem;
        }

        public bool SSHEmptyPlaceholderVisible { get {
// The setter writes the dependency property and also raises the view model's own PropertyChanged.
return (bool) this.GetValue(DD.ViewModels.StorageStartViewModel.SSHEmptyPlaceholderVisibleProperty); } set { this.SetValue(DD.ViewModels.StorageStartViewModel.SSHEmptyPlaceholderVisibleProperty, value); this.OnPropertyChanged("SSHEmptyPlaceholderVisible"); } }

        /// <summary>
        /// Returns true only when the selected disk matches the NAS mask and is one of the three
        /// SSH disk types. An already listed SSH disk (DTSSH) gets msg3699 as the label, and known
        /// or new hosts get msg3682. Any other selected disk resets the label to msg2706. With no
        /// selection the label is left unchanged.
        /// </summary>
        private bool CheckSSH()
        {
            if (this.SelectedItem != null)
            {
                if (DD.Views.BaseDiskListView.NAS_MASK.HasFlag(DD.Views.BaseDiskListView.diskMask(this.SelectedItem.dInfo)) && ((this.SelectedItem.DiskType == NortaRo.DiskType.dtSSHKnown) || (this.SelectedItem.DiskType == NortaRo.DiskType.dtSSHNew) || (this.SelectedItem.DiskType == NortaRo.DiskType.DTSSH)))
                {
                    this.ScanButtonLabel = (this.SelectedItem.DiskType == NortaRo.DiskType.DTSSH) ? DD.Resources.Strings.Default_aspx.msg3699 : DD.Resources.Strings.Default_aspx.msg3682;
                    return true;
                }
                this.ScanButtonLabel = DD.Resources.Strings.Default_aspx.msg2706;
            }
            return false;
        }

        /// <summary>
        /// Callback for connectSSH; the work is sent to the UI thread before any dialog is shown.
        /// Only a non-empty error produces a message box, and success shows nothing here.
        /// </summary>
        private void OnSSHConnectComplete(string error)
        {
            DD.classes.Utils.ExecuteActionInMainThread(() =>
            {
                if (!string.IsNullOrEmpty(error))
                {
                    string caption = "Connect failed.";
                    DD.classes.CustomMessageBox.Show(string.Format("Error: {0}", error), caption, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            });
        }

        /// <summary>
        /// Re-reads the hidden-device setting on every refresh, and shows the stored notification
        /// again if one exists.
        /// </summary>
        public override void UpdateNaviControls() { base.UpdateNaviControls();
this.ShowHiddenStorages = DD.classes.RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
if (this.AppstatNotification != null) { Global.Instance.ShowNotification(this.AppstatNotification); } }

        /// <summary>
        /// Order matters: a locked BitLocker volume hides the scan button even when it is an SSH
        /// entry, SSH entries always show it, and other disks show it only when they report scan
        /// methods. With nothing selected the button's visibility is not changed.
        /// </summary>
        public override void SelectionChanged() { base.SelectionChanged();
this.UpdateControls();
this.CheckShowedInSeparateWindow();
if (this.CheckBitLocker()) { this.ScanButtonVisible = false; return; }
if (this.CheckSSH()) { this.ScanButtonVisible = true; return; }
if (this.SelectedItem != null) { this.ScanButtonVisible = this.SelectedItem.dInfo.availableScanMethods() != null; }  }

        public override void UpdateControls()
        {
            base.UpdateControls();
            if (this.SelectedItem == null)
            {
                return;
            }
            // Runs only when something is selected.
            this.UpdateLastSessionLabel();
        }

        /// <summary>
        /// Hides the inline disk info when a window owned by the main window already shows the same
        /// DiskInfo. The check runs only while the inline info is visible.
        /// </summary>
        private void CheckShowedInSeparateWindow() { if ((this.SelectedItem != null) && this.DiskInfoVisibility) { foreach (object item_0 in Global.Instance.MainWindow.OwnedWindows) { var detailInfoWindow = item_0 as DetailInfoWindow; if ((detailInfoWindow != null) && (detailInfoWindow.CurrentItem.dInfo == this.SelectedItem.dInfo)) { this.DiskInfoVisibility = false; } } } }

        public override void MainAction(object sender, System.ComponentModel.HandledEventArgs args)
        {
            // Portable mode skips the driver check. A dismissed prompt (None) stops the action, No
            // opens a mail link and stops, and Yes continues to the scan.
            if (!NortaRo.Mounter.isDokanInstalled && !Global.Instance.IsPortable)
            {
                System.Windows.MessageBoxResult dokanAnswer = DD.classes.CustomMessageBox.ShowHtmlYesNo(DD.Resources.Strings.Default_aspx.msg3325, DD.Resources.Strings.Default_aspx.msg3327, DD.Resources.Strings.Default_aspx.msgok, DD.Resources.Strings.Default_aspx.msg0258, System.Windows.MessageBoxImage.Warning);
                if (dokanAnswer == System.Windows.MessageBoxResult.None)
                {
                    args.Handled = true;
                    return;
                }
                if (dokanAnswer == System.Windows.MessageBoxResult.No)
                {
                    args.Handled = true;
                    DD.classes.Utils.OpenUrl("mailto:help@ralleren.com");
                    return;
                }
            }

            // A new SSH host opens the connection dialog with IP and port taken from the disk's
            // extra info and locked, so only credentials are entered. The overlay stays up while
            // the modal dialog is open.
            if ((this.SelectedItem != null) && (this.SelectedItem.DiskType == NortaRo.DiskType.dtSSHNew))
            {
                this.OverlayVisible = true;
                var extraInfo = this.SelectedItem.dInfo.extraInfo;
                string sshAddress = (string)extraInfo["ExtraSSHIP"];
                // The unboxing cast needs the stored port to be a ushort.
                ushort sshPort = (ushort)extraInfo["ExtraSSHPort"];
                DD.Windows.NewConnectionWindow connectionWindow = new DD.Windows.NewConnectionWindow() { Owner = Global.Instance.MainWindow, txtIP = { Text = sshAddress }, txtPort = { Text = sshPort.ToString() } };
                connectionWindow.txtIP.IsEnabled = false;
                connectionWindow.txtPort.IsEnabled = false;
                connectionWindow.txtUserName.Focus();
                connectionWindow.ShowDialog();
                this.OverlayVisible = false;
                return;
            }

            if ((this.SelectedItem != null) && (this.SelectedItem.DiskType == NortaRo.DiskType.dtSSHKnown))
            {
                // A known host connects asynchronously, and any error is reported through
                // OnSSHConnectComplete.
                this.SelectedItem.dInfo.connectSSH(this.OnSSHConnectComplete);
                return;
            }

            if ((this.SelectedItem != null) && (this.SelectedItem.DiskType == NortaRo.DiskType.DTSSH))
            {
                // An SSH entry that is already listed is only refreshed; no scan starts.
                NortaRo.DisksEnumerator.shared.refreshDisks(this.SelectedItem.dInfo, (string error, NortaRo.DiskInfo disk) =>
                {
                    DD.classes.Utils.ExecuteActionInMainThread(() => { });
                });
                return;
            }

            // The base action runs before the scan object is resolved. A sender that is not a
            // ScanObject gets a default full scan (stAll) of the current selection.
            base.MainAction(sender, args);

            DD.classes.ScanObject scanObject = sender as DD.classes.ScanObject;
            if (scanObject == null)
            {
                scanObject = new DD.classes.ScanObject() { Args = NortaRo.ScanType.stAll, Item = this.SelectedItem };
            }

            if (this.SelectedItem == null)
            {
                NortaRo.Logger.Info("StorageStartViewModel error: SelectedItem is null");
                return;
            }

            try
            {
                // The GPR prompt appears only when the action comes from a DDWindowCommand and the
                // disk supports GPR. No switches to a GPR scan, Yes keeps the current scan type,
                // and Cancel or a dismissed prompt aborts.
                if ((sender is DD.Commands.DDWindowCommand) && this.SelectedItem.IsGPRAvailable)
                {
                    System.Windows.MessageBoxResult gprAnswer = DD.classes.CustomMessageBox.ShowYesNoCancel(DD.Resources.Strings.Default_aspx.msg3790, DD.Resources.Strings.Default_aspx.msg3791, DD.Resources.Strings.Default_aspx.msg3792, DD.Resources.Strings.Default_aspx.msg3793, DD.Resources.Strings.Default_aspx.msgcancel);
                    if (gprAnswer == System.Windows.MessageBoxResult.No)
                    {
                        scanObject.Args = NortaRo.ScanType.stGPR;
                    }
                    if ((gprAnswer == System.Windows.MessageBoxResult.Cancel) || (gprAnswer == System.Windows.MessageBoxResult.None))
                    {
                        return;
                    }
                }

                // A ScanType sender sets the scan type directly.
                if (sender is NortaRo.ScanType scanType)
                {
                    scanObject.Args = scanType;
                }

                if ((scanObject == null) || (scanObject.Item == null) || (scanObject.Item.dInfo == null))
                {
                    NortaRo.Logger.Info("StorageStartViewModel error: ScanObject is null");
                    return;
                }

                DD.classes.DiskInfoWrapper unlockedItem;
                // When the BitLocker check fails, any unlocked wrapper it returns becomes the
                // selection and the data is reloaded, but no scan starts.
                if (!this.CheckForBitlocker(scanObject.Item, out unlockedItem))
                {
                    if (unlockedItem != null)
                    {
                        this.SelectedItem = unlockedItem;
                        this.CurrentItem = this.SelectedItem;
                        this.ReloadData();
                    }
                    return;
                }

                try
                {
                    // If the disk belongs to a RAID other than itself, the user is asked whether
                    // to scan that RAID instead; Yes swaps both the scan item and the selection.
                    // An exception here aborts the action and is logged only in verbose mode.
                    NortaRo.DiskInfo lastChildRaid = scanObject.Item.dInfo.lastChildRaid;
                    if ((lastChildRaid != null) && (lastChildRaid != scanObject.Item.dInfo) && (DD.classes.CustomMessageBox.ShowYesNo(AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3688"), lastChildRaid.label), DD.Resources.Strings.Default_aspx.msg3689, DD.Resources.Strings.Default_aspx.msg3690, DD.Resources.Strings.Default_aspx.msgyes, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes))
                    {
                        scanObject.Item = DD.classes.DiskInfoWrapper.Get(lastChildRaid);
                        this.SelectedItem = scanObject.Item;
                    }
                }
                catch (System.Exception ex)
                {
                    if (NortaRo.Logger.IsVerbose)
                    {
                        NortaRo.Logger.Info(ex.Message);
                    }
                    return;
                }

                // Lost-partition scans use their own modal dialog instead of the results view.
                if ((NortaRo.ScanType)scanObject.Args == NortaRo.ScanType.stLostPartitions)
                {
                    this.ScanLostPartition(scanObject);
                    return;
                }

                if ((scanObject.Item == null) && (this.SelectedItem == null))
                {
                    return;
                }

                // The start-screen notification is closed before switching to results.
                if (this.AppstatNotification != null)
                {
                    Global.Instance.CloseNotification(this.AppstatNotification);
                }

                // The results view is shown before StartAction, so the scan starts in a view that
                // is already visible.
                this.CurrentItem = this.SelectedItem;
                StorageResultViewModel resultViewModel = new StorageResultViewModel();
                Global.Instance.MainCommand.ShowResultsWithView(resultViewModel);

                if ((NortaRo.ScanType)scanObject.Args == NortaRo.ScanType.stGPR)
                {
                    // GPR scans start from properties with automatic camera detection and -1 for
                    // cluster start and size, on the current selection, which after a RAID swap is
                    // the RAID disk.
                    GPRScanProperties gprProperties = new GPRScanProperties()
                    {
                        Disk = this.SelectedItem,
                        CameraType = new PropertiesItem() { Label = DD.Resources.Strings.Default_aspx.msg2041, Value = NortaRo.GprCameraType.Auto },
                        ClusterStart = new PropertiesItem() { Label = DD.Resources.Strings.Default_aspx.msg2041, Value = -1 },
                        ClusterSize = new PropertiesItem() { Label = DD.Resources.Strings.Default_aspx.msg2041, Value = -1 }
                    };
                    resultViewModel.StartAction(gprProperties, args);
                }
                else
                {
                    resultViewModel.StartAction(scanObject, args);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions from the prompts or from starting the scan are logged and not
                // rethrown.
                NortaRo.Logger.Info("start scan exceprion: {0}", ex.Message);
            }
        }

        /// <summary>
        /// The event is marked handled before the last session loads and before the base handler
        /// runs.
        /// </summary>
        public override void LoadSessionAction(object sender, System.ComponentModel.HandledEventArgs args) { args.Handled = true;
this.LoadLastSession();
base.LoadSessionAction(sender, args); }

        /// <summary>
        /// Reacts only to SideMenuItem senders whose Type is a MainViewMode. The storage modes show
        /// the disk list and sidebar, hide the SSH placeholder and use the attach label msg2775.
        /// SSH mode defers to ShowNASviaSSH and uses label msg3675. Every matching mode then
        /// reloads the data.
        /// </summary>
        public override void SideMenuSelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e) { base.SideMenuSelectedItemChanged(sender, e);
if (sender is DD.classes.SideMenuItem) { this.SelectedSideMenuItem = (DD.classes.SideMenuItem) sender;
if (this.SelectedSideMenuItem.Type is MainViewMode mode) {
switch (mode) { case MainViewMode.mStorage: case MainViewMode.mStorageHW: case MainViewMode.mStorageLV: case MainViewMode.mStorageO: case MainViewMode.mStorageRaids:
this.DiskListVisible = this.SideBarInfoVisible = true;
this.SSHEmptyPlaceholderVisible = false;
this.AttachButtonLabel = DD.Resources.Strings.Default_aspx.msg2775;
break;
case MainViewMode.mStorageSSH:
this.ShowNASviaSSH();
this.AttachButtonLabel = DD.Resources.Strings.Default_aspx.msg3675;
break; }
this.ReloadData(); } } }

        public override void UpdateLastSessionLabel() { base.UpdateLastSessionLabel();
}

        public override void ReloadDiskListAction() { base.ReloadDiskListAction();
// The cast requires SelectedSideMenuItem to be set with a MainViewMode type. In SSH mode the
// placeholder state is rechecked before the reload.
if ((MainViewMode)this.SelectedSideMenuItem.Type == MainViewMode.mStorageSSH) { this.ShowNASviaSSH(); }
this.ReloadData();
this.OnPropertyChanged("StorageCountString"); }

        public override void DiskEnumStart() { base.DiskEnumStart();
// With no disks at start, a one-shot timer waits 1000 ms and then rechecks on the UI thread. If
// the list is still empty, tips replace the empty placeholder; otherwise tips are hidden. The
// period of Timeout.Infinite makes it fire once, and the callback disposes the timer through the
// captured local.
if (System.Linq.Enumerable.Count<DD.classes.DiskInfoWrapper>(Global.Instance.DisksList) == 0) { System.Threading.Timer timer = null; timer = new System.Threading.Timer( (object obj) => { timer.Dispose(); DD.classes.Utils.ExecuteActionInMainThread( () => { if (System.Linq.Enumerable.Count<DD.classes.DiskInfoWrapper>(Global.Instance.DisksList) == 0) { this.EmptyPlaceHolderVisible = false; this.TipsVisible = true; } else { this.TipsVisible = false; } }); }, null, 1000, System.Threading.Timeout.Infinite); } else { this.TipsVisible = false; } }

        public override void DiskEnumEnd() { base.DiskEnumEnd();
this.ReloadData(); }

        /// <summary>
        /// Counts disks in the SSH group. With none, the list, sidebar and generic placeholder are
        /// hidden, the SSH placeholder is shown, the count is zeroed and StorageCountString is
        /// notified. Otherwise the list and sidebar are shown again.
        /// </summary>
        private void ShowNASviaSSH() { if (Global.Instance.DisksList.FindAll((DD.classes.DiskInfoWrapper x) =>x.GroupOrder == DD.classes.DiskTypeGroup.DTGSSH ).Count == 0) { this.SideBarInfoVisible = false; this.EmptyPlaceHolderVisible = false; this.SSHEmptyPlaceholderVisible = true; this.DiskListVisible = false;
this.StorageCount = 0;
this.OnPropertyChanged("StorageCountString"); return; }
this.SSHEmptyPlaceholderVisible = false;
this.SideBarInfoVisible = true;
this.DiskListVisible = true; }

        public void NewNetworkConnection() { this.OverlayVisible = true;
// Opens the connection dialog with editable IP and port, keeping the overlay up while it is modal.
new Windows.NewConnectionWindow() { Owner=Global.Instance.MainWindow}.ShowDialog();
this.OverlayVisible = false; }

        /// <summary>
        /// In SSH mode the attach button opens a new connection; every other mode runs the attach
        /// command.
        /// </summary>
        public void MountImage() { switch (this.SelectedSideMenuItem.Type) { case MainViewMode.mStorageSSH: this.NewNetworkConnection(); break; default: Global.Instance.MainCommand.Execute(MainMenuCommands.mmAttach); break; } }

        private void ScanLostPartition(DD.classes.ScanObject so) { try { if ((so == null) || (so.Item == null) || (so.Item.dInfo == null)) { return; }
// The disk to scan is passed to the shared enumerator's selected field, which the lost-partition
// scan then uses.
NortaRo.DisksEnumerator.shared.selected = so.Item.dInfo; if (NortaRo.DisksEnumerator.shared.selected == null) { return; }
NortaRo.Logger.Info("start lost partition scan");
DiskDrill.GA.Telemetry.setStartNewScan();
DiskDrill.GA.Telemetry.ScanDisk("partitions", NortaRo.DisksEnumerator.shared.selected); FindLostPartitionWindow FLPWmd = new FindLostPartitionWindow();
try { FLPWmd.InitUI(); FLPWmd.Owner = Global.Instance.MainWindow;
this.OverlayVisible = true;
FLPWmd.Title = NortaRo.Localizer.LocalizeString("msg3053"); FLPWmd.txtProgress.Text = AT.MIN.Tools.sprintf(NortaRo.Localizer.LocalizeString("msg2942"), NortaRo.DisksEnumerator.shared.selected.label); FLPWmd.DisklLabel = NortaRo.DisksEnumerator.shared.selected.label; FLPWmd.InProgress = true;
// If dialog setup fails, the overlay is cleared and no scan begins.
this.ProgressBarVisible = false; } catch (System.Exception ex) { this.OverlayVisible = false;
NortaRo.Logger.Info("ScanLostPartition exception: {0}", ex.Message);
return; }

// Each progress range goes to the global progress bar and to the dialog, and the dialog's result
// is returned to the scanner. On completion the error or success is logged and the dialog is told
// the scan finished. ShowDialog blocks until the user closes it, and then the overlay is cleared.
NortaRo.Scanner.shared.beginScan(NortaRo.ScanType.stLostPartitions, (range) => { Global.Instance.SetProgressValue(range);
return FLPWmd.UpdateProgress(range); }, (error) => { if (error != null) { NortaRo.Logger.Info("lost partition error: {0}", error); } else { NortaRo.Logger.Info("lost partition complete"); }
FLPWmd.ScanComplete(); }); FLPWmd.ShowDialog(); } catch (System.Exception ex) { NortaRo.Logger.Info("ScanLostPartition exception: {0}", ex.Message); }
this.OverlayVisible = false; }

        /// <summary>
        /// The BitLocker panel is visible only for a Locked volume, and the return value matches
        /// that visibility.
        /// </summary>
        private bool CheckBitLocker() { if (this.SelectedItem != null) { this.BitlockerPanelVisibility = this.SelectedItem.BitLocker == DD.classes.BitLockerState.Locked; } else { this.BitlockerPanelVisibility = false; } ; return this.BitlockerPanelVisibility; }

        /// <summary>
        /// Both pass the current selection, which may be null, to the home view model's backup or
        /// protection screen.
        /// </summary>
        public void BackupDevice() { this.homeViewModel.SwitchToExtras(MainViewMode.mBackup, this.SelectedItem); } public void ConfigureProtect() { this.homeViewModel.SwitchToExtras(MainViewMode.mProtect, this.SelectedItem); }
    }
}
