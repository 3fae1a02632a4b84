using System;
using System.Text;

namespace NortaRo
{
    /// <summary>7-Zip: the start header's next-header offset and size.</summary>
    internal partial class Deep7Z
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != (byte)'7' || buffer[1] != (byte)'z' || buffer[2] != 0xBC || buffer[3] != 0xAF || buffer[4] != 0x27 || buffer[5] != 0x1C)
            {
                return false;
            }
            ulong nextOffset = BitConverter.ToUInt64(new ReadOnlySpan<byte>(buffer + 12, 8));
            ulong nextSize = BitConverter.ToUInt64(new ReadOnlySpan<byte>(buffer + 20, 8));
            if (nextSize == 0UL || nextSize > 1UL << 32 || nextOffset > 1UL << 44)
            {
                return false;
            }
            return CarveView.emit(this, nblock, 32UL + nextOffset + nextSize, "7z", "7-Zip Archive - ");
        }
    }

    /// <summary>Audible AA: the file size at its start, before the magic number.</summary>
    internal partial class DeepAA
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[4] != 0x57 || buffer[5] != 0x90 || buffer[6] != 0x75 || buffer[7] != 0x36)
            {
                return false;
            }
            uint length = (uint)(buffer[0] << 24 | buffer[1] << 16 | buffer[2] << 8 | buffer[3]);
            return length > 16U && CarveView.emit(this, nblock, length, "aa", "Audible Book - ");
        }
    }

    /// <summary>IFF FORM files (AIFF/AIFC, LightWave LXO/LWO): the FORM size.</summary>
    internal partial class DeepAIF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "FORM"))
            {
                return false;
            }
            string form = Encoding.ASCII.GetString(buffer + 8, 4);
            string ext;
            string typeName;
            if ((form == "AIFF" || form == "AIFC") && searchAIF)
            {
                ext = "aif";
                typeName = "AIFF Audio - ";
            }
            else if (form == "LXOB" && searchLXO)
            {
                ext = "lxo";
                typeName = "Modo Scene - ";
            }
            else if ((form == "LWO2" || form == "LWOB") && searchLWO)
            {
                ext = "lwo";
                typeName = "LightWave Object - ";
            }
            else
            {
                return false;
            }
            uint length = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            return length > 4U && CarveView.emit(this, nblock, 8UL + length, ext, typeName);
        }
    }

    /// <summary>After Effects projects: the RIFX size.</summary>
    internal partial class DeepAEP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "RIFX") || !CarveView.starts(buffer + 8, 4, "Egg!"))
            {
                return false;
            }
            uint length = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            return CarveView.emit(this, nblock, 8UL + length, "aep", "After Effects Project - ");
        }
    }

    /// <summary>AMR and AMR-WB: the storage-format frames, each sized by its frame type.</summary>
    internal partial class DeepAMR
    {
        private static readonly int[] narrow = { 12, 13, 15, 17, 19, 20, 26, 31, 5, -1, -1, -1, -1, -1, -1, 0 };
        private static readonly int[] wide = { 17, 23, 32, 36, 40, 46, 50, 58, 60, 5, -1, -1, -1, -1, 0, 0 };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            bool wb = CarveView.starts(buffer, size, "#!AMR-WB\n");
            if (!wb && !CarveView.starts(buffer, size, "#!AMR\n"))
            {
                return false;
            }
            if (wb ? !searchAWB : !searchAMR)
            {
                return false;
            }
            int[] sizes = wb ? wide : narrow;
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = wb ? 9UL : 6UL;
            int frames = 0;
            while (v.u8(pos, out uint header))
            {
                int length = (header & 0x83U) == 0U ? sizes[(header >> 3) & 0xF] : -1;
                if (length < 0)
                {
                    break;
                }
                pos += 1UL + (ulong)length;
                frames++;
            }
            wideband = wb;
            return frames > 0 && CarveView.emit(this, nblock, pos, wb ? "awb" : "amr", "AMR Audio - ");
        }
    }

    /// <summary>ARJ: the main header, then each file's header and packed data, up to the end header.</summary>
    internal partial class DeepARJ
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 40 || buffer[0] != 0x60 || buffer[1] != 0xEA)
            {
                return false;
            }
            int first = buffer[2] | buffer[3] << 8;
            // The main header: a sane size and file type 2 (comment header).
            if (first < 30 || first > 2600 || buffer[10] != 2)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0UL;
            byte[] h = new byte[16];
            for (int n = 0; n < 1000000; n++)
            {
                if (!v.read(pos, h, 4) || h[0] != 0x60 || h[1] != 0xEA)
                {
                    return false;
                }
                uint basic = (uint)(h[2] | h[3] << 8);
                if (basic == 0U)
                {
                    return n > 0 && CarveView.emit(this, nblock, pos + 4UL, "arj", "ARJ Archive - ");
                }
                if (basic > 2600U || !v.read(pos + 4UL, h, 16))
                {
                    return false;
                }
                uint packed = n == 0 ? 0U : BitConverter.ToUInt32(h, 12);
                ulong at = pos + 4UL + basic + 4UL;
                // Extended headers: 16-bit size, data and CRC, up to a size of 0.
                while (v.le16(at, out uint extended) && extended != 0U)
                {
                    at += 2UL + extended + 4UL;
                }
                pos = at + 2UL + packed;
            }
            return false;
        }
    }

    /// <summary>AAC in ADTS: the frame chain, each frame's length from its header.</summary>
    internal partial class DeepAAC
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0xFF || (buffer[1] & 0xF6) != 0xF0 || !searchAAC)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[7];
            ulong pos = 0UL;
            int frames = 0;
            uint fixedHeader = 0U;
            while (v.read(pos, h, 7) && h[0] == 0xFF && (h[1] & 0xF6) == 0xF0)
            {
                uint header = (uint)(h[1] << 16 | h[2] << 8 | h[3]) & 0x0FFFC0U;
                if (frames == 0)
                {
                    fixedHeader = header;
                    // Sampling frequency index 13 to 15 is reserved.
                    if (((h[2] >> 2) & 0xF) > 12)
                    {
                        return false;
                    }
                }
                else if (header != fixedHeader)
                {
                    break;
                }
                int length = (h[3] & 3) << 11 | h[4] << 3 | h[5] >> 5;
                if (length < 7)
                {
                    break;
                }
                pos += (ulong)length;
                frames++;
            }
            if (frames < 8)
            {
                return false;
            }
            m_frameCount = frames;
            m_adtsFixedHeader = fixedHeader;
            isAAC = true;
            return CarveView.emit(this, nblock, pos, "aac", "AAC Audio - ");
        }
    }
}
