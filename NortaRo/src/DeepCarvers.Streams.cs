using System;
using System.Text;

namespace NortaRo
{
    /// <summary>Reads a file bit by bit (least significant first, as deflate packs them).</summary>
    internal sealed class CarveBits
    {
        private readonly CarveView view;
        private readonly byte[] chunk = new byte[64 * 1024];
        private ulong chunkStart;
        private int chunkLength;
        private ulong bytePos;
        private int bitPos;

        internal CarveBits(CarveView view, ulong start)
        {
            this.view = view;
            bytePos = start;
            chunkStart = ulong.MaxValue;
        }

        /// <summary>The byte after the last bit read (the next whole byte).</summary>
        internal ulong position
        {
            get { return bitPos == 0 ? bytePos : bytePos + 1UL; }
        }

        private bool load(ulong at)
        {
            if (chunkStart != ulong.MaxValue && at >= chunkStart && at < chunkStart + (ulong)chunkLength)
            {
                return true;
            }
            int n = chunk.Length;
            while (n > 0 && !view.read(at, chunk, n))
            {
                n >>= 1;
            }
            chunkStart = at;
            chunkLength = n;
            return n > 0;
        }

        internal bool bit(out int value)
        {
            value = 0;
            if (!load(bytePos))
            {
                return false;
            }
            value = (chunk[(int)(bytePos - chunkStart)] >> bitPos) & 1;
            if (++bitPos == 8)
            {
                bitPos = 0;
                bytePos++;
            }
            return true;
        }

        internal bool bits(int count, out int value)
        {
            value = 0;
            for (int i = 0; i < count; i++)
            {
                if (!bit(out int b))
                {
                    return false;
                }
                value |= b << i;
            }
            return true;
        }

        internal void alignToByte()
        {
            if (bitPos != 0)
            {
                bitPos = 0;
                bytePos++;
            }
        }

        internal void skipBytes(ulong count)
        {
            bytePos += count;
        }

        internal ulong bytePosition
        {
            get { return bytePos; }
        }
    }

    /// <summary>
    /// gzip: the header, then the deflate stream walked block by block (stored, fixed and dynamic
    /// Huffman codes are decoded only to skip them), then the CRC and size; members that follow
    /// one another belong to the same file.
    /// </summary>
    internal partial class DeepGZ
    {
        private static readonly int[] lengthBase = { 3, 4, 5, 6, 7, 8, 9, 10, 11, 13, 15, 17, 19, 23, 27, 31, 35, 43, 51, 59, 67, 83, 99, 115, 131, 163, 195, 227, 258 };
        private static readonly int[] lengthExtra = { 0, 0, 0, 0, 0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4, 5, 5, 5, 5, 0 };
        private static readonly int[] distExtra = { 0, 0, 0, 0, 1, 1, 2, 2, 3, 3, 4, 4, 5, 5, 6, 6, 7, 7, 8, 8, 9, 9, 10, 10, 11, 11, 12, 12, 13, 13 };
        private static readonly int[] codeOrder = { 16, 17, 18, 0, 8, 7, 9, 6, 10, 5, 11, 4, 12, 3, 13, 2, 14, 1, 15 };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 18 || buffer[0] != 0x1F || buffer[1] != 0x8B || buffer[2] != 8 || (buffer[3] & 0xE0) != 0)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0UL;
            int members = 0;
            byte[] h = new byte[10];
            while (v.read(pos, h, 10) && h[0] == 0x1F && h[1] == 0x8B && h[2] == 8 && (h[3] & 0xE0) == 0)
            {
                ulong end = member(v, pos, h[3]);
                if (end == 0UL)
                {
                    break;
                }
                pos = end;
                members++;
            }
            return members > 0 && CarveView.emit(this, nblock, pos, "gz", "GZIP Archive - ");
        }

        /// <summary>The end of the member at pos, or 0 when its data is not a deflate stream.</summary>
        internal static ulong member(CarveView v, ulong pos, byte flags)
        {
            ulong at = pos + 10UL;
            if ((flags & 4) != 0)
            {
                if (!v.le16(at, out uint extra))
                {
                    return 0UL;
                }
                at += 2UL + extra;
            }
            for (int bit = 3; bit <= 4; bit++)
            {
                if ((flags & (1 << bit)) != 0)
                {
                    // Zero-terminated name or comment.
                    uint c;
                    int n = 0;
                    do
                    {
                        if (!v.u8(at++, out c) || ++n > 65536)
                        {
                            return 0UL;
                        }
                    } while (c != 0U);
                }
            }
            if ((flags & 2) != 0)
            {
                at += 2UL;
            }
            CarveBits bits = new CarveBits(v, at);
            if (!inflateSkip(bits))
            {
                return 0UL;
            }
            return bits.position + 8UL;
        }

        private static bool inflateSkip(CarveBits bits)
        {
            for (int blocks = 0; blocks < 10000000; blocks++)
            {
                if (!bits.bit(out int final) || !bits.bits(2, out int type))
                {
                    return false;
                }
                if (type == 0)
                {
                    bits.alignToByte();
                    byte[] len = new byte[4];
                    ulong at = bits.bytePosition;
                    if (!bits.bits(16, out int length) || !bits.bits(16, out int inverse) || (length ^ 0xFFFF) != inverse)
                    {
                        return false;
                    }
                    bits.skipBytes((ulong)length);
                }
                else if (type == 1)
                {
                    int[] lit = new int[288];
                    for (int i = 0; i < 288; i++)
                    {
                        lit[i] = i < 144 ? 8 : i < 256 ? 9 : i < 280 ? 7 : 8;
                    }
                    int[] dist = new int[30];
                    Array.Fill(dist, 5);
                    if (!skipCodes(bits, new Huffman(lit), new Huffman(dist)))
                    {
                        return false;
                    }
                }
                else if (type == 2)
                {
                    if (!bits.bits(5, out int hlit) || !bits.bits(5, out int hdist) || !bits.bits(4, out int hclen))
                    {
                        return false;
                    }
                    int[] codeLengths = new int[19];
                    for (int i = 0; i < hclen + 4; i++)
                    {
                        if (!bits.bits(3, out codeLengths[codeOrder[i]]))
                        {
                            return false;
                        }
                    }
                    Huffman codes = new Huffman(codeLengths);
                    int[] lengths = new int[hlit + 257 + hdist + 1];
                    for (int i = 0; i < lengths.Length;)
                    {
                        int sym = codes.decode(bits);
                        if (sym < 0)
                        {
                            return false;
                        }
                        if (sym < 16)
                        {
                            lengths[i++] = sym;
                            continue;
                        }
                        int repeat;
                        int value = 0;
                        if (sym == 16)
                        {
                            if (i == 0 || !bits.bits(2, out repeat))
                            {
                                return false;
                            }
                            repeat += 3;
                            value = lengths[i - 1];
                        }
                        else if (sym == 17)
                        {
                            if (!bits.bits(3, out repeat))
                            {
                                return false;
                            }
                            repeat += 3;
                        }
                        else
                        {
                            if (!bits.bits(7, out repeat))
                            {
                                return false;
                            }
                            repeat += 11;
                        }
                        if (i + repeat > lengths.Length)
                        {
                            return false;
                        }
                        for (int r = 0; r < repeat; r++)
                        {
                            lengths[i++] = value;
                        }
                    }
                    int[] lit = new int[hlit + 257];
                    int[] dist = new int[hdist + 1];
                    Array.Copy(lengths, lit, lit.Length);
                    Array.Copy(lengths, lit.Length, dist, 0, dist.Length);
                    if (!skipCodes(bits, new Huffman(lit), new Huffman(dist)))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
                if (final == 1)
                {
                    bits.alignToByte();
                    return true;
                }
            }
            return false;
        }

        private static bool skipCodes(CarveBits bits, Huffman lit, Huffman dist)
        {
            while (true)
            {
                int sym = lit.decode(bits);
                if (sym < 0 || sym > 285)
                {
                    return false;
                }
                if (sym < 256)
                {
                    continue;
                }
                if (sym == 256)
                {
                    return true;
                }
                if (!bits.bits(lengthExtra[sym - 257], out _))
                {
                    return false;
                }
                int d = dist.decode(bits);
                if (d < 0 || d > 29 || !bits.bits(distExtra[d], out _))
                {
                    return false;
                }
            }
        }

        /// <summary>A canonical Huffman code from code lengths, decoded bit by bit.</summary>
        private sealed class Huffman
        {
            private readonly int[] counts = new int[16];
            private readonly int[] symbols;

            internal Huffman(int[] lengths)
            {
                symbols = new int[lengths.Length];
                foreach (int l in lengths)
                {
                    counts[l]++;
                }
                counts[0] = 0;
                int[] offsets = new int[16];
                for (int i = 1; i < 16; i++)
                {
                    offsets[i] = offsets[i - 1] + counts[i - 1];
                }
                for (int s = 0; s < lengths.Length; s++)
                {
                    if (lengths[s] != 0)
                    {
                        symbols[offsets[lengths[s]]++] = s;
                    }
                }
            }

            internal int decode(CarveBits bits)
            {
                int code = 0;
                int first = 0;
                int index = 0;
                for (int len = 1; len < 16; len++)
                {
                    if (!bits.bit(out int b))
                    {
                        return -1;
                    }
                    code |= b;
                    int count = counts[len];
                    if (code - count < first)
                    {
                        return symbols[index + (code - first)];
                    }
                    index += count;
                    first += count;
                    first <<= 1;
                    code <<= 1;
                }
                return -1;
            }
        }
    }

    /// <summary>
    /// FLAC: the metadata blocks, then the frames: each frame's header is checked (sync, CRC-8)
    /// and its end is where the CRC-16 over the frame comes out 0 and the next frame, or the end
    /// of the stream's samples, follows.
    /// </summary>
    internal partial class DeepFLAC
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 42 || !CarveView.starts(buffer, size, "fLaC") || (buffer[4] & 0x7F) != 0)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 4UL;
            byte[] h = new byte[4];
            ulong totalSamples = 0UL;
            for (int n = 0; n < 1024; n++)
            {
                if (!v.read(pos, h, 4))
                {
                    return false;
                }
                uint length = (uint)(h[1] << 16 | h[2] << 8 | h[3]);
                if (n == 0)
                {
                    byte[] info = new byte[34];
                    if (length != 34U || !v.read(pos + 4UL, info, 34))
                    {
                        return false;
                    }
                    totalSamples = (ulong)(info[13] & 0x0F) << 32 | (ulong)info[14] << 24 | (ulong)info[15] << 16 | (ulong)info[16] << 8 | info[17];
                }
                pos += 4UL + length;
                if ((h[0] & 0x80) != 0)
                {
                    break;
                }
            }
            byte[] chunk = new byte[64 * 1024];
            ulong samples = 0UL;
            int frames = 0;
            while (true)
            {
                if (!frameHeader(v, pos, out int blockSize))
                {
                    break;
                }
                // The frame's end: the CRC-16 (poly 0x8005) over the frame and its CRC is 0.
                ushort crc = 0;
                ulong end = 0UL;
                ulong p = pos;
                bool done = false;
                while (!done && p - pos < 16UL << 20)
                {
                    int n = chunk.Length;
                    while (n > 0 && !v.read(p, chunk, n))
                    {
                        n >>= 1;
                    }
                    if (n == 0)
                    {
                        break;
                    }
                    for (int i = 0; i < n; i++)
                    {
                        crc = (ushort)(crc << 8 ^ crc16Table[(crc >> 8) ^ chunk[i]]);
                        ulong at = p + (ulong)i + 1UL;
                        if (crc == 0 && at - pos > 6UL && (samples + (ulong)blockSize >= totalSamples && totalSamples != 0UL || frameHeader(v, at, out _)))
                        {
                            end = at;
                            done = true;
                            break;
                        }
                    }
                    p += (ulong)n;
                }
                if (end == 0UL)
                {
                    break;
                }
                pos = end;
                frames++;
                samples += (ulong)blockSize;
                if (totalSamples != 0UL && samples >= totalSamples)
                {
                    break;
                }
            }
            return frames > 0 && CarveView.emit(this, nblock, pos, "flac", "FLAC Audio - ");
        }

        private static readonly ushort[] crc16Table = makeCrc16();
        private static readonly byte[] crc8Table = makeCrc8();

        private static ushort[] makeCrc16()
        {
            ushort[] t = new ushort[256];
            for (int i = 0; i < 256; i++)
            {
                ushort c = (ushort)(i << 8);
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 0x8000) != 0 ? (ushort)(c << 1 ^ 0x8005) : (ushort)(c << 1);
                }
                t[i] = c;
            }
            return t;
        }

        private static byte[] makeCrc8()
        {
            byte[] t = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                byte c = (byte)i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 0x80) != 0 ? (byte)(c << 1 ^ 0x07) : (byte)(c << 1);
                }
                t[i] = c;
            }
            return t;
        }

        /// <summary>Whether a valid frame header (sync, codes, CRC-8) is at pos; its block size.</summary>
        private static bool frameHeader(CarveView v, ulong pos, out int blockSize)
        {
            blockSize = 0;
            byte[] h = new byte[16];
            if (!v.read(pos, h, 16) || h[0] != 0xFF || (h[1] & 0xFE) != 0xF8 || (h[3] & 1) != 0)
            {
                return false;
            }
            int blockCode = h[2] >> 4;
            int rateCode = h[2] & 0xF;
            if (blockCode == 0 || rateCode == 15 || (h[3] >> 4) > 10 || ((h[3] >> 1) & 7) == 3 || ((h[3] >> 1) & 7) == 7)
            {
                return false;
            }
            int at = 4;
            // The UTF-8 coded frame or sample number.
            byte lead = h[at];
            int extra = lead < 0x80 ? 0 : lead >= 0xFE ? 6 : lead >= 0xFC ? 5 : lead >= 0xF8 ? 4 : lead >= 0xF0 ? 3 : lead >= 0xE0 ? 2 : lead >= 0xC0 ? 1 : -1;
            if (extra < 0)
            {
                return false;
            }
            at += 1 + extra;
            if (blockCode == 6)
            {
                blockSize = h[at] + 1;
                at += 1;
            }
            else if (blockCode == 7)
            {
                blockSize = (h[at] << 8 | h[at + 1]) + 1;
                at += 2;
            }
            else
            {
                blockSize = blockCode == 1 ? 192 : blockCode <= 5 ? 576 << (blockCode - 2) : 256 << (blockCode - 8);
            }
            at += rateCode == 12 ? 1 : rateCode == 13 || rateCode == 14 ? 2 : 0;
            if (at >= 16)
            {
                return false;
            }
            byte crc = 0;
            for (int i = 0; i < at; i++)
            {
                crc = crc8Table[crc ^ h[i]];
            }
            return crc == h[at];
        }
    }

    /// <summary>Java keystores: the entries (keys with their chains, trusted certificates) and the SHA-1 after them.</summary>
    internal partial class DeepJKS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != 0xFE || buffer[1] != 0xED || buffer[2] != 0xFE || buffer[3] != 0xED)
            {
                return false;
            }
            uint version = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            uint count = (uint)(buffer[8] << 24 | buffer[9] << 16 | buffer[10] << 8 | buffer[11]);
            if (version < 1U || version > 2U || count > 100000U)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 12UL;
            for (uint e = 0U; e < count; e++)
            {
                if (!v.be32(pos, out uint tag) || !v.be16(pos + 4UL, out uint alias))
                {
                    return false;
                }
                pos += 6UL + alias + 8UL;
                if (tag == 1U)
                {
                    if (!v.be32(pos, out uint key) || !v.be32(pos + 4UL + key, out uint chain) || chain > 64U)
                    {
                        return false;
                    }
                    pos += 8UL + key;
                    for (uint c = 0U; c < chain; c++)
                    {
                        if (!skipCertificate(v, ref pos, version))
                        {
                            return false;
                        }
                    }
                }
                else if (tag == 2U)
                {
                    if (!skipCertificate(v, ref pos, version))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            return CarveView.emit(this, nblock, pos + 20UL, "jks", "Java KeyStore - ");
        }

        private static bool skipCertificate(CarveView v, ref ulong pos, uint version)
        {
            if (version == 2U)
            {
                if (!v.be16(pos, out uint type))
                {
                    return false;
                }
                pos += 2UL + type;
            }
            if (!v.be32(pos, out uint length))
            {
                return false;
            }
            pos += 4UL + length;
            return true;
        }
    }

    /// <summary>
    /// KeePass KDBX 4: the header fields, its hash and HMAC, then the HMAC block stream up to
    /// its empty last block. (A KDBX 3 payload is one encrypted run of unknown length.)
    /// </summary>
    internal partial class DeepKDBX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || buffer[0] != 0x03 || buffer[1] != 0xD9 || buffer[2] != 0xA2 || buffer[3] != 0x9A || buffer[4] != 0x67 || buffer[5] != 0xFB || buffer[6] != 0x4B || buffer[7] != 0xB5)
            {
                return false;
            }
            uint major = (uint)(buffer[10] | buffer[11] << 8);
            if (major != 4U || !searchKDBX)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 12UL;
            for (int n = 0; n < 256; n++)
            {
                if (!v.u8(pos, out uint id) || !v.le32(pos + 1UL, out uint length) || length > 1U << 20)
                {
                    return false;
                }
                pos += 5UL + length;
                if (id == 0U)
                {
                    break;
                }
            }
            // SHA-256 of the header and its HMAC.
            pos += 64UL;
            for (int n = 0; n < 10000000; n++)
            {
                if (!v.le32(pos + 32UL, out uint length) || length > 1U << 30)
                {
                    return false;
                }
                pos += 36UL + length;
                if (length == 0U)
                {
                    isKDBX = true;
                    return CarveView.emit(this, nblock, pos, "kdbx", "KeePass Database - ");
                }
            }
            return false;
        }
    }
}
