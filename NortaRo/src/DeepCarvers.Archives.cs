using System;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// RAR: the chain of blocks (RAR 1.5-4: 7-byte headers with their data sizes; RAR 5:
    /// CRC, vint sizes and flags) up to the end-of-archive block.
    /// </summary>
    internal partial class DeepRAR
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, "Rar!\x1a\x07"))
            {
                return false;
            }
            bool v5 = buffer[6] == 1 && buffer[7] == 0;
            if (!v5 && buffer[6] != 0)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong end = v5 ? walk5(v) : walk4(v);
            if (end == 0UL)
            {
                return false;
            }
            m_isV5 = v5;
            return CarveView.emit(this, nblock, end, "rar", "RAR Archive - ");
        }

        private ulong walk4(CarveView v)
        {
            ulong pos = 7UL;
            byte[] h = new byte[11];
            for (int n = 0; n < 10000000; n++)
            {
                if (!v.read(pos, h, 7))
                {
                    return 0UL;
                }
                byte type = h[2];
                uint flags = (uint)(h[3] | h[4] << 8);
                uint headSize = (uint)(h[5] | h[6] << 8);
                if (type < 0x72 || type > 0x7B || headSize < 7U)
                {
                    return 0UL;
                }
                ulong add = 0UL;
                if ((flags & 0x8000U) != 0U || type == 0x74 || type == 0x7A)
                {
                    if (!v.le32(pos + 7UL, out uint packed))
                    {
                        return 0UL;
                    }
                    add = packed;
                    // LHD_LARGE: the high 32 bits of the packed size.
                    if (type == 0x74 && (flags & 0x100U) != 0U && v.le32(pos + 32UL, out uint high))
                    {
                        add |= (ulong)high << 32;
                    }
                }
                if (type == 0x73)
                {
                    m_isEncrypted = (flags & 0x80U) != 0U;
                    m_isVolume = (flags & 0x01U) != 0U;
                    m_isMainHeadPresent = true;
                }
                pos += headSize + add;
                if (type == 0x7B)
                {
                    return pos;
                }
            }
            return 0UL;
        }

        private static bool vint(CarveView v, ref ulong pos, out ulong value)
        {
            value = 0UL;
            for (int shift = 0; shift < 64; shift += 7)
            {
                if (!v.u8(pos, out uint b))
                {
                    return false;
                }
                pos++;
                value |= (ulong)(b & 0x7FU) << shift;
                if ((b & 0x80U) == 0U)
                {
                    return true;
                }
            }
            return false;
        }

        private ulong walk5(CarveView v)
        {
            ulong pos = 8UL;
            for (int n = 0; n < 10000000; n++)
            {
                ulong at = pos + 4UL;
                if (!vint(v, ref at, out ulong headSize) || headSize == 0UL || headSize > 2UL << 20)
                {
                    return 0UL;
                }
                ulong headStart = at;
                if (!vint(v, ref at, out ulong type) || !vint(v, ref at, out ulong flags))
                {
                    return 0UL;
                }
                if (type == 0UL || type > 5UL)
                {
                    return 0UL;
                }
                ulong data = 0UL;
                if ((flags & 1UL) != 0UL && !vint(v, ref at, out ulong extra))
                {
                    return 0UL;
                }
                if ((flags & 2UL) != 0UL && !vint(v, ref at, out data))
                {
                    return 0UL;
                }
                if (type == 4UL)
                {
                    m_isEncrypted = true;
                }
                pos = headStart + headSize + data;
                if (type == 5UL)
                {
                    return pos;
                }
            }
            return 0UL;
        }
    }

    /// <summary>
    /// XZ: the stream footer (CRC32, backward size, the header's flags, "YZ") that follows the
    /// stream's index.
    /// </summary>
    internal partial class DeepXZ
    {
        private static readonly uint[] crcTable = makeTable();

        private static uint[] makeTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0U; i < 256U; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1U) != 0U ? 0xEDB88320U ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        private static uint crc32(byte[] b, int at, int length)
        {
            uint c = 0xFFFFFFFFU;
            for (int i = at; i < at + length; i++)
            {
                c = crcTable[(c ^ b[i]) & 0xFF] ^ (c >> 8);
            }
            return c ^ 0xFFFFFFFFU;
        }

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != 0xFD || !CarveView.starts(buffer + 1, 5, "7zXZ\0") || buffer[6] != 0)
            {
                return false;
            }
            byte flags = buffer[7];
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[256 * 1024];
            ulong pos = 12UL;
            while (pos < 1UL << 36)
            {
                int n = chunk.Length;
                while (n >= 12 && !v.read(pos, chunk, n))
                {
                    n >>= 1;
                }
                if (n < 12)
                {
                    return false;
                }
                // Footers lie on 4-byte boundaries of the stream.
                for (int i = 0; i + 12 <= n; i += 4)
                {
                    if (chunk[i + 10] == (byte)'Y' && chunk[i + 11] == (byte)'Z' && chunk[i + 8] == 0 && chunk[i + 9] == flags && crc32(chunk, i + 4, 6) == BitConverter.ToUInt32(chunk, i))
                    {
                        return CarveView.emit(this, nblock, pos + (ulong)i + 12UL, "xz", "XZ Archive - ");
                    }
                }
                pos += (ulong)(n - 8) & ~3UL;
            }
            return false;
        }
    }

    /// <summary>ASF (WMV/WMA): its top-level objects (GUID, 64-bit size) while they are known ones.</summary>
    internal partial class DeepASF
    {
        private static readonly Guid headerObject = new Guid("75B22630-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid dataObject = new Guid("75B22636-668E-11CF-A6D9-00AA0062CE6C");
        private static readonly Guid simpleIndex = new Guid("33000890-E5B1-11CF-89F4-00A0C90349CB");
        private static readonly Guid index = new Guid("D6E229D3-35DA-11D1-9034-00A0C90349BE");
        private static readonly Guid mediaIndex = new Guid("FEB103F8-12AD-4C64-840F-2A1D2F7AD48C");
        private static readonly Guid timecodeIndex = new Guid("3CB73FD0-0C4A-4803-953D-EDF7B6228F0C");
        private static readonly Guid videoMedia = new Guid("BC19EFC0-5B4D-11CF-A8FD-00805F5C442B");

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || new Guid(new ReadOnlySpan<byte>(buffer, 16)) != headerObject)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] head = new byte[24];
            ulong pos = 0UL;
            bool data = false;
            while (v.read(pos, head, 24))
            {
                Guid id = new Guid(new ReadOnlySpan<byte>(head, 0, 16));
                ulong length = BitConverter.ToUInt64(head, 16);
                if (length < 24UL || !(id == headerObject && pos == 0UL || id == dataObject || id == simpleIndex || id == index || id == mediaIndex || id == timecodeIndex))
                {
                    break;
                }
                data |= id == dataObject;
                pos += length;
            }
            if (!data)
            {
                return false;
            }
            // A video stream properties object in the header makes it a WMV.
            byte[] header = new byte[(int)Math.Min((ulong)Math.Min(size, 65536), pos)];
            v.read(0UL, header, header.Length);
            bool video = false;
            byte[] guid = videoMedia.ToByteArray();
            for (int i = 0; i + 16 <= header.Length && !video; i++)
            {
                video = new ReadOnlySpan<byte>(header, i, 16).SequenceEqual(guid);
            }
            string ext = video ? (searchWMV ? "wmv" : null) : (searchWMA ? "wma" : searchASF ? "asf" : null);
            if (ext == null)
            {
                return false;
            }
            isWMV = video;
            isWMA = !video;
            return CarveView.emit(this, nblock, pos, ext, video ? "WMV Video - " : "WMA Audio - ");
        }
    }

    /// <summary>
    /// Windows shortcuts: the header, the ID list, the link info, the strings its flags name and
    /// the extra data blocks up to the terminal block.
    /// </summary>
    internal partial class DeepLNK
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            // HeaderSize 0x4C and the shell link CLSID 00021401-0000-0000-C000-000000000046.
            if (size < 0x4C || buffer[0] != 0x4C || buffer[1] != 0 || buffer[2] != 0 || buffer[3] != 0 || buffer[4] != 0x01 || buffer[5] != 0x14 || buffer[6] != 0x02 || buffer[7] != 0 || buffer[12] != 0xC0 || buffer[19] != 0x46)
            {
                return false;
            }
            uint flags = (uint)(buffer[20] | buffer[21] << 8 | buffer[22] << 16 | buffer[23] << 24);
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0x4CUL;
            if ((flags & 0x01U) != 0U)
            {
                if (!v.le16(pos, out uint idList))
                {
                    return false;
                }
                pos += 2UL + idList;
            }
            if ((flags & 0x02U) != 0U)
            {
                if (!v.le32(pos, out uint info) || info < 0x1CU)
                {
                    return false;
                }
                pos += info;
            }
            bool unicode = (flags & 0x80U) != 0U;
            // Name, relative path, working directory, arguments, icon location.
            for (int bit = 2; bit <= 6; bit++)
            {
                if ((flags & (1U << bit)) != 0U)
                {
                    if (!v.le16(pos, out uint chars))
                    {
                        return false;
                    }
                    pos += 2UL + chars * (unicode ? 2UL : 1UL);
                }
            }
            for (int n = 0; n < 64; n++)
            {
                if (!v.le32(pos, out uint block))
                {
                    return false;
                }
                if (block < 4U)
                {
                    return CarveView.emit(this, nblock, pos + 4UL, "lnk", "Shortcut - ");
                }
                pos += block;
            }
            return false;
        }
    }

    /// <summary>DV: 120000-byte (NTSC) or 144000-byte (PAL) frames while their DIF header holds.</summary>
    internal partial class DeepDV
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            // A header DIF block: section type 0 at sequence 0, then the DSF bit for 525/625 lines.
            if (size < 480 || (buffer[0] & 0xE0) != 0 || (buffer[1] & 0xF0) != 0 || buffer[2] != 0)
            {
                return false;
            }
            bool pal = (buffer[3] & 0x80) != 0;
            ulong frame = pal ? 144000UL : 120000UL;
            // The next DIF blocks are subcode (0x3F) and VAUX sections.
            // Each block's ID carries the three reserved bits set.
            if ((buffer[80] & 0xE0) != 0x20 || (buffer[240] & 0xE0) != 0x40 || (buffer[1] & 0x07) != 0x07 || (buffer[81] & 0x07) != 0x07 || (buffer[241] & 0x07) != 0x07)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[4];
            ulong frames = 0UL;
            while (v.read(frames * frame, h, 4) && (h[0] & 0xE0) == 0 && (h[1] & 0xF0) == 0 && h[2] == 0 && ((h[3] & 0x80) != 0) == pal)
            {
                frames++;
            }
            return frames > 1UL && CarveView.emit(this, nblock, frames * frame, "dv", "DV Video - ");
        }
    }

    /// <summary>Password Safe v3: up to its EOF marker and the HMAC after it.</summary>
    internal partial class DeepPSAFE3
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 152 || !CarveView.starts(buffer, size, "PWS3"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[64 * 1024];
            byte[] mark = Encoding.ASCII.GetBytes("PWS3-EOFPWS3-EOF");
            ulong pos = 152UL;
            while (pos < 1UL << 30)
            {
                int n = chunk.Length;
                while (n >= 16 && !v.read(pos, chunk, n))
                {
                    n >>= 1;
                }
                if (n < 16)
                {
                    return false;
                }
                // Records are 16-byte blocks from offset 152.
                for (int i = 0; i + 16 <= n; i += 16)
                {
                    if (new ReadOnlySpan<byte>(chunk, i, 16).SequenceEqual(mark))
                    {
                        return CarveView.emit(this, nblock, pos + (ulong)i + 16UL + 32UL, "psafe3", "Password Safe - ");
                    }
                }
                pos += (ulong)(n & ~15);
            }
            return false;
        }
    }

    /// <summary>FL Studio projects: the FLhd chunk and the FLdt chunk after it.</summary>
    internal partial class DeepFLP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 22 || !CarveView.starts(buffer, size, "FLhd\x06\0\0\0") || !CarveView.starts(buffer + 14, 4, "FLdt"))
            {
                return false;
            }
            uint length = (uint)(buffer[18] | buffer[19] << 8 | buffer[20] << 16 | buffer[21] << 24);
            return CarveView.emit(this, nblock, 22UL + length, "flp", "FL Studio Project - ");
        }
    }

    /// <summary>Magic Lantern video: blocks (type, size) from the MLVI header while their types are known.</summary>
    internal partial class DeepMLV
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 52 || !CarveView.starts(buffer, size, "MLVI"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[8];
            ulong pos = 0UL;
            int blocks = 0;
            while (v.read(pos, h, 8))
            {
                bool letters = true;
                for (int i = 0; i < 4; i++)
                {
                    letters &= h[i] >= (byte)'A' && h[i] <= (byte)'Z' || h[i] >= (byte)'0' && h[i] <= (byte)'9';
                }
                uint length = BitConverter.ToUInt32(h, 4);
                if (!letters || length < 8U)
                {
                    break;
                }
                pos += length;
                blocks++;
            }
            return blocks > 1 && CarveView.emit(this, nblock, pos, "mlv", "MLV Video - ");
        }
    }

    /// <summary>
    /// Photoshop PSD/PSB: the header, the color mode data, image resources and layer sections
    /// (each with its length), then the merged image data (raw, or RLE with its row byte counts).
    /// </summary>
    internal partial class DeepPSD
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, "8BPS") || buffer[4] != 0 || (buffer[5] != 1 && buffer[5] != 2))
            {
                return false;
            }
            bool psb = buffer[5] == 2;
            if (psb ? !searchPSB : !searchPSD)
            {
                return false;
            }
            uint channels = (uint)(buffer[12] << 8 | buffer[13]);
            uint height = (uint)(buffer[14] << 24 | buffer[15] << 16 | buffer[16] << 8 | buffer[17]);
            uint width = (uint)(buffer[18] << 24 | buffer[19] << 16 | buffer[20] << 8 | buffer[21]);
            uint depth = (uint)(buffer[22] << 8 | buffer[23]);
            if (channels == 0U || channels > 56U || height == 0U || width == 0U || !(depth == 1U || depth == 8U || depth == 16U || depth == 32U))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 26UL;
            // Color mode data and image resources: 4-byte lengths.
            for (int i = 0; i < 2; i++)
            {
                if (!v.be32(pos, out uint length))
                {
                    return false;
                }
                pos += 4UL + length;
            }
            // Layer and mask information: 4-byte length (8 in a PSB).
            ulong layers;
            if (psb)
            {
                if (!v.be32(pos, out uint high) || !v.be32(pos + 4UL, out uint low))
                {
                    return false;
                }
                layers = (ulong)high << 32 | low;
                pos += 8UL + layers;
            }
            else
            {
                if (!v.be32(pos, out uint length))
                {
                    return false;
                }
                pos += 4UL + length;
            }
            if (!v.be16(pos, out uint compression))
            {
                return false;
            }
            pos += 2UL;
            ulong rows = (ulong)height * channels;
            ulong rowBytes = ((ulong)width * depth + 7UL) / 8UL;
            if (compression == 0U)
            {
                pos += rows * rowBytes;
            }
            else if (compression == 1U)
            {
                int countSize = psb ? 4 : 2;
                byte[] counts = new byte[(int)Math.Min(rows * (ulong)countSize, 64UL << 20)];
                if ((ulong)counts.Length != rows * (ulong)countSize || !v.read(pos, counts, counts.Length))
                {
                    return false;
                }
                ulong total = 0UL;
                for (int i = 0; i < counts.Length; i += countSize)
                {
                    total += psb ? (ulong)(counts[i] << 24 | counts[i + 1] << 16 | counts[i + 2] << 8 | counts[i + 3]) : (ulong)(counts[i] << 8 | counts[i + 1]);
                }
                pos += (ulong)counts.Length + total;
            }
            else
            {
                return false;
            }
            isPSB = psb;
            return CarveView.emit(this, nblock, pos, psb ? "psb" : "psd", psb ? "PSB Image - " : "PSD Image - ");
        }
    }
}
