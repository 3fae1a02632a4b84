using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NortaRo
{
    /// <summary>
    /// A remote disk as a TSK image: TSK's reads go to the remote dd (readFromDevice) in aligned
    /// 1 MB chunks, the last few of which are kept, so the remote disks are scanned, recovered
    /// and backed up through the same TSK image as local ones.
    /// </summary>
    public partial class SSHConnection
    {
        private const int ChunkSize = 1 << 20;
        private const int ChunksKept = 8;

        private sealed class RemoteImage
        {
            public SSHConnection connection;
            public string path;
            public uint blockSize;
            public long size;
            public readonly LinkedList<KeyValuePair<long, byte[]>> chunks = new LinkedList<KeyValuePair<long, byte[]>>();
        }

        /// <summary>
        /// Opens a disk made by makeDisks as its TSK image (imgInfo); false when TSK is not there.
        /// </summary>
        internal unsafe bool openImage(DiskInfo disk)
        {
            object path, bsize;
            if (disk.imgInfo != null || disk.size == 0
                || !disk.extraInfo.TryGetValue("ExtraSSHDevicePath", out path) || !disk.extraInfo.TryGetValue("ExtraSSHBlockSize", out bsize))
            {
                return disk.imgInfo != null;
            }
            try
            {
                uint sector = (uint)bsize;
                var image = new RemoteImage { connection = this, path = (string)path, blockSize = sector, size = (long)disk.size };
                TSK_IMG_INFO* img = TskExternalImage.open((long)disk.size, sector, &readRemote, image);
                if (img == null)
                {
                    return false;
                }
                disk.imgInfo = img;
                return true;
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                Logger.Info("[SSH] The disk {0} cannot be opened as an image: {1}", disk.label, e.Message);
                return false;
            }
        }

        private byte[] chunk(RemoteImage image, long start)
        {
            lock (image)
            {
                for (var node = image.chunks.First; node != null; node = node.Next)
                {
                    if (node.Value.Key == start)
                    {
                        image.chunks.Remove(node);
                        image.chunks.AddFirst(node);
                        return node.Value.Value;
                    }
                }
            }
            ulong len = (ulong)Math.Min(ChunkSize, image.size - start);
            // The remote dd reads whole blocks, so the length is rounded up to one.
            ulong rounded = (len + image.blockSize - 1) / image.blockSize * image.blockSize;
            string error = null;
            byte[] data = readFromDevice(image.path, true, (ulong)start, rounded, image.blockSize, ref error);
            if (data == null)
            {
                Logger.Info("[SSH] Read of {0} at {1} failed: {2}", image.path, start, error);
                return null;
            }
            lock (image)
            {
                image.chunks.AddFirst(new KeyValuePair<long, byte[]>(start, data));
                while (image.chunks.Count > ChunksKept) image.chunks.RemoveLast();
            }
            return data;
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static unsafe nint readRemote(TSK_IMG_INFO* img, long off, byte* buf, nuint len)
        {
            RemoteImage image = TskExternalImage.ownerOf<RemoteImage>(img);
            if (image == null || off < 0) return -1;
            long done = 0;
            long want = (long)Math.Min(len, (ulong)Math.Max(0, image.size - off));
            while (done < want)
            {
                long pos = off + done;
                long start = pos / ChunkSize * ChunkSize;
                byte[] data = image.connection.chunk(image, start);
                if (data == null) return done > 0 ? (nint)done : -1;
                int inChunk = (int)(pos - start);
                int n = (int)Math.Min(want - done, data.Length - inChunk);
                if (n <= 0) break;
                Marshal.Copy(data, inChunk, (IntPtr)(buf + done), n);
                done += n;
            }
            return (nint)done;
        }
    }
}
