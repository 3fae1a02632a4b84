using System;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// TIFF-based camera raw carving. At a TIFF header (or Panasonic's, Olympus's and Fujifilm's
    /// variants) the IFD chain, sub-IFDs and the Exif IFD are walked; the file ends where the
    /// last thing they point at ends (strips, tiles, embedded JPEGs, out-of-line values).
    /// The camera maker and the DNG version tell the raw format, which must be one searched.
    /// </summary>
    internal partial class DeepTIFF
    {
        private unsafe byte* m_buf;
        private int m_bufSize;
        private ulong m_end;
        private int m_ifdCount;
        private bool m_dng;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            bool raf = size >= 108 && Encoding.ASCII.GetString(buffer, 16) == "FUJIFILMCCD-RAW ";
            bool ii = buffer[0] == (byte)'I' && buffer[1] == (byte)'I';
            bool mm = buffer[0] == (byte)'M' && buffer[1] == (byte)'M';
            if (!raf && !ii && !mm)
            {
                return false;
            }
            ushort magic = ii ? (ushort)(buffer[2] | buffer[3] << 8) : (ushort)(buffer[2] << 8 | buffer[3]);
            bool tiff = magic == 42;
            bool rw2 = ii && magic == 0x55;
            bool orf = magic == 0x4F52 || magic == 0x5352 || (mm && magic == 0x4F52);
            if (!raf && !tiff && !rw2 && !orf)
            {
                return false;
            }
            DeepTIFF deep = new DeepTIFF(scanner, nblock);
            try
            {
                deep.copySearch(this);
                deep.initScan();
                deep.m_buf = buffer;
                deep.m_bufSize = size;
                string ext = raf ? deep.walkRaf() : deep.walkTiff(ii, rw2, orf);
                if (ext == null)
                {
                    return false;
                }
                if (scanner.quick)
                {
                    return true;
                }
                if (scanner.dataSize != 0UL && nblock * (ulong)scanner.blocksize + deep.m_end > scanner.dataSize)
                {
                    deep.badFileDataIntegrity = true;
                    deep.m_end = scanner.dataSize - nblock * (ulong)scanner.blocksize;
                }
                deep.fileSize = deep.m_end;
                deep.setFileNameAndDate();
                deep.insertRezFileWithExt(ext, ext.ToUpperInvariant() + " Image - ", deep.buildFilePlace());
                if (gprScanner)
                {
                    GprScanner.current?.countImageCamera(deep.m_Make, deep.m_Model, scanner.dataOffset + nblock * (ulong)scanner.blocksize);
                }
                return true;
            }
            finally
            {
                deep.m_buf = null;
                deep.Dispose();
                GC.KeepAlive(this);
            }
        }

        private void copySearch(DeepTIFF from)
        {
            searchTIFF = from.searchTIFF;
            search3FR = from.search3FR;
            searchARW = from.searchARW;
            searchCR2 = from.searchCR2;
            searchDCR = from.searchDCR;
            searchDNG = from.searchDNG;
            searchERF = from.searchERF;
            searchFFF = from.searchFFF;
            searchGPR = from.searchGPR;
            searchIIQ = from.searchIIQ;
            searchKDC = from.searchKDC;
            searchMEF = from.searchMEF;
            searchMOS = from.searchMOS;
            searchMRW = from.searchMRW;
            searchNEF = from.searchNEF;
            searchNRW = from.searchNRW;
            searchORF = from.searchORF;
            searchPEF = from.searchPEF;
            searchRAF = from.searchRAF;
            searchRAW = from.searchRAW;
            searchRW2 = from.searchRW2;
            searchRWL = from.searchRWL;
            searchSR2 = from.searchSR2;
            searchSRF = from.searchSRF;
            searchSRW = from.searchSRW;
            gprScanner = from.gprScanner;
        }

        /// <summary>Reads n bytes at a file offset: from the block buffer, else from the disk.</summary>
        private unsafe bool readAt(ulong offset, byte[] dst, int n)
        {
            if (offset + (ulong)n <= (ulong)m_bufSize)
            {
                new ReadOnlySpan<byte>(m_buf + offset, n).CopyTo(dst);
                return true;
            }
            fixed (byte* p = dst)
            {
                return DeepSourceReader.readFileBytes(this, offset, p, n);
            }
        }

        private ushort u16(byte[] b, int at)
        {
            return m_be ? (ushort)(b[at] << 8 | b[at + 1]) : (ushort)(b[at] | b[at + 1] << 8);
        }

        private uint u32(byte[] b, int at)
        {
            return m_be ? (uint)(b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3]) : (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
        }

        private static int typeSize(ushort type)
        {
            switch (type)
            {
                case 1:
                case 2:
                case 6:
                case 7:
                    return 1;
                case 3:
                case 8:
                    return 2;
                case 4:
                case 9:
                case 11:
                case 13:
                    return 4;
                case 5:
                case 10:
                case 12:
                    return 8;
                default:
                    return 0;
            }
        }

        private void reach(ulong end)
        {
            if (end > m_end)
            {
                m_end = end;
            }
        }

        private string walkRaf()
        {
            if (!searchRAF)
            {
                return null;
            }
            byte[] head = new byte[108];
            if (!readAt(0UL, head, head.Length))
            {
                return null;
            }
            m_be = true;
            // JPEG, CFA header and CFA data: offset and length each.
            for (int at = 84; at <= 100; at += 8)
            {
                reach((ulong)u32(head, at) + u32(head, at + 4));
            }
            m_Make = "FUJIFILM";
            m_Model = Encoding.ASCII.GetString(head, 28, 32).TrimEnd('\0', ' ');
            isPureRaf = true;
            isTypeDetected = true;
            return m_end > 108UL ? "raf" : null;
        }

        /// <summary>Walks the TIFF structure and returns the extension of the format found.</summary>
        private string walkTiff(bool ii, bool rw2, bool orf)
        {
            m_be = !ii;
            byte[] head = new byte[16];
            if (!readAt(0UL, head, 16))
            {
                return null;
            }
            bool cr2 = ii && head[8] == (byte)'C' && head[9] == (byte)'R' && head[10] == 2;
            uint ifd = u32(head, 4);
            if (ifd < 8U)
            {
                return null;
            }
            reach(16UL);
            int chain = 0;
            while (ifd != 0U && chain < 16)
            {
                uint next = readIfd(ifd, 0, rw2);
                if (next == uint.MaxValue)
                {
                    return null;
                }
                ifd = next;
                chain++;
            }
            if (rw2 && m_val_offset != 0U && m_sensorWidth_RW2 > 0U && m_sensorHeight_RW2 > 0U)
            {
                // Panasonic raw data: 14 pixels in every 16 bytes.
                ulong pixels = (ulong)m_sensorWidth_RW2 * m_sensorHeight_RW2;
                reach(m_val_offset + (pixels * 16UL + 13UL) / 14UL);
            }
            if (m_ifdCount == 0 || m_end <= 16UL)
            {
                return null;
            }
            string make = (m_Make ?? "").ToUpperInvariant();
            string ext = null;
            if (rw2)
            {
                isRW2 = true;
                isRW2_LEICA = make.StartsWith("LEICA", StringComparison.Ordinal);
                ext = isRW2_LEICA ? (searchRWL ? "rwl" : null) : (searchRW2 ? "rw2" : null);
            }
            else if (orf || make.StartsWith("OLYMPUS", StringComparison.Ordinal) || make.StartsWith("OM DIGITAL", StringComparison.Ordinal))
            {
                isORF = true;
                ext = searchORF ? "orf" : null;
            }
            else if (cr2)
            {
                isCR2 = isPureCR2 = true;
                ext = searchCR2 ? "cr2" : null;
            }
            else if (m_dng && make.StartsWith("GOPRO", StringComparison.Ordinal))
            {
                isGPR = true;
                ext = searchGPR ? "gpr" : (searchDNG ? "dng" : null);
            }
            else if (m_dng)
            {
                isDNG = true;
                ext = searchDNG ? "dng" : null;
            }
            else if (make.StartsWith("NIKON", StringComparison.Ordinal))
            {
                isNEF = true;
                ext = searchNEF ? "nef" : null;
            }
            else if (make.StartsWith("SONY", StringComparison.Ordinal))
            {
                isARW = true;
                ext = searchARW ? "arw" : null;
            }
            else if (make.StartsWith("SAMSUNG", StringComparison.Ordinal))
            {
                isSRW = true;
                ext = searchSRW ? "srw" : null;
            }
            else if (make.StartsWith("PENTAX", StringComparison.Ordinal) || make.StartsWith("RICOH", StringComparison.Ordinal))
            {
                isPEF = true;
                ext = searchPEF ? "pef" : null;
            }
            else if (make.StartsWith("HASSELBLAD", StringComparison.Ordinal))
            {
                is3FR = true;
                ext = search3FR ? "3fr" : null;
            }
            else if (make.StartsWith("KODAK", StringComparison.Ordinal) || make.StartsWith("EASTMAN KODAK", StringComparison.Ordinal))
            {
                isDCR = true;
                ext = searchDCR ? "dcr" : null;
            }
            else if (make.StartsWith("PHASE ONE", StringComparison.Ordinal))
            {
                isIIQ = true;
                ext = searchIIQ ? "iiq" : null;
            }
            else if (make.StartsWith("MAMIYA", StringComparison.Ordinal))
            {
                isMEF = true;
                ext = searchMEF ? "mef" : null;
            }
            else if (make.StartsWith("LEAF", StringComparison.Ordinal))
            {
                isMOS = true;
                ext = searchMOS ? "mos" : null;
            }
            else if (make.StartsWith("SEIKO EPSON", StringComparison.Ordinal))
            {
                isERF = true;
                ext = searchERF ? "erf" : null;
            }
            else
            {
                isPureTiff = true;
                ext = searchTIFF ? "tif" : null;
            }
            isTypeDetected = ext != null;
            return ext;
        }

        /// <summary>
        /// Reads one IFD (and the IFDs it points at, to a depth of 3); returns the next IFD's
        /// offset, or uint.MaxValue when the IFD cannot be one.
        /// </summary>
        private uint readIfd(uint offset, int depth, bool rw2)
        {
            byte[] countBytes = new byte[2];
            if (!readAt(offset, countBytes, 2))
            {
                return uint.MaxValue;
            }
            int count = u16(countBytes, 0);
            if (count == 0 || count > 1000)
            {
                return uint.MaxValue;
            }
            byte[] entries = new byte[count * 12 + 4];
            if (!readAt(offset + 2U, entries, entries.Length))
            {
                return uint.MaxValue;
            }
            m_ifdCount++;
            reach(offset + 2UL + (ulong)entries.Length);
            uint[] stripOffsets = null;
            uint[] stripCounts = null;
            uint[] tileOffsets = null;
            uint[] tileCounts = null;
            uint jpegOffset = 0U;
            for (int i = 0; i < count; i++)
            {
                int e = i * 12;
                ushort tag = u16(entries, e);
                ushort type = u16(entries, e + 2);
                uint n = u32(entries, e + 4);
                int size = typeSize(type);
                if (size == 0 || n > 0x1000000U)
                {
                    continue;
                }
                ulong bytes = (ulong)size * n;
                uint valueOffset = u32(entries, e + 8);
                if (bytes > 4UL)
                {
                    reach(valueOffset + bytes);
                }
                switch (tag)
                {
                    case 0x0002:
                        if (rw2)
                        {
                            m_sensorWidth_RW2 = type == 3 ? u16(entries, e + 8) : valueOffset;
                        }
                        break;
                    case 0x0003:
                        if (rw2)
                        {
                            m_sensorHeight_RW2 = type == 3 ? u16(entries, e + 8) : valueOffset;
                        }
                        break;
                    case 0x0100:
                        if (m_xres == 0U)
                        {
                            m_xres = type == 3 ? u16(entries, e + 8) : valueOffset;
                        }
                        break;
                    case 0x0101:
                        if (m_yres == 0U)
                        {
                            m_yres = type == 3 ? u16(entries, e + 8) : valueOffset;
                        }
                        break;
                    case 0x0103:
                        m_compression = type == 3 ? u16(entries, e + 8) : valueOffset;
                        break;
                    case 0x0118:
                        if (rw2)
                        {
                            // Panasonic RawDataOffset.
                            m_val_offset = valueOffset;
                        }
                        break;
                    case 0x010D:
                        m_DocumentName ??= text(entries, e, n, bytes);
                        break;
                    case 0x010E:
                        m_Description ??= text(entries, e, n, bytes);
                        break;
                    case 0x010F:
                        m_Make ??= text(entries, e, n, bytes);
                        break;
                    case 0x0110:
                        m_Model ??= text(entries, e, n, bytes);
                        break;
                    case 0x0132:
                        m_DateTime ??= date(text(entries, e, n, bytes));
                        break;
                    case 0x013B:
                        m_Creator ??= text(entries, e, n, bytes);
                        break;
                    case 0x9003:
                        m_DateTimeOriginal ??= date(text(entries, e, n, bytes));
                        break;
                    case 0x9004:
                        m_DateTimeDigitized ??= date(text(entries, e, n, bytes));
                        break;
                    case 0xC612:
                        m_dng = true;
                        break;
                    case 0x0111:
                        stripOffsets = values(entries, e, type, n);
                        break;
                    case 0x0117:
                        stripCounts = values(entries, e, type, n);
                        break;
                    case 0x0144:
                        tileOffsets = values(entries, e, type, n);
                        break;
                    case 0x0145:
                        tileCounts = values(entries, e, type, n);
                        break;
                    case 0x0201:
                        jpegOffset = valueOffset;
                        break;
                    case 0x0202:
                        reach((ulong)jpegOffset + valueOffset);
                        break;
                    case 0x8769:
                    case 0x014A:
                        if (depth < 3)
                        {
                            uint[] subs = values(entries, e, type == 13 ? (ushort)4 : type, n);
                            if (subs != null)
                            {
                                foreach (uint sub in subs)
                                {
                                    if (sub >= 8U)
                                    {
                                        readIfd(sub, depth + 1, rw2);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
            addRuns(stripOffsets, stripCounts);
            addRuns(tileOffsets, tileCounts);
            m_ImageDataStripMaxOffset = Math.Max(m_ImageDataStripMaxOffset, stripOffsets != null && stripOffsets.Length > 0 ? stripOffsets[stripOffsets.Length - 1] : 0U);
            m_imageDataPresent |= stripOffsets != null || tileOffsets != null;
            return u32(entries, count * 12);
        }

        private void addRuns(uint[] offsets, uint[] counts)
        {
            if (offsets == null || counts == null)
            {
                return;
            }
            for (int i = 0; i < offsets.Length && i < counts.Length; i++)
            {
                reach((ulong)offsets[i] + counts[i]);
                m_ImageDataStripMaxByteCount = Math.Max(m_ImageDataStripMaxByteCount, counts[i]);
            }
        }

        /// <summary>An entry's SHORT or LONG values (in the entry or where it points).</summary>
        private uint[] values(byte[] entries, int e, ushort type, uint n)
        {
            int size = type == 3 ? 2 : type == 4 ? 4 : 0;
            if (size == 0 || n == 0U || n > 65536U)
            {
                return null;
            }
            byte[] data;
            int at;
            if ((ulong)size * n <= 4UL)
            {
                data = entries;
                at = e + 8;
            }
            else
            {
                data = new byte[size * (int)n];
                if (!readAt(u32(entries, e + 8), data, data.Length))
                {
                    return null;
                }
                at = 0;
            }
            uint[] result = new uint[n];
            for (int i = 0; i < (int)n; i++)
            {
                result[i] = size == 2 ? u16(data, at + i * 2) : u32(data, at + i * 4);
            }
            return result;
        }

        private string text(byte[] entries, int e, uint n, ulong bytes)
        {
            byte[] data;
            if (bytes <= 4UL)
            {
                data = new byte[n];
                Array.Copy(entries, e + 8, data, 0, (int)n);
            }
            else
            {
                if (n > 4096U)
                {
                    return null;
                }
                data = new byte[n];
                if (!readAt(u32(entries, e + 8), data, (int)n))
                {
                    return null;
                }
            }
            string s = Encoding.UTF8.GetString(data).TrimEnd('\0', ' ');
            return s.Length == 0 ? null : s;
        }

        private static ValueType date(string text)
        {
            return text == null ? null : Labeling.getDateTimeFromString(text);
        }
    }
}
