/*
 * Lists the files processed by recovery or, when RemoverLog is set, a given stack of removed
 * files, in a ListView with a sortable GridView. In recovery mode the rows come from an
 * FSObjectProvider over the session's selected-files folder. Refresh runs at most once every two
 * seconds and skips a range location it has already handled, unless forced. A header's Tag is its
 * sort index, and a descending order adds UserPreferences.SortCount to it. Recovery mode saves the
 * sort to the registry and re-sorts through the session folder, while remover mode reorders
 * ProcessedFiles with LINQ. Column widths are kept in step by stretching the first column on
 * resize and by clamping columns and resizing ColumnState while a header is dragged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using DD.classes;
using NortaRo;
using System.Windows.Controls.Primitives;

namespace DD {
    /// <summary>
    /// Interaction logic for RecoveryLogWindow.xaml
    /// </summary>
    public partial class RecoveryLogWindow : Window {
        /// <summary>
        /// It is put directly in front of an item's recoveredFileName with no separator added.
        /// </summary>
        public string RecoveryPath { get; set; }
        public bool RemoverLog { get; set; } // The window for show remover log

        private UserPreferences userPrefs = new UserPreferences("RecoveryLog", 800, 530);

        /// <summary>
        /// MinValue means no refresh has happened yet, so the first Refresh is never throttled.
        /// </summary>
        DateTime LastRefresh { get; set; } = DateTime.MinValue;
        /// <summary>
        /// MaxValue means no range has been handled yet, so the first non-null range always passes
        /// the duplicate check.
        /// </summary>
        ulong ProcessedLocation { get; set; } = ulong.MaxValue;
        ListSortDirection _sortDirection = ListSortDirection.Ascending;
        GridViewColumnHeader _sortColumn = null;
        /// <summary>
        /// Created on the first Refresh and reused after that; later refreshes only swap its Folder
        /// while holding SyncRoot.
        /// </summary>
        private FSObjectProvider ItemsProvider;
        AbstractFolder ObjectWrapper;

        public RecoveryLogWindow() {
            InitializeComponent();
            lvLog.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(Thumb_DragDelta), true);
            Height = userPrefs.WindowHeight;
            Width = userPrefs.WindowWidth;
            Top = userPrefs.WindowTop;
            Left = userPrefs.WindowLeft;
            WindowState = userPrefs.WindowState;
            Topmost = false;
        }

        private void initSort() {
            // A stored value above SortCount is descending, with column tag value minus SortCount;
            // for example SortCount + 2 selects the column tagged 2 in descending order, while a
            // value equal to SortCount counts as ascending.
            var fileSort = (FolderObjectSort)RegistryHelper.GetIntValue("RecoverLogSort", (int)FolderObjectSort.NameAZ);

            int sort = (int)fileSort > UserPreferences.SortCount ? (int)fileSort - UserPreferences.SortCount : (int)fileSort;

            _sortDirection = (int)fileSort > UserPreferences.SortCount ? ListSortDirection.Descending : ListSortDirection.Ascending;

            // The first header whose Tag equals the decoded index becomes the sort column.
            foreach (GridViewColumn col in gvFileList.Columns) {
                if (col.Header is GridViewColumnHeader && Convert.ToInt32(((GridViewColumnHeader)col.Header).Tag) == sort) {
                    _sortColumn = (GridViewColumnHeader)col.Header;
                    break;
                }
            }
            SetCurrentSort(fileSort);
        }

        private void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e) {

        }

        int VerticalScrollBarWidth() {
            // The system scroll bar width plus 8, cut to an int; a width of 17 gives 25.
            var sbSize = SystemParameters.VerticalScrollBarWidth;
            // The margin left = 4 + margin right 4 = 8
            return (int)sbSize + 8;
        }

        // Изменение размера колонки окна в зависимости от размера главного окна
        private void lvLog_SizeChanged(object sender, SizeChangedEventArgs e) {
            float sumWidth = 0;

            // The first column takes whatever width the other columns and the scroll bar leave,
            // but never less than 120. Each column width is rounded by Convert.ToInt32. For a list
            // 800 wide with the others summing 500, the scroll bar allowance of 25 gives 525 and a
            // first column of 275. Math.Abs means that if the others are too wide, the overflow
            // itself is used.
            if (sender is ListView && lvLog.ActualWidth > 0) {
                for (int i = 0; i < gvFileList.Columns.Count; i++) {
                    sumWidth += Convert.ToInt32(gvFileList.Columns[i].ActualWidth);
                }

                sumWidth -= Convert.ToInt32(gvFileList.Columns[0].ActualWidth);
                sumWidth += VerticalScrollBarWidth();

                double FindColumn;

                FindColumn = Math.Abs(lvLog.ActualWidth - sumWidth);

                if (FindColumn < 120) {
                    FindColumn = 120;
                }
                
                gvFileList.Columns[0].Width = FindColumn;
            }

        }

        private void lvLog_Loaded(object sender, RoutedEventArgs e) {
            // The handler only reads sender, so null args are enough to size the first column once
            // on load; the sort is set up only in recovery mode.
            lvLog_SizeChanged(lvLog, null);

            if (!RemoverLog) {
                initSort();
            }
        }

        private void imgPreview_Click(object sender, RoutedEventArgs e) {
            Button imgFile = sender as Button;
            // ContainerFromElement finds the row that holds the clicked button, and selecting it
            // makes SelectedItem that row's item.
            var item = lvLog.ContainerFromElement(imgFile) as ListBoxItem;
            item.IsSelected = true;
            var recoveryExternal = lvLog.SelectedItem as AbstractFile;
            if (recoveryExternal == null) {
                return;
            }
            try {
                // The file is shown selected in its folder, using the directory part of the
                // combined path.
                string fullPath = RecoveryPath + recoveryExternal.recoveredFileName;
                ProcessStartHelper.OpenFolderAndSelectItem(System.IO.Path.GetDirectoryName(fullPath), fullPath);
            }
            catch (Exception err) {
                // This logging line reads recoveryExternal itself, which is an AbstractFile here.
                Logger.Info("show in explorer: {0}", recoveryExternal.Name);
                Logger.Info(err.Message);
            }
        }

        void Thumb_DragDelta(object sender, RoutedEventArgs e) {
            // Registered with handledEventsToo set to true, so it still runs when the header has
            // already handled the drag. Columns tagged 0 and 4 are only kept at least 60 wide.
            var thumb = e.OriginalSource as Thumb;
            var dragDelta = e as DragDeltaEventArgs;
            if (dragDelta == null) {
                return;
            }
            var column = thumb.TemplatedParent as GridViewColumnHeader;
            if (column == null) {
                return;
            }
            int ColumnTag = Convert.ToInt32(column.Tag);
            if (ColumnTag == 0 || ColumnTag == 4) {
                //Зажимаем хедер, если размер хедера слишком маленький
                if (column.Column.ActualWidth < 60) {
                    column.Column.Width = 60;
                }
                return;
            }

            // A header without an explicit MaxWidth has PositiveInfinity here, hence the
            // IsInfinity checks below.
            double pathMaxWidth = column.MaxWidth;

            //Ширина свободного пространства
            double ListSize = lvLog.ActualWidth - VerticalScrollBarWidth();
            double SumColWidth = 0;

            //Если изменяем размер колонки в сторону уменьшения
            if (dragDelta.HorizontalChange < 0) {
                // When shrinking, the column tagged 1 stops at 120 and higher tags stop at 60.
                // Otherwise the freed space minus 8 goes to ColumnState, or just 1 if the columns
                // already overflow. For example, ListSize 775 and a column sum of 700 make
                // ColumnState 67 wider.
                if (column.Column.ActualWidth < 120 && ColumnTag == 1) {
                    column.Column.Width = 120;
                }
                else if (column.Column.ActualWidth < 60 && ColumnTag > 1) {
                    column.Column.Width = 60;
                }
                else {
                    //Сумма ширин всех колонок

                    SumColWidth = (lvLog.View as GridView).Columns.Sum(i => i.ActualWidth);
                    if (ListSize - SumColWidth >= 0)
                        ColumnState.Width += ListSize - SumColWidth - 8; // устанавливаем максимальный размер
                    else
                        ColumnState.Width += 1;
                }
            }
            //Если изменяем размер колонки в сторону увеличения
            else {
                // When growing, resizeSumWidth is the column sum minus ListSize minus 8; a sum of
                // 800 against 775 gives 17. ColumnState gives up that much only if it stays at
                // least 60 wide, and a negative value makes it wider.
                SumColWidth = (lvLog.View as GridView).Columns.Sum(i => i.ActualWidth);
                double resizeSumWidth = SumColWidth - ListSize - 8;

                //Если clState не меньше MinWidth при изменении размера хедера, то меняем размер clState
                if ((ColumnState.ActualWidth - resizeSumWidth) >= 60) {
                    // A column wider than its MaxWidth is set back to MaxWidth rather than taking
                    // width from ColumnState.
                    if (!Double.IsInfinity(pathMaxWidth) && column.Column.ActualWidth > pathMaxWidth) {
                        column.Column.Width = pathMaxWidth; //установка максимальной ширины хедера, 
                                                            //если свободное пространство есть, но хедер больше своей максимальной ширины
                        if (!Double.IsInfinity(pathMaxWidth) && column.Column.ActualWidth > pathMaxWidth) {
                            column.Column.Width = pathMaxWidth;
                            SumColWidth = (lvLog.View as GridView).Columns.Sum(i => i.ActualWidth);
                            if (ListSize - SumColWidth >= 0)
                                ColumnState.Width += ListSize - SumColWidth - 8; // устанавливаем максимальный размер
                            else
                                ColumnState.Width += 1;
                        }
                    }
                    else {
                        ColumnState.Width -= resizeSumWidth;
                    }
                }
            }
        }

        /// <summary>
        /// Filled only by SetData(stack); remover sorting reads it.
        /// </summary>
        private Stack<AbstractFSObject> ProcessedFiles { get; set; }
        public void SetData(Stack<AbstractFSObject> processedFiles) {
            ProcessedFiles = processedFiles;
            // A stack enumerates most recently pushed first, so that is the order shown until a
            // sort is chosen.
            lvLog.ItemsSource = ProcessedFiles;
        }
        public void SetData() {
            // Not forced, so this call is subject to the two-second throttle.
            Refresh(null);
        }

        public void Refresh(RangeWithFile range, bool force = false) {
            // A call less than two seconds after the last one is dropped unless force is set. A
            // non-null range is also dropped if its location equals the last one handled.
            if (LastRefresh != DateTime.MinValue) {
                if ((DateTime.Now - LastRefresh).TotalSeconds < 2 && !force) {
                    return;
                }
            }
            if (range != null) {
                if (ProcessedLocation != UInt64.MaxValue && ProcessedLocation == range.location) {
                    return;
                }
                ProcessedLocation = range.location;
            }
            LastRefresh = DateTime.Now;

            if (ObjectWrapper == null) {
                // The folder is fetched once and kept; later calls reuse it.
                ObjectWrapper = SessionManager.shared.selectedFilesFolder();
            }
            // DeferRefresh holds back view updates until Dispose, so the provider's Refresh shows
            // up as one view refresh. For an existing provider, the folder swap and refresh run
            // under SyncRoot.
            var deferRefresh = lvLog.Items.DeferRefresh();
            if (ItemsProvider == null) {
                ItemsProvider = new FSObjectProvider(ObjectWrapper);
                lvLog.ItemsSource = ItemsProvider;
                ItemsProvider.Refresh();
                deferRefresh.Dispose();
            }
            else {
                lock (ItemsProvider.SyncRoot) {
                    ItemsProvider.Folder = ObjectWrapper;
                    ItemsProvider.Refresh();
                    deferRefresh.Dispose();
                }
            }
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e) {
            GridViewColumnHeader column = (e.OriginalSource as GridViewColumnHeader);
            if (column == null) {
                return;
            }
            // Clicking the current sort column reverses its direction; clicking another column
            // starts ascending.
            if (_sortColumn == column) {
                // Toggle sort direction.
                _sortDirection = (_sortDirection == ListSortDirection.Ascending ? 
                    ListSortDirection.Descending : 
                    ListSortDirection.Ascending);
            }
            else {
                _sortColumn = column;
                _sortDirection = ListSortDirection.Ascending;
            }

            // Descending adds SortCount to the tag, which is the encoding that initSort decodes;
            // tag 2 descending becomes SortCount + 2.
            var sortIndex = Convert.ToInt32(column.Tag);
            if (_sortDirection == ListSortDirection.Descending) {
                sortIndex += UserPreferences.SortCount;
            }
            
            FolderObjectSort sort = (FolderObjectSort)sortIndex;
            SetCurrentSort(sort);
        }

        public void SetCurrentSort(FolderObjectSort sort) {
            // The indicator image named "SortIndicator" in each header's template is shown only on
            // the header whose Tag matches, and headers whose template lacks the image are
            // skipped.
            var columnTag = Convert.ToInt32(_sortColumn.Tag);
            foreach (GridViewColumn col in gvFileList.Columns) {
                if (col.Header is GridViewColumnHeader) {
                    var header = (GridViewColumnHeader)col.Header;
                    var SortIndicatorImage = (Image)header.Template.FindName("SortIndicator", header);
                    if (SortIndicatorImage != null) {
                        if (Convert.ToInt32(header.Tag) == columnTag) {
                            _sortColumn = header;
                            SortIndicatorImage.Visibility = Visibility.Visible;
                            if (_sortDirection == ListSortDirection.Ascending) {
                                SortIndicatorImage.Source = Utils.FindImageByName("SortIconAsc");
                            }
                            else {
                                SortIndicatorImage.Source = Utils.FindImageByName("SortIconDesc");
                            }
                        }
                        else {
                            SortIndicatorImage.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }

            // Remover sorting happens in memory and is not saved. Recovery sorting is saved to the
            // registry, set on the session folder, and refreshed with force so the throttle does
            // not drop it.
            if (RemoverLog) {
                SortRemoveResults(sort);
            }
            else {
                RegistryHelper.SaveIntValue((int)sort, "RecoverLogSort");
                SessionManager.shared.selectedFilesFolder().sort = sort;
                Refresh(null, true);
            }
        }

        // Sorting of remover logs
        private void SortRemoveResults(FolderObjectSort sort) {
            // OrderBy is lazy, so the stack is read when the list enumerates it, and ties keep
            // stack order. A sort value not listed leaves this null, and assigning null empties
            // the list.
            IEnumerable<AbstractFSObject> sortedOrder = null;
            switch (sort) {
                case FolderObjectSort.NameAZ:
                    sortedOrder = ProcessedFiles.OrderBy(i => i.fileName);
                    break;
                case FolderObjectSort.NameZA:
                    sortedOrder = ProcessedFiles.OrderByDescending(i => i.fileName);
                    break;
                case FolderObjectSort.SizeAsc:
                    sortedOrder = ProcessedFiles.OrderBy(i => i.size);
                    break;
                case FolderObjectSort.SizeDesc:
                    sortedOrder = ProcessedFiles.OrderByDescending(i => i.size);
                    break;
                case FolderObjectSort.TypeAsc:
                    sortedOrder = ProcessedFiles.OrderBy(i => i.StringType);
                    break;
                case FolderObjectSort.TypeDesc:
                    sortedOrder = ProcessedFiles.OrderByDescending(i => i.StringType);
                    break;
                case FolderObjectSort.Error:
                    sortedOrder = ProcessedFiles.OrderBy(i => i.Error);
                    break;
                case FolderObjectSort.ErrorDesc:
                    sortedOrder = ProcessedFiles.OrderByDescending(i => i.Error);
                    break;
            }
            lvLog.ItemsSource = sortedOrder;
        }

       //======= Control for the Recovery Log Window  
        private void ClearSelection() {
            // Hides the sort indicator on every header that has one in its template.
            foreach (GridViewColumn col in gvFileList.Columns) {
                if (col.Header is GridViewColumnHeader) {
                    var header = (GridViewColumnHeader)col.Header;
                    var SortIndicatorImage = (Image)header.Template.FindName("SortIndicator", header);
                    if (SortIndicatorImage != null) {
                        SortIndicatorImage.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e) {
            // The geometry is saved under the "RecoveryLog" preferences that the constructor
            // loaded.
            userPrefs.WindowHeight = Height;
            userPrefs.WindowWidth = Width;
            userPrefs.WindowTop = Top;
            userPrefs.WindowLeft = Left;
            userPrefs.WindowState = WindowState;
            userPrefs.Save();
        }
    }
}
