/*
 * Shows a summary of one disk. Assigning a DiskInfoWrapper to Disk rebuilds a list of five
 * InfoDataItem rows and binds it to lvData. The rows are capacity, used, free, size added for
 * cleanup and estimated free space. Each size is taken from Disk.dInfo when present, otherwise
 * from the cleanup scanner's source-disk byte counts. The last two rows change style depending on
 * whether the scanner's SizeForRemove is zero.
 */
using DD.classes;
using System.Collections.Generic;
using System.Windows.Controls;
using NortaRo;
using System.Windows;

namespace DD
{
    /// <summary>
    /// One row of the disk summary; UpdateData fills it and sets the flags that mark the zero case,
    /// the added-to-cleanup case and the last row.
    /// </summary>
    public class InfoDataItem
    {
        public string PropertyName { set; get; }
        public string Size { set; get; }
        public System.Windows.Media.ImageSource Image { set; get; }
        public bool IsLast { set; get; }
        public bool AddedToClean { set; get; }
        /// <summary>
        /// Starts true; UpdateData clears it for the non-zero cleanup row and for the last row.
        /// </summary>
        public bool ShowBorder { set; get; } = true;
        public bool IsZero { set; get; }
    }

    /// <summary>
    /// Логика взаимодействия для SourceInfoWindow.xaml
    /// </summary>
    public partial class SourceInfoWindow : Window
    {
        DiskInfoWrapper _disk;

        List<InfoDataItem> InfoItems { get; set; }

        /// <summary>
        /// Each size string prefers the wrapped disk's dInfo and falls back to the scanner's
        /// source-disk totals when dInfo is null.
        /// </summary>
        private string DiskSize => (Disk.dInfo != null) ? Disk.DiskSizeStr : (Global.Instance.CleanupScanner.SourceDiskTotalNumberOfBytes).StringFromSize();
        private string DiskFreeSize => (Disk.dInfo != null) ? Disk.FreeSizeStr : (Global.Instance.CleanupScanner.SourceDiskFreeNumberOfBytes).StringFromSize();

        /// <summary>
        /// Used is size minus free, e.g. 500 GB total with 100 GB free gives 400 GB.
        /// </summary>
        private string DiskUsedSize => (Disk.dInfo != null) ? (Disk.dInfo.size - Disk.dInfo.freeSize).StringFromSize() : (Global.Instance.CleanupScanner.SourceDiskTotalNumberOfBytes - Global.Instance.CleanupScanner.SourceDiskFreeNumberOfBytes ).StringFromSize();
        /// <summary>
        /// The estimate is free space after removal: SizeForRemove plus current free, e.g. 50 GB
        /// selected and 100 GB free gives 150 GB.
        /// </summary>
        private string DiskEstimatedSize => (Disk.dInfo != null) ? (Global.Instance.CleanupScanner.SizeForRemove + Disk.dInfo.freeSize).StringFromSize() : (Global.Instance.CleanupScanner.SizeForRemove + Global.Instance.CleanupScanner.SourceDiskFreeNumberOfBytes).StringFromSize();

        public DiskInfoWrapper Disk
        {
            // Assigning a disk rebuilds the rows at once, so the value must not be null, because
            // UpdateData dereferences Disk.
            set { 
                _disk = value;
                UpdateData();
            }
            get {
                return _disk;
            }
        }

        public SourceInfoWindow()
        {
            InitializeComponent();
        }
        public void UpdateData()
        {
            imgDiskIcon.Source = Disk.ImageJumbo;
            txtDiskLabel.Text = Disk.Label;

            InfoItems = new List<InfoDataItem>();

            var size = new InfoDataItem()
            {
                Image= Utils.FindImageByName("CapacityIcon"),
                PropertyName = DD.Resources.Strings.Default_aspx.msg3541,
                Size = DiskSize,
            };
            InfoItems.Add(size);

            size = new InfoDataItem()
            {
                Image = Utils.FindImageByName("UsedIcon"),
                PropertyName = DD.Resources.Strings.Default_aspx.msg3661,
                Size = DiskUsedSize,
            };
            InfoItems.Add(size);

            size = new InfoDataItem()
            {
                Image = Utils.FindImageByName("FreeIcon"),
                PropertyName = DD.Resources.Strings.Default_aspx.msg3664,
                Size = DiskFreeSize,
            };
            InfoItems.Add(size);




            size = new InfoDataItem()
            {
                Image = Utils.FindImageByName("AddedUnselectIcon"),
                PropertyName = DD.Resources.Strings.Default_aspx.msg3665,
                Size = Global.Instance.CleanupScanner.SizeForRemove.StringFromSize()
            };
            
            
            // With nothing selected for removal the row shows a fixed "Zero KB" text and keeps the
            // unselected icon; otherwise it switches to the selected icon and drops its border.
            if(Global.Instance.CleanupScanner.SizeForRemove == 0)
            {
                size.Size = "Zero KB";
                size.IsZero = true;
            }
            else
            {
                size.Image = Utils.FindImageByName("AddedIcon");
                size.AddedToClean = true;
                size.ShowBorder = false;
            }

            InfoItems.Add(size);


            size = new InfoDataItem()
            {
                Image = Utils.FindImageByName("EstimatedFreeUnselectIcon"),
                PropertyName = DD.Resources.Strings.Default_aspx.msg3666,
                Size = DiskEstimatedSize,
                IsLast = true,
                ShowBorder = false
            };


            // When nothing is selected the estimate equals the current free size, so that string
            // is shown directly and the row is marked zero.
            if (Global.Instance.CleanupScanner.SizeForRemove == 0)
            {
                size.Size = DiskFreeSize;
                size.IsZero = true;
            }
            else
            {
                size.Image = Utils.FindImageByName("EstimatedFreeIcon");
                size.AddedToClean = true;
            }
                

            InfoItems.Add(size);

            lvData.ItemsSource = InfoItems;
        }
        
    }
}
