using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text;
using System.Text.RegularExpressions;

namespace NortaRo
{
    /// <summary>
    /// The other half of BitlockerParserWrapper: opens a BitLocker volume (a byte range of an image
    /// file or a disk device) with libbde, and serves the decrypted bytes to TSK as an external
    /// image, so the decrypted file system opens like any other. bitlockerParser holds the libbde
    /// volume and imgInfo the TSK image over it.
    /// </summary>
    partial class BitlockerParserWrapper
    {
        private const string BdeLibrary = "bde";
        private const string BfioLibrary = "bfio";
        private const int LIBBDE_OPEN_READ = 1;

        /// <summary>
        /// sizeof(TSK_IMG_INFO) of libtsk 4.x on 64-bit systems (its read cache included).
        /// </summary>
        private const int TskImgInfoSize = 2097896;

        // The wrappers by their TSK image, for the callbacks that TSK makes.
        private static readonly Dictionary<IntPtr, BitlockerParserWrapper> byImage = new Dictionary<IntPtr, BitlockerParserWrapper>();

        private unsafe void* fileIO;

        // Recovery passwords are 8 groups of 6 digits.
        private static readonly Regex recoveryPattern = new Regex("^\\d{6}(-\\d{6}){7}$");

        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_initialize(void** volume, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_free(void** volume, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_set_utf8_password(void* volume, byte* password, nuint length, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_set_utf8_recovery_password(void* volume, byte* password, nuint length, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_open_file_io_handle(void* volume, void* fileIO, int flags, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_close(void* volume, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_is_locked(void* volume, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe nint libbde_volume_read_buffer_at_offset(void* volume, byte* buffer, nuint size, long offset, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_volume_get_size(void* volume, ulong* size, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbde_check_volume_signature_file_io_handle(void* fileIO, void** error);
        [DllImport(BdeLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void libbde_error_free(void** error);

        [DllImport(BfioLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbfio_file_range_initialize(void** handle, void** error);
        [DllImport(BfioLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbfio_file_range_set_name(void* handle, byte* name, nuint length, void** error);
        [DllImport(BfioLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbfio_file_range_set(void* handle, long offset, ulong size, void** error);
        [DllImport(BfioLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe int libbfio_handle_free(void** handle, void** error);
        [DllImport(BfioLibrary, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void libbfio_error_free(void** error);

        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void* tsk_img_malloc(nuint size);
        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe void tsk_img_free(void* img);
        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern unsafe TSK_IMG_INFO* tsk_img_open_external(void* ext, long size, uint sectorSize,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, long, byte*, nuint, nint> read,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, void> close,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, void*, void> imgstat);

        [ModuleInitializer]
        internal static void RegisterLibraries()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (assembly, name) =>
            {
                string[] candidates = name == BdeLibrary ? new[] { "libbde.so.1", "libbde.so", "libbde.dll", "libbde.1.dylib" }
                    : name == BfioLibrary ? new[] { "libbfio.so.1", "libbfio.so", "libbfio.dll", "libbfio.1.dylib" }
                    : null;
                if (candidates != null)
                {
                    foreach (var c in candidates)
                    {
                        if (NativeLibrary.TryLoad(c, out IntPtr h))
                        {
                            return h;
                        }
                    }
                }
                return IntPtr.Zero;
            };
        }

        /// <summary>
        /// The TSK image of the decrypted volume, or null while it is not open.
        /// </summary>
        internal unsafe TSK_IMG_INFO* tskImg
        {
            get
            {
                return (TSK_IMG_INFO*)imgInfo;
            }
        }

        private static unsafe void freeError(void** e)
        {
            if (*e != null)
            {
                libbde_error_free(e);
            }
        }

        /// <summary>
        /// Opens the BitLocker volume that lies at offset (size bytes) of the image file or device
        /// at path, with a password or a 48-digit recovery password.
        /// </summary>
        internal unsafe DDBitlockerStatus open(string path, long offset, ulong size, string password)
        {
            if (String.IsNullOrEmpty(path) || password == null)
            {
                return DDBitlockerStatus.DDBitlockerStatusError;
            }
            lock (_lock)
            {
                close();
                void* error = null;
                void* io = null;
                if (libbfio_file_range_initialize(&io, &error) != 1)
                {
                    libbfio_error_free(&error);
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                fileIO = io;
                byte[] name = Encoding.UTF8.GetBytes(path);
                fixed (byte* n = name)
                {
                    if (libbfio_file_range_set_name(io, n, (nuint)name.Length, &error) != 1 ||
                        libbfio_file_range_set(io, offset, size, &error) != 1)
                    {
                        libbfio_error_free(&error);
                        close();
                        return DDBitlockerStatus.DDBitlockerStatusError;
                    }
                }
                if (libbde_check_volume_signature_file_io_handle(io, &error) != 1)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusNotBitlocker;
                }
                void* volume = null;
                if (libbde_volume_initialize(&volume, &error) != 1)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                bitlockerParser = (BitlockerParser*)volume;
                byte[] pw = Encoding.UTF8.GetBytes(password);
                int set;
                fixed (byte* p = pw)
                {
                    set = recoveryPattern.IsMatch(password)
                        ? libbde_volume_set_utf8_recovery_password(volume, p, (nuint)pw.Length, &error)
                        : libbde_volume_set_utf8_password(volume, p, (nuint)pw.Length, &error);
                }
                if (set != 1)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusWrongPassword;
                }
                if (libbde_volume_open_file_io_handle(volume, io, LIBBDE_OPEN_READ, &error) != 1)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusWrongPassword;
                }
                if (libbde_volume_is_locked(volume, &error) != 0)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusWrongPassword;
                }
                ulong volumeSize = 0;
                if (libbde_volume_get_size(volume, &volumeSize, &error) != 1 || volumeSize == 0)
                {
                    freeError(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                void* ext = tsk_img_malloc((nuint)TskImgInfoSize);
                if (ext == null)
                {
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                TSK_IMG_INFO* img = tsk_img_open_external(ext, (long)volumeSize, 512, &readDecrypted, &closeImage, &imageStat);
                if (img == null)
                {
                    tsk_img_free(ext);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                imgInfo = (BITLOCKER_IMG_INFO*)img;
                lock (byImage)
                {
                    byImage[(IntPtr)img] = this;
                }
                return DDBitlockerStatus.DDBitlockerStatusOk;
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe nint readDecrypted(TSK_IMG_INFO* img, long off, byte* buf, nuint len)
        {
            BitlockerParserWrapper w;
            lock (byImage)
            {
                byImage.TryGetValue((IntPtr)img, out w);
            }
            if (w == null || w.bitlockerParser == null)
            {
                return -1;
            }
            lock (_lock)
            {
                void* error = null;
                nint r = libbde_volume_read_buffer_at_offset(w.bitlockerParser, buf, len, off, &error);
                freeError(&error);
                return r;
            }
        }

        /// <summary>
        /// TSK calls this from tsk_img_close: the image block is freed here; the volume stays with
        /// the wrapper, whose close() frees it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe void closeImage(TSK_IMG_INFO* img)
        {
            lock (byImage)
            {
                byImage.Remove((IntPtr)img);
            }
            tsk_img_free(img);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe void imageStat(TSK_IMG_INFO* img, void* file)
        {
        }

        /// <summary>
        /// Closes the TSK image, the libbde volume and the file range, in that order; each pointer
        /// is cleared so a second call does nothing.
        /// </summary>
        internal unsafe void close()
        {
            lock (_lock)
            {
                void* error = null;
                if (imgInfo != null)
                {
                    TSK_IMG_INFO* img = (TSK_IMG_INFO*)imgInfo;
                    imgInfo = null;
                    Module1.tsk_img_close(img);
                }
                if (bitlockerParser != null)
                {
                    void* volume = bitlockerParser;
                    bitlockerParser = null;
                    libbde_volume_close(volume, &error);
                    freeError(&error);
                    libbde_volume_free(&volume, &error);
                    freeError(&error);
                }
                if (fileIO != null)
                {
                    void* io = fileIO;
                    fileIO = null;
                    libbfio_handle_free(&io, &error);
                    if (error != null)
                    {
                        libbfio_error_free(&error);
                    }
                }
            }
        }
    }
}
