// The module's own native C++ types that were not translated to managed code. The managed code
// only holds them by pointer (their memory is reached through casts such as *(long*)p), so each
// is an empty struct. The C-prefixed ones are the native twins of managed classes of the same
// name without the C; the short names in the last group are the translator's names for native
// helper types of Module1.

// Native twins of the scanner classes and other native classes.
public unsafe struct CAbstract { }
public unsafe struct CAbstractFile { }
public unsafe struct CAbstractFilePlace { }
public unsafe struct CAbstractFolder { }
public unsafe struct CDeepAAC { }
public unsafe struct CDeepAEP { }
public unsafe struct CDeepAIF { }
public unsafe struct CDeepAMR { }
public unsafe struct CDeepASF { }
public unsafe struct CDeepAbstract { }
public unsafe struct CDeepBKF { }
public unsafe struct CDeepBPN { }
public unsafe struct CDeepC4D { }
public unsafe struct CDeepCST { }
public unsafe struct CDeepDMF { }
public unsafe struct CDeepDMG { }
public unsafe struct CDeepDOC { }
public unsafe struct CDeepDV { }
public unsafe struct CDeepExtPartition { }
public unsafe struct CDeepFH { }
public unsafe struct CDeepFLV { }
public unsafe struct CDeepFP7 { }
public unsafe struct CDeepFatPartition { }
public unsafe struct CDeepGIF { }
public unsafe struct CDeepHfspPartition { }
public unsafe struct CDeepIND { }
public unsafe struct CDeepISO { }
public unsafe struct CDeepJPG { }
public unsafe struct CDeepKDBX { }
public unsafe struct CDeepM2TS { }
public unsafe struct CDeepMB { }
public unsafe struct CDeepMDB { }
public unsafe struct CDeepMID { }
public unsafe struct CDeepMKV { }
public unsafe struct CDeepMLV { }
public unsafe struct CDeepMOV { }
public unsafe struct CDeepMPG { }
public unsafe struct CDeepMUS { }
public unsafe struct CDeepNtfsPartition { }
public unsafe struct CDeepOGG { }
public unsafe struct CDeepPDF { }
public unsafe struct CDeepPNG { }
public unsafe struct CDeepPSD { }
public unsafe struct CDeepPTF { }
public unsafe struct CDeepR3D { }
public unsafe struct CDeepRAR { }
public unsafe struct CDeepRIFF { }
public unsafe struct CDeepRMF { }
public unsafe struct CDeepRTF { }
public unsafe struct CDeepSQLITE { }
public unsafe struct CDeepScanner { }
public unsafe struct CDeepSmart { }
public unsafe struct CDeepTEXTCLIPPING { }
public unsafe struct CDeepTIFF { }
public unsafe struct CDeepX3F { }
public unsafe struct CDeepZIP { }
public unsafe struct CScannerRezult { }
public unsafe struct CScannerSentry { }

// The module's MFC application object (a CWinApp).
public unsafe struct CDDCoreApp { }

// File-system readers and deep scanners of the native engine.
public unsafe struct Ext4DeepScanner { }
public unsafe struct Ext4FileReader { }
public unsafe struct Ext4FileRecordIndex { }
public unsafe struct Ext4Progess { }
public unsafe struct Ext4ScanListener { }
public unsafe struct RefsFileReader { }
public unsafe struct RefsDeepScanner { }
public unsafe struct BtrfsDeepScanner { }

// Scanner state records.
public unsafe struct _apc_bench_t_ { }
public unsafe struct _apc_sentry_t_ { }
public unsafe struct _exfat_index_t_ { }
public unsafe struct _exfat_layout_t_ { }
public unsafe struct _exfat_deepscan_t_ { }
public unsafe struct _exfat_pscan_t_ { }
public unsafe struct _exfat_pscan_hops_t_ { }
public unsafe struct _exfat_xscan_loop_t_ { }
public unsafe struct _refs_pscan_t_ { }
public unsafe struct _refs_pscan_hops_t_ { }
public unsafe struct _basket_value_t_ { }
public unsafe struct _fault_error_t_ { }
public unsafe struct sectionSearchStatistics { }
public unsafe struct signsSearchStatistics { }
public unsafe struct m4_search { }
public unsafe struct m4_cluster_search { }

// Native parsers and records.
public unsafe struct AESCrypt { }
public unsafe struct BitlockerParser { }
public unsafe struct BITLOCKER_IMG_INFO { }
public unsafe struct CCryptInfo { }
public unsafe struct DirectoryEntry { }
public unsafe struct atom_header { }
public unsafe struct xrefTableSubsection { }
public unsafe struct EXTERNAL_DISK_INFO { }

// Native helper types of Module1.
public unsafe struct afj { }
public unsafe struct afk { }
public unsafe struct afl { }
public unsafe struct afm { }
public unsafe struct agh { }
public unsafe struct agj { }
public unsafe struct agk { }
public unsafe struct agn { }
public unsafe struct agp { }
public unsafe struct agq { }
public unsafe struct agr { }
public unsafe struct agt { }
public unsafe struct agy { }
public unsafe struct agz { }
public unsafe struct ahc { }
public unsafe struct ahe { }
public unsafe struct ahg { }
public unsafe struct ahh { }
public unsafe struct ahi { }
public unsafe struct ahq { }
public unsafe struct ahr { }
public unsafe struct ahs { }
public unsafe struct ahv { }
public unsafe struct ahw { }
public unsafe struct ahx { }
public unsafe struct ahy { }
public unsafe struct aih { }
public unsafe struct aii { }
public unsafe struct aik { }
public unsafe struct aiv { }
public unsafe struct aix { }
public unsafe struct aiy
{
    public unsafe struct reference { }
}
public unsafe struct aiz { }
public unsafe struct ajb { }
public unsafe struct ajc { }
public unsafe struct ajd { }
public unsafe struct aji { }
public unsafe struct ajj { }
public unsafe struct ajk { }

namespace Coll.Index
{
    public unsafe struct aeu { }
}

namespace backup.keychain
{
    public unsafe struct KeychainItem { }
}
