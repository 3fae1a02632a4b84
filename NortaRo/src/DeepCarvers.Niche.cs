using System;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// Where the files end whose format states no size: a forward walk over the blocks after the
    /// file's start, and a search for an end marker.
    /// </summary>
    internal static class CarveEnd
    {
        // The first bytes of common files: a block that starts with one of them starts another
        // file.
        private static readonly byte[][] otherStarts =
        {
            new byte[] { 0xFF, 0xD8, 0xFF },
            new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' },
            Encoding.ASCII.GetBytes("%PDF-"),
            new byte[] { (byte)'P', (byte)'K', 3, 4 },
            Encoding.ASCII.GetBytes("GIF8"),
            Encoding.ASCII.GetBytes("RIFF"),
            Encoding.ASCII.GetBytes("OggS"),
            Encoding.ASCII.GetBytes("ID3"),
            new byte[] { 0x1F, 0x8B, 0x08 },
            Encoding.ASCII.GetBytes("Rar!"),
            new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF },
            new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 },
            Encoding.ASCII.GetBytes("fLaC"),
            new byte[] { (byte)'I', (byte)'I', 0x2A, 0 },
            new byte[] { (byte)'M', (byte)'M', 0, 0x2A },
            Encoding.ASCII.GetBytes("8BPS"),
            Encoding.ASCII.GetBytes("SQLite format 3"),
            Encoding.ASCII.GetBytes("{\\rtf"),
            Encoding.ASCII.GetBytes("<?xml"),
            new byte[] { 0x1A, 0x45, 0xDF, 0xA3 },
        };

        internal static bool startsOtherFile(byte[] b)
        {
            foreach (byte[] sig in otherStarts)
            {
                if (b.Length >= sig.Length && b.AsSpan(0, sig.Length).SequenceEqual(sig))
                {
                    return true;
                }
            }
            // An MP4/QuickTime file: "ftyp" after the first box size.
            return b.Length >= 8 && b[4] == (byte)'f' && b[5] == (byte)'t' && b[6] == (byte)'y' && b[7] == (byte)'p';
        }

        /// <summary>
        /// The size of a file that states none: its data runs on, block by block from minSize,
        /// up to the first block that is all zeros or starts another known file, the end of the
        /// readable data, or maxSize.
        /// </summary>
        internal static ulong untilNextFile(CarveView v, DeepAbstract proto, ulong minSize, ulong maxSize)
        {
            ulong bs = (ulong)Math.Max(proto.scanner.blocksize, 1);
            byte[] block = new byte[bs];
            ulong pos = Math.Max((minSize + bs - 1UL) / bs * bs, bs);
            while (pos < maxSize)
            {
                int n = readUpTo(v, pos, block, (int)bs);
                if (n == 0 || Array.TrueForAll(block, b => b == 0) || startsOtherFile(block))
                {
                    break;
                }
                if (n < (int)bs)
                {
                    // The data ends inside this block.
                    if (block.AsSpan(0, n).IndexOfAnyExcept((byte)0) >= 0)
                    {
                        pos += (ulong)n;
                    }
                    break;
                }
                pos += bs;
            }
            return Math.Min(pos, maxSize);
        }

        /// <summary>
        /// The offset of the first copy of pattern at or after from and before limit, or -1.
        /// </summary>
        internal static long find(CarveView v, ulong from, ulong limit, byte[] pattern)
        {
            const int chunk = 64 * 1024;
            byte[] data = new byte[chunk];
            ulong pos = from;
            while (pos < limit)
            {
                int want = (int)Math.Min(chunk, limit - pos + (ulong)pattern.Length - 1UL);
                int n = readUpTo(v, pos, data, want);
                if (n < pattern.Length)
                {
                    return -1;
                }
                int i = data.AsSpan(0, n).IndexOf(pattern);
                if (i >= 0)
                {
                    return (long)(pos + (ulong)i);
                }
                if (n < want || n < chunk)
                {
                    return -1;
                }
                pos += (ulong)(n - pattern.Length + 1);
            }
            return -1;
        }

        /// <summary>
        /// Copies up to max bytes at pos into dst: all of them, or as many as the readable data
        /// still holds (found by halving). The count copied.
        /// </summary>
        internal static int readUpTo(CarveView v, ulong pos, byte[] dst, int max)
        {
            if (max <= 0 || v.read(pos, dst, max))
            {
                return Math.Max(max, 0);
            }
            int low = 0;
            int high = max;
            // The last readable byte lies before high and at or after low.
            while (high - low > 1)
            {
                int mid = low + (high - low) / 2;
                if (v.u8(pos + (ulong)mid - 1UL, out _))
                {
                    low = mid;
                }
                else
                {
                    high = mid;
                }
            }
            return low > 0 && v.read(pos, dst, low) ? low : 0;
        }

        internal static string latin1(byte[] b, int start, int count)
        {
            int end = start;
            while (end < start + count && end < b.Length && b[end] != 0)
            {
                end++;
            }
            return Encoding.Latin1.GetString(b, start, end - start).Trim();
        }
    }

    /// <summary>1C:Enterprise 8 databases: the page count times the page size of the header.</summary>
    internal partial class Deep1CD
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 24 || !CarveView.starts(buffer, size, "1CDBMSV8") || buffer[8] != 8)
            {
                return false;
            }
            uint pages = (uint)(buffer[12] | buffer[13] << 8 | buffer[14] << 16 | buffer[15] << 24);
            uint pageSize = 4096U;
            if (buffer[9] == 3)
            {
                pageSize = (uint)(buffer[20] | buffer[21] << 8 | buffer[22] << 16 | buffer[23] << 24);
            }
            if (pages < 2U || pageSize < 4096U || pageSize > 65536U || (pageSize & (pageSize - 1U)) != 0U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, (ulong)pages * pageSize, "1cd", "1C Database - ");
        }
    }

    /// <summary>Rhino 3DM: the chunks after the header up to the end-of-file chunk.</summary>
    internal partial class Deep3DM
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "3D Geometry File Format "))
            {
                return false;
            }
            string versionText = Encoding.ASCII.GetString(buffer + 24, 8).Trim();
            if (!int.TryParse(versionText, out int version) || version < 1)
            {
                return false;
            }
            // From version 5 on, chunk lengths take 8 bytes.
            ulong lengthSize = version >= 5 ? 8UL : 4UL;
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 32UL;
            for (int n = 0; n < 10000000; n++)
            {
                if (!v.le32(pos, out uint typecode) || !v.le32(pos + 4UL, out uint low))
                {
                    return false;
                }
                ulong length = low;
                if (lengthSize == 8UL)
                {
                    if (!v.le32(pos + 8UL, out uint high))
                    {
                        return false;
                    }
                    length |= (ulong)high << 32;
                }
                ulong next = pos + 4UL + lengthSize;
                if (typecode == 0x00007FFFU)
                {
                    // The end-of-file chunk holds the file length.
                    fLocation = buffer;
                    return CarveView.emit(this, nblock, next + length, "3dm", "Rhino 3D Model - ");
                }
                // A short chunk holds its value in place of a length.
                if ((typecode & 0x80000000U) == 0U)
                {
                    if (length > 1UL << 40)
                    {
                        return false;
                    }
                    next += length;
                }
                if (typecode == 0U && length == 0UL)
                {
                    return false;
                }
                pos = next;
            }
            return false;
        }
    }

    /// <summary>
    /// ARRIRAW frames (ARI): the "ARRI" header (little-endian) states where the image data
    /// starts and the width and height of the 12-bit image after it; the camera model follows.
    /// </summary>
    internal partial class DeepARRI
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 700 || !searchARI || !CarveView.starts(buffer, size, "ARRI") || buffer[4] != 0x78 || buffer[5] != 0x56 || buffer[6] != 0x34 || buffer[7] != 0x12)
            {
                return false;
            }
            uint dataOffset = (uint)(buffer[8] | buffer[9] << 8 | buffer[10] << 16 | buffer[11] << 24);
            xres = (uint)(buffer[20] | buffer[21] << 8 | buffer[22] << 16 | buffer[23] << 24);
            yres = (uint)(buffer[24] | buffer[25] << 8 | buffer[26] << 16 | buffer[27] << 24);
            if (xres < 16U || yres < 16U || xres > 16384U || yres > 16384U || dataOffset < 28U || dataOffset > 1U << 20)
            {
                return false;
            }
            isARX = false;
            m_Make = "ARRI";
            byte[] model = new byte[30];
            new ReadOnlySpan<byte>(buffer + 668, 30).CopyTo(model);
            m_Model = CarveEnd.latin1(model, 0, 30);
            if (m_Model.Length == 0)
            {
                m_Model = null;
            }
            ulong total = dataOffset + calculateRawDataSize();
            return CarveView.emit(this, nblock, total, "ari", DeepAbstract.msg1003, d =>
            {
                setDetectedFileName(null);
                modifiedDate = null;
                setFileNameAndDate();
                d.setDetectedFileName(detectedFileName());
                d.modifiedDate = modifiedDate;
            });
        }
    }

    /// <summary>
    /// Canon CRW (CIFF): the header, then the root heap, whose record table sits at its end and
    /// is pointed at by the heap's last four bytes; the table is searched for after the data.
    /// </summary>
    internal partial class DeepCRW
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != (byte)'I' || buffer[1] != (byte)'I' || !CarveView.starts(buffer + 6, 8, "HEAPCCDR"))
            {
                return false;
            }
            uint heapStart = (uint)(buffer[2] | buffer[3] << 8 | buffer[4] << 16 | buffer[5] << 24);
            if (heapStart < 14U || heapStart > 512U)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            const int chunk = 1 << 20;
            const ulong maxSize = 256UL << 20;
            byte[] data = new byte[chunk + 256];
            ulong pos = heapStart;
            while (pos < maxSize)
            {
                // Near the end of the data, what is left.
                int n = CarveEnd.readUpTo(v, pos, data, chunk + 256);
                if (n < 64)
                {
                    return false;
                }
                for (int i = 0; i < Math.Min(chunk, n - 2); i += 2)
                {
                    int count = data[i] | data[i + 1] << 8;
                    if (count < 2 || count > 16 || i + 2 + 10 * count + 4 > n)
                    {
                        continue;
                    }
                    ulong tableAt = pos + (ulong)i;
                    uint tableOffset = (uint)(tableAt - heapStart);
                    int p = i + 2 + 10 * count;
                    uint stored = (uint)(data[p] | data[p + 1] << 8 | data[p + 2] << 16 | data[p + 3] << 24);
                    if (stored != tableOffset || !rootTable(data, i + 2, count, tableOffset))
                    {
                        continue;
                    }
                    fLocation = buffer;
                    ulong end = tableAt + 2UL + 10UL * (ulong)count + 4UL;
                    m_Make = m_Model = null;
                    m_DateTime = null;
                    xres = yres = 0U;
                    readHeap(v, heapStart, end - heapStart, 0);
                    return CarveView.emit(this, nblock, end, "crw", DeepAbstract.msg1002, d =>
                    {
                        setDetectedFileName(null);
                        modifiedDate = null;
                        setFileNameAndDate();
                        d.setDetectedFileName(detectedFileName());
                        d.modifiedDate = modifiedDate;
                    });
                }
                if (n < chunk + 256)
                {
                    return false;
                }
                pos += chunk;
            }
            return false;
        }

        /// <summary>Every record a root tag, with its data inside the heap before the table.</summary>
        private static bool rootTable(byte[] data, int at, int count, uint tableOffset)
        {
            bool raw = false;
            for (int k = 0; k < count; k++)
            {
                int e = at + 10 * k;
                ushort tag = (ushort)(data[e] | data[e + 1] << 8);
                uint length = (uint)(data[e + 2] | data[e + 3] << 8 | data[e + 4] << 16 | data[e + 5] << 24);
                uint offset = (uint)(data[e + 6] | data[e + 7] << 8 | data[e + 8] << 16 | data[e + 9] << 24);
                if (Array.IndexOf(allowedRootTags, tag) < 0 || (ulong)offset + length > tableOffset)
                {
                    return false;
                }
                raw |= tag == 0x2005 || tag == 0x300a;
            }
            return raw;
        }
    }

    /// <summary>Director movies and casts: the RIFX (or byte-swapped XFIR) container size.</summary>
    internal partial class DeepCST
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            bool big = CarveView.starts(buffer, size, "RIFX");
            if (!big && !CarveView.starts(buffer, size, "XFIR"))
            {
                return false;
            }
            string form = Encoding.ASCII.GetString(buffer + 8, 4);
            uint length;
            if (big)
            {
                length = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            }
            else
            {
                length = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
                char[] swapped = form.ToCharArray();
                Array.Reverse(swapped);
                form = new string(swapped);
            }
            string ext;
            string typeName;
            if (form == "MV93" && searchDIR)
            {
                ext = "dir";
                typeName = "Director Movie - ";
            }
            else if (form == "MC95" && searchCST)
            {
                ext = "cst";
                typeName = "Director Cast - ";
            }
            else if (form == "FGDM" && searchDXR)
            {
                ext = "dxr";
                typeName = "Director Protected Movie - ";
            }
            else if (form == "FGDC" && searchCXT)
            {
                ext = "cxt";
                typeName = "Director Protected Cast - ";
            }
            else
            {
                return false;
            }
            return length > 4U && CarveView.emit(this, nblock, 8UL + length, ext, typeName);
        }
    }

    /// <summary>
    /// InDesign documents, books and libraries: the database pages the newer of the two master
    /// pages counts (4 KB each), then the contiguous objects (header GUID, length, data,
    /// trailer), padded to a whole page.
    /// </summary>
    internal partial class DeepIND
    {
        private static readonly byte[] guid = { 0x06, 0x06, 0xED, 0xF5, 0xD8, 0x1D, 0x46, 0xE5, 0xBD, 0x31, 0xEF, 0xE7, 0xFE, 0x74, 0xB7, 0x1D };
        private static readonly byte[] objectHeader = { 0xDE, 0x39, 0x39, 0x79, 0x51, 0x88, 0x4B, 0x6C, 0x8E, 0x63, 0xEE, 0xF8, 0xAE, 0xE0, 0xDD, 0x38 };
        private static readonly byte[] objectTrailer = { 0xFD, 0xCE, 0xDB, 0x70, 0xF7, 0x86, 0x4B, 0x4F, 0xA4, 0xD3, 0xC7, 0x28, 0xB3, 0x41, 0x71, 0x06 };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || !new ReadOnlySpan<byte>(buffer, 16).SequenceEqual(guid))
            {
                return false;
            }
            string kind = Encoding.ASCII.GetString(buffer + 16, 8);
            isINDD = kind == "DOCUMENT" && searchINDD;
            isINDB = kind.StartsWith("BOOK", StringComparison.Ordinal) && searchINDB;
            isINDL = kind.StartsWith("LIBRARY", StringComparison.Ordinal) && searchINDL;
            if (!isINDD && !isINDB && !isINDL || buffer[24] != 1 && buffer[24] != 2)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] page = new byte[288];
            byte[] second = new byte[288];
            if (!v.read(0UL, page, page.Length))
            {
                return false;
            }
            // The master page with the higher sequence number is the current one.
            if (v.read(4096UL, second, second.Length) && second.AsSpan(0, 16).SequenceEqual(guid) && BitConverter.ToUInt64(second, 264) > BitConverter.ToUInt64(page, 264))
            {
                page = second;
            }
            uint pages = BitConverter.ToUInt32(page, 280);
            if (pages < 2U || pages > 0x1000000U)
            {
                return false;
            }
            ulong pos = pages * 4096UL;
            byte[] head = new byte[32];
            byte[] tail = new byte[16];
            while (v.read(pos, head, 32) && head.AsSpan(0, 16).SequenceEqual(objectHeader))
            {
                uint length = BitConverter.ToUInt32(head, 24);
                if (!v.read(pos + 32UL + length, tail, 16) || !tail.AsSpan().SequenceEqual(objectTrailer))
                {
                    break;
                }
                pos += 32UL + length + 32UL;
            }
            ulong end = (pos + 4095UL) / 4096UL * 4096UL;
            string ext = isINDD ? "indd" : isINDB ? "indb" : "indl";
            string typeName = isINDD ? "InDesign Document - " : isINDB ? "InDesign Book - " : "InDesign Library - ";
            return CarveView.emit(this, nblock, end, ext, typeName);
        }
    }

    /// <summary>iTunes libraries: the file length in the hdfm header.</summary>
    internal partial class DeepITL
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "hdfm"))
            {
                return false;
            }
            uint headerLength = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            uint fileLength = (uint)(buffer[8] << 24 | buffer[9] << 16 | buffer[10] << 8 | buffer[11]);
            if (headerLength < 16U || fileLength <= headerLength)
            {
                return false;
            }
            return CarveView.emit(this, nblock, fileLength, "itl", "iTunes Library - ");
        }
    }

    /// <summary>macOS keychains: the end of the schema and of the last of its tables.</summary>
    internal partial class DeepKeychain
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 20 || !CarveView.starts(buffer, size, "kych") || buffer[4] != 0 || buffer[5] != 1)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            if (!v.be32(12UL, out uint schema) || !v.be32(schema, out uint schemaSize) || !v.be32(schema + 4UL, out uint tables))
            {
                return false;
            }
            if (schema < 20U || schemaSize < 8U || tables == 0U || tables > 4096U)
            {
                return false;
            }
            ulong end = (ulong)schema + schemaSize;
            for (uint i = 0; i < tables; i++)
            {
                if (!v.be32(schema + 8UL + 4UL * i, out uint offset) || !v.be32((ulong)schema + offset, out uint tableSize))
                {
                    return false;
                }
                end = Math.Max(end, (ulong)schema + offset + tableSize);
            }
            return CarveView.emit(this, nblock, end, "keychain", "Keychain - ");
        }
    }

    /// <summary>
    /// Access databases (Jet and ACE): the header's page size, then the pages while their type
    /// bytes are those of a database page.
    /// </summary>
    internal partial class DeepMDB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != 0 || buffer[1] != 1 || buffer[2] != 0 || buffer[3] != 0)
            {
                return false;
            }
            bool jet = CarveView.starts(buffer + 4, 16, "Standard Jet DB\0");
            bool ace = CarveView.starts(buffer + 4, 16, "Standard ACE DB\0");
            if (!jet && !ace)
            {
                return false;
            }
            // Jet 3 pages are 2 KB, the later versions' 4 KB.
            ulong pageSize = jet && buffer[0x14] == 0 ? 2048UL : 4096UL;
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] page = new byte[2];
            ulong end = pageSize;
            int zeroRun = 0;
            for (m_nextchunk = 1; m_nextchunk < int.MaxValue; m_nextchunk++)
            {
                ulong at = (ulong)m_nextchunk * pageSize;
                if (!v.read(at, page, 2) || !v.u8(at + pageSize - 1UL, out _))
                {
                    break;
                }
                if (page[0] == 0 && page[1] == 0)
                {
                    // A free page; more than 64 in a row end the file.
                    if (++zeroRun > 64)
                    {
                        break;
                    }
                    continue;
                }
                if (page[0] < 1 || page[0] > 5 || page[1] != 1 && page[1] != 0)
                {
                    break;
                }
                zeroRun = 0;
                end = at + pageSize;
            }
            string ext = ace ? "accdb" : "mdb";
            return CarveView.emit(this, nblock, end, ext, ace ? "Access Database - " : "Access MDB Database - ");
        }
    }

    /// <summary>
    /// Mobipocket books: the Palm database's record list; the last record is the end-of-file
    /// record. The title names the file.
    /// </summary>
    internal partial class DeepMOBI
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 96 || !CarveView.starts(buffer + 60, 8, "BOOKMOBI"))
            {
                return false;
            }
            int records = buffer[76] << 8 | buffer[77];
            if (records < 2)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            uint previous = 0U;
            uint first = 0U;
            for (int i = 0; i < records; i++)
            {
                if (!v.be32(78UL + 8UL * (ulong)i, out uint offset) || offset < previous || offset < 78U + 8U * (uint)records)
                {
                    return false;
                }
                if (i == 0)
                {
                    first = offset;
                }
                previous = offset;
            }
            byte[] eof = new byte[4];
            ulong end;
            if (v.read(previous, eof, 4) && eof[0] == 0xE9 && eof[1] == 0x8E && eof[2] == 0x0D && eof[3] == 0x0A)
            {
                end = previous + 4UL;
            }
            else
            {
                end = CarveEnd.untilNextFile(v, this, previous + 1UL, previous + (64UL << 10));
            }
            // The full title, from the MOBI header of record 0, or the database name.
            string title = null;
            byte[] name = new byte[256];
            if (v.tag(first + 16UL, "MOBI") && v.be32(first + 0x54UL, out uint titleAt) && v.be32(first + 0x58UL, out uint titleLength) && titleLength > 0U && titleLength <= 256U && v.read(first + titleAt, name, (int)titleLength))
            {
                title = Encoding.UTF8.GetString(name, 0, (int)titleLength);
            }
            else
            {
                byte[] db = new byte[32];
                new ReadOnlySpan<byte>(buffer, 32).CopyTo(db);
                title = CarveEnd.latin1(db, 0, 32).Replace('_', ' ');
            }
            fLocation = buffer;
            return CarveView.emit(this, nblock, end, "mobi", "Mobipocket Book - ", d => d.setDetectedFileName(title));
        }
    }

    /// <summary>RealMedia: the chunks from the .RMF header on, while their names are known.</summary>
    internal partial class DeepRMF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, ".RMF") || !searchRM)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] id = new byte[4];
            ulong pos = 0UL;
            bool data = false;
            bool video = false;
            for (chunkcnt = 0; chunkcnt < 100000; chunkcnt++)
            {
                if (!v.read(pos, id, 4) || !v.be32(pos + 4UL, out uint length) || length < 8U)
                {
                    break;
                }
                string name = Encoding.ASCII.GetString(id);
                if (name != ".RMF" && name != "PROP" && name != "MDPR" && name != "CONT" && name != "DATA" && name != "INDX" && name != "RMMD" && name != "RJMD" && name != "RMJE")
                {
                    break;
                }
                if (name == "DATA")
                {
                    data = true;
                }
                if (name == "MDPR")
                {
                    byte[] body = new byte[Math.Min(length, 512U)];
                    if (v.read(pos, body, body.Length) && Encoding.ASCII.GetString(body).Contains("video/"))
                    {
                        video = true;
                    }
                }
                pos += length;
                m_nextchunk = (int)Math.Min(pos, int.MaxValue);
            }
            if (!data)
            {
                return false;
            }
            isRA = !video;
            if (isRA && !searchRA)
            {
                return false;
            }
            return CarveView.emit(this, nblock, pos, isRA ? "ra" : "rm", isRA ? "RealAudio - " : "RealMedia Video - ");
        }
    }

    /// <summary>Compiled AppleScripts: the FasdUAS header up to the closing 0xFADEDEAD mark.</summary>
    internal partial class DeepSCPT
    {
        private static readonly byte[] endMark = { 0xFA, 0xDE, 0xDE, 0xAD };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "FasdUAS"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            long at = CarveEnd.find(v, 8UL, 64UL << 20, endMark);
            if (at < 0)
            {
                return false;
            }
            fLocation = buffer;
            return CarveView.emit(this, nblock, (ulong)at + 4UL, "scpt", "AppleScript - ");
        }
    }

    /// <summary>
    /// Sigma X3F: the section directory ("SECd") that ends the file, found after the header; the
    /// file's last four bytes point back at it.
    /// </summary>
    internal partial class DeepX3F
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "FOVb") || !searchX3F)
            {
                return false;
            }
            be = false;
            isX3I = false;
            xres = (uint)(buffer[28] | buffer[29] << 8 | buffer[30] << 16 | buffer[31] << 24);
            yres = (uint)(buffer[32] | buffer[33] << 8 | buffer[34] << 16 | buffer[35] << 24);
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] mark = Encoding.ASCII.GetBytes("SECd");
            ulong from = 40UL;
            isLookingForEndFirstX3F = true;
            while (true)
            {
                long at = CarveEnd.find(v, from, 512UL << 20, mark);
                if (at < 0)
                {
                    return false;
                }
                ulong dir = (ulong)at;
                if (v.le32(dir + 8UL, out uint entries) && entries > 0U && entries < 64U && v.le32(dir + 12UL + 12UL * entries, out uint back) && back == dir)
                {
                    bool ok = true;
                    for (uint i = 0; i < entries && ok; i++)
                    {
                        ok = v.le32(dir + 12UL + 12UL * i, out uint offset) && v.le32(dir + 16UL + 12UL * i, out uint length) && (ulong)offset + length <= dir;
                    }
                    if (ok)
                    {
                        isLookingForEndFirstX3F = false;
                        fLocation = buffer;
                        m_Make = m_Model = null;
                        m_DateTime = null;
                        readProperties(v, dir, entries);
                        ulong end = dir + 12UL + 12UL * entries + 4UL;
                        return CarveView.emit(this, nblock, end, "x3f", "X3F Image - ", d =>
                        {
                            setDetectedFileName(null);
                            modifiedDate = null;
                            setFileNameAndDate();
                            d.setDetectedFileName(detectedFileName());
                            d.modifiedDate = modifiedDate;
                        });
                    }
                }
                from = dir + 4UL;
            }
        }
    }

    /// <summary>Raw GSM 6.10 audio: 33-byte frames, each starting with the 0xD nibble.</summary>
    internal partial class DeepGSM
    {
        private const int frame = 33;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            // At least two seconds (100 frames) of audio.
            if (size < frame * 100)
            {
                return false;
            }
            bool varies = false;
            for (int i = 0; i < 100; i++)
            {
                if ((buffer[i * frame] & 0xF0) != 0xD0)
                {
                    return false;
                }
                varies |= i > 0 && !new ReadOnlySpan<byte>(buffer + i * frame, frame).SequenceEqual(new ReadOnlySpan<byte>(buffer, frame));
            }
            // A fill pattern repeats one frame; speech does not.
            if (!varies)
            {
                return false;
            }
            // Past the signature nibble a frame holds the coded speech: its reflection coefficients,
            // lags, gains and pulses change from frame to frame, so few of its bytes keep one value
            // through all 100 frames (a table whose stride divides 33 keeps a third of them or more).
            int steady = 0;
            for (int k = 1; k < frame; k++)
            {
                int i = 1;
                while (i < 100 && buffer[i * frame + k] == buffer[k])
                {
                    i++;
                }
                steady += i == 100 ? 1 : 0;
            }
            if (steady > 8)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[frame * 1024];
            ulong pos = 0UL;
            while (true)
            {
                if (!v.read(pos, chunk, chunk.Length))
                {
                    // The end of the data: frame by frame.
                    while (v.u8(pos, out uint b) && (b & 0xF0U) == 0xD0U && v.u8(pos + frame - 1UL, out _))
                    {
                        pos += frame;
                    }
                    break;
                }
                int k = 0;
                while (k < 1024 && (chunk[k * frame] & 0xF0) == 0xD0)
                {
                    k++;
                }
                pos += (ulong)(k * frame);
                if (k < 1024)
                {
                    break;
                }
            }
            return CarveView.emit(this, nblock, pos, "gsm", "GSM Audio - ");
        }
    }
}
