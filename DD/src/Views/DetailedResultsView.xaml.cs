/*
 * Code-behind for a scan-results view that shows file-system objects either in a tree list
 * (FileListControl) or in an icon/table view (FileIconControl), with a docked preview panel, an
 * optional separate preview window, five filter controls and a context menu. It takes its
 * StorageResultViewModel from DataContext on first use and registers itself on it. The Loaded
 * handlers then wire this view's methods into the view model's actions (ApplySort, ResetFolders,
 * ShowPreview and others), so most reloads and preview changes come from the view model. Selection
 * changes from either list arrive in OnFileListSelectionChanged, which updates the docked panel or
 * the separate window, and the current selection is read from whichever list is visible. Showing
 * an item in Explorer may first need an asynchronous mount, so the requested item is kept until
 * the mount callback runs.
 */
using DD.classes;
using DD.Commands;
using DD.ViewModels;
using NortaRo;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Security.AccessControl;
using System.Windows.Controls.Primitives;
using DD.Resources.Strings;
using DD.UserControls;
using DD.classes;
using DiskDrill.GA;
using static NortaRo.Localizer;

namespace DD.Views
{
    public partial class DetailedResultsView : BaseView
    {
        /// <summary>
        /// Cached view model, filled on the first read of ViewModel rather than in the constructor,
        /// so the cast runs only once DataContext has been assigned; nothing clears it, so a later
        /// DataContext change is not picked up.
        /// </summary>
        StorageResultViewModel _viewModel;
        private StorageResultViewModel ViewModel
        {
            get
            {
                if (_viewModel == null)
                {
                    // Runs once per view: the cast throws if DataContext is not a
                    // StorageResultViewModel, and the back-reference lets the view model call into
                    // this view.
                    _viewModel = (StorageResultViewModel)DataContext;
                    _viewModel.DetailedResultsView = this;
                }
                return _viewModel;
            }
        }

        public DetailedResultsView()
        {
            InitializeComponent();

            // Both list controls share one context-menu handler and one selection handler; each
            // handler checks which control is visible before acting.
            this.FileIconControl.ContextMenuOpening += ListView_ContextMenuOpening;
            this.FileListControl.ContextMenuOpening += ListView_ContextMenuOpening;
            this.FileIconControl.OnFileListSelectionChanged += this.OnFileListSelectionChanged;
            this.FileListControl.OnFileListSelectionChanged += this.OnFileListSelectionChanged;
            // Undocking is allowed by default; setting IsOffline turns it off again.
            this.PreviewPanel.ShowWindowEnabled = true;
        }

        /// <summary>
        /// Passes straight through to the icon control's own ResetScroll flag; this view keeps no
        /// copy.
        /// </summary>
        public bool ResetScroll
        {
            get
            {
                return this.FileIconControl.ResetScroll;
            }
            set
            {
                this.FileIconControl.ResetScroll = value;

            }
        }

        bool isOffline;
        public bool IsOffline
        {
            get
            {
                return this.isOffline;
            }
            set
            {
                this.isOffline = value;
                // Offline mode hides the preview panel's separate-window option, and
                // PreviewPanel_OnUnfastenButtonClick also closes any open window while offline.
                this.PreviewPanel.ShowWindowEnabled = !this.isOffline;
            }
        }

        /// <summary>
        /// Null means no separate preview window is open; createPreviewWindow sets it, and
        /// UpdatePreviewWindow, the unfasten button and OnUnfastenClosing clear it after closing
        /// the window.
        /// </summary>
        PreviewWindow previewWindow { get; set; }

        /// <summary>
        /// Default reload always re-sorts; ApplySort relies on this.
        /// </summary>
        public void ReloadData()
        {
            this.ReloadData(true);
        }

        /// <summary>
        /// Selection handlers are detached first so that clearing the root and refreshing both
        /// lists does not raise selection events back into OnFileListSelectionChanged while the
        /// data is half rebuilt; they are attached again after the breadcrumb is set up.
        /// </summary>
        public void ReloadData(bool sort)
        {
            try
            {
                var t = ViewModel.SelectedItem;
                FileIconControl.OnFileListSelectionChanged -= this.OnFileListSelectionChanged;
                FileListControl.OnFileListSelectionChanged -= this.OnFileListSelectionChanged;

                // The tree gets whatever RootFolder returns after it has been set to null, not the
                // old root.
                ViewModel.RootFolder = null;
                this.FileListControl.RootNode = ViewModel.RootFolder;
                this.FileListControl.isNeedSort = sort;
                // A hidden tree is not reloaded here, only given its new root and sort flag.
                if (FileListControl.IsVisible) FileListControl.ReloadData();

                FileIconControl.PlainFiles = MainToolbar.Instance.PlainViewButtonChecked;
                // In folder (non-plain) mode, a provider folder with no children makes the icon
                // view fall back to the root path "\\" instead of keeping a path into an empty
                // tree.
                if (!FileIconControl.PlainFiles && ViewModel.ItemProvider != null && ViewModel.ItemProvider.Folder != null && ViewModel.ItemProvider.Folder.childrenCount == 0)
                {
                    ViewModel.CurrentPath = "\\";
                }
                FileIconControl.SetCurrentPath(ViewModel.CurrentPath);
                // Like the tree, the icon view refreshes only when visible; the sort flag is
                // passed through.
                if (FileIconControl.IsVisible)
                    FileIconControl.Refresh(sort);

                // Breadcrumb root shows the main folder group's title with the drive icon.
                FileIconControl.bcCurrentPath.RootFolderTitle = ViewModel.MainFolderGroup.Title;
                FileIconControl.bcCurrentPath.RootFolderIcon = DD.Properties.Resources.DriveIcon.ImageSourceFromBitmap();
                FileIconControl.OnFileListSelectionChanged += this.OnFileListSelectionChanged;
                FileListControl.OnFileListSelectionChanged += this.OnFileListSelectionChanged;
                // ExpandDeleted stays false until an expansion succeeds, so each reload retries
                // until the folder can be opened.
                if (!ViewModel.ExpandDeleted)
                {
                    ExpandDeletedFolder();
                }
            }
            catch (Exception ex)
            {
                if (NortaRo.Logger.IsVerbose)
                    NortaRo.Logger.Info("ResultView ReloadData exception: {0}", ex.ToString());
            }
        }

        public void SetChangeFirstLevelStyle(bool change)
        {
            FileListControl.lvFileList.ChangeFirstLevelStyle = change;
        }

        /// <summary>
        /// Expands the folder named by the localized string Default_aspx.msg3506, but only when the
        /// tree is visible in structure mode, the scanner is idle and the root has children; the
        /// outcome of ExpandFolder is stored, so a failed try is repeated later.
        /// </summary>
        public void ExpandDeletedFolder()
        {
            if (!ViewModel.ExpandDeleted &&
                ViewModel.RootFolder != null &&
                FileListControl.IsVisible &&
                ViewModel.StructViewButtonChecked &&
                !Scanner.shared.isBusy &&
                ViewModel.RootFolder.childrenCount > 0)
            {
                ViewModel.ExpandDeleted = ExpandFolder(Default_aspx.msg3506);
            }
        }

        /// <summary>
        /// Same conditions as ExpandDeletedFolder, plus both flags must still be false, so this
        /// folder (named by Default_aspx.msg2651) is never auto-expanded once the other one has
        /// been.
        /// </summary>
        public void ExpandReconstructedFolder()
        {
            if (!ViewModel.ExpandDeleted && !ViewModel.ExpandReconstructed &&
                ViewModel.RootFolder != null &&
                FileListControl.IsVisible &&
                ViewModel.StructViewButtonChecked &&
                !Scanner.shared.isBusy &&
                ViewModel.RootFolder.childrenCount > 0)
            {
                ViewModel.ExpandReconstructed = ExpandFolder(Default_aspx.msg2651);
            }
        }



        /// <summary>
        /// Detaches the root from both controls; the view model calls this through its ResetFolders
        /// action.
        /// </summary>
        public void ResetFolders()
        {
            FileListControl.RootNode = null;
            FileIconControl.RootNode = null;
        }

        /// <summary>
        /// The sort direction is encoded in the enum value itself: values above
        /// UserPreferences.SortCount count as descending, values up to and including it as
        /// ascending. With SortCount 5, for instance, value 5 sorts ascending and 6 descending.
        /// Both controls get the same sort, then the data is reloaded with sorting on.
        /// </summary>
        private void ApplySort()
        {
            FolderObjectSort sort = FSObjectBase.CurrentSort;
            ListSortDirection direction = ((int)sort > UserPreferences.SortCount ? ListSortDirection.Descending : ListSortDirection.Ascending);
            ViewModel.Sort = sort;
            // The view model keeps the direction as a bool, true meaning ascending.
            ViewModel.SortDirection = direction == ListSortDirection.Ascending;

            FileListControl.SetCurrentSort(sort, direction);
            FileIconControl.SetCurrentSort(sort, direction);
            FileListControl.isNeedSort = true;
            ReloadData();
            // Telemetry is sent after the reload, for the recovery-chance sort in either
            // direction.
            if(sort == FolderObjectSort.ByRecoveryChance || sort == FolderObjectSort.ByRecoveryChanceDesc)
            {
                DiskDrill.GA.Telemetry.SendRecoveryChancesSortUsed();
            }
        }

        /// <summary>
        /// The icon control wins if both are visible; when neither is visible an empty array is
        /// returned, never null.
        /// </summary>
        public AbstractFSObject[] SelectedItems
        {
            get
            {
                if (this.FileIconControl.IsVisible) return this.FileIconControl.SelectedItems;
                if (this.FileListControl.IsVisible) return this.FileListControl.SelectedItems;
                return Array.Empty<AbstractFSObject>();
            }
        }

        /// <summary>
        /// Loaded can fire more than once in WPF. Each delegate is set to null before the += so
        /// that a repeated Loaded leaves exactly one subscription from this view; this also drops
        /// any other subscriber on these delegates. Any exception here is swallowed silently.
        /// </summary>
        private void FileListControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                this.FileListControl.isNeedSort = true;
                ViewModel.ResetFolders = null;
                ViewModel.ResetFolders += new Action(this.ResetFolders);
                ViewModel.ApplySort = null;
                ViewModel.ApplySort += new Action(this.ApplySort);
                ViewModel.ResetFiltersAction = null;
                ViewModel.ResetFiltersAction += new Action(this.ResetFiltersAction);
                ViewModel.SetFilterControl = null;
                ViewModel.SetFilterControl += new EventHandler(this.SetFilterControl);
                this.FileListControl.OnShowPreview = null;
                this.FileListControl.OnShowPreview += new EventHandler(this.OnShowPreview);
                this.FileIconControl.OnShowPreview = null;
                this.FileIconControl.OnShowPreview += new EventHandler(this.OnShowPreview);
                this.FileListControl.OnColumnChanged = null;
                this.FileListControl.OnColumnChanged += new EventHandler(this.OnColumnChanged);
                
                // The first-level tree style is turned on only for the Custom scan type;
                // ValidateMenu reads this flag to choose a menu title.
                SetChangeFirstLevelStyle(SessionManager.shared.scanType == NortaRo.ScanType.Custom);

                FileListControl.ShowChances = ViewModel.IsRecoveryChancesVisible;
                ViewModel.ResultsViewModeChange();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Here -= before += removes an earlier copy of this same handler only (delegates compare
        /// by target and method), so other subscribers are kept.
        /// </summary>
        private void FileIconControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.FileIconControl.OnColumnChanged -= new EventHandler(this.OnColumnChanged);
            this.FileIconControl.OnColumnChanged += new EventHandler(this.OnColumnChanged);
            FileIconControl.ShowChances = ViewModel.IsRecoveryChancesVisible;
        }

        /// <summary>
        /// Only visible controls refresh their marks; the separate window, if open, updates its own
        /// mark display.
        /// </summary>
        public void MarkChanged()
        {
            if (FileListControl.IsVisible) FileListControl.MarkChanged();
            if (FileIconControl.IsVisible) FileIconControl.Refresh(true);
            if (previewWindow != null) previewWindow.panPreview.UpdateMark();
        }

        /// <summary>
        /// The sender is the item to preview, not a control; MenuPreview_Click relies on this.
        /// Senders that are not AbstractFSObject are ignored. A missing window is created, an
        /// existing one is brought to front, and then it shows the item.
        /// </summary>
        void OnShowPreview(object sender, EventArgs e)
        {
            if (sender == null) return;
            var item = (sender as AbstractFSObject);
            if (item != null)
            {
                if (previewWindow == null)
                {
                    createPreviewWindow();
                }
                else
                {
                    previewWindow.Activate();
                }

                UpdatePreviewWindow(item);
            }
        }

        /// <summary>
        /// Only the root's mark is set, ON for true and OFF for false; the root must not be null
        /// here.
        /// </summary>
        public void CheckAll(bool chk)
        {
            AbstractFolder rootNode = ViewModel.RootFolder;
            FSObjectMark mode = NortaRo.FSObjectMark.ON;
            if (!chk)
            {
                mode = NortaRo.FSObjectMark.OFF;
            }
            rootNode.mark = mode;
        }

        /// <summary>
        /// Index -1 clears selection in all three lists, then the docked preview is emptied.
        /// </summary>
        private void ResetSelection()
        {
            FileIconControl.lvFileListIcons.SelectedIndex = -1;
            FileIconControl.lvFileListTable.SelectedIndex = -1;
            FileListControl.lvFileList.SelectedIndex = -1;
            ResetPreview();
        }

        /// <summary>
        /// Selection and preview are cleared before the style changes so no stale item stays shown.
        /// Entering structure mode resets the tree's sort.
        /// </summary>
        public void ChangeViewMode(ResultsViewMode mode)
        {
            ResetSelection();
            FileIconControl.ChangeListViewStyle(mode);
            if(mode == ResultsViewMode.Structure)
            {
                FileListControl.SetCurrentSort();
            }
            // If the view filter's value is a ShowItem, the filter counts as active only when that
            // item has a value of its own; any other value leaves isActive as it was. The result
            // is then mirrored to the filter control.
            if (ViewFilter.FilterProperties.ObjectValue != null)
            {
                var show = ViewFilter.FilterProperties.ObjectValue as ShowItem;
                if (show != null) ViewFilter.FilterProperties.isActive =
                    show.ObjectValue != null;
            }
            ViewFilter.IsActive = ViewFilter.FilterProperties.isActive;
        }

        /// <summary>
        /// Returns whether the tree could expand the named folder; the expand methods store this
        /// result in the view model.
        /// </summary>
        public bool ExpandFolder(string folderName)
        {
            return FileListControl.lvFileList.ExpandFolder(folderName);
        }

        private void UpdatePreviewWindow()
        {
            UpdatePreviewWindow(ViewModel.SelectedItem);
        }

        /// <summary>
        /// Returns early only when there is neither a window nor an item. With no selected disk the
        /// window is closed and dropped. Otherwise the window shows the item, titled with its name,
        /// or with the text from Default_aspx.msg0067 when the item is null.
        /// </summary>
        private void UpdatePreviewWindow(AbstractFSObject item)
        {
            if(this.previewWindow == null && item == null) return;
            
            if (DisksEnumerator.shared.selected == null)
            {
                this.previewWindow.Close();
                this.previewWindow = null;
                return;
            }
            this.previewWindow.panPreview.ShowPreviewItem(item);
            if (item == null)
            {
                this.previewWindow.Title = Default_aspx.msg0067;
                return;
            }
            this.previewWindow.Title = item.Name;
        }

        /// <summary>
        /// Does nothing when the docked preview is already hidden.
        /// </summary>
        private void ClosePreview()
        {
            if (ViewModel.PreviewVisible)
            {
                ResetPreview();
                ViewModel.PreviewVisible = false;
            }
        }

        /// <summary>
        /// Clears and closes the current preview, then shows the panel's current item again; no-op
        /// when hidden.
        /// </summary>
        private void ReloadPreview()
        {
            if (ViewModel.PreviewVisible)
            {
                PreviewPanel.ResetPreview();
                PreviewPanel.PreviewControl.ClosePreview();
                PreviewPanel.ShowPreviewItem();
            }
        }

        /// <summary>
        /// Runs whether or not the panel is visible and leaves it showing the empty state.
        /// </summary>
        private void ResetPreview()
        {
            PreviewPanel.ResetPreview();
            PreviewPanel.PreviewControl.ClosePreview();
            PreviewPanel.ShowEmptyPreview();
        }

        /// <summary>
        /// Turns the docked preview on, then shows a summary for a multiple selection or the single
        /// current item otherwise.
        /// </summary>
        private void ShowPreview()
        {
            if (!ViewModel.PreviewVisible)
            {
                ViewModel.PreviewVisible = true;
            }
            if (ViewModel.PreviewVisible)
            {
                var items = SelectedItems;
                if (items == null) return;
                if (items.Count() > 1)
                {
                    ShowMultipleSelection(items);
                    return;
                }

                PreviewPanel.ShowPreviewItem();
            }
        }

        /// <summary>
        /// Counts and sums only non-null items and returns the last non-null one, or null if there
        /// is none. Three items of 10, 20 and 30 bytes give count 3 and size 60, formatted by
        /// StringFromSize, and the third item is returned. The count is put into the localized
        /// msg0802 format string.
        /// </summary>
        private AbstractFSObject ShowMultipleSelection(AbstractFSObject[] items)
        {
            ulong size = 0L;
            long count = 0;
            AbstractFSObject selectedItem = null;
            foreach (AbstractFSObject item in items)
            {
                if (item != null)
                {
                    size += item.size;
                    count++;
                    selectedItem = item;
                }
            }
            string totalCount = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg0802"), count);
            PreviewPanel.MultiSelectPreview(totalCount, size.StringFromSize());
            return selectedItem;
        }

        /// <summary>
        /// Loaded can repeat; -= before += keeps one subscription of each method. Exceptions are
        /// swallowed.
        /// </summary>
        private void PreviewPanel_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                ViewModel.ShowPreview -= new Action(this.ShowPreview);
                ViewModel.ShowPreview += new Action(this.ShowPreview);
                ViewModel.ClosePreview -= new Action(this.ClosePreview);
                ViewModel.ClosePreview += new Action(this.ClosePreview);
                ViewModel.ResetPreview -= new Action(this.ResetPreview);
                ViewModel.ResetPreview += new Action(this.ResetPreview);
                ViewModel.ReloadPreview -= new Action(this.ReloadPreview);
                ViewModel.ReloadPreview += new Action(this.ReloadPreview);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The tree's preview item is reset as well, so the closed panel does not come back with
        /// it.
        /// </summary>
        private void PreviewPanel_OnCloseButtonClick(object sender, EventArgs e)
        {
            FileListControl.ResetPreviewItem();

            ViewModel.PreviewVisible = false;
            PreviewPanel.ShowEmptyPreview();
        }

        /// <summary>
        /// The window is owned by the main window, hides the info section and runs in
        /// separate-window mode. Its navigation-key and closing events are hooked before it is
        /// shown.
        /// </summary>
        void createPreviewWindow()
        {
            this.previewWindow = new PreviewWindow();
            this.previewWindow.Owner = Global.Instance.MainWindow;
            this.previewWindow.panPreview.IsInfoVisible = false;
            this.previewWindow.panPreview.IsSeparateWindow = true;
            previewWindow.OnNavigationKeyEvent += OnPreviewNavigationKeyEvent;
            this.previewWindow.OnUnfastenClosing += OnUnfastenClosing;
            this.previewWindow.ShowWindow();
            this.previewWindow.ChangePinWindow();
        }

        /// <summary>
        /// While offline the button only closes an existing window. Otherwise the window is created
        /// or brought to front and shows the view model's current selection.
        /// </summary>
        private void PreviewPanel_OnUnfastenButtonClick(object sender, EventArgs e)
        {
            if (IsOffline == true)
            {
                if (this.previewWindow != null)
                {
                    this.previewWindow.Close();
                    this.previewWindow = null;
                }
                return;
            }
            if (this.previewWindow == null)
            {
                createPreviewWindow();
            }
            else
            {
                this.previewWindow.Activate();
            }

            UpdatePreviewWindow();
        }

        /// <summary>
        /// A visible panel gets a 270-pixel minimum, and the column width is reset to that minimum
        /// on every toggle, so showing the panel always starts at 270 pixels and hiding it
        /// collapses the column to 0.
        /// </summary>
        private void PreviewPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.PreviewColumn.MinWidth = (bool)e.NewValue ? 270 : 0;
            this.PreviewColumn.Width = new GridLength(this.PreviewColumn.MinWidth);
        }

        /// <summary>
        /// Closing is deferred through the dispatcher so the event that raised this handler
        /// finishes before the window is closed. Both handlers are removed first, so a further
        /// OnUnfastenClosing raised during Close finds no subscriber here.
        /// </summary>
        void OnUnfastenClosing(object sender, EventArgs e)
        {
            Action act = () =>
            {
                if (this.previewWindow != null)
                {
                    this.previewWindow.OnUnfastenClosing -= OnUnfastenClosing;
                    previewWindow.OnNavigationKeyEvent -= OnPreviewNavigationKeyEvent;
                    if (this.previewWindow != null)
                    {
                        this.previewWindow.Close();
                        this.previewWindow = null;
                    }

                }
                return;
            };

            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, act);
        }
        /// <summary>
        /// Arrow keys pressed in the separate preview window move the selection in the main view;
        /// the resulting selection change then updates the window through
        /// OnFileListSelectionChanged. If both controls are visible, both branches run.
        /// </summary>
        void OnPreviewNavigationKeyEvent(object sender, EventArgs e)
        {
            try
            {
                if (e is KeyEventArgs)
                {
                    var ke = (KeyEventArgs)e;

                    if (FileListControl.IsVisible)
                    {
                        int size = this.FileListControl.lvFileList.Items.Count;
                        var selectedItem = FileListControl.lvFileList.SelectedNode;
                        // Keys are ignored in the tree when no node is selected.
                        if (FileListControl.lvFileList.SelectedNode == null || selectedItem == null) return;
                        switch (ke.Key)
                        {
                            case Key.Left:
                                // Left and Right collapse or expand the selected node, and only
                                // nodes that can expand.
                                if (selectedItem.IsExpandable)
                                    selectedItem.IsExpanded = false;
                                break;
                            case Key.Right:
                                if (selectedItem.IsExpandable)
                                    selectedItem.IsExpanded = true;
                                break;
                            case Key.Down:
                                {
                                    // Up and Down move by one row within bounds and scroll the new
                                    // item into view.
                                    if (this.FileListControl.lvFileList.SelectedIndex < size - 1)
                                    {
                                        this.FileListControl.lvFileList.SelectedIndex++;
                                        FileListControl.lvFileList.ScrollIntoView(FileListControl.lvFileList.SelectedItem);
                                    }
                                    break;
                                }
                            case Key.Up:
                                {
                                    if (this.FileListControl.lvFileList.SelectedIndex > 0)
                                    {
                                        this.FileListControl.lvFileList.SelectedIndex--;
                                        FileListControl.lvFileList.ScrollIntoView(this.FileListControl.lvFileList.SelectedItem);
                                    }
                                    break;
                                }
                        }
                    }
                    if (this.FileIconControl.IsVisible)
                    {
                        if (FileIconControl.lvFileListIcons.IsVisible)
                        {
                            // In the icon grid Up and Down jump by one row of ChildrensPerRow
                            // items, clamped to the list. With 4 per row, 9 items and position 6,
                            // Down gives 10, clamped to 8, and Up gives 2. With no selection
                            // (position -1), Down gives 3.
                            int rowsize = this.FileIconControl.WrapPanel.ChildrensPerRow;
                            int pos = this.FileIconControl.lvFileListIcons.SelectedIndex;
                            int size = this.FileIconControl.lvFileListIcons.Items.Count;

                            switch (ke.Key)
                            {
                                case Key.Up:
                                    {
                                        pos -= rowsize;
                                        if (pos < 0) pos = 0;
                                        if (this.FileIconControl.WrapPanel != null) this.FileIconControl.WrapPanel.LineUp();
                                        break;
                                    }
                                case Key.Down:
                                    {
                                        pos += rowsize;
                                        if (pos >= size) pos = size - 1;
                                        if (this.FileIconControl.WrapPanel != null) this.FileIconControl.WrapPanel.LineDown();
                                        break;
                                    }
                                case Key.Right:
                                    {
                                        // Left and Right move by one within the list.
                                        if (pos < (size - 1)) pos++;
                                        break;
                                    }
                                case Key.Left:
                                    {
                                        if (pos > 0) pos--;
                                        break;
                                    }
                            }
                            // Written for every key, even unhandled ones, which keep the same
                            // position.
                            FileIconControl.lvFileListIcons.SelectedIndex = pos;
                        }
                        else
                        {
                            switch (ke.Key)
                            {
                                // The table layout of the icon control moves by one row at a time,
                                // like the tree.
                                case Key.Up:
                                {
                                    if (this.FileIconControl.lvFileListTable.SelectedIndex > 0)
                                    {
                                        this.FileIconControl.lvFileListTable.SelectedIndex--;
                                        this.FileIconControl.lvFileListTable.ScrollIntoView(FileIconControl.lvFileListTable.SelectedItem);
                                    }
                                    break;
                                }
                                case Key.Down:
                                {
                                    if (this.FileIconControl.lvFileListTable.SelectedIndex < this.FileIconControl.lvFileListTable.Items.Count - 1)
                                    {
                                        this.FileIconControl.lvFileListTable.SelectedIndex++;
                                        this.FileIconControl.lvFileListTable.ScrollIntoView(FileIconControl.lvFileListTable.SelectedItem);
                                    }
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Only the message is logged in verbose mode, not the full exception.
                Logger.Info("OnPreviewNavigationKeyEvent exception");
                if (NortaRo.Logger.IsVerbose) Logger.Info(err.Message);
            }
        }

        /// <summary>
        /// Only writes a log line; filters are applied through ApplyFilterAction.
        /// </summary>
        private void ApplyFiltersAction(object sender, EventArgs e)
        {
            Logger.Info("ApplyFiltersAction");
        }

        /// <summary>
        /// Resets all five filter controls; the view model calls this through ResetFiltersAction.
        /// </summary>
        private void ResetFiltersAction()
        {
            this.ViewFilter.ResetFilter();
            this.TypeFilter.ResetFilter();
            this.SizeFilter.ResetFilter();
            this.DateFilter.ResetFilter();
            this.ChancesFilter.ResetFilter();
        }

        /// <summary>
        /// Unchecks the filters button in the view model.
        /// </summary>
        private void CloseFiltersAction(object sender, EventArgs e)
        {
            ViewModel.FiltersButtonChecked = false;
        }

        /// <summary>
        /// The sender must be a FilterBaseView. Its title and active state are copied to the filter
        /// button before the view model applies the properties.
        /// </summary>
        public void ApplyFilterAction(object sender, EventArgs e)
        {
            var filterControl = (sender as FilterBaseView);
            filterControl.FilterControl.IsActive = filterControl.FilterProperties.isActive;
            filterControl.FilterControl.Title = filterControl.FilterProperties.FilterTitle;
            ViewModel.ApplyFilter(filterControl.FilterProperties);
        }

        /// <summary>
        /// Hands the filter's properties to the view model to undo pending changes.
        /// </summary>
        public void CancelFilterAction(object sender, EventArgs e)
        {
            var filterControl = (sender as FilterBaseView);
            ViewModel.CancelFilter(filterControl.FilterProperties);
        }

        /// <summary>
        /// The filter content resets its own controls before the view model resets the stored
        /// properties.
        /// </summary>
        public void ResetFilterAction(object sender, EventArgs e)
        {
            var filterControl = (sender as FilterBaseView);
            filterControl.FilterControl.CustomContent.ResetAction(sender, e);
            ViewModel.ResetFilter(filterControl.FilterProperties);
        }

        /// <summary>
        /// The content is rebuilt from the view model's properties on every Loaded, and -= before
        /// += keeps one subscription per handler. Only this filter shows a drop arrow.
        /// </summary>
        private void ViewFilter_Loaded(object sender, RoutedEventArgs e)
        {
            ViewFilter.CustomContent = new FilterShow(ViewModel.FilterViewProperties);
            ViewFilter.CustomContent.FilterControl = ViewFilter;
            ViewFilter.CustomContent.Init();
            ViewFilter.ApplyFilterAction -= ApplyFilterAction;
            ViewFilter.CancelFilterAction -= CancelFilterAction;
            ViewFilter.ResetFilterAction -= ResetFilterAction;
            ViewFilter.ApplyFilterAction += ApplyFilterAction;
            ViewFilter.CancelFilterAction += CancelFilterAction;
            ViewFilter.ResetFilterAction += ResetFilterAction;
            ViewFilter.ShowDropArrow = true;
        }

        /// <summary>
        /// The type filter also gets the scan type, so its content can depend on it.
        /// </summary>
        private void TypeFilter_Loaded(object sender, RoutedEventArgs e)
        {
            TypeFilter.CustomContent = new FilterType(ViewModel.FilterTypeProperties, ViewModel.TypeOfScan);
            TypeFilter.CustomContent.FilterControl = TypeFilter;
            TypeFilter.CustomContent.Init();
            TypeFilter.ApplyFilterAction -= ApplyFilterAction;
            TypeFilter.CancelFilterAction -= CancelFilterAction;
            TypeFilter.ResetFilterAction -= ResetFilterAction;
            TypeFilter.ApplyFilterAction += ApplyFilterAction;
            TypeFilter.CancelFilterAction += CancelFilterAction;
            TypeFilter.ResetFilterAction += ResetFilterAction;
        }

        /// <summary>
        /// Same wiring as the other filters, built from the size properties.
        /// </summary>
        private void SizeFilter_Loaded(object sender, RoutedEventArgs e)
        {
            SizeFilter.CustomContent = new FilterSize(ViewModel.FilterSizeProperties);
            SizeFilter.CustomContent.FilterControl = SizeFilter;
            SizeFilter.CustomContent.Init();
            SizeFilter.ApplyFilterAction -= ApplyFilterAction;
            SizeFilter.ApplyFilterAction += ApplyFilterAction;
            SizeFilter.CancelFilterAction -= CancelFilterAction;
            SizeFilter.CancelFilterAction += CancelFilterAction;
            SizeFilter.ResetFilterAction -= ResetFilterAction;
            SizeFilter.ResetFilterAction += ResetFilterAction;
        }

        /// <summary>
        /// Same wiring, built from the date properties.
        /// </summary>
        private void DateFilter_Loaded(object sender, RoutedEventArgs e)
        {
            DateFilter.CustomContent = new FilterDate(ViewModel.FilterDateProperties);
            DateFilter.CustomContent.FilterControl = DateFilter;
            DateFilter.CustomContent.Init();
            DateFilter.ApplyFilterAction -= ApplyFilterAction;
            DateFilter.ApplyFilterAction += ApplyFilterAction;
            DateFilter.CancelFilterAction -= CancelFilterAction;
            DateFilter.CancelFilterAction += CancelFilterAction;
            DateFilter.ResetFilterAction -= ResetFilterAction;
            DateFilter.ResetFilterAction += ResetFilterAction;
        }

        /// <summary>
        /// Same wiring, built from the recovery-chance properties.
        /// </summary>
        private void ChancesFilter_Loaded(object sender, RoutedEventArgs e)
        {
            ChancesFilter.CustomContent = new FilterChances(ViewModel.FilterChanceProperties);
            ChancesFilter.CustomContent.FilterControl = ChancesFilter;
            ChancesFilter.CustomContent.Init();
            ChancesFilter.ApplyFilterAction -= ApplyFilterAction;
            ChancesFilter.CancelFilterAction -= CancelFilterAction;
            ChancesFilter.ResetFilterAction -= ResetFilterAction;
            ChancesFilter.ApplyFilterAction += ApplyFilterAction;
            ChancesFilter.CancelFilterAction += CancelFilterAction;
            ChancesFilter.ResetFilterAction += ResetFilterAction;
        }

        /// <summary>
        /// The sender must be a FilterObject; only file-type mode re-initialises the type filter's
        /// content.
        /// </summary>
        private void SetFilterControl(object sender, EventArgs e)
        {
            if (((FilterObject)sender).mode == FilterMode.fmFileType) TypeFilter.CustomContent.Init();
        }

        /// <summary>
        /// Unlike SelectedItems, the tree takes precedence here when both controls are visible,
        /// because its check runs last. Nothing is marked for an empty selection.
        /// </summary>
        private void MenuMarkGroup_Click(object sender, RoutedEventArgs e)
        {
            AbstractFSObject[] items = null;

            if (FileIconControl.IsVisible) items = FileIconControl.SelectedItems;
            if (FileListControl.IsVisible) items = FileListControl.SelectedItems;

            if (items != null && items.Length > 0)
            {
                SessionManager.shared.SetMark(items, true);
            }
        }

        /// <summary>
        /// Marks or clears everything through the root; nothing happens without a root.
        /// </summary>
        private void MenuMarkAll_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.RootFolder != null) ViewModel.RootFolder.Mark = true;
        }

        private void MenuMarkNotRecovered_Click(object sender, RoutedEventArgs e)
        {
            SessionManager.shared.checkOnlyUnrecovered();
        }

        private void MenuClearAll_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.RootFolder != null) ViewModel.RootFolder.Mark = false;
        }

        /// <summary>
        /// When SessionManager reports zero selectedFiles, the current item is marked so the
        /// recovery command has something to work on; then the main command runs either way.
        /// </summary>
        private void MenuRecover_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedItem != null && SessionManager.shared.selectedFiles == 0)
            {
                ViewModel.SelectedItem.Mark = true;
            }
            Global.Instance.MainCommand.Execute(MainCommands.cmdMain);
        }

        /// <summary>
        /// Needs activation, otherwise a limit alert is shown. If the session is already mounted
        /// the item is shown at once; otherwise it is remembered, the mount button is disabled with
        /// the Default_aspx.msg2961 title, and mounting starts, with SessionMountCompleteCallback
        /// finishing the request.
        /// </summary>
        private void MenuExplorer_Click(object sender, RoutedEventArgs e)
        {
            if (!ActivationHelper.IsActivated)
            {
                (Application.Current as App).ShowLimitAlert();
                return;
            }
            if (Mounter.shared.sessionMountPath != null)
            {
                ShowInExplorer(ViewModel.SelectedItem);
            }
            else
            {
                showInExplorerObject = ViewModel.SelectedItem;
                Mounter.shared.sessionMountCompleteCallback = new RawCallback(this.SessionMountCompleteCallback);
                ViewModel.MountResultsButtonEnable = false;
                ViewModel.MountResultsButtonTitle = Default_aspx.msg2961;
                Mounter.shared.mountSession();
            }
        }

        /// <summary>
        /// Leading separators are stripped because Path.Combine returns the second path alone when
        /// it is rooted; "\\dir\\a.jpg" under "X:\\" then becomes "X:\\dir\\a.jpg".
        /// </summary>
        private void ShowInExplorer(AbstractFSObject item)
        {
            if (item == null) return;
            string fileName = item.fileName.TrimStart(Path.DirectorySeparatorChar);
            string path = Path.Combine(Mounter.shared.sessionMountPath, fileName);
            Utils.SelectInExplorer(path);
        }

        /// <summary>
        /// Item waiting for the session mount; set by MenuExplorer_Click and cleared by the mount
        /// callback.
        /// </summary>
        AbstractFSObject showInExplorerObject = null;

        /// <summary>
        /// Restores the mount button with the Default_aspx.msg2960 title and shows the unmount
        /// button only if this view disabled it, then opens the pending item. The callback and
        /// pending item are cleared, so one mount serves one request.
        /// </summary>
        private void SessionMountCompleteCallback()
        {
            if (!ViewModel.MountResultsButtonEnable)
            {
                ViewModel.MountResultsButtonEnable = true;
                ViewModel.MountResultsButtonTitle = Default_aspx.msg2960;
                ViewModel.UnmountResultsButtonVisible = true;
            }
            ShowInExplorer(showInExplorerObject);
            Mounter.shared.sessionMountCompleteCallback = null;
            showInExplorerObject = null;
        }

        /// <summary>
        /// The selected item is passed as sender because OnShowPreview reads the item from there.
        /// </summary>
        private void MenuPreview_Click(object sender, RoutedEventArgs e)
        {
            OnShowPreview(ViewModel.SelectedItem, e);
        }

        /// <summary>
        /// Hex view only applies to files; folders and other objects are ignored.
        /// </summary>
        private void MenuHexview_Click(object sender, RoutedEventArgs e)
        {
            if (ViewModel.SelectedItem != null)
            {
                AbstractFile item = ViewModel.SelectedItem as AbstractFile;
                if (item != null)
                {
                    Utils.ShowHexView(item);
                }
            }
        }

        /// <summary>
        /// Checks the Visibility property rather than IsVisible. For the icon control, the icon
        /// list or the table is validated, whichever is shown.
        /// </summary>
        private void ListView_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (FileListControl.Visibility == Visibility.Visible)
            {
                ValidateMenu(this.FileListControl.ContextMenu, this.FileListControl.lvFileList);
            }
            if (FileIconControl.Visibility == Visibility.Visible)
            {
                var fileIcon = FileIconControl.lvFileListIcons.IsVisible ? FileIconControl.lvFileListIcons : FileIconControl.lvFileListTable;
                ValidateMenu(this.FileIconControl.ContextMenu, fileIcon);
            }
        }

        /// <summary>
        /// Each item starts disabled and stays so offline or when the root is missing or empty. The
        /// Tag is an index: 0 and 2 are always enabled, 1 needs a non-zero selectedFiles count, 7
        /// is always enabled, index 3 is never enabled, and 4 and up depend on the list's
        /// selection. A missing Tag converts to 0. Last, no selected disk disables every item.
        /// </summary>
        private void ValidateMenu(ContextMenu menu, ListView sender)
        {
            foreach (var menuItem in menu.Items)
            {
                MenuItem item = menuItem as MenuItem;
                if (item != null)
                {
                    item.IsEnabled = false;
                    if (!ViewModel.IsOffline)
                    {
                        if (ViewModel.RootFolder != null && ViewModel.RootFolder.allCount != 0)
                        {
                            int index = Convert.ToInt32(item.Tag);
                            if (index == 0) item.IsEnabled = true; /* mark all */
                            if (index == 1 && SessionManager.shared.selectedFiles > 0) item.IsEnabled = true; /* mark group */
                            if (index == 2) item.IsEnabled = true; /* mark notrecovered */

                            // Items from index 4 upward are shown again here, undoing an earlier
                            // collapse; folders and unresolved selections start disabled.
                            if (index >= 4 && sender.SelectedIndex >= 0) 
                            {
                                AbstractFSObject item_in = null;
                                // The selected entry is either the object itself or a TreeNode
                                // holding it in Tag.
                                if (sender.SelectedItem is AbstractFSObject)
                                {
                                    item_in = sender.SelectedItem as AbstractFSObject;
                                } 
                                if (sender.SelectedItem is TreeNode)
                                {
                                    item_in = (sender.SelectedItem as TreeNode).Tag as AbstractFSObject;
                                }
                                item.Visibility = Visibility.Visible;
                                if (item_in == null || item_in.IsFolder) item.IsEnabled = false;
                                else
                                {
                                    item.IsEnabled = true;                                  
                                    if (index == 5 && !item_in.IsFolder) item.IsEnabled = item_in.AllowHexView; /* hexedit */
                                }
                                
                                // Preview follows the item's own AllowPreview and show-in-Explorer
                                // is enabled for any resolved item, both overriding the folder
                                // rule above.
                                if (index == 4 && item_in != null) item.IsEnabled = item_in.AllowPreview; /* preview file */
                                if(index == 9 && item_in != null) item.IsEnabled = true; /* show in explorer*/
                                // With more than one selected item, preview, hex view and
                                // show-in-Explorer are disabled and hidden.
                                if ((index == 4 || index == 5 || index == 9)
                                    && SelectedItems.Count() > 1)
                                {
                                    item.IsEnabled = false; /* explorer / preview / hexview disabled for multiselection*/
                                    item.Visibility = Visibility.Collapsed;
                                }

                                // Item 6 is always enabled for a resolved item. Its header is the
                                // localized msg0297 text, or msg2964 filled with the item's label
                                // for a level-0 item in the tree when the first-level style is on.
                                if(index == 6 && item_in != null)
                                {
                                    item.Visibility = Visibility.Visible;
                                    item.IsEnabled = true;
                                    var title = LocalizeString.Invoke("msg0297");
                                    if (item_in != null && sender == this.FileListControl.lvFileList && this.FileListControl.lvFileList.ChangeFirstLevelStyle &&
                                        item_in.Level == 0)
                                    {
                                        title = AT.MIN.Tools.sprintf(LocalizeString.Invoke("msg2964"), item_in.Label);
                                    }
                                    item.Header = title;
                                }
                            }
                            if (index == 7) item.IsEnabled = true;
                            if (DisksEnumerator.shared.selected == null) item.IsEnabled = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A multiple selection shows the summary; with the separate window open, the last selected
        /// item becomes the view model's SelectedItem so the window has something to show. A single
        /// selection refreshes the docked panel only if it is visible. In both cases an open window
        /// follows SelectedItem.
        /// </summary>
        private void OnFileListSelectionChanged(object sender, EventArgs e)
        {
            var items  = SelectedItems;
            if (items == null) return;

            if (items.Count() > 1)
            {
                AbstractFSObject selectedItem = ShowMultipleSelection(items);
                if (previewWindow != null)
                {
                    ViewModel.SelectedItem = selectedItem;
                }
            }
            else
            {
                if (ViewModel.PreviewVisible)
                {
                    PreviewPanel.ShowPreviewItem();
                }
            }
            if (previewWindow != null && ViewModel.SelectedItem != null)
            {
                UpdatePreviewWindow();
            }
        }

        /// <summary>
        /// Keeps column widths in step between the two controls: a change in the tree is passed to
        /// the icon control's table, and a change in the icon control to the tree, each time
        /// handing both grid views to the receiving list's SetColumnsSize.
        /// </summary>
        void OnColumnChanged(object sender, EventArgs e)
        {
            var gviewIconTo = sender as ucTreeListView;
            if( gviewIconTo != null)
            {
                FileIconControl.lvFileListTable.SetColumnsSize(gviewIconTo.gvFileList, FileIconControl.gvFileList);
            }
            var gviewTableTo = sender as ucIconsListView;
            if (gviewTableTo != null)
            {
                FileListControl.lvFileList.SetColumnsSize(gviewTableTo.gvFileList, FileListControl.gvFileList);
            }
        }

        private void FileListControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Size changes from a hidden control are ignored entirely, including the forward to
            // the view model.
            if (sender is ucIconsListView && !FileIconControl.IsVisible) return;
            if (sender is ucTreeListView && !FileListControl.IsVisible) return;
            
            if (e.WidthChanged && MainToolbar.Instance.PreviewVisible)
            {
                // When the list narrows to 500 or less while the preview is wider than 270, the
                // preview gives up the lost width: a 400-wide preview with the list at 480 becomes
                // 380. At exactly 450 the preview takes the rest of the view instead, so a
                // 1000-wide view gives 550. That width also becomes the maximum.
                if (e.NewSize.Width <= 500 && PreviewColumn.ActualWidth > 270)
                {
                    var nw = (e.NewSize.Width != 450) ? PreviewColumn.ActualWidth - (500 - e.NewSize.Width) : (base.ActualWidth - e.NewSize.Width);
                    PreviewColumn.Width = new GridLength(nw);
                    PreviewPanel.MaxWidth = PreviewColumn.MaxWidth = nw;
                }
                else if (e.NewSize.Width > 500 && PreviewColumn.MaxWidth < 600)
                {
                    PreviewPanel.MaxWidth = PreviewColumn.MaxWidth = 600;
                }
            }
            ViewModel.FileListControl_SizeChanged(this, e);
        }

        /// <summary>
        /// Hooks the placement callback onto the template's "Popup" part once; the null check stops
        /// it being added on every mouse enter. WPF only calls it when the popup's Placement is
        /// Custom.
        /// </summary>
        private void ComboBox_MouseEnter(object sender, MouseEventArgs e)
        {
            var cbc = (ComboBox)sender;
            var pup = (cbc.Template.FindName("Popup", cbc) as Popup);
            if (pup != null && pup.CustomPopupPlacementCallback == null)
                pup.CustomPopupPlacementCallback += new CustomPopupPlacementCallback(popupFix);
        }

        /// <summary>
        /// The incoming point is ignored: the popup sits just below the target with its right edge
        /// aligned to the target's right edge, shifted 4 more pixels right for targets wider than
        /// 44. A 150-wide popup under a 100x20 target gets (-46, 20).
        /// </summary>
        private CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
        {
            p.Y = targetSize.Height;
            p.X = popupSize.Width * -1;
            p.X += targetSize.Width;
            if (targetSize.Width > 44)
                p.X += 4;

            return new CustomPopupPlacement[] { new CustomPopupPlacement(p, PopupPrimaryAxis.Horizontal) };
        }
    }
}
