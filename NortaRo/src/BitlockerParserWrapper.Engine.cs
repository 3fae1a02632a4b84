using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

// The type of libbfio_handle_initialize: the handle, the io range and its callbacks (free, clone,
// open, close, read, write, seek, exists, is_open, get_size), the access flags and the error.
using unsafe BfioHandleInitialize = delegate* unmanaged[Cdecl]<void**, NortaRo.BitlockerParserWrapper.IoRange*,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange**, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange**, NortaRo.BitlockerParserWrapper.IoRange*, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, int, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, byte*, nuint, void**, nint>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, byte*, nuint, void**, nint>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, long, int, void**, long>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, void**, int>,
    delegate* unmanaged[Cdecl]<NortaRo.BitlockerParserWrapper.IoRange*, ulong*, void**, int>,
    byte, void**, int>;

namespace NortaRo
{
    /// <summary>
    /// The other half of BitlockerParserWrapper: opens a BitLocker volume (a byte range of a TSK
    /// image, read through a libbfio handle of its own) with libbde, and serves the decrypted bytes to TSK as an external
    /// image, so the decrypted file system opens like any other. bitlockerParser holds the libbde
    /// volume and imgInfo the TSK image over it.
    /// </summary>
    partial class BitlockerParserWrapper
    {
        private const int LIBBDE_OPEN_READ = 1;

        // Held while the libraries are bound.
        private static readonly object bindLock = new object();

        private unsafe void* fileIO;
        private unsafe IoRange* range;

        // Recovery passwords are 8 groups of 6 digits.
        private static readonly Regex recoveryPattern = new Regex("^\\d{6}(-\\d{6}){7}$");

        // libbde and libbfio entry points, bound by bindLibraries.
        private static unsafe delegate* unmanaged[Cdecl]<void**, void**, int> libbde_volume_initialize;
        private static unsafe delegate* unmanaged[Cdecl]<void**, void**, int> libbde_volume_free;
        private static unsafe delegate* unmanaged[Cdecl]<void*, byte*, nuint, void**, int> libbde_volume_set_utf8_password;
        private static unsafe delegate* unmanaged[Cdecl]<void*, byte*, nuint, void**, int> libbde_volume_set_utf8_recovery_password;
        private static unsafe delegate* unmanaged[Cdecl]<void*, void*, int, void**, int> libbde_volume_open_file_io_handle;
        private static unsafe delegate* unmanaged[Cdecl]<void*, void**, int> libbde_volume_close;
        private static unsafe delegate* unmanaged[Cdecl]<void*, void**, int> libbde_volume_is_locked;
        private static unsafe delegate* unmanaged[Cdecl]<void*, byte*, nuint, long, void**, nint> libbde_volume_read_buffer_at_offset;
        private static unsafe delegate* unmanaged[Cdecl]<void*, ulong*, void**, int> libbde_volume_get_size;
        private static unsafe delegate* unmanaged[Cdecl]<void*, void**, int> libbde_check_volume_signature_file_io_handle;
        private static unsafe delegate* unmanaged[Cdecl]<void**, void> libbde_error_free;
        private static unsafe BfioHandleInitialize libbfio_handle_initialize;
        private static unsafe delegate* unmanaged[Cdecl]<void**, void**, int> libbfio_handle_free;
        private static unsafe delegate* unmanaged[Cdecl]<void**, void> libbfio_error_free;

        [DllImport("libc.so.6", EntryPoint = "dlmopen")]
        private static extern IntPtr dlmopen(long lmid, string file, int mode);
        [DllImport("libc.so.6", EntryPoint = "dlinfo")]
        private static extern int dlinfo(IntPtr handle, int request, out long lmid);

        private const long LM_ID_NEWLM = -1;
        private const int RTLD_NOW = 2;
        private const int RTLD_DI_LMID = 1;

        private static bool bound;

        /// <summary>
        /// Loads libbde and libbfio and binds their entry points, once; false when they are not
        /// installed. On Linux both go into a link-map namespace of their own: the libyal libraries
        /// that libtsk pulls in export the same internal symbols (libcthreads...) in other
        /// versions, which would otherwise be bound in their place.
        /// </summary>
        private static unsafe bool bindLibraries()
        {
            lock (bindLock)
            {
                if (bound)
                {
                    return true;
                }
                IntPtr bde = IntPtr.Zero, bfio = IntPtr.Zero;
                if (OperatingSystem.IsLinux())
                {
                    bde = dlmopen(LM_ID_NEWLM, "libbde.so.1", RTLD_NOW);
                    if (bde != IntPtr.Zero && dlinfo(bde, RTLD_DI_LMID, out long lmid) == 0)
                    {
                        bfio = dlmopen(lmid, "libbfio.so.1", RTLD_NOW);
                    }
                }
                else
                {
                    foreach (var c in new[] { "libbde.dll", "libbde.1.dylib", "libbde.dylib" })
                    {
                        if (NativeLibrary.TryLoad(c, out bde)) break;
                    }
                    foreach (var c in new[] { "libbfio.dll", "libbfio.1.dylib", "libbfio.dylib" })
                    {
                        if (NativeLibrary.TryLoad(c, out bfio)) break;
                    }
                }
                if (bde == IntPtr.Zero || bfio == IntPtr.Zero)
                {
                    Logger.Info("BitLocker: libbde/libbfio not found");
                    return false;
                }
            libbde_volume_initialize = (delegate* unmanaged[Cdecl]<void**, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_initialize");
            libbde_volume_free = (delegate* unmanaged[Cdecl]<void**, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_free");
            libbde_volume_set_utf8_password = (delegate* unmanaged[Cdecl]<void*, byte*, nuint, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_set_utf8_password");
            libbde_volume_set_utf8_recovery_password = (delegate* unmanaged[Cdecl]<void*, byte*, nuint, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_set_utf8_recovery_password");
            libbde_volume_open_file_io_handle = (delegate* unmanaged[Cdecl]<void*, void*, int, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_open_file_io_handle");
            libbde_volume_close = (delegate* unmanaged[Cdecl]<void*, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_close");
            libbde_volume_is_locked = (delegate* unmanaged[Cdecl]<void*, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_is_locked");
            libbde_volume_read_buffer_at_offset = (delegate* unmanaged[Cdecl]<void*, byte*, nuint, long, void**, nint>)NativeLibrary.GetExport(bde, "libbde_volume_read_buffer_at_offset");
            libbde_volume_get_size = (delegate* unmanaged[Cdecl]<void*, ulong*, void**, int>)NativeLibrary.GetExport(bde, "libbde_volume_get_size");
            libbde_check_volume_signature_file_io_handle = (delegate* unmanaged[Cdecl]<void*, void**, int>)NativeLibrary.GetExport(bde, "libbde_check_volume_signature_file_io_handle");
            libbde_error_free = (delegate* unmanaged[Cdecl]<void**, void>)NativeLibrary.GetExport(bde, "libbde_error_free");
            libbfio_handle_initialize = (BfioHandleInitialize)NativeLibrary.GetExport(bfio, "libbfio_handle_initialize");
            libbfio_handle_free = (delegate* unmanaged[Cdecl]<void**, void**, int>)NativeLibrary.GetExport(bfio, "libbfio_handle_free");
            libbfio_error_free = (delegate* unmanaged[Cdecl]<void**, void>)NativeLibrary.GetExport(bfio, "libbfio_error_free");
                bound = true;
                return true;
            }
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
        /// Opens the BitLocker volume that lies at offset (size bytes) of a TSK image (any image
        /// format, or a disk device), with a password or a 48-digit recovery password.
        /// </summary>
        internal unsafe DDBitlockerStatus open(TSK_IMG_INFO* img, long offset, ulong size, string password)
        {
            if (img == null || password == null || !bindLibraries())
            {
                return DDBitlockerStatus.DDBitlockerStatusError;
            }
            lock (_lock)
            {
                close();
                void* error = null;
                void* io = null;
                range = (IoRange*)NativeMemory.AllocZeroed((nuint)sizeof(IoRange));
                range->img = img;
                range->offset = offset;
                range->size = size;
                if (libbfio_handle_initialize(&io, range, &ioFree, &ioClone, &ioOpen, &ioClose, &ioRead, &ioWrite, &ioSeek, &ioExists, &ioIsOpen, &ioGetSize, 0, &error) != 1)
                {
                    libbfio_error_free(&error);
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                fileIO = io;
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
                TSK_IMG_INFO* decrypted = TskExternalImage.open((long)volumeSize, 512, &readDecrypted, this);
                if (decrypted == null)
                {
                    close();
                    return DDBitlockerStatus.DDBitlockerStatusError;
                }
                imgInfo = (BITLOCKER_IMG_INFO*)decrypted;
                return DDBitlockerStatus.DDBitlockerStatusOk;
            }
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe nint readDecrypted(TSK_IMG_INFO* img, long off, byte* buf, nuint len)
        {
            BitlockerParserWrapper w = TskExternalImage.ownerOf<BitlockerParserWrapper>(img);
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
        /// The libbfio io handle: a byte range of a TSK image, with its own position.
        /// </summary>
        internal unsafe struct IoRange
        {
            public TSK_IMG_INFO* img;
            public long offset;
            public ulong size;
            public long pos;
            public int isOpen;
        }

        // The libbfio callbacks of the range; the range itself is freed by close().
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioFree(IoRange** io, void** error)
        {
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioClone(IoRange** destination, IoRange* source, void** error)
        {
            return -1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioOpen(IoRange* io, int flags, void** error)
        {
            io->isOpen = 1;
            io->pos = 0;
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioClose(IoRange* io, void** error)
        {
            io->isOpen = 0;
            return 0;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe nint ioRead(IoRange* io, byte* buffer, nuint size, void** error)
        {
            if (io->pos < 0 || (ulong)io->pos >= io->size)
            {
                return 0;
            }
            ulong n = Math.Min(size, io->size - (ulong)io->pos);
            nint r = Module1.tsk_img_read(io->img, io->offset + io->pos, buffer, (nuint)n);
            if (r > 0)
            {
                io->pos += r;
            }
            return r;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe nint ioWrite(IoRange* io, byte* buffer, nuint size, void** error)
        {
            return -1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe long ioSeek(IoRange* io, long offset, int whence, void** error)
        {
            long p = whence == 0 ? offset : whence == 1 ? io->pos + offset : (long)io->size + offset;
            if (p < 0)
            {
                return -1;
            }
            io->pos = p;
            return p;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioExists(IoRange* io, void** error)
        {
            return 1;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioIsOpen(IoRange* io, void** error)
        {
            return io->isOpen;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe int ioGetSize(IoRange* io, ulong* size, void** error)
        {
            *size = io->size;
            return 1;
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
                if (range != null)
                {
                    NativeMemory.Free(range);
                    range = null;
                }
            }
        }
    }
}
