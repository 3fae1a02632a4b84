using System;

namespace NortaRo
{
    /// <summary>
    /// ISO 9660 images: their primary volume descriptor lies 32 KiB in; the image starts 32 KiB
    /// before it and is the volume space size times the logical block size long.
    /// </summary>
    internal partial class DeepISO
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            ulong blockBytes = (ulong)scanner.blocksize;
            if (size < 2048 || buffer[0] != 1 || !CarveView.starts(buffer + 1, 6, "CD001\x01") || 0x8000UL % blockBytes != 0UL || nblock < 0x8000UL / blockBytes)
            {
                return false;
            }
            uint blocks = (uint)(buffer[80] | buffer[81] << 8 | buffer[82] << 16 | buffer[83] << 24);
            uint logical = (uint)(buffer[128] | buffer[129] << 8);
            if (blocks < 18U || !(logical == 512U || logical == 1024U || logical == 2048U || logical == 4096U))
            {
                return false;
            }
            return CarveView.emit(this, nblock - 0x8000UL / blockBytes, (ulong)blocks * logical, "iso", "ISO Image - ");
        }
    }

    /// <summary>CHM: the file size its header section 0 holds.</summary>
    internal partial class DeepCHM
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 0x60 || !CarveView.starts(buffer, size, "ITSF") || buffer[4] < 2 || buffer[4] > 3)
            {
                return false;
            }
            ulong section0 = BitConverter.ToUInt64(new ReadOnlySpan<byte>(buffer + 0x38, 8));
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] b = new byte[16];
            if (section0 < 0x58UL || section0 > 1UL << 20 || !v.read(section0, b, 16) || b[0] != 0xFE || b[1] != 0x01)
            {
                return false;
            }
            ulong length = BitConverter.ToUInt64(b, 8);
            return length > section0 && CarveView.emit(this, nblock, length, "chm", "CHM Help - ");
        }
    }

    /// <summary>RED R3D: its atoms (32-bit size, four-letter type) from the RED header on.</summary>
    internal partial class DeepR3D
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !(CarveView.starts(buffer + 4, 4, "RED1") || CarveView.starts(buffer + 4, 4, "RED2")))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[8];
            ulong pos = 0UL;
            int atoms = 0;
            while (v.read(pos, h, 8))
            {
                uint length = (uint)(h[0] << 24 | h[1] << 16 | h[2] << 8 | h[3]);
                bool letters = true;
                for (int i = 4; i < 8; i++)
                {
                    letters &= h[i] >= 0x20 && h[i] <= 0x7E;
                }
                if (!letters || length < 8U)
                {
                    break;
                }
                pos += length;
                atoms++;
            }
            return atoms > 1 && CarveView.emit(this, nblock, pos, "r3d", "RED Video - ");
        }
    }

    /// <summary>
    /// Apple disk images: found by their 512-byte "koly" trailer; the image starts where the
    /// forks and the XML plist it lists begin, and ends with the trailer.
    /// </summary>
    internal partial class DeepDMG
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || !CarveView.starts(buffer, size, "koly") || buffer[4] != 0 || buffer[5] != 0 || buffer[6] != 0 || buffer[7] != 4)
            {
                return false;
            }
            ulong dataOffset = be64(buffer + 0x18);
            ulong dataLength = be64(buffer + 0x20);
            ulong rsrcOffset = be64(buffer + 0x28);
            ulong rsrcLength = be64(buffer + 0x30);
            ulong xmlOffset = be64(buffer + 0xD8);
            ulong xmlLength = be64(buffer + 0xE0);
            ulong end = Math.Max(dataOffset + dataLength, Math.Max(rsrcOffset + rsrcLength, xmlOffset + xmlLength));
            ulong blockBytes = (ulong)scanner.blocksize;
            if (end == 0UL || end % blockBytes != 0UL || end / blockBytes > nblock)
            {
                return false;
            }
            return CarveView.emit(this, nblock - end / blockBytes, end + 512UL, "dmg", "DMG Image - ");
        }

        private static unsafe ulong be64(byte* p)
        {
            ulong v = 0UL;
            for (int i = 0; i < 8; i++)
            {
                v = v << 8 | p[i];
            }
            return v;
        }
    }

    /// <summary>
    /// PCX: the RLE-coded planes of every line (bytes per line x planes x height), then the
    /// 256-colour palette a version 5 file may carry.
    /// </summary>
    internal partial class DeepPCX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 128 || buffer[0] != 0x0A || buffer[2] != 1 || !(buffer[1] == 0 || buffer[1] == 2 || buffer[1] == 3 || buffer[1] == 4 || buffer[1] == 5))
            {
                return false;
            }
            int bpp = buffer[3];
            int xmin = buffer[4] | buffer[5] << 8;
            int ymin = buffer[6] | buffer[7] << 8;
            int xmax = buffer[8] | buffer[9] << 8;
            int ymax = buffer[10] | buffer[11] << 8;
            int planes = buffer[65];
            int lineBytes = buffer[66] | buffer[67] << 8;
            if (!(bpp == 1 || bpp == 2 || bpp == 4 || bpp == 8) || planes < 1 || planes > 4 || xmax < xmin || ymax < ymin || lineBytes == 0 || (lineBytes & 1) != 0 || buffer[64] != 0)
            {
                return false;
            }
            ulong total = (ulong)lineBytes * (ulong)planes * (ulong)(ymax - ymin + 1);
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] chunk = new byte[64 * 1024];
            ulong pos = 128UL;
            ulong decoded = 0UL;
            int n = 0;
            int i = 0;
            while (decoded < total)
            {
                if (i >= n)
                {
                    n = chunk.Length;
                    while (n > 0 && !v.read(pos, chunk, n))
                    {
                        n >>= 1;
                    }
                    if (n < 2)
                    {
                        return false;
                    }
                    i = 0;
                }
                byte b = chunk[i];
                if ((b & 0xC0) == 0xC0)
                {
                    if (i + 1 >= n)
                    {
                        // The run's value byte lies in the next piece.
                        n = 0;
                        continue;
                    }
                    decoded += (ulong)(b & 0x3F);
                    i += 2;
                    pos += 2UL;
                }
                else
                {
                    decoded++;
                    i++;
                    pos++;
                }
            }
            if (buffer[1] == 5 && bpp == 8 && planes == 1 && v.u8(pos, out uint marker) && marker == 0x0CU)
            {
                pos += 769UL;
            }
            return CarveView.emit(this, nblock, pos, "pcx", "PCX Image - ");
        }
    }
}
