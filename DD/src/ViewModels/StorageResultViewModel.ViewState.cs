using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Media;
using DD.classes;
using DD.Commands;
using DD.UserControls;
using DD.Views;
using NortaRo;
using Strings = DD.Resources.Strings.Default_aspx;

namespace DD.ViewModels
{
    /// <summary>
    /// Part of the results view model: the preview reload event and the preview state, the
    /// toolbar start/stop image and argument, the saved toolbar states, the filter view refresh,
    /// the lost-partition labels and the BitLocker and GPR "skipping wrong files" notices.
    /// </summary>
    public partial class StorageResultViewModel
    {
        #region Preview

        /// <summary>The results view reloads its preview (the scanned disk came back or went offline).</summary>
        public event Action ReloadPreview;

        /// <summary>
        /// The preview panel of the detailed results is open: the toolbar's preview button is
        /// checked and the shared toolbar state shows the panel.
        /// </summary>
        public bool PreviewVisible
        {
            get { return MainToolbar.Instance.PreviewVisible; }
            set
            {
                MainToolbar.Instance.PreviewVisible = value;
                PreviewButtonChecked = value;
                OnPropertyChanged("PreviewVisible");
            }
        }

        private ucFloatingNotification _previewNotification;
        /// <summary>The "preview the found files" tip, while it is shown.</summary>
        public ucFloatingNotification PreviewNotification
        {
            get { return _previewNotification; }
            set { _previewNotification = value; OnPropertyChanged("PreviewNotification"); }
        }

        #endregion

        #region Toolbar

        /// <summary>The main view model that shows this screen.</summary>
        public MainViewModel ParentModel
        {
            get { return Global.Instance.MainModel; }
        }

        private ImageSource _startStopButtonImage;
        /// <summary>The image of the start/stop/pause/restart toolbar button.</summary>
        public ImageSource StartStopButtonImage
        {
            get { return _startStopButtonImage; }
            set { _startStopButtonImage = value; OnPropertyChanged("StartStopButtonImage"); }
        }

        private MainCommands _startStopButtonArg;
        /// <summary>The command the start/stop toolbar button sends (start, stop, resume, restart).</summary>
        public MainCommands StartStopButtonArg
        {
            get { return _startStopButtonArg; }
            set { _startStopButtonArg = value; OnPropertyChanged("StartStopButtonArg"); }
        }

        private bool _infoBoxVisible;
        /// <summary>The count/size info box of the detailed results is shown.</summary>
        public bool InfoBoxVisible
        {
            get { return _infoBoxVisible; }
            set { _infoBoxVisible = value; OnPropertyChanged("InfoBoxVisible"); }
        }

        /// <summary>The toolbar and view states saved when recovery starts, until the screen comes back.</summary>
        private Dictionary<string, bool> savedButtonStates;

        /// <summary>
        /// Keeps the result view's toolbar and view states before recovery starts: leaving the
        /// screen (WillClosingView) hides them all.
        /// </summary>
        private void SaveButtonStates()
        {
            savedButtonStates = new Dictionary<string, bool>
            {
                { "PreviewButtonVisible", PreviewButtonVisible },
                { "PreviewButtonEnable", PreviewButtonEnable },
                { "TableViewButtonVisible", TableViewButtonVisible },
                { "TableViewButtonEnable", TableViewButtonEnable },
                { "IconsViewButtonVisible", IconsViewButtonVisible },
                { "IconsViewButtonEnable", IconsViewButtonEnable },
                { "PlainViewButtonVisible", PlainViewButtonVisible },
                { "PlainViewButtonEnable", PlainViewButtonEnable },
                { "StructViewButtonVisible", StructViewButtonVisible },
                { "StructViewButtonEnable", StructViewButtonEnable },
                { "SortButtonVisible", SortButtonVisible },
                { "SortButtonEnable", SortButtonEnable },
                { "SecondaryButtonVisible", SecondaryButtonVisible },
                { "SecondaryButtonEnable", SecondaryButtonEnable },
                { "StartStopButtonVisible", StartStopButtonVisible },
                { "StartStopButtonEnable", StartStopButtonEnable },
                { "DetailedResultsVisible", DetailedResultsVisible },
                { "SimpleResultsVisible", SimpleResultsVisible },
                { "SearchBoxVisible", SearchBoxVisible },
                { "InfoBoxVisible", InfoBoxVisible },
            };
        }

        /// <summary>Puts back the states that SaveButtonStates kept, once; nothing when none are kept.</summary>
        private void RestoreButtonStates()
        {
            if (savedButtonStates == null)
                return;
            var s = savedButtonStates;
            savedButtonStates = null;
            PreviewButtonVisible = s["PreviewButtonVisible"];
            PreviewButtonEnable = s["PreviewButtonEnable"];
            TableViewButtonVisible = s["TableViewButtonVisible"];
            TableViewButtonEnable = s["TableViewButtonEnable"];
            IconsViewButtonVisible = s["IconsViewButtonVisible"];
            IconsViewButtonEnable = s["IconsViewButtonEnable"];
            PlainViewButtonVisible = s["PlainViewButtonVisible"];
            PlainViewButtonEnable = s["PlainViewButtonEnable"];
            StructViewButtonVisible = s["StructViewButtonVisible"];
            StructViewButtonEnable = s["StructViewButtonEnable"];
            SortButtonVisible = s["SortButtonVisible"];
            SortButtonEnable = s["SortButtonEnable"];
            SecondaryButtonVisible = s["SecondaryButtonVisible"];
            SecondaryButtonEnable = s["SecondaryButtonEnable"];
            StartStopButtonVisible = s["StartStopButtonVisible"];
            StartStopButtonEnable = s["StartStopButtonEnable"];
            DetailedResultsVisible = s["DetailedResultsVisible"];
            SimpleResultsVisible = s["SimpleResultsVisible"];
            SearchBoxVisible = s["SearchBoxVisible"];
            InfoBoxVisible = s["InfoBoxVisible"];
        }

        #endregion

        #region Filters

        /// <summary>The type filter last applied, reselected in the side menu when the counts are rebuilt.</summary>
        FilterObject CurrentTypeFilterProperties { get; set; }

        /// <summary>
        /// After the file list is rebuilt, the folder that the "show" filter points at is looked
        /// up again by name among the new top folders; a folder that is gone switches the filter off.
        /// </summary>
        private void UpdateFilterViewIfNeed()
        {
            if (DetailedResultsView == null || DetailedResultsView.ViewFilter == null)
                return;
            FilterObject properties = FilterViewProperties;
            ShowItem item = properties == null ? null : properties.ObjectValue as ShowItem;
            if (item == null || item.ObjectValue == null)
                return;
            AbstractFolder folder = (AbstractFolder)item.ObjectValue;
            bool isExist = false;
            AbstractFolder root = SessionManager.shared.structuredFiles();
            if (root != null)
            {
                for (long i = 0; i < root.childrenCount; i++)
                {
                    if (root.childAtIndex(i) is AbstractFolder extFolder && extFolder.fileName == folder.fileName)
                    {
                        isExist = true;
                        ShowFolder = extFolder;
                        item.ObjectValue = extFolder;
                        break;
                    }
                }
            }
            if (!isExist)
            {
                ShowFolder = null;
            }
            DetailedResultsView.ViewFilter.IsActive = isExist;
        }

        #endregion

        #region Scan notifications

        /// <summary>Removes every scan notice and hides their panel.</summary>
        void ResetScanNotifications()
        {
            // The container is hidden explicitly because, for GPR scans, the
            // ScanNotificationVisible setter keeps it shown while user-selected parameters are
            // visible.
            ScanNotificationInfoList.Clear();
            ScanNotificationVisible = false;
            ScanNotificationContainerVisible = false;
        }

        /// <summary>
        /// Adds or reselects the encrypted-partition notice when the selected item's disk has a
        /// child of type dtBitlocker with a virtual file system. Does nothing when nothing is
        /// selected or no such child exists.
        /// </summary>
        void CheckForBitlockerPartition()
        {
            if ((DisksEnumerator.shared.selected == null) || (DisksEnumerator.shared.selected.disk == null))
                return;

            bool foundBitlocker = false;
            // Every child of the whole disk is checked, not only the selected volume, so a
            // matching partition elsewhere on the disk still raises the notice.
            foreach (DiskInfo part in DisksEnumerator.shared.selected.disk.allChildren)
            {
                if (part.diskType == DiskType.dtBitlocker && part.isVirtualFS)
                {
                    foundBitlocker = true;
                    break;
                }
            }
            if (!foundBitlocker)
                return;

            // An existing notice of this type is reused and only reselected, so repeated
            // checks never stack duplicates in the list.
            ScanNotificationInfo notification = FindNotification(NotificationActionType.ntBitlockerPartitionsFound);
            if (notification == null)
            {
                notification = new ScanNotificationInfo
                {
                    Title = Strings.msg3854,
                    ScanNotificationLabel = Strings.msg3855,
                    ScanNotificationDescr = Strings.msg3856,
                    ScanNotificationMainActionLabel = Strings.msg3857,
                    ScanNotificationSecondActionLabel = Strings.msg3225,
                    ScanNotificationMainBtnVisible = true,
                    ScanNotificationSecondBtnVisible = true,
                    NotificationType = NotificationActionType.ntBitlockerPartitionsFound,
                };
                ScanNotificationInfoList.Add(notification);
            }
            SelectedScanNotification = notification;
            ScanNotificationVisible = true;
            ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;
        }

        /// <summary>
        /// This notice is not looked up by type like the others, so this flag alone keeps it from
        /// being added more than once per scan.
        /// </summary>
        private bool skippingWrongFilesShowed { get; set; } = false;

        /// <summary>Offers to skip the reconstruction of damaged files when the GPR scanner asks for it.</summary>
        public void CheckForGprSkippingWrongFiles()
        {
            GprScanner gprScanner = Scanner.shared.gprScanner;
            if (gprScanner == null)
                return;

            if (!skippingWrongFilesShowed && gprScanner.IsNeedToNotifyAboutSkippingWrongFilesReconstruction)
            {
                ScanNotificationInfo notification = new ScanNotificationInfo
                {
                    Title = Strings.msg3848,
                    ScanNotificationLabel = Strings.msg3849,
                    ScanNotificationDescr = Strings.msg3850,
                    ScanNotificationMainActionLabel = Strings.msg3851,
                    ScanNotificationSecondActionLabel = Strings.msg3225,
                    ScanNotificationMainBtnVisible = true,
                    ScanNotificationSecondBtnVisible = true,
                    ScanNotificationChooseVarVisible = false,
                    NotificationType = NotificationActionType.ntGprSkippingWrongFiles,
                };

                if (Logger.IsVerbose)
                {
                    Logger.Info("show notification 'About Skipping Wrong Files Reconstruction'");
                }

                ScanNotificationInfoList.Add(notification);
                SelectedScanNotification = notification;
                ScanNotificationVisible = true;
                ScanNotificationHeaderVisible = ScanNotificationInfoList.Count() > 1;

                skippingWrongFilesShowed = true;
            }
        }

        #endregion

        #region Lost partitions

        /// <summary>The label of a lost partition: the text inside its first pair of double quotes, or null.</summary>
        private string GetLabelFromLostPartition(string lp)
        {
            string lbl = null;
            Match m = new Regex("\"(.*?)\"").Match(lp);
            if (m.Success)
            {
                lbl = m.Value.Replace("\"", "");
            }
            return lbl;
        }

        /// <summary>
        /// The tooltip of a lost partition, with its file system, size and label: the file system
        /// first comes from the first parenthesised text; a matching partition of the loaded
        /// session gives the real ones.
        /// </summary>
        private string GetToolTipForLostPartition(string lp, out string fs, out string size, out string lbl)
        {
            fs = null;
            size = null;
            lbl = null;

            Match m = new Regex("\\(.*?\\)").Match(lp);
            if (m.Success)
            {
                fs = m.Value.Replace("(", "").Replace(")", "");
            }

            DiskInfo parent = SessionManager.shared.partitionForLoadedSession();
            if (parent != null)
            {
                foreach (DiskInfo d in parent.allChildren)
                {
                    // Matching ignores case and the quotes in the session's label.
                    if (d.label.Replace("\"", "").ToLower() == lp.ToLower())
                    {
                        lbl = GetLabelFromLostPartition(d.label);
                        fs = d.fsType.ToString();
                        size = d.size.StringFromSize(true);
                        return $"{d.label} - {size}";
                    }
                }
            }
            // Without a match, the tooltip is the raw partition string and size and label stay null.
            return lp;
        }

        /// <summary>
        /// Adds a lost partition tile to the simple view, titled by its label when it has one. The
        /// simple view holds at most six tiles; with more partitions the sixth becomes a "+N" summary.
        /// </summary>
        private void CreateLostPartitionSimpleViewItem(string label, string title, string fs, string tooltip, string size)
        {
            int foundLPCount = SessionManager.shared.foundLostPartitions.Count();
            bool lostItemNotExist = LostPartitionsListSimpleView.Count() < 6;

            if (foundLPCount > 6 && LostPartitionsListSimpleView.Count() == 6)
            {
                lostItemNotExist = false;
            }

            if (lostItemNotExist)
            {
                var item = new FileTypeItem
                {
                    Label = label,
                    Title = String.IsNullOrEmpty(title) ? label : title,
                    IsLostPartition = true,
                    FileType = FileGroupType.ftAll,
                    ToolTip = tooltip,
                    SizeLabel = String.IsNullOrEmpty(size) ? "—" : size,
                    SubLabel = fs
                };
                LostPartitionsListSimpleView.Add(item);
            }
            else
            {
                var item = LostPartitionsListSimpleView.Last();
                // N counts the partitions not among the first five tiles: 9 found reads +4.
                item.SizeLabel = $"+{foundLPCount - (LostPartitionsListSimpleView.Count() - 1)}";
                item.IsLast = true;
            }
        }

        #endregion
    }
}
