/*
 * Drives the cleanup start list: it restores and saves the column sort under the
 * LastCleanupDiskSort registry key and forwards load, sort and selection events to the view model.
 * It also resizes columns so the list fills its width. On a list resize the first column takes the
 * space left by the others. While a header is dragged, a sizing column named ColumnSize absorbs
 * the difference. Clicking a folder's remove image asks the view model to remove that custom
 * folder. On its first access, the lazy view model getter also gives the view model a reference
 * back to this view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DD.classes;
using DD.ViewModels;
using NortaRo;
using Microsoft.WindowsAPICodePack.Shell;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for CleanUpStartView.xaml
    /// </summary>
    public partial class CleanUpStartView : BaseView
    {
        CleanUpStartViewModel? _viewModel = null;
        private CleanUpStartViewModel ViewModel
        {
            get {
                if (_viewModel == null)
                {
                    _viewModel = (CleanUpStartViewModel)DataContext;
                    _viewModel.View = this;
                }
                return _viewModel;
            }
        }

        public CleanUpStartView()
        {
            InitializeComponent();
            // Passing true for handledEventsToo lets drag deltas already marked handled by the
            // header still reach Thumb_DragDelta.
            lvDriveList.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
        }

        public void SetCurrentSort()
        {
            int sort = RegistryHelper.GetIntValue("LastCleanupDiskSort", 0);
            var direction = ViewModel.SortDirection ? System.ComponentModel.ListSortDirection.Ascending : System.ComponentModel.ListSortDirection.Descending;
            SetCurrentSort(sort, direction);
        }
        public void SetCurrentSort(int sort, System.ComponentModel.ListSortDirection direct)
        {
            // Codes 4–7 map onto columns 0–3 while direction is passed separately, e.g. code 6
            // selects column 2.
            if (sort > 3) sort -= 4;
            lvDriveList.SetSort(gvFileList, sort);
            lvDriveList.SortDirection = direct;
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is GridViewColumnHeader column)) return;
            // The code returned for the clicked header is saved first, so SetCurrentSort and the
            // view model both see the new value.
            int sort = lvDriveList.GridViewColumnHeaderClick(column, 4);
            RegistryHelper.SaveIntValue(sort, "LastCleanupDiskSort");
            SetCurrentSort(sort, lvDriveList.SortDirection);
            ViewModel.OnSortChanged();
        }

        private void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void removeCustomFolder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Image img)) return;
            DiskInfoTreeItem? item = img.DataContext as DiskInfoTreeItem;
            // Non-folders and command items are ignored; a null DataContext item still falls
            // through to RemoveCustomFolder with null.
            if (item != null && (!item.IsFolder || item.IsCommandItem)) return;
            StorageInfo.CurrentItem = null;
            ViewModel.RemoveCustomFolder(item);
        }


        private void lvDriveList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            float width = 0;
            if (sender is ListView && lvDriveList.ActualWidth>0)
            {
                // Adds every column's width, each rounded to an integer, then drops the first
                // column and adds the scrollbar width plus 18 pixels.
                for (int i = 0; i < gvFileList.Columns.Count; i++)
                {
                    width += Convert.ToInt32(gvFileList.Columns[i].ActualWidth);
                }
                width -= Convert.ToInt32(gvFileList.Columns[0].ActualWidth);
                width += (float)SystemParameters.VerticalScrollBarWidth + 18;
                // E.g. list 600, other columns 100 and 80, scrollbar 17: width is 215, so the
                // first column becomes 385; Math.Abs and the 120 floor keep it positive when the
                // list is narrower.
                double w = Math.Abs(lvDriveList.ActualWidth - width);
                if (w < 120) w = 120;
                gvFileList.Columns[0].Width = w;
            }
        }

        private void lvDriveList_Loaded(object? sender, RoutedEventArgs e)
        {
            SetCurrentSort();
            ViewModel.ReloadItems();    
        }

        private void Thumb_DragDelta(object sender, RoutedEventArgs e)
        {
            var originalThumb = e.OriginalSource as Thumb;
            var args = e as DragDeltaEventArgs;
            if (args == null) return;
            var header = originalThumb.TemplatedParent as GridViewColumnHeader;
            if (header == null) return;

             // The header's Tag acts as a column index, with a missing Tag treated as 0, the first
             // column.
             int headtag = Convert.ToInt32(header.Tag!=null ? header.Tag : 0);
            double min = header.MinWidth;
            double max = header.MaxWidth;
            // The width available to columns is the list width minus the scrollbar width and 8
            // pixels.
            var totalWidth = lvDriveList.ActualWidth - SystemParameters.VerticalScrollBarWidth - 8;
            var w = 0.0;

            // When shrinking, the first column is held at 210 or more and the others at 60 or
            // more, then ColumnSize takes up the gap so the columns fill totalWidth exactly.
            if (args.HorizontalChange < 0)
            {
                if(header.Column.ActualWidth < 210 && headtag == 0)
                    header.Column.Width = 210;

                if (header.Column.ActualWidth < 60 && headtag > 0)
                    header.Column.Width = 60;

                w = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
                ColumnSize.Width += totalWidth - w;
                return;
            }

            w = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
            var overflow = w - totalWidth;

            // E.g. totalWidth 500, columns 540, overflow 40, ColumnSize 100: 100 − 40 = 60 is
            // below 80, so the dragged column gives back the 40 instead.
            if (ColumnSize.ActualWidth - overflow < 80)
            {
                header.Column.Width = header.Column.Width - overflow;
            }
            else
            {
                // Otherwise a column dragged past its MaxWidth is clamped to it and ColumnSize is
                // refitted; within limits, ColumnSize shrinks by the overflow.
                if (!double.IsInfinity(max) && header.Column.ActualWidth > max)
                {
                    header.Column.Width = max;

                    if (!double.IsInfinity(max) && header.Column.ActualWidth > max)
                    {
                        header.Column.Width = max;
                        w = (lvDriveList.View as GridView).Columns.Sum(i => i.ActualWidth);
                        ColumnSize.Width += totalWidth - w;
                        return;
                    }
                }
                else
                {
                    ColumnSize.Width -= overflow;
                }
            }


        }

        private void lvDriveList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ViewModel.SelectedItemChanged(sender, e);
        }

    }
}
