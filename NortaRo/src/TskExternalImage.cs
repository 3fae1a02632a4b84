using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// TSK images whose bytes come from managed code (tsk_img_open_external): the decrypted
    /// BitLocker volume and the remote SSH disk. Each image is kept with its owner, which the read
    /// callback looks up; TSK's close callback forgets the owner and frees the image block.
    /// </summary>
    internal static unsafe class TskExternalImage
    {
        /// <summary>
        /// sizeof(TSK_IMG_INFO) of libtsk 4.x on 64-bit systems (its read cache included).
        /// </summary>
        private const int TskImgInfoSize = 2097896;

        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern void* tsk_img_malloc(nuint size);
        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern void tsk_img_free(void* img);
        [DllImport(TskLibrary.Name, CallingConvention = CallingConvention.Cdecl)]
        private static extern TSK_IMG_INFO* tsk_img_open_external(void* ext, long size, uint sectorSize,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, long, byte*, nuint, nint> read,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, void> close,
            delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, void*, void> imgstat);

        // The owners by their TSK image, for the callbacks that TSK makes.
        private static readonly Dictionary<IntPtr, object> byImage = new Dictionary<IntPtr, object>();

        /// <summary>
        /// Opens an image of size bytes in sectors of sectorSize whose reads go to read, kept with
        /// owner; null when TSK cannot make it.
        /// </summary>
        internal static TSK_IMG_INFO* open(long size, uint sectorSize, delegate* unmanaged[Cdecl]<TSK_IMG_INFO*, long, byte*, nuint, nint> read, object owner)
        {
            void* ext = tsk_img_malloc(TskImgInfoSize);
            if (ext == null)
            {
                return null;
            }
            TSK_IMG_INFO* img = tsk_img_open_external(ext, size, sectorSize, read, &close, &stat);
            if (img == null)
            {
                tsk_img_free(ext);
                return null;
            }
            lock (byImage)
            {
                byImage[(IntPtr)img] = owner;
            }
            return img;
        }

        /// <summary>
        /// The owner that open kept with img, or null when img is not open (or its owner is not a T).
        /// </summary>
        internal static T ownerOf<T>(TSK_IMG_INFO* img) where T : class
        {
            object owner;
            lock (byImage)
            {
                byImage.TryGetValue((IntPtr)img, out owner);
            }
            return owner as T;
        }

        /// <summary>
        /// TSK calls this from tsk_img_close: the image block is freed here; the owner keeps what
        /// it holds.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void close(TSK_IMG_INFO* img)
        {
            lock (byImage)
            {
                byImage.Remove((IntPtr)img);
            }
            tsk_img_free(img);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void stat(TSK_IMG_INFO* img, void* file)
        {
        }
    }
}
