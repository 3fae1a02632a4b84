using System;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// A file a carver found, read from its first byte: from the block buffer the scan handed
    /// over while it reaches, then from the disk in windows.
    /// </summary>
    internal sealed unsafe class CarveView
    {
        private readonly DeepAbstract deep;
        // The file's first block in the scanned data.
        private readonly ulong startBlock;
        private readonly byte* buffer;
        private readonly int bufferSize;
        private byte[] window = new byte[256 * 1024];
        private ulong windowStart = ulong.MaxValue;
        private int windowLength;

        internal CarveView(DeepAbstract deep, ulong startBlock, byte* buffer, int size)
        {
            this.deep = deep;
            this.startBlock = startBlock;
            this.buffer = buffer;
            bufferSize = size;
        }

        /// <summary>Copies n bytes at offset into dst; false past the readable data.</summary>
        internal bool read(ulong offset, byte[] dst, int n)
        {
            if (n <= 0)
            {
                return true;
            }
            if (offset + (ulong)n <= (ulong)bufferSize)
            {
                new ReadOnlySpan<byte>(buffer + offset, n).CopyTo(dst);
                return true;
            }
            if (n > window.Length)
            {
                fixed (byte* p = dst)
                {
                    return readDisk(offset, p, n) == n;
                }
            }
            if (windowStart == ulong.MaxValue || offset < windowStart || offset + (ulong)n > windowStart + (ulong)windowLength)
            {
                windowStart = offset;
                fixed (byte* p = window)
                {
                    windowLength = readDisk(offset, p, window.Length);
                }
                if ((ulong)windowLength < (ulong)n)
                {
                    return false;
                }
            }
            Array.Copy(window, (long)(offset - windowStart), dst, 0, n);
            return true;
        }

        /// <summary>Reads bytes of the file at offset from the disk; the count read.</summary>
        private int readDisk(ulong offset, byte* p, int n)
        {
            DeepScanner scanner = deep.scanner;
            if (!DeepSourceReader.resolve(DeepSourceReader.scannedDisk(), out string path, out ulong baseOffset))
            {
                return 0;
            }
            return DeepSourceReader.read(path, baseOffset + scanner.dataOffset + startBlock * (ulong)scanner.blocksize + offset, p, n);
        }

        private readonly byte[] small = new byte[8];

        internal bool u8(ulong offset, out uint value)
        {
            value = 0U;
            if (!read(offset, small, 1))
            {
                return false;
            }
            value = small[0];
            return true;
        }

        internal bool be16(ulong offset, out uint value)
        {
            value = 0U;
            if (!read(offset, small, 2))
            {
                return false;
            }
            value = (uint)(small[0] << 8 | small[1]);
            return true;
        }

        internal bool be32(ulong offset, out uint value)
        {
            value = 0U;
            if (!read(offset, small, 4))
            {
                return false;
            }
            value = (uint)(small[0] << 24 | small[1] << 16 | small[2] << 8 | small[3]);
            return true;
        }

        internal bool le16(ulong offset, out uint value)
        {
            value = 0U;
            if (!read(offset, small, 2))
            {
                return false;
            }
            value = (uint)(small[0] | small[1] << 8);
            return true;
        }

        internal bool le32(ulong offset, out uint value)
        {
            value = 0U;
            if (!read(offset, small, 4))
            {
                return false;
            }
            value = (uint)(small[0] | small[1] << 8 | small[2] << 16 | small[3] << 24);
            return true;
        }

        internal bool tag(ulong offset, string expected)
        {
            byte[] b = new byte[expected.Length];
            return read(offset, b, b.Length) && Encoding.Latin1.GetString(b) == expected;
        }

        /// <summary>
        /// Reads the file as text from its start, in chunks of 64 KiB (halved where less can be
        /// read), up to the first mark: end is the offset just past it, in the chunk that starts
        /// at chunkStart and holds chunkLength bytes. False when a NUL byte or the end of the
        /// readable data comes first.
        /// </summary>
        internal bool textUntil(string mark, out ulong end, out ulong chunkStart, out int chunkLength)
        {
            byte[] chunk = new byte[64 * 1024];
            byte[] m = Encoding.ASCII.GetBytes(mark);
            int matched = 0;
            ulong pos = 0UL;
            end = chunkStart = 0UL;
            chunkLength = 0;
            while (true)
            {
                int n = chunk.Length;
                while (n > 0 && !read(pos, chunk, n))
                {
                    n >>= 1;
                }
                if (n == 0)
                {
                    return false;
                }
                for (int i = 0; i < n; i++)
                {
                    byte b = chunk[i];
                    if (b == 0)
                    {
                        return false;
                    }
                    matched = b == m[matched] ? matched + 1 : (b == m[0] ? 1 : 0);
                    if (matched == m.Length)
                    {
                        end = pos + (ulong)i + 1UL;
                        chunkStart = pos;
                        chunkLength = n;
                        return true;
                    }
                }
                pos += (ulong)n;
            }
        }

        /// <summary>
        /// Records a found file of size bytes as the carver's next result (within the scanned
        /// data) and returns true.
        /// </summary>
        internal static bool emit(DeepAbstract proto, ulong nblock, ulong size, string ext, string typeName, Action<DeepAbstract> fill = null)
        {
            DeepScanner scanner = proto.scanner;
            if (size == 0UL)
            {
                return false;
            }
            if (scanner.quick)
            {
                return true;
            }
            ulong start = nblock * (ulong)scanner.blocksize;
            // A signature inside the last file this carver found (a TAR member's header, a
            // thumbnail) is part of that file, not another one.
            lock (coveredUntil)
            {
                if (coveredUntil.TryGetValue(proto, out System.Runtime.CompilerServices.StrongBox<ulong> until) && nblock < until.Value)
                {
                    return false;
                }
                coveredUntil.AddOrUpdate(proto, new System.Runtime.CompilerServices.StrongBox<ulong>(nblock + (size + (ulong)scanner.blocksize - 1UL) / (ulong)scanner.blocksize));
            }
            DeepAbstract found = new DeepAbstract(scanner, nblock);
            try
            {
                if (scanner.dataSize != 0UL && start + size > scanner.dataSize)
                {
                    size = scanner.dataSize - start;
                    found.badFileDataIntegrity = true;
                }
                found.fileSize = size;
                fill?.Invoke(found);
                found.insertRezFileWithExt(ext, typeName, found.buildFilePlace());
            }
            finally
            {
                found.Dispose();
            }
            return true;
        }

        // Per carver, the block after the last file it found.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DeepAbstract, System.Runtime.CompilerServices.StrongBox<ulong>> coveredUntil = new System.Runtime.CompilerServices.ConditionalWeakTable<DeepAbstract, System.Runtime.CompilerServices.StrongBox<ulong>>();

        internal static unsafe bool starts(byte* p, int size, string sig)
        {
            if (size < sig.Length)
            {
                return false;
            }
            for (int i = 0; i < sig.Length; i++)
            {
                if (p[i] != (byte)sig[i])
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>PNG: the chunks up to IEND.</summary>
    internal partial class DeepPNG
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (!CarveView.starts(buffer, size, "\x89PNG\r\n\x1a\n"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 8UL;
            byte[] type = new byte[4];
            for (int n = 0; n < 1000000; n++)
            {
                if (!v.be32(pos, out uint length) || !v.read(pos + 4UL, type, 4) || length > 0x7FFFFFFFU)
                {
                    return false;
                }
                for (int i = 0; i < 4; i++)
                {
                    if (!(type[i] >= (byte)'A' && type[i] <= (byte)'Z' || type[i] >= (byte)'a' && type[i] <= (byte)'z'))
                    {
                        return false;
                    }
                }
                string name = Encoding.ASCII.GetString(type);
                if (n == 0 && name != "IHDR" && name != "CgBI")
                {
                    return false;
                }
                if (name == "IHDR")
                {
                    v.be32(pos + 8UL, out xres);
                    v.be32(pos + 12UL, out yres);
                }
                pos += 12UL + length;
                if (name == "IEND")
                {
                    m_parse_state = ParseState.PNG_END;
                    return CarveView.emit(this, nblock, pos, "png", "PNG Image - ");
                }
            }
            return false;
        }
    }

    /// <summary>GIF: the image and extension blocks up to the trailer.</summary>
    internal partial class DeepGIF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (!CarveView.starts(buffer, size, "GIF87a") && !CarveView.starts(buffer, size, "GIF89a"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            if (!v.u8(10UL, out uint flags))
            {
                return false;
            }
            ulong pos = 13UL + ((flags & 0x80U) != 0U ? 3UL << (int)((flags & 7U) + 1U) : 0UL);
            while (true)
            {
                if (!v.u8(pos, out uint kind))
                {
                    return false;
                }
                if (kind == 0x3BU)
                {
                    return CarveView.emit(this, nblock, pos + 1UL, "gif", "GIF Image - ");
                }
                if (kind == 0x2CU)
                {
                    if (!v.u8(pos + 9UL, out uint imageFlags))
                    {
                        return false;
                    }
                    pos += 10UL + ((imageFlags & 0x80U) != 0U ? 3UL << (int)((imageFlags & 7U) + 1U) : 0UL);
                    // LZW minimum code size.
                    pos += 1UL;
                }
                else if (kind == 0x21U)
                {
                    pos += 2UL;
                }
                else
                {
                    return false;
                }
                // Data sub-blocks up to the empty one.
                while (true)
                {
                    if (!v.u8(pos, out uint length))
                    {
                        return false;
                    }
                    pos += 1UL + length;
                    if (length == 0U)
                    {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>BMP: the file size the header states.</summary>
    internal partial class DeepBMP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 30 || buffer[0] != (byte)'B' || buffer[1] != (byte)'M')
            {
                return false;
            }
            uint fileSize = (uint)(buffer[2] | buffer[3] << 8 | buffer[4] << 16 | buffer[5] << 24);
            uint reserved = (uint)(buffer[6] | buffer[7] << 8 | buffer[8] << 16 | buffer[9] << 24);
            uint dataOffset = (uint)(buffer[10] | buffer[11] << 8 | buffer[12] << 16 | buffer[13] << 24);
            uint dib = (uint)(buffer[14] | buffer[15] << 8 | buffer[16] << 16 | buffer[17] << 24);
            if (reserved != 0U || dataOffset < 26U || dataOffset >= fileSize || !(dib == 12U || dib == 40U || dib == 52U || dib == 56U || dib == 64U || dib == 108U || dib == 124U))
            {
                return false;
            }
            return CarveView.emit(this, nblock, fileSize, "bmp", "BMP Image - ");
        }
    }

    /// <summary>SQLite: page size times page count.</summary>
    internal partial class DeepSQLITE
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 100 || !CarveView.starts(buffer, size, "SQLite format 3\0"))
            {
                return false;
            }
            uint pageSize = (uint)(buffer[16] << 8 | buffer[17]);
            if (pageSize == 1U)
            {
                pageSize = 65536U;
            }
            uint changeCounter = (uint)(buffer[24] << 24 | buffer[25] << 16 | buffer[26] << 8 | buffer[27]);
            uint pages = (uint)(buffer[28] << 24 | buffer[29] << 16 | buffer[30] << 8 | buffer[31]);
            uint validFor = (uint)(buffer[92] << 24 | buffer[93] << 16 | buffer[94] << 8 | buffer[95]);
            if (pageSize < 512U || (pageSize & (pageSize - 1U)) != 0U || pages == 0U || changeCounter != validFor || !searchSQLITE)
            {
                return false;
            }
            return CarveView.emit(this, nblock, (ulong)pageSize * pages, "sqlite", "SQLite Database - ");
        }
    }

    /// <summary>Ogg: the pages of the stream up to the one marked last.</summary>
    internal partial class DeepOGG
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "OggS") || buffer[4] != 0 || (buffer[5] & 2) == 0)
            {
                return false;
            }
            int firstSegments = buffer[26];
            string ext = "ogg";
            string typeName = "OGG Audio - ";
            if (27 + firstSegments + 8 <= size)
            {
                byte* payload = buffer + 27 + firstSegments;
                if (CarveView.starts(payload, 8, "OpusHead"))
                {
                    ext = "opus";
                    typeName = "Opus Audio - ";
                }
                else if (payload[0] == 0x80 && CarveView.starts(payload + 1, 6, "theora"))
                {
                    ext = "ogv";
                    typeName = "OGG Video - ";
                }
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0UL;
            byte[] table = new byte[255];
            for (int n = 0; n < 10000000; n++)
            {
                if (!v.tag(pos, "OggS") || !v.u8(pos + 5UL, out uint headerType) || !v.u8(pos + 26UL, out uint segments) || !v.read(pos + 27UL, table, (int)segments))
                {
                    // The stream stops without its last page: what was followed is kept.
                    return n > 1 && CarveView.emit(this, nblock, pos, ext, typeName, d => d.badFileDataIntegrity = true);
                }
                ulong body = 0UL;
                for (int i = 0; i < (int)segments; i++)
                {
                    body += table[i];
                }
                pos += 27UL + segments + body;
                if ((headerType & 4U) != 0U)
                {
                    return CarveView.emit(this, nblock, pos, ext, typeName);
                }
            }
            return false;
        }
    }

    /// <summary>TAR: the member headers and their data up to the end blocks.</summary>
    internal partial class DeepTAR
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || !CarveView.starts(buffer + 257, 5, "ustar") || !checksumOk(buffer) || !searchTAR)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] header = new byte[512];
            ulong pos = 0UL;
            while (true)
            {
                if (!v.read(pos, header, 512))
                {
                    return false;
                }
                bool empty = Array.TrueForAll(header, b => b == 0);
                if (empty)
                {
                    return CarveView.emit(this, nblock, pos + 1024UL, "tar", "TAR Archive - ");
                }
                fixed (byte* h = header)
                {
                    if (!checksumOk(h))
                    {
                        return pos > 0UL && CarveView.emit(this, nblock, pos, "tar", "TAR Archive - ", d => d.badFileDataIntegrity = true);
                    }
                }
                ulong length = octal(header, 124, 12);
                pos += 512UL + (length + 511UL) / 512UL * 512UL;
            }
        }

        private static unsafe bool checksumOk(byte* h)
        {
            ulong stored = 0UL;
            bool digits = false;
            for (int i = 148; i < 156; i++)
            {
                byte b = h[i];
                if (b >= (byte)'0' && b <= (byte)'7')
                {
                    stored = stored * 8UL + (ulong)(b - (byte)'0');
                    digits = true;
                }
                else if (digits)
                {
                    break;
                }
            }
            ulong sum = 0UL;
            for (int i = 0; i < 512; i++)
            {
                sum += i >= 148 && i < 156 ? 32UL : h[i];
            }
            return digits && sum == stored;
        }

        private static ulong octal(byte[] h, int at, int length)
        {
            ulong value = 0UL;
            bool digits = false;
            for (int i = at; i < at + length; i++)
            {
                byte b = h[i];
                if (b >= (byte)'0' && b <= (byte)'7')
                {
                    value = value * 8UL + (ulong)(b - (byte)'0');
                    digits = true;
                }
                else if (digits || b == 0)
                {
                    break;
                }
            }
            return value;
        }
    }

    /// <summary>Matroska/WebM: the EBML header and the Segment's stated size.</summary>
    internal partial class DeepMKV
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || buffer[0] != 0x1A || buffer[1] != 0x45 || buffer[2] != 0xDF || buffer[3] != 0xA3)
            {
                return false;
            }
            int pos = 4;
            if (!vint(buffer, size, ref pos, out ulong headerSize) || headerSize > 4096UL)
            {
                return false;
            }
            int headerEnd = pos + (int)headerSize;
            string docType = null;
            while (pos < headerEnd && pos + 3 < size)
            {
                uint id = buffer[pos] == 0x42 && buffer[pos + 1] == 0x82 ? 0x4282U : 0U;
                int idLength = 1;
                byte first = buffer[pos];
                idLength = (first & 0x80) != 0 ? 1 : (first & 0x40) != 0 ? 2 : (first & 0x20) != 0 ? 3 : 4;
                pos += idLength;
                if (!vint(buffer, size, ref pos, out ulong length) || pos + (int)length > size)
                {
                    return false;
                }
                if (id == 0x4282U)
                {
                    docType = Encoding.ASCII.GetString(buffer + pos, (int)length).TrimEnd('\0');
                }
                pos += (int)length;
            }
            string ext;
            if (docType == "webm" && searchWEBM)
            {
                ext = "webm";
            }
            else if (docType == "matroska" && searchMKV)
            {
                ext = "mkv";
            }
            else
            {
                return false;
            }
            pos = headerEnd;
            if (pos + 12 > size || buffer[pos] != 0x18 || buffer[pos + 1] != 0x53 || buffer[pos + 2] != 0x80 || buffer[pos + 3] != 0x67)
            {
                return false;
            }
            pos += 4;
            if (!vint(buffer, size, ref pos, out ulong segmentSize, out bool unknown) || unknown)
            {
                return false;
            }
            return CarveView.emit(this, nblock, (ulong)pos + segmentSize, ext, ext == "webm" ? "WEBM Video - " : "MKV Video - ");
        }

        private static unsafe bool vint(byte* p, int size, ref int pos, out ulong value)
        {
            return vint(p, size, ref pos, out value, out _);
        }

        /// <summary>An EBML variable-size integer; unknown is set for the all-ones "unknown size".</summary>
        private static unsafe bool vint(byte* p, int size, ref int pos, out ulong value, out bool unknown)
        {
            value = 0UL;
            unknown = false;
            if (pos >= size)
            {
                return false;
            }
            byte first = p[pos];
            int length = 1;
            while (length <= 8 && (first & (0x80 >> (length - 1))) == 0)
            {
                length++;
            }
            if (length > 8 || pos + length > size)
            {
                return false;
            }
            value = (ulong)(first & (0xFF >> length));
            bool allOnes = value == (ulong)(0xFF >> length);
            for (int i = 1; i < length; i++)
            {
                value = value << 8 | p[pos + i];
                allOnes &= p[pos + i] == 0xFF;
            }
            unknown = allOnes;
            pos += length;
            return true;
        }
    }

    /// <summary>ICNS: the length in its header.</summary>
    internal partial class DeepICNS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "icns"))
            {
                return false;
            }
            uint length = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            // The first icon element must have a four-letter type and a size that fits.
            uint first = (uint)(buffer[12] << 24 | buffer[13] << 16 | buffer[14] << 8 | buffer[15]);
            if (length < 16U || first < 8U || first > length - 8U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "icns", "ICNS Icon - ");
        }
    }

    /// <summary>Cabinet: cbCabinet of its header.</summary>
    internal partial class DeepCAB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 36 || !CarveView.starts(buffer, size, "MSCF\0\0\0\0"))
            {
                return false;
            }
            uint length = (uint)(buffer[8] | buffer[9] << 8 | buffer[10] << 16 | buffer[11] << 24);
            // Version 1.3 and the first folder's offset inside the file.
            uint firstFile = (uint)(buffer[16] | buffer[17] << 8 | buffer[18] << 16 | buffer[19] << 24);
            if (buffer[24] != 3 || buffer[25] != 1 || firstFile >= length)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "cab", "CAB Archive - ");
        }
    }

    /// <summary>DjVu: the IFF FORM size.</summary>
    internal partial class DeepDJVU
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "AT&TFORM"))
            {
                return false;
            }
            uint length = (uint)(buffer[8] << 24 | buffer[9] << 16 | buffer[10] << 8 | buffer[11]);
            if (!CarveView.starts(buffer + 12, 4, "DJVU") && !CarveView.starts(buffer + 12, 4, "DJVM") && !CarveView.starts(buffer + 12, 4, "DJVI"))
            {
                return false;
            }
            return CarveView.emit(this, nblock, 12UL + length, "djvu", "DjVu Document - ");
        }
    }

    /// <summary>Standard MIDI: the header chunk and as many track chunks as it states.</summary>
    internal partial class DeepMID
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 22 || !CarveView.starts(buffer, size, "MThd\0\0\0\x06"))
            {
                return false;
            }
            uint tracks = (uint)(buffer[10] << 8 | buffer[11]);
            if (tracks == 0U || !CarveView.starts(buffer + 14, 4, "MTrk"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 14UL;
            for (uint t = 0U; t < tracks; t++)
            {
                if (!v.tag(pos, "MTrk") || !v.be32(pos + 4UL, out uint length))
                {
                    return false;
                }
                pos += 8UL + length;
            }
            return CarveView.emit(this, nblock, pos, "mid", "MIDI Audio - ");
        }
    }

    /// <summary>FLV: the tags, each followed by its size, up to the first that does not fit.</summary>
    internal partial class DeepFLV
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 24 || !CarveView.starts(buffer, size, "FLV\x01") || (buffer[4] & 0xFA) != 0)
            {
                return false;
            }
            uint headerSize = (uint)(buffer[5] << 24 | buffer[6] << 16 | buffer[7] << 8 | buffer[8]);
            if (headerSize < 9U || headerSize > 64U)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = headerSize + 4UL;
            int tags = 0;
            byte[] head = new byte[11];
            while (v.read(pos, head, 11))
            {
                uint type = head[0] & 0x1FU;
                uint dataSize = (uint)(head[1] << 16 | head[2] << 8 | head[3]);
                if (type != 8U && type != 9U && type != 18U || head[8] != 0 || head[9] != 0 || head[10] != 0)
                {
                    break;
                }
                if (!v.be32(pos + 11UL + dataSize, out uint previous) || previous != 11U + dataSize)
                {
                    break;
                }
                pos += 15UL + dataSize;
                tags++;
            }
            return tags > 0 && CarveView.emit(this, nblock, pos, "flv", "FLV Video - ");
        }
    }

    /// <summary>Blender: the file blocks up to ENDB.</summary>
    internal partial class DeepBLEND
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 12 || !CarveView.starts(buffer, size, "BLENDER") || (buffer[7] != (byte)'_' && buffer[7] != (byte)'-') || (buffer[8] != (byte)'v' && buffer[8] != (byte)'V'))
            {
                return false;
            }
            ulong pointer = buffer[7] == (byte)'-' ? 8UL : 4UL;
            bool little = buffer[8] == (byte)'v';
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 12UL;
            ulong header = 16UL + pointer;
            for (int n = 0; n < 10000000; n++)
            {
                bool ok = v.tag(pos, "ENDB");
                if (ok)
                {
                    return CarveView.emit(this, nblock, pos + header, "blend", "Blender Scene - ");
                }
                uint length;
                if (!(little ? v.le32(pos + 4UL, out length) : v.be32(pos + 4UL, out length)) || length > 0x40000000U)
                {
                    return false;
                }
                pos += header + length;
            }
            return false;
        }
    }

    /// <summary>Sun/NeXT audio: data offset plus data size.</summary>
    internal partial class DeepAU
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 24 || !CarveView.starts(buffer, size, ".snd"))
            {
                return false;
            }
            uint offset = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            uint length = (uint)(buffer[8] << 24 | buffer[9] << 16 | buffer[10] << 8 | buffer[11]);
            uint encoding = (uint)(buffer[12] << 24 | buffer[13] << 16 | buffer[14] << 8 | buffer[15]);
            if (offset < 24U || offset > 4096U || length == uint.MaxValue || encoding == 0U || encoding > 27U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, (ulong)offset + length, "au", "AU Audio - ");
        }
    }

    /// <summary>TrueType/OpenType: the end of the last table of its directory.</summary>
    internal partial class DeepTTF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 12)
            {
                return false;
            }
            bool ttf = buffer[0] == 0 && buffer[1] == 1 && buffer[2] == 0 && buffer[3] == 0;
            bool otf = CarveView.starts(buffer, size, "OTTO");
            if (!ttf && !otf && !CarveView.starts(buffer, size, "true"))
            {
                return false;
            }
            uint tables = (uint)(buffer[4] << 8 | buffer[5]);
            if (tables == 0U || tables > 200U || 12 + tables * 16 > size)
            {
                return false;
            }
            ulong end = 12UL + tables * 16UL;
            for (uint i = 0U; i < tables; i++)
            {
                byte* t = buffer + 12 + i * 16;
                for (int c = 0; c < 4; c++)
                {
                    if (t[c] < 0x20 || t[c] > 0x7E)
                    {
                        return false;
                    }
                }
                uint offset = (uint)(t[8] << 24 | t[9] << 16 | t[10] << 8 | t[11]);
                uint length = (uint)(t[12] << 24 | t[13] << 16 | t[14] << 8 | t[15]);
                end = Math.Max(end, ((ulong)offset + length + 3UL) & ~3UL);
            }
            return CarveView.emit(this, nblock, end, otf ? "otf" : "ttf", otf ? "OpenType Font - " : "TrueType Font - ");
        }
    }

    /// <summary>Uncompressed SWF: the file length of its header.</summary>
    internal partial class DeepSWF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "FWS") || buffer[3] == 0 || buffer[3] > 50)
            {
                return false;
            }
            uint length = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
            if (length < 21U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "swf", "SWF Flash - ");
        }
    }
}
