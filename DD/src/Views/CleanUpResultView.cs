using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DD.classes;
using DD.ViewModels;
using NortaRo;

namespace DD.Views
{
    /// <summary>
    /// The clean-up results as a tree map of the current folder: a click puts a file or folder
    /// on the removal list (or takes it off), a double click opens a folder.
    /// </summary>
    public class CleanUpResultView : BaseView
    {
        private static readonly Brush Chosen = Freeze(new SolidColorBrush(Color.FromRgb(0xE0, 0x9B, 0x00)));
        private readonly TreeMapCanvas map = new TreeMapCanvas { AlwaysRescale = true, ClipToBounds = true };
        private readonly TextBlock caption = new TextBlock { Margin = new Thickness(6), FontWeight = FontWeights.Bold };
        private CleanUpResultViewModel viewModel;

        private static Brush Freeze(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }

        public CleanUpResultView()
        {
            var dock = new DockPanel();
            var top = new DockPanel();
            var info = new Button { Content = "i", Width = 24, Margin = new Thickness(6) };
            info.Click += (s, e) => ShowSourceInfo();
            DockPanel.SetDock(info, Dock.Right);
            top.Children.Add(info);
            top.Children.Add(caption);
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            dock.Children.Add(map);
            Content = dock;
            map.SelectionChangingEvent = OnTileClicked;
            map.MouseDoubleClickEvent = (s, e) =>
            {
                if ((s as TileView)?.DataObject is ExistingFolder folder && viewModel != null)
                {
                    // The double click's first click chose the folder; opening it undoes that.
                    viewModel.ToggleForRemove(folder);
                    viewModel.CurrentFolder = folder;
                }
            };
            map.SizeChanged += (s, e) => map.UpdateTiles();
            DataContextChanged += (s, e) => Attach(DataContext as CleanUpResultViewModel);
        }

        private void Attach(CleanUpResultViewModel vm)
        {
            if (viewModel != null)
                viewModel.PropertyChanged -= OnViewModelChanged;
            viewModel = vm;
            if (viewModel != null)
                viewModel.PropertyChanged += OnViewModelChanged;
            ShowFolder();
        }

        private void OnViewModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CleanUpResultViewModel.CurrentFolder) || e.PropertyName == nameof(CleanUpResultViewModel.Caddy))
                ShowFolder();
        }

        private void ShowFolder()
        {
            var folder = viewModel?.CurrentFolder;
            map.DataList = folder;
            caption.Text = folder == null ? string.Empty : folder.fileName + " \u2022 " + folder.size.StringFromSize(true);
            map.UpdateTiles();
            foreach (var child in map.Children)
            {
                if (child is TileView tile)
                    tile.Background = IsChosen(tile.DataObject) ? Chosen : SystemColors.ControlBrush;
            }
        }

        /// <summary>
        /// The scanned drive's (or folder's) capacity, free space and what the removal would free.
        /// </summary>
        private void ShowSourceInfo()
        {
            var scanner = Global.Instance.CleanupScanner;
            if (scanner == null || !scanner.IsExists)
                return;
            var disk = scanner.scannedDisk;
            if (disk == null)
            {
                disk = DiskInfoWrapper.Get(null, true);
                disk.customFolder = scanner.scannedFolder;
            }
            var window = new SourceInfoWindow { Owner = Global.Instance.MainWindow };
            window.Disk = disk;
            window.ShowDialog();
        }

        private bool IsChosen(AbstractFSObject item)
        {
            return item != null && Global.Instance.CleanupScanner != null && Global.Instance.CleanupScanner.Caddy.Contains(item);
        }

        private void OnTileClicked(object sender, EventArgs e)
        {
            if (sender is TileView tile && tile.DataObject != null && viewModel != null)
            {
                viewModel.ToggleForRemove(tile.DataObject);
                tile.Background = IsChosen(tile.DataObject) ? Chosen : SystemColors.ControlBrush;
            }
        }
    }
}
