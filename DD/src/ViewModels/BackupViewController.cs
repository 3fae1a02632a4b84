/*
 * Holds the data behind a backup run: one record per entry in the backup log, and the settings
 * chosen for a backup. Setting a disk on the settings object fills in the disk size and block size
 * from that disk's info. The log entry formats its own timestamp for display.
 */
using DD.classes;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DD.Commands;
using DD.Resources;
using DD.Views;
using DD.Resources.Strings;
using NortaRo;

namespace DD.ViewModels
{
    public class BackupLogItem
    {
        public LogState State { get; set; }
        public LogItemType LogType { get; set; }
        public string Caption { get; set;}
        public string Description { get; set; }
        public DateTime Date { get; set; } = DateTime.Now;
        /// <summary>
        /// Joins the installed UI culture's short date pattern and long time pattern with the
        /// literal word " at ". The result follows the system's formats, not the thread's current
        /// culture.
        /// </summary>
        public string StringDate { 
            get { 
                System.Globalization.CultureInfo cul = System.Globalization.CultureInfo.InstalledUICulture;
                string shortPattern = cul.DateTimeFormat.ShortDatePattern;
                string timePattern = cul.DateTimeFormat.LongTimePattern;
                return $"{Date.ToString(shortPattern)} at {Date.ToString(timePattern)}";}
        }
        public string SpendTime { get; set; }
        public string CopiedCount { get; set; }
        public string FixedBads { get; set; }
        public string BadsCount { get; set; }
        public string AvgSpeed { get; set; }
        public bool IsLast { get; set; }
    }
    public class BackupParameters
    {

        DiskInfoWrapper diskItem = null;
        public DiskInfoWrapper DiskItem { get => diskItem;
            // Setting null leaves DiskSize at its old value. The sector-size read then throws, and
            // the catch sets BlockSize to 512.
            set { diskItem = value;
                if (value != null)
                {
                    DiskSize = diskItem.dInfo.size;
                }
                try
                {
                    // A sector size of zero or less, or any exception while reading it, falls back
                    // to 512 bytes.
                    BlockSize = diskItem.dInfo.disk.sectorSize > 0 ? ((ulong)diskItem.dInfo.disk.sectorSize) : 512;
                }
                catch 
                {
                    BlockSize = 512;
                }
            } }
        public RangeBackup PartialRange { get; set; }
        /// <summary>
        /// Derived from BackupPath on every read, so it changes as soon as BackupPath is set.
        /// </summary>
        public string BackupFolder { get { return System.IO.Path.GetDirectoryName(BackupPath); } }
        public string BackupPath { get; set; }
        public ulong DiskSize { get; set; }
        public string Error { get; set; }
        public string DiskUID { get; set; }
        public ulong StartingPosition { get; set; }

        public ulong BlockSize { get; set; } = 512;
        public ulong Location { get; set; } = 0;
        public ulong Length { get; set; } = 0;
    }
}
