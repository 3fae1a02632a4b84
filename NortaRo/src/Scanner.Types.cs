global using RECOVERY_CHANCE = NortaRo.FSObjectRecoveryChance;

using System;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// The scan methods. DeepScan to LiveScan keep the numbers that a session stores as its
    /// scanType (0, 1, 2, 8, 16, 32); the app's other names for the same method take the same value.
    /// </summary>
    public enum ScanType
    {
        UnknownScan = -1,
        stScanUnknown = UnknownScan,
        NotSet = UnknownScan,

        DeepScan = 0,
        stDeepScan = DeepScan,
        Deep = DeepScan,
        ST_DeepScan = DeepScan,
        stFastMemory = DeepScan,
        stUnallocated = DeepScan,

        QuickScan = 1,
        stQuickScan = QuickScan,
        Quick = QuickScan,
        ST_Quick = QuickScan,
        stTSKScan = QuickScan,
        ST_NTFSMFTScan = QuickScan,

        VaultScan = 2,
        stVaultScan = VaultScan,
        recoverVaultStructed = VaultScan,

        LostHFSScan = 8,

        MegaScan = 16,
        stMegaScan = MegaScan,
        stDeepMemoryScan = MegaScan,
        AllMethods = MegaScan,
        stAll = MegaScan,
        stScanEntireDisk = MegaScan,

        LiveScan = 32,
        stLiveScan = LiveScan,
        stFastMemoryScan = LiveScan,

        stLostPartitions = 64,
        stLostPartition = stLostPartitions,
        ST_QuickLost = stLostPartitions,
        ST_FormattedPartitionRecovery = stLostPartitions,
        ST_FormatingScan = stLostPartitions,

        stGPRScan = 128,
        stGPR = stGPRScan,
        GPR = stGPRScan,
        ST_GPRecovery = stGPRScan,
        recoverVideo = stGPRScan,

        stSmartScan = 256,
        ProLabScan = 512,
        stMegaFile = 1024,
        stFSCheck = 2048,
        stFSCheckFix = 4096,
        stCloneEnScan = 8192,
        recoverStructed = 16384,
        UFO = 32768,
        Stock = 65536,
        Chrono = 131072,
        Continue = 262144,
        Custom = 524288,
        Audio = 1048576
    }

    public static class ScanTypeExtensions
    {
        /// <summary>
        /// The method's name as the logs and notifications show it.
        /// </summary>
        public static string ScanTypeToString(this ScanType type)
        {
            switch (type)
            {
                case ScanType.DeepScan: return "Deep Scan";
                case ScanType.QuickScan: return "Quick Scan";
                case ScanType.VaultScan: return "Recovery Vault Scan";
                case ScanType.LostHFSScan: return "Lost HFS Scan";
                case ScanType.MegaScan: return "All Recovery Methods";
                case ScanType.LiveScan: return "Existing Files Scan";
                case ScanType.stLostPartitions: return "Lost Partitions Search";
                case ScanType.stGPRScan: return "Advanced Camera Recovery";
                case ScanType.UnknownScan: return "Unknown Scan";
                default: return type.ToString();
            }
        }
    }

    /// <summary>
    /// Scan progress: the range scanned so far (a RangeWithStage carries the stage text). The host
    /// returns false to stop the scan.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool ScanProgressCallback(Range range);

    /// <summary>
    /// What a file's recovery chance is rated against: the kind of data its category holds.
    /// </summary>
    public enum RECOVERY_CHANCE_CATEGORY
    {
        UNKNOWN = 0,
        FILE = 1,
        IMAGE = 2,
        MEDIA = 3,
        SYSTEM = 4,
        PARTITION_IMAGE = 5,
        RECOVERY_CAT_RECONSTRUCTED = 6
    }

    /// <summary>
    /// The kind of file system a quick-scan file came from. Only 0 to 3 fit the two bits that
    /// RecoveryChance keeps in _deletedState.
    /// </summary>
    public enum QUICKSCAN_FS_TYPE
    {
        QUICKSCAN_FS_UNKNOWN = 0,
        PART_TYPE_NTFS = 1,
        PART_TYPE_EXFAT = 2,
        QUICKSCAN_FS_VIRTUAL = 3,
        QUICKSCAN_FS_EXISTING = 4,
        QUICKSCAN_FS_NOT_MOUNTABLE = 5,
        QUICKSCAN_FS_DIPS = 6
    }

    public enum FS_FILE_DATA_INTEGRITY
    {
        FDI_GOOD = 0,
        WITH_TRIM = 1,
        DEFRAGMENTED = 2,
        MODIFCATION_UNKNOWN = 3
    }

    /// <summary>
    /// The file categories that AbstractFile.fileCategory holds (a byte); the values are those of
    /// the result folder groups in FileGroupType, and 23 and 24 for the files of lost partitions.
    /// </summary>
    internal static class FileCategory
    {
        /// <summary>A file the file system still lists.</summary>
        public const byte unreadable = (byte)FileGroupType.Existing;
        /// <summary>A deleted file the file system still describes.</summary>
        public const byte undelete = (byte)FileGroupType.DeletedFat32;
        /// <summary>A listed file of a virtual file system (a lost partition found again).</summary>
        public const byte @virtual = 23;
        /// <summary>A deleted file of a virtual file system.</summary>
        public const byte virtualU = 24;
        public const byte deep = (byte)FileGroupType.Deep;
        public const byte plain = (byte)FileGroupType.Plain;
        public const byte vaultRV = (byte)FileGroupType.ShadowCopy;
        public const byte vaultGR = (byte)FileGroupType.VHD;
    }

    /// <summary>
    /// What a quick scan lists: the files the file system shows, its deleted entries, or both.
    /// </summary>
    internal class QuickScanArgument
    {
        public bool scanLive;
        public bool scanDeleted;

        public QuickScanArgument()
        {
            scanLive = true;
            scanDeleted = true;
        }
    }
}

namespace NortaRo.Scanners
{
}
