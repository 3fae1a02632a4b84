using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// LHA/LZH archives: the member headers one after the other (each level's header size plus
    /// the packed size), up to the zero byte that ends the archive.
    /// </summary>
    internal partial class DeepLHA
    {
        public override unsafe void process(byte* buf, int size, ulong nblock)
        {
            if (nblock != startBlock)
            {
                // The archive was measured when it was found.
                removeMe();
                return;
            }
            CarveView v = new CarveView(this, startBlock, buf, size);
            byte[] header = new byte[280];
            ulong pos = 0UL;
            ulong end = 0UL;
            while (true)
            {
                if (!v.u8(pos, out uint first))
                {
                    break;
                }
                if (first == 0U && pos > 0UL)
                {
                    end = pos + 1UL;
                    break;
                }
                int n = header.Length;
                while (n > 22 && !v.read(pos, header, n))
                {
                    n -= 16;
                }
                if (n <= 22)
                {
                    end = pos;
                    break;
                }
                fixed (byte* h = header)
                {
                    if (Module1.lha_check_header(h) == null)
                    {
                        end = pos;
                        break;
                    }
                    new ReadOnlySpan<byte>(h, DeepLHAHeaderSize).CopyTo(new Span<byte>(m_lha_entry, DeepLHAHeaderSize));
                }
                uint packed = (uint)(header[7] | header[8] << 8 | header[9] << 16 | header[10] << 24);
                ulong headerSize = header[20] == 2 ? (ulong)(header[0] | header[1] << 8) : header[0] + 2UL;
                pos += headerSize + packed;
                m_nextchunk = (long)pos;
            }
            removeMe();
            if (end > 0UL)
            {
                CarveView.emit(this, startBlock, end, "lzh", "LHA Archive - ");
            }
        }
    }

    /// <summary>
    /// Microsoft Tape Format backups (BKF): the descriptor blocks (TAPE, SSET, VOLB, DIRB, FILE,
    /// ESET...) and the streams after each, every header checked by its checksum.
    /// </summary>
    internal partial class DeepBKF
    {
        private static readonly string[] blockTypes = { "TAPE", "SSET", "VOLB", "DIRB", "FILE", "CFIL", "ESPB", "ESET", "EOTM", "SFMB" };

        private static bool xorSum(byte[] b, int words)
        {
            int sum = 0;
            for (int i = 0; i < words; i++)
            {
                sum ^= b[2 * i] | b[2 * i + 1] << 8;
            }
            return sum == (b[2 * words] | b[2 * words + 1] << 8);
        }

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 1024 || !CarveView.starts(buffer, size, "TAPE"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] dblk = new byte[52];
            byte[] stream = new byte[22];
            if (!v.read(0UL, dblk, 52) || !xorSum(dblk, 25))
            {
                return false;
            }
            ulong pos = 0UL;
            ulong end = 0UL;
            bool sawSet = false;
            while (v.read(pos, dblk, 52) && Array.IndexOf(blockTypes, Encoding.ASCII.GetString(dblk, 0, 4)) >= 0 && xorSum(dblk, 25))
            {
                new ReadOnlySpan<byte>(dblk, 0, DeepBKFBlockSize).CopyTo(new Span<byte>(m_atom, DeepBKFBlockSize));
                string type = Encoding.ASCII.GetString(dblk, 0, 4);
                sawSet |= type == "SSET";
                ulong at = pos + (ulong)(dblk[8] | dblk[9] << 8);
                end = pos + 52UL;
                // The streams of the block, each padded to four bytes, up to the next block.
                while (v.read(at, stream, 22) && xorSum(stream, 10))
                {
                    ulong length = BitConverter.ToUInt64(stream, 8);
                    if (length > 1UL << 44)
                    {
                        break;
                    }
                    at += 22UL + length;
                    at = (at + 3UL) & ~3UL;
                    end = at;
                }
                pos = end;
                m_nextchunk = (long)pos;
                if (type == "EOTM")
                {
                    break;
                }
            }
            if (!sawSet)
            {
                return false;
            }
            return CarveView.emit(this, nblock, end, "bkf", "Windows Backup - ");
        }
    }

    /// <summary>
    /// GIMP images (XCF): the header, the image properties, then every layer and channel with
    /// its hierarchy, levels and tiles; the file ends after the last structure or tile (the last
    /// RLE tile is decoded to find its end). The gimp-metadata parasite names and dates it.
    /// </summary>
    internal partial class DeepXCF
    {
        private CarveView xcf;
        private ulong xcfEnd;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "gimp xcf ") || buffer[13] != 0)
            {
                return false;
            }
            string version = Encoding.ASCII.GetString(buffer + 9, 4);
            if (version == "file")
            {
                m_Version = 0;
            }
            else if (version[0] == 'v' && int.TryParse(version.Substring(1), out int n))
            {
                m_Version = n;
            }
            else
            {
                return false;
            }
            m_Title = m_Head = m_Model = m_Make = m_Description = m_Creator = null;
            m_DateTime = m_DateTimeOriginal = m_DateTimeDigitized = null;
            m_Compression = 1;
            xcf = new CarveView(this, nblock, buffer, size);
            try
            {
                m_ParseState = XcfParseState.XCF_HEADER;
                if (!xcf.be32(14UL, out m_Width) || !xcf.be32(18UL, out m_Height) || m_Width == 0U || m_Height == 0U || m_Width > 524288U || m_Height > 524288U)
                {
                    return false;
                }
                ulong pos = 26UL + (m_Version >= 4 ? 4UL : 0UL);
                m_ParseState = XcfParseState.XCF_PROPERTIES;
                if (!properties(ref pos, true))
                {
                    return false;
                }
                xcfEnd = pos;
                m_ParseState = XcfParseState.XCF_LAYERS;
                // The layer pointers, then the channel pointers, each list ending with zero.
                List<ulong> layers = new List<ulong>();
                List<ulong> channels = new List<ulong>();
                if (!pointers(ref pos, layers) || !pointers(ref pos, channels))
                {
                    return false;
                }
                xcfEnd = Math.Max(xcfEnd, pos);
                foreach (ulong layer in layers)
                {
                    if (!drawable(layer, true))
                    {
                        return false;
                    }
                }
                foreach (ulong channel in channels)
                {
                    if (!drawable(channel, false))
                    {
                        return false;
                    }
                }
                m_ParseState = XcfParseState.XCF_END;
                m_cachedSize = xcfEnd;
                return CarveView.emit(this, nblock, xcfEnd, "xcf", "GIMP Image - ", d =>
                {
                    setDetectedFileName(null);
                    modifiedDate = null;
                    setFileNameAndDate();
                    d.setDetectedFileName(detectedFileName());
                    d.modifiedDate = modifiedDate;
                });
            }
            finally
            {
                xcf = null;
            }
        }

        private bool pointer(ulong at, out ulong value)
        {
            value = 0UL;
            if (!xcf.be32(at, out uint high))
            {
                return false;
            }
            if (getPointerSize() == 4)
            {
                value = high;
                return true;
            }
            if (!xcf.be32(at + 4UL, out uint low))
            {
                return false;
            }
            value = (ulong)high << 32 | low;
            return true;
        }

        private bool pointers(ref ulong pos, List<ulong> list)
        {
            for (int i = 0; i < 100000; i++)
            {
                if (!pointer(pos, out ulong p))
                {
                    return false;
                }
                pos += (ulong)getPointerSize();
                if (p == 0UL)
                {
                    return true;
                }
                list.Add(p);
            }
            return false;
        }

        /// <summary>A property list up to PROP_END; the image's own also give compression and metadata.</summary>
        private bool properties(ref ulong pos, bool image)
        {
            for (int i = 0; i < 100000; i++)
            {
                if (!xcf.be32(pos, out uint type) || !xcf.be32(pos + 4UL, out uint length))
                {
                    return false;
                }
                m_lastPropId = type;
                if (type == 0U)
                {
                    pos += 8UL;
                    return true;
                }
                if (length > 256U << 20)
                {
                    return false;
                }
                if (image && type == 17U && xcf.u8(pos + 8UL, out uint compression))
                {
                    m_Compression = (int)compression;
                }
                if (image && type == 21U)
                {
                    parasites(pos + 8UL, length);
                }
                pos += 8UL + length;
            }
            return false;
        }

        /// <summary>The parasites of the image: gimp-metadata carries the Exif and XMP tags.</summary>
        private void parasites(ulong at, uint length)
        {
            ulong end = at + length;
            while (at + 12UL <= end)
            {
                if (!xcf.be32(at, out uint nameLength) || nameLength > 256U)
                {
                    return;
                }
                byte[] name = new byte[nameLength];
                if (!xcf.read(at + 4UL, name, (int)nameLength) || !xcf.be32(at + 8UL + nameLength, out uint dataSize) || dataSize > 16U << 20)
                {
                    return;
                }
                ulong data = at + 12UL + nameLength;
                if (Encoding.ASCII.GetString(name).TrimEnd('\0') == "gimp-metadata")
                {
                    byte[] xml = new byte[dataSize];
                    if (xcf.read(data, xml, xml.Length))
                    {
                        // The metadata follows a "GIMP" prefix.
                        int start = Array.IndexOf(xml, (byte)'<');
                        Dictionary<ushort, object> tags = start >= 0 ? processGimpXmp(xml.AsSpan(start).ToArray()) : null;
                        if (tags != null)
                        {
                            m_Model = tags.TryGetValue(65281, out object o) ? o as string : m_Model;
                            m_Make = tags.TryGetValue(65282, out o) ? o as string : m_Make;
                            m_Description = tags.TryGetValue(65283, out o) ? o as string : m_Description;
                            m_Creator = tags.TryGetValue(65284, out o) ? o as string : m_Creator;
                            m_Title = tags.TryGetValue(65285, out o) ? o as string : m_Title;
                            m_Head = tags.TryGetValue(65286, out o) ? o as string : m_Head;
                            m_DateTime = tags.TryGetValue(65287, out o) ? o as ValueType : m_DateTime;
                            m_DateTimeDigitized = tags.TryGetValue(65288, out o) ? o as ValueType : m_DateTimeDigitized;
                            m_DateTimeOriginal = tags.TryGetValue(65289, out o) ? o as ValueType : m_DateTimeOriginal;
                        }
                    }
                }
                at = data + dataSize;
            }
        }

        /// <summary>A layer or channel: its header, properties, hierarchy and (for a layer) mask.</summary>
        private bool drawable(ulong at, bool layer)
        {
            ulong pos = at + (layer ? 12UL : 8UL);
            if (!xcf.be32(pos, out uint nameLength) || nameLength > 65536U)
            {
                return false;
            }
            pos += 4UL + nameLength;
            if (!properties(ref pos, false) || !pointer(pos, out ulong hierarchy))
            {
                return false;
            }
            pos += (ulong)getPointerSize();
            ulong mask = 0UL;
            if (layer)
            {
                if (!pointer(pos, out mask))
                {
                    return false;
                }
                pos += (ulong)getPointerSize();
            }
            xcfEnd = Math.Max(xcfEnd, pos);
            if (hierarchy != 0UL && !this.hierarchy(hierarchy))
            {
                return false;
            }
            return mask == 0UL || drawable(mask, false);
        }

        private bool hierarchy(ulong at)
        {
            if (!xcf.be32(at, out m_processedHierarchyWidth) || !xcf.be32(at + 4UL, out m_processedHierarchyHeight) || !xcf.be32(at + 8UL, out m_processedHierarchyBpp) || m_processedHierarchyBpp == 0U || m_processedHierarchyBpp > 64U)
            {
                return false;
            }
            ulong pos = at + 12UL;
            List<ulong> levels = new List<ulong>();
            if (!pointers(ref pos, levels))
            {
                return false;
            }
            xcfEnd = Math.Max(xcfEnd, pos);
            foreach (ulong level in levels)
            {
                if (!this.level(level))
                {
                    return false;
                }
            }
            return true;
        }

        private bool level(ulong at)
        {
            if (!xcf.be32(at, out uint width) || !xcf.be32(at + 4UL, out uint height))
            {
                return false;
            }
            ulong pos = at + 8UL;
            List<ulong> tiles = new List<ulong>();
            if (!pointers(ref pos, tiles))
            {
                return false;
            }
            xcfEnd = Math.Max(xcfEnd, pos);
            uint across = (width + 63U) / 64U;
            for (int i = 0; i < tiles.Count; i++)
            {
                uint tw = Math.Min(64U, width - (uint)(i % (int)Math.Max(across, 1U)) * 64U);
                uint th = Math.Min(64U, height - (uint)(i / (int)Math.Max(across, 1U)) * 64U);
                ulong pixels = (ulong)tw * th;
                ulong end;
                if (i + 1 < tiles.Count && tiles[i + 1] > tiles[i])
                {
                    end = tiles[i + 1];
                }
                else if (m_Compression == 0)
                {
                    end = tiles[i] + pixels * m_processedHierarchyBpp;
                }
                else if (m_Compression == 1)
                {
                    if (!rleEnd(tiles[i], pixels, out end))
                    {
                        return false;
                    }
                }
                else
                {
                    // A zlib tile: the data runs at most to the raw size.
                    end = tiles[i] + pixels * m_processedHierarchyBpp;
                }
                xcfEnd = Math.Max(xcfEnd, end);
            }
            return true;
        }

        /// <summary>Where an RLE tile ends: each of its bpp channels decodes to pixels bytes.</summary>
        private bool rleEnd(ulong at, ulong pixels, out ulong end)
        {
            end = at;
            for (uint c = 0; c < m_processedHierarchyBpp; c++)
            {
                m_rleDecodedSizeLeft = (uint)pixels;
                while (m_rleDecodedSizeLeft > 0U)
                {
                    if (!xcf.u8(end, out uint op))
                    {
                        return false;
                    }
                    end++;
                    uint count;
                    bool literal = op >= 128U;
                    if (op == 127U || op == 128U)
                    {
                        if (!xcf.be16(end, out count))
                        {
                            return false;
                        }
                        end += 2UL;
                    }
                    else
                    {
                        count = literal ? 256U - op : op + 1U;
                    }
                    if (count > m_rleDecodedSizeLeft)
                    {
                        return false;
                    }
                    end += literal ? count : 1UL;
                    m_rleDecodedSizeLeft -= count;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Pro Tools sessions (PTS, PTF, PTX): the bit-code header, then the XOR-scrambled body of
    /// blocks (0x5A, type, size, content type) up to the last one.
    /// </summary>
    internal partial class DeepPTX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != 3 || !CarveView.starts(buffer + 1, 16, "0010111100101011"))
            {
                return false;
            }
            is_be = buffer[0x11] != 0;
            xor_type = buffer[0x12];
            xor_value = buffer[0x13];
            if (xor_type == 1)
            {
                xor_delta = genXorDelta(xor_value, 53, false);
            }
            else if (xor_type == 5)
            {
                xor_delta = genXorDelta(xor_value, 11, true);
            }
            else
            {
                return false;
            }
            xxor = new byte[xor_len];
            for (int i = 0; i < xor_len; i++)
            {
                xxor[i] = (byte)(i * xor_delta);
            }
            bool ptx = xor_type == 5;
            if (ptx ? !searchPTX : !(searchPTF || searchPTS))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] head = new byte[DeepPTXBlockSize];
            ulong pos = 0x14UL;
            m_blockCount = 0U;
            while (v.read(pos, head, head.Length))
            {
                unxor(head, pos, 0);
                if (head[0] != 0x5A)
                {
                    break;
                }
                uint type = is_be ? (uint)(head[1] << 8 | head[2]) : (uint)(head[1] | head[2] << 8);
                uint length = is_be ? (uint)(head[3] << 24 | head[4] << 16 | head[5] << 8 | head[6]) : (uint)(head[3] | head[4] << 8 | head[5] << 16 | head[6] << 24);
                if ((type & 0xFF00U) != 0U || length == 0U)
                {
                    break;
                }
                new ReadOnlySpan<byte>(head).CopyTo(new Span<byte>(m_block, DeepPTXBlockSize));
                pos += 7UL + length;
                m_nextchunk = (long)pos;
                m_blockCount++;
            }
            if (m_blockCount == 0U)
            {
                return false;
            }
            m_lastUnxoredBlock = pos;
            return CarveView.emit(this, nblock, pos, ptx ? "ptx" : "ptf", "Pro Tools Session - ");
        }
    }

    /// <summary>
    /// VP6 video in the EA container: the MVhd header chunk, then the MV0K/MV0F frame chunks,
    /// each an id and a little-endian size (header included).
    /// </summary>
    internal partial class DeepVP6
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, "MVhd") || !CarveView.starts(buffer + 8, 3, "vp6"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[DeepVP6BlockSize];
            ulong pos = 0UL;
            int frames = 0;
            while (v.read(pos, chunk, chunk.Length))
            {
                string id = Encoding.ASCII.GetString(chunk, 0, 4);
                uint length = (uint)(chunk[4] | chunk[5] << 8 | chunk[6] << 16 | chunk[7] << 24);
                if (id != "MVhd" && id != "MV0K" && id != "MV0F" || length < 8U)
                {
                    break;
                }
                new ReadOnlySpan<byte>(chunk).CopyTo(new Span<byte>(m_block, DeepVP6BlockSize));
                if (id != "MVhd")
                {
                    frames++;
                }
                pos += length;
                m_nextchunk = (int)Math.Min(pos, int.MaxValue);
            }
            return frames > 0 && CarveView.emit(this, nblock, pos, "vp6", DeepAbstract.msg1001);
        }
    }
}
