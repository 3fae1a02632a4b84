/*
 * Builds the disk tree that the backup start screen shows. When the tree control loads, the view
 * hooks the view model's reload action and the tree's sort event, then rebuilds a fresh root item
 * from Global.Instance.DisksList, sorts it and hands it to the tree. RAID disks become top-level
 * entries. A System-type disk is replaced by entries for each child, with that child's partitions,
 * plus its logical volumes. Other disks with no parents are built recursively. The view model is
 * read lazily from DataContext, so handlers that use it must run after DataContext is set.
 */
using System;
using System.Linq;
using System.Windows;
using DD.classes;
using DD.UserControls;
using DD.ViewModels;
using NortaRo;

namespace DD.Views
{
    /// <summary>
    /// Interaction logic for BackupStartView.xaml
    /// </summary>
    public partial class BackupStartView : BaseDiskListView
    {
        DD.ViewModels.BackupStartViewModel? _viewModel = null;
        private DD.ViewModels.BackupStartViewModel ViewModel
        {
            get
            {
                // Cached on first access; a DataContext of another type throws
                // InvalidCastException, while a null DataContext leaves the field null so the next
                // access tries again.
                _viewModel ??= (DD.ViewModels.BackupStartViewModel)DataContext;
                return _viewModel;
            }
        }

        public BackupStartView()
        {
            InitializeComponent();
        }

        private void tvDiskList_Loaded(object sender, RoutedEventArgs e)
        {
            tvDiskList.lvDriveList.ContextMenu = null;
            // Removing before adding keeps exactly one subscription when Loaded fires more than
            // once, so a single reload request does not rebuild the tree twice.
            ViewModel.ReloadDataAction -= ReloadData;
            ViewModel.ReloadDataAction += ReloadData;
            tvDiskList.DataContext = ViewModel;
            tvDiskList.OnSortChanged -= Sort_Changed;
            tvDiskList.OnSortChanged += Sort_Changed;
            ReloadData();
        }

        private void Sort_Changed(object? sender, EventArgs e)
        {
            // A saved sort code below 4 sets SortDirection to true and codes of 4 or more set it
            // to false, e.g. 5 gives false.
            ViewModel.SortDirection = RegistryHelper.GetIntValue("LastBackupDiskSort", 0) < 4;
            ReloadData();
        }

        private void ReloadData()
        {
            if (ViewModel == null) return;
            // Set to true on every reload in this view, whereas the GPR view reads it from a
            // registry setting.
            ShowHidden = true;
            // Counts are reset before the rebuild, so if the rebuild throws they stay at zero
            // instead of keeping the previous list's values.
            ViewModel.StorageCount = 0;
            ViewModel.RaidsCount = 0;
            ViewModel.HiddenStorageCount = 0;
            try
            {
                DiskInfoTreeItem rootItem = new DiskInfoTreeItem();
                UpdateVisibleDisks(rootItem);
                Sort(rootItem);
                tvDiskList.RootNode = rootItem;
                // Counts only top-level nodes, so partitions nested under an entry are not
                // counted.
                ViewModel.StorageCount = tvDiskList.RootNode.Children.Count();
                // Re-selects the previously current item so the selection survives the rebuild.
                if (ViewModel.CurrentItem != null)
                {
                    tvDiskList.SetSelectedItem(ViewModel.CurrentItem);
                }
                ViewModel.DiskListReloaded();
            }
            catch (Exception)
            {
            }
            // Runs whether or not the rebuild threw, because the catch above swallows every
            // exception.
            ViewModel.TipsVisible = false;
        }

        public override DiskTypeMask VisibleDisksMask
        {
            get {return AllMask; }
        }

        public override bool shouldDisplayDisk(DiskInfo disk)
        {
            if (diskMask(disk) == DiskTypeMask.DTSSHPlaceholderMask && disk.children.Count() == 0)
                return false;
            // 256 * 1024 * 1024ul is 268,435,456 bytes, computed as ulong; e.g. a 128 MiB device
            // fails this test and is never shown.
            if (disk.size < 256 * 1024 * 1024ul)
                return false;
            return base.shouldDisplayDisk(disk);
        }

        public override string SortKey() 
        {
            return "LastBackupDiskSort";
        }
        public override bool IsRaid(DiskInfo disk)
        {
            return (disk.diskType == DiskType.RAID50 || disk.diskType == DiskType.RAID10 || disk.diskType == DiskType.RAID_Abstracted);
        }
        /// <summary>
        /// Each wrapper's VC is refreshed from the disk's vaultConf before its entry is built, and
        /// a disk with parents adds nothing here because di stays null.
        /// </summary>
        public override void UpdateVisibleDisks(DiskInfoTreeItem rootItem)
        {
            foreach (DiskInfoWrapper item in Global.Instance.DisksList)
            {
                item.VC = item.dInfo.vaultConf;
                DiskInfoTreeItem? di = null;
                if (IsRaid(item.dInfo))
                {
                    di = new DiskInfoTreeItem(item);
                    rootItem.Add(di);
                }
                else if(item.dInfo.diskType == DiskType.System)
                {
                    // The System disk gets no entry of its own; each direct child becomes a
                    // top-level entry through MakeItem.
                    foreach (DiskInfo p in item.dInfo.children)
                    {
                        DiskInfoWrapper wd = DiskInfoWrapper.Get(p);
                        MakeItem(rootItem, wd);
                    }
                    // Walks all descendants, not just direct children, and adds only those in the
                    // logical-volume group as separate top-level entries.
                    foreach (DiskInfo ld in item.dInfo.allChildren)
                    {
                        DiskInfoWrapper wd = DiskInfoWrapper.Get(ld);
                        if (wd.GroupOrder == DiskTypeGroup.DTGLogicalVolumes)
                        {
                            DiskInfoTreeItem newItem = new DiskInfoTreeItem(wd);
                            rootItem.Add(newItem);
                        }
                    }
                }
                else
                {
                    if (item.dInfo.allParents.Count() == 0)
                    {
                        di = DiskInfoRecursively(item, true);
                    }
                    if (di != null)
                    {
                        rootItem.Add(di);
                    }
                }
            }
            // The root is sorted here and again by ReloadData after this returns.
            Sort(rootItem);
        }

        /// <summary>
        /// Wraps one disk and attaches only those direct children whose group is partitions,
        /// sorted, before adding the result to the root.
        /// </summary>
        void MakeItem(DiskInfoTreeItem rootItem, DiskInfoWrapper dw)
        {
            DiskInfoTreeItem di = new DiskInfoTreeItem(dw);
            foreach (DiskInfo p in dw.dInfo.children)
            {
                DiskInfoWrapper wd = DiskInfoWrapper.Get(p);
                if (wd.GroupOrder == DiskTypeGroup.DTGPartitions)
                {
                    DiskInfoTreeItem dItem = new DiskInfoTreeItem(wd);
                    di.Add(dItem);
                }
            }
            Sort(di);
            rootItem.Add(di);
        }

        public override DiskInfoTreeItem DiskInfoRecursively(DiskInfoWrapper dw, bool flag = false)
        {
            return base.DiskInfoRecursively(dw,flag);
        }

        private void StorageInfoView_MainButtonClicked(object? sender, EventArgs e)
        {
            // The main button starts the view model's secondary action with a new, unhandled
            // HandledEventArgs.
            ViewModel.SecondaryAction(sender, new System.ComponentModel.HandledEventArgs());
        }

        private void StorageInfoView_LinkedButtonClicked(object? sender, EventArgs e)
        {
        }

        private void BaseDiskListView_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            ViewModel.SizeChanged(sender, e);
        }

    }
}
