using System;
using System.Runtime.InteropServices;
using Claunia.PropertyList;


namespace NortaRo
{
    /// <summary>
    /// The numbers are explicit, so new members should take new values rather than renumbering
    /// existing ones.
    /// </summary>
    public enum DiskType
    {
        DTUnknown = 0,
        DTInternalDisk = 1,
        DTExternalDisk = 2,
        DTVolume = 3,
        DTAPFSVolume = 4,
        DTCoreStorageVolume = 5,
        DTPartition = 6,
        DTAPFSPhysicalStore = 7,
        DTAppleRaidMember = 8,
        DTCoreStoragePhysical = 9,
        DTRecoveryHD = 10,
        DTVirtualPartition = 11,
        DTAndroid = 12,
        DTAndroidDisk = 13,
        DTAndroidPartition = 14,
        DTIOS = 15,
        DTIOSUnpaired = 16,
        DTIOSBackup = 17,
        DTCustomIOSBackup = 18,
        DTVirtualRaid = 19,
        DTAppleRaid = 20,
        DTFakeDisk = 21,
        DTMountedImage = 22,
        DTOpenedImage = 23,
        DTMTP = 24,
        DTAndroidUnpaired = 25,
        DTNetwork = 26,
        DTAPFSContainer = 27,
        DTFusionDrive = 28,
        DTVirtualFusion = 29,
        DTVirtualAPFS = 30,
        DTDecryptedAPFS = 31,
        DTMacOSInstaller = 32,
        DTTimeMachineBackup = 33,
        DTCustomFolder = 34,
        DTCustomFile = 35,
        DTBitlockerVolume = 36,
        DTNullVolume = 37,
        DTRaid = 38,
        DTWinRaid = 39,
        DTWinRaidMember = 40,
        // Names used by the app's other naming schemes; a name for the same kind of disk takes that kind's value.
        Unknown = DTUnknown,
        Unknow = DTUnknown,
        kDiskTypeUnknown = DTUnknown,
        kDiskTypePhysical = DTInternalDisk,
        Physical = DTInternalDisk,
        PhysicalDrive = DTInternalDisk,
        real = DTInternalDisk,
        DTHardDisk = DTInternalDisk,
        WindowsHDD = DTInternalDisk,
        kDiskTypeSSHphysical = DTSSHDisk,
        RemovableDevice = DTExternalDisk,
        Logic = DTVolume,
        dtVolume = DTVolume,
        kDiskTypeLogicalVolume = DTVolume,
        APFSNormalVol = DTAPFSVolume,
        dtAPFS = DTAPFSVolume,
        kDiskTypeApfsLogicalVolume = DTAPFSVolume,
        DTCoreStorage = DTCoreStorageVolume,
        kDiskTypePartition = DTPartition,
        APFSPartition = DTPartition,
        kIOSDevice = DTIOS,
        kDiskTypeImage = DTOpenedImage,
        disk_image = DTOpenedImage,
        dtVolumeImage = DTOpenedImage,
        DTType26 = DTNetwork,
        dtNetwork = DTNetwork,
        APFSContainer = DTAPFSContainer,
        kDiskTypeBitLockerVolume = DTBitlockerVolume,
        dtBitlocker = DTBitlockerVolume,
        RAID_Abstracted = DTRaid,
        DTType18 = DTCustomIOSBackup,
        DTType19 = DTVirtualRaid,
        DTType41 = 41,
        DTSSH = 42,
        DTSSHDisconnected = 43,
        DTSSHDisk = 44,
        DTSSHFile = 45,
        DTSSHPartition = 46,
        DTSSHPool = 47,
        DTSSHPoolDisk = 48,
        DTSSHRAID = 49,
        DTSSHRAIDPool = 50,
        DTSSHzfs = 51,
        DTAPM = 52,
        DTGPT = 53,
        DTMBR = 54,
        DTDMGDevice = 55,
        DTEncrypted = 56,
        DTFolder = 57,
        DTMain = 58,
        DTMiPod = 59,
        DTOtherDisk = 60,
        DTPVolume = 61,
        DTPad = 62,
        DTPhone = 63,
        DTTablet = 64,
        DTRAID0 = 65,
        DTRAID5 = 66,
        RAID10 = 67,
        RAID50 = 68,
        DTRepaired = 69,
        DTTimemachine = 70,
        DTVirtualDisk = 71,
        DT_HFS = 72,
        DeepScan = 73,
        OpticalDevice = 74,
        System = 75,
        Vault = 76,
        dtNAS = 77,
        // A remembered SSH host that is not connected: the list shows it, MainAction reconnects it.
        dtSSHKnown = DTSSHDisconnected,
        // A host found on the network, not yet connected. The app's views take one bit per kind
        // (1 << value) and the NAS view's bits are 38..45, so the value stays there.
        dtSSHNew = 45,
        kDiskTypeApfsEncryptedPartition = 80,
        kDiskTypeCdRom = 81,
        kDiskTypeFloppy = 82,
        kDiskTypeGPT_VMDKRAID = 83,
        kDiskTypeIOSCoreStorage = 84,
        kDiskTypeIOSLVM = 85,
        kDiskTypeIOSLockdown = 86,
        kDiskTypeIOSStandAlonePartition = 87,
        kDiskTypeImageCue = 88,
        kDiskTypeLinuxLvm = 89,
        kDiskTypeLinuxMdRaid = 90,
        kDiskTypeLinuxVolume = 91,
        kDiskTypeSSHLVM = 92,
        kDiskTypeSSHfinalVolume = 93,
        kDiskTypeSSHintegratedRAID = 94,
        kDiskTypeSSHlogicalVolume = 95,
        kDiskTypeSSHpartition = 96,
        kDiskTypeSSHraid = 97,
        kDiskTypeScanFile = 98,
        kDiskTypeScanImage = 99,
        kDiskTypeThinProvisioningPool = 100,
        kDiskTypeVHD = 101,
        kDiskTypeVHDX = 102,
        dtVault = Vault

    }

    public enum FSType {
        FAT32 = 0,
        FAT16 = 1,
        FAT12 = 2,
        EXFAT = 3,
        EXT = 4,
        FFS = 5,
        HFS = 6,
        APFS = 7,
        NTFS = 8,
        YAFFS = 9,
        SWAP = 10,
        ISO9660 = 11,
        RAW = 12,
        // Names used by the app
        None = -1,
        FSUnknown = None,
        FSTypeUknown = None,
        FSType_APFS = APFS,
        FSTypeMBR = 13,
        FSFreecom = 14
    }

    /// <summary>
    /// Two groupings share this enum. AllFiles to Other (0 to 6) are the type groups that the
    /// results filter and the per-group counters use. Existing to LostRawFolder are the result
    /// folder groups: their values are the file categories kept in AbstractFile.fileCategory, and
    /// they key ScannerRezult.categoryPrefixes. The two ranges are looked up in separate tables.
    /// </summary>
    public enum FileGroupType {
        AllFiles = 0,
        Pictures = 1,
        Video = 2,
        Audio = 3,
        Documents = 4,
        Archives = 5,
        Other = 6,
        // The app's names for the same type groups
        ftAll = AllFiles,
        pictures = Pictures,
        Images = Pictures,
        movies = Video,
        music = Audio,
        Document = Documents,
        Archive = Archives,
        archives = Archives,
        other = Other,
        ftOther = Other,
        Encrypted = 7,
        bad = 8,
        Unknown = -1,
        ftUnknown = Unknown,
        // Result folder groups (file categories)
        Deep = 0,
        Existing = 1,
        DeletedFat32 = 2,
        VHD = 3,
        ShadowCopy = 4,
        HFS = 5,
        Plain = 6,
        HFSDeep = 7,
        EXFATDeep = 8,
        FAT32Deep = 9,
        DeletedExFAT = 10,
        APFSDeep = 11,
        EXFAT = 12,
        LostFilerNTFS = 13,
        DeletedAPFS = 14,
        EXT4 = 15,
        LostFolder = 16,
        LostRawFolder = 17,
        LostFiler10NTFS = 19,
        LostFilerBTRFS = 20,
        LostFilerEXT = 21,
        EXT4Deep = 22
    }

    /// <summary>
    /// Each reverse order is its forward order plus 8, for example Size 4 and SizeReverse 12, or
    /// Chances 7 and ChancesReversed 15. Keep this offset when adding members.
    /// </summary>
    public enum FolderObjectSort {
        Undef = 0,
        Name = 1,
        MDate = 2,
        Type = 3,
        Size = 4,
        Path = 5,
        Mark = 6,
        Chances = 7,
        Recovered = 8,
        NameReverse = 9,
        MDateReverse = 10,
        TypeReverse = 11,
        SizeReverse = 12,
        PathReverse = 13,
        MarkReverse = 14,
        ChancesReversed = 15,
        RecoveredReverse = 16,
        CreatedDate = 17,
        Error = 18,
        CleanupType = 19,
        CreatedDateReverse = 25,
        ErrorDesc = 26,
        CleanupTypeReverse = 27,
        // The names the comparers and the app use for the same orders
        None = Undef,
        ByName = Name, NameAZ = Name, foSortNameAsc = Name, csName = Name,
        ByModifiedDate = MDate, foSortModifiedAsc = MDate, csDate = MDate,
        ByType = Type, TypeAsc = Type, foSortTypeAsc = Type, csExt = Type,
        BySize = Size, SizeAsc = Size, foSortSizeAsc = Size, csSize = Size,
        csPath = Path,
        ByMark = Mark,
        DeletedType = Chances, ByRecoveryChance = Chances, foSortChanceAsc = Chances, csChance = Chances,
        ByRecoveredType = Recovered,
        ByNameReverted = NameReverse, NameZA = NameReverse, foSortNameDesc = NameReverse, ccName = NameReverse,
        ByModifiedDateReverted = MDateReverse, foSortModifiedDesc = MDateReverse, ccDate = MDateReverse,
        ByTypeReverted = TypeReverse, TypeDesc = TypeReverse, foSortTypeDesc = TypeReverse, ccExt = TypeReverse,
        BySizeReverted = SizeReverse, SizeDesc = SizeReverse, foSortSizeDesc = SizeReverse, ccSize = SizeReverse,
        ByNameRevert = PathReverse, ccPath = PathReverse,
        ByMarkRevert = MarkReverse,
        DeletedTypeRevert = ChancesReversed, ByRecoveryChanceDesc = ChancesReversed, foSortChanceDesc = ChancesReversed, ccChance = ChancesReversed,
        ByRecoveredTypeRevert = RecoveredReverse,
        foSortCreatedAsc = CreatedDate,
        foSortCreatedDesc = CreatedDateReverse,
        ByCleanupType = CleanupType
    }

    /// <summary>
    /// Higher numbers mean better chances from Poor 3 up to Excellent 8, while 0 to 2 are states
    /// rather than ratings.
    /// </summary>
    public enum FSObjectRecoveryChance {
        Excellent = 8,
        Good = 7,
        Above_average = 6,
        Average = 5,
        Below_average = 4,
        Poor = 3,
        Unknown = 2,
        Calculating = 1,
        Waiting = 0,
        /// <summary>
        /// -1 lies below Waiting, so an unset chance sorts before every other state.
        /// </summary>
        NotSet = -1,
        /// <summary>
        /// 999 lies outside the rating scale, so any numeric comparison or sort ranks ZeroSize
        /// above Excellent.
        /// </summary>
        ZeroSize = 999,
        // The names the recovery-chance engine uses for the same scale
        EXCELLENT = Excellent,
        GOOD = Good,
        RC_GOOD = Good,
        ABOVE_AVERAGE = Above_average,
        AVERAGE = Average,
        RECOVERY_CHANCE_MEDIUM = Average,
        BELOW_AVERAGE = Below_average,
        POOR = Poor,
        UNKNOWN = Unknown,
        CALCULATION = Calculating,
        WAITING = Waiting
    }

    /// <summary>
    /// Each value is a separate bit and can be combined, for example High | Low = 10. Unset is 0
    /// and therefore means no filter bit is set.
    /// </summary>
    [Flags]
    public enum RecoveryChanceFilter {
        High = 8,
        Average = 4,
        Low = 2,
        Unknown = 1,
        Unset = 0,
        // The app's names for no filter
        None = Unset,
        rcAll = Unset
    }

    /// <summary>
    /// Stored as sbyte, so every value must stay within -128 to 127.
    /// </summary>
    public enum DBFileField : sbyte {
        DBFileMark = 0,
        DBFileRecovered = 1,
        DBFileDeletedState = 2
    }

    public interface DBCoding {
        NSDictionary encodeToDictionary();
        void initWithDictionary(NSDictionary dic);
    }

    // Инструменты, определяющие характер информации о файле из разных источников
    public enum MetaInfo : ushort {
        /// <summary>
        /// XMP rdf title | DublinCore
        /// </summary>
        Title,
        
        Head,

        Make,
        Model,

        /// <summary>
        /// XMP rdf description | DublinCore
        /// </summary>
        Description,

        /// <summary>
        /// XMP rdf:Seq/creator | DublinCore creator
        /// </summary>
        Creator,

        /// <summary>
        /// DublinCore date | XMP xmp:CreateDate | etc.
        /// </summary>
        Date,

        DocName,

        TimeCode,

        Width,
        Height,
        Bits

    }

    public enum ExifCompression : uint {
        Uncompressed = 1,
        JBIGB_W = 9,

        /// <summary>
        /// Sony ARW Compressed
        /// </summary>
        SonyARWCompressed = 32767,

        /// <summary>
        /// Samsung SRW Compressed
        /// </summary>
        SamsungSRWCompressed = 32770,

        /// <summary>
        /// Samsung SRW Compressed 2
        /// </summary>
        SamsungSRWCompressed2 = 32772,

        /// <summary>
        /// Kodak KDC Compressed
        /// </summary>
        KodakKDCCompressed = 32867,

        /// <summary>
        /// Nikon NEF Compressed
        /// </summary>
        NikonNEFCompressed = 34713,

        /// <summary>
        /// Kodak DCR Compressed
        /// </summary>
        KodakDCRCompressed = 65000,

        /// <summary>
        /// Pentax PEF Compressed
        /// </summary>
        PentaxPEFCompressed = 65535
    };

    /// <summary>
    /// Delegates - Для выполнения хостом операции в определённые моменты
    /// </summary>
    /// <param name="disk"></param>
    public delegate void DiskCallback(DiskInfo disk);

    public delegate string LocalizeStringDelegate(string disk);

    public delegate void ActivatorCompleteCallback(activationStatus result);

    /// <summary>
    /// Состояние изменения виртуального отображения
    /// Основная директива файла - указывает, нужна ли форензик-обработка объекту
    /// </summary>
    public enum FSObjectMark : sbyte {
        /// <summary>
        /// -1 keeps "not analysed yet" distinct from an explicit Unchecked 0.
        /// </summary>
        Undef = -1,         // состояние, когда фаил ещё не анализировался
        Unchecked = 0,  
        Partial = 1,
        Checked = 2,
        // The app's names
        none = Unchecked,
        OFF = Unchecked,
        ON = Checked,
        unmixed = Checked
    }
    
    public delegate void CompleteCallback (string error);
    /// <summary>
    /// The bool result is marshalled as one byte, the same as the U1 getters on AbstractFSObject.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool ProgressCallback (Range range);
    public delegate void RawCallback ();

    [return: MarshalAs(UnmanagedType.U1)]
    public delegate bool RecoverProgressCallback (RangeWithFile range);

    /// <summary>
    /// Adds the file being recovered to the range, with curSize measured against totalSize for
    /// progress.
    /// </summary>
    public partial class RangeWithFile : Range {
        public AbstractFSObject file;

        public ulong curSize;
        public ulong totalSize;
    }

    public partial class RangeWithStage : Range {
        public string stage;
    }

}
