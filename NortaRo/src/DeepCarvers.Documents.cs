using System;
using System.Text;

namespace NortaRo
{
    /// <summary>EMF: the file size of its header record.</summary>
    internal partial class DeepEMF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 88 || buffer[0] != 1 || buffer[1] != 0 || buffer[2] != 0 || buffer[3] != 0 || !CarveView.starts(buffer + 40, 4, " EMF"))
            {
                return false;
            }
            uint length = (uint)(buffer[48] | buffer[49] << 8 | buffer[50] << 16 | buffer[51] << 24);
            uint headerSize = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
            if (headerSize < 88U || length <= headerSize)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "emf", "EMF Image - ");
        }
    }

    /// <summary>DPX: the file size of its header (either byte order).</summary>
    internal partial class DeepDPX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32)
            {
                return false;
            }
            bool be = CarveView.starts(buffer, size, "SDPX");
            if (!be && !CarveView.starts(buffer, size, "XPDS"))
            {
                return false;
            }
            uint offset = be ? (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]) : (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
            uint length = be ? (uint)(buffer[16] << 24 | buffer[17] << 16 | buffer[18] << 8 | buffer[19]) : (uint)(buffer[16] | buffer[17] << 8 | buffer[18] << 16 | buffer[19] << 24);
            if (offset < 768U || length <= offset)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "dpx", "DPX Image - ");
        }
    }

    /// <summary>CAF: its chunks (64-bit sizes) up to one that is none or has no stated size.</summary>
    internal partial class DeepCAF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, "caff") || buffer[4] != 0 || buffer[5] != 1 || !CarveView.starts(buffer + 8, 4, "desc"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 8UL;
            byte[] head = new byte[12];
            int chunks = 0;
            while (v.read(pos, head, 12))
            {
                for (int i = 0; i < 4; i++)
                {
                    if (head[i] < 0x20 || head[i] > 0x7E)
                    {
                        return chunks > 0 && CarveView.emit(this, nblock, pos, "caf", "CAF Audio - ");
                    }
                }
                ulong length = 0UL;
                for (int i = 4; i < 12; i++)
                {
                    length = length << 8 | head[i];
                }
                if (length == ulong.MaxValue)
                {
                    // An audio data chunk of unstated size runs to the end of the file.
                    return false;
                }
                pos += 12UL + length;
                chunks++;
            }
            return chunks > 0 && CarveView.emit(this, nblock, pos, "caf", "CAF Audio - ");
        }
    }

    /// <summary>MPEG transport streams: 188-byte packets (192 with a timecode) while their sync byte holds.</summary>
    internal partial class DeepM2TS
    {
        private const int checkedPackets = 16;

        /// <summary>
        /// Whether the first packets at buffer are those of a transport stream: each has the sync
        /// byte, no error flag, a valid adaptation field, and a continuity counter that counts on
        /// from the last packet of its PID (repeated PIDs are what a stream is made of); 192-byte
        /// packets also carry arrival time stamps that never go back.
        /// </summary>
        private static unsafe bool packetsHold(byte* buffer, int packet, int sync)
        {
            int[] lastCounter = new int[8192];
            Array.Fill(lastCounter, -1);
            int counted = 0;
            int broken = 0;
            uint lastStamp = 0U;
            for (int i = 0; i < checkedPackets; i++)
            {
                byte* p = buffer + i * packet + sync;
                if (p[0] != 0x47 || (p[1] & 0x80) != 0)
                {
                    return false;
                }
                int control = (p[3] >> 4) & 3;
                if (control == 0 || (control == 2 && p[4] != 183) || (control == 3 && p[4] > 182))
                {
                    return false;
                }
                if (sync == 4)
                {
                    uint stamp = (uint)((p[-4] & 0x3F) << 24 | p[-3] << 16 | p[-2] << 8 | p[-1]);
                    if (i > 0 && ((stamp - lastStamp) & 0x3FFFFFFFU) >= 0x20000000U)
                    {
                        return false;
                    }
                    lastStamp = stamp;
                }
                int pid = (p[1] & 0x1F) << 8 | p[2];
                if (pid == 0x1FFF || (control & 1) == 0)
                {
                    // Null packets and packets without payload keep no counter.
                    continue;
                }
                int counter = p[3] & 15;
                bool discontinuity = (control & 2) != 0 && p[4] > 0 && (p[5] & 0x80) != 0;
                if (lastCounter[pid] >= 0 && !discontinuity)
                {
                    counted++;
                    if (counter != ((lastCounter[pid] + 1) & 15) && counter != lastCounter[pid])
                    {
                        broken++;
                    }
                }
                lastCounter[pid] = counter;
            }
            return counted >= 4 && broken <= 1;
        }

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            int packet;
            int sync;
            if (size >= 192 * checkedPackets && buffer[4] == 0x47 && buffer[196] == 0x47 && packetsHold(buffer, 192, 4))
            {
                packet = 192;
                sync = 4;
            }
            else if (size >= 188 * checkedPackets && buffer[0] == 0x47 && buffer[188] == 0x47 && packetsHold(buffer, 188, 0))
            {
                packet = 188;
                sync = 0;
            }
            else
            {
                return false;
            }
            string ext = packet == 192 ? (searchM2TS ? "m2ts" : null) : (searchTS ? "ts" : searchM2T ? "m2t" : null);
            if (ext == null)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0UL;
            byte[] chunk = new byte[packet * 256];
            while (true)
            {
                int n = chunk.Length;
                while (n >= packet && !v.read(pos, chunk, n))
                {
                    n = n / 2 / packet * packet;
                }
                if (n < packet)
                {
                    break;
                }
                int done = 0;
                while (done + packet <= n && chunk[done + sync] == 0x47)
                {
                    done += packet;
                }
                pos += (ulong)done;
                if (done < n)
                {
                    break;
                }
            }
            return pos >= (ulong)(packet * 4) && CarveView.emit(this, nblock, pos, ext, "MPEG-TS Video - ");
        }
    }

    /// <summary>STL: binary (header, triangle count, 50 bytes a triangle) or ASCII (solid ... endsolid).</summary>
    internal partial class DeepSTL
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 100 || !CarveView.starts(buffer, size, "solid "))
            {
                return false;
            }
            string head = Encoding.ASCII.GetString(buffer, Math.Min(size, 512));
            if (head.Contains("facet normal", StringComparison.Ordinal))
            {
                CarveView v = new CarveView(this, nblock, buffer, size);
                if (!v.textUntil("endsolid", out ulong end, out ulong pos, out int n))
                {
                    return false;
                }
                // The rest of the endsolid line.
                byte[] one = new byte[1];
                while (v.read(end, one, 1) && one[0] != (byte)'\n' && one[0] != 0 && end - pos < 1024UL + (ulong)n)
                {
                    end++;
                }
                if (one[0] == (byte)'\n')
                {
                    end++;
                }
                return CarveView.emit(this, nblock, end, "stl", "STL Model - ");
            }
            uint triangles = (uint)(buffer[80] | buffer[81] << 8 | buffer[82] << 16 | buffer[83] << 24);
            if (triangles == 0U || triangles > 100000000U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, 84UL + triangles * 50UL, "stl", "STL Model - ");
        }
    }

    /// <summary>Binary PPM/PGM/PBM: the header and width x height samples.</summary>
    internal partial class DeepPPM
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != (byte)'P' || buffer[1] < (byte)'4' || buffer[1] > (byte)'6' || !(buffer[2] == (byte)'\n' || buffer[2] == (byte)' ' || buffer[2] == (byte)'\r' || buffer[2] == (byte)'\t'))
            {
                return false;
            }
            int kind = buffer[1] - (byte)'0';
            int pos = 2;
            ulong[] numbers = new ulong[3];
            int wanted = kind == 4 ? 2 : 3;
            for (int n = 0; n < wanted; n++)
            {
                while (pos < size && (buffer[pos] == (byte)' ' || buffer[pos] == (byte)'\n' || buffer[pos] == (byte)'\r' || buffer[pos] == (byte)'\t' || buffer[pos] == (byte)'#'))
                {
                    if (buffer[pos] == (byte)'#')
                    {
                        while (pos < size && buffer[pos] != (byte)'\n')
                        {
                            pos++;
                        }
                    }
                    pos++;
                }
                int digits = 0;
                while (pos < size && buffer[pos] >= (byte)'0' && buffer[pos] <= (byte)'9' && digits < 9)
                {
                    numbers[n] = numbers[n] * 10UL + (ulong)(buffer[pos] - (byte)'0');
                    pos++;
                    digits++;
                }
                if (digits == 0 || numbers[n] == 0UL)
                {
                    return false;
                }
            }
            if (pos >= size || !(buffer[pos] == (byte)'\n' || buffer[pos] == (byte)' ' || buffer[pos] == (byte)'\r' || buffer[pos] == (byte)'\t'))
            {
                return false;
            }
            pos++;
            ulong width = numbers[0];
            ulong height = numbers[1];
            ulong sample = kind == 4 ? 0UL : (numbers[2] > 255UL ? 2UL : 1UL);
            ulong data = kind == 4 ? (width + 7UL) / 8UL * height : width * height * sample * (kind == 6 ? 3UL : 1UL);
            string ext = kind == 4 ? "pbm" : kind == 5 ? "pgm" : "ppm";
            return CarveView.emit(this, nblock, (ulong)pos + data, ext, ext.ToUpperInvariant() + " Image - ");
        }
    }

    /// <summary>Outlook PST/OST: the end-of-file offset its header stores.</summary>
    internal partial class DeepPST
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 0x200 || !CarveView.starts(buffer, size, "!BDN"))
            {
                return false;
            }
            ushort version = (ushort)(buffer[10] | buffer[11] << 8);
            ulong end;
            if (version == 14 || version == 15)
            {
                end = (ulong)(buffer[0xA8] | buffer[0xA9] << 8 | buffer[0xAA] << 16 | buffer[0xAB] << 24);
            }
            else if (version >= 23)
            {
                end = 0UL;
                for (int i = 7; i >= 0; i--)
                {
                    end = end << 8 | buffer[0xB8 + i];
                }
            }
            else
            {
                return false;
            }
            bool ost = CarveView.starts(buffer + 8, 2, "SO");
            if (end < 0x4400UL)
            {
                return false;
            }
            return CarveView.emit(this, nblock, end, ost ? "ost" : "pst", ost ? "OST Mailbox - " : "PST Mailbox - ");
        }
    }

    /// <summary>
    /// ICO/CUR: a directory of a few images, each a BMP (BITMAPINFOHEADER) or a PNG; the images
    /// lie one after another from the end of the directory, and the file ends with the last.
    /// </summary>
    internal partial class DeepICO
    {
        // The PNG signature and the length and type of the IHDR chunk that follows it.
        private static readonly byte[] pngHead = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D, 0x49, 0x48, 0x44, 0x52 };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 22 || buffer[0] != 0 || buffer[1] != 0 || buffer[3] != 0 || (buffer[2] != 1 && buffer[2] != 2))
            {
                return false;
            }
            bool cursor = buffer[2] == 2;
            int count = buffer[4] | buffer[5] << 8;
            if (count == 0 || count > 64 || 6 + count * 16 > size)
            {
                return false;
            }
            uint directoryEnd = 6U + (uint)count * 16U;
            (uint offset, uint length)[] images = new (uint, uint)[count];
            for (int i = 0; i < count; i++)
            {
                byte* e = buffer + 6 + i * 16;
                uint planes = (uint)(e[4] | e[5] << 8);
                uint bits = (uint)(e[6] | e[7] << 8);
                // An icon's entry holds its planes (0 or 1) and colour depth; a cursor's holds the hotspot.
                if (e[3] != 0 || !cursor && (planes > 1U || bits != 0U && bits != 1U && bits != 4U && bits != 8U && bits != 16U && bits != 24U && bits != 32U))
                {
                    return false;
                }
                images[i] = ((uint)(e[12] | e[13] << 8 | e[14] << 16 | e[15] << 24), (uint)(e[8] | e[9] << 8 | e[10] << 16 | e[11] << 24));
                if (images[i].length < 40U || images[i].length > 16U << 20 || images[i].offset < directoryEnd || images[i].offset > 64U << 20)
                {
                    return false;
                }
            }
            Array.Sort(images);
            if (images[0].offset != directoryEnd)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] head = new byte[24];
            ulong end = directoryEnd;
            foreach ((uint offset, uint length) in images)
            {
                if (offset < end || !v.read(offset, head, head.Length))
                {
                    return false;
                }
                uint w;
                uint h;
                if (new ReadOnlySpan<byte>(head, 0, pngHead.Length).SequenceEqual(pngHead))
                {
                    w = (uint)(head[16] << 24 | head[17] << 16 | head[18] << 8 | head[19]);
                    h = (uint)(head[20] << 24 | head[21] << 16 | head[22] << 8 | head[23]);
                }
                else
                {
                    uint headerSize = (uint)(head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24);
                    w = (uint)(head[4] | head[5] << 8 | head[6] << 16 | head[7] << 24);
                    // The height counts the colour rows and the AND mask: twice the image's.
                    h = (uint)(head[8] | head[9] << 8 | head[10] << 16 | head[11] << 24);
                    uint planes = (uint)(head[12] | head[13] << 8);
                    uint bits = (uint)(head[14] | head[15] << 8);
                    if (headerSize != 40U || planes != 1U || bits != 1U && bits != 4U && bits != 8U && bits != 16U && bits != 24U && bits != 32U)
                    {
                        return false;
                    }
                }
                // A palette and four bytes per pixel at most (with an AND mask well under that).
                if (w == 0U || h == 0U || w > 4096U || h > 8192U || length > 1064UL + (ulong)w * h * 5UL)
                {
                    return false;
                }
                end = (ulong)offset + length;
            }
            return CarveView.emit(this, nblock, end, cursor ? "cur" : "ico", cursor ? "Cursor - " : "Icon - ");
        }
    }

    /// <summary>VirtualBox VDI: the data offset plus the allocated blocks.</summary>
    internal partial class DeepVDI
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 0x190 || buffer[0x40] != 0x7F || buffer[0x41] != 0x10 || buffer[0x42] != 0xDA || buffer[0x43] != 0xBE)
            {
                return false;
            }
            uint dataOffset = (uint)(buffer[0x158] | buffer[0x159] << 8 | buffer[0x15A] << 16 | buffer[0x15B] << 24);
            uint blockSize = (uint)(buffer[0x178] | buffer[0x179] << 8 | buffer[0x17A] << 16 | buffer[0x17B] << 24);
            uint allocated = (uint)(buffer[0x184] | buffer[0x185] << 8 | buffer[0x186] << 16 | buffer[0x187] << 24);
            if (dataOffset < 0x190U || blockSize == 0U || (blockSize & (blockSize - 1U)) != 0U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, dataOffset + (ulong)allocated * blockSize, "vdi", "VDI Disk Image - ");
        }
    }

    /// <summary>GEDCOM: the text from "0 HEAD" to the "0 TRLR" line.</summary>
    internal partial class DeepGED
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            int skip = size >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF ? 3 : 0;
            if (size < 32 || !CarveView.starts(buffer + skip, size - skip, "0 HEAD"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            if (!v.textUntil("0 TRLR", out ulong end, out _, out _))
            {
                return false;
            }
            byte[] tail = new byte[2];
            if (v.read(end, tail, 2))
            {
                end += tail[0] == (byte)'\r' ? (tail[1] == (byte)'\n' ? 2UL : 1UL) : tail[0] == (byte)'\n' ? 1UL : 0UL;
            }
            return CarveView.emit(this, nblock, end, "ged", "GEDCOM - ");
        }
    }

    /// <summary>
    /// PDF: up to the "%%EOF" after which no incremental update follows.
    /// </summary>
    internal partial class DeepPDF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "%PDF-1.") && !CarveView.starts(buffer, size, "%PDF-2."))
            {
                return false;
            }
            string head = Encoding.Latin1.GetString(buffer, Math.Min(size, 4096));
            bool ai = head.Contains("Adobe Illustrator", StringComparison.Ordinal) || head.Contains("<</Illustrator", StringComparison.Ordinal);
            if (ai ? !searchAI && !searchPDF : !searchPDF)
            {
                return false;
            }
            pdfVer = head.Substring(5, 3);
            isLinearized = head.Contains("/Linearized", StringComparison.Ordinal);
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[256 * 1024];
            byte[] mark = Encoding.ASCII.GetBytes("%%EOF");
            ulong pos = 0UL;
            ulong lastEnd = 0UL;
            int matched = 0;
            while (pos < 4UL << 30)
            {
                int n = chunk.Length;
                while (n > 0 && !v.read(pos, chunk, n))
                {
                    n >>= 1;
                }
                if (n == 0)
                {
                    break;
                }
                for (int i = 0; i < n; i++)
                {
                    byte b = chunk[i];
                    matched = b == mark[matched] ? matched + 1 : (b == mark[0] ? 1 : 0);
                    if (matched != mark.Length)
                    {
                        continue;
                    }
                    matched = 0;
                    ulong end = pos + (ulong)i + 1UL;
                    byte[] tail = new byte[64];
                    int got = v.read(end, tail, 64) ? 64 : 0;
                    int t = 0;
                    while (t < got && (tail[t] == (byte)'\r' || tail[t] == (byte)'\n'))
                    {
                        t++;
                    }
                    lastEnd = end + (ulong)t;
                    // An update goes on with objects ("12 0 obj"), a cross-reference table or a
                    // comment; anything else ends the file.
                    int s = t;
                    while (s < got && (tail[s] == (byte)' ' || tail[s] == (byte)'\t'))
                    {
                        s++;
                    }
                    bool more = s < got && (tail[s] >= (byte)'0' && tail[s] <= (byte)'9' || tail[s] == (byte)'x' && s + 3 < got && tail[s + 1] == (byte)'r' || tail[s] == (byte)'%' && s + 1 < got && tail[s + 1] != (byte)'%');
                    if (!more)
                    {
                        isAI = ai;
                        return CarveView.emit(this, nblock, lastEnd, ai && searchAI ? "ai" : "pdf", ai && searchAI ? "Adobe Illustrator - " : "PDF Document - ");
                    }
                }
                pos += (ulong)n;
            }
            return lastEnd != 0UL && CarveView.emit(this, nblock, lastEnd, "pdf", "PDF Document - ", d => d.badFileDataIntegrity = true);
        }
    }

    /// <summary>
    /// OLE compound files (DOC, XLS, PPT, MSG and the rest): the last sector the FAT uses; the
    /// root's streams tell the type.
    /// </summary>
    internal partial class DeepDOC
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || buffer[0] != 0xD0 || buffer[1] != 0xCF || buffer[2] != 0x11 || buffer[3] != 0xE0 || buffer[4] != 0xA1 || buffer[5] != 0xB1 || buffer[6] != 0x1A || buffer[7] != 0xE1)
            {
                return false;
            }
            int shift = buffer[0x1E] | buffer[0x1F] << 8;
            if (shift != 9 && shift != 12)
            {
                return false;
            }
            ulong sector = 1UL << shift;
            CarveView v = new CarveView(this, nblock, buffer, size);
            uint fatSectors = (uint)(buffer[0x2C] | buffer[0x2D] << 8 | buffer[0x2E] << 16 | buffer[0x2F] << 24);
            uint directory = (uint)(buffer[0x30] | buffer[0x31] << 8 | buffer[0x32] << 16 | buffer[0x33] << 24);
            uint difat = (uint)(buffer[0x44] | buffer[0x45] << 8 | buffer[0x46] << 16 | buffer[0x47] << 24);
            if (fatSectors == 0U || fatSectors > 1U << 20)
            {
                return false;
            }
            // The FAT's sectors: 109 in the header, the rest in the DIFAT chain.
            uint[] fat = new uint[fatSectors];
            int known = 0;
            for (int i = 0; i < 109 && known < fatSectors; i++)
            {
                fat[known++] = (uint)(buffer[0x4C + i * 4] | buffer[0x4D + i * 4] << 8 | buffer[0x4E + i * 4] << 16 | buffer[0x4F + i * 4] << 24);
            }
            ulong last = 0UL;
            int perSector = (int)(sector / 4UL);
            byte[] data = new byte[sector];
            while (known < fatSectors && difat < 0xFFFFFFFAU)
            {
                last = Math.Max(last, difat);
                if (!v.read((difat + 1UL) * sector, data, data.Length))
                {
                    return false;
                }
                for (int i = 0; i < perSector - 1 && known < fatSectors; i++)
                {
                    fat[known++] = BitConverter.ToUInt32(data, i * 4);
                }
                difat = BitConverter.ToUInt32(data, (perSector - 1) * 4);
            }
            for (int f = 0; f < known; f++)
            {
                if (fat[f] >= 0xFFFFFFFAU || !v.read((fat[f] + 1UL) * sector, data, data.Length))
                {
                    return false;
                }
                last = Math.Max(last, fat[f]);
                for (int i = perSector - 1; i >= 0; i--)
                {
                    if (BitConverter.ToUInt32(data, i * 4) != 0xFFFFFFFFU)
                    {
                        last = Math.Max(last, (ulong)f * (ulong)perSector + (ulong)i);
                        break;
                    }
                }
            }
            string ext = kindOf(v, directory, sector);
            if (ext == null)
            {
                return false;
            }
            return CarveView.emit(this, nblock, (last + 2UL) * sector, ext, ext.ToUpperInvariant() + " Document - ");
        }

        /// <summary>The extension by the streams of the first directory sector.</summary>
        private string kindOf(CarveView v, uint directory, ulong sector)
        {
            byte[] dir = new byte[sector];
            string names = "";
            if (directory < 0xFFFFFFFAU && v.read((directory + 1UL) * sector, dir, dir.Length))
            {
                StringBuilder all = new StringBuilder();
                for (int e = 0; e + 128 <= dir.Length; e += 128)
                {
                    int length = dir[e + 64] | dir[e + 65] << 8;
                    if (length >= 2 && length <= 64)
                    {
                        all.Append(Encoding.Unicode.GetString(dir, e, length - 2)).Append('|');
                    }
                }
                names = all.ToString();
            }
            if (names.Contains("|WordDocument|", StringComparison.Ordinal) || names.Contains("WordDocument|", StringComparison.Ordinal))
            {
                return searchDOC ? "doc" : null;
            }
            if (names.Contains("Workbook|", StringComparison.Ordinal) || names.Contains("|Book|", StringComparison.Ordinal))
            {
                return searchXLS ? "xls" : null;
            }
            if (names.Contains("PowerPoint Document|", StringComparison.Ordinal))
            {
                return searchPPT ? "ppt" : null;
            }
            if (names.Contains("__substg1.0_", StringComparison.Ordinal) || names.Contains("__nameid_version1.0", StringComparison.Ordinal))
            {
                return searchMSG ? "msg" : null;
            }
            if (names.Contains("Quill|", StringComparison.Ordinal) || names.Contains("Contents|", StringComparison.Ordinal) && names.Contains("Envelope", StringComparison.Ordinal))
            {
                return searchPUB ? "pub" : null;
            }
            return searchCFB ? "cfb" : null;
        }
    }
}
