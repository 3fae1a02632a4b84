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
        DTWinRaidMember = 40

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
        RAW = 12
    }

    public enum FileGroupType {
        AllFiles = 0,
        Pictures = 1,
        Video = 2,
        Audio = 3,
        Documents = 4,
        Archives = 5,
        Other = 6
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
        RecoveredReverse = 16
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
        ZeroSize = 999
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
        Unset = 0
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
        Checked = 2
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
