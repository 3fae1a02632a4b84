/*
 * Shows details about a selected disk, partition or volume as a list of expandable DetailedInfo
 * groups bound to lvInfo. Changes to SelectedItem, CurrentItem, ShowHidden and
 * SelectedSideMenuItem all go through OnCurrentItemChanged to UpdateDataInfo, which takes
 * CurrentItem from SelectedItem when it is unset and then either collapses PanelInfo or calls
 * SetGeneralInfo. SetGeneralInfo builds a first group from RAID, SSH or plain disk data, chosen by
 * extraInfo keys, then adds a group per parent, a group per descendant through recursion and, for
 * partition-like items, a group for the item itself. The last row of each group gets a zero bottom
 * border, so separator lines are drawn only between rows. The file also passes button and combo
 * box events to the view model and opens help pages.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using DD.classes;
using DD.ViewModels;

using NortaRo;
using AT.MIN;
using Strings = DD.Resources.Strings;
using DD.Resources;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for StorageInfoView.xaml
    /// </summary>
    public partial class StorageInfoView : BaseView
    {
        #region Constructor

        /// <summary>
        /// The constructor needs no arguments; every value shown comes from the dependency
        /// properties below, set later by bindings or code.
        /// </summary>
        public StorageInfoView()
        {
            InitializeComponent();
            // This runs after InitializeComponent because it touches PanelInfo and lvInfo, which
            // exist only once the XAML is loaded. No property is set yet, so CurrentItem and
            // SelectedItem are null and the panel starts collapsed.
            UpdateDataInfo();
        }
        #endregion

        #region Public Members

        /// <summary>
        /// Registered with the same change callback as the item properties, so picking another side
        /// menu entry also rebuilds the info panel.
        /// </summary>
        public static DependencyProperty selectedSideMenuItemProperty = DependencyProperty.Register("SelectedSideMenuItem", typeof(object), typeof(StorageInfoView), new PropertyMetadata(OnCurrentItemChanged));
        public SideMenuItem? SelectedSideMenuItem
        {
            get
            {
                return (SideMenuItem?)GetValue(StorageInfoView.selectedSideMenuItemProperty);
            }
            set
            {
                // Bindings and styles write the dependency property directly and skip this setter,
                // so OnPropertyChanged fires only when code assigns the property. The change
                // callback runs in both cases.
                SetValue(StorageInfoView.selectedSideMenuItemProperty, value);
                OnPropertyChanged(nameof(SelectedSideMenuItem));
            }
        }

        /// <summary>
        /// Typed as object because UpdateDataInfo accepts either a DiskInfoWrapper or a
        /// CustomFolder here.
        /// </summary>
        public static DependencyProperty SelectedItemProperty = DependencyProperty.Register("SelectedItem", typeof(object), typeof(StorageInfoView), new PropertyMetadata(OnCurrentItemChanged));
        /// <summary>
        /// Shared change callback for four properties. The cast holds because each registration
        /// names StorageInfoView as the owner type.
        /// </summary>
        private static void OnCurrentItemChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            StorageInfoView targetObject = (StorageInfoView)obj;
            targetObject.UpdateDataInfo();
        }

        public object SelectedItem
        {
            get { return GetValue(SelectedItemProperty); }
            set { SetValue(SelectedItemProperty, value); OnPropertyChanged(nameof(SelectedItem)); }
        }

        /// <summary>
        /// Assigning this property runs UpdateDataInfo through the change callback, so setting it
        /// from inside UpdateDataInfo re-enters that method before the outer call goes on.
        /// </summary>
        public static DependencyProperty CurrentItemProperty = DependencyProperty.Register("CurrentItem", typeof(DiskInfoWrapper), typeof(StorageInfoView), new PropertyMetadata(OnCurrentItemChanged));
        public DiskInfoWrapper CurrentItem
        {
            get { return (DiskInfoWrapper)GetValue(CurrentItemProperty); }
            set { SetValue(CurrentItemProperty, value); OnPropertyChanged(nameof(CurrentItem)); }
        }

        /// <summary>
        /// Registered without a change callback, so toggling it does not rebuild the info list.
        /// </summary>
        public static DependencyProperty ShowTabsProperty = DependencyProperty.Register("ShowTabs", typeof(bool), typeof(StorageInfoView));
        public bool ShowTabs
        {
            get { return (bool)GetValue(ShowTabsProperty); }
            set { SetValue(ShowTabsProperty, value); OnPropertyChanged(nameof(ShowTabs)); }
        }

        /// <summary>
        /// Has the change callback, so toggling it rebuilds the list. Hidden parents and hidden
        /// children are then added to it or left out.
        /// </summary>
        public static DependencyProperty ShowHiddenProperty = DependencyProperty.Register("ShowHidden", typeof(bool), typeof(StorageInfoView), new PropertyMetadata(OnCurrentItemChanged));
        public bool ShowHidden
        {
            get { return (bool)GetValue(ShowHiddenProperty); }
            set { SetValue(ShowHiddenProperty, value); OnPropertyChanged(nameof(ShowHidden)); }
        }

        /// <summary>
        /// No change callback; a new caption does not rebuild the list.
        /// </summary>
        public static DependencyProperty CaptionLabelProperty = DependencyProperty.Register("CaptionLabel", typeof(string), typeof(StorageInfoView));
        public string CaptionLabel
        {
            get { return (string)GetValue(CaptionLabelProperty); }
            set { SetValue(CaptionLabelProperty, value); OnPropertyChanged(nameof(CaptionLabel)); }
        }

        #endregion

        #region Private Members

        private StorageStartBaseViewModel? _viewModel = null;
        /// <summary>
        /// Caches the first DataContext that is a StorageStartBaseViewModel. Once cached, later
        /// DataContext changes are not picked up, and until then it returns null.
        /// </summary>
        private StorageStartBaseViewModel? ViewModel
        {
            get
            {
                if (_viewModel == null && DataContext is StorageStartBaseViewModel)
                {
                    _viewModel = (StorageStartBaseViewModel)DataContext;
                }
                return _viewModel;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// CurrentItem is taken from SelectedItem only while CurrentItem is null, so once it is
        /// set, a new SelectedItem does not replace it here. Example: SelectedItem holds a
        /// DiskInfoWrapper and CurrentItem is null; the wrapper is copied over, and the panel is
        /// shown and filled from it.
        /// </summary>
        public void UpdateDataInfo()
        {
            if (CurrentItem == null && this.SelectedItem != null)
            {
                // Check for disk or partition
                if (SelectedItem is DiskInfoWrapper)
                {
                    // This assignment goes through the change callback, so a nested UpdateDataInfo
                    // call builds the list for the new CurrentItem before this call continues.
                    CurrentItem = (DiskInfoWrapper)SelectedItem;
                }

                // Check for custom folder
                if (SelectedItem is CustomFolder)
                {
                    // A custom folder returns before the disk path below, so SetGeneralInfo is
                    // never reached for it.
                    PanelInfo.Visibility = Visibility.Visible;
                    SetCustomFolderInfo((CustomFolder)SelectedItem);
                    return;
                }
            }

            if (CurrentItem == null)
            {
                PanelInfo.Visibility = Visibility.Collapsed;
                // ItemsSource is cleared before Items.Clear because WPF throws
                // InvalidOperationException on Items.Clear while an ItemsSource is in use.
                this.lvInfo.ItemsSource = null;
                this.lvInfo.Items.Clear();
                return;
            }

            PanelInfo.Visibility = Visibility.Visible;
            SetGeneralInfo();
        }
        #endregion

        #region Events

        public event EventHandler? MainButtonClicked;

        public event EventHandler? LinkedButtonClicked;

        /// <summary>
        /// Hands the click to the cached view model, so DataContext must already be a
        /// StorageStartBaseViewModel when the button is pressed.
        /// </summary>
        void BtnBitlockerUnlock_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.BitlockerUnlockAction(sender, e);
        }

        /// <summary>
        /// Picks the help page by context. A BackupStartViewModel data context wins first, then the
        /// side menu type for RAID, SSH or GP recovery. Any other case falls through to the default
        /// page.
        /// </summary>
        private void btnShowTutorial_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (DataContext != null && DataContext is BackupStartViewModel)
            {
                Utils.OpenUrl(Strings.Default_aspx.msg3133);
                return;
            }

            if (SelectedSideMenuItem != null)
            {
                MainViewMode? type = (SelectedSideMenuItem != null) ? (MainViewMode?)SelectedSideMenuItem.Type : null;
                if (type == MainViewMode.mStorageRaids)
                {
                    Utils.OpenUrl("https://www.recoveryvendor.example/raidrcvr/");
                    return;
                }
                else if (type == MainViewMode.mStorageSSH)
                {
                    Utils.OpenUrl(Strings.Default_aspx.msg3683);
                    return;
                }
                else if (type == MainViewMode.mGPRecovery)
                {
                    Utils.OpenUrl(Strings.Default_aspx.msg3815);
                    return;
                }
            }

            Utils.OpenUrl("https://www.recoveryvendor.example/dd4wspldtrcvr/");
            return;
        }

        #endregion

        #region Private Methods

        #region UI Methodes
        /// <summary>
        /// Looks up the template part named "Popup" on the hovered ComboBox. A placement callback
        /// is attached only when none is set yet, so repeated mouse enters do not stack handlers.
        /// </summary>
        private void ComboBox_MouseEnter(object sender, MouseEventArgs e)
        {
            ComboBox c = (ComboBox)sender;
            System.Windows.Controls.Primitives.Popup? pop = c.Template.FindName("Popup", c) as System.Windows.Controls.Primitives.Popup;
            if (pop != null && pop.CustomPopupPlacementCallback == null)
            {
                pop.CustomPopupPlacementCallback += new System.Windows.Controls.Primitives.CustomPopupPlacementCallback(popupFix);
            }
        }

        /// <summary>
        /// Places the popup below the target with right edges aligned, measured from the target's
        /// top-left corner. Example: popup 200 wide, target 150x30 gives Y=30 and X=-200+150=-50.
        /// Because the width is over 44, X becomes -46.
        /// </summary>
        private System.Windows.Controls.Primitives.CustomPopupPlacement[] popupFix(Size popupSize, Size targetSize, Point p)
        {
            p.Y = targetSize.Height;
            p.X = popupSize.Width * -1.0f;
            p.X += targetSize.Width;

            if (targetSize.Width > 44)
            {
                p.X += 4;
            }

            // One placement is returned, with Horizontal as the primary axis WPF uses when it has
            // to move the popup to keep it on screen.
            return new System.Windows.Controls.Primitives.CustomPopupPlacement[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(p, System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal) };
        }
        #endregion

        #region Info Methods
        /// <summary>
        /// Adds a type row with the fixed value "NAS", then one row per extra-info dictionary. Bus
        /// and size rows come last, and the size row carries the zero border.
        /// </summary>
        private void SetSSHExtraInfo(DetailedInfo element, DiskInfo info)
        {
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2585, Value = "NAS", BorderLines = new Thickness(0, 0, 0, 1) });

            // The "as" cast yields null when the stored value is not an array of string
            // dictionaries.
            var extraInfo = info.extraInfo["ExtraSSHReadableInfo"] as Dictionary<string, string>[];
            foreach (var item in extraInfo)
            {
                // Only dictionaries with exactly two entries are shown, read by the "title" and
                // "value" keys; entries of any other size are skipped.
                if (item.Count == 2)
                {
                    string name = item["title"];
                    string value = item["value"];
                    element.Children.Add(new DetailedInfo() { Caption = name, Value = value, BorderLines = new Thickness(0, 0, 0, 1) });
                }
            }

            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0048, Value = info.bus, BorderLines = new Thickness(0, 0, 0, 1) });
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0051, Value = info.size.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 0) });
        }


        /// <summary>
        /// Adds type and file system rows, then one row for each optional key found in the RAID
        /// dictionary. Because the size row is conditional, the last row may not be the final one,
        /// and callers reset the last border themselves.
        /// </summary>
        private void SetRaidExtraInfo(DetailedInfo element, DiskInfo info)
        {
            var extraInfo = info.extraInfo["ExtraInfoRaidKey"] as ConcurrentDictionary<string, object>;
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2585, Value = Strings.Default_aspx.msg2604, BorderLines = new Thickness(0, 0, 0, 1) });
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0055, Value = info.fsType.ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            if (extraInfo.ContainsKey("level"))
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg3401, Value = extraInfo["level"].ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (extraInfo.ContainsKey("type"))
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2584, Value = extraInfo["type"].ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (extraInfo.ContainsKey("state"))
            {
                element.Children.Add(new DetailedInfo() { Caption = $"{Strings.Default_aspx.msg0359}:", Value = extraInfo["state"].ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (extraInfo.ContainsKey("foundDisks") && extraInfo.ContainsKey("totalDisks"))
            {
                // Shown as found(total); for example, 3 found of 4 disks reads "3(4)".
                string value = $"{extraInfo["foundDisks"]}({extraInfo["totalDisks"]})";
                element.Children.Add(new DetailedInfo() { Caption = $"{Strings.Default_aspx.msg2830}:", Value = value, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (extraInfo.ContainsKey("uuid"))
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg3500, Value = extraInfo["uuid"].ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            // A zero size is treated as unknown and leaves the row out.
            if (info.size > 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0051, Value = info.size.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 0) });
            }
        }

        private void SetCustomFolderInfo(CustomFolder folder)
        {
            return;
        }

        /// <summary>
        /// Each APFS volume statistic is shown only when its key exists. The capacity values are
        /// unboxed as ulong, which C# allows only when the boxed value is exactly a ulong; anything
        /// else throws, and SetGeneralInfo's catch handles it.
        /// </summary>
        private void SetApfsVolumeInfo(DetailedInfo element, DiskInfo info)
        {
            var extraInfo = info.extraInfo;
            object obj;
            string value;

            var tempertEdgeLine = new Thickness(0, 0, 0, 1);

            if (extraInfo.ContainsKey("ExtraApfsCapacityQuota"))
            {
                obj = extraInfo["ExtraApfsCapacityQuota"];
                value = ((ulong)obj).StringFromSize();
                element.Children.Add(new DetailedInfo() { Caption = "Quota:", Value = value, BorderLines = tempertEdgeLine });
            }

            if (extraInfo.ContainsKey("ExtraApfsCapacityInUse"))
            {
                obj = extraInfo["ExtraApfsCapacityInUse"];
                value = ((ulong)obj).StringFromSize();
                element.Children.Add(new DetailedInfo() { Caption = "In use:", Value = value, BorderLines = tempertEdgeLine });
            }

            if (extraInfo.ContainsKey("ExtraApfsNumFiles"))
            {
                obj = extraInfo["ExtraApfsNumFiles"];
                value = obj.ToString();
                element.Children.Add(new DetailedInfo() { Caption = "Files:", Value = value, BorderLines = tempertEdgeLine });
            }

            if (extraInfo.ContainsKey("ExtraApfsNumFolders"))
            {
                obj = extraInfo["ExtraApfsNumFolders"];
                value = obj.ToString();
                element.Children.Add(new DetailedInfo() { Caption = "Folders:", Value = value, BorderLines = tempertEdgeLine });
            }

            if (extraInfo.ContainsKey("ExtraApfsNumSnapshots"))
            {
                obj = extraInfo["ExtraApfsNumSnapshots"];
                value = obj.ToString();
                element.Children.Add(new DetailedInfo() { Caption = "Snaphots:", Value = value, BorderLines = tempertEdgeLine });
            }
        }

        /// <summary>
        /// Adds fusion rows only when the fusion flag exists and is true. The GUID and tier keys
        /// are then read without checks, so they must be stored whenever the flag is true.
        /// </summary>
        private void SetApfsPhysicalStoreInfo(DetailedInfo element, DiskInfo info)
        {
            var extraInfo = info.extraInfo;
            if (!extraInfo.ContainsKey("ExtraApfsFusionEnabled")) { return; } // cannot guarantee it has been set

            object obj = extraInfo["ExtraApfsFusionEnabled"];
            if ((bool)obj == false) { return; } // fusion not enabled, no need to add it to result

            var tempertEdgeLine = new Thickness(0, 0, 0, 1);

            obj = extraInfo["ExtraApfsFusionGuid"];
            element.Children.Add(new DetailedInfo() { Caption = "Fusion GUID:", Value = obj.ToString(), BorderLines = tempertEdgeLine });

            obj = extraInfo["ExtraApfsFusionTier"];
            element.Children.Add(new DetailedInfo() { Caption = "Fusion Tier:", Value = obj.ToString(), BorderLines = tempertEdgeLine });
        }

        /// <summary>
        /// Adds the container GUID when present. A Fusion row is added only when the flag is true;
        /// a false flag adds nothing.
        /// </summary>
        private void SetApfsContainerInfo(DetailedInfo element, DiskInfo info)
        {
            object obj;
            var extraInfo = info.extraInfo;
            var tempertEdgeLine = new Thickness(0, 0, 0, 1);

            if (extraInfo.ContainsKey("ExtraInfoPartitionGuidKey"))
            {
                obj = extraInfo["ExtraInfoPartitionGuidKey"];
                element.Children.Add(new DetailedInfo() { Caption = "Container GUID:", Value = obj.ToString(), BorderLines = tempertEdgeLine });
            }

            if (extraInfo.ContainsKey("ExtraApfsFusionEnabled"))
            {
                obj = extraInfo["ExtraApfsFusionEnabled"];

                if ((bool)obj)
                {
                    element.Children.Add(new DetailedInfo() { Caption = "Fusion:", Value = "YES", BorderLines = tempertEdgeLine });
                }
            }
        }

        private void SetGeneralInfo()
        {
            try
            {
                // Each DetailedInfo in this list becomes one expandable group in lvInfo, in
                // insertion order.
                var list = new List<DetailedInfo>();
                DiskInfo diskInfo = CurrentItem.dInfo;

                DetailedInfo element = new DetailedInfo() { Caption = Strings.Default_aspx.msg0045, IsExpanded = true, IsInfoRow = false, ButtonShowInfoWindowVisible = false };
                element.Info = CurrentItem;
                // For partitions and logical volumes that have parents, the first group describes
                // the first parent disk instead of the item itself.
                if (CurrentItem.dInfo != null && CurrentItem.dInfo.parents != null && CurrentItem.dInfo.parents.Count() > 0)
                {
                    if (CurrentItem.GroupOrder == DiskTypeGroup.DTGLogicalVolumes || CurrentItem.GroupOrder == DiskTypeGroup.DTGPartitions)
                    {
                        diskInfo = CurrentItem.dInfo.parents.First();
                    }
                }

                // RAID data is checked before SSH data, so an entry with both keys is shown as
                // RAID.
                if (diskInfo.extraInfo.ContainsKey("ExtraInfoRaidKey"))
                {
                    SetRaidExtraInfo(element, diskInfo);
                }
                else if (diskInfo.extraInfo.ContainsKey("ExtraSSHReadableInfo"))
                {
                    SetSSHExtraInfo(element, diskInfo);
                }
                else
                {
                    SetDiskInfo(element, diskInfo);
                }
                // Every branch adds a type row first, so Children is never empty and index Count-1
                // is valid.
                element.Children[element.Children.Count - 1].BorderLines = new Thickness(0, 0, 0, 0);
                list.Add(element);

                if (CurrentItem.dInfo != null)
                {
                    // Each ancestor gets its own collapsed group, with its label placed into a
                    // localized caption by sprintf. Hidden ancestors are skipped unless ShowHidden
                    // is set.
                    foreach (DiskInfo parentItem in CurrentItem.dInfo.allParents)
                    {
                        if (!ShowHidden && parentItem.isHidden) { continue; }

                        string parentLabel = Tools.sprintf(Localizer.LocalizeString("msg3164"), parentItem.label);
                        DetailedInfo parentElement = new DetailedInfo() { Caption = parentLabel, IsExpanded = false, IsInfoRow = false };

                        SetDiskInfo(parentElement, parentItem);

                        parentElement.Children[parentElement.Children.Count - 1].BorderLines = new Thickness(0, 0, 0, 0);
                        list.Add(parentElement);
                    }
                }

                // Adds every descendant of the current item, depth first, after the parent groups.
                AddRecurciveChildren(list, CurrentItem.dInfo);
                // Partitions, logical volumes and APFS containers also get a group for the item
                // itself. Its empty label makes MoreInfo use a default caption.
                if (CurrentItem.GroupOrder == DiskTypeGroup.DTGLogicalVolumes || CurrentItem.GroupOrder == DiskTypeGroup.DTGPartitions || CurrentItem.DiskType == DiskType.APFSContainer)
                {
                    list.Add(MoreInfo(CurrentItem.dInfo, ""));
                }
                // Assigning a new list replaces whatever the view showed before.
                this.lvInfo.ItemsSource = list;
            }
            catch (Exception ex)
            {
                if (CurrentItem == null)
                {
                    Logger.Info("CurrentItem is null");
                }
                if (CurrentItem.dInfo == null)
                {
                    Logger.Info("dInfo is null");
                }
                Logger.Info(ex.Message);

                PanelInfo.Visibility = Visibility.Collapsed;
                // ItemsSource is cleared before Items for the same reason as in UpdateDataInfo.
                this.lvInfo.ItemsSource = null;
                this.lvInfo.Items.Clear();
                return;
            }
        }

        /// <summary>
        /// Walks the child tree in pre-order. A hidden child is left out while ShowHidden is false,
        /// but its descendants are still visited. Example: disk, then hidden partition A, then
        /// volume B; only B's group is added.
        /// </summary>
        private void AddRecurciveChildren(List<DetailedInfo> details, DiskInfo di)
        {
            foreach (var child in di.children)
            {
                string label = Tools.sprintf(Localizer.LocalizeString("msg3165"), child.label);

                bool showInfo = true;
                if (!ShowHidden && child.isHidden)
                {
                    showInfo = false;
                }
                if (showInfo)
                {
                    details.Add(MoreInfo(child, label));
                }
                AddRecurciveChildren(details, child);
            }
        }

        /// <summary>
        /// Type and file system values come from CurrentItem even when info is a parent disk, while
        /// the other rows come from info. A null string, a zero size or free size, a negative
        /// physical number or no children leave their row out.
        /// </summary>
        private void SetDiskInfo(DetailedInfo element, DiskInfo info)
        {
            // This row is always added, which keeps Children non-empty for the last-border reset
            // in SetGeneralInfo.
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2585, Value = CurrentItem.GroupName, BorderLines = new Thickness(0, 0, 0, 1) });
            if (info.fsType != NortaRo.FSType.None)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0055, Value = CurrentItem.FileSystemString, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.productId != null)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0046, Value = info.productId, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.serial != null)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2095, Value = info.serial, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.vendor != null)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0058, Value = info.vendor, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.bus != null)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0048, Value = info.bus, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.productRevision != null)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0049, Value = info.productRevision, BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.size > 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0051, Value = info.size.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.freeSize > 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0052, Value = info.freeSize.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.physicalNumber >= 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2582, Value = info.physicalNumber.ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
            if (info.children.Length > 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0056, Value = info.children.Length.ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            }
        }

        /// <summary>
        /// Builds a collapsed group for one disk entry, with a default caption when the label is
        /// empty. RAID entries return early with SetRaidExtraInfo's rows only. Otherwise the file
        /// system and offset rows are always added, so the last-border reset below always has a
        /// row.
        /// </summary>
        private DetailedInfo MoreInfo(DiskInfo info, string label)
        {
            DetailedInfo element = new DetailedInfo() { Caption = label, IsExpanded = false, IsInfoRow = false };
            if (element.Caption.Length == 0)
            {
                element.Caption = Strings.Default_aspx.msg2712;
            }

            if (info.extraInfo.ContainsKey("ExtraInfoRaidKey"))
            {
                SetRaidExtraInfo(element, info);
                return element;
            }

            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0055, Value = info.fsType.ToString(), BorderLines = new Thickness(0, 0, 0, 1) });
            element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0641, Value = info.offset.ToString(), BorderLines = new Thickness(0, 0, 0, 1) });

            // Windows hard disks show their device path, and other types show the volume DOS path.
            // Either row is skipped when that path is null or empty.
            if (info.diskType == DiskType.WindowsHDD)
            {
                if (info.DevicePath != null && info.DevicePath.Length > 0)
                {
                    element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2489, Value = info.DevicePath, BorderLines = new Thickness(0, 0, 0, 1) });
                }
            }
            else
            {
                if (info.VolumeDosPath != null && info.VolumeDosPath.Length > 0)
                {
                    element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg2489, Value = info.VolumeDosPath, BorderLines = new Thickness(0, 0, 0, 1) });
                }
            }

            if (info.size > 0)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0051, Value = info.size.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 1) });
            }

            // Free space is shown only when it differs from the size; for example, 500 GB with 120
            // GB free shows both, while 0 and 0 shows neither.
            if (info.freeSize != info.size)
            {
                element.Children.Add(new DetailedInfo() { Caption = Strings.Default_aspx.msg0052, Value = info.freeSize.StringFromSize(), BorderLines = new Thickness(0, 0, 0, 1) });
            }

            // Only the three APFS disk types get extra rows, each from its own helper.
            if (info.diskType == DiskType.APFSPartition)
            {
                SetApfsPhysicalStoreInfo(element, info);
            }
            else if (info.diskType == DiskType.APFSContainer)
            {
                SetApfsContainerInfo(element, info);
            }
            else if (info.diskType == DiskType.APFSNormalVol)
            {
                SetApfsVolumeInfo(element, info);
            }

            element.Children[element.Children.Count - 1].BorderLines = new Thickness(0, 0, 0, 0);
            return element;
        }

        /// <summary>
        /// The cluster size change is passed on only when the view model is a GPRStartViewModel;
        /// for any other view model it is ignored.
        /// </summary>
        private void cbClusterSize_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ViewModel != null && ViewModel is GPRStartViewModel)
            {
                ((GPRStartViewModel)ViewModel).ClusterSize_SelectionChanged(sender, e);
            }
        }
        #endregion
        #endregion
    }
}
