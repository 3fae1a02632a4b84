/*
 * Holds the state and helper logic of a scanner that recovers camera video, image and audio files
 * from a raw disk by working in whole clusters. A static constructor builds frozen lookup tables
 * that map EXIF make and model strings, firmware strings and section codes to GprCameraType
 * values, display names and output folders. Cluster geometry comes from user choices, from
 * defaults, or from candidate sizes that regroup ftyp section groups, and every sector-to-cluster
 * conversion here uses it. Per-file findings live in a nested dictionary on each AbstractFile's
 * attributes. Pending signature offsets and sectorMap decide which clusters count as used, and
 * unmanaged buffers are released by cleanMem and cleanScanDisk.
 */
using System;
using System.Collections.Generic;
using System.Collections.Frozen;
using System.IO;
using System.Runtime.InteropServices;
using std;
using Claunia.PropertyList;
using HyoutaUtilities;

namespace NortaRo
{
    // Gopro scanner
    public partial class GprScanner : IDisposable
    {
        /// <summary>
        /// Make strings compared against the EXIF Make tag. Those placed in the makers table of the
        /// static constructor must stay uppercase, because getCameraTypeByImageMaker upper-cases
        /// its input before an ordinal lookup, so a lowercase key there could never match.
        /// </summary>
        public const string tagsMakeGoPro = "GOPRO";
        public const string tagsMakeDJI = "DJI";
        public const string tagsMakeOlympus = "OLYMPUS CORPORATION";
        public const string tagsMakeOlympus_v1 = "OLYMPUS IMAGING CORP.";
        public const string tagsMakeInsta360 = "ARASHI VISION";
        public const string tagsMakePanasonic = "PANASONIC";
        public const string tagsMakeCanon = "CANON";
        public const string tagsMakeSony = "SONY";
        public const string tagsMakeNikon = "NIKON CORPORATION";
        public const string tagsMakeFujifilm = "FUJIFILM";
        public const string tagsMakeLeica = "LEICA CAMERA AG";
        public const string tagsMakeKodak = "EASTMAN KODAK COMPANY";
        public const string tagsMakeApple = "APPLE";
        public const string tagsMakeRicoh = "RICOH IMAGING COMPANY, LTD.";
        public const string tagsMakeRicoh_v1 = "RICOH";

        /// <summary>
        /// Model strings matched exactly and case-sensitively through _cameraModelForType. Several
        /// GoPro models map to the shared Hero2_3 or Hero4_13 groups rather than to single Hero
        /// types. Every model must differ from every other, since the table is filled with
        /// collection-initializer Add and a repeated key throws inside the static constructor,
        /// leaving the whole type unusable.
        /// </summary>
        public const string tagsModelHero = "HERO";
        public const string tagsModelHero_HD2 = "HD2";
        public const string tagsModelHero_3PlusSilver = "HERO3+Silver Edition";
        public const string tagsModelHero_3PlusSilver_v1 = "HERO3+ Silver Edition";
        public const string tagsModelHero_3PlusBlack = "HERO3+ Black Edition";
        public const string tagsModelHero_4Black = "HERO4 Black";
        public const string tagsModelHero_5Black = "HERO5 Black";
        public const string tagsModelHero_7Black = "HERO7 Black";
        public const string tagsModelHero_8Black = "HERO8 Black";
        public const string tagsModelHero_9Black = "HERO9 Black";
        public const string tagsModelHero_10Black = "HERO10 Black";
        public const string tagsModelHero_11Black = "HERO11 Black";
        public const string tagsModelHero_12Black = "HERO12 Black";
        public const string tagsModelHero_13Black = "HERO13 Black";
        public const string tagsModelHero_Max = "GoPro Max";

        public const string tagsModelDJI_FC220 = "FC220";
        public const string tagsModelDJI_FC220se = "FC220-Se";
        public const string tagsModelDJI_FC2220 = "FC2220";
        public const string tagsModelDJI_FC6310S = "FC6310S";
        public const string tagsModelDJI_MC211 = "MC211";
        public const string tagsModelDJI_Pocket = "DJI Pocket";

        public const string tagsModelInsta360_One = "Insta360 ONE";
        public const string tagsModelInsta360_OneX2 = "Insta360 ONE X2";
        public const string tagsModelInsta360_OneX3 = "Insta360 ONE X3";

        public const string tagsModelPanasonicDMCGH3 = "DMC-GH3";
        public const string tagsModelPanasonicDCGH5 = "DC-GH5";
        public const string tagsModelPanasonicDCGH6 = "DC-GH6";
        public const string tagsModelPanasonicDMCLX100 = "DMC-LX100";
        public const string tagsModelPanasonicDMCGX80 = "DMC-GX80";
        public const string tagsModelPanasonicDCGX9 = "DC-GX9";
        public const string tagsModelPanasonicDMCFZ1000 = "DMC-FZ1000";

        /// <summary>
        /// Every Canon model in the models table maps to the single CanonEOS type, PowerShot bodies
        /// included, so these strings only tell Canon bodies apart in the model counters.
        /// </summary>
        public const string tagsModelCanonEOS5DMARKII = "Canon EOS 5D Mark II";
        public const string tagsModelCanonEOS5DMARKIII = "Canon EOS 5D Mark III";
        public const string tagsModelCanonEOS6DMARKII = "Canon EOS 6D Mark II";
        public const string tagsModelCanonEOS6D = "Canon EOS 6D";
        public const string tagsModelCanonEOS7DMARKII = "Canon EOS 7D Mark II";
        public const string tagsModelCanonEOS7D = "Canon EOS 7D";
        public const string tagsModelCanonEOSR10 = "Canon EOS R10";
        public const string tagsModelCanonEOS60D = "Canon EOS 60D";
        public const string tagsModelCanonEOS70D = "Canon EOS 70D";
        public const string tagsModelCanonEOS80D = "Canon EOS 80D";
        public const string tagsModelCanonEOS700D = "Canon EOS 700D";
        public const string tagsModelCanonEOS800D = "Canon EOS 800D";
        public const string tagsModelCanonEOS4000D = "Canon EOS 4000D";
        public const string tagsModelCanonEOSR = "Canon EOS R";
        public const string tagsModelCanonEOSR5 = "Canon EOS R5";
        public const string tagsModelCanonEOSR5m2 = "Canon EOS R5m2";
        public const string tagsModelCanonEOSR6 = "Canon EOS R6";
        public const string tagsModelCanonEOSR6m2 = "Canon EOS R6m2";
        public const string tagsModelCanonEOSM = "Canon EOS M";
        public const string tagsModelCanonEOSM50 = "Canon EOS M50";
        public const string tagsModelCanonPowerShotSX530HS = "Canon PowerShot SX530 HS";
        public const string tagsModelCanonPowerShotG7XMarkII = "Canon PowerShot G7 X Mark II";
        public const string tagsModelCanonEOSREBELT3 = "Canon EOS REBEL T3";

        public const string tagsModelSonyIlmeFX30 = "ILME-FX30";
        public const string tagsModelSonyIlce7M3 = "ILCE-7M3";
        public const string tagsModelSonyIlce7M4 = "ILCE-7M4";
        public const string tagsModelSonyILCE7SM3 = "ILCE-7SM3";
        public const string tagsModelSonyILCE7RM2 = "ILCE-7RM2";
        public const string tagsModelSonyILCE5000 = "ILCE-5000";

        public const string tagsModelNikonZ6 = "NIKON Z 6";
        public const string tagsModelNikonZ6_2 = "NIKON Z 6_2";
        public const string tagsModelNikonZ7_2 = "NIKON Z 7_2";
        public const string tagsModelNikonZ9 = "NIKON Z 9";
        public const string tagsModelNikonZ50 = "NIKON Z 50";
        public const string tagsModelNikonD610 = "NIKON D610";
        public const string tagsModelNikonD750 = "NIKON D750";
        public const string tagsModelNikonD3500 = "NIKON D3500";
        public const string tagsModelNikonD5000 = "NIKON D5000";
        public const string tagsModelNikonD5600 = "NIKON D5600";
        public const string tagsModelNikonD7000 = "NIKON D7000";
        public const string tagsModelNikonCOOLPIXS9400 = "COOLPIX S9400";

        public const string tagsModelOlympusTG870 = "TG-870";
        public const string tagsModelOlympusE_M5 = "E-M5";

        public const string tagsModelFujifilmX_T30_II = "X-T30 II";
        public const string tagsModelFujifilmX_S20 = "X-S20";
        public const string tagsModelFujifilmX_T5 = "X-T5";
        public const string tagsModelFujifilmX_T2 = "X-T2";
        public const string tagsModelFujifilmX_T3 = "X-T3";
        public const string tagsModelFujifilmX_H2 = "X-H2";

        public const string tagsModelLeicaDLux7 = "D-Lux 7";
        public const string tagsModelLeicaQ2 = "LEICA Q2";

        /// <summary>
        /// Also used as a prefix by getCameraTypeByImageModel, so a model such as "iPhone 12 Pro"
        /// still resolves to iPhone although only this bare string is in the table.
        /// </summary>
        public const string tagsModelIPhone = "iPhone";

        public const string tagsModelRicohGrIIIx = "RICOH GR IIIx";
        public const string tagsModelRicohWG6 = "RICOH WG-6";

        // Go Pro settings
        public static int GOPRO_LOW_RES_RUN_LENGTH = 256;
        /// <summary>
        /// Scan progress state. currentStage is compared with 1 by the CameraTypesDetectedAtMoment
        /// properties to choose image-based counts over cameraTypesDetected; totalStageCount is
        /// written from outside through TotalStageCount.
        /// </summary>
        internal bool isResumed;
        internal bool wasDiskOffline;
        internal double elapsedTime;
        internal int currentStage;
        internal GprScanSubStage currentSubStage;
        internal uint totalStageCount;

        // internal
        internal unsafe m4_search* m4s;
        internal uint m4s_count, m4s_count_max;
        /// <summary>
        /// Two aligned unmanaged buffers of m4_cluster_search records; their counts are what
        /// frameFoundCommon and frameFoundHero report, and cleanMem frees both buffers, as it does
        /// m4s above.
        /// </summary>
        internal unsafe m4_cluster_search* f3gp_m4cs, f3gp_herocs;
        internal uint f3gp_m4cs_count, f3gp_herocs_count;
        internal uint f3gp_m4cs_count_max, f3gp_herocs_count_max;
        internal AbstractFile processedWavFile;
        internal ulong processedWavFileFirstSampleOffset;
        internal ulong confirmedWavFileSize;
        internal bool processedWavFileNotSupporteedYet;

        /// <summary>
        /// Byte offsets (sector number times sectorSize) of signatures found but not yet consumed:
        /// ftyp and moov section starts, image signatures and WAV signatures. isBlockAlreadyInUse
        /// treats a block at any of these exact offsets as taken, and the markAllNonProcessed
        /// methods turn them into used clusters in sectorMap. The sets are readonly, so they are
        /// emptied or edited in place, never replaced.
        /// </summary>
        internal readonly HashSet<ulong> diskOffsetNotUsedFtyp = new HashSet<ulong>();
        internal readonly HashSet<ulong> diskOffsetNotUsedMoov = new HashSet<ulong>();
        internal readonly HashSet<ulong> diskOffsetImageSig = new HashSet<ulong>();
        internal readonly HashSet<ulong> diskOffsetWavSig = new HashSet<ulong>();

        /// <summary>
        /// Maps firmware strings such as "HD4.02." to camera types; filled once in the static
        /// constructor. Each key is two fields, each closed by a dot, so "HD3.02." and "HD3.20."
        /// stay distinct.
        /// </summary>
        public static FrozenDictionary<string, GprCameraType> goproFirmToCameraType;
        /// <summary>
        /// Native containers owned by the scanner; cleanMem releases each with a Module1 helper
        /// call followed by Module1.delete with a fixed byte count, then nulls the pointer.
        /// </summary>
        internal unsafe std.mp* possibly_moov_boxes;
        internal unsafe std.mq* m4s_queue;
        internal unsafe kn* diskBlockNotSuitableForVideoNalContinue;
        internal AbstractFile processedRw2File;

        /// <summary>
        /// Sector map indexed by cluster number, (sector - clusterStartSector) /
        /// clusterSizeSectors, as in isBlockAlreadyInUse and the markAll methods, so its indices
        /// are only meaningful once cluster geometry is fixed.
        /// </summary>
        internal SectorMap sectorMap;

        internal AbstractFileSystem afs;
        internal DiskInfo selectedDisk;

        internal byte restorerCookie;
        /// <summary>
        /// Sector size in bytes. Every conversion between byte offsets, sector numbers and cluster
        /// numbers multiplies or divides by it, so it must be set and nonzero before any of them
        /// run.
        /// </summary>
        internal int blockSize;
        internal int sectorSize;
        internal ulong maxFileSize;

        /// <summary>
        /// Where the current cluster geometry came from. setDefaultClusterParameters sets the
        /// default flag, and setSuggestedLargerClusterParameters keeps the current cluster size
        /// only when one of the three partition-based flags is set.
        /// </summary>
        internal bool clusterParametersByDefault;
        internal bool clusterParametersBySelectedPartition;
        internal bool clusterParametersByExistingPartition;
        internal bool clusterParametersByLostPartition;

        /// <summary>
        /// Cluster geometry: clusterStartSector is the sector where cluster 0 begins and
        /// clusterSizeSectors the cluster length. setDefaultClusterParameters keeps
        /// clusterSizeBytes equal to sectorSize times clusterSizeSectors and derives clusterCount
        /// from the disk size.
        /// </summary>
        internal uint clusterStartSector;
        internal uint clusterSizeSectors;
        internal ulong clusterCount;
        internal uint clusterSizeBytes;
        /// <summary>
        /// When set, setDefaultClusterParameters accepts any cluster size from 4 to 2048 sectors
        /// instead of only 16, 32, 64 or 128.
        /// </summary>
        internal bool isExFAT;

        internal System.Exception innerException;
        internal int skippedFalseFrames;

        uint canon_jpeg_count;

        /// <summary>
        /// Extensions joined by dots; every entry, the first and last included, has a dot on each
        /// side.
        /// </summary>
        public const string processedExtFromQuickScan = ".jpg.mpo.insp.thm.jpeg.cr3.mov.mp4.insv.lrv.lrf.360.gpr.rw2.dng.cr2.arw.nef.orf.raf.srw.rwl.wav.m4a.3gp.";

        // progress and scanning
        private ulong currentScannedCluster;
        /// <summary>
        /// State of the file being reconstructed, read by the public progress properties while the
        /// scan runs.
        /// </summary>
        private AbstractFile currentFileForReconstructing;
        private uint currentFileFramesTotal;
        private uint currentFileFramesNotFound;
        private uint currentFileFramesProcessed;
        private ulong currentProcessingFileStartBlock;
        /// <summary>
        /// Run totals. resetStats zeroes these counters but leaves the current-file fields above
        /// and the camera-type dictionaries untouched.
        /// </summary>
        private uint lowResFilesFound;
        private uint lowVideoFilesReconstructed;
        private uint highResFilesFound;
        private uint highVideoFilesReconstructed;
        private ulong resTotalFrameFound;
        private ulong resTotalFrameProcessed;
        private ulong resTotalFrameNotProcessed;
        private uint notReconstructed;
        private uint duplicatesSkipped;
        private uint anotherCameraFilesSkipped;
        private ulong sectorOfLastProcessedFoundFrame;
        private uint indexOfLastProcessedFoundFrame;

        /// <summary>
        /// Unmanaged statistics blocks. ftypFound and IsVideoSectionMissing read the first 32-bit
        /// value of foundSections, so the block must be allocated before either property is read.
        /// </summary>
        private unsafe sectionSearchStatistics* foundSections;
        private unsafe signsSearchStatistics* foundSigns;
        /// <summary>
        /// Camera-type votes. setDetectedCameraTypes rewrites cameraTypesDetected into percentage
        /// shares, cameraTypesDetectedByImages counts types found in image tags, and the model and
        /// maker dictionaries count raw strings through addCounterForString.
        /// </summary>
        private Dictionary<GprCameraType, int> cameraTypesDetected;
        private Dictionary<GprCameraType, int> cameraTypesDetectedExactly;
        private Dictionary<GprCameraType, int> cameraTypesDetectedByImages;
        private Dictionary<string, int> cameraModelsDetected;
        private Dictionary<string, int> cameraMakersDetected;
        private GprCameraType cameraType;
        private bool allowCommonCameraTypeForSingleDetectedCameraType;
        private bool ignoreFoundCameraTypes;
        /// <summary>
        /// Ftyp section groups keyed by offset; getSectionsForAllClusterSizes regroups them under
        /// every candidate cluster size and getSectionsForClusterSizeAndOffset filters them by
        /// offset.
        /// </summary>
        private Dictionary<uint, SectionGroupInfo> ftypSectionGroups;

        private bool needToNotifyAboutEmptyClusters;
        private bool ignoreEmptyClusters;
        private bool skipWrongFilesReconstruction;
        private bool needToNotifyAboutUnknownCameraType;
        private bool needToNotifyAboutOtherAvailableClusterParams;
        private bool needToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams;
        private bool needToNotifyAboutSkippingWrongFilesReconstruction;

        private bool ignoreLowVirtualMemory;
        private bool needToNotifyAboutLowVirtualMemory;
        private bool needToNotifyAboutMemoryLimitExceeded;
        /// <summary>
        /// Per-scan aligned buffers, freed and nulled by cleanScanDisk, separately from the
        /// long-lived buffers that cleanMem frees.
        /// </summary>
        private unsafe m4_search* cluster_m4_scan;
        private uint cluster_m4_scan_count;
        private unsafe m4_cluster_search* cluster_m4cs_scan;
        private uint cluster_m4cs_scan_count;
        private unsafe m4_cluster_search* cluster_herocs_scan;
        private uint cluster_herocs_scan_count;
        private ulong last_non_VCL_nal_disk_offset;
        private ulong last_GP_tag_disk_offset;
        private ulong last_AUD_nal_first_frame_disk_offset;
        private ulong last_Uniden_frame_disk_offset;
        private ulong last_h264_sei_disk_offset;

        /// <summary>
        /// Reconstruction bookkeeping: resetMoovHashes empties moovMd5Hash, NotReconstructedOverall
        /// and ReconstructedOverall derive counts from the two ftyp offset sets, and quickScanFiles
        /// is emptied at the start of quickScan and by cleanupAfterQuickScan.
        /// </summary>
        private Dictionary<string, AbstractFile> moovMd5Hash;
        private HashSet<ulong> reconstructedFtypOffsets;
        private HashSet<ulong> notReconstructedFtypOffsets;
        private Dictionary<ulong, AbstractFile> quickScanFiles;

        public VirtualMemoryAnalyzer vma;

        /// <summary>
        /// Builds every static table once per process. Each table is first filled as an ordinary
        /// Dictionary or HashSet and then frozen for read-only lookups; a duplicate key in any
        /// initializer throws here and makes the type unusable.
        /// </summary>
        static GprScanner()
        {
            // Section type codes and their names. Most codes are powers of two; a few sit one to
            // three above one of them (33-35, 32769, 131073).
            Dictionary<uint, string> sectionTypes = new Dictionary<uint, string>(15)
            {
                { 0U, "UNKNOWN" },
                { 1U, "FTYP" },
                { 2U, "MOOV" },
                { 4U, "MDAT" },
                { 8U, "TRAK" },
                { 32U, "FREE" },
                { 33U, "FREA" },
                { 34U, "WIDE" },
                { 35U, "SKIP" },
                { 48U, "META" },
                { 64U, "RVFR" },
                { 512U, "JPEG" },
                { 1024U, "JPEG_THM" },
                { 2048U, "WAV" },
                { 4096U, "WAV_DATA" },
                { 8192U, "RAW" },
                { 16384U, "UUID" },
                { 32768U, "CR3" },
                { 32769U, "JP2" },
                { 65536U, "INSTAFILE" },
                { 131072U, "INSTA_META_START" },
                { 131073U, "INSTA_META_END" }
            };
            _sectionTypeString = sectionTypes.ToFrozenDictionary(EqualityComparer<uint>.Default);

            // initCameraTypeStrings assigns both dictionaries through its ref parameters, so they
            // can start as null.
            Dictionary<GprCameraType, string> names = null;
            Dictionary<GprCameraType, string> folders = null;
            initCameraTypeStrings(ref names, ref folders);
            _gprCameraNames = names.ToFrozenDictionary(EqualityComparer<GprCameraType>.Default);
            _gprCameraFolders = folders.ToFrozenDictionary(EqualityComparer<GprCameraType>.Default);

            // Types left out of CameraTypesAllVisible. Hero, Hero2_3 and Hero4_13 are not in the
            // set and stay visible, while Hero3 through Hero13 are hidden; Auto is absent too, so
            // "Auto" appears in the visible list.
            _hiddenCameras = new HashSet<GprCameraType>
            {
                GprCameraType.Unknown,
                GprCameraType.Common,
                GprCameraType.Hero3,
                GprCameraType.Hero3Silver,
                GprCameraType.Hero3Black,
                GprCameraType.Hero3PlusBlack,
                GprCameraType.Hero4,
                GprCameraType.Hero4Silver,
                GprCameraType.Hero4Black,
                GprCameraType.Hero5,
                GprCameraType.Hero6,
                GprCameraType.Hero7,
                GprCameraType.Hero8,
                GprCameraType.Hero9,
                GprCameraType.Hero10,
                GprCameraType.Hero11,
                GprCameraType.Hero12,
                GprCameraType.Hero13,
                GprCameraType.CommonMdatFirst,
                GprCameraType.CommonMoovFirst,
                GprCameraType.PanasonicMdatFirst,
                GprCameraType.iPhone,
                GprCameraType.None,
                GprCameraType.Auto4K,
                GprCameraType.ShowAll
            };

            Dictionary<string, GprCameraType> models = new Dictionary<string, GprCameraType>
            {
                { tagsModelHero, GprCameraType.Hero },
                { tagsModelHero_HD2, GprCameraType.Hero2_3 },
                { tagsModelHero_3PlusSilver, GprCameraType.Hero2_3 },
                { tagsModelHero_3PlusSilver_v1, GprCameraType.Hero2_3 },
                { tagsModelHero_3PlusBlack, GprCameraType.Hero2_3 },
                { tagsModelHero_4Black, GprCameraType.Hero4_13 },
                { tagsModelHero_5Black, GprCameraType.Hero4_13 },
                { tagsModelHero_7Black, GprCameraType.Hero4_13 },
                { tagsModelHero_8Black, GprCameraType.Hero4_13 },
                { tagsModelHero_9Black, GprCameraType.Hero4_13 },
                { tagsModelHero_10Black, GprCameraType.Hero4_13 },
                { tagsModelHero_11Black, GprCameraType.Hero4_13 },
                { tagsModelHero_12Black, GprCameraType.Hero4_13 },
                { tagsModelHero_13Black, GprCameraType.Hero4_13 },
                { tagsModelHero_Max, GprCameraType.Hero4_13 },
                { tagsModelInsta360_One, GprCameraType.Insta360 },
                { tagsModelInsta360_OneX2, GprCameraType.Insta360 },
                { tagsModelInsta360_OneX3, GprCameraType.Insta360 },
                { tagsModelSonyIlmeFX30, GprCameraType.Sony },
                { tagsModelSonyILCE7SM3, GprCameraType.Sony },
                { tagsModelSonyILCE7RM2, GprCameraType.Sony },
                { tagsModelSonyILCE5000, GprCameraType.Sony },
                { tagsModelSonyIlce7M3, GprCameraType.Sony },
                { tagsModelSonyIlce7M4, GprCameraType.Sony },
                { tagsModelCanonEOS5DMARKII, GprCameraType.CanonEOS },
                { tagsModelCanonEOS5DMARKIII, GprCameraType.CanonEOS },
                { tagsModelCanonEOS6DMARKII, GprCameraType.CanonEOS },
                { tagsModelCanonEOS6D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS7D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS7DMARKII, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR10, GprCameraType.CanonEOS },
                { tagsModelCanonEOS60D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS70D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS80D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS700D, GprCameraType.CanonEOS },
                { tagsModelCanonEOS4000D, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR5, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR5m2, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR6, GprCameraType.CanonEOS },
                { tagsModelCanonEOSR6m2, GprCameraType.CanonEOS },
                { tagsModelCanonEOSM, GprCameraType.CanonEOS },
                { tagsModelCanonEOSM50, GprCameraType.CanonEOS },
                { tagsModelCanonPowerShotSX530HS, GprCameraType.CanonEOS },
                { tagsModelCanonPowerShotG7XMarkII, GprCameraType.CanonEOS },
                { tagsModelCanonEOSREBELT3, GprCameraType.CanonEOS },
                { tagsModelPanasonicDMCGH3, GprCameraType.Panasonic },
                { tagsModelPanasonicDCGH5, GprCameraType.Panasonic },
                { tagsModelPanasonicDCGH6, GprCameraType.Panasonic },
                { tagsModelPanasonicDMCLX100, GprCameraType.Panasonic },
                { tagsModelPanasonicDMCGX80, GprCameraType.Panasonic },
                { tagsModelPanasonicDCGX9, GprCameraType.Panasonic },
                { tagsModelPanasonicDMCFZ1000, GprCameraType.Panasonic },
                { tagsModelDJI_FC220, GprCameraType.DJI },
                { tagsModelDJI_FC220se, GprCameraType.DJI },
                { tagsModelDJI_FC2220, GprCameraType.DJI },
                { tagsModelDJI_FC6310S, GprCameraType.DJI },
                { tagsModelDJI_MC211, GprCameraType.DJI },
                { tagsModelDJI_Pocket, GprCameraType.DJI },
                { tagsModelOlympusTG870, GprCameraType.Olympus },
                { tagsModelOlympusE_M5, GprCameraType.Olympus },
                { tagsModelNikonZ6, GprCameraType.Nikon },
                { tagsModelNikonZ6_2, GprCameraType.Nikon },
                { tagsModelNikonZ7_2, GprCameraType.Nikon },
                { tagsModelNikonZ9, GprCameraType.Nikon },
                { tagsModelNikonZ50, GprCameraType.Nikon },
                { tagsModelNikonD610, GprCameraType.Nikon },
                { tagsModelNikonD750, GprCameraType.Nikon },
                { tagsModelNikonD3500, GprCameraType.Nikon },
                { tagsModelNikonD5000, GprCameraType.Nikon },
                { tagsModelNikonD5600, GprCameraType.Nikon },
                { tagsModelNikonD7000, GprCameraType.Nikon },
                { tagsModelNikonCOOLPIXS9400, GprCameraType.Nikon },
                { tagsModelFujifilmX_T30_II, GprCameraType.Fujifilm },
                { tagsModelFujifilmX_S20, GprCameraType.Fujifilm },
                { tagsModelFujifilmX_T5, GprCameraType.Fujifilm },
                { tagsModelFujifilmX_T2, GprCameraType.Fujifilm },
                { tagsModelFujifilmX_T3, GprCameraType.Fujifilm },
                { tagsModelFujifilmX_H2, GprCameraType.Fujifilm },
                { tagsModelLeicaDLux7, GprCameraType.Leica },
                { tagsModelLeicaQ2, GprCameraType.Leica },
                { tagsModelIPhone, GprCameraType.iPhone },
                { tagsModelRicohGrIIIx, GprCameraType.Ricoh },
                { tagsModelRicohWG6, GprCameraType.Ricoh }
            };
            // Ordinal comparer: model lookups are case-sensitive and need an exact match, unlike
            // maker lookups, which upper-case their input first.
            _cameraModelForType = models.ToFrozenDictionary(StringComparer.Ordinal);

            Dictionary<string, GprCameraType> makers = new Dictionary<string, GprCameraType>
            {
                { tagsMakeDJI, GprCameraType.DJI },
                { tagsMakeInsta360, GprCameraType.Insta360 },
                { tagsMakePanasonic, GprCameraType.Panasonic },
                { tagsMakeCanon, GprCameraType.CanonEOS },
                { tagsMakeSony, GprCameraType.Sony },
                { tagsMakeNikon, GprCameraType.Nikon },
                { tagsMakeFujifilm, GprCameraType.Fujifilm },
                { tagsMakeLeica, GprCameraType.Leica },
                { tagsMakeOlympus, GprCameraType.Olympus },
                { tagsMakeOlympus_v1, GprCameraType.Olympus },
                { tagsMakeRicoh, GprCameraType.Ricoh },
                { tagsMakeRicoh_v1, GprCameraType.Ricoh },
                { tagsMakeApple, GprCameraType.iPhone }
            };
            _cameraMakeForType = makers.ToFrozenDictionary(StringComparer.Ordinal);

            // Candidate start sectors for cluster 0: every value from 0 through 40, plus 48, 64,
            // 80, 96, 112, 128 and 192, which gives 48 values in all;
            // isValueInInitialClusterStartSector tests membership.
            _initialClusterStartValues = new HashSet<uint>();
            for (uint sector = 0U; sector <= 40U; sector++)
            {
                _initialClusterStartValues.Add(sector);
            }
            _initialClusterStartValues.Add(48U);
            _initialClusterStartValues.Add(64U);
            _initialClusterStartValues.Add(80U);
            _initialClusterStartValues.Add(96U);
            _initialClusterStartValues.Add(112U);
            _initialClusterStartValues.Add(128U);
            _initialClusterStartValues.Add(192U);

            // A family code can map to different types by its second field: "H18.01." gives Hero
            // while "H18.02." and "H18.03." give Hero7, and "H24.01." gives Hero13 while "H24.03."
            // gives Hero.
            Dictionary<string, GprCameraType> firmwares = new Dictionary<string, GprCameraType>
            {
                { "HD3.20.", GprCameraType.Hero },
                { "HD3.21.", GprCameraType.Hero },
                { "HD3.23.", GprCameraType.Hero },
                { "H18.01.", GprCameraType.Hero },
                { "H24.03.", GprCameraType.Hero },
                { "HD3.01.", GprCameraType.Hero3 },
                { "HD3.02.", GprCameraType.Hero3Silver },
                { "HD3.03.", GprCameraType.Hero3 },
                { "HD3.10.", GprCameraType.Hero3 },
                { "HD3.11.", GprCameraType.Hero3PlusBlack },
                { "HD4.01.", GprCameraType.Hero4Silver },
                { "HD4.02.", GprCameraType.Hero4Black },
                { "HD5.02.", GprCameraType.Hero5 },
                { "HD5.03.", GprCameraType.Hero5 },
                { "HD6.01.", GprCameraType.Hero6 },
                { "HD7.01.", GprCameraType.Hero7 },
                { "H18.02.", GprCameraType.Hero7 },
                { "H18.03.", GprCameraType.Hero7 },
                { "HD8.01.", GprCameraType.Hero8 },
                { "HD9.01.", GprCameraType.Hero9 },
                { "H19.03.", GprCameraType.GoProMax },
                { "H21.01.", GprCameraType.Hero10 },
                { "H22.01.", GprCameraType.Hero11 },
                { "H23.01.", GprCameraType.Hero12 },
                { "H24.01.", GprCameraType.Hero13 }
            };
            goproFirmToCameraType = firmwares.ToFrozenDictionary(StringComparer.Ordinal);
        }

        // Gets detected frames count for common cameras.
        public uint frameFoundCommon
        {
            get
            {
                return f3gp_m4cs_count;
            }
        }
        // Gets detected frames count for hero cameras. 
        public uint frameFoundHero
        {
            get
            {
                return f3gp_herocs_count;
            }
        }
        // Gets detected sections count.
        public unsafe uint ftypFound
        {
            // Reinterprets the first four bytes of the foundSections block as an int and returns
            // it unsigned; with foundSections null this dereferences a null pointer.
            get
            {
                return (uint)*(int*)foundSections;
            }
        }

        // Gets name of the file which is processed at the moment.
        public string CurrentFileNameForReconstructing
        {
            get
            {
                // The field is copied to a local once, so if the current file changes between the
                // null test and the name read, the read still uses the object that was tested.
                AbstractFile file = currentFileForReconstructing;
                string result;
                if (file != null)
                {
                    result = file.name;
                }
                else
                {
                    result = null;
                }
                GC.KeepAlive(this);
                return result;
            }
        }

        // Gets processed frames count of the current file.
        public uint CurrentFileFramesProcessed
        {
            get
            {
                return currentFileFramesProcessed;
            }
        }

        // Gets Suggested cluster parameters which are valid for the partition.
        public List<ClusterParametersSuggested> SuggestedClusterParameters
        {
            get
            {
                return suggestedClusterParameters;
            }
        }

        public bool isClusterParametersByExistingPartition
        {
            get
            {
                return clusterParametersByExistingPartition;
            }
        }
        public bool isClusterParametersBySelectedPartition
        {
            get
            {
                return clusterParametersBySelectedPartition;
            }
        }
        public bool isClusterParametersByLostPartition
        {
            get
            {
                return clusterParametersByLostPartition;
            }
        }
        public bool isClusterParametersByDefault
        {
            get
            {
                return clusterParametersByDefault;
            }
        }

        // Gets if user wants us to ignore found camera types while scanning and use predefined one. 
        public bool IgnoreFoundCameraTypes
        {
            get
            {
                return ignoreFoundCameraTypes;
            }
            set
            {
                ignoreFoundCameraTypes = value;
            }
        }
        // Gets if need to tell a user that camera type have not been determined.
        public bool IsNeedToNotifyAboutUnknownCameraType
        {
            get
            {
                return needToNotifyAboutUnknownCameraType;
            }
            set
            {
                needToNotifyAboutUnknownCameraType = value;
            }
        }

        // Gets if need to tell a user that found cluster size might be incorrect.
        public bool IsNeedToNotifyAboutOtherAvailableClusterParams
        {
            get
            {
                return needToNotifyAboutOtherAvailableClusterParams;
            }
            set
            {
                needToNotifyAboutOtherAvailableClusterParams = value;
            }
        }

        // Gets if need to tell a user that there are other results for the same partition, they can reconstruct more/ better.
        public bool IsNeedToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams
        {
            get
            {
                return needToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams;
            }
            set
            {
                needToNotifyAboutPossibleBetterResultsForOtherInitialClusterParams = value;
            }
        }

        // Gets if need to tell a user that need to skip wrong files reconstruction.
        public bool IsNeedToNotifyAboutSkippingWrongFilesReconstruction
        {
            get
            {
                return needToNotifyAboutSkippingWrongFilesReconstruction;
            }
            set
            {
                needToNotifyAboutSkippingWrongFilesReconstruction = value;
            }
        }

        public unsafe bool IsVideoSectionMissing
        {
            get
            {
                int result;
                // True exactly when the first counter of foundSections, the value ftypFound
                // returns, is zero.
                if (*(int*)foundSections == 0)
                {
                    result = 1;
                }
                else
                {
                    result = 0;
                }
                return (byte)result != 0;
            }
        }

        // Gets if need to tell a user that there are empty clusters and skip processing of that parts.
        public bool IsNeedToNotifyAboutEmptyClusters
        {
            get
            {
                return needToNotifyAboutEmptyClusters;
            }
            set
            {
                needToNotifyAboutEmptyClusters = value;
            }
        }
        // Gets if user wants us to ignore empty clusters and skip them while processing.
        public bool IgnoreEmptyClusters
        {
            get
            {
                return ignoreEmptyClusters;
            }
            set
            {
                ignoreEmptyClusters = value;
            }
        }

        // Gets if low virtual memory should be ignored.
        public bool IgnoreLowVirtualMemory
        {
            get
            {
                return ignoreLowVirtualMemory;
            }
            set
            {
                ignoreLowVirtualMemory = value;
            }
        }
        // Gets if need to tell a user that there is not enough RAM available for deep scan.
        public bool IsNeedToNotifyAboutLowVirtualMemory
        {
            get
            {
                return needToNotifyAboutLowVirtualMemory;
            }
            set
            {
                needToNotifyAboutLowVirtualMemory = value;
            }
        }
        // Gets if need to tell a user that there is not enough RAM available for deep scan and we need to stop.
        public bool IsNeedToNotifyAboutMemoryLimitExceeded
        {
            get
            {
                return needToNotifyAboutMemoryLimitExceeded;
            }
            set
            {
                needToNotifyAboutMemoryLimitExceeded = value;
            }
        }

        // Gets if wrong files reconstruction should be skipped.
        public bool SkipWrongFilesReconstruction
        {
            get
            {
                return skipWrongFilesReconstruction;
            }
            set
            {
                skipWrongFilesReconstruction = value;
            }
        }

        // Gets detected cluster size and start sector.
        public uint clusterSizeSectorsDetected
        {
            get
            {
                return clusterSizeSectors;
            }
        }
        public uint clusterStartSectorDetected
        {
            get
            {
                return clusterStartSector;
            }
        }

        public GprCameraType CameraType
        {
            get
            {
                return cameraType;
            }
            set
            {
                cameraType = value;
            }
        }
        public string CameraTypeName
        {
            get
            {
                // Null when cameraType has no entry in the names table.
                string result = cameraType2Name(cameraType);
                GC.KeepAlive(this);
                return result;
            }
        }
        public Dictionary<GprCameraType, int> CameraTypesDetected
        {
            get
            {
                return cameraTypesDetected;
            }
        }
        public Dictionary<GprCameraType, int> CameraTypesDetectedExactly
        {
            get
            {
                return cameraTypesDetectedExactly;
            }
        }
        public Dictionary<GprCameraType, int> CameraTypesDetectedByImages
        {
            get
            {
                return cameraTypesDetectedByImages;
            }
        }

        public KeyValuePair<GprCameraType, int>[] CameraTypesDetectedSorted
        {
            get
            {
                // getCameraTypesSorted produces the order; index 0 of the same ordering is what
                // setDetectedCameraTypes takes as the chosen camera type.
                KeyValuePair<GprCameraType, int>[] result = getCameraTypesSorted(cameraTypesDetected);
                GC.KeepAlive(this);
                return result;
            }
        }
        public KeyValuePair<GprCameraType, int>[] CameraTypesDetectedByImagesSorted
        {
            get
            {
                KeyValuePair<GprCameraType, int>[] result = getCameraTypesSorted(cameraTypesDetectedByImages);
                GC.KeepAlive(this);
                return result;
            }
        }
        public string CameraTypesAllVisibleString
        {
            get
            {
                // Joins the visible names with ", "; an empty list gives an empty string.
                List<string> list = CameraTypesAllVisible;
                string result = String.Join(", ", list);
                GC.KeepAlive(this);
                return result;
            }
        }
        public List<string> CameraTypesAllVisible
        {
            get
            {
                // Walks the frozen names table and keeps every name whose type is not in
                // _hiddenCameras; the capacity covers the worst case of no hidden entries.
                List<string> types2show = new List<string>(_gprCameraNames.Count);

                foreach (KeyValuePair<GprCameraType, string> pair in _gprCameraNames)
                {
                    if (!_hiddenCameras.Contains(pair.Key))
                    {
                        types2show.Add(pair.Value);
                    }
                }

                GC.KeepAlive(this);
                return types2show;
            }
        }
        public KeyValuePair<GprCameraType, int>[] CameraTypesDetectedAtMomentSorted
        {
            get
            {
                KeyValuePair<GprCameraType, int>[] cameraTypes;
                // Stage 1 reports the counts gathered from image tags; every other stage reports
                // cameraTypesDetected, which holds percentages once setDetectedCameraTypes has
                // run.
                if (currentStage == 1)
                {
                    cameraTypes = getCameraTypesSorted(cameraTypesDetectedByImages);
                    GC.KeepAlive(this);
                }
                else
                {
                    cameraTypes = getCameraTypesSorted(cameraTypesDetected);
                    GC.KeepAlive(this);
                }
                if (cameraTypes == null)
                {
                    return null;
                }

                List<KeyValuePair<GprCameraType, int>> list = new List<KeyValuePair<GprCameraType, int>>(cameraTypes.Length);
                for (int i = 0; i < cameraTypes.Length; i++)
                {
                    KeyValuePair<GprCameraType, int> item = cameraTypes[i];
                    list.Add(item);
                }
                KeyValuePair<GprCameraType, int>[] result = list.ToArray();
                GC.KeepAlive(this);
                return result;
            }
        }
        public List<string> CameraTypesDetectedAtMomentOnlyNamesSorted
        {
            get
            {
                KeyValuePair<GprCameraType, int>[] cameraTypes;
                if (currentStage == 1)
                {
                    cameraTypes = getCameraTypesSorted(cameraTypesDetectedByImages);
                    GC.KeepAlive(this);
                }
                else
                {
                    cameraTypes = getCameraTypesSorted(cameraTypesDetected);
                    GC.KeepAlive(this);
                }
                if (cameraTypes == null)
                {
                    return null;
                }
                List<string> list = new List<string>(cameraTypes.Length);
                for (int i = 0; i < cameraTypes.Length; i++)
                {
                    KeyValuePair<GprCameraType, int> item = cameraTypes[i];
                    // A type with no names entry yields a null element in the list.
                    list.Add(cameraType2Name(item.Key));
                }
                GC.KeepAlive(this);
                return list;
            }
        }
        public GprCameraType cameraTypeSelectedByUser
        {
            get
            {
                NSDictionary scanParameters;
                NSObject value = null;
                // Reads the "CameraType" entry of the session's scan parameters and casts its
                // integer to the enum; with no parameters or no entry the result is Auto. The
                // stored value must be an NSNumber, or the cast throws.
                scanParameters = SessionManager.shared.scanParameters;
                if (scanParameters != null && scanParameters.TryGetValue("CameraType", out value))
                {
                    int selected = ((NSNumber)value).ToInt();
                    GC.KeepAlive(this);
                    return (GprCameraType)selected;
                }
                GC.KeepAlive(this);
                return GprCameraType.Auto;
            }
        }
        public int clusterStartSectorSelectedByUser
        {
            get
            {
                NSDictionary scanParameters;
                NSObject sector = null;
                // -1 stands for "not chosen by the user"; setDefaultClusterParameters tests for it
                // before overriding the start sector.
                scanParameters = SessionManager.shared.scanParameters;
                if (scanParameters != null && scanParameters.TryGetValue("ClusterStart", out sector))
                {
                    GC.KeepAlive(this);
                    return ((NSNumber)sector).ToInt();
                }
                GC.KeepAlive(this);
                return -1;
            }
        }
        public int clusterSizeSectorsSelectedByUser
        {
            get
            {
                NSDictionary scanParameters;
                NSObject sizeSectors = null;
                scanParameters = SessionManager.shared.scanParameters;
                // -1 likewise means no user choice; any other value replaces clusterSizeSectors in
                // setDefaultClusterParameters, even one outside the sizes that method otherwise
                // allows.
                if (scanParameters != null && scanParameters.TryGetValue("ClusterSize", out sizeSectors))
                {
                    GC.KeepAlive(this);
                    return ((NSNumber)sizeSectors).ToInt();
                }
                GC.KeepAlive(this);
                return -1;
            }
        }

        public ulong currentCluster
        {
            get
            {
                return currentScannedCluster;
            }
        }
        public int CurrentStage
        {
            get
            {
                return currentStage;
            }
        }
        public GprScanSubStage CurrentSubStage
        {
            get
            {
                return currentSubStage;
            }
        }
        public uint TotalStageCount
        {
            get
            {
                return totalStageCount;
            }
            set
            {
                totalStageCount = value;
            }
        }

        public ulong CurrentProcessingFileStartBlock
        {
            get
            {
                return currentProcessingFileStartBlock;
            }
        }
        public uint CurrentFileFramesTotal
        {
            get
            {
                return currentFileFramesTotal;
            }
        }
        public uint LowVideoFilesReconstructed
        {
            get
            {
                return lowVideoFilesReconstructed;
            }
            set
            {
                lowVideoFilesReconstructed = value;
            }
        }
        public uint HighVideoFilesReconstructed
        {
            get
            {
                return highVideoFilesReconstructed;
            }
            set
            {
                highVideoFilesReconstructed = value;
            }
        }
        public uint NotReconstructed
        {
            get
            {
                return notReconstructed;
            }
            set
            {
                notReconstructed = value;
            }
        }
        public uint NotReconstructedOverall
        {
            get
            {
                // Copies the failed set before ExceptWith so the field itself is not changed. An
                // offset that failed in one pass but was rebuilt in another is not counted: failed
                // {A, B} and reconstructed {B} give 1.
                HashSet<ulong> notReconstructedAll = new HashSet<ulong>(notReconstructedFtypOffsets);
                notReconstructedAll.ExceptWith(reconstructedFtypOffsets);
                int count = notReconstructedAll.Count;
                GC.KeepAlive(this);
                return (uint)count;
            }
        }
        public uint ReconstructedOverall
        {
            get
            {
                int count = reconstructedFtypOffsets.Count;
                GC.KeepAlive(this);
                return (uint)count;
            }
        }
        public uint DuplucatesSkipped
        {
            get
            {
                return duplicatesSkipped;
            }
            set
            {
                duplicatesSkipped = value;
            }
        }

        /// <summary>
        /// Runs only when Dispose() was never called, because Dispose suppresses finalization.
        /// </summary>
        ~GprScanner()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases everything, then suppresses finalization so the finalizer cannot run cleanMem a
        /// second time.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
        /// <summary>
        /// Both the explicit and the finalizer path go straight to cleanMem; the disposing flag is
        /// not consulted.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            cleanMem();
        }
        /// <summary>
        /// Releases each owned buffer or container once: every field is read into a local,
        /// released, then set to null, so a repeated call does nothing for items already released.
        /// The native containers get a Module1 helper call before Module1.delete with a fixed size.
        /// </summary>
        private unsafe void cleanMem()
        {
            // After this the scanner has no sector map, so sectorMap calls made later through this
            // scanner would dereference null until a new map is assigned.
            SectorMap map = sectorMap;
            if (map != null)
            {
                ((IDisposable)map).Dispose();
                sectorMap = null;
            }
            m4_search* searches = m4s;
            if (searches != null)
            {
                Module1._aligned_free(searches);
                m4s = null;
            }
            std.mq* queue = m4s_queue;
            if (queue != null)
            {
                Module1.hcs(queue);
                Module1.delete(queue, 40UL);
                m4s_queue = null;
            }
            m4_cluster_search* commonSearches = f3gp_m4cs;
            if (commonSearches != null)
            {
                Module1._aligned_free(commonSearches);
                f3gp_m4cs = null;
            }
            m4_cluster_search* heroSearches = f3gp_herocs;
            if (heroSearches != null)
            {
                Module1._aligned_free(heroSearches);
                f3gp_herocs = null;
            }
            sectionSearchStatistics* sections = foundSections;
            if (sections != null)
            {
                Module1._aligned_free(sections);
                foundSections = null;
            }
            signsSearchStatistics* signs = foundSigns;
            if (signs != null)
            {
                Module1._aligned_free(signs);
                foundSigns = null;
            }
            kn* notSuitableBlocks = diskBlockNotSuitableForVideoNalContinue;
            if (notSuitableBlocks != null)
            {
                Module1.gxh((std.kx*)notSuitableBlocks);
                Module1.delete(notSuitableBlocks, 16UL);
                diskBlockNotSuitableForVideoNalContinue = null;
            }
            std.mp* moovBoxes = possibly_moov_boxes;
            if (moovBoxes != null)
            {
                Module1.hco((std.ne*)moovBoxes);
                Module1.delete(moovBoxes, 16UL);
                possibly_moov_boxes = null;
            }
        }

        /// <summary>
        /// Comparison for List.Sort: comparing b with a puts larger partitions first; equal sizes
        /// give 0.
        /// </summary>
        internal int SortPartitionBySizeDesc(DiskInfo a, DiskInfo b)
        {
            int order = b.size.CompareTo(a.size);
            GC.KeepAlive(this);
            return order;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool IsExistingPartition(DiskInfo c)
        {
            int result;
            // A partition counts as existing when its file system is not marked virtual;
            // IsVirtualPartition returns the exact opposite.
            if (!c.fs.isVirtual)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            return (byte)result != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool IsVirtualPartition(DiskInfo c)
        {
            return c.fs.isVirtual;
        }

        /// <summary>
        /// Sets geometry when nothing better is known. A user-chosen start and size (anything but
        /// -1) win; otherwise exFAT sizes outside 4-2048 sectors become 1024, and on other file
        /// systems any size except 16, 32, 64 or 128 becomes 64.
        /// </summary>
        internal void setDefaultClusterParameters()
        {
            if (clusterStartSectorSelectedByUser != -1)
            {
                clusterStartSector = (uint)clusterStartSectorSelectedByUser;
            }
            if (clusterSizeSectorsSelectedByUser != -1)
            {
                clusterSizeSectors = (uint)clusterSizeSectorsSelectedByUser;
            }
            else if (isExFAT && (clusterSizeSectors < 4U || clusterSizeSectors > 2048U))
            {
                clusterSizeSectors = 1024U;
            }
            else
            {
                uint sectors = clusterSizeSectors;
                if (sectors != 16U && sectors != 32U && sectors != 64U && sectors != 128U)
                {
                    clusterSizeSectors = 64U;
                }
            }
            // Example with 512-byte sectors, start 32 and size 64: clusterSizeBytes is 32768, the
            // cluster area begins at byte 16384, and a 1,000,000,000-byte disk gives 999,983,616 /
            // 32768 = 30517 whole clusters; the partial cluster at the end is dropped.
            clusterSizeBytes = (uint)sectorSize * clusterSizeSectors;
            ulong clusterAreaStart = (uint)(sectorSize * (int)clusterStartSector);
            clusterCount = (selectedDisk.size - clusterAreaStart) / clusterSizeBytes;
            clusterParametersByDefault = true;
        }

        /// <summary>
        /// For each size in SectionGroupInfo.clusterSizeValues, maps the offset every group has
        /// under that size to a group object. Each group passes through new SectionGroupInfo(...)
        /// and that new object is stored or merged. The number of entries per size is the number of
        /// distinct starts that size implies.
        /// </summary>
        internal Dictionary<uint, Dictionary<uint, SectionGroupInfo>> getSectionsForAllClusterSizes(Dictionary<uint, SectionGroupInfo> clusterAnalyzer)
        {
            SectionGroupInfo sectionGroupInfo = null;
            Dictionary<uint, Dictionary<uint, SectionGroupInfo>> sectionsAll = new Dictionary<uint, Dictionary<uint, SectionGroupInfo>>(SectionGroupInfo.clusterSizeCount - 1);
            // Walks from the last index to the first; the result is keyed by the size value, so
            // the direction only changes insertion order.
            for (int i = SectionGroupInfo.clusterSizeCount - 1; i >= 0; i--)
            {
                Dictionary<uint, SectionGroupInfo> sectionForClusterSize = new Dictionary<uint, SectionGroupInfo>();
                foreach (KeyValuePair<uint, SectionGroupInfo> kvp in clusterAnalyzer)
                {
                    SectionGroupInfo value = kvp.Value;

                    SectionGroupInfo section = new SectionGroupInfo(value);
                    uint offset = section.getOffsetForClusterSizeSectors(SectionGroupInfo.clusterSizeValues[i], 0U);
                    // The first group at an offset is stored; later ones at the same offset are
                    // folded into it with increaseCount, since Add would throw on the repeated
                    // key.
                    if (sectionForClusterSize.ContainsKey(offset))
                    {
                        sectionGroupInfo = null;
                        sectionForClusterSize.TryGetValue(offset, out sectionGroupInfo);
                        sectionGroupInfo.increaseCount(section);
                    }
                    else
                    {
                        sectionForClusterSize.Add(offset, section);
                    }
                }
                sectionsAll.Add(SectionGroupInfo.clusterSizeValues[i], sectionForClusterSize);
            }
            GC.KeepAlive(this);
            return sectionsAll;
        }

        internal Dictionary<uint, Dictionary<uint, SectionGroupInfo>> getSectionsForAllClusterSizes()
        {
            return getSectionsForAllClusterSizes(ftypSectionGroups);
        }

        /// <summary>
        /// Looks for a larger cluster size under which the groups collapse into one start, and adds
        /// suggestions to suggestedClusterParameters. Sizes below currentClusterSize are skipped
        /// and the equal one supplies currentSections; if a larger size comes before any equal one,
        /// it returns false. It returns true only when a larger size was accepted.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool setSuggestedLargerClusterParameters(Dictionary<uint, Dictionary<uint, SectionGroupInfo>> clusterParameters, uint currentClusterSize)
        {
            Dictionary<uint, SectionGroupInfo> sections = null;
            Dictionary<uint, SectionGroupInfo> currentSections = null;
            Dictionary<uint, SectionGroupInfo> largerSections = null;
            uint largerClusterSize = 0U;
            bool keepCurrentClusterSize = false;
            for (int i = 0; i < SectionGroupInfo.clusterSizeCount; i++)
            {
                uint clusterSize = SectionGroupInfo.clusterSizeValues[i];
                if (clusterSize < currentClusterSize)
                {
                    continue;
                }
                sections = null;
                clusterParameters.TryGetValue(clusterSize, out sections);
                if (clusterSize == currentClusterSize)
                {
                    currentSections = sections;
                    continue;
                }
                if (currentSections == null)
                {
                    return false;
                }
                // When the geometry came from a partition and a larger size would not reduce the
                // number of groups, the current size is kept and the search stops.
                if (currentSections.Count > 0 && sections.Count >= currentSections.Count && (clusterParametersByExistingPartition || clusterParametersBySelectedPartition || clusterParametersByLostPartition))
                {
                    keepCurrentClusterSize = true;
                    break;
                }
                // A larger size is accepted only while it yields exactly one group, and above 32
                // sectors only when that group's key is 4; the last accepted size wins. Example:
                // 64 and 128 each give one group at key 4, 256 gives two, so 128 is suggested.
                if (sections.Count != 1)
                {
                    break;
                }
                Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = sections.GetEnumerator();
                enumerator.MoveNext();
                if (enumerator.Current.Key != 4U && clusterSize > 32U)
                {
                    break;
                }
                largerClusterSize = clusterSize;
                largerSections = sections;
            }
            if (keepCurrentClusterSize)
            {
                Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = currentSections.GetEnumerator();
                enumerator.MoveNext();
                KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                // The start sector is (key - 4) / sectorSize: key 16388 with 512-byte sectors
                // gives 32.
                ClusterParametersSuggested item = new ClusterParametersSuggested(currentClusterSize, (current.Key - 4U) / (uint)sectorSize, current.Value.count);
                suggestedClusterParameters.Add(item);
            }
            if (largerSections != null)
            {
                Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = largerSections.GetEnumerator();
                enumerator.MoveNext();
                KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                suggestedClusterParameters.Add(new ClusterParametersSuggested(largerClusterSize, (current.Key - 4U) / (uint)sectorSize, current.Value.count));
                GC.KeepAlive(this);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scanning sizes of 8 sectors and up, remembers the last size that gave one, two or three
        /// groups and stops at the first size with more. If that stop comes before any such size,
        /// the crowded size is taken as the three-group case so each of its groups still yields a
        /// suggestion.
        /// </summary>
        internal void setSuggestedClusterParameter(Dictionary<uint, Dictionary<uint, SectionGroupInfo>> forSectionGroups, List<ClusterParametersSuggested> suggestedParameter)
        {
            Dictionary<uint, SectionGroupInfo> sections = null;
            Dictionary<uint, SectionGroupInfo> singleSections = null;
            uint singleClusterSize = 0U;
            Dictionary<uint, SectionGroupInfo> doubleSections = null;
            uint doubleClusterSize = 0U;
            Dictionary<uint, SectionGroupInfo> tripleSections = null;
            uint tripleClusterSize = 0U;

            for (int i = 0; i < SectionGroupInfo.clusterSizeCount; i++)
            {
                uint clusterSize = SectionGroupInfo.clusterSizeValues[i];
                if (clusterSize < 8U)
                {
                    continue;
                }
                sections = null;
                forSectionGroups.TryGetValue(clusterSize, out sections);
                // A later size with the same group count overwrites the earlier one, so for each
                // count the last size examined before the stop is kept.
                if (sections.Count == 1)
                {
                    singleSections = sections;
                    singleClusterSize = clusterSize;
                }
                else if (sections.Count == 2)
                {
                    doubleSections = sections;
                    doubleClusterSize = clusterSize;
                }
                else if (sections.Count == 3)
                {
                    tripleSections = sections;
                    tripleClusterSize = clusterSize;
                }
                else
                {
                    if (singleClusterSize == 0U && doubleClusterSize == 0U && tripleClusterSize == 0U)
                    {
                        tripleSections = sections;
                        tripleClusterSize = clusterSize;
                    }
                    break;
                }
            }
            if (singleSections != null)
            {
                Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = singleSections.GetEnumerator();
                enumerator.MoveNext();
                KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                suggestedParameter.Add(new ClusterParametersSuggested(singleClusterSize, (current.Key - 4U) / (uint)sectorSize, current.Value.count));
            }
            if (doubleSections != null)
            {
                // For each of the two groups, only the ftyp groups at that offset are regrouped
                // for all sizes; the largest size above doubleClusterSize that still gives one
                // group is suggested, or, when none does, the group's own size and start.
                foreach (KeyValuePair<uint, SectionGroupInfo> group in doubleSections)
                {
                    Dictionary<uint, SectionGroupInfo> sectionsForClusterSizeAndOffset = getSectionsForClusterSizeAndOffset(doubleClusterSize, group.Key);
                    Dictionary<uint, Dictionary<uint, SectionGroupInfo>> sectionsForAllClusterSizes = getSectionsForAllClusterSizes(sectionsForClusterSizeAndOffset);
                    Dictionary<uint, SectionGroupInfo> largerSections = null;
                    uint largerClusterSize = 0U;
                    for (int j = 0; j < SectionGroupInfo.clusterSizeCount; j++)
                    {
                        uint clusterSize = SectionGroupInfo.clusterSizeValues[j];
                        if (clusterSize <= doubleClusterSize)
                        {
                            continue;
                        }
                        sections = null;
                        sectionsForAllClusterSizes.TryGetValue(clusterSize, out sections);
                        if (sections.Count != 1)
                        {
                            break;
                        }
                        largerSections = sections;
                        largerClusterSize = clusterSize;
                    }
                    ClusterParametersSuggested clusterParametersSuggested = new ClusterParametersSuggested(0U, 0U, 0U);
                    if (largerSections != null)
                    {
                        Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = largerSections.GetEnumerator();
                        enumerator.MoveNext();
                        KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                        clusterParametersSuggested.size = largerClusterSize;
                        clusterParametersSuggested.start = (current.Key - 4U) / (uint)sectorSize;
                        clusterParametersSuggested.numberOfMatchingFiles = current.Value.count;
                    }
                    else
                    {
                        clusterParametersSuggested.size = doubleClusterSize;
                        clusterParametersSuggested.start = (group.Key - 4U) / (uint)sectorSize;
                        clusterParametersSuggested.numberOfMatchingFiles = group.Value.count;
                    }
                    // An entry the list already Contains, by the type's own equality, is not added
                    // again, so two groups that resolve to the same suggestion appear once.
                    if (!suggestedParameter.Contains(clusterParametersSuggested))
                    {
                        suggestedParameter.Add(clusterParametersSuggested);
                    }
                }
            }
            if (tripleSections != null)
            {
                // Same procedure as the two-group case, applied to each group of the three-group
                // or crowded size.
                foreach (KeyValuePair<uint, SectionGroupInfo> group in tripleSections)
                {
                    Dictionary<uint, SectionGroupInfo> sectionsForClusterSizeAndOffset = getSectionsForClusterSizeAndOffset(tripleClusterSize, group.Key);
                    Dictionary<uint, Dictionary<uint, SectionGroupInfo>> sectionsForAllClusterSizes = getSectionsForAllClusterSizes(sectionsForClusterSizeAndOffset);
                    Dictionary<uint, SectionGroupInfo> largerSections = null;
                    uint largerClusterSize = 0U;
                    for (int j = 0; j < SectionGroupInfo.clusterSizeCount; j++)
                    {
                        uint clusterSize = SectionGroupInfo.clusterSizeValues[j];
                        if (clusterSize <= tripleClusterSize)
                        {
                            continue;
                        }
                        sections = null;
                        sectionsForAllClusterSizes.TryGetValue(clusterSize, out sections);
                        if (sections.Count != 1)
                        {
                            break;
                        }
                        largerSections = sections;
                        largerClusterSize = clusterSize;
                    }
                    ClusterParametersSuggested clusterParametersSuggested = new ClusterParametersSuggested(0U, 0U, 0U);
                    if (largerSections != null)
                    {
                        Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = largerSections.GetEnumerator();
                        enumerator.MoveNext();
                        KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                        clusterParametersSuggested.size = largerClusterSize;
                        clusterParametersSuggested.start = (current.Key - 4U) / (uint)sectorSize;
                        clusterParametersSuggested.numberOfMatchingFiles = current.Value.count;
                    }
                    else
                    {
                        clusterParametersSuggested.size = tripleClusterSize;
                        clusterParametersSuggested.start = (group.Key - 4U) / (uint)sectorSize;
                        clusterParametersSuggested.numberOfMatchingFiles = group.Value.count;
                    }
                    if (!suggestedParameter.Contains(clusterParametersSuggested))
                    {
                        suggestedParameter.Add(clusterParametersSuggested);
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns the groups from ftypSectionGroups, under their own keys, whose offset under
        /// clusterSize equals clusterOffset, computing each offset on a new SectionGroupInfo built
        /// from the group. No match gives an empty dictionary.
        /// </summary>
        internal Dictionary<uint, SectionGroupInfo> getSectionsForClusterSizeAndOffset(uint clusterSize, ulong clusterOffset)
        {
            Dictionary<uint, SectionGroupInfo> dictionary = new Dictionary<uint, SectionGroupInfo>();
            uint key;
            SectionGroupInfo value;

            Dictionary<uint, SectionGroupInfo>.Enumerator enumerator = ftypSectionGroups.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    KeyValuePair<uint, SectionGroupInfo> current = enumerator.Current;
                    uint offsetForClusterSizeSectors = new SectionGroupInfo(current.Value).getOffsetForClusterSizeSectors(clusterSize, 0U);
                    if (offsetForClusterSizeSectors == clusterOffset)
                    {
                        value = current.Value;
                        key = current.Key;
                        dictionary.Add(key, value);
                    }
                } while (enumerator.MoveNext());
            }
            GC.KeepAlive(this);
            return dictionary;
        }

        /// <summary>
        /// Converts a sector run to cluster units. A start of ulong.MaxValue passes through
        /// unchanged; any other start becomes (start - clusterStartSector) / clusterSizeSectors,
        /// and the length is rounded up to whole clusters. Example: start 1056, length 100, cluster
        /// start 32, size 64 give cluster 16 and 2 clusters. The boxed value must be a FileRun.
        /// </summary>
        internal void sectorFileRun2clusterFileRun(ValueType sectorFileRun, ref FileRun clusterFileRun)
        {
            ulong startBlock;
            if (((FileRun)sectorFileRun).startBlock == ulong.MaxValue)
            {
                startBlock = ulong.MaxValue;
            }
            else
            {
                startBlock = (((FileRun)sectorFileRun).startBlock - clusterStartSector) / clusterSizeSectors;
            }
            clusterFileRun.startBlock = startBlock;
            ulong clusters = ((FileRun)sectorFileRun).blockCount / clusterSizeSectors;
            clusterFileRun.blockCount = clusters;
            if (((FileRun)sectorFileRun).blockCount % clusterSizeSectors != 0UL)
            {
                clusterFileRun.blockCount = clusters + 1UL;
            }
        }

        /// <summary>
        /// Frees the three per-scan buffers and nulls them; the buffers owned by cleanMem are left
        /// alone, so this can run between scans without disposing the scanner.
        /// </summary>
        internal unsafe void cleanScanDisk()
        {
            m4_search* clusterSearches = cluster_m4_scan;
            if (clusterSearches != null)
            {
                Module1._aligned_free(clusterSearches);
                cluster_m4_scan = null;
            }
            m4_cluster_search* commonSearches = cluster_m4cs_scan;
            if (commonSearches != null)
            {
                Module1._aligned_free(commonSearches);
                cluster_m4cs_scan = null;
            }
            m4_cluster_search* heroSearches = cluster_herocs_scan;
            if (heroSearches != null)
            {
                Module1._aligned_free(heroSearches);
                cluster_herocs_scan = null;
            }
        }

        /// <summary>
        /// Fills display names and output folders for the same keys. Folders group related types:
        /// every Hero3 variant shares "Hero 2 / Hero 3", later Hero models and GoPro Max share
        /// "Hero 4-13", and Auto goes to "Other". A type missing here makes cameraType2Name and
        /// cameraType2Folder return null.
        /// </summary>
        internal static void initCameraTypeStrings(ref Dictionary<GprCameraType, string> names, ref Dictionary<GprCameraType, string> folders)
        {
            names = new Dictionary<GprCameraType, string>();
            names.Add(GprCameraType.Auto, "Auto");
            names.Add(GprCameraType.Unknown, "Unknown");
            names.Add(GprCameraType.Common, "Common Video Files");
            names.Add(GprCameraType.Hero, "Hero");
            names.Add(GprCameraType.Hero2_3, "Hero 2 / Hero 3");
            names.Add(GprCameraType.Hero3, "Hero 3");
            names.Add(GprCameraType.Hero3Black, "Hero 3 Black");
            names.Add(GprCameraType.Hero3Silver, "Hero 3 Silver");
            names.Add(GprCameraType.Hero3PlusBlack, "Hero 3+ Black");
            names.Add(GprCameraType.Hero4, "Hero 4");
            names.Add(GprCameraType.Hero4_13, "Hero 4-13");
            names.Add(GprCameraType.Hero4Silver, "Hero 4 Silver");
            names.Add(GprCameraType.Hero4Black, "Hero 4 Black");
            names.Add(GprCameraType.Hero5, "Hero 5");
            names.Add(GprCameraType.Hero6, "Hero 6");
            names.Add(GprCameraType.Hero7, "Hero 7");
            names.Add(GprCameraType.Hero8, "Hero 8");
            names.Add(GprCameraType.Hero9, "Hero 9");
            names.Add(GprCameraType.Hero10, "Hero 10");
            names.Add(GprCameraType.Hero11, "Hero 11");
            names.Add(GprCameraType.Hero12, "Hero 12");
            names.Add(GprCameraType.Hero13, "Hero 13");
            names.Add(GprCameraType.GoProMax, "GoPro Max");
            names.Add(GprCameraType.DJI, "DJI");
            names.Add(GprCameraType.CanonEOS, "Canon");
            names.Add(GprCameraType.Boblov, "Boblov");
            names.Add(GprCameraType.Panasonic, "Panasonic");
            names.Add(GprCameraType.PanasonicMdatFirst, "Panasonic (MDAT first)");
            names.Add(GprCameraType.Sony, "Sony");
            names.Add(GprCameraType.Insta360, "Insta360");
            names.Add(GprCameraType.Uniden, "Uniden");
            names.Add(GprCameraType.CommonMoovFirst, "Common MP4 (MOOV first)");
            names.Add(GprCameraType.CommonMdatFirst, "Common MP4 (MDAT first)");
            names.Add(GprCameraType.Nikon, "Nikon");
            names.Add(GprCameraType.Fujifilm, "Fujifilm");
            names.Add(GprCameraType.Leica, "Leica");
            names.Add(GprCameraType.Olympus, "Olympus");
            names.Add(GprCameraType.Ricoh, "Ricoh");
            names.Add(GprCameraType.iPhone, "iPhone");
            folders = new Dictionary<GprCameraType, string>();
            folders.Add(GprCameraType.Auto, "Other");
            folders.Add(GprCameraType.Unknown, "Unknown");
            folders.Add(GprCameraType.Common, "Common Video Files");
            folders.Add(GprCameraType.Hero, "Hero");
            folders.Add(GprCameraType.Hero2_3, "Hero 2 / Hero 3");
            folders.Add(GprCameraType.Hero3, "Hero 2 / Hero 3");
            folders.Add(GprCameraType.Hero3Black, "Hero 2 / Hero 3");
            folders.Add(GprCameraType.Hero3Silver, "Hero 2 / Hero 3");
            folders.Add(GprCameraType.Hero3PlusBlack, "Hero 2 / Hero 3");
            folders.Add(GprCameraType.Hero4, "Hero 4-13");
            folders.Add(GprCameraType.Hero4_13, "Hero 4-13");
            folders.Add(GprCameraType.Hero4Silver, "Hero 4-13");
            folders.Add(GprCameraType.Hero4Black, "Hero 4-13");
            folders.Add(GprCameraType.Hero5, "Hero 4-13");
            folders.Add(GprCameraType.Hero6, "Hero 4-13");
            folders.Add(GprCameraType.Hero7, "Hero 4-13");
            folders.Add(GprCameraType.Hero8, "Hero 4-13");
            folders.Add(GprCameraType.Hero9, "Hero 4-13");
            folders.Add(GprCameraType.Hero10, "Hero 4-13");
            folders.Add(GprCameraType.Hero11, "Hero 4-13");
            folders.Add(GprCameraType.Hero12, "Hero 4-13");
            folders.Add(GprCameraType.Hero13, "Hero 4-13");
            folders.Add(GprCameraType.GoProMax, "Hero 4-13");
            folders.Add(GprCameraType.DJI, "DJI");
            folders.Add(GprCameraType.CanonEOS, "Canon");
            folders.Add(GprCameraType.Boblov, "Boblov");
            folders.Add(GprCameraType.Panasonic, "Panasonic");
            folders.Add(GprCameraType.PanasonicMdatFirst, "Panasonic (MDAT first)");
            folders.Add(GprCameraType.Sony, "Sony");
            folders.Add(GprCameraType.Insta360, "Insta360");
            folders.Add(GprCameraType.Uniden, "Uniden");
            folders.Add(GprCameraType.CommonMoovFirst, "Common MP4 (MOOV first)");
            folders.Add(GprCameraType.CommonMdatFirst, "Common MP4 (MDAT first)");
            folders.Add(GprCameraType.Nikon, "Nikon");
            folders.Add(GprCameraType.Fujifilm, "Fujifilm");
            folders.Add(GprCameraType.Leica, "Leica");
            folders.Add(GprCameraType.Olympus, "Olympus");
            folders.Add(GprCameraType.Ricoh, "Ricoh");
            folders.Add(GprCameraType.iPhone, "iPhone");
        }

        /// <summary>
        /// Maps a camera type to its expected MP4 box layout, moov first or mdat first; any type
        /// not listed, including Auto, Unknown, Common, Ricoh and iPhone, gets MoovOrMdatFirst.
        /// </summary>
        public static MP4BoxLayout getAvailableLayoutForCameraType(GprCameraType type)
        {
            switch (type)
            {
                case GprCameraType.Hero:
                case GprCameraType.Hero2_3:
                case GprCameraType.Hero3:
                case GprCameraType.Hero3Black:
                case GprCameraType.Hero3Silver:
                case GprCameraType.Hero3PlusBlack:
                case GprCameraType.DJI:
                case GprCameraType.Boblov:
                case GprCameraType.Insta360:
                case GprCameraType.Uniden:
                case GprCameraType.CommonMoovFirst:
                    return MP4BoxLayout.MoovFirst;
                case GprCameraType.Hero4:
                case GprCameraType.Hero4Silver:
                case GprCameraType.Hero4Black:
                case GprCameraType.Hero5:
                case GprCameraType.Hero6:
                case GprCameraType.Hero7:
                case GprCameraType.Hero7Silver:
                case GprCameraType.Hero8:
                case GprCameraType.Hero9:
                case GprCameraType.Hero10:
                case GprCameraType.Hero11:
                case GprCameraType.Hero12:
                case GprCameraType.Hero13:
                case GprCameraType.GoProMax:
                case GprCameraType.PanasonicMdatFirst:
                case GprCameraType.CanonEOS:
                case GprCameraType.Panasonic:
                case GprCameraType.Sony:
                case GprCameraType.Nikon:
                case GprCameraType.Fujifilm:
                case GprCameraType.Leica:
                case GprCameraType.Olympus:
                case GprCameraType.CommonMdatFirst:
                    return MP4BoxLayout.MdatFirst;
                default:
                    return MP4BoxLayout.MoovOrMdatFirst;
            }
        }

        /// <summary>
        /// True when every type in the dictionary passes shouldCameraTypeBeFoundExactly; an empty
        /// dictionary gives true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool shouldCameraTypesBeFoundExactly(Dictionary<GprCameraType, int> cameraTypes)
        {
            foreach (KeyValuePair<GprCameraType, int> keyValuePair in cameraTypes)
            {
                if (!shouldCameraTypeBeFoundExactly(keyValuePair.Key))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when at least one type's layout is the requested one or the flexible
        /// MoovOrMdatFirst; an empty dictionary gives false. Example: {DJI} covers MoovFirst but
        /// not MdatFirst.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isMP4LayoutCovered(Dictionary<GprCameraType, int> cameraTypes, MP4BoxLayout layout)
        {
            foreach (KeyValuePair<GprCameraType, int> keyValuePair in cameraTypes)
            {
                MP4BoxLayout availableLayoutForCameraType = getAvailableLayoutForCameraType(keyValuePair.Key);
                if (availableLayoutForCameraType == MP4BoxLayout.MoovOrMdatFirst || availableLayoutForCameraType == layout)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True only for the specific types listed; groupings and pseudo types such as Hero2_3,
        /// Hero4_13, Common, the two Common MP4 variants, PanasonicMdatFirst, Auto and Unknown give
        /// false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool shouldCameraTypeBeFoundExactly(GprCameraType type)
        {
            switch (type)
            {
                case GprCameraType.Hero:
                case GprCameraType.Hero3:
                case GprCameraType.Hero3Black:
                case GprCameraType.Hero3Silver:
                case GprCameraType.Hero3PlusBlack:
                case GprCameraType.Hero4:
                case GprCameraType.Hero4Silver:
                case GprCameraType.Hero4Black:
                case GprCameraType.Hero5:
                case GprCameraType.Hero6:
                case GprCameraType.Hero7:
                case GprCameraType.Hero7Silver:
                case GprCameraType.Hero8:
                case GprCameraType.Hero9:
                case GprCameraType.Hero10:
                case GprCameraType.Hero11:
                case GprCameraType.Hero12:
                case GprCameraType.Hero13:
                case GprCameraType.GoProMax:
                case GprCameraType.DJI:
                case GprCameraType.CanonEOS:
                case GprCameraType.Boblov:
                case GprCameraType.Panasonic:
                case GprCameraType.Sony:
                case GprCameraType.Insta360:
                case GprCameraType.Uniden:
                case GprCameraType.Nikon:
                case GprCameraType.Fujifilm:
                case GprCameraType.Leica:
                case GprCameraType.Olympus:
                case GprCameraType.Ricoh:
                case GprCameraType.iPhone:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares after folding families: the four enum values starting at Hero3 become Hero2_3,
        /// and the fourteen starting at Hero4 become Hero4_13. The unsigned subtraction makes
        /// values below a family start wrap to a large number and fail the test, so one comparison
        /// checks both bounds.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isCameraTypeEqual(GprCameraType first, GprCameraType second)
        {
            if (first == second)
            {
                return true;
            }
            if ((uint)(first - GprCameraType.Hero3) <= 3U)
            {
                first = GprCameraType.Hero2_3;
            }
            if ((uint)(second - GprCameraType.Hero3) <= 3U)
            {
                second = GprCameraType.Hero2_3;
            }
            if (first == second)
            {
                return true;
            }
            if ((uint)(first - GprCameraType.Hero4) <= 13U)
            {
                first = GprCameraType.Hero4_13;
            }
            if ((uint)(second - GprCameraType.Hero4) <= 13U)
            {
                second = GprCameraType.Hero4_13;
            }
            int result;
            if (first == second)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            return (byte)result != 0;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isCameraTypeHidden(GprCameraType type)
        {
            return _hiddenCameras.Contains(type);
        }

        /// <summary>
        /// Null for a type missing from the names table; TryGetValue overwrites the initial empty
        /// string whether or not it finds the type.
        /// </summary>
        public static string cameraType2Name(GprCameraType type)
        {
            string result = "";
            if (_gprCameraNames.TryGetValue(type, out result))
            {
                return result;
            }
            result = null;
            return result;
        }

        public static string cameraType2Folder(GprCameraType type)
        {
            string result = "";
            if (_gprCameraFolders.TryGetValue(type, out result))
            {
                return result;
            }
            result = null;
            return result;
        }

        /// <summary>
        /// Turns raw counts into the final choice: cameraType becomes the first sorted entry, and
        /// cameraTypesDetected is rewritten as whole-percent shares. Common MP4 variants whose
        /// count is int.MaxValue or 0 are removed before the shares are computed and can be
        /// re-added with weight 1 afterwards, so such a marker never enters the shares.
        /// </summary>
        internal void setDetectedCameraTypes()
        {
            KeyValuePair<GprCameraType, int> keyValuePair;
            Dictionary<GprCameraType, int>.Enumerator enumerator;
            Logger.Info($"[GoPro]: camera type selected by user: {cameraType2Name(cameraTypeSelectedByUser)}");
            determinePossibleCameraTypes();
            // With nothing detected, cameraType and the dictionary are left as they were.
            if (cameraTypesDetected.Count == 0)
            {
                Logger.Info("[GoPro]: camera type not determined!");
                GC.KeepAlive(this);
                return;
            }
            int weakCount = 0;
            bool hasWeakCommonType = cameraTypesDetected.ContainsKey(GprCameraType.CommonMoovFirst);
            if (hasWeakCommonType)
            {
                weakCount = cameraTypesDetected[GprCameraType.CommonMoovFirst];
                // int.MaxValue and 0 are treated as markers, not counts; weakCount keeps the
                // value, so the decision at the end can still tell them apart.
                if (weakCount == int.MaxValue || weakCount == 0)
                {
                    cameraTypesDetected.Remove(GprCameraType.CommonMoovFirst);
                }
            }
            int strongCount = 0;
            bool hasStrongCommonType = cameraTypesDetected.ContainsKey(GprCameraType.CommonMdatFirst);
            if (hasStrongCommonType)
            {
                strongCount = cameraTypesDetected[GprCameraType.CommonMdatFirst];
                if (strongCount == int.MaxValue || strongCount == 0)
                {
                    cameraTypesDetected.Remove(GprCameraType.CommonMdatFirst);
                }
            }
            bool hasCommonType = cameraTypesDetected.ContainsKey(GprCameraType.Common);
            KeyValuePair<GprCameraType, int>[] sortedTypes = null;
            if (cameraTypesDetected.Count > 0)
            {
                sortedTypes = getCameraTypesSorted(cameraTypesDetected);
                GC.KeepAlive(this);
            }
            if (sortedTypes != null)
            {
                int total = sortedTypes[0].Value;
                cameraType = sortedTypes[0].Key;
                for (int j = 1; j < sortedTypes.Length; j++)
                {
                    total = sortedTypes[j].Value + total;
                }
                cameraTypesDetected.Clear();
                for (int j = 0; j < sortedTypes.Length; j++)
                {
                    keyValuePair = sortedTypes[j];
                    // Shares are truncated to whole percent: counts 30 and 10 give a total of 40,
                    // then 75 and 25; three equal counts give 33 each, so the shares can sum to
                    // less than 100.
                    float share = (keyValuePair.Value * 100f) / total;
                    cameraTypesDetected.Add(keyValuePair.Key, (int)share);
                }
            }
            if (cameraTypesDetected.Count == 0)
            {
                Logger.Info("[GoPro]: camera type not determined exactly!");
            }
            else if (cameraTypesDetected.Count > 1)
            {
                Logger.Info("[GoPro]: several possible camera types have been detected:");
                enumerator = cameraTypesDetected.GetEnumerator();
                if (enumerator.MoveNext())
                {
                    do
                    {
                        keyValuePair = enumerator.Current;
                        ValueType value = keyValuePair.Value;
                        Logger.Info($"[GoPro]:\t{cameraType2Name(keyValuePair.Key)} - ~{value}%");
                    } while (enumerator.MoveNext());
                }
            }
            else
            {
                Logger.Info($"[GoPro]: detected camera type: {cameraType2Name(cameraType)}");
            }
            bool addWeakCommonType;
            bool addStrongCommonType;
            // With Common detected, it is dropped and each MP4 variant is added unless it was
            // present with count 0. Without Common, a variant returns only if it was present with
            // a positive count, int.MaxValue included. The ContainsKey checks let variants still
            // in the dictionary keep their share.
            if (hasCommonType)
            {
                cameraTypesDetected.Remove(GprCameraType.Common);
                addWeakCommonType = !hasWeakCommonType || weakCount > 0;
                addStrongCommonType = !hasStrongCommonType || strongCount > 0;
            }
            else
            {
                addWeakCommonType = hasWeakCommonType && weakCount > 0;
                addStrongCommonType = hasStrongCommonType && strongCount > 0;
            }
            if (addWeakCommonType && !cameraTypesDetected.ContainsKey(GprCameraType.CommonMoovFirst))
            {
                cameraTypesDetected.Add(GprCameraType.CommonMoovFirst, 1);
                Logger.Info($"[GoPro]: camera type {cameraType2Name(GprCameraType.CommonMoovFirst)} has been added to the reconstruction process!");
            }
            if (addStrongCommonType && !cameraTypesDetected.ContainsKey(GprCameraType.CommonMdatFirst))
            {
                cameraTypesDetected.Add(GprCameraType.CommonMdatFirst, 1);
                Logger.Info($"[GoPro]: camera type {cameraType2Name(GprCameraType.CommonMdatFirst)} has been added to the reconstruction process!");
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Auto, which the image model and maker lookups return for unrecognized tags, adds no
        /// vote. Otherwise the count is read and removed from detectedTyped, and count plus one is
        /// added to cameraTypesDetectedByImages; when the two are the same dictionary this is an
        /// increment, such as 2 to 3. Returns how many types detectedTyped holds.
        /// </summary>
        internal int addCameraTypeDetectedByImage(GprCameraType typeToAdd, Dictionary<GprCameraType, int> detectedTyped)
        {
            if (typeToAdd == GprCameraType.Auto)
            {
                int count = detectedTyped.Count;
                GC.KeepAlive(this);
                return count;
            }
            int votes = 0;
            if (detectedTyped.TryGetValue(typeToAdd, out votes))
            {
                detectedTyped.Remove(typeToAdd);
            }
            votes++;
            cameraTypesDetectedByImages.Add(typeToAdd, votes);

            int count2 = detectedTyped.Count;
            GC.KeepAlive(this);
            return count2;
        }

        /// <summary>
        /// Exact, case-sensitive model match first; failing that, any model beginning with "iPhone"
        /// maps to iPhone, and everything else returns Auto to mean "not recognized".
        /// </summary>
        internal static GprCameraType getCameraTypeByImageModel(string model)
        {
            GprCameraType result;
            GprCameraType gprCameraType = GprCameraType.Unknown;
            if (_cameraModelForType.TryGetValue(model, out gprCameraType))
            {
                return gprCameraType;
            }
            if (model.StartsWith(GprScanner.tagsModelIPhone))
            {
                result = GprCameraType.iPhone;
            }
            else
            {
                result = GprCameraType.Auto;
            }
            return result;
        }

        /// <summary>
        /// Upper-cases the maker with the current culture before the ordinal lookup, so "Canon" and
        /// "CANON" both give CanonEOS; unknown makers give Auto.
        /// </summary>
        internal static GprCameraType getCameraTypeByImageMaker(string maker)
        {
            GprCameraType gprCameraType = GprCameraType.Unknown;
            if (_cameraMakeForType.TryGetValue(maker.ToUpper(), out gprCameraType))
            {
                return gprCameraType;
            }
            return GprCameraType.Auto;
        }

        /// <summary>
        /// Uniden runs in two stages, every other type in three.
        /// </summary>
        internal static uint getStagesCountForCameraType(GprCameraType type)
        {
            int result;
            if (type == GprCameraType.Uniden)
            {
                result = 2;
            }
            else
            {
                result = 3;
            }
            return (uint)result;
        }

        /// <summary>
        /// Tags each entry as a GPR video, puts the folder of its stored camera type in front of
        /// its name with Module1.gsm, then hands the list to the session. Each entry must be an
        /// AbstractFile. A file without stored info falls under Auto and folder "Other"; a type
        /// with no folder keeps its name.
        /// </summary>
        internal void processList(List<AbstractFSObject> resultFiles)
        {
            List<AbstractFSObject>.Enumerator enumerator = resultFiles.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    AbstractFile current = (AbstractFile)enumerator.Current;
                    current.fileCategory = (byte)FILE_CATEGORY.FCGPRVIDEO;
                    string folder = cameraType2Folder(getCameraTypeInfoForVideoFile(current));
                    if (!string.IsNullOrEmpty(folder))
                    {
                        string fileName = current._fileName;
                        string folderPath = Module1.gsm("\\", folder);
                        current._fileName = Module1.gsm(folderPath, fileName);
                    }
                } while (enumerator.MoveNext());
            }
            SessionManager.shared._processList(resultFiles);
            GC.KeepAlive(this);
        }

        internal void resetStats()
        {
            resTotalFrameFound = 0uL;
            resTotalFrameProcessed = 0uL;
            resTotalFrameNotProcessed = 0uL;
            lowVideoFilesReconstructed = 0u;
            highVideoFilesReconstructed = 0u;
            notReconstructed = 0u;
            duplicatesSkipped = 0u;
            highResFilesFound = 0u;
            lowResFilesFound = 0u;
            anotherCameraFilesSkipped = 0u;
        }

        internal void resetMoovHashes()
        {
            moovMd5Hash.Clear();
            GC.KeepAlive(this);
        }

        internal void reportReconstructionProgress([MarshalAs(UnmanagedType.U1)] bool force)
        {
            reportReconstructionProgress(null, force);
        }

        internal void reportReconstructionProgress()
        {
            reportReconstructionProgress(null, false);
        }

        /// <summary>
        /// Increments the count for val, or starts it at 1; the ref is never reassigned, so the
        /// caller's dictionary changes in place.
        /// </summary>
        internal void addCounterForString(ref Dictionary<string, int> dic, string val)
        {
            int dicValue = 0;
            if (dic.TryGetValue(val, out dicValue))
            {
                dicValue = dic[val] + 1;
                dic[val] = dicValue;
            }
            else
            {
                dic.Add(val, 1);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Uses the "tagDescription" tag for the name only when it is a fully qualified path or
        /// starts with DCIM\ in any case. The result of Module1.gsp must exceed 8 characters, and
        /// Module1.gsr must give equal results, ignoring case, for it and the current name. Returns
        /// true in every path, renamed or not.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool tryRenameFileByDescription(ref AbstractFile file, NSDictionary tags)
        {
            NSObject value = null;
            string description;
            if (tags.TryGetValue("tagDescription", out value))
            {
                description = (string)value.ToObject();
                if (Path.IsPathFullyQualified(description) || description.StartsWith("DCIM\\", StringComparison.InvariantCultureIgnoreCase))
                {
                    string descriptionFileName = Module1.gsp(description);
                    if (descriptionFileName.Length > 8)
                    {
                        string origName = file._fileName;
                        string origExtension = Module1.gsr(origName);
                        string descriptionExtension = Module1.gsr(descriptionFileName);
                        if (origExtension.Equals(descriptionExtension, StringComparison.OrdinalIgnoreCase))
                        {
                            file.fileName = Module1.gsm(Module1.gso(origName), descriptionFileName);
                            if (Module1.GprScanMonitoringIsVerbose())
                            {
                                string fileName = file.fileName;
                                ValueType startBlock = file.startBlock;
                                Logger.Info($"[GoPro]: #{startBlock} - the file name has been changed to '{fileName}'");
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
            return true;
        }

        /// <summary>
        /// Accepts only the twelve listed 16-bit values; every other value gives false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool isValidGPTag(ushort value)
        {
            int result;
            switch (value)
            {
                case 769:
                case 1:
                case 2:
                case 3:
                case 1024:
                case 1280:
                case 1536:
                case 3841:
                case 4097:
                case 4098:
                case 4099:
                case 6912:
                    result = 1;
                    break;
                default:
                    result = 0;
                    break;
            }
            return (byte)result != 0;
        }

        /// <summary>
        /// The upper 16 bits must equal one fixed prefix; the cast to ushort then passes only the
        /// low 16 bits to the short overload.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool isValidGPTag(uint value)
        {
            if ((value & 4294901760U) != 1196425216U)
            {
                return false;
            }
            return isValidGPTag((ushort)value);
        }

        /// <summary>
        /// Appends a run, merging when it can. An empty place gets it in slot 0. If the last run
        /// ends where the new one starts it is lengthened and the caller's run becomes the merged
        /// one: 100+8 and 108+4 give 100+12. A last run with the same start takes the new length;
        /// otherwise size grows and m_block is re-read.
        /// </summary>
        internal static void addFileRunToEnd(AbstractFilePlace filePlace, ref FileRun fileRunForAdd)
        {
            if (filePlace.size == 0)
            {
                filePlace.size = 1;
                FileRun[] m_block = filePlace.m_block;
                m_block[0] = fileRunForAdd;
                return;
            }

            ulong startBlock;
            FileRun[] runs = filePlace.m_block;
            ref FileRun lastRun = ref runs[runs.Length - 1];
            startBlock = lastRun.startBlock;
            if (startBlock != ulong.MaxValue)
            {
                ulong blockCount = lastRun.blockCount;
                if (blockCount + startBlock == fileRunForAdd.startBlock)
                {
                    lastRun.blockCount = fileRunForAdd.blockCount + blockCount;
                    fileRunForAdd = lastRun;
                    return;
                }
            }
            // Also reached when the last start is ulong.MaxValue, the marker
            // sectorFileRun2clusterFileRun keeps for an unknown start, so two such runs compare
            // equal here and the length is replaced.
            if (startBlock == fileRunForAdd.startBlock)
            {
                lastRun.blockCount = fileRunForAdd.blockCount;
                return;
            }
            filePlace.size = filePlace.size + 1;
            runs = filePlace.m_block;
            runs[runs.Length - 1] = fileRunForAdd;
        }

        internal static void addFileRunToFileEnd(ref AbstractFile file, ref FileRun fileRun)
        {
            AbstractFilePlace abstractFilePlace = file.filePlace;
            if (abstractFilePlace == null)
            {
                abstractFilePlace = new AbstractFilePlace();
                abstractFilePlace.size = 1;
                FileRun[] m_block = abstractFilePlace.m_block;
                m_block[0] = fileRun;
                return;
            }
            addFileRunToEnd(abstractFilePlace, ref fileRun);
        }

        /// <summary>
        /// Returns the last element of m_block boxed as ValueType, or null when the file has no
        /// place; callers unbox it to FileRun.
        /// </summary>
        internal static ValueType getLastFileRun(ref AbstractFile file)
        {
            AbstractFilePlace abstractFilePlace = file.filePlace;
            if (abstractFilePlace == null)
            {
                return null;
            }
            FileRun[] m_block = abstractFilePlace.m_block;
            return m_block[m_block.Length - 1];
        }

        /// <summary>
        /// Copies size and, only when it is positive, the run array; CopyTo needs the new m_block
        /// to be at least as long as the source array.
        /// </summary>
        internal static AbstractFilePlace copyFilePlace(AbstractFilePlace toCopy)
        {
            AbstractFilePlace abstractFilePlace = new AbstractFilePlace();
            abstractFilePlace.size = toCopy.size;
            if (toCopy.size > 0)
            {
                toCopy.m_block.CopyTo(abstractFilePlace.m_block, 0);
            }
            return abstractFilePlace;
        }

        /// <summary>
        /// Shortens the run list to cover requiredSize rounded up to whole clusters. Adding
        /// ulong.MaxValue subtracts one with wraparound, so (c + r - 1) / c * c is a ceiling: with
        /// 32768-byte clusters, 50000 becomes 65536. clusterSizeBytes and sectorSize must be
        /// nonzero.
        /// </summary>
        internal static void truncateFilePlaceBySize(AbstractFilePlace fp, ulong requiredSize, uint clusterSizeBytes, uint sectorSize)
        {
            ulong clusterBytes = clusterSizeBytes;
            requiredSize = (clusterBytes + requiredSize + ulong.MaxValue) / clusterBytes * clusterBytes;
            ulong processedSize = 0UL;
            ulong sectorBytes = sectorSize;
            for (uint index = 0U; index < (uint)fp.size; index++)
            {
                // Runs that fit are kept; the first run crossing the limit is cut to the remaining
                // bytes rounded up to a cluster and turned into sectors, and the list ends after
                // it, or before it when the limit falls on its start. Example: runs 64 and 128
                // sectors, 512-byte sectors, limit 65536: the second becomes 64.
                ulong nextSize = fp.m_block[(int)index].blockCount * sectorBytes + processedSize;
                if (nextSize <= requiredSize)
                {
                    processedSize = nextSize;
                    continue;
                }
                ulong remainingSize = requiredSize - processedSize;
                if (remainingSize > 0UL)
                {
                    fp.m_block[(int)index].blockCount = (clusterBytes + remainingSize + ulong.MaxValue) / clusterBytes * clusterBytes / sectorBytes;
                    uint newSize = index + 1U;
                    if (newSize < (uint)fp.size)
                    {
                        fp.size = (int)newSize;
                    }
                }
                else
                {
                    fp.size = (int)index;
                }
                break;
            }
        }

        /// <summary>
        /// Collapses the place to one run from startBlock covering file.size rounded up to whole
        /// sectors: 1000 bytes with 512-byte sectors gives 2. The file must already have a place.
        /// </summary>
        internal void resetFileRunBySize(AbstractFile file)
        {
            ulong startBlock = file.startBlock;
            AbstractFilePlace filePlace = file.filePlace;
            filePlace.size = 1;
            filePlace.m_block[0].startBlock = startBlock;
            filePlace.m_block[0].blockCount = file.size / (ulong)sectorSize;
            if ((ulong)((long)filePlace.m_block[0].blockCount * sectorSize) < file.size)
            {
                FileRun[] m_block = filePlace.m_block;
                m_block[0].blockCount = m_block[0].blockCount + 1UL;
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// All per-file scanner data lives in one NSDictionary under the "GprFileDataInfoKey"
        /// attribute. Each setter reuses that dictionary when present, otherwise creates it and
        /// attaches it with setAttribute, then writes its own key, here
        /// "gprInsta360OneX5TrailerSize".
        /// </summary>
        internal void setInsta360OneX5TrailerSizeForVideoFile(AbstractFile file, uint durationMs)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprInsta360OneX5TrailerSize"] = NSObject.Wrap(durationMs);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// The getters return 0 or false when the attribute dictionary or their key is missing, so
        /// a missing value reads the same as a stored zero or false.
        /// </summary>
        internal uint getInsta360OneX5TrailerSizeForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict) && ((NSDictionary)objFileInfoDict).TryGetValue("gprInsta360OneX5TrailerSize", out objFileInfoDict))
            {
                uint uInt = (uint)(NSNumber)objFileInfoDict;
                GC.KeepAlive(this);
                return uInt;
            }
            GC.KeepAlive(this);
            return 0U;
        }

        internal void setHasInsta360OneX4TrailerSigForVideoFile(AbstractFile file, [MarshalAs(UnmanagedType.U1)] bool val)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprHasInsta360OneX4TrailerSig"] = NSObject.Wrap(val);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool getHasInsta360OneX4TrailerSigForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict) && ((NSDictionary)objFileInfoDict).TryGetValue("gprHasInsta360OneX4TrailerSig", out objFileInfoDict))
            {
                bool @bool = ((NSNumber)objFileInfoDict).ToBool();
                GC.KeepAlive(this);
                return @bool;
            }
            GC.KeepAlive(this);
            return false;
        }

        internal void setHasInsta360TrailerForVideoFile(AbstractFile file, [MarshalAs(UnmanagedType.U1)] bool val)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprHasInsta360Trailer"] = NSObject.Wrap(val);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool getHasInsta360TrailerForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict) && ((NSDictionary)objFileInfoDict).TryGetValue("gprHasInsta360Trailer", out objFileInfoDict))
            {
                bool @bool = ((NSNumber)objFileInfoDict).ToBool();
                GC.KeepAlive(this);
                return @bool;
            }
            GC.KeepAlive(this);
            return false;
        }

        internal void setDurationForVideoFile(AbstractFile file, uint durationMs)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            NSNumber duration = NSObject.Wrap(durationMs);
            fileInfoDict["gprVideoDuration"] = duration;
            GC.KeepAlive(this);
        }

        internal uint getDurationForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict) && ((NSDictionary)objFileInfoDict).TryGetValue("gprVideoDuration", out objFileInfoDict))
            {
                uint uInt = (uint)(NSNumber)objFileInfoDict;
                GC.KeepAlive(this);
                return uInt;
            }
            GC.KeepAlive(this);
            return 0U;
        }

        /// <summary>
        /// This setter can only write true; until it runs, getContinuousChainSignForVideoFile
        /// reports false.
        /// </summary>
        internal void setContinuousChainSignForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprContinuousChain"] = NSObject.Wrap(true);
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool getContinuousChainSignForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject fileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out fileInfoDict) && ((NSDictionary)fileInfoDict).TryGetValue("gprContinuousChain", out fileInfoDict))
            {
                bool hasChainSign = ((NSNumber)fileInfoDict).ToBool();
                GC.KeepAlive(this);
                return hasChainSign;
            }
            GC.KeepAlive(this);
            return false;
        }

        internal static void setMoovInfoForVideoFile(AbstractFile file, ulong moovStart, uint getDataLength)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprMoovStart"] = NSObject.Wrap((long)moovStart);
            fileInfoDict["gprMoovLength"] = NSObject.Wrap(getDataLength);
        }

        /// <summary>
        /// Records the mdat location together with its index and continuity flag; the
        /// three-argument overload below writes only start and length and leaves any stored index
        /// and flag as they were.
        /// </summary>
        internal static void setMdatInfoForVideoFile(AbstractFile file, uint mdatStart, ulong mdatLength, int mdatIndex, [MarshalAs(UnmanagedType.U1)] bool isMdatContinuous)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprMdatStart"] = NSObject.Wrap(mdatStart);
            fileInfoDict["gprMdatLength"] = NSObject.Wrap((long)mdatLength);
            fileInfoDict["gprMdatIndex"] = NSObject.Wrap(mdatIndex);
            fileInfoDict["gprMdatContinuous"] = NSObject.Wrap(isMdatContinuous);
        }

        internal static void setMdatInfoForVideoFile(AbstractFile file, uint mdatStart, ulong mdatLength)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprMdatStart"] = NSObject.Wrap(mdatStart);
            fileInfoDict["gprMdatLength"] = NSObject.Wrap((long)mdatLength);
        }

        /// <summary>
        /// Stored as an int; getCameraTypeInfoForVideoFile casts it back and processList uses it to
        /// pick the output folder.
        /// </summary>
        internal static void setCameraTypeInfoForVideoFile(AbstractFile file, GprCameraType type)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprCameraType"] = NSObject.Wrap((int)type);
        }

        /// <summary>
        /// Auto when the file has no scanner dictionary, but the enum value -1 when the dictionary
        /// exists without a camera type.
        /// </summary>
        internal static GprCameraType getCameraTypeInfoForVideoFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                long type = -1L;
                if (((NSDictionary)objFileInfoDict).TryGetValue("gprCameraType", out objFileInfoDict))
                {
                    type = (long)(NSNumber)objFileInfoDict;
                }
                return (GprCameraType)(int)type;
            }
            return GprCameraType.Auto;
        }

        /// <summary>
        /// Stored as a long; markAllNonVideoFileClusersAsUsed reads a value of 0 back as "no
        /// confirmed size".
        /// </summary>
        internal void setConfirmedSizeForFile(AbstractFile file, ulong fileSize)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            NSDictionary fileInfoDict;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                fileInfoDict = objFileInfoDict as NSDictionary;
            }
            else
            {
                fileInfoDict = new NSDictionary();
                file.setAttribute("GprFileDataInfoKey", fileInfoDict);
            }
            fileInfoDict["gprConfirmedFileSize"] = NSObject.Wrap((long)fileSize);
            GC.KeepAlive(this);
        }

        internal ulong getConfirmedSizeForFile(AbstractFile file)
        {
            NSDictionary attributes;
            NSObject objFileInfoDict = null;
            attributes = file.attributes;
            if (attributes != null && attributes.TryGetValue("GprFileDataInfoKey", out objFileInfoDict))
            {
                ulong result = 0UL;
                if (((NSDictionary)objFileInfoDict).TryGetValue("gprConfirmedFileSize", out objFileInfoDict))
                {
                    result = (ulong)(NSNumber)objFileInfoDict;
                }
                GC.KeepAlive(this);
                return result;
            }
            return 0UL;
        }

        /// <summary>
        /// A block is in use when its byte offset is one of the pending signature offsets, or, with
        /// checkMap, when sectorMap marks its cluster. Example: 512-byte sectors, start 32, size
        /// 64: block 2080 is offset 1,064,960 and cluster 32. The sets match exact offsets only;
        /// other blocks depend on the map alone.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool isBlockAlreadyInUse(ulong block, [MarshalAs(UnmanagedType.U1)] bool checkMap)
        {
            ulong offset = (ulong)sectorSize * block;
            bool result;
            if (!diskOffsetNotUsedFtyp.Contains(offset) && !diskOffsetNotUsedMoov.Contains(offset) && !diskOffsetImageSig.Contains(offset) && !diskOffsetWavSig.Contains(offset))
            {
                result = checkMap && sectorMap.testSect((uint)((block - clusterStartSector) / clusterSizeSectors));
            }
            else
            {
                result = true;
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Converts the cluster to its first sector, clusterStartSector + clusterSizeSectors *
        /// cluster: cluster 32 gives sector 2080 in the example above, the inverse of the
        /// conversion in isBlockAlreadyInUse.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool isClusterAlreadyInUse(ulong cluster, [MarshalAs(UnmanagedType.U1)] bool checkMap)
        {
            return isBlockAlreadyInUse(clusterStartSector + clusterSizeSectors * cluster, checkMap);
        }

        /// <summary>
        /// Finishes any previous RW2 file: marks it intact, adds it to foundFiles and removes its
        /// offset from diskOffsetImageSig. Then file becomes current. If larger than a cluster, its
        /// first run is capped at one cluster and clusterSizeBytes is returned, else its size: a
        /// 200-sector run in 64-sector clusters becomes 64.
        /// </summary>
        internal ulong resetRw2FileRun(AbstractFile file, List<AbstractFSObject> foundFiles)
        {
            ulong result;
            if (processedRw2File != null)
            {
                RecoveryChance.setFileDataIntegrity(processedRw2File, FS_FILE_DATA_INTEGRITY.FDI_GOOD);
                addFile2Results(processedRw2File, foundFiles, false, true, 0L);
                diskOffsetImageSig.Remove(processedRw2File.startBlock * (ulong)sectorSize);
            }
            processedRw2File = file;
            if (file.size > clusterSizeBytes)
            {
                FileRun[] m_block = processedRw2File.filePlace.m_block;
                ulong clusterSectors = clusterSizeSectors;
                ulong blockCount = m_block[0].blockCount;
                if (clusterSectors < blockCount)
                {
                    m_block[0].blockCount = clusterSectors;
                }
                else
                {
                    m_block[0].blockCount = blockCount;
                }
                result = clusterSizeBytes;
            }
            else
            {
                result = processedRw2File.size;
            }
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Reads one H.264 NAL header byte: the forbidden top bit must be clear, and the type in
        /// the low five bits must be 1-13 or 19. Types 5, 7, 8 and 13 need a nonzero nal_ref_idc in
        /// bits 5-6, and types 6 and 9-12 need zero; a mismatch gives UNSPECIFIED. Example: 0x67 is
        /// type 7 with idc 3, accepted; 0x07 is rejected.
        /// </summary>
        internal unsafe H264_NAL_UNIT_TYPE h264_getNalUnitType(byte* byte_)
        {
            byte header = *byte_;
            if ((header & 128) == 0)
            {
                byte nalType = (byte)(header & 31);
                if (nalType >= 1)
                {
                    if (nalType <= 13 || nalType == 19)
                    {
                        byte nalRefIdc = (byte)((header & 96) >> 5);
                        if (nalRefIdc == 0 && (nalType == 7 || nalType == 13 || nalType == 8 || nalType == 5))
                        {
                            return H264_NAL_UNIT_TYPE.UNSPECIFIED;
                        }
                        if (nalRefIdc != 0 && (nalType == 6 || nalType == 9 || nalType == 10 || nalType == 11 || nalType == 12))
                        {
                            return H264_NAL_UNIT_TYPE.UNSPECIFIED;
                        }
                        return (H264_NAL_UNIT_TYPE)nalType;
                    }
                }
            }
            return H264_NAL_UNIT_TYPE.UNSPECIFIED;
        }

        /// <summary>
        /// Reads the two-byte H.265 NAL header; the swap puts the first stream byte in the high
        /// half on a little-endian host. The forbidden bit must be clear, types 10-15, 22-31 and 41
        /// up are rejected, and per-type rules on temporal id (low three bits) and layer id (bits
        /// 3-8) give INVALID. Bytes 0x40 0x01 give type 32. Needs two readable bytes.
        /// </summary>
        internal unsafe H265_NAL_UNIT_TYPE h265_getNalUnitType(byte* byte_)
        {
            ushort header = *(ushort*)byte_;
            header = (ushort)((header << 8 & 65280) | (header >> 8));
            if ((header & 32768) == 0)
            {
                ushort nalType = (ushort)((header & 32256) >> 9);
                if (nalType < 10 || nalType > 15)
                {
                    if ((nalType < 22 || nalType > 31) && nalType < 41)
                    {
                        ushort temporalIdPlus1 = (ushort)(header & 7);
                        if (temporalIdPlus1 == 0)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if (nalType >= 16 && nalType <= 23 && temporalIdPlus1 != 1)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if ((nalType == 2 || nalType == 3) && temporalIdPlus1 < 2)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        ushort layerId = (ushort)((header & 504) >> 3);
                        if (layerId == 0 && (nalType == 5 || nalType == 4) && temporalIdPlus1 < 2)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if ((nalType == 32 || nalType == 33) && temporalIdPlus1 != 1)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if (nalType == 37 && layerId != 0)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if ((nalType == 37 || nalType == 36) && temporalIdPlus1 != 1)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        if (nalType == 35 && temporalIdPlus1 != 1 && layerId != 0)
                        {
                            return H265_NAL_UNIT_TYPE.INVALID;
                        }
                        return (H265_NAL_UNIT_TYPE)nalType;
                    }
                }
            }
            return H265_NAL_UNIT_TYPE.INVALID;
        }

        /// <summary>
        /// Same header layout: with the forbidden bit clear and a nonzero temporal id field, types
        /// 0, 1, 6-9 and 19-21 count as slices. Example: bytes 0x26 0x01 give type 19.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe bool h265_isSlice(byte* byte_)
        {
            ushort header = *(ushort*)byte_;
            header = (ushort)((header << 8 & 65280) | (header >> 8));
            if ((header & 32768) == 0 && (header & 7) != 0)
            {
                ushort nalType = (ushort)((header & 32256) >> 9);
                switch (nalType)
                {
                    case 0:
                    case 1:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 19:
                    case 20:
                    case 21:
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the IDR types 19 and 20 count here; type 21 is a slice for h265_isSlice but not a
        /// key-frame slice.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal unsafe bool h265_isKeyFrameSlice(byte* byte_)
        {
            ushort header = *(ushort*)byte_;
            header = (ushort)((header << 8 & 65280) | (header >> 8));
            if ((header & 32768) == 0 && (header & 7) != 0)
            {
                ushort nalType = (ushort)((header & 32256) >> 9);
                if (nalType == 20 || nalType == 19)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// In H.264, slice type values 5-9 mean the same slice kinds as 0-4, so each side is folded
        /// down by 5 before comparing: 7 and 2 compare equal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal bool h264_isSliceTypeEqual(H264_SLICE_TYPE st, H264_SLICE_TYPE other_st)
        {
            if ((uint)st >= 5U)
            {
                st = (H264_SLICE_TYPE)((uint)st - 5U);
            }
            if ((uint)other_st >= 5U)
            {
                other_st = (H264_SLICE_TYPE)((uint)other_st - 5U);
            }
            int result;
            if (st == other_st)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            return (byte)result != 0;
        }

        /// <summary>
        /// Null when the session returned by SessionManager.shared.mek() is null.
        /// </summary>
        internal DeepScanner deepScanner
        {
            get
            {
                DBScannerSession dBScannerSession = SessionManager.shared.mek();
                GC.KeepAlive(this);
                DeepScanner result;
                if (dBScannerSession != null)
                {
                    result = dBScannerSession.deepScanner;
                }
                else
                {
                    result = null;
                }
                return result;
            }
        }

        /// <summary>
        /// Rebuilds the four one-entry deeper lists; clearing first stops repeated calls from
        /// stacking extra deepers. Each deeper has gprScanner set and only some formats enabled:
        /// JPG, MPO and INSP; CR3 alone among the MOV family; GPR and the listed raw TIFF variants;
        /// and WAV alone among the RIFF formats.
        /// </summary>
        internal void initDeepersList(DeepScanner deep)
        {
            deepersListForJpg.Clear();
            deepersListForMov.Clear();
            deepersListForTiff.Clear();
            deepersListForWav.Clear();
            DeepJPG deepJPG = new DeepJPG(deep, 0UL);
            deepJPG.searchJPG = true;
            deepJPG.searchMPO = true;
            deepJPG.searchINSP = true;
            deepJPG.gprScanner = true;
            DeepJPG.setJpegVerifierEnableState();
            deepersListForJpg.Add(deepJPG);
            DeepMOV deepMOV = new DeepMOV(deep, 0UL);
            deepMOV.searchCR3 = true;
            deepMOV.gprScanner = true;
            deepMOV.searchMOV = false;
            deepMOV.search3GP = false;
            deepMOV.searchMP4 = false;
            deepMOV.search3G2 = false;
            deepMOV.searchM4A = false;
            deepMOV.searchM4B = false;
            deepMOV.searchM4V = false;
            deepMOV.searchM4P = false;
            deepMOV.searchTREC = false;
            deepMOV.searchJP2 = false;
            deepMOV.searchHEIC = false;
            deepMOV.searchCRM = false;
            deepMOV.searchHEIF = false;
            deepMOV.searchJPX = false;
            deepMOV.searchBRAW = false;
            deepMOV.searchINSV = false;
            deepersListForMov.Add(deepMOV);

            DeepTIFF deepTIFF = new DeepTIFF(deep, 0UL);
            deepTIFF.searchGPR = true;
            deepTIFF.searchRW2 = true;
            deepTIFF.searchDNG = true;
            deepTIFF.searchCR2 = true;
            deepTIFF.gprScanner = true;
            deepTIFF.searchARW = true;
            deepTIFF.searchNEF = true;
            deepTIFF.searchORF = true;
            deepTIFF.searchRAF = true;
            deepTIFF.searchSRW = true;
            deepTIFF.searchRWL = true;

            deepTIFF.search3FR = false;
            deepTIFF.searchDCR = false;
            deepTIFF.searchERF = false;
            deepTIFF.searchFFF = false;
            deepTIFF.searchIIQ = false;
            deepTIFF.searchKDC = false;
            deepTIFF.searchMEF = false;
            deepTIFF.searchMOS = false;
            deepTIFF.searchMRW = false;
            deepTIFF.searchNRW = false;
            deepTIFF.searchPEF = false;
            deepTIFF.searchRAW = false;
            deepTIFF.searchSR2 = false;
            deepTIFF.searchSRF = false;
            deepTIFF.searchTIFF = false;
            deepersListForTiff.Add(deepTIFF);

            DeepRIFF deepRIFF = new DeepRIFF(deep, 0UL);
            deepRIFF.gprScanner = true;
            deepRIFF.searchWAV = true;
            deepRIFF.searchWEBP = false;
            deepRIFF.searchAVI = false;
            deepRIFF.searchCDR = false;
            deepRIFF.searchANI = false;
            deepRIFF.searchIDF = false;
            deepRIFF.searchMID = false;
            deepRIFF.searchCPR = false;
            deepRIFF.searchCDA = false;
            deepersListForWav.Add(deepRIFF);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Puts the JPG list into deep only when deep does not already hold exactly one DeepJPG, so
        /// repeated calls do not rebuild the list; the check is by type, not by instance.
        /// </summary>
        internal void setJpgDeepersList(DeepScanner deep)
        {
            if (deep.deepersList.Count != 1 || !(deep.deepersList[0].GetType() == typeof(DeepJPG)))
            {
                deep.deepersList.Clear();
                deep.deepersList.AddRange(deepersListForJpg);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same rule as setJpgDeepersList, for a single DeepMOV.
        /// </summary>
        internal void setMovDeepersList(DeepScanner deep)
        {
            if (deep.deepersList.Count != 1 || !(deep.deepersList[0].GetType() == typeof(DeepMOV)))
            {
                deep.deepersList.Clear();
                deep.deepersList.AddRange(deepersListForMov);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same rule, for a single DeepTIFF.
        /// </summary>
        internal void setTiffDeepersList(DeepScanner deep)
        {
            if (deep.deepersList.Count != 1 || !(deep.deepersList[0].GetType() == typeof(DeepTIFF)))
            {
                deep.deepersList.Clear();
                deep.deepersList.AddRange(deepersListForTiff);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Same rule, for a single DeepRIFF.
        /// </summary>
        internal void setWavDeepersList(DeepScanner deep)
        {
            if (deep.deepersList.Count != 1 || !(deep.deepersList[0].GetType() == typeof(DeepRIFF)))
            {
                deep.deepersList.Clear();
                deep.deepersList.AddRange(deepersListForWav);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Waits for pending result processing so m_resultFiles is complete, then marks clusters of
        /// non-video results. Each entry must be a DDFile. A confirmed size covers ceil(size /
        /// clusterSizeBytes) clusters, e.g. 100000 bytes in 32768-byte clusters is 4; without one,
        /// intact JPG, INSP, MPO, THM or WAV files pass 0 clusters, others 1.
        /// </summary>
        internal void markAllNonVideoFileClusersAsUsed()
        {
            SessionManager shared = SessionManager.shared;
            _ = Scanner.shared;
            DBScannerSession dBScannerSession = shared.scan;
            shared._waitForProcessListFinished();
            List<AbstractFSObject> resultFiles = dBScannerSession.m_resultFiles;
            if (resultFiles.Count == 0)
            {
                GC.KeepAlive(this);
                return;
            }

            for (int i = 0; i < resultFiles.Count; i++)
            {
                DDFile file = (DDFile)resultFiles[i];
                string extension = Module1.gsr(file._fileName).ToLower();
                if (string.IsNullOrWhiteSpace(extension))
                {
                    continue;
                }
                ulong sectorsFromClusterStart = file.startBlock - clusterStartSector;
                // The mask test holds only for a power-of-two clusterSizeSectors: with 64 sectors
                // and start 32, a file at sector 2080 passes (2048 & 63 = 0) and one at 2081 is
                // skipped, as are the video extensions listed.
                if (((clusterSizeSectors - 1U) & sectorsFromClusterStart) != 0UL || extension == ".mp4" || extension == ".lrv" || extension == ".360" || extension == ".insv" || extension == ".lrf" || extension == ".mov")
                {
                    continue;
                }
                ulong confirmedSizeForFile = getConfirmedSizeForFile(file);
                bool isIntactImageOrAudio = (extension == ".jpg" || extension == ".insp" || extension == ".mpo" || extension == ".thm" || extension == ".wav") && RecoveryChance.getFileDataIntegrity(file);
                int usedClusters;
                if (confirmedSizeForFile > 0UL)
                {
                    ulong clusterBytes = clusterSizeBytes;
                    usedClusters = (int)((clusterBytes + confirmedSizeForFile + ulong.MaxValue) / clusterBytes);
                }
                else
                {
                    usedClusters = isIntactImageOrAudio ? 0 : 1;
                }
                setFileClustersUsedState(file, usedClusters, 0L);
            }
        }

        /// <summary>
        /// Turns each pending moov and ftyp offset into a cluster index and sets it in sectorMap
        /// without any alignment check, so a signature in the middle of a cluster marks that whole
        /// cluster.
        /// </summary>
        internal void markAllNonProcessedSectionClusersAsUsed()
        {
            foreach (ulong offset in diskOffsetNotUsedMoov)
            {
                sectorMap.setSect((offset / (ulong)(long)sectorSize - clusterStartSector) / clusterSizeSectors);
            }
            foreach (ulong offset in diskOffsetNotUsedFtyp)
            {
                sectorMap.setSect((offset / (ulong)(long)sectorSize - clusterStartSector) / clusterSizeSectors);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Image and WAV offsets are marked only when they sit on a cluster boundary from the
        /// cluster area start. Example: 512-byte sectors, start 32, 32768-byte clusters: offset
        /// 81920 is 65536 past the area start and marks cluster (160 - 32) / 64 = 2, while 82432 is
        /// skipped.
        /// </summary>
        internal void markAllNonProcessedImageClusersAsUsed()
        {
            foreach (ulong offset in diskOffsetImageSig)
            {
                int sectorBytes = sectorSize;
                uint startSector = clusterStartSector;
                if (((clusterSizeBytes - 1U) & (offset - (uint)((int)startSector * sectorBytes))) == 0UL)
                {
                    sectorMap.setSect((offset / (ulong)(long)sectorBytes - startSector) / clusterSizeSectors);
                }
            }
            foreach (ulong offset in diskOffsetWavSig)
            {
                int sectorBytes = sectorSize;
                uint startSector = clusterStartSector;
                if (((clusterSizeBytes - 1U) & (offset - (uint)((int)startSector * sectorBytes))) == 0UL)
                {
                    sectorMap.setSect((offset / (ulong)(long)sectorBytes - startSector) / clusterSizeSectors);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True for the eight listed categories: video, JPG, GPR, 360, MPO, THM, WAV and raw.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal static bool isExistFileCategory(AbstractFile file)
        {
            int result;
            FILE_CATEGORY fileCategory = (FILE_CATEGORY)file.fileCategory;
            if (fileCategory != FILE_CATEGORY.FCVIDEO && fileCategory != FILE_CATEGORY.FCJPG && fileCategory != FILE_CATEGORY.FCGPR && fileCategory != FILE_CATEGORY.FC360 && fileCategory != FILE_CATEGORY.FCMPO && fileCategory != FILE_CATEGORY.FCTHM && fileCategory != FILE_CATEGORY.FCWAV && fileCategory != FILE_CATEGORY.FCRAW)
            {
                result = 0;
            }
            else
            {
                result = 1;
            }
            return (byte)result != 0;
        }

        /// <summary>
        /// A disk counts as whole when it has image info and is not a BitLocker volume.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool isWholeDisk(DiskInfo disk)
        {
            int result;
            if (disk.imgInfo != null && disk.diskType != DiskType.DTBitlockerVolume)
            {
                result = 1;
            }
            else
            {
                result = 0;
            }
            return (byte)result != 0;
        }

        /// <summary>
        /// For a whole disk the answer is true once any child passes diskCanQuickScan and false
        /// when none does, a disk with no children included; any other disk is tested itself.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool canQuickScan()
        {
            if (isWholeDisk(selectedDisk))
            {
                DiskInfo[] children = selectedDisk.children;
                for (int i = 0; i < children.Length; i++)
                {
                    DiskInfo disk = children[i];
                    if (diskCanQuickScan(disk))
                    {
                        GC.KeepAlive(this);
                        return true;
                    }
                }
                return false;
            }
            return diskCanQuickScan(selectedDisk);
        }

        /// <summary>
        /// Clears results from any earlier quick scan, then runs Module1.lbx on each qualifying
        /// child of selectedDisk, or on disk itself when it is not whole. The child loop checks
        /// cancellation before each child and skips BitLocker volumes.
        /// </summary>
        public void quickScan(DiskInfo disk)
        {
            quickScanFiles.Clear();
            if (isWholeDisk(disk))
            {
                DiskInfo[] children = selectedDisk.children;
                foreach (DiskInfo child in children)
                {
                    if (Scanner.shared.isCancelled)
                    {
                        break;
                    }
                    if (child.diskType != DiskType.DTBitlockerVolume && diskCanQuickScan(child))
                    {
                        Module1.lbx(child, null, true, true);
                    }
                }
            }
            else if (diskCanQuickScan(disk))
            {
                Module1.lbx(disk, null, true, true);
            }
            GC.KeepAlive(this);
        }

        public void cleanupAfterQuickScan()
        {
            quickScanFiles.Clear();
            GC.KeepAlive(this);
        }

        /// <summary>
        /// True for the 48 candidate start sectors built in the static constructor, e.g. 40 and 48,
        /// but not 41 or 256.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static bool isValueInInitialClusterStartSector(uint val)
        {
            return _initialClusterStartValues.Contains(val);
        }

        /// <summary>
        /// Lookup tables filled by the static constructor; these null initializers run before its
        /// body, so they cannot undo what it builds.
        /// </summary>
        private static FrozenDictionary<uint, string> _sectionTypeString = null;
        private static FrozenDictionary<GprCameraType, string> _gprCameraNames = null;
        private static FrozenDictionary<GprCameraType, string> _gprCameraFolders = null;
        private static HashSet<GprCameraType> _hiddenCameras = null;
        private static FrozenDictionary<string, GprCameraType> _cameraModelForType = null;
        private static FrozenDictionary<string, GprCameraType> _cameraMakeForType = null;
        private static HashSet<uint> _initialClusterStartValues = null;
    }
}
