using System.Windows.Media;
using NortaRo;

namespace DD.classes
{
    public partial class DiskInfoWrapper
    {
        /// <summary>
        /// The older disk list's groups, as DiskTypeGroup numbers: system disks, containers
        /// (RAIDs and other disks made of disks), volumes and partitions.
        /// </summary>
        public enum TreeOrder
        {
            System = DiskTypeGroup.DTGHardwareDisks,
            Container = DiskTypeGroup.DTGRaids,
            Volume = DiskTypeGroup.DTGLogicalVolumes,
            Partition = DiskTypeGroup.DTGPartitions
        }

        public DiskInfoWrapper()
        {
        }

        /// <summary>A wrapper of the disk that is not kept in the shared list (the older disk list's rows).</summary>
        public DiskInfoWrapper(DiskInfo disk)
        {
            dInfo = disk;
            IsExpanded = true;
        }
    }

    /// <summary>The colours of the S.M.A.R.T. states.</summary>
    public static class SmartStatusExtension
    {
        private static readonly Brush Good = Freeze(new SolidColorBrush(Color.FromRgb(0x00, 0xCC, 0x34)));
        private static readonly Brush Warning = Freeze(new SolidColorBrush(Color.FromRgb(0xF5, 0x8F, 0x05)));
        private static readonly Brush Bad = Freeze(new SolidColorBrush(Color.FromRgb(0xD0, 0x02, 0x1B)));
        private static readonly Brush Unknown = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B)));

        private static Brush Freeze(SolidColorBrush b)
        {
            b.Freeze();
            return b;
        }

        public static Brush ColorFromSmartStatus(this SmartStatus status)
        {
            if (status == SmartStatus.Good)
                return Good;
            if (status == SmartStatus.Warning)
                return Warning;
            if (status == SmartStatus.Critical || status == SmartStatus.Bad)
                return Bad;
            return Unknown;
        }
    }
}

namespace DD.classes
{
    /// <summary>ColorFromSmartStatus called by its simple name (using static).</summary>
    public static class SmartStatusColors
    {
        public static System.Windows.Media.Brush ColorFromSmartStatus(NortaRo.SmartStatus status)
        {
            return SmartStatusExtension.ColorFromSmartStatus(status);
        }
    }
}
