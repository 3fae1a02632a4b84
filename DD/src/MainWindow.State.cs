using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Shell;
using DD.classes;
using DD.Commands;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;

namespace DD
{
    /// <summary>
    /// The older main window's state and the actions its controls call. It drives the same
    /// machinery as the present window (Global, the session manager, the main commands); the
    /// program does not open it.
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>What the window shows.</summary>
        public enum ViewState
        {
            DiskList,
            Results,
            LoadedSession
        }

        private UserPreferences userPrefs;
        private Microsoft.Win32.OpenFileDialog dlg;
        private Timer RitriveTimer;
        private bool scanInProgress;
        private bool isNeedStopScan;
        private bool isNeedSwitchToMainView;
        private bool isNeedShutdownApp;
        private int currentFileGroup = -1;
        private bool readOnly;
        private SessionInfo loadedSessionInfo;
        private List<SessionInfo> recentlySessions = new List<SessionInfo>();

        public MainWindow()
        {
            InitializeComponent();
            userPrefs = new UserPreferences();
            Height = userPrefs.WindowHeight;
            Width = userPrefs.WindowWidth;
            Top = userPrefs.WindowTop;
            Left = userPrefs.WindowLeft;
            WindowState = userPrefs.WindowState;
            RunRegularUpdateSmartAttributes();
        }

        /// <summary>A session file to select when the window returns to its main screen.</summary>
        public string LoadedSessionFile { get; set; } = string.Empty;

        public ViewState CurrentViewState { get; private set; } = ViewState.DiskList;

        /// <summary>The results belong to a disk that is not connected.</summary>
        public bool IsOffline => DisksEnumerator.shared.selected == null;

        /// <summary>A session file is being read.</summary>
        public bool isSessionLoading => Global.Instance.AciveProcesses.HasFlag(ProcessActivity.Load);

        #region Screen parts

        private void ShowLeftPanel()
        {
            lbLeftPanel.Visibility = Visibility.Visible;
        }

        private void ShowSaveSessionBtn(bool show)
        {
            SetVisible(btnOpenSession, !show);
        }

        private void ShowResumeBtn(bool show)
        {
            SetVisible(btnViewResults, show);
            btnViewResults.IsEnabled = show;
        }

        private void ShowRecoverAllBtn(bool show)
        {
            SetVisible(panRecoveryTools, show);
        }

        private void EnableBackButton(bool enable)
        {
            SetVisible(btnCancelRestore, enable);
        }

        private void ShowHelpBtn(bool show)
        {
            SetVisible(btnHelp, show);
        }

        private static void SetVisible(UIElement element, bool visible)
        {
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Puts the popups of the menu drop-downs under their buttons, right-aligned.</summary>
        private CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point offset)
        {
            return new[] { new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, targetSize.Height), PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>The title of the window while results or a session are shown.</summary>
        private void BtnReturnSetContent(string text)
        {
            Title = string.IsNullOrEmpty(text) ? "DD" : "DD - " + text;
        }

        private void CloseFloatNotification()
        {
            Global.Instance.CloseNotification();
        }

        private void ShowReviewResultsOnboarding()
        {
            Global.Instance.ShowToastNotification(btnViewResults.Content as string ?? string.Empty, string.Empty);
        }

        /// <summary>A click outside the onboarding hints closes them.</summary>
        private void MouseClickHandler(object sender, MouseButtonEventArgs e)
        {
            foreach (var popup in FindPopups(this))
            {
                if (popup.IsOpen && popup.Child is ucOnboarding onboarding)
                    CheckAndClosePopup(popup, onboarding);
            }
        }

        private static IEnumerable<Popup> FindPopups(DependencyObject root)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                if (child is Popup p)
                    yield return p;
                foreach (var c in FindPopups(child))
                    yield return c;
            }
        }

        private void SetWindowProgressState(TaskbarItemProgressState state)
        {
            Global.Instance.ProgressState = state;
        }

        /// <summary>The results can no longer be changed (their disk went away).</summary>
        private void ReadOnlyMode(bool value)
        {
            readOnly = value;
            panRecoveryTools.IsEnabled = !value;
        }

        private void ShowFloatNotificationForROMode()
        {
            panOfflineTop.Visibility = Visibility.Visible;
        }

        private void ReturnToDiskListComplete()
        {
            CurrentViewState = ViewState.DiskList;
            GridDiskList.Visibility = Visibility.Visible;
            DiskList.ReloadData();
        }

        private void HideResultsAndShowMainScreen()
        {
            FileListView.Visibility = Visibility.Collapsed;
            RecoveryView.Visibility = Visibility.Collapsed;
            lbFileTypes.Visibility = Visibility.Collapsed;
            GoToMainScreen();
        }

        private void UpdateBtnContinuePrevSession(DiskInfoWrapper disk)
        {
            SetVisible(btnViewResults, disk != null && !string.IsNullOrEmpty(disk.LastSessionFile));
        }

        private void RecoverBackAction()
        {
            RecoveryView.Visibility = Visibility.Collapsed;
            FileListView.Visibility = Visibility.Visible;
        }

        #endregion

        #region Sessions and scans

        /// <summary>Saves the scan session to its file (or the disk's autosave file).</summary>
        private void SaveSession()
        {
            SaveSession(SessionManager.shared.currentSaveFilename ?? DisksEnumerator.shared.selected?.autosavedScanFileName);
        }

        private void SaveSession(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            Utils.SaveSession(path, (s, e) => CloseApplicationIfNeed());
        }

        private void SaveCurrentSession()
        {
            if (SessionManager.shared.saveRequired)
                SaveSession();
            else
                SessionHelper.SaveCurrentSession();
        }

        private void UnmountCurrentSession()
        {
            if (!string.IsNullOrEmpty(Mounter.shared.sessionMountPath))
                Mounter.shared.unmountSession();
            miUnmountResults.Visibility = Visibility.Collapsed;
        }

        /// <summary>Lists the recent sessions in the left panel (after the fixed entries).</summary>
        private void LoadRecentlySessions(object selected)
        {
            recentlySessions = SessionHelper.LoadLastSessions();
            recentlySessions.Sort((y, x) => x.DateTime.CompareTo(y.DateTime));
            for (int i = lbLeftPanel.Items.Count - 1; i >= 0; --i)
            {
                if (lbLeftPanel.Items[i] is ucSessionItem)
                    lbLeftPanel.Items.RemoveAt(i);
            }
            foreach (var si in recentlySessions)
                lbLeftPanel.Items.Add(new ucSessionItem { info = si, Tag = si.uid, Content = si.DiskName });
        }

        /// <summary>Scans the selected disk with a method.</summary>
        public void StartScan(ScanType type)
        {
            var disk = DiskList.SelectedItem();
            if (disk?.dInfo == null)
                return;
            scanInProgress = true;
            CurrentViewState = ViewState.Results;
            Global.Instance.MainCommand?.Execute(MainCommands.cmdMain, new ScanObject { Item = disk, Args = type });
        }

        /// <summary>Opens the disk's last session.</summary>
        public void LoadSession(DiskInfoWrapper disk)
        {
            string file = disk?.LastSessionFile;
            if (string.IsNullOrEmpty(file))
                return;
            loadedSessionInfo = SessionHelper.FindSession(file);
            CurrentViewState = ViewState.LoadedSession;
            Global.Instance.MainCommand?.Execute(new ScanObject { SessionFile = file, SessionContinue = true });
        }

        /// <summary>Opens the backup of the disk.</summary>
        public void BackupDisk(DiskInfoWrapper disk)
        {
            if (disk?.dInfo == null)
                return;
            Global.Instance.HomeModel?.SwitchToExtras(MainViewMode.mBackup, disk.dInfo);
        }

        /// <summary>Turns the disk's read-only mode over and tells the result.</summary>
        public void SetReadOnlyDisk(DiskInfoWrapper disk)
        {
            if (disk?.dInfo == null)
                return;
            if (!Utils.SetReadOnlyDisk(disk))
                Utils.ShowMessage(disk.Label, DD.Resources.Strings.Default_aspx.msgerror, MessageBoxButton.OK, DD.Resources.Strings.Default_aspx.msgok, image: MessageBoxImage.Error);
            DiskList.ReloadData();
        }

        /// <summary>Ends the program.</summary>
        private void TerminateApplication()
        {
            (Application.Current as App)?.Quit();
        }

        #endregion
    }
}
