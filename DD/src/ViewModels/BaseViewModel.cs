using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using DD.classes;
using DD.UserControls;
using NortaRo;

namespace DD.ViewModels
{
    /// <summary>
    /// Base of the screens' view models. DDWindowCommand hands every toolbar, menu and
    /// notification command first to the current screen through the virtual *Action handlers
    /// (a handler that sets args.Handled keeps the main view model's from running); MainViewModel
    /// forwards the disk enumerator's and the scanner's events through DiskAdded/DiskRemoved/...
    /// and OnScanProgress/OnScanComplete. The toolbar binds to the *Button* properties of the
    /// current screen. The progress and overlay properties are the shared ones of Global.
    /// </summary>
    public class BaseViewModel : DependencyObject, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public BaseViewModel()
        {
            ToolBarLeftPaddingStored = MainToolbar.Instance.ToolBarLeftPadding;
        }

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #region Toolbar buttons

        private bool _backButtonVisible;
        public bool BackButtonVisible
        {
            get { return _backButtonVisible; }
            set { _backButtonVisible = value; OnPropertyChanged("BackButtonVisible"); }
        }
        private bool _backButtonEnable;
        public bool BackButtonEnable
        {
            get { return _backButtonEnable; }
            set { _backButtonEnable = value; OnPropertyChanged("BackButtonEnable"); }
        }
        private bool _homeButtonVisible;
        public bool HomeButtonVisible
        {
            get { return _homeButtonVisible; }
            set { _homeButtonVisible = value; OnPropertyChanged("HomeButtonVisible"); }
        }
        private bool _homeButtonEnable;
        public bool HomeButtonEnable
        {
            get { return _homeButtonEnable; }
            set { _homeButtonEnable = value; OnPropertyChanged("HomeButtonEnable"); }
        }
        private bool _mainButtonVisible;
        public bool MainButtonVisible
        {
            get { return _mainButtonVisible; }
            set { _mainButtonVisible = value; OnPropertyChanged("MainButtonVisible"); }
        }
        private bool _mainButtonEnable;
        public virtual bool MainButtonEnable
        {
            get { return _mainButtonEnable; }
            set { _mainButtonEnable = value; OnPropertyChanged("MainButtonEnable"); }
        }
        private bool _secondaryButtonVisible;
        public bool SecondaryButtonVisible
        {
            get { return _secondaryButtonVisible; }
            set { _secondaryButtonVisible = value; OnPropertyChanged("SecondaryButtonVisible"); }
        }
        private bool _secondaryButtonEnable;
        public bool SecondaryButtonEnable
        {
            get { return _secondaryButtonEnable; }
            set { _secondaryButtonEnable = value; OnPropertyChanged("SecondaryButtonEnable"); }
        }
        private bool _cancelButtonVisible;
        public bool CancelButtonVisible
        {
            get { return _cancelButtonVisible; }
            set { _cancelButtonVisible = value; OnPropertyChanged("CancelButtonVisible"); }
        }
        private bool _cancelButtonEnable;
        public bool CancelButtonEnable
        {
            get { return _cancelButtonEnable; }
            set { _cancelButtonEnable = value; OnPropertyChanged("CancelButtonEnable"); }
        }
        private bool _helpButtonVisible;
        public bool HelpButtonVisible
        {
            get { return _helpButtonVisible; }
            set { _helpButtonVisible = value; OnPropertyChanged("HelpButtonVisible"); }
        }
        private bool _helpButtonEnable;
        public bool HelpButtonEnable
        {
            get { return _helpButtonEnable; }
            set { _helpButtonEnable = value; OnPropertyChanged("HelpButtonEnable"); }
        }
        private bool _saveButtonVisible;
        public bool SaveButtonVisible
        {
            get { return _saveButtonVisible; }
            set { _saveButtonVisible = value; OnPropertyChanged("SaveButtonVisible"); }
        }
        private bool _saveButtonEnable;
        public bool SaveButtonEnable
        {
            get { return _saveButtonEnable; }
            set { _saveButtonEnable = value; OnPropertyChanged("SaveButtonEnable"); }
        }
        private bool _hexButtonVisible;
        public bool HexButtonVisible
        {
            get { return _hexButtonVisible; }
            set { _hexButtonVisible = value; OnPropertyChanged("HexButtonVisible"); }
        }
        private bool _hexButtonEnable;
        public bool HexButtonEnable
        {
            get { return _hexButtonEnable; }
            set { _hexButtonEnable = value; OnPropertyChanged("HexButtonEnable"); }
        }
        private bool _previewButtonVisible;
        public bool PreviewButtonVisible
        {
            get { return _previewButtonVisible; }
            set { _previewButtonVisible = value; OnPropertyChanged("PreviewButtonVisible"); }
        }
        private bool _previewButtonEnable;
        public bool PreviewButtonEnable
        {
            get { return _previewButtonEnable; }
            set { _previewButtonEnable = value; OnPropertyChanged("PreviewButtonEnable"); }
        }
        private bool _sortButtonVisible;
        public bool SortButtonVisible
        {
            get { return _sortButtonVisible; }
            set { _sortButtonVisible = value; OnPropertyChanged("SortButtonVisible"); }
        }
        private bool _sortButtonEnable;
        public bool SortButtonEnable
        {
            get { return _sortButtonEnable; }
            set { _sortButtonEnable = value; OnPropertyChanged("SortButtonEnable"); }
        }
        private bool _startStopButtonVisible;
        public bool StartStopButtonVisible
        {
            get { return _startStopButtonVisible; }
            set { _startStopButtonVisible = value; OnPropertyChanged("StartStopButtonVisible"); }
        }
        private bool _startStopButtonEnable;
        public bool StartStopButtonEnable
        {
            get { return _startStopButtonEnable; }
            set { _startStopButtonEnable = value; OnPropertyChanged("StartStopButtonEnable"); }
        }
        private bool _viewLogButtonVisible;
        public bool ViewLogButtonVisible
        {
            get { return _viewLogButtonVisible; }
            set { _viewLogButtonVisible = value; OnPropertyChanged("ViewLogButtonVisible"); }
        }
        private bool _viewLogButtonEnable;
        public bool ViewLogButtonEnable
        {
            get { return _viewLogButtonEnable; }
            set { _viewLogButtonEnable = value; OnPropertyChanged("ViewLogButtonEnable"); }
        }
        private bool _iconsViewButtonVisible;
        public bool IconsViewButtonVisible
        {
            get { return _iconsViewButtonVisible; }
            set { _iconsViewButtonVisible = value; OnPropertyChanged("IconsViewButtonVisible"); }
        }
        private bool _iconsViewButtonEnable;
        public bool IconsViewButtonEnable
        {
            get { return _iconsViewButtonEnable; }
            set { _iconsViewButtonEnable = value; OnPropertyChanged("IconsViewButtonEnable"); }
        }
        private bool _plainViewButtonVisible;
        public bool PlainViewButtonVisible
        {
            get { return _plainViewButtonVisible; }
            set { _plainViewButtonVisible = value; OnPropertyChanged("PlainViewButtonVisible"); }
        }
        private bool _plainViewButtonEnable;
        public bool PlainViewButtonEnable
        {
            get { return _plainViewButtonEnable; }
            set { _plainViewButtonEnable = value; OnPropertyChanged("PlainViewButtonEnable"); }
        }
        private bool _tableViewButtonVisible;
        public bool TableViewButtonVisible
        {
            get { return _tableViewButtonVisible; }
            set { _tableViewButtonVisible = value; OnPropertyChanged("TableViewButtonVisible"); }
        }
        private bool _tableViewButtonEnable;
        public bool TableViewButtonEnable
        {
            get { return _tableViewButtonEnable; }
            set { _tableViewButtonEnable = value; OnPropertyChanged("TableViewButtonEnable"); }
        }
        private bool _structViewButtonVisible;
        public bool StructViewButtonVisible
        {
            get { return _structViewButtonVisible; }
            set { _structViewButtonVisible = value; OnPropertyChanged("StructViewButtonVisible"); }
        }
        private bool _structViewButtonEnable;
        public bool StructViewButtonEnable
        {
            get { return _structViewButtonEnable; }
            set { _structViewButtonEnable = value; OnPropertyChanged("StructViewButtonEnable"); }
        }
        private bool _filtersButtonVisible;
        public bool FiltersButtonVisible
        {
            get { return _filtersButtonVisible; }
            set { _filtersButtonVisible = value; OnPropertyChanged("FiltersButtonVisible"); }
        }
        private bool _filtersButtonEnable;
        public bool FiltersButtonEnable
        {
            get { return _filtersButtonEnable; }
            set { _filtersButtonEnable = value; OnPropertyChanged("FiltersButtonEnable"); }
        }
        private string _backButtonTitle;
        public string BackButtonTitle
        {
            get { return _backButtonTitle; }
            set { _backButtonTitle = value; OnPropertyChanged("BackButtonTitle"); }
        }
        private string _homeButtonTitle;
        public string HomeButtonTitle
        {
            get { return _homeButtonTitle; }
            set { _homeButtonTitle = value; OnPropertyChanged("HomeButtonTitle"); }
        }
        private string _mainButtonTitle;
        public string MainButtonTitle
        {
            get { return _mainButtonTitle; }
            set { _mainButtonTitle = value; OnPropertyChanged("MainButtonTitle"); }
        }
        private string _secondaryButtonTitle;
        public string SecondaryButtonTitle
        {
            get { return _secondaryButtonTitle; }
            set { _secondaryButtonTitle = value; OnPropertyChanged("SecondaryButtonTitle"); }
        }
        private string _cancelButtonTitle;
        public string CancelButtonTitle
        {
            get { return _cancelButtonTitle; }
            set { _cancelButtonTitle = value; OnPropertyChanged("CancelButtonTitle"); }
        }
        private string _startStopButtonTitle;
        public string StartStopButtonTitle
        {
            get { return _startStopButtonTitle; }
            set { _startStopButtonTitle = value; OnPropertyChanged("StartStopButtonTitle"); }
        }
        private string _viewLogButtonTitle;
        public string ViewLogButtonTitle
        {
            get { return _viewLogButtonTitle; }
            set { _viewLogButtonTitle = value; OnPropertyChanged("ViewLogButtonTitle"); }
        }
        private string _filtersButtonTitle;
        public string FiltersButtonTitle
        {
            get { return _filtersButtonTitle; }
            set { _filtersButtonTitle = value; OnPropertyChanged("FiltersButtonTitle"); }
        }
        private bool _previewButtonChecked;
        public bool PreviewButtonChecked
        {
            get { return _previewButtonChecked; }
            set { _previewButtonChecked = value; OnPropertyChanged("PreviewButtonChecked"); }
        }
        private bool _iconsViewButtonChecked;
        public bool IconsViewButtonChecked
        {
            get { return _iconsViewButtonChecked; }
            set { _iconsViewButtonChecked = value; OnPropertyChanged("IconsViewButtonChecked"); }
        }
        private bool _plainViewButtonChecked;
        public bool PlainViewButtonChecked
        {
            get { return _plainViewButtonChecked; }
            set { _plainViewButtonChecked = value; OnPropertyChanged("PlainViewButtonChecked"); }
        }
        private bool _tableViewButtonChecked;
        public bool TableViewButtonChecked
        {
            get { return _tableViewButtonChecked; }
            set { _tableViewButtonChecked = value; OnPropertyChanged("TableViewButtonChecked"); }
        }
        private bool _structViewButtonChecked;
        public bool StructViewButtonChecked
        {
            get { return _structViewButtonChecked; }
            set { _structViewButtonChecked = value; OnPropertyChanged("StructViewButtonChecked"); }
        }
        private bool _filtersButtonChecked;
        public bool FiltersButtonChecked
        {
            get { return _filtersButtonChecked; }
            set { _filtersButtonChecked = value; OnPropertyChanged("FiltersButtonChecked"); }
        }

        private System.Windows.Media.ImageSource _startStopButtonImage;
        /// <summary>The image of the start/stop button (start, pause, stop, complete...).</summary>
        public System.Windows.Media.ImageSource StartStopButtonImage
        {
            get { return _startStopButtonImage; }
            set { _startStopButtonImage = value; OnPropertyChanged("StartStopButtonImage"); }
        }

        private DD.Commands.MainCommands _startStopButtonArg = DD.Commands.MainCommands.cmdStart;
        /// <summary>The command the start/stop button runs now.</summary>
        public DD.Commands.MainCommands StartStopButtonArg
        {
            get { return _startStopButtonArg; }
            set { _startStopButtonArg = value; OnPropertyChanged("StartStopButtonArg"); }
        }

        #endregion

        #region Screen state

        private string _title;
        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("Title"); }
        }

        private bool _searchBoxVisible;
        public bool SearchBoxVisible
        {
            get { return _searchBoxVisible; }
            set { _searchBoxVisible = value; OnPropertyChanged("SearchBoxVisible"); }
        }

        private string _searchBoxText;
        public string SearchBoxText
        {
            get { return _searchBoxText; }
            set { _searchBoxText = value; OnPropertyChanged("SearchBoxText"); }
        }

        private string _toolbarInfoLabel;
        public string ToolbarInfoLabel
        {
            get { return _toolbarInfoLabel; }
            set { _toolbarInfoLabel = value; OnPropertyChanged("ToolbarInfoLabel"); }
        }

        private string _toolbarInfoSubLabel;
        public string ToolbarInfoSubLabel
        {
            get { return _toolbarInfoSubLabel; }
            set { _toolbarInfoSubLabel = value; OnPropertyChanged("ToolbarInfoSubLabel"); }
        }

        private string _sortName;
        public string SortName
        {
            get { return _sortName; }
            set { _sortName = value; OnPropertyChanged("SortName"); }
        }

        private bool _sortDirection;
        /// <summary>True for ascending.</summary>
        public bool SortDirection
        {
            get { return _sortDirection; }
            set { _sortDirection = value; OnPropertyChanged("SortDirection"); }
        }

        private bool _contentEnable = true;
        public bool ContentEnable
        {
            get { return _contentEnable; }
            set { _contentEnable = value; OnPropertyChanged("ContentEnable"); }
        }

        private bool _sideMenuEnable = true;
        public bool SideMenuEnable
        {
            get { return _sideMenuEnable; }
            set { _sideMenuEnable = value; OnPropertyChanged("SideMenuEnable"); }
        }

        private ObservableCollection<SideMenuItem> _sideMenuCollection;
        public ObservableCollection<SideMenuItem> SideMenuCollection
        {
            get { return _sideMenuCollection; }
            set { _sideMenuCollection = value; OnPropertyChanged("SideMenuCollection"); }
        }

        private bool _readOnlyMode;
        public virtual bool ReadOnlyMode
        {
            get { return _readOnlyMode; }
            set { _readOnlyMode = value; OnPropertyChanged("ReadOnlyMode"); }
        }

        private bool _userCancelProcess;
        /// <summary>Set when the user stopped the screen's operation.</summary>
        public bool UserCancelProcess
        {
            get { return _userCancelProcess; }
            set { _userCancelProcess = value; OnPropertyChanged("UserCancelProcess"); }
        }

        /// <summary>
        /// True when the screen shows results of a disk that is not connected (a loaded session
        /// whose source is absent): nothing can be read from the disk.
        /// </summary>
        public bool IsOffline
        {
            get { return NortaRo.DisksEnumerator.shared.selected == null; }
        }

        private ucFloatingNotification _offlineNotification;
        public ucFloatingNotification OfflineNotification
        {
            get { return _offlineNotification; }
            set { _offlineNotification = value; OnPropertyChanged("OfflineNotification"); }
        }

        private ucFloatingNotification _completeNotification;
        public ucFloatingNotification CompleteNotification
        {
            get { return _completeNotification; }
            set { _completeNotification = value; OnPropertyChanged("CompleteNotification"); }
        }

        /// <summary>The "unmount results" toolbar button, shared by every screen.</summary>
        public bool UnmountResultsButtonVisible
        {
            get { return MainToolbar.Instance.UnmountResultsButtonVisible; }
            set { MainToolbar.Instance.UnmountResultsButtonVisible = value; OnPropertyChanged("UnmountResultsButtonVisible"); }
        }

        private bool _splashViewVisible;
        /// <summary>The screen's introduction (splash) is shown instead of its content.</summary>
        public bool SplashViewVisible
        {
            get { return _splashViewVisible; }
            set { _splashViewVisible = value; OnPropertyChanged("SplashViewVisible"); }
        }

        /// <summary>The first-run "usage statistics" notification, while it is open.</summary>
        public ucFloatingNotification AppstatNotification
        {
            get { return Global.Instance.AppstatNotification; }
        }

        private bool _pauseProcess;
        /// <summary>The screen's process is paused.</summary>
        public bool PauseProcess
        {
            get { return _pauseProcess; }
            set { _pauseProcess = value; OnPropertyChanged("PauseProcess"); }
        }

        /// <summary>The side menu tree that shows SideMenuCollection (it registers itself).</summary>
        public DD.Views.SideBarTreeView SideBarTree { get; set; }

        /// <summary>The shared toolbar state.</summary>
        public MainToolbar MainToolbar
        {
            get { return MainToolbar.Instance; }
        }

        /// <summary>Width of the side bar in front of the toolbar's buttons.</summary>
        public double ToolBarLeftPadding
        {
            get { return MainToolbar.Instance.ToolBarLeftPadding; }
            set { MainToolbar.Instance.ToolBarLeftPadding = value; OnPropertyChanged("ToolBarLeftPadding"); }
        }

        /// <summary>The toolbar padding when this screen was made, to put back when it closes.</summary>
        public double ToolBarLeftPaddingStored { get; set; }

        public bool OverlayVisible
        {
            get { return Global.Instance.OverlayVisible; }
            set { Global.Instance.OverlayVisible = value; OnPropertyChanged("OverlayVisible"); }
        }

        public bool ProgressBarVisible
        {
            get { return Global.Instance.ProgressBarVisible; }
            set { Global.Instance.ProgressBarVisible = value; OnPropertyChanged("ProgressBarVisible"); }
        }

        public string ProgressCaption
        {
            get { return Global.Instance.ProgressCaption; }
            set { Global.Instance.ProgressCaption = value; OnPropertyChanged("ProgressCaption"); }
        }

        public bool WindowProgressVisible
        {
            get { return Global.Instance.WindowProgressVisible; }
            set { Global.Instance.WindowProgressVisible = value; OnPropertyChanged("WindowProgressVisible"); }
        }

        public bool WindowProgressIsIndeterminate
        {
            get { return Global.Instance.WindowProgressIsIndeterminate; }
            set { Global.Instance.WindowProgressIsIndeterminate = value; OnPropertyChanged("WindowProgressIsIndeterminate"); }
        }

        #endregion

        #region Screen life

        /// <summary>Refreshes the screen's state; by default its navigation buttons.</summary>
        public virtual void UpdateControls()
        {
            UpdateNaviControls();
        }

        /// <summary>Sets the toolbar and navigation buttons for this screen; subclasses enable theirs.</summary>
        public virtual void UpdateNaviControls()
        {
        }

        /// <summary>Called when another screen replaces this one.</summary>
        public virtual void WillClosingView()
        {
        }

        public virtual void WindowDeactivated(object sender, EventArgs e)
        {
        }

        public virtual void SideMenuSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
        }

        /// <summary>The main segmented control (results view switch) changed its selection.</summary>
        public virtual void MainSegmentedControlSelectionChanged(int selectedIndex, HandledEventArgs args)
        {
        }

        /// <summary>
        /// Lets the screen adapt a disk's context menu before the disk list does; a screen that
        /// did it all sets args.Handled.
        /// </summary>
        public virtual void ValidateContextMenu(System.Windows.Controls.ContextMenu menu, DiskInfoWrapper disk, HandledEventArgs args)
        {
        }

        #endregion

        #region Disks and scans

        public virtual void DiskEnumStart()
        {
        }

        public virtual void DiskEnumEnd()
        {
        }

        public virtual void DiskAdded(DiskInfoWrapper disk)
        {
        }

        public virtual void DiskRemoved(DiskInfoWrapper disk)
        {
        }

        public virtual void DiskChanged(DiskInfoWrapper disk)
        {
        }

        public virtual void ReloadDiskListAction()
        {
        }

        /// <summary>Scan progress; returning false stops the scan.</summary>
        public virtual bool OnScanProgress(NortaRo.Range range)
        {
            return true;
        }

        public virtual void OnScanComplete(string error)
        {
        }

        #endregion

        #region Commands (each screen overrides those it answers)

        public virtual void OKAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void MainAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SecondaryAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void CancelAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void StopAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void PauseAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SkipAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ResumeAction(object sender, HandledEventArgs args)
        {
        }

        /// <summary>
        /// Quit: a screen that must first stop or save something sets args.Handled (and puts
        /// cmdQuit into Global.FinalizationCommand); when nothing did, the program ends.
        /// </summary>
        public virtual void QuitAction(object sender, HandledEventArgs args)
        {
            if (args == null || args.Handled)
                return;
            args.Handled = true;
            (Application.Current as App)?.Quit();
        }

        public virtual void HomeAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void BackAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ForwardAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ResetAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void RestartAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ReloadAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SaveAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SearchAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SortAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void StartAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void LoadSessionAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void OpenSessionAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void OpenFileAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ViewLogAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void NotificationCloseAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void NotificationMainAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void SourceDisconnectedAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void InterruptCurrentOperation(object sender, HandledEventArgs args)
        {
        }

        public virtual void MountResultsAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ShowHexAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ShowPreviewAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void ClosePreviewAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void TableViewAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void IconViewAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void PlainViewAction(object sender, HandledEventArgs args)
        {
        }

        public virtual void StructViewAction(object sender, HandledEventArgs args)
        {
        }

        #endregion
    }
}
