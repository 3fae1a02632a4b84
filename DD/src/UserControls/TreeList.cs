using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DD.classes;
using NortaRo;

namespace DD.UserControls
{
    /// <summary>The source of a TreeList's nodes: the children of an item (null: the top level).</summary>
    public interface ITreeModel
    {
        IEnumerable GetChildren(object parent);
        bool HasChildren(object parent);
    }

    /// <summary>
    /// A node of a TreeList: the model's item (Tag), its level and its child nodes, which are
    /// read from the model the first time the node is expanded.
    /// </summary>
    public class TreeNode : INotifyPropertyChanged
    {
        private readonly TreeList tree;
        private bool isExpanded;
        private bool childrenLoaded;

        public event PropertyChangedEventHandler PropertyChanged;

        internal TreeNode(TreeList tree, object tag, TreeNode parent)
        {
            this.tree = tree;
            Tag = tag;
            Parent = parent;
            Level = parent == null ? -1 : parent.Level + 1;
        }

        public object Tag { get; }
        public TreeNode Parent { get; }
        /// <summary>Depth below the root: 0 for top-level rows.</summary>
        public int Level { get; }
        public bool IsFirstLevel => Level == 0;

        public ObservableCollection<TreeNode> Children
        {
            get
            {
                LoadChildren();
                return children;
            }
        }
        private readonly ObservableCollection<TreeNode> children = new ObservableCollection<TreeNode>();

        public bool IsExpandable => tree.Model != null && tree.Model.HasChildren(Tag);

        public bool IsExpanded
        {
            get => isExpanded;
            set { if (value != isExpanded) tree.SetIsExpanded(this, value); }
        }

        internal void SetExpandedFlag(bool value)
        {
            isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }

        internal void LoadChildren()
        {
            if (childrenLoaded || tree.Model == null)
                return;
            childrenLoaded = true;
            var items = tree.Model.GetChildren(Level < 0 ? null : Tag);
            if (items == null)
                return;
            foreach (var item in items)
                children.Add(new TreeNode(tree, item, this));
        }

        internal void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>The visible rows of a TreeList; OnReset tells the list to redraw every row.</summary>
    public class TreeRows : ObservableCollection<TreeNode>
    {
        public void OnReset()
        {
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        internal void InsertRange(int index, IList<TreeNode> nodes)
        {
            for (int i = 0; i < nodes.Count; i++)
                Insert(index + i, nodes[i]);
        }

        internal void RemoveRange(int index, int count)
        {
            for (int i = 0; i < count; i++)
                RemoveAt(index);
        }
    }

    /// <summary>A row of a TreeList.</summary>
    public class TreeListItem : ListViewItem
    {
        public TreeNode Node => DataContext as TreeNode;
    }

    /// <summary>The expand/collapse arrow of a row; its Tag (or DataContext) is the row's TreeNode.</summary>
    public class RowExpander : ToggleButton
    {
        private TreeNode watched;

        public RowExpander()
        {
            Width = 16;
            Focusable = false;
            Background = Brushes.Transparent;
            BorderThickness = new Thickness(0);
            DataContextChanged += (s, e) => UpdateState();
            Loaded += (s, e) => UpdateState();
        }

        private TreeNode Node => (Tag as TreeNode) ?? (DataContext as TreeNode);

        private void Watch(TreeNode node)
        {
            if (ReferenceEquals(watched, node))
                return;
            if (watched != null)
                watched.PropertyChanged -= OnNodeChanged;
            watched = node;
            if (watched != null)
                watched.PropertyChanged += OnNodeChanged;
        }

        private void OnNodeChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateState();
        }

        private void UpdateState()
        {
            var node = Node;
            Watch(node);
            if (node == null)
                return;
            Margin = new Thickness(Math.Max(0, node.Level) * 16, 0, 0, 0);
            Visibility = node.IsExpandable ? Visibility.Visible : Visibility.Hidden;
            IsChecked = node.IsExpanded;
            Content = node.IsExpanded ? "\u25BE" : "\u25B8";
        }

        protected override void OnClick()
        {
            var node = Node;
            if (node != null)
                node.IsExpanded = !node.IsExpanded;
            UpdateState();
        }
    }

    /// <summary>
    /// A ListView that shows a tree (the disks, the found files) as rows: each visible node is one
    /// row, and expanding a node inserts its children's rows below it. The columns come from
    /// the GridView of the owner; sorting state is shown on the column headers.
    /// </summary>
    public class TreeList : ListView
    {
        private ITreeModel model;
        private TreeNode root;
        private TreeNode pendingFocusNode;
        private ScrollViewer _scrollViewer;
        private int sortColumn = -1;

        /// <summary>Raised after a node was expanded; the sender is the node.</summary>
        public event EventHandler OnExpandNode;
        /// <summary>Raised after a node was collapsed; the sender is the node.</summary>
        public event EventHandler OnCollapseNode;

        public TreeList()
        {
            Rows = new TreeRows();
            ItemsSource = Rows;
            Loaded += (s, e) => _scrollViewer ??= FindScrollViewer(this);
        }

        public TreeRows Rows { get; }

        /// <summary>The invisible root; its children are the top-level rows.</summary>
        public TreeNode Root => root;

        /// <summary>The top-level nodes.</summary>
        public ObservableCollection<TreeNode> Nodes => root?.Children ?? new ObservableCollection<TreeNode>();

        public ITreeModel Model
        {
            get => model;
            set
            {
                model = value;
                ReloadTree();
            }
        }

        public TreeNode SelectedNode => SelectedItem as TreeNode;

        /// <summary>The top-level rows are drawn in the bold group style.</summary>
        public bool ChangeFirstLevelStyle { get; set; }

        /// <summary>The rows cannot be marked (offline results).</summary>
        public bool ReadOnlyMode { get; set; }

        /// <summary>Paths of the expanded folders, to expand again after a reload.</summary>
        public List<string> expandedPath { get; } = new List<string>();

        public ListSortDirection SortDirection { get; set; } = ListSortDirection.Ascending;

        public ScrollViewer scrollViewer
        {
            get => _scrollViewer ??= FindScrollViewer(this);
            set => _scrollViewer = value;
        }

        /// <summary>A node to select and focus once its row exists.</summary>
        public TreeNode PendingFocusNode
        {
            get => pendingFocusNode;
            set
            {
                pendingFocusNode = value;
                if (value != null)
                    Dispatcher.BeginInvoke(new Action(FocusPendingNode), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private void FocusPendingNode()
        {
            var node = pendingFocusNode;
            pendingFocusNode = null;
            if (node == null || !Rows.Contains(node))
                return;
            SelectedItem = node;
            ScrollIntoView(node);
            if (ItemContainerGenerator.ContainerFromItem(node) is ListViewItem item)
                item.Focus();
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new TreeListItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is TreeListItem;
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (element is TreeListItem row && item is TreeNode node)
                row.FontWeight = ChangeFirstLevelStyle && node.IsFirstLevel ? FontWeights.Bold : FontWeights.Normal;
        }

        /// <summary>Rebuilds the rows from the model, expanding again what was expanded.</summary>
        public void ReloadTree()
        {
            var expanded = new HashSet<object>();
            if (root != null)
                CollectExpanded(root, expanded);
            Rows.Clear();
            root = new TreeNode(this, null, null);
            // The root is not a row; its children are always shown.
            root.SetExpandedFlag(true);
            if (model == null)
                return;
            foreach (var node in root.Children)
                Rows.Add(node);
            foreach (var node in root.Children.ToList())
                RestoreExpanded(node, expanded);
        }

        private static void CollectExpanded(TreeNode node, HashSet<object> expanded)
        {
            foreach (var child in node.Children)
            {
                if (child.IsExpanded && child.Tag != null)
                {
                    expanded.Add(child.Tag);
                    CollectExpanded(child, expanded);
                }
            }
        }

        private void RestoreExpanded(TreeNode node, HashSet<object> expanded)
        {
            bool again = node.Tag != null && expanded.Contains(node.Tag);
            if (!again && node.Tag is AbstractFSObject fs && expandedPath.Contains(fs.fileName))
                again = true;
            if (!again)
                return;
            SetIsExpanded(node, true);
            foreach (var child in node.Children.ToList())
                RestoreExpanded(child, expanded);
        }

        /// <summary>Expands or collapses a node, inserting or removing its descendants' rows.</summary>
        public void SetIsExpanded(TreeNode node, bool value)
        {
            if (node == null || ReferenceEquals(node, root) || node.IsExpanded == value)
                return;
            if (value && !node.IsExpandable)
                return;
            if (value)
            {
                node.SetExpandedFlag(true);
                int index = Rows.IndexOf(node);
                if (index >= 0)
                    Rows.InsertRange(index + 1, VisibleDescendants(node).ToList());
                if (node.Tag is AbstractFSObject fs && !expandedPath.Contains(fs.fileName))
                    expandedPath.Add(fs.fileName);
                OnExpandNode?.Invoke(node, EventArgs.Empty);
            }
            else
            {
                int index = Rows.IndexOf(node);
                if (index >= 0)
                {
                    int count = VisibleDescendants(node).Count();
                    Rows.RemoveRange(index + 1, count);
                }
                node.SetExpandedFlag(false);
                if (node.Tag is AbstractFSObject fs)
                    expandedPath.Remove(fs.fileName);
                OnCollapseNode?.Invoke(node, EventArgs.Empty);
            }
        }

        private static IEnumerable<TreeNode> VisibleDescendants(TreeNode node)
        {
            foreach (var child in node.Children)
            {
                yield return child;
                if (child.IsExpanded)
                {
                    foreach (var d in VisibleDescendants(child))
                        yield return d;
                }
            }
        }

        /// <summary>Expands a node and everything below it.</summary>
        public void ExpandAllNodes(TreeNode node)
        {
            if (node == null)
                return;
            SetIsExpanded(node, true);
            foreach (var child in node.Children.ToList())
            {
                if (child.IsExpandable)
                    ExpandAllNodes(child);
            }
        }

        /// <summary>Expands the top-level folder with that name; false when there is none.</summary>
        public bool ExpandFolder(string folderName)
        {
            if (root == null || string.IsNullOrEmpty(folderName))
                return false;
            foreach (var node in root.Children)
            {
                string name = (node.Tag as AbstractFSObject)?.fileName ?? node.Tag?.ToString();
                if (string.Equals(name, folderName, StringComparison.OrdinalIgnoreCase) ||
                    (name != null && name.TrimStart('\\', '/').Equals(folderName, StringComparison.OrdinalIgnoreCase)))
                {
                    if (!node.IsExpandable)
                        return false;
                    SetIsExpanded(node, true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>The node below start whose item is tag (searching collapsed nodes too).</summary>
        public TreeNode FindNode(TreeNode start, object tag)
        {
            if (start == null || tag == null)
                return null;
            foreach (var child in start.Children)
            {
                if (Equals(child.Tag, tag))
                    return child;
                if (child.Tag is DiskInfoTreeItem a && a.DIWrapper != null &&
                    ((tag is DiskInfoTreeItem b && ReferenceEquals(a.DIWrapper, b.DIWrapper)) || ReferenceEquals(a.DIWrapper, tag)))
                    return child;
                var found = FindNode(child, tag);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// The node of a found file or folder: by the object itself, else by its path. Only
        /// expanded folders and the folders on the path are searched.
        /// </summary>
        public TreeNode FindFSNode(TreeNode start, string path, AbstractFSObject item)
        {
            if (start == null)
                return null;
            foreach (var child in start.Children)
            {
                var fs = child.Tag as AbstractFSObject;
                if (fs == null)
                    continue;
                if ((item != null && ReferenceEquals(fs, item)) || (item == null && path != null && fs.fileName == path))
                    return child;
                bool onPath = path != null && fs.fileName != null && path.StartsWith(fs.fileName, StringComparison.OrdinalIgnoreCase);
                if (child.IsExpanded || onPath)
                {
                    var found = FindFSNode(child, path, item);
                    if (found != null)
                    {
                        if (!child.IsExpanded)
                            SetIsExpanded(child, true);
                        return found;
                    }
                }
            }
            if (item != null && path != null && ReferenceEquals(start, root))
                return FindFSNode(start, path, null);
            return null;
        }

        #region Columns and sorting

        /// <summary>
        /// A click on a column header: the same column again turns the direction over. Returns
        /// the column index, plus offset for a descending sort (the stored sort code).
        /// </summary>
        public int GridViewColumnHeaderClick(GridViewColumnHeader header, int offset)
        {
            var view = View as GridView;
            int index = header?.Column != null && view != null ? view.Columns.IndexOf(header.Column) : -1;
            if (header?.Tag != null && int.TryParse(header.Tag.ToString(), out int tagIndex))
                index = tagIndex;
            if (index < 0)
                index = 0;
            if (index == sortColumn)
                SortDirection = SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else
                SortDirection = ListSortDirection.Ascending;
            if (view != null)
                SetSort(view, index);
            return SortDirection == ListSortDirection.Ascending ? index : index + offset;
        }

        public int GridViewColumnHeaderClick(GridViewColumnHeader header)
        {
            return GridViewColumnHeaderClick(header, UserPreferences.SortCount);
        }

        /// <summary>Marks the sorted column's header with the direction arrow.</summary>
        public void SetSort(GridView view, int index)
        {
            sortColumn = index;
            if (view == null)
                return;
            for (int i = 0; i < view.Columns.Count; i++)
            {
                var column = view.Columns[i];
                if (column.Header is GridViewColumnHeader h)
                {
                    // A header's Tag, when it has one, is the sort it stands for (as
                    // GridViewColumnHeaderClick reads it); else its position.
                    int key = h.Tag != null && int.TryParse(h.Tag.ToString(), out int tag) ? tag : i;
                    string text = (h.Content as string ?? string.Empty).TrimEnd(' ', '\u25B4', '\u25BE');
                    h.Content = key == index ? text + (SortDirection == ListSortDirection.Ascending ? " \u25B4" : " \u25BE") : text;
                }
            }
        }

        /// <summary>
        /// A column is resized by its gripper: the columns keep filling the visible width, the
        /// stretch column (sizeColumn) taking up what is freed or needed.
        /// </summary>
        public void Thumb_DragDelta(object sender, RoutedEventArgs e, GridViewColumn sizeColumn)
        {
            if (e.OriginalSource is not Thumb thumb || thumb.TemplatedParent is not GridViewColumnHeader header || header.Column == null)
                return;
            if (View is not GridView view || sizeColumn == null)
                return;
            double min = header.MinWidth > 0 ? header.MinWidth : 70;
            if (header.Column.ActualWidth < min)
                header.Column.Width = min;
            double visible = ActualWidth - SystemParameters.VerticalScrollBarWidth - 8;
            double total = view.Columns.Sum(c => c.ActualWidth);
            double width = sizeColumn.ActualWidth + visible - total;
            if (!ReferenceEquals(header.Column, sizeColumn) && width >= 70)
                sizeColumn.Width = width;
        }

        /// <summary>The list was resized: the stretch column (the widest) takes the difference.</summary>
        public void OnSizeChanged(object sender, SizeChangedEventArgs e, GridView view)
        {
            if (view == null || view.Columns.Count == 0 || ActualWidth <= 0)
                return;
            double visible = ActualWidth - SystemParameters.VerticalScrollBarWidth - 8;
            double total = view.Columns.Sum(c => c.ActualWidth);
            var stretch = view.Columns.OrderByDescending(c => c.ActualWidth).First();
            double width = stretch.ActualWidth + visible - total;
            if (width > 70)
                stretch.Width = width;
        }

        /// <summary>Copies the column widths of one view to another.</summary>
        public void SetColumnsSize(GridView to, GridView from)
        {
            if (to == null || from == null)
                return;
            for (int i = 0; i < Math.Min(to.Columns.Count, from.Columns.Count); i++)
                to.Columns[i].Width = from.Columns[i].ActualWidth;
        }

        #endregion

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var node = SelectedNode;
            if (node != null)
            {
                if (e.Key == Key.Right && node.IsExpandable && !node.IsExpanded)
                {
                    SetIsExpanded(node, true);
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.Left)
                {
                    if (node.IsExpanded)
                        SetIsExpanded(node, false);
                    else if (node.Parent != null && node.Parent != root)
                        SelectedItem = node.Parent;
                    e.Handled = true;
                    return;
                }
            }
            base.OnKeyDown(e);
        }

        private static ScrollViewer FindScrollViewer(DependencyObject d)
        {
            if (d is ScrollViewer sv)
                return sv;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var found = FindScrollViewer(VisualTreeHelper.GetChild(d, i));
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    /// <summary>The found files as a tree model: a folder's children, folders first when sorted.</summary>
    public class FileItemModel : ITreeModel
    {
        private readonly AbstractFolder root;
        private readonly bool isNeedSort;

        public FileItemModel(object root, bool isNeedSort)
        {
            this.root = root as AbstractFolder;
            this.isNeedSort = isNeedSort;
        }

        public IEnumerable GetChildren(object parent)
        {
            var folder = parent == null ? root : parent as AbstractFolder;
            if (folder == null)
                yield break;
            // The engine orders the folder's children by the chosen sort (CompareByFolderSort).
            if (isNeedSort && FSObjectBase.CurrentSort != FolderObjectSort.Undef)
                folder.sort = FSObjectBase.CurrentSort;
            long count = folder.childrenCount;
            var items = new List<AbstractFSObject>((int)Math.Min(count, int.MaxValue));
            for (long i = 0; i < count; i++)
            {
                var child = folder.childAtIndex(i);
                if (child != null)
                    items.Add(child);
            }
            if (isNeedSort)
                items = items.OrderBy(x => x is AbstractFolder ? 0 : 1).ToList();
            foreach (var item in items)
                yield return item;
        }

        public bool HasChildren(object parent)
        {
            var folder = parent == null ? root : parent as AbstractFolder;
            return folder != null && folder.childrenCount > 0;
        }
    }
}
