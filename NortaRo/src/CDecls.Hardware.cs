/*
 * Declares opaque value types whose contents managed code never sees. The StructLayout Size sets
 * each type's total byte count, so an instance of the type, or memory a pointer to it refers to,
 * spans exactly that many bytes. Each struct holds one private field that nothing in the struct
 * reads. That field's type only picks the alignment: long gives 8-byte boundaries, int gives
 * 4-byte and short gives 2-byte. Since these fields are never assigned and many names break .NET
 * naming rules, the IDE0044 and IDE1006 analyzer warnings are suppressed for the block and
 * restored after it.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable IDE0044, IDE1006

/// <summary>
/// Size 17632 is a multiple of 8, which fits the 8-byte alignment set by the long field.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 17632)]
internal struct FATFS_INFO
{
    private long alignment;
}

/// <summary>
/// The 256 bytes cover only Fat32Analyzer's own storage. The nested Inner type below is not a
/// field, so it adds nothing to this size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 256)]
internal struct Fat32Analyzer
{
    private long alignment;

    /// <summary>
    /// Inner is a separate 88-byte type reached as Fat32Analyzer.Inner, and CLSCompliant(false)
    /// exempts it from CLS compliance checks.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 88)]
    [CLSCompliant(false)]
    public struct Inner
    {
        private long alignment;
    }
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Fat32DataProvider
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 320)]
internal struct Fat32DeletedFilesScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 216)]
internal struct Fat32FileRecord
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct Fat32FileRecordIndex
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Fat32FileSystemIteratorBase
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct Fat32Layout
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Fat32LayoutBase
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 408)]
internal struct Fat32QuickScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Fat32ScanProgressListener
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 960)]
internal struct Fat32Scanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct FatTableClusterIndex
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 784)]
internal struct HFS_ENTRY
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4984)]
internal struct HFS_INFO
{
    private long alignment;
}

/// <summary>
/// Unlike the 8-byte types around it, this struct uses an int field and Size 4, so it takes 4 bytes
/// with 4-byte alignment. HKEY__, HWND__ and SC_HANDLE__ below follow the same pattern.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HKEY__
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICLRRuntimeHost
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ICorRuntimeHost
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IEnumWbemClassObject
{
    private long alignment;
}

/// <summary>
/// IMG_RAW_INFO is public, while every other top-level struct in this file is internal, so it can
/// appear in signatures visible outside the assembly. At 8,391,672 bytes, one instance exceeds the
/// 1 MB default thread stack on Windows, which matters wherever it would be held as a local or
/// passed by value.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8391672)]
public struct IMG_RAW_INFO
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IUnknown
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IWbemClassObject
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IWbemContext
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IWbemLocator
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct IWbemServices
{
    private long alignment;
}

/// <summary>
/// The int field gives these 104 bytes 4-byte alignment rather than the 8-byte alignment of the
/// long-based neighbours.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 104)]
internal struct IdentifyParams
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 136)]
internal struct Localization
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NtfsDeepScanProgressListener
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 384)]
internal struct NtfsDeepScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 720)]
internal struct NtfsDeletedFilesScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 112)]
internal struct NtfsFileDataInfoV1
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct NtfsFileReader
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 240)]
internal struct NtfsFileRecord
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NtfsFilesIteratorBase
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NtfsProgess
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 448)]
internal struct NtfsQuickScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct NtfsScanProgressListener
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct PostDllMain
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct Progess
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct QuickExfatProgress
{
    private long alignment;
}

/// <summary>
/// At 8,391,360 bytes this struct is 312 bytes smaller than IMG_RAW_INFO, and the same stack-size
/// concern applies.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8391360)]
internal struct RAID_IMG_INFO
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct RAR4_EncodeFileName
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct RaidQuickScanProgressListener
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 56)]
internal struct RaidQuickScanner
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct SC_HANDLE__
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct ScanListener
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 224)]
internal partial struct SmartInfo
{
    /// <summary>
    /// SmartInfo is partial, so any other part of its declaration belongs to this same 224-byte
    /// layout.
    /// </summary>
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 144)]
internal struct TSK_FS_ATTR
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct TSK_FS_ATTRLIST
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct TSK_FS_ATTR_RUN
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct TSK_FS_DIR
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct TSK_FS_FILE
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 424)]
internal struct TSK_FS_INFO
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 256)]
internal struct TSK_FS_META
{
    private long alignment;
}

/// <summary>
/// The short field gives 2-byte alignment, so the 18-byte Size is still a whole number of alignment
/// units (9 × 2).
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 18)]
internal struct UDATE
{
    private short alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct WINTRUST_FILE_INFO_
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 40)]
internal struct _CERT_CONTEXT
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 88)]
internal struct _CRYPT_PROVIDER_CERT
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 224)]
internal struct _CRYPT_PROVIDER_DATA
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 64)]
internal struct _CRYPT_PROVIDER_SGNR
{
    private long alignment;
}

/// <summary>
/// Size 20 is five 4-byte units, consistent with the int field. With a long field, 20 would not be
/// a multiple of the alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
internal struct _DEVPROPKEY
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _DISK_EXTENT
{
    private long alignment;
}

/// <summary>
/// _FILETIME is 8 bytes like the long-based types but uses an int field, so it needs only 4-byte
/// alignment when placed inside another sequential struct.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _FILETIME
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 284)]
internal struct _OSVERSIONINFOEXW
{
    private int alignment;
}

/// <summary>
/// The two SCSI buffer structs differ by 16 bytes (4192 versus 4176). Picking one over the other
/// changes the size of the block that is allocated or passed.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4192)]
internal struct _SCSI_PASS_THROUGH_WITH_BUFFERS
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 4176)]
internal struct _SCSI_PASS_THROUGH_WITH_BUFFERS24
{
    private long alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 28)]
internal struct _SERVICE_STATUS
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 516)]
internal struct _STORAGE_PREDICT_FAILURE
{
    private int alignment;
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _SlotMaxCurrSpeed
{
    private int alignment;
}

/// <summary>
/// _SlotSpeed is half the 16 bytes of _SlotMaxCurrSpeed above, and both use int fields with 4-byte
/// alignment.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _SlotSpeed
{
    private int alignment;
}

#pragma warning restore IDE0044, IDE1006
