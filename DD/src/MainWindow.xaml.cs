/*
 * Drives the main window's navigation and menus: it returns from scan results or a loaded session
 * to the disk list, attaches placement callbacks to combo-box popups, and builds the language and
 * dump-type submenus from registry values. MainState is the left panel's selected index, so
 * setting it to -1 and then to a real index forces a fresh selection change while panels are
 * swapped. Home-button handling checks for a pending save, then a running recovery, then a running
 * scan, and only raises isNeedStopScan and isNeedSwitchToMainView while work is still running.
 * Disk-retrieval feedback uses one-shot thread-pool timers whose callbacks post their UI work to
 * the dispatcher. Window size, position and state are written to userPrefs when the window closes.
 */
using DD.classes;
using DD.Resources.Strings;
using DD.UserControls;
using NortaRo;
using DiskDrill;
using DiskDrill.GA;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DD
{
    public partial class MainWindow : Window, System.Windows.Markup.IComponentConnector
    {

        /// <summary>
        /// Resets every panel to the disk-list layout and clears the file-group selection with -1.
        /// If a session file is waiting, it selects that session's left-panel entry before
        /// finishing.
        /// </summary>
        public void GoToMainScreen()
        {
            MainState = 0;
            FileListView.ScanFirstScreen.Visibility = Visibility.Collapsed;
            lbLeftPanel.Visibility = Visibility.Visible;
            ShowLeftPanel();
            ShowSaveSessionBtn(false);
            currentFileGroup = -1;
            SessionInfoPanel.Visibility = Visibility.Collapsed;
            DataProtectionPanel.Visibility = Visibility.Collapsed;
            BackupPanel.Visibility = Visibility.Collapsed;
            panFilesTools.Visibility = Visibility.Collapsed;
            lbFileTypes.Visibility = Visibility.Collapsed;
            ShowResumeBtn(false);
            panRecoveryTools.Visibility = Visibility.Collapsed;
            FileListView.Visibility = Visibility.Collapsed;
            btnOpenSession.Visibility = Visibility.Visible;
            btnViewResults.IsEnabled = false;
            btnViewResults.Visibility = Visibility.Collapsed;
            ShowRecoverAllBtn(false);
            EnableBackButton(false);
            panDiskListContainers.Visibility = Visibility.Visible;
            panDiskListViewSwitcher.Visibility = Visibility.Visible;
            ShowHelpBtn(true);
            GridDiskList.Visibility = Visibility.Visible;
            RecoveryView.Visibility = Visibility.Collapsed;
            btnCancelRestore.Visibility = Visibility.Collapsed;
            // LoadedSessionFile is used once: it is cleared right after activation, so a later
            // return to the main screen does not reselect the same session.
            if (LoadedSessionFile.Length > 0)
            {
                FindSessionAndActivate(LoadedSessionFile);
                LoadedSessionFile = "";
            }
            ReturnToDiskListComplete();
        }

        /// <summary>
        /// Clears the selection first so that selecting the matching ucSessionItem raises a
        /// selection change even if that row was already selected. If no item has a non-null Tag
        /// and a matching SessionFile, the panel is left with no selection.
        /// </summary>
        private void FindSessionAndActivate(string path)
        {
            MainState = -1;
            foreach (object obj in lbLeftPanel.Items)
            {
                if (obj is ucSessionItem)
                {
                    ucSessionItem uc = (ucSessionItem)obj;
                    if (uc.Tag != null && uc.info.SessionFile == path)
                    {
                        lbLeftPanel.SelectedItem = uc;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a detail window owned by the application's main window and stores it on the
        /// wrapper. The embedded tab control then hides its third tab and jumps to the first one,
        /// because the detail window now shows that drive's information.
        /// </summary>
        public void ShowDiskInfo(DiskInfoWrapper driveInfo)
        {
            DetailInfoWindow detailInfoWindow = new DetailInfoWindow();
            detailInfoWindow.Owner = (System.Windows.Application.Current as App).MainWnd;
            detailInfoWindow.CurrentItem = driveInfo;
            detailInfoWindow.UpdateInfo();
            detailInfoWindow.Show();
            driveInfo.InfoWindow = detailInfoWindow;
            tabDriveInfo.ThirdTab.Visibility = Visibility.Collapsed;
            tabDriveInfo.tabControl.SelectedIndex = 0;
            tabDriveInfo.SetDriveInfo(driveInfo);
        }

        /// <summary>
        /// Refreshes the embedded tabs for the newly selected drive. The third tab is shown only
        /// when the drive has no detail window open, and in that case the selection handler is
        /// called directly with nulls to reload the visible tab.
        /// </summary>
        private void SelectionDiskInfoChanged(DiskInfoWrapper driveInfo)
        {
            if (driveInfo.InfoWindow != null)
            {
                tabDriveInfo.ThirdTab.Visibility = Visibility.Collapsed;
                tabDriveInfo.tabControl.SelectedIndex = 0;
                tabDriveInfo.SetDriveInfo(driveInfo);
                return;
            }
            tabDriveInfo.ThirdTab.Visibility = Visibility.Visible;
            tabDriveInfo.SetDriveInfo(driveInfo);
            tabDriveInfo.TabControl_SelectionChanged(null, null);
        }

        /// <summary>
        /// Called when a detail window closes. It forgets the window, and if that drive is still
        /// selected it re-runs the selection logic so the third tab reappears.
        /// </summary>
        public void ClosingWindowInfo(DiskInfoWrapper driveInfo)
        {
            driveInfo.InfoWindow = null;
            if (DiskList.SelectedItem() == driveInfo)
            {
                SelectionDiskInfoChanged(driveInfo);
            }
        }

        private void cbView_MouseEnter(object sender, MouseEventArgs e)
        {
            // The popup part is looked up by name in the combo box template. The null-callback
            // check attaches popupFix only once, however often the mouse enters.
            Popup popup = (Popup)cbView.Template.FindName("Popup", cbView);
            if (popup != null && popup.CustomPopupPlacementCallback == null)
            {
                popup.CustomPopupPlacementCallback = (CustomPopupPlacementCallback)Delegate.Combine(popup.CustomPopupPlacementCallback, new CustomPopupPlacementCallback(popupFix));
            }
        }

        private void cbView_DropDownOpened(object sender, EventArgs e)
        {
            // The preview entry can only be chosen when the window is not in offline mode.
            cbItemPreview.IsEnabled = !IsOffline;
        }

        private void cbContainers_Loaded(object sender, RoutedEventArgs e)
        {
            // Aligns the container switcher with the drive-info tabs by using their width, less
            // the menu and help buttons and one extra unit, as the right margin. For example, a
            // 300-wide tab with a 40-wide menu and a 30-wide help button gives a right margin of
            // 229.
            panDiskListContainers.Margin = new Thickness(0.0, 0.0, tabDriveInfo.ActualWidth - (cbMenu.ActualWidth + btnHelp.ActualWidth) - 1.0, 0.0);
            Popup popup = (Popup)cbContainers.Template.FindName("Popup", cbContainers);
            if (popup != null)
            {
                popup.CustomPopupPlacementCallback = (CustomPopupPlacementCallback)Delegate.Combine(popup.CustomPopupPlacementCallback, new CustomPopupPlacementCallback(popupFix));
            }
        }

        private void cbMenu_Loaded(object sender, RoutedEventArgs e)
        {
            Popup popup = (Popup)cbMenu.Template.FindName("Popup", cbMenu);
            if (popup != null)
            {
                popup.CustomPopupPlacementCallback = (CustomPopupPlacementCallback)Delegate.Combine(popup.CustomPopupPlacementCallback, new CustomPopupPlacementCallback(popupFix));
            }
            // Clears every checkable entry, then re-checks only the entry tagged 5 when the stored
            // UsageStatistic value is positive. An entry with a null Tag converts to 0, so it
            // stays unchecked.
            foreach (object obj in cbMenu.Items)
            {
                if (obj is CheckedComboBoxItem)
                {
                    CheckedComboBoxItem checkedComboBoxItem = (CheckedComboBoxItem)obj;
                    checkedComboBoxItem.Checked = false;
                    if (Convert.ToInt32(checkedComboBoxItem.Tag) == 5 && RegistryHelper.GetIntValue("UsageStatistic", 0) > 0)
                    {
                        checkedComboBoxItem.Checked = true;
                    }
                }
            }
        }

        /// <summary>
        /// The drag handlers all advertise a copy effect, so dragged data shows the copy cursor
        /// over any part of the window.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        private void Window_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Marks the feedback event handled so it is not routed further.
            e.Handled = true;
        }

        private void Window_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        private void Window_DragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy;
        }

        private void cbListView_Loaded(object sender, RoutedEventArgs e)
        {
            // Resetting to -1 first makes the stored index raise a selection change even when it
            // equals the current one. The index is read from the registry value named after the
            // control, defaulting to 0.
            cbListView.SelectedIndex = -1;
            cbListView.SelectedIndex = RegistryHelper.GetIntValue(cbListView.Name, 0);
            Popup popup = (Popup)cbListView.Template.FindName("Popup", cbListView);
            if (popup != null)
            {
                popup.CustomPopupPlacementCallback = (CustomPopupPlacementCallback)Delegate.Combine(popup.CustomPopupPlacementCallback, new CustomPopupPlacementCallback(cbListView_PopupFix));
            }
        }

        /// <summary>
        /// Keeps the proposed X but moves the popup's top edge down by the target's height, so the
        /// list opens directly below the combo box.
        /// </summary>
        private CustomPopupPlacement[] cbListView_PopupFix(Size popupSize, Size targetSize, Point p)
        {
            p.Y = targetSize.Height;
            return new CustomPopupPlacement[] { new CustomPopupPlacement(p, PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>
        /// Refreshes the menu from current state each time it opens: the statistics and SMART
        /// checkmarks come from registry values, and SMART defaults to checked when no value is
        /// stored.
        /// </summary>
        private void cbMenu_DropDownOpened(object sender, EventArgs e)
        {
            if (RegistryHelper.GetIntValue("UsageStatistic", 0) > 0)
            {
                miAppStatic.Checked = true;
            }
            else
            {
                miAppStatic.Checked = false;
            }
            // The unmount entry is offered only while a session mount path exists. Once nothing is
            // mounted, the indicator dot is hidden too.
            if (Mounter.shared.sessionMountPath != null)
            {
                miUnmountResults.Visibility = Visibility.Visible;
            }
            else
            {
                miUnmountResults.Visibility = Visibility.Collapsed;
                if (UnmountDot.IsVisible)
                {
                    UnmountDot.Visibility = Visibility.Hidden;
                }
            }
            // Attaching an image is blocked while a scan runs.
            if (scanInProgress)
            {
                miAttach.IsEnabled = false;
            }
            else
            {
                miAttach.IsEnabled = true;
            }
            if (RegistryHelper.GetIntValue("UsageSmart", 1) == 1)
            {
                miSMART.Checked = true;
            }
            else
            {
                miSMART.Checked = false;
            }
            string languageName = RegistryHelper.GetStringValue("Language", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            languageName = new CultureInfo(languageName).NativeName;
            languageName = languageName.First<char>().ToString().ToUpper() + languageName.Substring(1);
            // The dump-type entry is shown only if an Alt key is held down at the moment the menu
            // opens. Otherwise it is collapsed.
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                miDump.Visibility = Visibility.Visible;
                return;
            }
            miDump.Visibility = Visibility.Collapsed;
        }

        public void UpdateProtectState()
        {
            DiskList.ReloadData();
        }

        /// <summary>
        /// The early return makes the onboarding hint appear only when the button first becomes
        /// visible, and only after an all-methods or deep scan.
        /// </summary>
        public void ShowReviewButton()
        {
            if (btnViewResults.IsVisible)
            {
                return;
            }
            btnViewResults.Visibility = Visibility.Visible;
            if (SessionManager.shared.scanType == ScanType.AllMethods || SessionManager.shared.scanType == ScanType.DeepScan)
            {
                ShowReviewResultsOnboarding();
            }
        }

        /// <summary>
        /// Builds the popup's rectangle in window coordinates, shifted left by the absolute
        /// horizontal offset and down by 70 units, and hides the onboarding control when the mouse
        /// lies outside that rectangle.
        /// </summary>
        private void CheckAndClosePopup(Popup popup, ucOnboarding control)
        {
            Point point = popup.TranslatePoint(new Point(0.0, 0.0), this);
            double left = point.X;
            double top = point.Y;
            if (popup.HorizontalOffset != 0.0)
            {
                left -= Math.Abs(popup.HorizontalOffset);
            }
            top += 70.0;
            Rect rect = new Rect(left, top, popup.Width, popup.Height);
            if (!rect.Contains(Mouse.GetPosition(this)))
            {
                control.Hide();
            }
        }

        /// <summary>
        /// The tunnelling preview event sees clicks anywhere in the window before child controls
        /// can handle them.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            MouseClickHandler(sender, e);
        }

        private void CbItemSort_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Stops the mouse-up event from travelling further when it comes from an
            // ImagedComboBoxItem.
            if (sender is ImagedComboBoxItem)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Stores the chosen culture code under "Language", moves the checkmark to the matching
        /// item and shows a notification. Nothing here reloads the interface strings.
        /// </summary>
        private void LanguageSubMenuClick(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            RegistryHelper.SaveStringValue(menuItem.Tag.ToString(), "Language");
            string language = menuItem.Tag.ToString();
            Menu menu = (Menu)miLanguage.Template.FindName("menuLanguages", miLanguage);
            if (menu == null)
            {
                return;
            }
            foreach (Object obj in menu.Items)
            {
                MenuItem item = (MenuItem)obj;
                item.IsChecked = false;
                if (item.Tag.ToString() == language)
                {
                    item.IsChecked = true;
                }
            }
            (Application.Current as App).notifyHelper.ShowInfoNotification("Disk Drill", AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3122")));
        }

        private void MiLanguage_Loaded(object sender, RoutedEventArgs e)
        {
            // For this custom build name the language menu is hidden entirely.
            if (App.GetDDCustomName() == "JPResseller")
            {
                miLanguage.Visibility = Visibility.Collapsed;
                return;
            }
            // When no language is stored, the default is the UI culture's two-letter code. A pt-BR
            // culture therefore yields "pt", which checks the "pt" item rather than "pt-BR".
            string stringValue = RegistryHelper.GetStringValue("Language", Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            Menu menu = (Menu)miLanguage.Template.FindName("menuLanguages", miLanguage);
            if (menu == null)
            {
                return;
            }
            // The menu is rebuilt on every Loaded event, and clearing it first avoids duplicate
            // entries.
            menu.Items.Clear();
            List<string> list = new List<string> { "en", "ar", "de", "es", "fr", "hi", "it", "ja", "ko", "ms", "nl", "pl", "pt-BR", "pt", "ru", "sv", "tr", "zh" };
            foreach (string code in list)
            {
                string nativeName = new CultureInfo(code).NativeName;
                // Capitalises only the first letter of the native name, so "español" becomes
                // "Español" while the rest of the name is unchanged.
                nativeName = nativeName.First<char>().ToString().ToUpper() + nativeName.Substring(1);
                MenuItem newItem = new MenuItem();
                newItem.Header = nativeName;
                newItem.IsChecked = false;
                newItem.Tag = code;
                if (code == stringValue)
                {
                    newItem.IsChecked = true;
                }
                newItem.Click += new RoutedEventHandler(LanguageSubMenuClick);
                menu.Items.Add(newItem);
            }
        }

        /// <summary>
        /// Tag 0 removes the stored value instead of writing 0, and the false argument means a
        /// missing value does not throw. Any other tag is written as a DWord, and the key is closed
        /// on both paths.
        /// </summary>
        private void DumpSubMenuClick(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;
            Microsoft.Win32.RegistryKey regKey = RegistryHelper.GetRegKey("Software\\RalleRen\\Disk Drill");
            if (regKey != null)
            {
                if (Convert.ToInt32(menuItem.Tag) == 0)
                {
                    regKey.DeleteValue("MemoryDumpType", false);
                    regKey.Close();
                    return;
                }
                regKey.SetValue("MemoryDumpType", menuItem.Tag, Microsoft.Win32.RegistryValueKind.DWord);
                regKey.Close();
            }
        }

        private void MiDump_Loaded(object sender, RoutedEventArgs e)
        {
            // The dump-type submenu is found under the same template part name as the language
            // menu.
            Menu menu = (Menu)miDump.Template.FindName("menuLanguages", miDump);
            if (menu == null)
            {
                return;
            }
            menu.Items.Clear();
            // The stored value defaults to 0 when the key or value is absent, so "Default" is
            // checked in that case.
            long dumpType = 0L;
            Microsoft.Win32.RegistryKey regKey = RegistryHelper.GetRegKey("Software\\RalleRen\\Disk Drill");
            if (regKey != null)
            {
                dumpType = Convert.ToInt64(regKey.GetValue("MemoryDumpType", 0));
            }
            MenuItem newItem = new MenuItem();
            newItem.Header = "Default";
            newItem.IsChecked = false;
            newItem.Tag = 0;
            newItem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == 0L)
            {
                newItem.IsChecked = true;
            }
            menu.Items.Add(newItem);
            // Each following entry is checked when its tag equals the stored value. For example, a
            // stored 16 checks "Scan Memory". A stored value that matches no tag leaves every
            // entry unchecked.
            newItem = new MenuItem();
            newItem.Header = "Full Memory";
            newItem.IsChecked = false;
            newItem.Tag = 2;
            newItem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(newItem.Tag))
            {
                newItem.IsChecked = true;
            }
            menu.Items.Add(newItem);
            newItem = new MenuItem();
            newItem.Header = "Handle Data";
            newItem.IsChecked = false;
            newItem.Tag = 4;
            newItem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(newItem.Tag))
            {
                newItem.IsChecked = true;
            }
            menu.Items.Add(newItem);
            newItem = new MenuItem();
            newItem.Header = "Scan Memory";
            newItem.IsChecked = false;
            newItem.Tag = 16;
            newItem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(newItem.Tag))
            {
                newItem.IsChecked = true;
            }
            menu.Items.Add(newItem);
            newItem = new MenuItem();
            newItem.Header = "Unloaded Modules";
            newItem.IsChecked = false;
            newItem.Tag = 32;
            newItem.Click += new RoutedEventHandler(DumpSubMenuClick);
            if (dumpType == Convert.ToInt64(newItem.Tag))
            {
                newItem.IsChecked = true;
            }
            menu.Items.Add(newItem);
        }

        /// <summary>
        /// The notification closes and any pending save happens before any check, so they run even
        /// when the switch to the main view is refused or postponed.
        /// </summary>
        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            BtnReturnSetContent("");
            CloseFloatNotification();
            if (SessionManager.shared.saveRequired)
            {
                SaveSession();
            }
            // During recovery the user is asked to confirm. On Yes only the stop and switch flags
            // are raised, and on either answer the method returns without changing views.
            if (RecoveryView.IsRecoverProgress)
            {
                if (System.Windows.MessageBox.Show(this, Localizer.LocalizeString("msg0223"), Default_aspx.msg0868, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
                {
                    isNeedStopScan = true;
                    isNeedSwitchToMainView = true;
                }
                return;
            }
            // A running scan raises both flags without asking and leaves the view unchanged for
            // now.
            if (scanInProgress)
            {
                isNeedStopScan = true;
                isNeedSwitchToMainView = true;
                return;
            }
            if (MainState != 0)
            {
                MainState = 0;
            }
            if (RecoveryView.Visibility == Visibility.Visible)
            {
                RecoverBackAction();
            }
            switch (CurrentViewState)
            {
                case ViewState.Results:
                    BackToMainViewFromResults();
                    break;
                case ViewState.LoadedSession:
                    BackToMainViewFromLoadedSession();
                    break;
            }
            // Reached only when nothing was running. The flags are cleared and taskbar progress is
            // reset after the view switch.
            isNeedStopScan = false;
            isNeedSwitchToMainView = false;
            SetWindowProgressState(System.Windows.Shell.TaskbarItemProgressState.None);
        }

        /// <summary>
        /// Saves the session before the results disappear and unmounts it last. Online, it rebuilds
        /// a wrapper for the selected disk so both disk lists and the continue button point at that
        /// disk again.
        /// </summary>
        private void BackToMainViewFromResults()
        {
            SaveCurrentSession();
            HideResultsAndShowMainScreen();
            ReturnToDiskListComplete();
            if (!IsOffline)
            {
                DiskInfoWrapper diskInfoWrapper = new DiskInfoWrapper(DisksEnumerator.shared.selected);
                UpdateBtnContinuePrevSession(diskInfoWrapper);
                DiskList.SetSelectedItem(diskInfoWrapper);
                DiskList.tvDiskList.SetSelectedItem(diskInfoWrapper);
            }
            UnmountCurrentSession();
        }

        /// <summary>
        /// The previous MainState is kept and the selection is cleared while panels are swapped and
        /// the recent-session list is reloaded.
        /// </summary>
        private void BackToMainViewFromLoadedSession()
        {
            Title = "Disk Drill";
            int mainState = MainState;
            MainState = -1;
            panOfflineTop.Visibility = Visibility.Collapsed;
            lbFileTypes.Visibility = Visibility.Collapsed;
            FileListView.Visibility = Visibility.Collapsed;
            lbLeftPanel.Visibility = Visibility.Visible;
            SessionInfoPanel.Visibility = Visibility.Visible;
            panProgressCalculating.Visibility = Visibility.Collapsed;
            panSessionDetails.Visibility = Visibility.Visible;
            ShowHelpBtn(true);
            currentFileGroup = -1;
            lbFileTypes.ItemsSource = null;
            panFilesTools.Visibility = Visibility.Collapsed;
            FileListView.ShowPreview(false);
            ShowSaveSessionBtn(false);
            ShowResumeBtn(false);
            EnableBackButton(false);
            btnOpenSession.Visibility = Visibility.Visible;
            // Without pending changes the scan session is cleaned. Otherwise the shutdown flag is
            // cleared first, and the session is saved to the explicit save name, falling back to
            // the disk's autosave name. If neither exists, nothing is saved.
            if (!SessionManager.shared.saveRequired)
            {
                SessionManager.shared.cleanScanSession();
            }
            else
            {
                isNeedShutdownApp = false;
                if (SessionManager.shared.currentSaveFilename != null || (DisksEnumerator.shared.selected != null && DisksEnumerator.shared.selected.autosavedScanFileName != null))
                {
                    SaveSession((SessionManager.shared.currentSaveFilename != null) ? SessionManager.shared.currentSaveFilename : DisksEnumerator.shared.selected.autosavedScanFileName);
                }
            }
            UnmountCurrentSession();
            LoadRecentlySessions(null);
            // After reloading, the loaded session's row is found by uid and selected at its list
            // index plus five. For example, index 2 selects left-panel row 7. If the uid is not
            // found, MainState stays -1 and the check below turns it into 0.
            if (loadedSessionInfo != null)
            {
                int index = recentlySessions.FindIndex((SessionInfo x) => x.uid == loadedSessionInfo.uid);
                if (index >= 0)
                {
                    MainState = index + 5;
                }
            }
            else
            {
                MainState = mainState;
            }
            if (MainState < 0)
            {
                MainState = 0;
            }
            FileListView.CloseAllHexWindowsIfNeed();
            ReturnToDiskListComplete();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Saves size, position and window state so they can be restored on the next start.
            userPrefs.WindowHeight = Height;
            userPrefs.WindowWidth = Width;
            userPrefs.WindowTop = Top;
            userPrefs.WindowLeft = Left;
            userPrefs.WindowState = WindowState;
            userPrefs.Save();
        }

        /// <summary>
        /// Starts a DispatcherTimer that ticks every 10 seconds on the UI thread. It is never
        /// stopped here.
        /// </summary>
        private void RunRegularUpdateSmartAttributes()
        {
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += new EventHandler(UpdateSmartAttributes);
            dispatcherTimer.Interval = new TimeSpan(0, 0, 10);
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Reloads the attributes of every SMART window this window owns from that window's own
        /// disk information.
        /// </summary>
        private void UpdateSmartAttributes(object sender, EventArgs e)
        {
            foreach (Object obj in OwnedWindows)
            {
                if (obj is SmartAttrsWindow)
                {
                    SmartAttrsWindow smartAttrsWindow = (SmartAttrsWindow)obj;
                    smartAttrsWindow.ReloadAttributes(smartAttrsWindow.dInfo.smartInfo.smartAttributes());
                }
            }
        }

        /// <summary>
        /// Has no field of its own: it reads and writes the left panel's SelectedIndex, where -1
        /// means no selection.
        /// </summary>
        public int MainState
        {
            get
            {
                return lbLeftPanel.SelectedIndex;
            }
            set
            {
                lbLeftPanel.SelectedIndex = value;
            }
        }

        private void searchControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Each search action from the control re-applies the file list filters.
            searchControl.OnSearchAction += new EventHandler(SearchControlAction);
        }

        private void SearchControlAction(object sender, EventArgs e)
        {
            FileListView.ApplyFilters();
        }

        /// <summary>
        /// Does nothing unless isNeedShutdownApp is set. The shutdown is posted to the dispatcher
        /// so it runs after the current handler finishes, and it clears the selected disk before
        /// terminating.
        /// </summary>
        private void CloseApplicationIfNeed()
        {
            if (isNeedShutdownApp)
            {
                Action action = delegate ()
                {
                    if (DisksEnumerator.shared.selected != null)
                    {
                        DisksEnumerator.shared.selected = null;
                    }
                    TerminateApplication();
                };
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }
        }

        public void MenuShowLog_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(Logger.logPath());
        }

        public void MenuAppStatic_Click(object sender, RoutedEventArgs e)
        {
            CheckedComboBoxItem checkedComboBoxItem = (CheckedComboBoxItem)sender;
            checkedComboBoxItem.Checked = !checkedComboBoxItem.Checked;
            if (checkedComboBoxItem.Checked)
            {
                RegistryHelper.SaveIntValue(1, "UsageStatistic");
            }
            else
            {
                RegistryHelper.SaveIntValue(0, "UsageStatistic");
            }
            ((App)System.Windows.Application.Current).ChangeAppStatic();
        }

        public void MenuSMART_Click(object sender, RoutedEventArgs e)
        {
            CheckedComboBoxItem checkedComboBoxItem = (CheckedComboBoxItem)sender;
            checkedComboBoxItem.Checked = !checkedComboBoxItem.Checked;
            if (checkedComboBoxItem.Checked)
            {
                RegistryHelper.SaveIntValue(1, "UsageSmart");
            }
            else
            {
                RegistryHelper.SaveIntValue(0, "UsageSmart");
            }
            Telemetry.SendSmartStatusChanged(checkedComboBoxItem.Checked);
            (System.Windows.Application.Current as App).notifyHelper.ShowInfoNotification("Disk Drill", AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg3277")));
        }

        /// <summary>
        /// Like MenuShowLog_Click, but when the default handler fails it offers an open-with dialog
        /// instead. If that fails too, the first exception's message is shown.
        /// </summary>
        public void ManuShowLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(Logger.logPath());
            }
            catch (Exception ex)
            {
                try
                {
                    ProcessStartHelper.OpenWithDialog(Logger.logPath(), false);
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }
        }

        private void MenuUnmountResults_Click(object sender, RoutedEventArgs e)
        {
            UnmountCurrentSession();
        }

        public void MenuCheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            WinSparkle.win_sparkle_check_update_with_ui();
        }

        public void MenuExit_Click(object sender, RoutedEventArgs e)
        {
            // Close runs the window's closing and Closed handlers. Any exception is only written
            // to the console.
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        public void MenuAbout_Click(object sender, RoutedEventArgs e)
        {
            // Only one About window is kept: an existing owned instance is brought to the front
            // instead of opening another.
            foreach (Object obj in OwnedWindows)
            {
                if (obj is AboutWindow)
                {
                    ((AboutWindow)obj).Activate();
                    return;
                }
            }
            new AboutWindow
            {
                Owner = this
            }.Show();
        }

        public void MenuActivate_Click(object sender, RoutedEventArgs e)
        {
            // The activation source is recorded only when none is set yet, so an earlier source is
            // not overwritten.
            if (!Telemetry.isSetActivationSource())
            {
                Telemetry.setActivationSource(Telemetry.ActivationSource.MenuActivate);
            }
            WindowCollection ownedWindows = OwnedWindows;
            foreach (Object obj in ownedWindows)
            {
                if (obj is ActivationWnd)
                {
                    ((ActivationWnd)obj).Activate();
                    return;
                }
            }
            new ActivationWnd
            {
                Owner = this
            }.Show();
        }

        public void MenuMountImage_Click(object sender, RoutedEventArgs e)
        {
            // The dlg field guards against re-entry: while a file dialog is open, further clicks
            // return at once. It is reset after the dialog closes.
            if (dlg != null)
            {
                return;
            }
            dlg = new Microsoft.Win32.OpenFileDialog();
            string filter = Localizer.LocalizeString("msg3043");
            // The file filter is built by joining two localized strings.
            filter += Localizer.LocalizeString("msg3044");
            dlg.Filter = filter;
            Nullable<bool> result = dlg.ShowDialog();
            if ((result.GetValueOrDefault() == true) & (result != null))
            {
                AttachImage(dlg.FileName);
            }
            dlg = null;
        }

        public void AttachImage(string path)
        {
            // Rejects files whose length is not a multiple of 512 bytes. For example, 1,048,576
            // bytes passes (2048 × 512), but 1,000,000 bytes leaves a remainder of 64 and is
            // refused.
            if (new System.IO.FileInfo(path).Length % 512L != 0L)
            {
                System.Windows.MessageBox.Show(this, AT.MIN.Tools.sprintf(Localizer.LocalizeString("msg2002"), path, "DiskDrill"), Default_aspx.msg0995, MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            DisksEnumerator.shared.AttachImage(path);
        }

        /// <summary>
        /// The panel is shown only when it is requested and the progress label is not visible. A
        /// request made while the label is showing collapses the panel instead.
        /// </summary>
        public void VisibilityRetrivingProgress(bool visible)
        {
            if (visible && !panProressLabel.IsVisible)
            {
                panRetrieveProgress.Visibility = Visibility.Visible;
                return;
            }
            panRetrieveProgress.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Replaces any pending timer with a one-shot timer that fires after 2000 ms, since a
        /// period of -1 means it does not repeat. The callback runs on a thread-pool thread and
        /// posts the UI work to the dispatcher. If FinishRetrievingDisks disposes the timer first,
        /// the indicator never appears, so retrievals shorter than two seconds show nothing.
        /// </summary>
        private void ShowRetrivingProgreess()
        {
            if (RitriveTimer != null)
            {
                RitriveTimer.Dispose();
                RitriveTimer = null;
            }
            RitriveTimer = new Timer(delegate (object obj)
            {
                Action action = delegate ()
                {
                    VisibilityRetrivingProgress(true);
                    progressRetrievingDisks.IsRunning = true;
                    panRetrieveProgress.IsEnabled = DiskList.IsEnabled;
                    if (RitriveTimer != null)
                    {
                        RitriveTimer.Dispose();
                        RitriveTimer = null;
                    }
                };
                System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
            }, null, 2000, -1);
        }

        public void StartRetrievingDisks()
        {
            // Returns unless the application reports that disks are being retrieved. During a scan
            // the indicator is turned off instead of started.
            if (!((App)System.Windows.Application.Current).IsRetrievingDisks)
            {
                return;
            }
            if (scanInProgress)
            {
                progressRetrievingDisks.IsRunning = false;
                VisibilityRetrivingProgress(false);
                return;
            }
            ShowRetrivingProgreess();
            // With no disks yet, a second one-shot timer checks again after 2000 ms on the UI
            // thread. If the list is still empty it shows rotating tips in place of the empty
            // placeholder, otherwise it hides the tips.
            if (((App)System.Windows.Application.Current).DisksList.Count<DiskInfoWrapper>() == 0)
            {
                Timer timer = null;
                timer = new Timer(delegate (object obj)
                {
                    timer.Dispose();
                    Action action = delegate ()
                    {
                        if (((App)System.Windows.Application.Current).DisksList.Count<DiskInfoWrapper>() == 0)
                        {
                            DiskList.ShowEmptyPlaceHolder(false);
                            DiskList.DiskListTips.RotateTips();
                            DiskList.DiskListTips.Visibility = Visibility.Visible;
                            return;
                        }
                        DiskList.DiskListTips.Visibility = Visibility.Collapsed;
                    };
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
                }, null, 2000, -1);
                return;
            }
            DiskList.DiskListTips.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Cancels a pending delayed indicator and posts the hiding of the indicator and the
        /// placeholder check to the dispatcher, so it can be called from any thread.
        /// </summary>
        public void FinishRetrievingDisks()
        {
            if (RitriveTimer != null)
            {
                RitriveTimer.Dispose();
                RitriveTimer = null;
            }
            Action action = delegate ()
            {
                progressRetrievingDisks.IsRunning = false;
                VisibilityRetrivingProgress(false);
                DiskList.ShowEmptyPlaceHolderIfNeed();
            };
            System.Windows.Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }

        /// <summary>
        /// Acts only when no disk remains selected. If the file list is on screen it switches to
        /// read-only mode and tells the user. In every such case it reloads the root folder and
        /// clears scanInProgress.
        /// </summary>
        public void DeviceRemoved()
        {
            if (DisksEnumerator.shared.selected == null)
            {
                if (FileListView.IsVisible)
                {
                    ReadOnlyMode(true);
                    ShowFloatNotificationForROMode();
                }
                FileListView.ReloadRootFolder();
                scanInProgress = false;
            }
        }
    }
}
