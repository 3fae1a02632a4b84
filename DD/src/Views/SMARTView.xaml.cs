/*
 * Code-behind for a list of SMART attributes. Header clicks choose the sort column and direction,
 * and the choice is handed to the view model. Thumb drags and list resizes adjust the column
 * widths so the columns keep filling the list's width, with the status column or the second column
 * taking up the slack. Ctrl+C copies the selected attribute as one tab-separated row. A checkbox
 * stores a registry flag and shows a toast, and its description text is built from a resource
 * string that contains an HTML-style anchor.
 */
using DD.classes;
using DD.ViewModels;
using System;
using System.ComponentModel;
using System.Drawing.Printing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for SMARTView.xaml
    /// </summary>
    public partial class SMARTView : BaseView
    {
        /// <summary>
        /// Cached from DataContext on first use. While DataContext is still null this stays null
        /// and is read again on the next access; once cached, later DataContext changes are not
        /// picked up.
        /// </summary>
        private SMARTViewModel _viewModel;
        private SMARTViewModel ViewModel
        {
            get
            {
                if (_viewModel == null)
                    _viewModel = (SMARTViewModel)DataContext;
                return _viewModel;
            }
        }

        public SMARTView()
        {
            InitializeComponent();
            // Registered with handledEventsToo set to true, so thumb drags reach Thumb_DragDelta
            // even when the column header has already marked them handled.
            lvSmartAttrs.AddHandler(Thumb.DragDeltaEvent, new DragDeltaEventHandler(this.Thumb_DragDelta), true);
            lvSmartAttrs.SizeChanged += lvSmartAttrs_SizeChanged;
            lvSmartAttrs.KeyUp += lvSmartAttrs_KeyUp;

            // The initial sort is ascending on the header of column 1. SetCurrentSort later reads
            // that header's Tag to get the column index.
            sortColumn = (GridViewColumnHeader)gvAttrs.Columns[1].Header; // имя атрибута
            sortDirection = ListSortDirection.Ascending;
            HtmlTextBlock_Message.AddHandler(Hyperlink.ClickEvent, new RoutedEventHandler(this.Hyperlink_Click));
            setHyperLinkText();
            // The checkbox is set from the registry before its handlers are attached, so this
            // first assignment does not write back to the registry or show a toast.
            chkExtendedOpt.IsChecked = RegistryHelper.GetIntValue("SMART_JMICRON_USB_RAID_SUPPORT", 0) == 1;
            chkExtendedOpt.Checked += chkExtendedOpt_Checked;
            chkExtendedOpt.Unchecked += chkExtendedOpt_Checked;
        }

        private ListSortDirection sortDirection { get; set; }

        private GridViewColumnHeader sortColumn { get; set; }

        /// <summary>
        /// Clicking the current sort header flips the direction, for example ascending to
        /// descending. Clicking any other header makes it the sort column and resets the direction
        /// to ascending.
        /// </summary>
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        {
            var column = e.OriginalSource as GridViewColumnHeader;
            if (column == null)
                return;
            if (sortColumn == column)
            {
                sortDirection = sortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            }
            else
            {
                sortColumn = column;
                sortDirection = ListSortDirection.Ascending;
            }

            SetCurrentSort();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // The href is captured from the block's whole Html, not from the clicked Hyperlink,
            // and the event is marked handled only when the sender is an HtmlTextBlock.
            if (e.OriginalSource is Hyperlink && sender is HtmlTextBlock.HtmlTextBlock)
            {
                var tb = (HtmlTextBlock.HtmlTextBlock)sender;
                string hyperLinkUri = "href=\"(.*)\"";

                Match m = Regex.Match(tb.Html, hyperLinkUri);
                if (m.Success)
                {
                    Utils.OpenUrl(m.Groups[1].Value);
                }
                e.Handled = true;
            }
        }

        public void SetCurrentSort()
        {
            // The header Tag holds the column index. The same index goes to the list view's
            // SetSort and to the view model, which receives true for ascending.
            int columnIndex = Convert.ToInt32(sortColumn.Tag);
            this.lvSmartAttrs.SetSort(this.gvAttrs, columnIndex);

            ViewModel.SortDirection = sortDirection == ListSortDirection.Ascending;
            ViewModel.Sort(columnIndex, sortDirection);
        }

        private void GridViewColumnHeader_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Marking the double-click handled keeps it from routing any further from the header.
            e.Handled = true;
        }


        /// <summary>
        /// When a column shrinks, minimum widths are enforced and ColumnStatus absorbs the freed
        /// width. When a column grows, the overflow is taken from ColumnStatus unless that would
        /// leave it narrower than 70.
        /// </summary>
        private void Thumb_DragDelta(object sender, RoutedEventArgs e)
        {
            Thumb thumb = e.OriginalSource as Thumb;
            DragDeltaEventArgs args = e as DragDeltaEventArgs;
            if (args == null)
                return;

            GridViewColumnHeader column = thumb.TemplatedParent as GridViewColumnHeader;
            if (column == null)
                return;

            int columnIndex = Convert.ToInt32(column.Tag);
            double max = column.MaxWidth;
            // Usable width is the list width minus the vertical scrollbar and an 8-pixel margin.
            double lvWidth = lvSmartAttrs.ActualWidth - SystemParameters.VerticalScrollBarWidth - 8;
            double allColumnsWidth = 0.0;

            // Minimums by index: column 0 is at least 50, column 1 at least 130, and the others at
            // least 70. Example: with lvWidth 600 and columns summing to 560, ColumnStatus grows
            // by 40.
            if (args.HorizontalChange < 0)
            {
                if (column.Column.ActualWidth < 50 && columnIndex == 0)
                    column.Column.Width = 50;

                if (column.Column.ActualWidth < 130 && columnIndex == 1)
                    column.Column.Width = 130;

                if (column.Column.ActualWidth < 70 && columnIndex > 1)
                    column.Column.Width = 70;

                allColumnsWidth = gvAttrs.Columns.Sum(i => i.ActualWidth);
                ColumnStatus.Width += lvWidth - allColumnsWidth;

                return;
            }

            // While widening, column 0 is capped at 70.
            if (column.Column.ActualWidth > 70 && columnIndex == 0)
                column.Column.Width = 70;

            GridView gridview = lvSmartAttrs.View as GridView;

            allColumnsWidth = gridview.Columns.Sum(i => i.ActualWidth);

            // Example: columns summing to 650 against lvWidth 600 give an extraWidth of 50.
            double extraWidth = allColumnsWidth - lvWidth;

            // If ColumnStatus would drop below 70, the dragged column is shrunk back by the
            // overflow instead.
            if (ColumnStatus.ActualWidth - extraWidth < 70)
            {
                column.Column.Width = column.Column.Width - extraWidth;
                return;
            }

            // The column is clamped to its header's MaxWidth, if one is set, and ColumnStatus is
            // refilled with the freed width.
            if (!double.IsInfinity(max) && column.Column.ActualWidth > max)
            {
                column.Column.Width = max;
                if (!double.IsInfinity(max) && column.Column.ActualWidth > max)
                {
                    column.Column.Width = max;
                    allColumnsWidth = gridview.Columns.Sum(i => i.ActualWidth);
                    ColumnStatus.Width += lvWidth - allColumnsWidth;
                }
                return;
            }
            

            //middle
            ColumnStatus.Width -= extraWidth;
        }
        /// <summary>
        /// Column 1 receives whatever width remains after the other columns, the scrollbar and the
        /// 8-pixel margin. Example: list width 800, all columns 700 with column 1 at 200, scrollbar
        /// 17: sum = 500 + 25 = 525, so column 1 becomes 275. The result is floored at 120 after
        /// taking the absolute value.
        /// </summary>
        private void lvSmartAttrs_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            float sum = 0;
            if (sender is ListView && lvSmartAttrs.ActualWidth > 0)
            {

                for (int i = 0; i < gvAttrs.Columns.Count; i++)
                {
                    sum += Convert.ToInt32(gvAttrs.Columns[i].ActualWidth);

                }

                sum -= Convert.ToInt32(gvAttrs.Columns[1].ActualWidth);

                sum += (float)SystemParameters.VerticalScrollBarWidth + 8;
                var newWidth = Math.Abs(lvSmartAttrs.ActualWidth - sum);
                if (newWidth < 120)
                    newWidth = 120;
                gvAttrs.Columns[1].Width = newWidth;

            }
        }

        /// <summary>
        /// On Ctrl+C, the view model's SelectedAttribute is copied as Id, name, flag, current
        /// value, value, threshold and status flags, joined by tabs.
        /// </summary>
        void lvSmartAttrs_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
            {
                if (e.Key == Key.C)
                {
                    if (lvSmartAttrs.SelectedItem == null && ViewModel.SelectedAttribute == null)
                        return;

                    StringBuilder sb = new StringBuilder();
                    SmartAttributeWrapper saw = ViewModel.SelectedAttribute;
                    sb.Append(saw.Id);
                    sb.Append("\t");
                    sb.Append(saw.AttributeName);
                    sb.Append("\t");
                    sb.Append(saw.Flag);
                    sb.Append("\t");
                    sb.Append(saw.CurrentValue.ToString());
                    sb.Append("\t");
                    sb.Append(saw.Value);
                    sb.Append("\t");
                    sb.Append(saw.ThresholdValue.ToString());
                    sb.Append("\t");
                    sb.Append(saw.StatusFlagsStrValue);
                    Clipboard.SetText(sb.ToString());
                }
            }
        }

        private void lvSmartAttrs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utils.OpenUrl(e.Uri.ToString());
        }

        private void setHyperLinkText()
        {
            txtExtendedOptDescr.Inlines.Clear();
            Hyperlink newLink = null;
            string message = DD.Resources.Strings.Default_aspx.msg3695;
            // The pattern captures the text before the first anchor, the href, and everything up
            // to the last closing tag. Any text after the closing tag is not added.
            Regex r = new Regex("(?<text1>.*?)\\<a\\s+href=\"(?<link>.*?)\"\\>(?<text2>.*)<\\/a>", RegexOptions.None);
            var hrefMatch = r.Match(message);
            // If there is no match, the text block is left empty.
            if (hrefMatch.Success)
            {
                // Named groups come after group 0, in the order text1, link, text2. text1 becomes
                // a plain run, link creates the Hyperlink, and text2 becomes its text before the
                // link is appended.
                foreach (Group group in hrefMatch.Groups)
                {
                    if (group.Name == "link")
                    {
                        newLink = new Hyperlink()
                        {
                            NavigateUri = new Uri(group.Value)
                        };
                    }
                    else if (newLink != null && group.Name == "text2")
                    {
                        newLink.Inlines.Add(group.Value);
                        newLink.RequestNavigate += Hyperlink_RequestNavigate;
                        txtExtendedOptDescr.Inlines.Add(newLink);
                        newLink = null;
                    }
                    else if (group.Name.StartsWith("text"))
                    {
                        txtExtendedOptDescr.Inlines.Add(group.Value);
                    }
                }
            }
        }

        private void chkExtendedOpt_Checked(object sender, RoutedEventArgs e)
        {
            // Handles both Checked and Unchecked and stores 1 or 0 under the same key that the
            // constructor reads.
            RegistryHelper.SaveIntValue(Convert.ToInt32(chkExtendedOpt.IsChecked), "SMART_JMICRON_USB_RAID_SUPPORT");
            Global.Instance.ShowToastNotification(DD.Resources.Strings.Default_aspx.msg3277, "");
        }
    }
}
