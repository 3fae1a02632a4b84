using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;

#pragma warning disable IDE1006

// Binding of The Sleuth Kit (libtsk 4.x) by P/Invoke: the image, volume-system, pool and
// file-system calls the project makes, and the TSK structs with only the leading fields that the
// project reads (layouts of the 4.x headers, 64-bit). TSK_FS_INFO, TSK_FS_FILE, TSK_FS_META and
// IMG_RAW_INFO are declared in CDecls.Hardware.cs; their fields are read here by offset.

/// <summary>
/// Image formats of tsk_img_open; DETECT lets TSK pick the reader.
/// </summary>
public enum TSK_IMG_TYPE_ENUM : uint
{
    TSK_IMG_TYPE_DETECT = 0x0000,
    TSK_IMG_TYPE_RAW = 0x0001,
    TSK_IMG_TYPE_AFF_AFF = 0x0004,
    TSK_IMG_TYPE_EWF_EWF = 0x0040,
    TSK_IMG_TYPE_VMDK_VMDK = 0x0080,
    TSK_IMG_TYPE_VHD_VHD = 0x0100,
}

internal enum TSK_VS_TYPE_ENUM : uint
{
    TSK_VS_TYPE_DETECT = 0x0000,
    TSK_VS_TYPE_DOS = 0x0001,
    TSK_VS_TYPE_BSD = 0x0002,
    TSK_VS_TYPE_SUN = 0x0004,
    TSK_VS_TYPE_MAC = 0x0008,
    TSK_VS_TYPE_GPT = 0x0010,
    TSK_VS_TYPE_APFS = 0x0020,
    TSK_VS_TYPE_DBFILLER = 0x00F0,
    TSK_VS_TYPE_UNSUPP = 0xffff,
}

internal enum TSK_FS_TYPE_ENUM : uint
{
    TSK_FS_TYPE_DETECT = 0x00000000,
    TSK_FS_TYPE_NTFS = 0x00000001,
    TSK_FS_TYPE_NTFS_DETECT = 0x00000001,
    TSK_FS_TYPE_FAT12 = 0x00000002,
    TSK_FS_TYPE_FAT16 = 0x00000004,
    TSK_FS_TYPE_FAT32 = 0x00000008,
    TSK_FS_TYPE_EXFAT = 0x0000000a,
    TSK_FS_TYPE_FAT_DETECT = 0x0000000e,
    TSK_FS_TYPE_FFS1 = 0x00000010,
    TSK_FS_TYPE_FFS1B = 0x00000020,
    TSK_FS_TYPE_FFS2 = 0x00000040,
    TSK_FS_TYPE_FFS_DETECT = 0x00000070,
    TSK_FS_TYPE_EXT2 = 0x00000080,
    TSK_FS_TYPE_EXT3 = 0x00000100,
    TSK_FS_TYPE_EXT_DETECT = 0x00002180,
    TSK_FS_TYPE_SWAP = 0x00000200,
    TSK_FS_TYPE_RAW = 0x00000400,
    TSK_FS_TYPE_ISO9660 = 0x00000800,
    TSK_FS_TYPE_ISO9660_DETECT = 0x00000800,
    TSK_FS_TYPE_HFS = 0x00001000,
    TSK_FS_TYPE_HFS_DETECT = 0x00009000,
    TSK_FS_TYPE_EXT4 = 0x00002000,
    TSK_FS_TYPE_YAFFS2 = 0x00004000,
    TSK_FS_TYPE_HFS_LEGACY = 0x00008000,
    TSK_FS_TYPE_APFS = 0x00010000,
    TSK_FS_TYPE_UNSUPP = 0xffffffff,
}

[Flags]
internal enum TSK_VS_PART_FLAG_ENUM : uint
{
    TSK_VS_PART_FLAG_ALLOC = 0x01,
    TSK_VS_PART_FLAG_UNALLOC = 0x02,
    TSK_VS_PART_FLAG_META = 0x04,
    TSK_VS_PART_FLAG_ALL = 0x07,
}

/// <summary>
/// TSK's signed 64-bit byte offset or size.
/// </summary>
internal struct TSK_OFF_T
{
    public long value;
}

/// <summary>
/// Leading fields of TSK's image handle (the read cache and callbacks follow). Public because
/// DiskInfo.imgInfo is.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public unsafe struct TSK_IMG_INFO
{
    public uint tag;
    public TSK_IMG_TYPE_ENUM itype;
    public long size;
    public int num_img;
    public uint sector_size;
    public uint page_size;
    public uint spare_size;
    public void** images;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct TSK_VS_INFO
{
    public int tag;
    public TSK_IMG_INFO* img_info;
    public TSK_VS_TYPE_ENUM vstype;
    public int is_backup;
    public ulong offset;
    public uint block_size;
    public int endian;
    public TSK_VS_PART_INFO* part_list;
    public uint part_count;
    public void* close;
}

/// <summary>
/// One entry of the partition list; start and len count blocks of the volume system.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct TSK_VS_PART_INFO
{
    public int tag;
    public TSK_VS_PART_INFO* prev;
    public TSK_VS_PART_INFO* next;
    public TSK_VS_INFO* vs;
    public ulong start;
    public ulong len;
    public byte* desc;
    public sbyte table_num;
    public sbyte slot_num;
    public uint addr;
    public TSK_VS_PART_FLAG_ENUM flags;
}

[StructLayout(LayoutKind.Sequential)]
internal unsafe struct _TSK_POOL_INFO
{
    public uint tag;
    public uint ctype;
    public uint block_size;
    public ulong num_blocks;
    public int num_vols;
    public ulong img_offset;
    public TSK_POOL_VOLUME_INFO* vol_list;
    public void* close;
    public void* poolstat;
    /// <summary>
    /// TSK_IMG_INFO* (*)(const TSK_POOL_INFO*, TSK_DADDR_T): the image of one pool volume.
    /// </summary>
    public delegate* unmanaged[Cdecl]<_TSK_POOL_INFO*, ulong, TSK_IMG_INFO*> get_img_info;
}

/// <summary>
/// One volume of a pool (an APFS container).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct TSK_POOL_VOLUME_INFO
{
    public uint tag;
    public int index;
    public byte* desc;
    public byte* password_hint;
    public ulong block;
    public ulong num_blocks;
    public TSK_POOL_VOLUME_INFO* next;
    public TSK_POOL_VOLUME_INFO* prev;
    public uint flags;
}

/// <summary>
/// A reader of one partition of a TSK image: reads go to img at offset + the requested position.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct TskDiskReader
{
    public TSK_IMG_INFO* img;
    public long offset;
    public long length;
    public uint sectorSize;
}

/// <summary>
/// Finds libtsk when the plain name is not on the loader's path (Debian ships libtsk.so.19 only).
/// </summary>
internal static class TskLibrary
{
    internal const string Name = "tsk";

    [ModuleInitializer]
    internal static void Register()
    {
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
        {
            if (name != Name && name != "libtsk")
            {
                return IntPtr.Zero;
            }
            foreach (var candidate in new[] { "libtsk.so.19", "libtsk.so", "libtsk.dll", "libtsk.19.dylib", "libtsk.dylib" })
            {
                if (NativeLibrary.TryLoad(candidate, out IntPtr handle))
                {
                    return handle;
                }
            }
            return IntPtr.Zero;
        };
    }
}

internal partial class Module1
{
    /// <summary>
    /// Raised to stop an orphan-file hunt of a quick scan; AbstractFileSystem.stopQFind sets it and
    /// the quick scanners poll it.
    /// </summary>
    internal static volatile int tsk_stop_orphan;

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern TSK_IMG_INFO* tsk_img_open_utf8_sing(byte* a_image, TSK_IMG_TYPE_ENUM type, uint a_ssize);


    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void tsk_img_close(TSK_IMG_INFO* img);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern nint tsk_img_read(TSK_IMG_INFO* img, long off, byte* buf, nuint len);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern TSK_VS_INFO* tsk_vs_open(TSK_IMG_INFO* img, ulong offset, TSK_VS_TYPE_ENUM type);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void tsk_vs_close(TSK_VS_INFO* vs);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern TSK_FS_INFO* tsk_fs_open_img(TSK_IMG_INFO* img, long offset, TSK_FS_TYPE_ENUM type);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern TSK_FS_INFO* tsk_fs_open_vol(TSK_VS_PART_INFO* part, TSK_FS_TYPE_ENUM type);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void tsk_fs_close(TSK_FS_INFO* fs);


    /// <summary>
    /// Opens the pool (APFS container) in a partition; type 0 detects it.
    /// </summary>
    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern _TSK_POOL_INFO* tsk_pool_open_sing(TSK_VS_PART_INFO* part, uint type);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void tsk_pool_close(_TSK_POOL_INFO* pool);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern TSK_FS_FILE* tsk_fs_file_open_meta(TSK_FS_INFO* fs, TSK_FS_FILE* file, ulong addr);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern nint tsk_fs_file_read(TSK_FS_FILE* file, long offset, byte* buf, nuint len, uint flags);

    /// <summary>
    /// Reads an attribute of the given type; flag 0x04 (NOID) takes the first one of that type.
    /// </summary>
    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern nint tsk_fs_file_read_type(TSK_FS_FILE* file, uint type, ushort id, long offset, byte* buf, nuint len, uint flags);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern void tsk_fs_file_close(TSK_FS_FILE* file);

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal unsafe static extern byte* tsk_error_get();

    [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void tsk_error_reset();


    /// <summary>
    /// Opens one image file (raw, or any format the library was built with) by its path.
    /// </summary>
    internal unsafe static TSK_IMG_INFO* tsk_img_open_path(string path, uint sectorSize)
    {
        byte[] utf8 = Encoding.UTF8.GetBytes(path + "\0");
        fixed (byte* p = utf8)
        {
            return tsk_img_open_utf8_sing(p, TSK_IMG_TYPE_ENUM.TSK_IMG_TYPE_DETECT, sectorSize);
        }
    }

    /// <summary>
    /// The last TSK error text of this thread, or null.
    /// </summary>
    internal unsafe static string tsk_error_text()
    {
        byte* e = tsk_error_get();
        return e == null ? null : Marshal.PtrToStringUTF8((IntPtr)e);
    }

    // Fields of TSK_FS_INFO (an opaque block in CDecls.Hardware.cs), at their 4.x offsets.
    internal unsafe static TSK_IMG_INFO* tsk_fs_img(TSK_FS_INFO* fs) { return *(TSK_IMG_INFO**)((byte*)fs + 8); }
    internal unsafe static long tsk_fs_offset(TSK_FS_INFO* fs) { return *(long*)((byte*)fs + 16); }
    internal unsafe static ulong tsk_fs_block_count(TSK_FS_INFO* fs) { return *(ulong*)((byte*)fs + 56); }
    internal unsafe static uint tsk_fs_block_size(TSK_FS_INFO* fs) { return *(uint*)((byte*)fs + 88); }
    internal unsafe static TSK_FS_TYPE_ENUM tsk_fs_type(TSK_FS_INFO* fs) { return *(TSK_FS_TYPE_ENUM*)((byte*)fs + 112); }
}
