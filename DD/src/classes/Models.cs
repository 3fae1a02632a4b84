using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using DD.classes;
using NortaRo;

namespace DD
{
    /// <summary>Base of the small bindable models: raises PropertyChanged by name.</summary>
    public class NotifyObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }
    }

    /// <summary>
    /// A scan session remembered in the registry (SessionHelper keeps one subkey per session,
    /// named by uid) or read from a session file.
    /// </summary>
    public class SessionInfo
    {
        public string uid { get; set; }
        public string SessionFile { get; set; }
        public string AutoSaveFile { get; set; }
        public string DeviceImagePath { get; set; }
        public string DiskName { get; set; }
        public string DiskUID { get; set; }
        public DiskType DiskType { get; set; }
        public ScanType ScanType { get; set; }
        public bool ScanComplete { get; set; }
        public long ChildrenCount { get; set; }
        public ulong Size { get; set; }
        public int LostPartitionCount { get; set; }
        public DateTime DateTime { get; set; } = DateTime.MinValue;

        /// <summary>The session date as SessionHelper stores it (DateTime.ToBinary).</summary>
        public long SessionDateBin => DateTime.ToBinary();

        public SessionInfo()
        {
        }

        /// <summary>A new entry for the disk that is scanned now; it gets a fresh uid.</summary>
        public SessionInfo(DiskInfo disk)
        {
            uid = Guid.NewGuid().ToString();
            UpdateInfo(disk);
        }

        /// <summary>
        /// An entry for a saved session file, filled from the session's statistics. The uid
        /// stays null when the file holds no readable session.
        /// </summary>
        public SessionInfo(string sessionFile)
        {
            SessionFile = sessionFile;
            try
            {
                var stat = SessionManager.shared.statForSession(sessionFile);
                if (stat == null)
                    return;
                ReadStatistics(stat);
                DateTime = System.IO.File.GetLastWriteTime(sessionFile);
                uid = Guid.NewGuid().ToString();
            }
            catch (Exception ex)
            {
                Logger.Info("SessionInfo: cannot read {0}: {1}", sessionFile, ex.Message);
            }
        }

        private void ReadStatistics(Claunia.PropertyList.NSDictionary stat)
        {
            DiskName = stat.Get(SessionManager.SessionStatDiskNameKey)?.ToString();
            DiskUID = stat.Get(SessionManager.SessionStatDiskUIDKey)?.ToString();
            if (stat.Get(SessionManager.SessionStatScanTypeKey) is Claunia.PropertyList.NSNumber st)
                ScanType = (ScanType)st.ToInt();
            if (stat.Get(SessionManager.SessionStatDiskTypeKey) is Claunia.PropertyList.NSNumber dt)
                DiskType = (DiskType)dt.ToInt();
            if (stat.Get(SessionManager.SessionStatCompletedKey) is Claunia.PropertyList.NSNumber done)
                ScanComplete = done.ToBool();
            if (stat.Get(SessionManager.SessionStatSizeKey) is Claunia.PropertyList.NSNumber size)
                Size = (ulong)size.ToLong();
            if (stat.Get(SessionManager.SessionStatFilesKey) is Claunia.PropertyList.NSNumber files)
                ChildrenCount = files.ToLong();
            if (stat.Get(SessionManager.SessionStatLostKey) is Claunia.PropertyList.NSNumber lost)
                LostPartitionCount = lost.ToInt();
        }

        /// <summary>
        /// Takes the present scan's state: the disk's identity, then the session manager's
        /// statistics of the running session (scan type, files, size, lost partitions).
        /// </summary>
        public void UpdateInfo(DiskInfo disk)
        {
            if (disk != null)
            {
                DiskName = disk.label;
                DiskUID = disk.diskUID;
                DiskType = disk.diskType;
            }
            var stat = SessionManager.shared.statistics;
            if (stat != null)
            {
                string name = DiskName, diskUid = DiskUID;
                ReadStatistics(stat);
                if (disk != null)
                {
                    DiskName = name;
                    DiskUID = diskUid;
                }
            }
            DateTime = DateTime.Now;
        }

        /// <summary>The date for sorting; MinValue when unknown.</summary>
        public DateTime SessionDate()
        {
            return DateTime;
        }
    }

    /// <summary>A row of the detailed disk information (caption and value), possibly with sub-rows.</summary>
    public class DetailedInfo : NotifyObject
    {
        private bool isExpanded;

        public string Caption { get; set; }
        public string Value { get; set; }
        /// <summary>The object the row describes (a DiskInfoWrapper for disk rows).</summary>
        public object Info { get; set; }
        public List<DetailedInfo> Children { get; set; } = new List<DetailedInfo>();
        public bool IsExpanded { get => isExpanded; set => Set(ref isExpanded, value); }
        public bool IsInfoRow { get; set; } = true;
        public Thickness BorderLines { get; set; }
        public SmartStatus Status { get; set; } = SmartStatus.Good;
        public bool ButtonShowInfoWindowVisible { get; set; }
    }

    /// <summary>A caption with a value (scan parameters, GPR properties).</summary>
    public class PropertiesItem : NotifyObject
    {
        private string label;
        private object value;

        public string Label { get => label; set => Set(ref label, value); }
        public object Value { get => this.value; set => Set(ref this.value, value); }

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>A file group of the results dashboard, with its count and size.</summary>
    public class FileTypeItem : NotifyObject
    {
        private ulong count;
        private string sizeLabel;

        public FileTypeItem()
        {
        }

        public FileTypeItem(FileGroupType type, int count)
        {
            FileType = type;
            this.count = (ulong)Math.Max(0, count);
            Title = Label = Utils.FileGroupTypeToString(type);
        }

        public FileGroupType FileType { get; set; }
        public ulong Count { get => count; set => Set(ref count, value); }
        public string FolderPath { get; set; }
        public bool IsLast { get; set; }
        public bool IsLostPartition { get; set; }
        public string Label { get; set; }
        public string Title { get; set; }
        public string SizeLabel { get => sizeLabel; set => Set(ref sizeLabel, value); }
        public string SubLabel { get; set; }
        public string ToolTip { get; set; }
    }

    /// <summary>A file type or extension of the type filter.</summary>
    public class FTypeItem : NotifyObject
    {
        private ulong count;

        public FileGroupType GroupType { get; set; }
        public string Label { get; set; }
        public string Extension { get; set; }
        /// <summary>The extensions of a file type (shown when the type is chosen).</summary>
        public ObservableCollection<FTypeItem> Extensions { get; set; }
        public ImageSource Icon { get; set; }
        public ulong Count { get => count; set => Set(ref count, value); }
    }

    /// <summary>An entry of the "show" filter.</summary>
    public class ShowItem
    {
        public string Label { get; set; }
        public object ObjectValue { get; set; }

        public override string ToString()
        {
            return Label;
        }
    }

    /// <summary>What RecoverProcessViewModel recovers, where to, and how it ended.</summary>
    public class RecoverParameters
    {
        public DiskInfoWrapper DiskItem { get; set; }
        public string RecoverPath { get; set; }
        /// <summary>Recovered videos that the video repair tool can mend.</summary>
        public Stack<AbstractFSObject> vrFiles { get; set; }
        public bool HasErrors { get; set; }
        public bool IsCanceled { get; set; }
    }

    /// <summary>The notification panel of the results view: text, buttons and an optional choice.</summary>
    public class ScanNotificationInfo : NotifyObject
    {
        private string title;
        private string label;
        private string descr;
        private string mainActionLabel;
        private string secondActionLabel;
        private bool mainBtnVisible = true;
        private bool mainBtnEnabled = true;
        private bool secondBtnVisible = true;
        private bool chooseVarVisible;
        private string chooseVarTitle;
        private object chooseVarSelectedItem;
        private List<string> chooseVarItems;

        public NotificationActionType NotificationType { get; set; }
        public string Title { get => title; set => Set(ref title, value); }
        public string ScanNotificationLabel { get => label; set => Set(ref label, value); }
        public string ScanNotificationDescr { get => descr; set => Set(ref descr, value); }
        public string ScanNotificationMainActionLabel { get => mainActionLabel; set => Set(ref mainActionLabel, value); }
        public string ScanNotificationSecondActionLabel { get => secondActionLabel; set => Set(ref secondActionLabel, value); }
        public bool ScanNotificationMainBtnVisible { get => mainBtnVisible; set => Set(ref mainBtnVisible, value); }
        public bool ScanNotificationMainBtnEnabled { get => mainBtnEnabled; set => Set(ref mainBtnEnabled, value); }
        public bool ScanNotificationSecondBtnVisible { get => secondBtnVisible; set => Set(ref secondBtnVisible, value); }
        public bool ScanNotificationChooseVarVisible { get => chooseVarVisible; set => Set(ref chooseVarVisible, value); }
        public string ScanNotificationChooseVarTitle { get => chooseVarTitle; set => Set(ref chooseVarTitle, value); }
        public List<string> ScanNotificationChooseVarItems { get => chooseVarItems; set => Set(ref chooseVarItems, value); }

        /// <summary>The chosen entry; choosing one raises ChooseVarSelectionChanged.</summary>
        public object ScanNotificationChooseVarSelectedItem
        {
            get => chooseVarSelectedItem;
            set
            {
                if (Set(ref chooseVarSelectedItem, value))
                    ChooseVarSelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ChooseVarSelectionChanged;
    }
}

namespace DD.classes
{
    /// <summary>
    /// What a start, notification or session action carries: the disk (Item) or a session file,
    /// the scan type or notification as Args.
    /// </summary>
    public class ScanObject
    {
        public DiskInfoWrapper Item { get; set; }
        public string SessionFile { get; set; }
        public bool SessionContinue { get; set; }
        public object Args { get; set; }
        public NotificationActionType ActionType { get; set; }
    }

    /// <summary>
    /// An entry of a side menu (home sections, or file groups/extensions of the results). Type
    /// is a MainViewMode for the home menu, a FileGroupType for the results.
    /// </summary>
    public class SideMenuItem : NotifyObject
    {
        private string title;
        private ImageSource icon;
        private bool isEnabled = true;
        private bool isExpanded;
        private bool isSelected;
        private ulong countItems;
        private bool isShowProgress;

        public string Title { get => title; set => Set(ref title, value); }
        public string ToolTipLabel { get; set; }
        public object Type { get; set; }
        public SideMenuActionType ActionType { get; set; }
        public string IconKey { get; set; }
        public ImageSource Icon { get => icon; set => Set(ref icon, value); }
        public bool IsEnabled { get => isEnabled; set => Set(ref isEnabled, value); }
        public bool IsExpanded { get => isExpanded; set => Set(ref isExpanded, value); }
        public bool IsExpandable { get; set; }
        public bool AllowExpand { get; set; }
        public bool IsSelected { get => isSelected; set => Set(ref isSelected, value); }
        public bool IsGroupItem { get; set; }
        public bool IsBoldItem { get; set; }
        public bool IsShowCount { get; set; }
        public bool IsShowProgress { get => isShowProgress; set => Set(ref isShowProgress, value); }
        public ulong CountItems { get => countItems; set => Set(ref countItems, value); }
        public bool IsLostPartition { get; set; }
        public bool IsExtension { get; set; }
        public bool IsOther { get; set; }
        /// <summary>While true, selecting the item does not run the selection action.</summary>
        public bool IgnoreSelectionChanged { get; set; }
        public string FolderPath { get; set; }
        /// <summary>The object the item stands for (a session path, a lost partition...).</summary>
        public object RepresentedObject { get; set; }
        /// <summary>The extensions that the "other" child of a file group covers.</summary>
        public string[] exts { get; set; }
        /// <summary>The "other extensions" child of a file group.</summary>
        public SideMenuItem OtherItem { get; set; }
        public ObservableCollection<SideMenuItem> Children { get; } = new ObservableCollection<SideMenuItem>();

        /// <summary>Adds a child for one extension of this file group.</summary>
        public SideMenuItem CreateExt(string ext, ulong count)
        {
            var item = new SideMenuItem
            {
                Title = ext,
                Type = Type,
                Icon = Icon,
                IconKey = IconKey,
                IsExtension = true,
                IsShowCount = true,
                CountItems = count,
                ActionType = SideMenuActionType.smExtension,
                exts = new[] { ext }
            };
            Children.Add(item);
            return item;
        }
    }

    /// <summary>A disk list whose Sort keeps it observable.</summary>
    public class DiskInfoTreeItemCollection : ObservableCollection<DiskInfoTreeItem>
    {
        public void Sort(Comparison<DiskInfoTreeItem> comparison)
        {
            var sorted = Items.ToList();
            sorted.Sort(comparison);
            for (int i = 0; i < sorted.Count; i++)
            {
                int old = IndexOf(sorted[i]);
                if (old != i)
                    Move(old, i);
            }
        }
    }

    /// <summary>
    /// A node of the disk trees (DriveItemModel): a disk (DIWrapper) with its nested disks. The
    /// root node has no disk.
    /// </summary>
    public class DiskInfoTreeItem : NotifyObject
    {
        public DiskInfoTreeItem()
        {
        }

        public DiskInfoTreeItem(DiskInfoWrapper wrapper)
        {
            DIWrapper = wrapper;
        }

        public DiskInfoWrapper DIWrapper { get; set; }
        public DiskInfo DInfo => DIWrapper?.dInfo;
        public DiskInfoTreeItemCollection Children { get; } = new DiskInfoTreeItemCollection();
        /// <summary>The same list as Children.</summary>
        public DiskInfoTreeItemCollection Childrens => Children;
        /// <summary>Set when the disk's parent is not shown (RAID members).</summary>
        public bool ParentIsHidden { get; set; }
        /// <summary>A command row (attach, connect) rather than a disk.</summary>
        public bool IsCommandItem { get; set; }

        public bool IsExpanded
        {
            get => DIWrapper?.IsExpanded ?? false;
            set { if (DIWrapper != null) { DIWrapper.IsExpanded = value; OnPropertyChanged(); } }
        }

        public bool IsFolder => DInfo != null && (DInfo.diskType == DiskType.DTCustomFolder || DInfo.diskType == DiskType.DTFolder);
        public string Label => DIWrapper?.Label ?? string.Empty;
        public string GroupName => DIWrapper?.GroupName ?? string.Empty;
        public string FileSystemString => DIWrapper?.FileSystemString ?? string.Empty;
        public string SortString => DIWrapper?.SortString ?? Label;

        public void Add(DiskInfoTreeItem item)
        {
            Children.Add(item);
        }
    }
}
