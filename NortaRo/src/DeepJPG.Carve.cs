using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// JPEG carving: SOI, then the marker segments (the EXIF, IPTC, MPF and SOF ones are read
    /// for the name, date and size), then the entropy-coded scans up to EOI. An MPO holds
    /// several such images one after the other; the file ends after the last. m_jpg_nextchunk
    /// is the file offset of the next thing to read, m_jpg_img_scan tells that it lies inside
    /// a scan, and the first int of m_jpg_block counts the images finished.
    /// </summary>
    internal unsafe partial class DeepJPG
    {
        public override bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 4 || buffer[0] != 0xFF || buffer[1] != 0xD8 || buffer[2] != 0xFF || buffer[3] < 0xC0 || buffer[3] == 0xFF)
            {
                return false;
            }
            if (!searchJPG && !searchMPO && !searchINSP)
            {
                return false;
            }
            if (scanner.quick)
            {
                return true;
            }
            DeepJPG deep = new DeepJPG(scanner, nblock);
            deep.searchJPG = searchJPG;
            deep.searchMPO = searchMPO;
            deep.searchINSP = searchINSP;
            deep.gprScanner = gprScanner;
            deep.m_jpg_nextchunk = 2;
            addToProcess(deep);
            deep.process(buffer, size, nblock);
            GC.KeepAlive(this);
            return true;
        }

        public override void process(byte* buf, int size, ulong nblock)
        {
            ulong bs = (ulong)scanner.blocksize;
            long bufferOffset = (long)((nblock - startBlock) * bs);
            long pos = m_jpg_nextchunk;
            if (pos < bufferOffset)
            {
                // The place to read went by unread: the file cannot be followed.
                removeMe();
                Dispose();
                return;
            }
            if (parse(buf, bufferOffset, bufferOffset + size, ref pos))
            {
                return;
            }
            if (pos < bufferOffset + (long)bs)
            {
                // The next block's data will not reach back to pos (the end of what the scan
                // has read): the rest is read from the disk.
                continueFromDisk(pos);
                return;
            }
            m_jpg_nextchunk = (int)Math.Min(pos, int.MaxValue);
            GC.KeepAlive(this);
        }

        /// <summary>Follows the photo from pos to its end with reads of the disk.</summary>
        private void continueFromDisk(long pos)
        {
            CarveView v = new CarveView(this, startBlock, null, 0);
            byte[] chunk = new byte[128 * 1024];
            while (true)
            {
                int n = chunk.Length;
                while (n > 0 && !v.read((ulong)pos, chunk, n))
                {
                    n >>= 1;
                }
                long before = pos;
                if (n > 0)
                {
                    fixed (byte* p = chunk)
                    {
                        if (parse(p, pos, pos + n, ref pos))
                        {
                            return;
                        }
                    }
                }
                if (n == 0 || pos == before)
                {
                    removeMe();
                    Dispose();
                    return;
                }
            }
        }

        /// <summary>
        /// Reads markers and scans from pos on, in the bytes at buf (file offsets bufferOffset to
        /// end). Returns true when the photo ended (recorded or dropped); else pos is where to go on.
        /// </summary>
        private bool parse(byte* buf, long bufferOffset, long end, ref long pos)
        {
            while (pos < end)
            {
                byte* p = buf + (pos - bufferOffset);
                long left = end - pos;
                if (m_jpg_img_scan)
                {
                    long stop = scanEntropy(p, left, out int verdict);
                    pos += stop;
                    if (verdict == 0)
                    {
                        // Ran out of bytes; a trailing 0xFF is read again with what follows.
                        break;
                    }
                    if (verdict < 0)
                    {
                        // Data that cannot be in a scan: the photo ends here, damaged.
                        badFileDataIntegrity = true;
                        finish(pos);
                        return true;
                    }
                    m_jpg_img_scan = false;
                    continue;
                }
                if (left < 4)
                {
                    break;
                }
                if (p[0] != 0xFF)
                {
                    badFileDataIntegrity = true;
                    finish(pos);
                    return true;
                }
                byte marker = p[1];
                if (marker == 0xFF)
                {
                    // Fill byte.
                    pos++;
                    continue;
                }
                if (marker == 0xD8)
                {
                    pos += 2;
                    continue;
                }
                if (marker == 0xD9)
                {
                    pos += 2;
                    if (imageDone(buf, bufferOffset, end, pos))
                    {
                        return true;
                    }
                    continue;
                }
                if (marker >= 0xD0 && marker <= 0xD7 || marker == 0x01)
                {
                    pos += 2;
                    continue;
                }
                int length = p[2] << 8 | p[3];
                if (length < 2)
                {
                    badFileDataIntegrity = true;
                    finish(pos);
                    return true;
                }
                if (left < 2 + length)
                {
                    // A segment is read whole; it fits in the next bytes.
                    break;
                }
                readSegment(marker, p + 4, length - 2, pos);
                pos += 2 + length;
                if (marker == 0xDA)
                {
                    m_jpg_img_scan = true;
                }
                if (pos > (long)maxJpegSize())
                {
                    removeMe();
                    Dispose();
                    return true;
                }
            }
            return false;
        }

        private ulong maxJpegSize()
        {
            ulong raw = (ulong)xres * yres * 3UL;
            return Math.Max(raw, 104857600UL);
        }

        /// <summary>
        /// Walks entropy-coded data: returns how far it got, and in verdict 1 at a marker that
        /// ends the scan (the marker is not consumed), 0 at the end of the bytes, -1 at data a
        /// scan cannot hold (only with the verifier on).
        /// </summary>
        private static long scanEntropy(byte* p, long left, out int verdict)
        {
            long i = 0;
            while (i < left)
            {
                long ff = new ReadOnlySpan<byte>(p + i, (int)Math.Min(left - i, int.MaxValue)).IndexOf((byte)0xFF);
                if (ff < 0)
                {
                    verdict = 0;
                    return left;
                }
                i += ff;
                if (i + 1 >= left)
                {
                    verdict = 0;
                    return i;
                }
                byte next = p[i + 1];
                if (next == 0x00 || next >= 0xD0 && next <= 0xD7 || next == 0xFF)
                {
                    i += next == 0xFF ? 1 : 2;
                    continue;
                }
                if (jpegVerifierEnabled && !(next == 0xD9 || next == 0xC4 || next == 0xDA || next == 0xDD || next == 0xDB || next == 0xFE || next >= 0xE0 && next <= 0xEF || next >= 0xC0 && next <= 0xCF))
                {
                    verdict = -1;
                    return i;
                }
                verdict = 1;
                return i;
            }
            verdict = 0;
            return left;
        }

        /// <summary>
        /// After an EOI: an MPO goes on with its next image; else the file ends. Returns true
        /// when the carver is done.
        /// </summary>
        private bool imageDone(byte* buf, long bufferOffset, long end, long pos)
        {
            int* done = (int*)m_jpg_block;
            (*done)++;
            bool more = flagMPO && *done < mpoImages;
            if (more && pos + 3 <= end)
            {
                byte* p = buf + (pos - bufferOffset);
                more = p[0] == 0xFF && p[1] == 0xD8 && p[2] == 0xFF;
            }
            if (more)
            {
                m_jpg_nextchunk = (int)pos;
                return false;
            }
            finish(pos);
            return true;
        }

        /// <summary>Records the photo of size bytes and leaves the scan.</summary>
        private void finish(long size)
        {
            fileSize = (ulong)size;
            ulong raw = ((ulong)yres * xres * 24UL) >> 3;
            ulong bound = raw <= 104857600UL ? 104857600UL : raw;
            if (fileSize > 512UL && fileSize < bound)
            {
                setFileNameAndDate();
                string ext = flagMPO && mpoImages > 1 && searchMPO ? "mpo" : "jpg";
                insertRezFileWithExt(ext, ext == "mpo" ? "MPO Image - " : "JPEG Image - ", buildFilePlace());
                if (gprScanner)
                {
                    GprScanner.current?.countImageCamera(m_Make, m_Model, scanner.dataOffset + startBlock * (ulong)scanner.blocksize);
                }
            }
            removeMe();
            Dispose();
        }

        /// <summary>Reads what a segment tells about the photo.</summary>
        private void readSegment(byte marker, byte* data, int length, long pos)
        {
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                // SOF: precision, height, width.
                if (length >= 5 && xres == 0U)
                {
                    yres = (uint)(data[1] << 8 | data[2]);
                    xres = (uint)(data[3] << 8 | data[4]);
                }
                return;
            }
            if (marker == 0xE1 && length > 14 && data[0] == (byte)'E' && data[1] == (byte)'x' && data[2] == (byte)'i' && data[3] == (byte)'f' && data[4] == 0 && data[5] == 0)
            {
                readExif(data + 6, length - 6);
                return;
            }
            if (marker == 0xE2 && length > 12 && data[0] == (byte)'M' && data[1] == (byte)'P' && data[2] == (byte)'F' && data[3] == 0)
            {
                readMpf(data + 4, length - 4);
                return;
            }
            if (marker == 0xED && length > 14)
            {
                readIptc(data, length);
            }
        }

        private ushort u16(byte* p)
        {
            return be ? (ushort)(p[0] << 8 | p[1]) : (ushort)(p[1] << 8 | p[0]);
        }

        private uint u32(byte* p)
        {
            return be ? (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]) : (uint)(p[3] << 24 | p[2] << 16 | p[1] << 8 | p[0]);
        }

        /// <summary>The TIFF structure of an APP1 Exif segment: IFD0 and the Exif IFD.</summary>
        private void readExif(byte* tiff, int length)
        {
            if (length < 8 || !(tiff[0] == (byte)'M' && tiff[1] == (byte)'M' || tiff[0] == (byte)'I' && tiff[1] == (byte)'I'))
            {
                return;
            }
            be = tiff[0] == (byte)'M';
            uint ifd0 = u32(tiff + 4);
            uint exifIfd = readIfd(tiff, length, ifd0);
            if (exifIfd != 0U)
            {
                readIfd(tiff, length, exifIfd);
            }
        }

        /// <summary>Reads the tags of one IFD; returns the Exif IFD offset when it holds one.</summary>
        private uint readIfd(byte* tiff, int length, uint offset)
        {
            if (offset < 8U || offset + 2U > (uint)length)
            {
                return 0U;
            }
            int count = u16(tiff + offset);
            uint exif = 0U;
            for (int i = 0; i < count; i++)
            {
                uint entry = offset + 2U + (uint)i * 12U;
                if (entry + 12U > (uint)length)
                {
                    break;
                }
                ushort tag = u16(tiff + entry);
                ushort type = u16(tiff + entry + 2);
                uint n = u32(tiff + entry + 4);
                if (tag == 0x8769)
                {
                    exif = u32(tiff + entry + 8);
                    continue;
                }
                if (type != 2 || n == 0U)
                {
                    continue;
                }
                uint at = n <= 4U ? entry + 8U : u32(tiff + entry + 8);
                if (at + n > (uint)length)
                {
                    continue;
                }
                string text = Encoding.UTF8.GetString(tiff + at, (int)n).TrimEnd('\0', ' ');
                if (text.Length == 0)
                {
                    continue;
                }
                switch (tag)
                {
                    case 0x010E:
                        m_Description ??= text;
                        break;
                    case 0x010F:
                        m_Make ??= text;
                        break;
                    case 0x0110:
                        m_Model ??= text;
                        break;
                    case 0x0132:
                        m_DateTime ??= Labeling.getDateTimeFromString(text);
                        break;
                    case 0x013B:
                        m_Creator ??= text;
                        break;
                    case 0x010D:
                        m_DocumentName ??= text;
                        break;
                    case 0x9003:
                        m_DateTimeOriginal ??= Labeling.getDateTimeFromString(text);
                        break;
                    case 0x9004:
                        m_DateTimeDigitized ??= Labeling.getDateTimeFromString(text);
                        break;
                }
            }
            return exif;
        }

        /// <summary>The MP index of an APP2 MPF segment: how many images the file holds.</summary>
        private void readMpf(byte* tiff, int length)
        {
            if (length < 8 || !(tiff[0] == (byte)'M' && tiff[1] == (byte)'M' || tiff[0] == (byte)'I' && tiff[1] == (byte)'I'))
            {
                return;
            }
            bool saved = be;
            be = tiff[0] == (byte)'M';
            uint offset = u32(tiff + 4);
            if (offset + 2U <= (uint)length)
            {
                int count = u16(tiff + offset);
                for (int i = 0; i < count; i++)
                {
                    uint entry = offset + 2U + (uint)i * 12U;
                    if (entry + 12U > (uint)length)
                    {
                        break;
                    }
                    // MPF tag 0xB001: NumberOfImages.
                    if (u16(tiff + entry) == 0xB001)
                    {
                        mpoImages = (int)u32(tiff + entry + 8);
                        flagMPO = mpoImages > 1;
                        isBaselineMpFile = flagMPO;
                    }
                }
            }
            be = saved;
        }

        /// <summary>The IPTC records of a Photoshop APP13 segment (8BIM resource 0x0404).</summary>
        private void readIptc(byte* data, int length)
        {
            const string header = "Photoshop 3.0";
            for (int i = 0; i < header.Length; i++)
            {
                if (data[i] != (byte)header[i])
                {
                    return;
                }
            }
            int pos = header.Length + 1;
            Dictionary<ushort, object> meta = new Dictionary<ushort, object>();
            while (pos + 12 <= length)
            {
                if (data[pos] != (byte)'8' || data[pos + 1] != (byte)'B' || data[pos + 2] != (byte)'I' || data[pos + 3] != (byte)'M')
                {
                    break;
                }
                int id = data[pos + 4] << 8 | data[pos + 5];
                int nameLength = data[pos + 6];
                int namePadded = (nameLength + 2) & ~1;
                int sizeAt = pos + 6 + namePadded;
                if (sizeAt + 4 > length)
                {
                    break;
                }
                int resSize = data[sizeAt] << 24 | data[sizeAt + 1] << 16 | data[sizeAt + 2] << 8 | data[sizeAt + 3];
                int resAt = sizeAt + 4;
                if (resSize < 0 || resAt + resSize > length)
                {
                    break;
                }
                if (id == 0x0404)
                {
                    int r = resAt;
                    while (r + 5 <= resAt + resSize && data[r] == 0x1C)
                    {
                        int record = data[r + 1];
                        int dataset = data[r + 2];
                        int n = data[r + 3] << 8 | data[r + 4];
                        if (r + 5 + n > resAt + resSize)
                        {
                            break;
                        }
                        // Keys as processIptcData reads them: dataset in the high byte, record in
                        // the low one (2:05 title is 0x0502).
                        ushort key = (ushort)(dataset << 8 | record);
                        meta[key] = Encoding.UTF8.GetString(data + r + 5, n);
                        r += 5 + n;
                    }
                }
                pos = resAt + ((resSize + 1) & ~1);
            }
            if (meta.Count > 0)
            {
                processIptcData(meta);
            }
        }
    }
}
