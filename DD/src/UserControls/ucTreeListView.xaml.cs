/*
 * Code-behind for a WPF user control that shows a file and folder tree in a tree list (lvFileList)
 * with grid columns (gvFileList). ReloadData and MarkChanged rebuild or reset the rows and wrap
 * that work in SaveSelectedState and RestoreSelectedState, so the user keeps their place. The
 * header check box mirrors RootNode.Mark and writes marks back to it, and the Space key toggles
 * marks on the selected items through SessionManager. Column header clicks drive sorting and save
 * the chosen index, and thumb drags resize columns and then raise OnColumnChanged. Preview and hex
 * buttons inside rows send the row's content to OnShowPreview or to the view model.
 */
#nullable enable
using DD.classes;
using DD.Views;
using DD.ViewModels;
using NortaRo;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace DD.UserControls
{
    public partial class ucTreeListView : BaseView
    {

        public EventHandler? OnSortChanged;
        /// <summary>
        /// OnShowPreview receives the clicked row's container content as its sender, along with a
        /// new HandledEventArgs. OnResetPreview is raised with null sender and args when the saved
        /// selection cannot be found after a rebuild.
        /// </summary>
        public EventHandler OnShowPreview;
        public EventHandler OnResetPreview;
        public event EventHandler? OnFileListSelectionChanged;
        public EventHandler OnColumnChanged;

        /// <summary>
        /// Holds the selection captured by SaveSelectedState. selectedPath keeps the last fileName
        /// even after selectedItem is cleared, but RestoreSelectedState only reads it while
        /// selectedItem is non-null.
        /// </summary>
        private AbstractFSObject selectedItem;
        private string selectedPath = "";

        /// <summary>
        /// Vertical scroll position saved before ReloadData replaces the model and put back
        /// afterwards.
        /// </summary>
        private double vOffset { get; set; }

        /// <summary>
        /// Dependency property callback. It calls ReadOnlyModeChanged only when the new value
        /// differs from the list's current mode, then always copies the value to lvFileList so the
        /// two stay in step.
        /// </summary>
        private static void OnReadOnlyModeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ucTreeListView ctrl = (ucTreeListView)obj;
            var readOnlyMode = (bool)e.NewValue;
            if (readOnlyMode != ctrl.lvFileList.ReadOnlyMode)
            {
                ctrl.ReadOnlyModeChanged();
            }
            ctrl.lvFileList.ReadOnlyMode = readOnlyMode;
        }

        public bool ReadOnlyMode
        {
            get { return (bool)GetValue(ReadOnlyModeProperty); }
            set
            {
                // Bindings and styles set the dependency property directly and skip this wrapper,
                // so only code that assigns through this property raises the extra
                // OnPropertyChanged notification.
                SetValue(ReadOnlyModeProperty, value);
                OnPropertyChanged("ReadOnlyMode");
            }
        }

        public static DependencyProperty ReadOnlyModeProperty = DependencyProperty.Register("ReadOnlyMode", typeof(bool), typeof(ucTreeListView), new PropertyMetadata(OnReadOnlyModeChanged));

        private StorageResultViewModel _viewModel;
        /// <summary>
        /// Cast from DataContext on first use and then cached; a later DataContext change is not
        /// picked up, and a DataContext of another type makes the cast throw.
        /// </summary>
        private StorageResultViewModel ViewModel => _viewModel ??= (StorageResultViewModel)DataContext;

        /// <summary>
        /// Closes an open context menu and clears prevSelected, the same reset that
        /// ResetPreviewItem performs.
        /// </summary>
        public void ReadOnlyModeChanged()
        {
            if (ContextMenu != null && ContextMenu.IsOpen)
            {
                ContextMenu.IsOpen = false;
            }
            prevSelected = null;
        }

        public bool PlainFiles { get; set; } = false;

        public bool isNeedSort { get; set; } = false;

        public bool isFirstSelect { get; set; } = false;

        public bool isFirstResize { get; set; }

        public bool isFirstExpand { get; set; } = false;

        public bool isFirstShowResults { get; set; }

        public bool NoResizeColums { get; set; } = false;

        public AbstractFSObject RootFolder
        {
            get
            {
                // Asks SessionManager afresh on every read; nothing is cached here.
                return SessionManager.shared.structuredFiles();
            }
        }

        private AbstractFSObject _rootNode;
        /// <summary>
        /// Falls back to RootFolder lazily when empty, so assigning null makes the next read fetch
        /// from SessionManager again. Assigning a non-null value refreshes the header check box.
        /// </summary>
        public AbstractFSObject RootNode
        {
            get
            {
                if (_rootNode is null)
                {
                    _rootNode = RootFolder;
                }
                return _rootNode;
            }
            set
            {
                _rootNode = value;
                if (value != null)
                {
                    UpdateHeaderCheckBoxState();
                }
            }
        }

        /// <summary>
        /// The scroll offset and selection are captured before the model is replaced, because
        /// ReloadTree builds new TreeNode instances. Selection is then found again by path, not by
        /// the old node. scrollViewer can be null before the template is applied, so both uses are
        /// guarded.
        /// </summary>
        public void ReloadData()
        {
            if (lvFileList.scrollViewer != null)
            {
                vOffset = lvFileList.scrollViewer.VerticalOffset;
            }

            SaveSelectedState();
            var rootFolder = (AbstractFolder)RootNode;
            lvFileList.Model = new FileItemModel(RootNode, isNeedSort);
            lvFileList.ReloadTree();
            if (lvFileList.scrollViewer != null)
            {
                lvFileList.scrollViewer.ScrollToVerticalOffset(vOffset);
            }
            RestoreSelectedState();
        }

        /// <summary>
        /// Saves only the primary SelectedItem; the rest of a multi-selection is not kept. Each
        /// row's Tag carries its AbstractFSObject.
        /// </summary>
        public void SaveSelectedState()
        {
            selectedItem = null;
            if (lvFileList.SelectedItem == null)
            {
                return;
            }
            var item = (AbstractFSObject)((TreeNode)lvFileList.SelectedItem).Tag;
            selectedItem = item;
            selectedPath = item.fileName;
        }

        public void RestoreSelectedState()
        {
            if (selectedItem == null)
            {
                return;
            }
            // Searches the whole tree from Root by the saved path and object. PendingFocusNode is
            // set alongside SelectedItem so lvFileList can focus the row.
            var findNode = lvFileList.FindFSNode(lvFileList.Root, selectedPath, selectedItem);
            if (findNode == null)
            {
                OnResetPreview?.Invoke(null, null);
            }
            else
            {
                lvFileList.SelectedItem = findNode;
                lvFileList.PendingFocusNode = findNode;
            }
        }

        /// <summary>
        /// Maps every selected TreeNode to its Tag and returns an empty array when nothing is
        /// selected.
        /// </summary>
        public AbstractFSObject[] SelectedItems
        {
            get
            {
                var result = new List<AbstractFSObject>();
                foreach (var node in lvFileList.SelectedItems)
                {
                    var fsObject = (AbstractFSObject)((TreeNode)node).Tag;
                    result.Add(fsObject);
                }
                return result.ToArray();
            }
        }

        private bool showChances = false;

        public bool ShowChances
        {
            get { return showChances; }
            // Hiding the column gives its current width to the column at index 1 before removing
            // it, so the total width stays the same. For example, 200 plus 130 makes that column
            // 330. Showing inserts the column at index 2 at 130 but does not shrink index 1 back.
            set
            {
                showChances = value;
                if (showChances == false)
                {
                    if (gvFileList.Columns.Contains(ColumnChance))
                    {
                        gvFileList.Columns[1].Width += ColumnChance.ActualWidth;
                        gvFileList.Columns.Remove(ColumnChance);
                    };
                }
                else
                {
                    // add column
                    if (gvFileList.Columns.Contains(ColumnChance) == false)
                    {
                        gvFileList.Columns.Insert(2, ColumnChance);
                        ColumnChance.Width = 130;
                    }

                }
            }
        }

        /// <summary>
        /// Runs the column sizing once with null args so the columns are fitted at load, before any
        /// real resize.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            lvFileList_SizeChanged(lvFileList, null);
        }

        public ucTreeListView()
        {

            InitializeComponent();
            // Passing true for handledEventsToo lets these handlers run even when the header thumb
            // has already marked the drag events handled.
            lvFileList.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
            lvFileList.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler(Thumb_DragCompletedEvent), true);
            isFirstSelect = false;
            isFirstExpand = false;
            isFirstShowResults = false;
            lvFileList.OnExpandNode += this.OnExpandNode;
            isFirstResize = true;
        }

        /// <summary>
        /// The node is looked up before the tree is collapsed and reloaded, and that same instance
        /// is then selected. Only top-level children are collapsed, and expandedPath is reduced to
        /// the single target path before ReloadTree.
        /// </summary>
        public void GoToNode(string path)
        {
            var findNode = lvFileList.FindFSNode(lvFileList.Root, path, null);
            if (findNode != null)
            {
                foreach (var node in lvFileList.Root.Children)
                {
                    lvFileList.SetIsExpanded(node, false);
                }
                lvFileList.expandedPath.Clear();
                lvFileList.expandedPath.Add(path);
                lvFileList.ReloadTree();

                lvFileList.SelectedItem = findNode;
                lvFileList.PendingFocusNode = findNode;
            }
        }

        private void OnExpandNode(object sender, EventArgs e)
        {
            var isVisible = lvFileList.IsVisible;
        }

        private void ChkHeader_Click(object sender, RoutedEventArgs e)
        {
            if (RootNode is null)
                return;

            // Checked maps to unmixed; unchecked or indeterminate (null) maps to none. The result
            // is assigned to the whole root.
            var mark = ((CheckBox)sender).IsChecked.GetValueOrDefault() ? FSObjectMark.unmixed : FSObjectMark.none;
            RootNode.mark = mark;
        }

        public CheckBox chkAllHeader;
        /// <summary>
        /// Keeps the templated header check box instance so that UpdateHeaderCheckBoxState and
        /// MarkChanged can set it later. Any exception here is swallowed.
        /// </summary>
        private void chkHeader_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                chkAllHeader = (CheckBox)sender;
                if (RootNode != null)
                    chkAllHeader.IsChecked = RootNode.Mark;
            }
            catch { }
        }

        public void UpdateHeaderCheckBoxState()
        {
            // Does nothing until chkHeader_Loaded has captured the check box.
            if (chkAllHeader is null)
                return;

            try
            {
                chkAllHeader.IsChecked = RootNode.Mark;
            }
            catch (Exception) { }

        }

        public void SetCurrentSort()
        {
            var fOSort = ViewModel.Sort;
            // A true SortDirection in the view model means ascending.
            var direccion = ViewModel.SortDirection ? ListSortDirection.Ascending : ListSortDirection.Descending;
            SetCurrentSort(fOSort, direccion);
        }

        public void SetCurrentSort(FolderObjectSort sort, ListSortDirection direct)
        {
            // Values above UserPreferences.SortCount are folded back by subtracting it. For
            // example, with SortCount 5, a value of 7 gives index 2, while 5 stays 5.
            var index = (int)sort > UserPreferences.SortCount ? (int)sort - UserPreferences.SortCount : (int)sort;
            lvFileList.SortDirection = direct;
            lvFileList.SetSort(gvFileList, index);
        }

        public void MarkChanged()
        {
            if (chkAllHeader != null && RootNode != null)
            {
                chkAllHeader.IsChecked = RootNode.Mark;
            }
            // The row reset is wrapped in save and restore so the selection survives it, as in
            // ReloadData.
            SaveSelectedState();
            lvFileList.Rows.OnReset();
            RestoreSelectedState();
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            // Ignores clicks whose source is not a column header, such as clicks on the header's
            // padding.
            if (e.OriginalSource is not GridViewColumnHeader columnHeader)
            {
                return;
            }
            var index = lvFileList.GridViewColumnHeaderClick(columnHeader);
            // The index lvFileList reports for the clicked header is stored under "LastSort"
            // before the sort command runs.
            DD.classes.RegistryHelper.SaveIntValue(index, "LastSort");
            Global.Instance.MainCommand.Execute(Commands.MainCommands.cmdSort);
        }

        private void Thumb_DragDelta(object sender, RoutedEventArgs e)
        {
            // Column resizing is handed to lvFileList together with ColumnSize.
            lvFileList.Thumb_DragDelta(sender, e, ColumnSize);
        }

        private void Thumb_DragCompletedEvent(object sender, RoutedEventArgs e)
        {
            OnColumnChanged.Invoke(this, e);
        }

        private void Gripper_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
            var source = e.OriginalSource;
            e.Handled = true;
        }

        private void lvFileList_Loaded(object sender, RoutedEventArgs e)
        {
            SetCurrentSort();
        }

        private void lvFileList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var clickedLoc = Mouse.GetPosition((ListView)sender);
            var view = ((ListView)sender).View as GridView;
            // Double-clicks inside the first column's width are ignored. Past that, the click is
            // also ignored when its visual parent is anything other than a TreeListItem or Grid,
            // or when it lands on the ScrollViewer. A parentless source passes through and toggles
            // expansion of the selected node.
            if (clickedLoc.X <= view.Columns[0].ActualWidth)
            {
                return;
            }
            var originalSource = (FrameworkElement)e.OriginalSource;
            var parent = VisualTreeHelper.GetParent((DependencyObject) e.OriginalSource);
            var type = parent?.GetType();
            if (parent is not null && type != typeof(TreeListItem) && type != typeof(Grid))
            {
                return;
            }
            if (originalSource is ScrollViewer)
            {
                return;
            }
            var treeList = (TreeList)sender;
            e.Handled = true;
            var node = treeList.SelectedNode;
            if (node == null)
            {
                return;
            }
            treeList.SetIsExpanded(node, !node.IsExpanded);
        }

        private void lvFileList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Selection changes are forwarded only while the list is visible, with the list as
            // sender and empty args.
            if (lvFileList.IsVisible == false)
            {
                return;
            }

            if (OnFileListSelectionChanged != null)
            {
                OnFileListSelectionChanged.Invoke(sender, EventArgs.Empty);
            }
        }

        private void lvFileList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Set NoResizeColums to stop lvFileList from refitting the columns on resize.
            if (NoResizeColums)
            {
                return;
            }
            lvFileList.OnSizeChanged(sender, e, gvFileList);
        }

        public void ResetPreviewItem()
        {
            prevSelected = null;
        }

        /// <summary>
        /// Cleared by ResetPreviewItem and by ReadOnlyModeChanged.
        /// </summary>
        public TreeNode prevSelected { get; set; }

        private void imgPreview_Click(object sender, RoutedEventArgs e)
        {
            // Marking the click handled keeps it from reaching the row underneath. The row is
            // found from the clicked button through its container.
            e.Handled = true;
            var button = sender as Button;
            var container = (TreeListItem)lvFileList.ContainerFromElement(button);
            OnShowPreview?.Invoke(container.Content, new HandledEventArgs());
        }

        private void imgHexview_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            var button = sender as Button;
            var container = (TreeListItem)lvFileList.ContainerFromElement(button);
            // Same lookup as the preview button, but the row content goes to the view model's
            // ShowHexAction.
            ViewModel.ShowHexAction(container.Content, new HandledEventArgs());
        }

        private void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Header double-clicks are marked handled so they go no further.
            e.Handled = true;
        }

        private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        private void gvFileList_MouseDoubleClick(object sender, RoutedEventArgs e)
        {
        }

        private void gvFileList_PreviewCanExecute(object sender, System.Windows.Input.CanExecuteRoutedEventArgs e)
        {
        }

        private void Exp_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var expander = sender as RowExpander;
            // Despite the variable name, this reads the Left Alt key. With it held, clicking a
            // collapsed expander expands the whole subtree through ExpandAllNodes.
            var isLeftButtonPressed = System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.LeftAlt);
            if (isLeftButtonPressed)
            {
                var item = (TreeNode)expander.Tag;
                if (!item.IsExpanded)
                {
                    lvFileList.ExpandAllNodes(item);
                }
            }
        }

        private void lvFileList_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Space)
            {
                var items = SelectedItems;
                if (items is not null && items.Length > 0)
                {
                    var item = items.First();
                    // The new mark comes from the first selected item: a definite false becomes
                    // true, while true or null becomes false. It is then applied to all selected
                    // items, so a mixed selection ends up uniform.
                    var mark = item.Mark.HasValue && !item.Mark.Value;
                    SessionManager.shared.SetMark(items, mark);
                }
                // Space is handled even when nothing is selected, so the list's default Space
                // handling never runs.
                e.Handled = true;
                return;
            }
        }
    }
}
