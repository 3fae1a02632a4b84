/*
 * Code-behind for a WPF view that shows the disk list as a tree, filtered by which side-menu mode
 * is selected. When the list loads it hooks the view model's reload and disk-removed actions and
 * the list's sort event, then builds the tree. ReloadData does the work: it reads display settings
 * from the registry, builds and sorts a fresh root node using VisibleDisksMask and
 * shouldDisplayDisk, swaps it in, and updates counts and the placeholder and tips flags. The
 * notifications offset follows the list's width, or -1 when the list is hidden.
 */
using DD.classes;
using DD.Properties;
using DD.Resources;
using NortaRo;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Threading;
using System.Text.Json;
using DD.ViewModels;

namespace DD.Views
{
    public partial class StorageStartView : BaseDiskListView
    {
        /// <summary>
        /// Filled from DataContext on the first read of ViewModel and kept afterwards, even if
        /// DataContext later changes.
        /// </summary>
        private StorageStartViewModel viewModel;

        public StorageStartView()
        {
            InitializeComponent();
        }

        private StorageStartViewModel ViewModel
        {
            get
            {
                if (viewModel == null)
                    viewModel = (StorageStartViewModel)DataContext;
                return viewModel;
            }
        }

        private MainViewMode ViewMode
        {
            get
            {
                return (MainViewMode)ViewModel?.SelectedSideMenuItem.Type;
            }
        }

        private void StorageInfoView_MainButtonClicked(object sender, System.EventArgs e)
        {
            ViewModel?.StartAction(sender, null);
        }

        private void StorageInfoView_LinkedButtonClicked(object sender, System.EventArgs e)
        {
            ViewModel?.LoadLastSession();
        }

        private void panEmptyPlaceHolder_Click(object sender, RoutedEventArgs e)
        {
            // Selects the side-menu entry at index 1, the same entry ReloadData checks to choose
            // between the empty placeholder and the tips.
            ViewModel.homeViewModel.SideMenuCollection[1].IsSelected = true;
        }

        private void btnSSHConnect_Click(object sender, RoutedEventArgs e)
        {
            ViewModel?.NewNetworkConnection();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utils.OpenUrl(e.Uri.ToString());
        }

        private void tvDiskList_Loaded(object sender, RoutedEventArgs e)
        {
            setHyperLinkText();

            // Each handler is removed before it is added, so repeated Loaded events never attach
            // it twice.
            ViewModel.ReloadDataAction -= ReloadData;
            ViewModel.ReloadDataAction += ReloadData;
            
            ViewModel.DiskRemovedAction -= DiskRemoved;
            ViewModel.DiskRemovedAction += DiskRemoved;

            tvDiskList.DataContext = ViewModel;
            
            tvDiskList.OnSortChanged -= Sort_Changed;
            tvDiskList.OnSortChanged += Sort_Changed;
            
            // Passes the list width truncated to whole pixels when the list is visible, otherwise
            // -1.
            UpdateNotificationsOffset(ViewModel.DiskListVisible ? (int)tvDiskList.ActualWidth : -1);
            ReloadData();
        }
        
        private void Sort_Changed(object sender, System.EventArgs e)
        {
            // Registry values below 4 give true, so a missing value (default 0) gives true and 5
            // gives false.
            ViewModel.SortDirection = RegistryHelper.GetIntValue("LastDiskSort", 0) < 4;
            ReloadData();
        }

        private void DiskRemoved()
        {
            // Closes an open context menu on the drive list when the view model reports a removed
            // disk.
            if (tvDiskList.lvDriveList.ContextMenu.IsOpen)
                tvDiskList.lvDriveList.ContextMenu.IsOpen = false;
        }

        private void ReloadData()
        {
            if (ViewModel == null)
            {
                return;
            }
            
            // Hidden devices are shown only when the stored value is exactly 1.
            this.ShowHidden = RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
            // Counters are zeroed first; if the rebuild throws, the exception is swallowed,
            // StorageCount stays 0 and the previous tree stays in place.
            ViewModel.StorageCount = 0;
            ViewModel.RaidsCount = 0;
            ViewModel.HiddenStorageCount = 0;

            try
            {
                // The tree is filled and sorted on a new root and assigned only afterwards, so the
                // list never holds a half-built tree.
                var newRootNode = new DiskInfoTreeItem();
                UpdateVisibleDisks(newRootNode);
                Sort(newRootNode, null);

                tvDiskList.RootNode = newRootNode;
                // Counts top-level children only, not nested items.
                ViewModel.StorageCount = tvDiskList.RootNode.Children.Count();

                // Re-selects the view model's current item in the new tree.
                if (ViewModel.CurrentItem != null)
                    tvDiskList.SetSelectedItem(ViewModel.CurrentItem);
                ViewModel.DiskListReloaded();
            }
            catch (System.Exception)
            {
            }

            // With an empty list, the placeholder shows unless entry 1 is selected; in that case
            // tips show only while disk enumeration is still running.
            if (!ViewModel.homeViewModel.SideMenuCollection[1].IsSelected && tvDiskList.lvDriveList.Nodes.Count == 0)
            {
                ViewModel.EmptyPlaceHolderVisible = true;
            }
            else
            {
                ViewModel.EmptyPlaceHolderVisible = false;
                if (ViewModel.homeViewModel.SideMenuCollection[1].IsSelected && tvDiskList.lvDriveList.Nodes.Count == 0 && Global.Instance.IsDiskEnumProcess)
                {
                    ViewModel.TipsVisible = true;
                }
                else
                {
                    ViewModel.TipsVisible = false;
                }
            }
        }

        public override bool shouldDisplayDisk(DiskInfo disk)
        {
            // Offline iOS devices are hidden before the base rules are consulted.
            if (disk.diskType == DiskType.kIOSDevice && disk.IosOffline)
                return false;
            return base.shouldDisplayDisk(disk);
        }

        public override DiskTypeMask VisibleDisksMask
        {
            get
            {
                // Maps the selected mode to a disk-type mask; any mode not listed falls back to
                // AllMask.
                switch (ViewMode)
                {
                    case MainViewMode.mStorage: return AllMask;
                    case MainViewMode.mStorageHW: return (DiskTypeMask)6;
                    case MainViewMode.mStorageLV: return DiskTypeMask.DTVolumeMask;
                    case MainViewMode.mStorageRaids: return BaseDiskListView.RAID_MASK;
                    case MainViewMode.mStorageSSH: return BaseDiskListView.NAS_MASK;
                    case MainViewMode.mStorageO: return DiskTypeMask.DTUnknowMask;
                    default: return AllMask;
                }
            }
        }
        
        /// <summary>
        /// Splits the localized message around one anchor tag into plain text, the href and the
        /// link text. For "Click &lt;a href=\"…\"&gt;here&lt;/a&gt;", groups come in number order:
        /// group 0 is skipped, "Click " is added as text, the href builds the link and "here" fills
        /// it. Text after the closing tag is not captured, and if the message does not match, the
        /// block stays empty.
        /// </summary>
        private void setHyperLinkText()
        {
            txtSSHConnect.Inlines.Clear();
            Hyperlink currentLink = null;
            string message = DD.Resources.Strings.Default_aspx.msg3676;
            var regex = new Regex("(?<text1>.*?)\\<a\\s+href=\"(?<link>.*?)\"\\>(?<text2>.*)<\\/a>");
            var match = regex.Match(message);
            if (match.Success)
            {
                foreach (Group group in match.Groups)
                {
                    if (group.Name == "link")
                    {
                        currentLink = new Hyperlink()
                        {
                            NavigateUri = new System.Uri(group.Value.ToString())
                        };
                        continue;
                    }

                    if (currentLink != null && group.Name == "text2")
                    {
                        currentLink.Inlines.Add(group.Value);
                        // Each built link routes navigation to Hyperlink_RequestNavigate, which
                        // opens the URI.
                        currentLink.RequestNavigate += new RequestNavigateEventHandler(this.Hyperlink_RequestNavigate);
                        txtSSHConnect.Inlines.Add(currentLink);
                        currentLink = null;
                        continue;
                    }

                    if (group.Name.StartsWith("text"))
                    {
                        txtSSHConnect.Inlines.Add(group.Value);
                        continue;
                    }
                }                
            }
        }

        private void DiskListTips_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Tips rotate only when the panel becomes visible, not when it hides.
            if (DiskListTips.IsVisible)
            {
                DiskListTips.RotateTips();
            }
        }
        
        private void BaseDiskListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ViewModel.SizeChanged(sender, e);
            // While the list is hidden, the offset is reset to -1 after every size change.
            if (!ViewModel.DiskListVisible)
                this.UpdateNotificationsOffset(-1);
        }

        private void tvDiskList_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Uses the same width-or-minus-one rule as the Loaded handler.
            this.UpdateNotificationsOffset(ViewModel.DiskListVisible ? (int)tvDiskList.ActualWidth : -1);
        }

        private void tvDiskList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.UpdateNotificationsOffset(ViewModel.DiskListVisible ? (int)tvDiskList.ActualWidth : -1);
        }
    }
}
