using System;

namespace DD
{
    /// <summary>The screen (side menu section) the home view shows.</summary>
    public enum MainViewMode
    {
        None,
        mStorage,
        mStorageHW,
        mStorageLV,
        mStorageO,
        mStorageRaids,
        mStorageSSH,
        mSession,
        mBackup,
        mGPRecovery,
        mProtect,
        mSMART,
        mCleaner,
        mDuplicates,
        mVideoRepair
    }

    /// <summary>
    /// One bit per NortaRo.DiskType value: BaseDiskListView.diskMask gives 1 &lt;&lt; (int)diskType,
    /// and the views' masks (AllMask, RAID_MASK, NAS_MASK...) are unions of these bits.
    /// </summary>
    [Flags]
    public enum DiskTypeMask : ulong
    {
        // No bit: the "other" storage view's mask, which BaseDiskListView.shouldDisplayDisk reads
        // as the leftover disks (iOS sources among them).
        DTUnknowMask = 0,
        DTInternalDiskMask = 1UL << NortaRo.DiskType.DTInternalDisk,
        DTExternalDiskMask = 1UL << NortaRo.DiskType.DTExternalDisk,
        DTVolumeMask = 1UL << NortaRo.DiskType.DTVolume,
        DTSSHPlaceholderMask = 1UL << NortaRo.DiskType.DTSSH
    }

    /// <summary>Long operations that are running; several can run at once.</summary>
    [Flags]
    public enum ProcessActivity
    {
        None = 0,
        Scan = 1,
        Recover = 2,
        Backup = 4,
        Load = 8,
        Save = 16,
        Remove = 32
    }

    /// <summary>What a side menu item of the results filters.</summary>
    public enum SideMenuActionType
    {
        smDefault,
        smFileGroupType,
        smExtension,
        smLostPart
    }

    /// <summary>Which filter a FilterObject carries.</summary>
    public enum FilterMode
    {
        fmShow,
        fmFileType,
        fmSize,
        fmDate,
        fmChances
    }

    /// <summary>How the scan results are shown.</summary>
    public enum ResultsViewMode
    {
        Structure,
        rmStructTableView,
        rmStructIconView,
        rmPlainTableView,
        rmPlainIconView
    }

    /// <summary>Kind of a line of the backup log.</summary>
    public enum LogState
    {
        Info,
        Done,
        Error,
        Resume
    }

    /// <summary>Sort orders of the old disk list.</summary>
    public enum SortSettings
    {
        ByNameAsc,
        ByNameDesc,
        BySizeAsc,
        BySizeDesc,
        ByTypeAsc,
        ByTypeDesc,
        ByFilesystemAsc,
        ByFilesystemDesc
    }

    /// <summary>Commands of the storage screens (StorageCommand).</summary>
    public enum StorageCommands
    {
        None
    }
}

namespace DD.classes
{
    /// <summary>
    /// The groups the disk lists are split into, in their display order. The older disk list
    /// compares them as numbers (DiskInfoWrapper.GroupOrder 100 ... 400).
    /// </summary>
    public enum DiskTypeGroup
    {
        DTGHardwareDisks = 100,
        DTGRaids = 200,
        DTGLogicalVolumes = 300,
        DTGPartitions = 400,
        DTGSSH = 500,
        DTGIOS = 600,
        DTGMountedImages = 700,
        DTGOthers = 800
    }

    /// <summary>
    /// A scan method a storage offers (StorageStartBaseViewModel.ScanMethods). No method is put
    /// in the list yet, so no member is named.
    /// </summary>
    public enum StorageScanMethod
    {
    }

    /// <summary>State of a finished or running process screen.</summary>
    public enum PrState
    {
        Default,
        Paused,
        CompleteOk,
        CompleteErr
    }

    /// <summary>What a floating notification is about; it also says what its buttons do.</summary>
    public enum NotificationActionType
    {
        ntScanComplete,
        ntScanAbort,
        ntScanDisk,
        ntScanDiskUnallocated,
        ntOfflineMode,
        ntChangeAppstatic,
        ntBackup,
        ntBackupRisk,
        ntBackupBestResults,
        ntBitlockerPartitionsFound,
        ntDateFilter,
        ntPreviewTip,
        ntRescanMega,
        ntSmartProblem,
        ntGprCameraType,
        ntGprCameraTypeUnknown,
        ntGprClusterParams,
        ntGprLowVirtualMemory,
        ntGprMemoryLimitExceeded,
        ntGprSkipEmptyClusters,
        ntGprSkippingWrongFiles
    }

    /// <summary>BitLocker state of a volume as the shell reports it.</summary>
    public enum BitLockerState
    {
        NotEncrypted,
        Encrypted,
        Locked
    }

    /// <summary>
    /// Tags of the scan items of the disk context menu (ucdrivetreeview.xaml: 101...109); the
    /// handlers switch on the clicked item's tag.
    /// </summary>
    public enum cmiScanTypeCommands
    {
        cmsQuickScan = 101,
        cmsCorTestScan = 102,
        cmsDeepScan = 103,
        cmsGetRAW = 104,
        cmsFSCheckAndFix = 105,
        cmsCloneEnScan = 106,
        cmsFSCheck = 107,
        cmsTSKScan = 108,
        cmsGPR = 109
    }

    /// <summary>Tags of the other items of the disk context menu.</summary>
    public enum cmiBaseMenuCommands
    {
        cmsSeparator = 0,
        cmsSeparator1 = 1,
        cmsSeparator2 = 2,
        cmsSeparator3 = 3,
        cmsLostData = 4,
        cmsLabel = 5,
        cmsLastSession = 6,
        cmsSeparator4 = 7,
        cmsSetReadOnly = 8,
        cmsDSPI = 10,
        cmsAPFSMAin = 11
    }

    /// <summary>Tag of the hex view item of the disk context menu.</summary>
    public enum cmiHexSubCommands
    {
        cmsHexView = 9
    }

    /// <summary>Tags of the SSH items of the disk context menu.</summary>
    public enum cmiSubScanCommands
    {
        cmsScanAsSSH = 12,
        cmsScanAsSSHAdv = 13,
        cmsScanAsSSHSimple = 14
    }
}

namespace DD.Commands
{
    /// <summary>Toolbar, navigation and notification commands, run by DDWindowCommand.</summary>
    public enum MainCommands
    {
        None,
        cmdNone,
        /// <summary>No command waits (Global.FinalizationCommand).</summary>
        cmdEmpty,
        nil = cmdEmpty,
        cmdMain,
        cmdSecondary,
        cmdOK,
        cmdCancel,
        cmdStart,
        cmdStop,
        cmdPause,
        cmdResume,
        cmdSkip,
        cmdRestart,
        cmdReset,
        cmdReload,
        cmdReloadSMART,
        cmdBack,
        cmdForward,
        cmdHome,
        cmdHelp,
        cmdQuit,
        cmdSave,
        cmdSearch,
        cmdSort,
        cmdOpenFile,
        cmdOpenFileOnStart,
        cmdOpenSession,
        cmdLoadSession,
        cmdMountResults,
        cmdShowLog,
        cmdShowPreview,
        cmdClosePreview,
        cmdShowHexPreview,
        cmdShowIconsView,
        cmdShowTableView,
        cmdShowPlainView,
        cmdShowStructView,
        cmdNotificationMain,
        cmdNotificationClose,
        cmdSourceDisconnected
    }

    /// <summary>Main menu and tray menu commands.</summary>
    public enum MainMenuCommands
    {
        mmAbout,
        mmActivation,
        mmAttach,
        mmEjectDiskDupli,
        mmEjectDiskRestore,
        mmHelp,
        mmLog,
        mmSettings,
        mmUnmountResults,
        mmUpdate,
        mmVerbose
    }
}
