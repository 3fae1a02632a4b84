/*
 * Runs the progress window for a lost-partition scan of DisksEnumerator.shared.selected. InitUI
 * records the disk's current child count and the start time. UpdateProgress is the per-step
 * callback: it moves the bar, shows the elapsed and remaining time, and returns false once a
 * cancel has been requested. ScanComplete switches the buttons, reports how many children were
 * added since InitUI, and clears the shared selection. Closing while InProgress is true asks for
 * confirmation and always keeps the window open; a "Yes" sets the flags so the scan stops and
 * ScanComplete closes the window later.
 */
using NortaRo;
using DD.classes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using DD.Resources;
using AT.MIN;
using Range = NortaRo.Range;

namespace DD
{
    /// <summary>
    /// Interaction logic for FindLostPartitionWindow.xaml
    /// </summary>
    public partial class FindLostPartitionWindow : Window
    {
        /// <summary>
        /// Disk label inserted into the completion messages msg3055 and msg3054.
        /// </summary>
        public string DisklLabel { get; set; }
        /// <summary>
        /// Set by Cancel or by a confirmed close; UpdateProgress returns false on its next call
        /// once this is set.
        /// </summary>
        private bool CancelScan;
        /// <summary>
        /// Set only by a confirmed close, so the window closes itself when ScanComplete runs.
        /// </summary>
        private bool NeedClose;
        /// <summary>
        /// Child count taken at InitUI. During the scan, the current count minus this value gives
        /// the number found so far; ScanComplete overwrites it with that difference.
        /// </summary>
        private int PartitionCount;
        private DateTime startDate;
        /// <summary>
        /// Distinct diskUIDs of the children that existed before the scan; a duplicate UID is
        /// stored once.
        /// </summary>
        private List<string> ListExistingPartitions { get; set; }
        public FindLostPartitionWindow()
        {
            InitializeComponent();

        }
        public bool InProgress { get; set; }
        /// <summary>
        /// Must run before the scan starts, while DisksEnumerator.shared.selected is set; it resets
        /// both flags and the start time that CalcRemain measures from.
        /// </summary>
        public void InitUI()
        {
            txtScanStatus.Text = NortaRo.Localizer.LocalizeString("msg2862");
            CancelScan = false;
            NeedClose = false;
            PrgrBar.Maximum = 10;
            PrgrBar.Value = 0;
            PartitionCount = DisksEnumerator.shared.selected.allChildren.Count();
            startDate = DateTime.Now;
            ListExistingPartitions = new List<string>();
            foreach (var p in DisksEnumerator.shared.selected.allChildren)
            {
                if (!ListExistingPartitions.Contains(p.diskUID))
                    ListExistingPartitions.Add(p.diskUID);
            }
        }

        /// <summary>
        /// A zero-length range would give the bar a maximum of 0, so 100 is used instead. Only a
        /// RangeWithStage updates the time text. For example, location 250 with length 1000 fills a
        /// quarter of the bar.
        /// </summary>
        public bool UpdateProgress(Range range)
        {
            PrgrBar.Maximum = range.length;
            if (range.length == 0)
                PrgrBar.Maximum = 100;
            PrgrBar.Value = range.location;
            if (range is RangeWithStage)
                txtScanStatus.Text = CalcRemain((RangeWithStage)range);
            if (CancelScan)
                return false;

            return true;
        }

        /// <summary>
        /// Clears InProgress, which lets the window close. A null selection closes the window at
        /// once without showing any results.
        /// </summary>
        public void ScanComplete()
        {
            Global.Instance.ResetProgress();
            InProgress = false;
            if (DisksEnumerator.shared.selected == null)
            {
                this.Close();
                return;
            }
            PrgrBar.Value = PrgrBar.Maximum;
            PrgrBar.IsIndeterminate = false;
            btnCancel.Visibility = Visibility.Hidden;
            btnDone.Visibility = Visibility.Visible;
            txtProgress.Text = Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3055"), DisklLabel);
            txtScanStatus.Html = NortaRo.Localizer.LocalizeString("msg3056");
            // The "found" messages replace the default ones only when the child count grew; for
            // example, 5 children at InitUI and 8 now gives PartitionCount 3.
            if (DisksEnumerator.shared.selected.allChildren.Count() > PartitionCount)
            {
                PartitionCount = DisksEnumerator.shared.selected.allChildren.Count() - PartitionCount;
                txtProgress.Text = Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3054"), DisklLabel);
                txtScanStatus.Html = Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3057"),  PartitionCount);
            }
            // After this point, TimeLabel returns an empty string, because it depends on the
            // selection.
            DisksEnumerator.shared.selected = null;

            if (NeedClose)
            {  
                this.Close();
            }
        }


        private void BtnDone_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelScan = true;
        }

        /// <summary>
        /// While the scan runs, the close is always cancelled, even after "Yes"; the window then
        /// closes from ScanComplete through NeedClose.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (InProgress)
            {
                CustomMessageBoxWindow messageBox = new CustomMessageBoxWindow(DD.Resources.Strings.Default_aspx.msg2781,
                    DD.Resources.Strings.Default_aspx.msg2781, MessageBoxButton.YesNo, MessageBoxImage.Warning)
                {
                    YesButtonText = DD.Resources.Strings.Default_aspx.msgyes,
                    NoButtonText = DD.Resources.Strings.Default_aspx.msgno
                };
                // The overlay is shown only for as long as the modal prompt is open.
                Global.Instance.OverlayVisible = true;
                messageBox.ShowDialog();
                Global.Instance.OverlayVisible = false;
                if (messageBox.Result == MessageBoxResult.Yes)
                {
                    CancelScan = true;
                    NeedClose = true;
                }
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Extrapolates linearly from the speed so far: 30 s elapsed at location 250 of 1000 gives
        /// 30 / 250 × 750 = 90 s remaining.
        /// </summary>
        private string CalcRemain(RangeWithStage range)
        {
            TimeSpan elapsed = DateTime.Now - startDate;

            int remain_secs = (int)((((double)elapsed.TotalSeconds) / range.location) * (range.length - range.location));


            var result = TimeLabel((int)elapsed.TotalSeconds, remain_secs);

            return result;
        }


        /// <summary>
        /// msg3070 takes the number of children found so far, the elapsed time, and the remaining
        /// time prefixed with "~".
        /// </summary>
        private string TimeLabel(int elapse, int remain)
        {
            if (DisksEnumerator.shared.selected == null)
                return "";
            string re = "~";
            re += StringExtension.StringTimeFromTime(remain);
            string el = StringExtension.StringTimeFromTime(elapse);

            return Tools.sprintf(NortaRo.Localizer.LocalizeString("msg3070"),
                DisksEnumerator.shared.selected.allChildren.Count() - PartitionCount, el, re);
        }
    }
}
