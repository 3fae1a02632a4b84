/*
 * Lists an array of attribute objects in a ListView, sizes the second grid column to fill leftover
 * width, and marks one column header with a sort arrow. Each row is a wrapper that takes the
 * window's current dInfo reference when it is created, so dInfo should be set before
 * ReloadAttributes runs. SetCurrentSort first hides the indicator image in every header through
 * ClearSelection, then shows the image in _sortColumn with the arrow picked by _sortDirection.
 */
using DD.classes;
using NortaRo;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.ComponentModel;

namespace DD
{
    /// <summary>
    /// Interaction logic for SmartAttrsWindow.xaml
    /// </summary>
    public partial class SmartAttrsWindow : Window
    {
        public SmartAttrsWindow()
        {
            InitializeComponent();
        }

        #region Fields
        private ListSortDirection _sortDirection = ListSortDirection.Ascending;

        private GridViewColumnHeader _sortColumn;
        #endregion Fields

        #region Properties
        public DiskInfo dInfo { get; set; } = null;
        private SmartInfoAttribute[] SmartAttributes { get; set; }
        #endregion Properties

        public void ReloadAttributes(SmartInfoAttribute[] value)
        {
            // Stored before the list is cleared, so a null array still replaces the previous one
            // and leaves the list empty.
            SmartAttributes = value;
            try
            {
                lvSmartAttrs.Items.Clear();
                if (SmartAttributes == null) { return; }
                foreach (SmartInfoAttribute attr in SmartAttributes)
                {
                    lvSmartAttrs.Items.Add(new classes.SmartAttributeWrapper() { Attribute = attr, dInfo = dInfo });
                }
            }
            catch (Exception ex)
            {
                // Errors while filling are only written to the console, so the list can stay
                // partly filled.
                Console.WriteLine("ReloadAttributes exception:" + ex.Message);
            }
        }

        /// <summary>
        /// The system scrollbar width plus an 8-pixel margin, e.g. a width of 17 gives 25.
        /// </summary>
        private int VerticalScrollBarWidth() { return (int)SystemParameters.VerticalScrollBarWidth + 8; }
        
        private void LvSmartAttrs_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Column 1 gets whatever the other columns and the scrollbar leave; e.g. columns 100,
            // 200 and 80 sum to 380, minus 200 gives 180, plus 25 gives 205, and a 500-wide list
            // sets column 1 to 295.
            float colVariableWidth = 0;
            if (sender is ListView && lvSmartAttrs.ActualWidth > 0)
            {
                //add non variable columns
                for (int i = 0; i < gvAttrs.Columns.Count; i++)
                {
                    // Each width is rounded to whole pixels before it is added.
                    colVariableWidth += Convert.ToInt32(gvAttrs.Columns[i].ActualWidth);
                }
                //the variable width column is column #2
                colVariableWidth -= Convert.ToInt32(gvAttrs.Columns[1].ActualWidth);
                colVariableWidth += VerticalScrollBarWidth();
                double difference = Math.Abs(lvSmartAttrs.ActualWidth - colVariableWidth);
                // When the list is narrower than the fixed columns, Math.Abs makes the gap
                // positive and this floor applies, e.g. 150 against 205 gives 55, raised to 120.
                if (difference < 120) { difference = 120; }
                gvAttrs.Columns[1].Width = difference;
            }
        }

        private void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Stops the double-click during tunnelling, so handlers after this one do not receive
            // it.
            e.Handled = true;
        }

        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
        }

        private void ClearSelection()
        {
            foreach (GridViewColumn gvc in gvAttrs.Columns)
            {
                if (gvc.Header is GridViewColumnHeader)
                {
                    GridViewColumnHeader header = (GridViewColumnHeader) gvc.Header;
                    // Headers that are not GridViewColumnHeader objects, or whose template has no
                    // SortIndicator image, are skipped.
                    Image arrow = (Image)header.Template.FindName("SortIndicator", header);
                    if (arrow != null)
                    {
                        arrow.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        public void SetCurrentSort()
        {
            ClearSelection();
            // _sortColumn must be set before this call, since its template is searched without a
            // null check.
            Image arrow = (Image)_sortColumn.Template.FindName("SortIndicator", _sortColumn);
            if (arrow != null)
            {
                arrow.Visibility = Visibility.Visible;
                if (_sortDirection == ListSortDirection.Ascending)
                {
                    arrow.Source = DD.classes.ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.arrowTableSortAscending_200pct);
                }
                else
                {
                    arrow.Source = DD.classes.ImageExtension.ImageSourceFromBitmap(DD.Properties.Resources.arrowTableSortDescending_200pct);
                }
            }
        }
    }
}
