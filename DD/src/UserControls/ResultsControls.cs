using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DD.classes;
using DD.Views;
using NortaRo;

namespace DD.UserControls
{
    /// <summary>The wrap panel of the icon view: moves by rows and tells how many icons a row holds.</summary>
    public class IconsWrapPanel : WrapPanel
    {
        public IconsWrapPanel()
        {
            ItemWidth = 110;
            ItemHeight = 120;
        }

        public int ChildrensPerRow => Math.Max(1, (int)(ActualWidth / (double.IsNaN(ItemWidth) ? 110 : ItemWidth)));

        private ScrollViewer Scroller
        {
            get
            {
                DependencyObject d = this;
                while (d != null && d is not ScrollViewer)
                    d = VisualTreeHelper.GetParent(d);
                return d as ScrollViewer;
            }
        }

        public void LineUp()
        {
            Scroller?.ScrollToVerticalOffset(Math.Max(0, (Scroller?.VerticalOffset ?? 0) - ItemHeight));
        }

        public void LineDown()
        {
            Scroller?.ScrollToVerticalOffset((Scroller?.VerticalOffset ?? 0) + ItemHeight);
        }
    }

    /// <summary>The path of the shown folder, from the results' root.</summary>
    public class ucPathBar : StackPanel
    {
        private readonly Image rootIcon = new Image { Width = 16, Height = 16, Margin = new Thickness(0, 0, 4, 0) };
        private readonly TextBlock path = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        private string rootTitle;
        private string current;

        public ucPathBar()
        {
            Orientation = Orientation.Horizontal;
            Children.Add(rootIcon);
            Children.Add(path);
        }

        public ImageSource RootFolderIcon { get => rootIcon.Source; set => rootIcon.Source = value; }

        public string RootFolderTitle
        {
            get => rootTitle;
            set { rootTitle = value; Update(); }
        }

        public void SetPath(string value)
        {
            current = value;
            Update();
        }

        private void Update()
        {
            string tail = (current ?? string.Empty).Trim('\\', '/').Replace("\\", " \u203A ").Replace("/", " \u203A ");
            path.Text = string.IsNullOrEmpty(tail) ? rootTitle : rootTitle + " \u203A " + tail;
        }
    }

    /// <summary>
    /// The results as icons or as a flat table: the entries of the shown folder (or all files in
    /// the plain view).
    /// </summary>
    public class ucIconsListView : UserControl
    {
        public EventHandler OnShowPreview;
        public EventHandler OnColumnChanged;
        public event EventHandler OnFileListSelectionChanged;

        private readonly Grid host = new Grid();
        private AbstractFSObject rootNode;
        private string currentPath = "\\";
        private FolderObjectSort sort = FolderObjectSort.Name;
        private ListSortDirection direction = ListSortDirection.Ascending;

        public ucIconsListView()
        {
            bcCurrentPath = new ucPathBar { Margin = new Thickness(4) };
            gvFileList = new GridView();
            gvFileList.Columns.Add(new GridViewColumn { Header = "Name", Width = 300, DisplayMemberBinding = new Binding("Tag.Label") });
            gvFileList.Columns.Add(new GridViewColumn { Header = "Date", Width = 140, DisplayMemberBinding = new Binding("Tag.StringDate") });
            gvFileList.Columns.Add(new GridViewColumn { Header = "Type", Width = 120, DisplayMemberBinding = new Binding("Tag.StringType") });
            gvFileList.Columns.Add(new GridViewColumn { Header = "Size", Width = 100, DisplayMemberBinding = new Binding("Tag.StringSize") });
            lvFileListTable = new TreeList { View = gvFileList, SelectionMode = SelectionMode.Extended };
            lvFileListTable.AddHandler(Thumb.DragCompletedEvent, new DragCompletedEventHandler((s, e) => OnColumnChanged?.Invoke(this, e)), true);

            var iconTemplate = new DataTemplate();
            var stack = new FrameworkElementFactory(typeof(StackPanel));
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetValue(Image.WidthProperty, 64.0);
            image.SetValue(Image.HeightProperty, 64.0);
            image.SetBinding(Image.SourceProperty, new Binding("Tag.Image"));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding("Tag.Label"));
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            text.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            stack.AppendChild(image);
            stack.AppendChild(text);
            iconTemplate.VisualTree = stack;

            lvFileListIcons = new ListView { ItemTemplate = iconTemplate, SelectionMode = SelectionMode.Extended };
            ScrollViewer.SetHorizontalScrollBarVisibility(lvFileListIcons, ScrollBarVisibility.Disabled);
            var panel = new FrameworkElementFactory(typeof(IconsWrapPanel));
            lvFileListIcons.ItemsPanel = new ItemsPanelTemplate(panel);

            foreach (var list in new Selector[] { lvFileListIcons, lvFileListTable })
            {
                list.SelectionChanged += (s, e) => OnFileListSelectionChanged?.Invoke(s, EventArgs.Empty);
                list.MouseDoubleClick += List_MouseDoubleClick;
            }

            var dock = new DockPanel();
            DockPanel.SetDock(bcCurrentPath, Dock.Top);
            dock.Children.Add(bcCurrentPath);
            host.Children.Add(lvFileListIcons);
            host.Children.Add(lvFileListTable);
            dock.Children.Add(host);
            Content = dock;
            ChangeListViewStyle(ResultsViewMode.rmStructIconView);
        }

        public ucPathBar bcCurrentPath { get; }
        public GridView gvFileList { get; }
        public ListView lvFileListIcons { get; }
        public TreeList lvFileListTable { get; }

        /// <summary>The panel of the icon view (once it is shown).</summary>
        public IconsWrapPanel WrapPanel => FindPanel(lvFileListIcons);

        /// <summary>All found files without folders.</summary>
        public bool PlainFiles { get; set; }

        /// <summary>The next Refresh scrolls back to the top.</summary>
        public bool ResetScroll { get; set; }

        public bool ShowChances { get; set; }

        /// <summary>The results' root folder.</summary>
        public AbstractFSObject RootNode
        {
            get => rootNode;
            set => rootNode = value;
        }

        public AbstractFSObject[] SelectedItems
        {
            get
            {
                IList items = lvFileListIcons.IsVisible ? lvFileListIcons.SelectedItems : lvFileListTable.SelectedItems;
                return items.OfType<TreeNode>().Select(n => n.Tag).OfType<AbstractFSObject>().ToArray();
            }
        }

        public void SetCurrentPath(string path)
        {
            currentPath = string.IsNullOrEmpty(path) ? "\\" : path;
            bcCurrentPath.SetPath(PlainFiles ? string.Empty : currentPath);
        }

        public void SetCurrentSort(FolderObjectSort sort, ListSortDirection direction)
        {
            this.sort = sort;
            this.direction = direction;
        }

        /// <summary>Icons for the icon modes, the table for the table modes.</summary>
        public void ChangeListViewStyle(ResultsViewMode mode)
        {
            bool icons = mode == ResultsViewMode.rmStructIconView || mode == ResultsViewMode.rmPlainIconView;
            lvFileListIcons.Visibility = icons ? Visibility.Visible : Visibility.Collapsed;
            lvFileListTable.Visibility = icons ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Shows the entries of the current folder (or all files) again.</summary>
        public void Refresh(bool sort)
        {
            AbstractFolder folder = PlainFiles ? SessionManager.shared.plainFiles() : FolderAt(currentPath);
            var model = new FileItemModel(folder, sort);
            lvFileListTable.Model = new FlatModel(model);
            lvFileListIcons.ItemsSource = lvFileListTable.Rows;
            if (ResetScroll)
            {
                ResetScroll = false;
                if (lvFileListIcons.Items.Count > 0)
                    lvFileListIcons.ScrollIntoView(lvFileListIcons.Items[0]);
                if (lvFileListTable.Items.Count > 0)
                    lvFileListTable.ScrollIntoView(lvFileListTable.Items[0]);
            }
        }

        private AbstractFolder FolderAt(string path)
        {
            var folder = rootNode as AbstractFolder;
            if (folder == null || string.IsNullOrEmpty(path) || path == "\\" || path == "/")
                return folder;
            foreach (var part in path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                AbstractFolder next = null;
                for (long i = 0; i < folder.childrenCount; i++)
                {
                    if (folder.childAtIndex(i) is AbstractFolder f && string.Equals(f.Name, part, StringComparison.OrdinalIgnoreCase))
                    {
                        next = f;
                        break;
                    }
                }
                if (next == null)
                    return folder;
                folder = next;
            }
            return folder;
        }

        private void List_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var item = (sender as Selector)?.SelectedItem as TreeNode;
            if (item?.Tag is AbstractFolder folder && !PlainFiles)
            {
                SetCurrentPath(folder.fileName);
                Refresh(true);
            }
            else if (item != null)
            {
                OnShowPreview?.Invoke(this, EventArgs.Empty);
            }
        }

        private static IconsWrapPanel FindPanel(DependencyObject d)
        {
            if (d == null)
                return null;
            if (d is IconsWrapPanel p)
                return p;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
            {
                var found = FindPanel(VisualTreeHelper.GetChild(d, i));
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>One level of a model: folders are shown, not expanded.</summary>
        private sealed class FlatModel : ITreeModel
        {
            private readonly ITreeModel inner;

            public FlatModel(ITreeModel inner)
            {
                this.inner = inner;
            }

            public IEnumerable GetChildren(object parent)
            {
                return parent == null ? inner.GetChildren(null) : Array.Empty<object>();
            }

            public bool HasChildren(object parent)
            {
                return parent == null && inner.HasChildren(null);
            }
        }
    }

    /// <summary>
    /// The preview of a found file's content. Pictures are shown by the panel's image (this
    /// control raises OnShowImagePreview for them); text is shown here.
    /// </summary>
    public class ucPreviewControl : UserControl
    {
        private const int MaxTextBytes = 64 * 1024;
        private readonly TextBox text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            FontFamily = new FontFamily("Consolas"),
            Visibility = Visibility.Collapsed
        };

        public EventHandler OnShowImagePreview;

        public ucPreviewControl()
        {
            Content = text;
        }

        public void ShowPreviewItem(AbstractFSObject item)
        {
            ResetPreview();
            if (item is not AbstractFile file)
                return;
            byte[] head;
            try
            {
                using var stream = new DDIOStream(file);
                head = new byte[(int)Math.Min((long)file.size, MaxTextBytes)];
                int read = 0;
                while (read < head.Length)
                {
                    int n = stream.Read(head, read, head.Length - read);
                    if (n <= 0)
                        break;
                    read += n;
                }
                if (read < head.Length)
                    Array.Resize(ref head, read);
            }
            catch (Exception ex)
            {
                Logger.Info("Preview {0}: {1}", item.Name, ex.Message);
                return;
            }
            if (IsImage(head))
            {
                OnShowImagePreview?.Invoke(this, EventArgs.Empty);
                return;
            }
            if (IsText(head))
            {
                text.Text = Encoding.UTF8.GetString(head);
                text.Visibility = Visibility.Visible;
            }
        }

        public void ResetPreview()
        {
            text.Text = string.Empty;
        }

        public void ClosePreview()
        {
            text.Visibility = Visibility.Collapsed;
        }

        private static bool IsImage(byte[] data)
        {
            if (data.Length < 4)
                return false;
            return (data[0] == 0xFF && data[1] == 0xD8)                                  // JPEG
                || (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) // PNG
                || (data[0] == 'G' && data[1] == 'I' && data[2] == 'F')                     // GIF
                || (data[0] == 'B' && data[1] == 'M')                                      // BMP
                || (data[0] == 'I' && data[1] == 'I' && data[2] == 42)                     // TIFF
                || (data[0] == 'M' && data[1] == 'M' && data[3] == 42);
        }

        private static bool IsText(byte[] data)
        {
            if (data.Length == 0)
                return false;
            int control = 0;
            foreach (byte b in data)
            {
                if (b == 0)
                    return false;
                if (b < 9 || (b > 13 && b < 32))
                    control++;
            }
            return control * 20 < data.Length;
        }
    }

    /// <summary>The "show" filter: which files (all, or one top folder), and hiding system files and duplicates.</summary>
    public class FilterShow : FilterBaseView
    {
        private readonly ComboBox folders = new ComboBox { MinWidth = 200, Margin = new Thickness(0, 0, 0, 6) };
        private readonly CheckBox hideSystem = new CheckBox { Content = "Hide system files", Margin = new Thickness(0, 0, 0, 4) };
        private readonly CheckBox hideDuplicates = new CheckBox { Content = "Hide possible duplicates", Margin = new Thickness(0, 0, 0, 6) };

        public FilterShow(FilterObject properties)
        {
            FilterProperties = properties;
            var apply = new Button { Content = DD.Resources.Strings.Default_aspx.msgok, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
            apply.Click += (s, e) => ApplyAction(this, EventArgs.Empty);
            var panel = new StackPanel();
            panel.Children.Add(folders);
            panel.Children.Add(hideSystem);
            panel.Children.Add(hideDuplicates);
            panel.Children.Add(apply);
            Content = panel;
        }

        public override void Init()
        {
            base.Init();
            var items = new List<ShowItem> { new ShowItem { Label = DD.Resources.Strings.Default_aspx.msgall, ObjectValue = null } };
            var root = SessionManager.shared.structuredFiles();
            if (root != null)
            {
                for (long i = 0; i < root.childrenCount; i++)
                {
                    if (root.childAtIndex(i) is AbstractFolder f)
                        items.Add(new ShowItem { Label = f.Label, ObjectValue = f });
                }
            }
            folders.ItemsSource = items;
            folders.SelectedItem = items.FirstOrDefault(x => ReferenceEquals(x.ObjectValue, (FilterProperties.ObjectValue as ShowItem)?.ObjectValue)) ?? items[0];
            hideSystem.IsChecked = FilterProperties.isHideSystem;
            hideDuplicates.IsChecked = FilterProperties.isHideDuplicates;
            folders.IsEnabled = FilterProperties.EnableItems;
            FilterProperties.FilterTitle ??= DD.Resources.Strings.Default_aspx.msgall;
        }

        public override void ApplyAction(object sender, EventArgs args)
        {
            var item = folders.SelectedItem as ShowItem;
            FilterProperties.ObjectValue = item;
            FilterProperties.isHideSystem = hideSystem.IsChecked == true;
            FilterProperties.isHideDuplicates = hideDuplicates.IsChecked == true;
            FilterProperties.isActive = item?.ObjectValue != null || !FilterProperties.isHideSystem || FilterProperties.isHideDuplicates;
            FilterProperties.FilterTitle = item?.Label;
            base.ApplyAction(sender, args);
        }

        public override void ResetAction(object sender, EventArgs args)
        {
            FilterProperties.ObjectValue = null;
            FilterProperties.isHideSystem = true;
            FilterProperties.isHideDuplicates = false;
            FilterProperties.FilterTitle = DD.Resources.Strings.Default_aspx.msgall;
            hideSystem.IsChecked = true;
            hideDuplicates.IsChecked = false;
            if (folders.Items.Count > 0)
                folders.SelectedIndex = 0;
        }
    }

    /// <summary>The size filter: a least and a most size in megabytes (empty: no bound).</summary>
    public class FilterSize : FilterBaseView
    {
        private readonly TextBox from = new TextBox { Width = 80 };
        private readonly TextBox to = new TextBox { Width = 80 };

        public FilterSize(FilterObject properties)
        {
            FilterProperties = properties;
            Content = FilterPanels.Range("MB", from, to, () => ApplyAction(this, EventArgs.Empty));
        }

        public override void Init()
        {
            base.Init();
            from.Text = FilterProperties.FromSize.HasValue ? (FilterProperties.FromSize.Value / (1024 * 1024)).ToString() : string.Empty;
            to.Text = FilterProperties.ToSize.HasValue ? (FilterProperties.ToSize.Value / (1024 * 1024)).ToString() : string.Empty;
        }

        public override void ApplyAction(object sender, EventArgs args)
        {
            FilterProperties.FromSize = ulong.TryParse(from.Text, out ulong a) ? a * 1024 * 1024 : null;
            FilterProperties.ToSize = ulong.TryParse(to.Text, out ulong b) ? b * 1024 * 1024 : null;
            FilterProperties.isActive = FilterProperties.FromSize.HasValue || FilterProperties.ToSize.HasValue;
            FilterProperties.FilterTitle = FilterProperties.isActive
                ? string.Format("{0} \u2013 {1}", FilterProperties.FromSize?.StringFromSize(false) ?? "0", FilterProperties.ToSize?.StringFromSize(false) ?? "\u221E")
                : null;
            base.ApplyAction(sender, args);
        }

        public override void ResetAction(object sender, EventArgs args)
        {
            FilterProperties.FromSize = FilterProperties.ToSize = null;
            from.Text = to.Text = string.Empty;
        }
    }

    /// <summary>The date filter: files changed between two days (empty: no bound).</summary>
    public class FilterDate : FilterBaseView
    {
        private readonly DatePicker from = new DatePicker { Width = 120 };
        private readonly DatePicker to = new DatePicker { Width = 120 };

        public FilterDate(FilterObject properties)
        {
            FilterProperties = properties;
            Content = FilterPanels.Range(string.Empty, from, to, () => ApplyAction(this, EventArgs.Empty));
        }

        public override void Init()
        {
            base.Init();
            from.SelectedDate = FilterProperties.FromDate;
            to.SelectedDate = FilterProperties.ToDate;
        }

        public override void ApplyAction(object sender, EventArgs args)
        {
            FilterProperties.FromDate = from.SelectedDate;
            // The last day counts whole.
            FilterProperties.ToDate = to.SelectedDate?.Date.AddDays(1).AddTicks(-1);
            FilterProperties.isActive = FilterProperties.FromDate.HasValue || FilterProperties.ToDate.HasValue;
            FilterProperties.FilterTitle = FilterProperties.isActive
                ? string.Format("{0:d} \u2013 {1:d}", FilterProperties.FromDate, FilterProperties.ToDate)
                : null;
            base.ApplyAction(sender, args);
        }

        public override void ResetAction(object sender, EventArgs args)
        {
            FilterProperties.FromDate = FilterProperties.ToDate = null;
            from.SelectedDate = to.SelectedDate = null;
        }
    }

    /// <summary>The recovery chance filter.</summary>
    public class FilterChances : FilterBaseView
    {
        private readonly ComboBox chances = new ComboBox { MinWidth = 160, Margin = new Thickness(0, 0, 0, 6) };

        public FilterChances(FilterObject properties)
        {
            FilterProperties = properties;
            chances.ItemsSource = new[] { RecoveryChanceFilter.rcAll, RecoveryChanceFilter.High, RecoveryChanceFilter.Average, RecoveryChanceFilter.Low, RecoveryChanceFilter.Unknown };
            var apply = new Button { Content = DD.Resources.Strings.Default_aspx.msgok, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
            apply.Click += (s, e) => ApplyAction(this, EventArgs.Empty);
            var panel = new StackPanel();
            panel.Children.Add(chances);
            panel.Children.Add(apply);
            Content = panel;
        }

        public override void Init()
        {
            base.Init();
            chances.SelectedItem = FilterProperties.ChanceFilter;
        }

        public override void ApplyAction(object sender, EventArgs args)
        {
            FilterProperties.ChanceFilter = chances.SelectedItem is RecoveryChanceFilter f ? f : RecoveryChanceFilter.rcAll;
            FilterProperties.isActive = FilterProperties.ChanceFilter != RecoveryChanceFilter.rcAll;
            FilterProperties.FilterTitle = FilterProperties.isActive ? FilterProperties.ChanceFilter.ToString() : null;
            base.ApplyAction(sender, args);
        }

        public override void ResetAction(object sender, EventArgs args)
        {
            FilterProperties.ChanceFilter = RecoveryChanceFilter.rcAll;
            chances.SelectedItem = RecoveryChanceFilter.rcAll;
        }
    }

    internal static class FilterPanels
    {
        /// <summary>"from [a] to [b] unit" with an apply button.</summary>
        public static UIElement Range(string unit, Control from, Control to, Action apply)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            row.Children.Add(from);
            row.Children.Add(new TextBlock { Text = " \u2013 ", VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(to);
            if (!string.IsNullOrEmpty(unit))
                row.Children.Add(new TextBlock { Text = " " + unit, VerticalAlignment = VerticalAlignment.Center });
            var button = new Button { Content = DD.Resources.Strings.Default_aspx.msgok, HorizontalAlignment = HorizontalAlignment.Right, MinWidth = 80 };
            button.Click += (s, e) => apply();
            var panel = new StackPanel();
            panel.Children.Add(row);
            panel.Children.Add(button);
            return panel;
        }
    }
}
