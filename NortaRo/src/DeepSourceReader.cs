using System;
using System.Collections.Generic;
using System.IO;

namespace NortaRo
{
    /// <summary>
    /// Reads bytes of the disk or image being scanned, for the carvers that need data outside the
    /// block buffer the deep scan hands them (a record far into the file, a table at its end).
    /// The source is the scanned disk's device path; positions are absolute on it.
    /// </summary>
    internal static class DeepSourceReader
    {
        private static readonly object sync = new object();

        /// <summary>
        /// The disk a scan run outside the Scanner reads (the camera scan sets it for its run);
        /// otherwise the Scanner's disk.
        /// </summary>
        internal static DiskInfo sourceDisk;

        internal static DiskInfo scannedDisk()
        {
            return sourceDisk ?? Scanner.shared.scanDisk;
        }
        private static string openPath;
        private static FileStream stream;

        /// <summary>
        /// Where a disk's bytes are read: its own device path, or that of the disk it lies on,
        /// with the byte offset of its start there.
        /// </summary>
        internal static bool resolve(DiskInfo disk, out string path, out ulong baseOffset)
        {
            path = null;
            baseOffset = 0UL;
            if (disk == null)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(disk.DevicePath))
            {
                path = disk.DevicePath;
                return true;
            }
            DiskInfo[] parents = disk.parents;
            if (parents != null)
            {
                foreach (DiskInfo parent in parents)
                {
                    if (resolve(parent, out path, out ulong parentBase))
                    {
                        baseOffset = parentBase + (disk.offset - parent.offset);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads up to size bytes at the absolute position into buffer; returns how many were
        /// read (fewer at the end of the source, 0 when it cannot be read).
        /// </summary>
        internal static unsafe int read(string path, ulong position, byte* buffer, int size)
        {
            if (path == null || size <= 0)
            {
                return 0;
            }
            lock (sync)
            {
                try
                {
                    if (stream == null || openPath != path)
                    {
                        stream?.Dispose();
                        stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        openPath = path;
                    }
                    stream.Seek((long)position, SeekOrigin.Begin);
                    Span<byte> span = new Span<byte>(buffer, size);
                    int done = 0;
                    while (done < size)
                    {
                        int n = stream.Read(span.Slice(done));
                        if (n <= 0)
                        {
                            break;
                        }
                        done += n;
                    }
                    return done;
                }
                catch (IOException)
                {
                    return 0;
                }
                catch (UnauthorizedAccessException)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads size bytes at offset inside the file a carver follows (its first byte is at its
        /// start block of the scanned data).
        /// </summary>
        internal static unsafe bool readFileBytes(DeepAbstract deep, ulong offset, byte* buffer, int size)
        {
            DeepScanner scanner = deep.scanner;
            if (scanner == null)
            {
                return false;
            }
            if (!resolve(scannedDisk(), out string path, out ulong baseOffset))
            {
                return false;
            }
            ulong position = baseOffset + scanner.dataOffset + deep.startBlock * (ulong)scanner.blocksize + offset;
            return read(path, position, buffer, size) == size;
        }

        /// <summary>Closes the source; the next read opens it again.</summary>
        internal static void close()
        {
            lock (sync)
            {
                stream?.Dispose();
                stream = null;
                openPath = null;
            }
        }
    }

    internal partial class DeepMOV
    {
        // Set when the camera scan runs this carver (only CR3 is searched then).
        public bool gprScanner;

        /// <summary>
        /// Reads length bytes at dataOffset inside the file; null when they cannot be read.
        /// </summary>
        public unsafe byte[] readValue(ulong dataOffset, int length)
        {
            byte[] value = new byte[length];
            fixed (byte* p = value)
            {
                if (!DeepSourceReader.readFileBytes(this, dataOffset, p, length))
                {
                    return null;
                }
            }
            return value;
        }
    }

    internal partial class DeepTIFF
    {
        // Set when the camera scan runs this carver.
        public bool gprScanner;
    }

    internal partial class DeepRIFF
    {
        // Set when the camera scan runs this carver (only WAV is searched then).
        public bool gprScanner;
    }

    internal unsafe partial class DeepJPG
    {
        // Set when the camera scan runs this carver.
        public bool gprScanner;

        // When on, the entropy-coded data of a JPEG is checked while it is followed: a byte 0xFF
        // there may only be followed by 0x00, a restart marker or the end marker.
        internal static bool jpegVerifierEnabled;

        /// <summary>
        /// Turns the entropy-data verifier on; the camera scan needs it to tell where a photo
        /// written in fragments stops being its own data.
        /// </summary>
        public static void setJpegVerifierEnableState()
        {
            jpegVerifierEnabled = true;
        }
    }

    internal partial class DeepEXR
    {
        // A value that does not lie in the caller's buffer is read into this block.
        private static readonly unsafe byte* attrValueNativeBuffer = (byte*)System.Runtime.InteropServices.NativeMemory.Alloc(1024);

        // For every part of a multi-part file: its chunk count, chunk type and compression.
        private List<Tuple<ulong, uint, uint>> chunkCountAndTypeAndCompressionForPart;

        /// <summary>Reads size bytes at offset inside the EXR file.</summary>
        public unsafe bool readFileData(ulong offset, byte* buffer, uint size)
        {
            return DeepSourceReader.readFileBytes(this, offset, buffer, (int)size);
        }

        /// <summary>
        /// Where an attribute value can be read: in the caller's buffer when it lies there whole,
        /// else read from the file (the buffer starts at currentAttrFileOffset) into a block of
        /// up to 1024 bytes. Null when it is larger or cannot be read.
        /// </summary>
        public unsafe byte* getAttrValuePtr(sbyte* attrValueLocalBufferPtr, int attrValueOffset, int attrLocalBufferSize, int valueSize)
        {
            if (valueSize < 0 || attrValueOffset < 0)
            {
                return null;
            }
            if (attrValueLocalBufferPtr != null && (long)attrValueOffset + valueSize <= attrLocalBufferSize)
            {
                return (byte*)attrValueLocalBufferPtr + attrValueOffset;
            }
            if (valueSize > 1024)
            {
                return null;
            }
            if (!readFileData((ulong)(currentAttrFileOffset + (long)attrValueOffset), attrValueNativeBuffer, (uint)valueSize))
            {
                return null;
            }
            return attrValueNativeBuffer;
        }
    }
}
