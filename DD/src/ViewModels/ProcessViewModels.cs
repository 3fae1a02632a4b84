using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DD.classes;
using static DD.classes.Cleanup.CleanupRemover;
using DD.classes.Cleanup;
using DD.Commands;
using DD.UserControls;
using DD.Views;
using NortaRo;

namespace DD.ViewModels
{
    /// <summary>
    /// Base of the process screens (clean-up scan and removal): the labels, image and progress
    /// that the process view binds. Cancel and Home go back to the home screen when the process
    /// did not keep them.
    /// </summary>
    public class BaseProcessViewModel : BaseViewModel
    {
        private bool isIndeterminate;
        private ImageSource mainImageSource;
        private ImageSource stateImageSource;
        private string mainProgressLabel;
        private string sourceNameLabel;
        private string leftProgressLabel;
        private string rightProgressLabel;
        private string descriptionProgressLabel;
        private double progressVal;
        private PrState completeSate = PrState.Default;

        public bool IsIndeterminate { get => isIndeterminate; set { isIndeterminate = value; OnPropertyChanged(nameof(IsIndeterminate)); } }
        public ImageSource MainImageSource { get => mainImageSource; set { mainImageSource = value; OnPropertyChanged(nameof(MainImageSource)); } }
        public ImageSource StateImageSource { get => stateImageSource; set { stateImageSource = value; OnPropertyChanged(nameof(StateImageSource)); } }
        public string MainProgressLabel { get => mainProgressLabel; set { mainProgressLabel = value; OnPropertyChanged(nameof(MainProgressLabel)); } }
        public string SourceNameLabel { get => sourceNameLabel; set { sourceNameLabel = value; OnPropertyChanged(nameof(SourceNameLabel)); } }
        public string LeftProgressLabel { get => leftProgressLabel; set { leftProgressLabel = value; OnPropertyChanged(nameof(LeftProgressLabel)); } }
        public string RightProgressLabel { get => rightProgressLabel; set { rightProgressLabel = value; OnPropertyChanged(nameof(RightProgressLabel)); } }
        public string DescriptionProgressLabel { get => descriptionProgressLabel; set { descriptionProgressLabel = value; OnPropertyChanged(nameof(DescriptionProgressLabel)); } }
        /// <summary>Progress, 0 to 1.</summary>
        public double ProgressVal { get => progressVal; set { progressVal = value; OnPropertyChanged(nameof(ProgressVal)); } }
        public PrState CompleteSate { get => completeSate; set { completeSate = value; OnPropertyChanged(nameof(CompleteSate)); } }

        /// <summary>The screen goes away: the shared progress it showed is cleared.</summary>
        public virtual void Dispose()
        {
            Global.Instance.ResetProgress();
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = false;
            BackButtonVisible = BackButtonEnable = false;
            CancelButtonVisible = CancelButtonEnable = true;
            SideMenuEnable = false;
        }

        public override void CancelAction(object sender, HandledEventArgs args)
        {
            base.CancelAction(sender, args);
            if (args.Handled)
                return;
            args.Handled = true;
            Global.Instance.MainCommand?.Execute(MainCommands.cmdHome);
        }

        public override void HomeAction(object sender, HandledEventArgs args)
        {
            base.HomeAction(sender, args);
            Global.Instance.ResetProgress();
        }

        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            UserCancelProcess = false;
            UpdateNaviControls();
        }

        public override void QuitAction(object sender, HandledEventArgs args)
        {
            base.QuitAction(sender, args);
        }

        /// <summary>The source went away: the process stops (the subclasses say how).</summary>
        public override void SourceDisconnectedAction(object sender, HandledEventArgs args)
        {
            base.SourceDisconnectedAction(sender, args);
            UserCancelProcess = true;
        }

        public override void DiskRemoved(DiskInfoWrapper disk)
        {
            base.DiskRemoved(disk);
        }
    }

    /// <summary>
    /// The Clean Up start screen: the volumes and the user's custom folders to scan for large
    /// and unneeded files. Scanning one shows the clean-up process screen.
    /// </summary>
    public class CleanUpStartViewModel : BaseViewModel
    {
        private const string CustomFoldersKey = "CleanupCustomFolders";
        private readonly HomeViewModel home;
        private DiskInfoTreeItem rootItem = new DiskInfoTreeItem();
        private DiskInfoTreeItem selectedTreeItem;

        public CleanUpStartViewModel(HomeViewModel home)
        {
            this.home = home;
            SortDirection = RegistryHelper.GetIntValue("LastCleanupDiskSort", 0) < 4;
            Title = "DD";
        }

        /// <summary>The view (set by the view when it takes this model).</summary>
        public CleanUpStartView View { get; set; }

        /// <summary>The chosen volume or folder.</summary>
        public DiskInfoTreeItem SelectedTreeItem
        {
            get => selectedTreeItem;
            private set { selectedTreeItem = value; OnPropertyChanged(nameof(SelectedTreeItem)); UpdateControls(); }
        }

        /// <summary>The user's folders, kept in the registry.</summary>
        private List<string> CustomFolders
        {
            get => RegistryHelper.GetMultyStringValue(CustomFoldersKey);
            set => RegistryHelper.SaveMultyStringValue(value, CustomFoldersKey);
        }

        /// <summary>Rebuilds the list: the mounted volumes, then the custom folders.</summary>
        public void ReloadItems()
        {
            rootItem = new DiskInfoTreeItem();
            foreach (var disk in Global.Instance.DisksList)
            {
                if (disk.dInfo == null || string.IsNullOrEmpty(disk.dInfo.VolumeDosPath) || disk.IsHidden)
                    continue;
                rootItem.Add(new DiskInfoTreeItem(disk));
            }
            foreach (var folder in CustomFolders)
            {
                if (!Directory.Exists(folder))
                    continue;
                var wrapper = DiskInfoWrapper.Get(null, true);
                if (wrapper == null)
                    continue;
                wrapper.customFolder = new CustomFolder(folder);
                rootItem.Add(new DiskInfoTreeItem(wrapper));
            }
            rootItem.Add(new DiskInfoTreeItem { IsCommandItem = true });
            OnSortChanged();
        }

        /// <summary>Sorts by the stored column and direction and shows the list again.</summary>
        public void OnSortChanged()
        {
            int sort = RegistryHelper.GetIntValue("LastCleanupDiskSort", 0);
            SortDirection = sort < 4;
            int column = sort > 3 ? sort - 4 : sort;
            Comparison<DiskInfoTreeItem> compare = column switch
            {
                1 => (x, y) => string.Compare(x.FileSystemString, y.FileSystemString, StringComparison.CurrentCultureIgnoreCase),
                2 => (x, y) => (x.DInfo?.size ?? 0).CompareTo(y.DInfo?.size ?? 0),
                3 => (x, y) => (x.DInfo?.freeSize ?? 0).CompareTo(y.DInfo?.freeSize ?? 0),
                _ => (x, y) => string.Compare(x.Label, y.Label, StringComparison.CurrentCultureIgnoreCase)
            };
            rootItem.Children.Sort((x, y) =>
            {
                // The "add folder" row stays last.
                if (x.IsCommandItem != y.IsCommandItem)
                    return x.IsCommandItem ? 1 : -1;
                int c = compare(x, y);
                return SortDirection ? c : -c;
            });
            if (View != null)
                View.lvDriveList.Model = new DriveItemModel(rootItem);
        }

        /// <summary>Takes a folder out of the list.</summary>
        public void RemoveCustomFolder(DiskInfoTreeItem item)
        {
            string path = item?.DIWrapper?.customFolder?.FullPath;
            if (string.IsNullOrEmpty(path))
                return;
            var folders = CustomFolders;
            folders.RemoveAll(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase));
            CustomFolders = folders;
            ReloadItems();
        }

        /// <summary>The list's selection changed; the "add folder" row asks for a folder.</summary>
        public void SelectedItemChanged(object sender, SelectionChangedEventArgs e)
        {
            var node = (sender as TreeList)?.SelectedNode;
            var item = node?.Tag as DiskInfoTreeItem;
            if (item != null && item.IsCommandItem)
            {
                string folder = FolderBrowser.Show(Global.Instance.MainWindow, null, null, null);
                if (!string.IsNullOrEmpty(folder))
                {
                    var folders = CustomFolders;
                    if (!folders.Contains(folder, StringComparer.OrdinalIgnoreCase))
                        folders.Add(folder);
                    CustomFolders = folders;
                    ReloadItems();
                }
                return;
            }
            SelectedTreeItem = item;
            if (View != null)
                View.StorageInfo.CurrentItem = item?.DIWrapper;
        }

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = false;
            BackButtonVisible = BackButtonEnable = false;
        }

        public override void UpdateControls()
        {
            base.UpdateControls();
            MainButtonTitle = "Scan";
            MainButtonVisible = true;
            MainButtonEnable = SelectedTreeItem?.DIWrapper != null;
        }

        /// <summary>Scans the chosen volume or folder.</summary>
        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            var wrapper = SelectedTreeItem?.DIWrapper;
            if (wrapper == null)
                return;
            args.Handled = true;
            object source = wrapper.IsCustomFolder ? wrapper.customFolder : wrapper;
            Global.Instance.MainCommand.StartProcessWithView(new CleanUpProcessViewModel(source));
        }

        public override void DiskAdded(DiskInfoWrapper disk)
        {
            base.DiskAdded(disk);
            ReloadItems();
        }

        public override void DiskRemoved(DiskInfoWrapper disk)
        {
            base.DiskRemoved(disk);
            ReloadItems();
        }
    }

    /// <summary>
    /// The clean-up results: the scanned tree with the items chosen for removal (the scanner's
    /// caddy). Removing asks how (RemoveSelectorWindow), then runs the removal process.
    /// </summary>
    public class CleanUpResultViewModel : BaseViewModel
    {
        private ExistingFolder currentFolder;

        public CleanUpResultViewModel(AbstractFolder rootFolder)
        {
            RootFolder = rootFolder;
            currentFolder = rootFolder as ExistingFolder;
            Title = "DD";
        }

        public AbstractFolder RootFolder { get; }

        /// <summary>The folder whose contents the tree map shows.</summary>
        public ExistingFolder CurrentFolder
        {
            get => currentFolder;
            set { currentFolder = value; OnPropertyChanged(nameof(CurrentFolder)); UpdateNaviControls(); }
        }

        /// <summary>Shows the parent folder again.</summary>
        public override void BackAction(object sender, HandledEventArgs args)
        {
            base.BackAction(sender, args);
            if (currentFolder != null && !ReferenceEquals(currentFolder, RootFolder) && currentFolder.parent is ExistingFolder parent)
            {
                args.Handled = true;
                CurrentFolder = parent;
            }
        }

        private CleanupScanner Scanner => Global.Instance.CleanupScanner;

        public ObservableCollection<AbstractFSObject> Caddy => new ObservableCollection<AbstractFSObject>(Scanner?.Caddy ?? new List<AbstractFSObject>());

        public override void UpdateNaviControls()
        {
            base.UpdateNaviControls();
            HomeButtonVisible = HomeButtonEnable = true;
            BackButtonVisible = true;
            BackButtonEnable = currentFolder != null && !ReferenceEquals(currentFolder, RootFolder);
            MainButtonVisible = true;
            MainButtonEnable = Scanner != null && Scanner.Caddy.Count > 0;
        }

        /// <summary>Adds or takes out an item of the removal list.</summary>
        public void ToggleForRemove(AbstractFSObject item)
        {
            if (Scanner == null || item == null)
                return;
            // The chosen size and count follow the Caddy (a folder counts all it holds).
            ulong count = item is ExistingFolder folder ? folder.RawCount : 1;
            if (Scanner.Caddy.Contains(item))
            {
                Scanner.Caddy.Remove(item);
                Scanner.SizeForRemove -= Math.Min(item.size, Scanner.SizeForRemove);
                Scanner.CountForRemove -= Math.Min(count, Scanner.CountForRemove);
            }
            else
            {
                Scanner.Caddy.Add(item);
                Scanner.SizeForRemove += item.size;
                Scanner.CountForRemove += count;
            }
            Scanner.SetNeedRecalcSize();
            OnPropertyChanged(nameof(Caddy));
            UpdateNaviControls();
        }

        /// <summary>Removes the chosen items the way the user picks.</summary>
        public override void MainAction(object sender, HandledEventArgs args)
        {
            base.MainAction(sender, args);
            if (Scanner == null || Scanner.Caddy.Count == 0)
                return;
            args.Handled = true;
            var window = new Windows.RemoveSelectorWindow { Owner = Global.Instance.MainWindow };
            window.RemoveItemEvent += (s, e) => ToggleForRemove(s as AbstractFSObject);
            window.ResetAllEvent += (s, e) => { Scanner.Caddy.Clear(); Scanner.SizeForRemove = Scanner.CountForRemove = 0; OnPropertyChanged(nameof(Caddy)); };
            OverlayVisible = true;
            bool ok = window.ShowDialog() == true;
            OverlayVisible = false;
            UpdateNaviControls();
            if (!ok || window.removeType == RmType.rmNone)
                return;
            var parameters = new RemoveParams
            {
                RemoveType = window.removeType,
                MovePath = window.movePath,
                ScanPath = Scanner.scannedPath
            };
            Global.Instance.MainCommand.StartProcessWithView(new CleanUpProcessViewModel(parameters));
        }

        public override void HomeAction(object sender, HandledEventArgs args)
        {
            base.HomeAction(sender, args);
            Scanner?.ResetScaner();
        }
    }

    /// <summary>
    /// The S.M.A.R.T. screen: the attributes of the chosen drive, sortable by column.
    /// </summary>
    public class SMARTViewModel : BaseViewModel
    {
        private DiskInfoWrapper disk;
        private SmartAttributeWrapper selectedAttribute;
        private List<SmartAttributeWrapper> attributes = new List<SmartAttributeWrapper>();
        private int sortColumn = 1;
        private ListSortDirection sortDirection = ListSortDirection.Ascending;

        public SMARTViewModel(object representedObject)
        {
            Title = "DD";
            disk = representedObject as DiskInfoWrapper
                ?? (representedObject is DiskInfo d ? DiskInfoWrapper.Get(d) : null)
                ?? Global.Instance.DisksList.FirstOrDefault(x => x.dInfo?.smartInfo != null);
            SortDirection = true;
            LoadAttributes();
        }

        /// <summary>The drive whose attributes are shown.</summary>
        public DiskInfoWrapper Disk
        {
            get => disk;
            set { disk = value; OnPropertyChanged(nameof(Disk)); LoadAttributes(); }
        }

        public List<SmartAttributeWrapper> Attributes
        {
            get => attributes;
            private set { attributes = value; OnPropertyChanged(nameof(Attributes)); }
        }

        public SmartAttributeWrapper SelectedAttribute
        {
            get => selectedAttribute;
            set { selectedAttribute = value; OnPropertyChanged(nameof(SelectedAttribute)); }
        }

        private void LoadAttributes()
        {
            var list = new List<SmartAttributeWrapper>();
            var smart = disk?.dInfo?.smartInfo;
            var attrs = smart?.smartAttributes();
            if (attrs != null)
            {
                foreach (var a in attrs)
                    list.Add(new SmartAttributeWrapper { Attribute = a, dInfo = disk.dInfo });
            }
            attributes = list;
            Sort(sortColumn, sortDirection);
        }

        /// <summary>Sorts the attributes by a column (0 id, 1 name, 2 flag, 3 current, 4 value, 5 threshold, 6 status).</summary>
        public void Sort(int column, ListSortDirection direction)
        {
            sortColumn = column;
            sortDirection = direction;
            Func<SmartAttributeWrapper, IComparable> key = column switch
            {
                0 => a => a.Id,
                2 => a => a.Flag,
                3 => a => a.CurrentValue,
                4 => a => a.Value,
                5 => a => a.ThresholdValue,
                6 => a => a.StatusFlagsStrValue,
                _ => a => a.AttributeName
            };
            var sorted = direction == ListSortDirection.Ascending ? attributes.OrderBy(key).ToList() : attributes.OrderByDescending(key).ToList();
            Attributes = sorted;
        }

        public override void ReloadSmartInfoAction(object sender, HandledEventArgs args)
        {
            base.ReloadSmartInfoAction(sender, args);
            disk?.dInfo?.smartInfo?.refresh();
            LoadAttributes();
        }

        public override void DiskRemoved(DiskInfoWrapper removed)
        {
            base.DiskRemoved(removed);
            if (ReferenceEquals(removed, disk))
                Disk = Global.Instance.DisksList.FirstOrDefault(x => !ReferenceEquals(x, removed) && x.dInfo?.smartInfo != null);
        }
    }
}
