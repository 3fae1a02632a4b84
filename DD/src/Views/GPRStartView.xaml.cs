/*
 * Builds the GPR start screen's disk list and hooks the view model's reload and disk-removed
 * actions plus the tree's sort event when the tree loads. Each reload reads ShowHidden from the
 * registry, rebuilds and sorts a new tree and restores the selection. It then shows an empty
 * placeholder, rotating tips or neither, depending on the node count, side menu item 1 and whether
 * disks are still being enumerated. A disk is listed only when it has no system partitions and it
 * and every ancestor pass isGprDisk's size, type and partition-count rules.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using DD.classes;
using DD.ViewModels;
using NortaRo;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for GPRStartView.xaml
    /// </summary>
    public partial class GPRStartView : BaseDiskListView
    {
        private GPRStartViewModel? viewModel;
        private GPRStartViewModel ViewModel
        {
            get
            {
                viewModel ??= (GPRStartViewModel)DataContext;
                return viewModel;
            }
        }
        private MainViewMode ViewMode { get { return (MainViewMode)ViewModel?.SelectedSideMenuItem.Type; } }

        public GPRStartView()
        {
            InitializeComponent();
        }

        private void StorageInfoView_MainButtonClicked(object? sender, EventArgs e)
        {
            // The main button starts the view model's action with null event arguments; the linked
            // button below reloads the last session.
            ViewModel?.StartAction(sender, null);
        }

        private void StorageInfoView_LinkedButtonClicked(object? sender, EventArgs e)
        {
            ViewModel?.LoadLastSession();
        }

        private void panEmptyPlaceHolder_Click(object sender, RoutedEventArgs e)
        {
        }


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Utils.OpenUrl(e.Uri.ToString());
        }

        private void tvDiskList_Loaded(object sender, RoutedEventArgs e)
        {
            ViewModel.ReloadDataAction -= ReloadData;
            ViewModel.ReloadDataAction += ReloadData;
            ViewModel.DiskRemovedAction -= DiskRemoved;
            ViewModel.DiskRemovedAction += DiskRemoved;
            tvDiskList.DataContext = ViewModel;
            tvDiskList.OnSortChanged -= Sort_Changed;
            tvDiskList.OnSortChanged += Sort_Changed;
            ReloadData();
        }

        private void Sort_Changed(object? sender, EventArgs e)
        {
            // Reads LastDiskSort, a different key from the backup view; a code below 4 means
            // SortDirection true.
            ViewModel.SortDirection = RegistryHelper.GetIntValue("LastDiskSort", 0) < 4;
            ReloadData();
        }

        private void DiskRemoved()
        {
            // Closes an open context menu when a disk is removed.
            if (tvDiskList.lvDriveList.ContextMenu != null && tvDiskList.lvDriveList.ContextMenu.IsOpen)
                tvDiskList.lvDriveList.ContextMenu.IsOpen = false;
        }
        private void ReloadData()
        {
            if (ViewModel == null) return;
            // Hidden devices are included only when the registry value is exactly 1.
            ShowHidden = RegistryHelper.GetIntValue("ShowHiddenDevices", 0) == 1;
            ViewModel.StorageCount = 0;
            ViewModel.RaidsCount = 0;
            ViewModel.HiddenStorageCount = 0;
            try
            {
                DiskInfoTreeItem rootItem = new DiskInfoTreeItem();
                UpdateVisibleDisks(rootItem);
                Sort(rootItem);
                tvDiskList.RootNode = rootItem;
                ViewModel.StorageCount = tvDiskList.RootNode.Children.Count();
                if (ViewModel.SelectedItem!=null)
                {
                    tvDiskList.SetSelectedItem(ViewModel.SelectedItem);
                }
                ViewModel.DiskListReloaded();
            }
            catch (Exception ex)
            {
                // Failures are logged and the visibility choice below still runs.
                Logger.Info("GPRStartViewModel::ReloadData: {0}", ex.Message);
            }
            // E.g. an empty list while side menu item 1 is not selected shows the placeholder and
            // leaves TipsVisible unchanged; an empty list with it selected during disk enumeration
            // shows tips instead.
            if (!ViewModel.homeViewModel.SideMenuCollection[1].IsSelected && tvDiskList.lvDriveList.Nodes.Count == 0)
            {
                ViewModel.EmptyPlaceHolderVisible = true;
                return;
            }
            ViewModel.EmptyPlaceHolderVisible = false;
            if (ViewModel.homeViewModel.SideMenuCollection[1].IsSelected && tvDiskList.lvDriveList.Nodes.Count == 0 && Global.Instance.IsDiskEnumProcess)
            {
                ViewModel.TipsVisible = true;
                return;
            }
            ViewModel.TipsVisible = false;
        }

        public override DiskTypeMask VisibleDisksMask
        {
            get { return AllMask; }
        }

        bool isNestedGprDisk(DiskInfo disk)
        {
            // Recurses through parents, so one failing ancestor hides every disk beneath it; a
            // disk with no parents depends only on isGprDisk.
            foreach(var p in disk.parents)
            {
                if (!isNestedGprDisk(p)) return false;
            }
            return isGprDisk(disk);
        }
        bool isGprDisk(DiskInfo disk)
        {
            DiskInfoWrapper wrapper = DiskInfoWrapper.Get(disk);
            // Disks involved in a RAID are rejected; a null wrapper skips this test.
            if (wrapper != null && DiskInfoWrapper.HasRaid(disk))
                return false;
            // not gpr available
            if ((wrapper == null || !wrapper.IsGPRAvailable) && !ShowHidden)
                return false;
            ulong maxSize = 1099511627776ul;                // 1TB
            // ShowHidden lifts the size, optical, removable and hidden limits but never the
            // partition-count or boot/system limits; e.g. a 2 TiB data disk is rejected unless
            // ShowHidden is on.
            if (disk.children.Length > 3 ||                 // not more than 3 partitions
                disk.isBoot() || disk.isSystem() ||           // not system disk
                (!ShowHidden && disk.size > maxSize) ||       // not more than 1TB unless show hidden
                (!ShowHidden && disk.diskType == DiskType.OpticalDevice) || (!ShowHidden && disk.diskType == DiskType.RemovableDevice) || (!ShowHidden && disk.isHidden)) // no removable devices unless show hidden
                return false;
            // A disk passing every rule above is accepted only if its type mask falls within
            // GPR_MASK.
            return GPR_MASK.HasFlag(diskMask(disk));
        }

        public override bool shouldDisplayDisk(DiskInfo disk)
        {
            // Disks with system partitions are excluded before any ancestor checks run.
            if (DiskInfoWrapper.HasSystemPartitions(disk))
                return false;
            return isNestedGprDisk(disk);
        }

        private void DiskListTips_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Tips rotate each time they become visible.
            if (DiskListTips.IsVisible)
                DiskListTips.RotateTips();
        }

        private void BaseDiskListView_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ViewModel.SizeChanged(sender, e);
        }

    }
}
