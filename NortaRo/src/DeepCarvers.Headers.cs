using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NortaRo
{
    /// <summary>Finale scores (MUS): the "Finale" banner of the ENIGMA header.</summary>
    internal partial class DeepMUS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 128 || !CarveView.starts(buffer, size, "Finale"))
            {
                return false;
            }
            if (Encoding.Latin1.GetString(buffer, 96).IndexOf("ENIG", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "mus", "Finale Score - ");
        }
    }

    /// <summary>PGPdisk volumes: the PGPdMAIN header; the encrypted volume runs to the next file.</summary>
    internal partial class DeepPGD
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || !CarveView.starts(buffer, size, "PGPdMAIN"))
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "pgd", "PGP Disk - ", 0UL, 1UL << 40);
        }
    }

    /// <summary>
    /// Lotus Notes databases and templates: the 1A 00 signature and the size of the database
    /// header after it; the on-disk structure version and the database ID follow.
    /// </summary>
    internal partial class DeepNSF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 1024 || buffer[0] != 0x1A || buffer[1] != 0 || !searchNSF && !searchNTF)
            {
                return false;
            }
            uint headerSize = (uint)(buffer[2] | buffer[3] << 8 | buffer[4] << 16 | buffer[5] << 24);
            m_Version = (uint)(buffer[6] | buffer[7] << 8);
            // The on-disk structure versions of the Notes releases run from the teens to the
            // sixties.
            if (headerSize < 0x100U || headerSize > 0x10000U || (headerSize & 0xFFU) != 0U || m_Version < 16U || m_Version > 99U || buffer[8] != 0 || buffer[9] != 0)
            {
                return false;
            }
            // The database ID after the version is the TIMEDATE of the database's creation:
            // hundredths of a second since midnight and a Julian day (here 1900 to 2100).
            uint ticks = (uint)(buffer[10] | buffer[11] << 8 | buffer[12] << 16 | buffer[13] << 24);
            uint day = (uint)(buffer[14] | buffer[15] << 8 | buffer[16] << 16);
            if (ticks >= 8640000U && ticks != 0xFFFFFFFFU || day < 2415021U || day > 2488070U)
            {
                return false;
            }
            isNTF = !searchNSF;
            return CarveSimple.untilNext(this, buffer, size, nblock, isNTF ? "ntf" : "nsf", "Lotus Notes Database - ", headerSize, 1UL << 40);
        }
    }

    /// <summary>
    /// ArchiCAD projects (PLN, PLA, BPN, TPL): ArchiCAD 17 and later open with "ROF FDB "; the
    /// file states no size, so it runs to the next file.
    /// </summary>
    internal partial class DeepBPN
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "ROF FDB "))
            {
                return false;
            }
            isPLN = searchPLN;
            isPLA = !isPLN && searchPLA;
            isBPN = !isPLN && !isPLA && searchBPN;
            isTPL = !isPLN && !isPLA && !isBPN && searchTPL;
            if (!isPLN && !isPLA && !isBPN && !isTPL)
            {
                return false;
            }
            string ext = isPLN ? "pln" : isPLA ? "pla" : isBPN ? "bpn" : "tpl";
            return CarveSimple.untilNext(this, buffer, size, nblock, ext, "ArchiCAD Project - ", 0UL, 4UL << 30);
        }
    }

    /// <summary>
    /// Ableton Live sets: a gzip member whose XML opens with the Ableton element; the member
    /// ends where its deflate stream and trailer do.
    /// </summary>
    internal partial class DeepALS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || buffer[0] != 0x1F || buffer[1] != 0x8B || buffer[2] != 8 || (buffer[3] & 0xE0) != 0)
            {
                return false;
            }
            byte[] head = new byte[Math.Min(size, 4096)];
            new ReadOnlySpan<byte>(buffer, head.Length).CopyTo(head);
            byte[] text = new byte[512];
            int got = 0;
            try
            {
                using (GZipStream z = new GZipStream(new MemoryStream(head), CompressionMode.Decompress))
                {
                    int n;
                    while (got < text.Length && (n = z.Read(text, got, text.Length - got)) > 0)
                    {
                        got += n;
                    }
                }
            }
            catch (InvalidDataException)
            {
            }
            catch (EndOfStreamException)
            {
            }
            if (Encoding.UTF8.GetString(text, 0, got).IndexOf("<Ableton", StringComparison.Ordinal) < 0)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong end = DeepGZ.member(v, 0UL, buffer[3]);
            fLocation = buffer;
            return end > 0UL && CarveView.emit(this, nblock, end, "als", "Ableton Live Set - ");
        }
    }
}

namespace NortaRo
{
    /// <summary>Outlook Express 4 mailboxes (MBX): the JMF6 header states the file size.</summary>
    internal partial class DeepMBX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 84 || !CarveView.starts(buffer, size, "JMF6"))
            {
                return false;
            }
            uint messages = (uint)(buffer[8] | buffer[9] << 8 | buffer[10] << 16 | buffer[11] << 24);
            uint length = (uint)(buffer[16] | buffer[17] << 8 | buffer[18] << 16 | buffer[19] << 24);
            if (length < 84U || messages > length / 16U)
            {
                return false;
            }
            return CarveView.emit(this, nblock, length, "mbx", "Outlook Express Mailbox - ");
        }
    }

    /// <summary>Final Draft 5-7 scripts (FDR): the FD FD FD FD header.</summary>
    internal partial class DeepFDR
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0xFD || buffer[1] != 0xFD || buffer[2] != 0xFD || buffer[3] != 0xFD || buffer[4] == 0xFD)
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "fdr", "Final Draft Script - ", 0UL, 64UL << 20);
        }
    }

    /// <summary>TurboTax returns: "TTFN", or the text header of the older ones.</summary>
    internal partial class DeepTAX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || !CarveView.starts(buffer, size, "TTFN") && !CarveView.starts(buffer, size, "TurboTax\r\nFormat="))
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "tax", "TurboTax Return - ", 0UL, 256UL << 20);
        }
    }
}

namespace NortaRo
{
    /// <summary>Final Cut Pro 1-7 projects: the A2 "KeyG" header.</summary>
    internal partial class DeepFCP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0xA2 || !CarveView.starts(buffer + 1, 4, "KeyG"))
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "fcp", "Final Cut Pro Project - ");
        }
    }
}

namespace NortaRo
{
    /// <summary>
    /// macOS text clippings: a binary property list holding the UTI-Data dictionary; the file
    /// ends with the 32-byte trailer, found where its offset table ends.
    /// </summary>
    internal partial class DeepTEXTCLIPPING
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "bplist00"))
            {
                return false;
            }
            int look = Math.Min(size, 4096);
            if (Encoding.ASCII.GetString(buffer, look).IndexOf("UTI-Data", StringComparison.Ordinal) < 0)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            const int chunk = 64 * 1024;
            byte[] data = new byte[chunk + 32];
            for (ulong pos = 8UL; pos < 16UL << 20; pos += chunk)
            {
                int n = CarveEnd.readUpTo(v, pos, data, chunk + 32);
                if (n < 32)
                {
                    return false;
                }
                for (int i = 0; i + 32 <= n; i++)
                {
                    if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 0 || data[i + 3] != 0 || data[i + 4] != 0 || data[i + 5] != 0)
                    {
                        continue;
                    }
                    int offsetSize = data[i + 6];
                    int refSize = data[i + 7];
                    if (offsetSize < 1 || offsetSize > 8 || refSize < 1 || refSize > 8)
                    {
                        continue;
                    }
                    ulong objects = be64(data, i + 8);
                    ulong top = be64(data, i + 16);
                    ulong table = be64(data, i + 24);
                    ulong here = pos + (ulong)i;
                    if (objects == 0UL || objects > 1UL << 24 || top >= objects || table < 9UL || table + objects * (ulong)offsetSize != here)
                    {
                        continue;
                    }
                    return CarveView.emit(this, nblock, here + 32UL, "textclipping", "Text Clipping - ");
                }
            }
            return false;
        }

        private static ulong be64(byte[] b, int at)
        {
            ulong value = 0UL;
            for (int k = 0; k < 8; k++)
            {
                value = value << 8 | b[at + k];
            }
            return value;
        }
    }
}

namespace NortaRo
{
    /// <summary>
    /// Ensoniq sampler files in Giebler's form (EFA, EFE): a 512-byte text header ("\r\nEps
    /// File: " and the name and type), then the file's 512-byte blocks, counted in the header
    /// twice.
    /// </summary>
    internal partial class DeepEFA
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || buffer[0] != 0x0D || buffer[1] != 0x0A || !CarveView.starts(buffer + 5, 7, " File: ") || buffer[0x2F] != 0x0D || buffer[0x30] != 0x0A || buffer[0x31] != 0x1A)
            {
                return false;
            }
            string kind = Encoding.ASCII.GetString(buffer + 2, 3);
            if (kind != "Eps" && kind != "Asr" && kind != "ASR" && kind != "EPS")
            {
                return false;
            }
            // The block count stands twice; its byte order is the one in which both copies agree.
            uint be = (uint)(buffer[0x34] << 8 | buffer[0x35]);
            uint le = (uint)(buffer[0x35] | buffer[0x36] << 8);
            uint blocks;
            if (be == (uint)(buffer[0x36] << 8 | buffer[0x37]))
            {
                blocks = be;
            }
            else if (le == (uint)(buffer[0x37] | buffer[0x38] << 8))
            {
                blocks = le;
            }
            else
            {
                return false;
            }
            if (blocks == 0U)
            {
                return false;
            }
            fLocation = buffer;
            string ext = kind.Equals("Asr", StringComparison.OrdinalIgnoreCase) ? "efa" : "efe";
            string name = Encoding.ASCII.GetString(buffer + 0x12, 16).Trim();
            return CarveView.emit(this, nblock, 512UL + blocks * 512UL, ext, "Ensoniq File - ", d => d.setDetectedFileName(name));
        }
    }
}
