using System;
using System.Text;
using System.Text.RegularExpressions;

namespace NortaRo
{
    /// <summary>
    /// Signatures of formats that state no size of their own: each carver recognises its header,
    /// and the file runs on until the next file (CarveEnd.untilNextFile).
    /// </summary>
    internal static class CarveSimple
    {
        internal static unsafe bool untilNext(DeepAbstract proto, byte* buffer, int size, ulong nblock, string ext, string typeName, ulong minSize = 0UL, ulong maxSize = 512UL << 20)
        {
            CarveView v = new CarveView(proto, nblock, buffer, size);
            ulong end = CarveEnd.untilNextFile(v, proto, minSize, maxSize);
            return end >= minSize && CarveView.emit(proto, nblock, end, ext, typeName);
        }
    }

    /// <summary>Cinema 4D scenes: the QC4DC4D6 header.</summary>
    internal partial class DeepC4D
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "QC4DC4D6"))
            {
                return false;
            }
            fLocation = buffer;
            foundEndBlock = false;
            return CarveSimple.untilNext(this, buffer, size, nblock, "c4d", "Cinema 4D Scene - ");
        }
    }

    /// <summary>ClarisWorks / AppleWorks documents: "BOBO" after the version bytes.</summary>
    internal partial class DeepCWK
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            bool bobo = CarveView.starts(buffer + 4, 4, "BOBO") && buffer[0] >= 1 && buffer[0] <= 6;
            bool zwrt = buffer[0] == 2 && buffer[1] == 0 && CarveView.starts(buffer + 2, 4, "ZWRT");
            if (!bobo && !zwrt)
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "cwk", "ClarisWorks Document - ");
        }
    }

    /// <summary>Olympus DSS Pro dictation (DS2): the "\x03ds2" header.</summary>
    internal partial class DeepDS2
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 512 || buffer[0] != 3 || !CarveView.starts(buffer + 1, 3, "ds2"))
            {
                return false;
            }
            return CarveSimple.untilNext(this, buffer, size, nblock, "ds2", "DS2 Dictation - ");
        }
    }

    /// <summary>AutoCAD drawings: the "AC10nn" version string and the zero bytes after it.</summary>
    internal partial class DeepDWG
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 128 || !CarveView.starts(buffer, size, "AC10") || buffer[4] < (byte)'0' || buffer[4] > (byte)'3' || buffer[5] < (byte)'0' || buffer[5] > (byte)'9')
            {
                return false;
            }
            for (int i = 6; i < 11; i++)
            {
                if (buffer[i] != 0)
                {
                    return false;
                }
            }
            fLocation = buffer;
            // R13 to R2000 list their sections after the header (number, address, size): the
            // file reaches at least to the end of the last one.
            ulong minSize = 0UL;
            int version = (buffer[4] - '0') * 10 + (buffer[5] - '0');
            if (version >= 12 && version <= 15)
            {
                uint records = (uint)(buffer[0x15] | buffer[0x16] << 8 | buffer[0x17] << 16 | buffer[0x18] << 24);
                for (uint i = 0; i < records && i < 8U && 0x19 + 9 * (int)i + 9 <= size; i++)
                {
                    byte* r = buffer + 0x19 + 9 * i;
                    uint address = (uint)(r[1] | r[2] << 8 | r[3] << 16 | r[4] << 24);
                    uint length = (uint)(r[5] | r[6] << 8 | r[7] << 16 | r[8] << 24);
                    minSize = Math.Max(minSize, (ulong)address + length);
                }
            }
            if (minSize > 1UL << 30)
            {
                return false;
            }
            return CarveSimple.untilNext(this, buffer, size, nblock, "dwg", "AutoCAD Drawing - ", minSize);
        }
    }

    /// <summary>
    /// FileMaker databases (FP7 and FMP12): the HBAM7 header; the file is a run of 4 KB blocks.
    /// </summary>
    internal partial class DeepFP7
    {
        private static readonly byte[] head = { 0x00, 0x01, 0x00, 0x00, 0x00, 0x02, 0x00, 0x01, 0x00, 0x05, 0x00, 0x02, 0x00, 0x02, 0xC0 };

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 4096 || !new ReadOnlySpan<byte>(buffer, head.Length).SequenceEqual(head) || !CarveView.starts(buffer + 15, 5, "HBAM7"))
            {
                return false;
            }
            string header = Encoding.Latin1.GetString(buffer, 1024);
            isFMP12 = !header.Contains("Pro 7.0");
            if (isFMP12 ? !searchFMP12 : !searchFP7)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong end = CarveEnd.untilNextFile(v, this, 4096UL, 8UL << 30);
            // Whole blocks only.
            end = end / 4096UL * 4096UL;
            m_nextchunk = (int)Math.Min(end / 4096UL, int.MaxValue);
            return CarveView.emit(this, nblock, end, isFMP12 ? "fmp12" : "fp7", "FileMaker Database - ");
        }
    }

    /// <summary>
    /// Guitar Pro tabs: GP3 to GP5 open with their version string, GPX (Guitar Pro 6) with its
    /// BCFZ/BCFS container.
    /// </summary>
    internal partial class DeepGPX
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32)
            {
                return false;
            }
            isGP3 = isGP4 = isGP5 = isGPX = false;
            if (buffer[0] >= 20 && buffer[0] <= 30 && CarveView.starts(buffer + 1, 21, "FICHIER GUITAR PRO v"))
            {
                byte major = buffer[21];
                isGP3 = major == (byte)'3' && searchGP3;
                isGP4 = major == (byte)'4' && searchGP4;
                isGP5 = major == (byte)'5' && searchGP5;
            }
            else if ((CarveView.starts(buffer, size, "BCFZ") || CarveView.starts(buffer, size, "BCFS")) && searchGPX)
            {
                isGPX = true;
            }
            if (!isGP3 && !isGP4 && !isGP5 && !isGPX)
            {
                return false;
            }
            fLocation = buffer;
            string ext = isGP3 ? "gp3" : isGP4 ? "gp4" : isGP5 ? "gp5" : "gpx";
            return CarveSimple.untilNext(this, buffer, size, nblock, ext, "Guitar Pro Tab - ", 0UL, 64UL << 20);
        }
    }

    /// <summary>SketchUp models: "SketchUp Model" in UTF-16 after the FF FE FF marker.</summary>
    internal partial class DeepSKP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32 || buffer[0] != 0xFF || buffer[1] != 0xFE || buffer[2] != 0xFF || buffer[3] != 0x0E)
            {
                return false;
            }
            if (Encoding.Unicode.GetString(buffer + 4, 28) != "SketchUp Model")
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "skp", "SketchUp Model - ");
        }
    }

    /// <summary>Origin projects: the "CPYA" header.</summary>
    internal partial class DeepOPJ
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "CPYA ") || buffer[5] < (byte)'0' || buffer[5] > (byte)'9')
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "opj", "Origin Project - ");
        }
    }

    /// <summary>Acronis True Image backups: the header magic of each generation of the format.</summary>
    internal partial class DeepTIB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            bool v1 = buffer[0] == 0xB4 && buffer[1] == 0x6E && buffer[2] == 0x68 && buffer[3] == 0x44;
            bool v2 = buffer[0] == 0xCE && buffer[1] == 0x24 && buffer[2] == 0xB9 && buffer[3] == 0xA2 && buffer[4] == 0x20 && buffer[5] == 0 && buffer[6] == 0 && buffer[7] == 0;
            bool v3 = buffer[0] == 0xB5 && buffer[1] == 0xA2 && buffer[2] == 0xB0 && buffer[3] == 0xB3 && buffer[4] == 0xB3 && buffer[5] == 0xB0 && buffer[6] == 0xA5 && buffer[7] == 0xB5;
            if (!v1 && !v2 && !v3)
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "tib", "Acronis Backup - ", 0UL, 1UL << 40);
        }
    }

    /// <summary>Sibelius scores: the "\x0fSIBELIUS" header.</summary>
    internal partial class DeepSIB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0x0F || !CarveView.starts(buffer + 1, 8, "SIBELIUS"))
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "sib", "Sibelius Score - ");
        }
    }

    /// <summary>Affinity documents: the 00 FF 4B 41 header.</summary>
    internal partial class DeepAFDESIGN
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0 || buffer[1] != 0xFF || buffer[2] != 0x4B || buffer[3] != 0x41)
            {
                return false;
            }
            fLocation = buffer;
            return CarveSimple.untilNext(this, buffer, size, nblock, "afdesign", "Affinity Document - ");
        }
    }

    /// <summary>
    /// FreeHand drawings: FH3 ("FH3"), FH8 ("AGD3"); FreeHand 10 and 11 name themselves in the
    /// first bytes. No size is stated; minSize bounds the smallest file.
    /// </summary>
    internal partial class DeepFH
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32)
            {
                return false;
            }
            isFH3 = isFH8 = isFH10 = isFH11 = false;
            string head = Encoding.Latin1.GetString(buffer, 24);
            if (head.StartsWith("FH3", StringComparison.Ordinal) && searchFH3)
            {
                isFH3 = true;
            }
            else if (head.StartsWith("AGD3", StringComparison.Ordinal) && searchFH8)
            {
                isFH8 = true;
            }
            else if (head.Contains("FreeHand10") && searchFH10)
            {
                isFH10 = true;
            }
            else if (head.Contains("FreeHand11") && searchFH11)
            {
                isFH11 = true;
            }
            else
            {
                return false;
            }
            fLocation = buffer;
            string ext = isFH3 ? "fh3" : isFH8 ? "fh8" : isFH10 ? "fh10" : "fh11";
            return CarveSimple.untilNext(this, buffer, size, nblock, ext, "FreeHand Drawing - ", minSize);
        }
    }

    /// <summary>
    /// MediBang Paint / FireAlpaca projects: the mdipack header states the sizes of its XML part
    /// and of its binary part; the XML gives the canvas size and the dates.
    /// </summary>
    internal partial class DeepMDP
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64 || !CarveView.starts(buffer, size, "mdipack "))
            {
                return false;
            }
            uint version = (uint)(buffer[8] | buffer[9] << 8 | buffer[10] << 16 | buffer[11] << 24);
            uint xmlSize = (uint)(buffer[12] | buffer[13] << 8 | buffer[14] << 16 | buffer[15] << 24);
            uint binSize = (uint)(buffer[16] | buffer[17] << 8 | buffer[18] << 16 | buffer[19] << 24);
            if (version != 0U || xmlSize < 16U || xmlSize > 16U << 20)
            {
                return false;
            }
            clearData();
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] xml = new byte[Math.Min(xmlSize, 64U * 1024U)];
            if (v.read(20UL, xml, xml.Length))
            {
                string text = Encoding.UTF8.GetString(xml);
                Match canvas = Regex.Match(text, "<Mdiapp[^>]*\\swidth=\"(\\d+)\"[^>]*\\sheight=\"(\\d+)\"");
                if (canvas.Success)
                {
                    uint.TryParse(canvas.Groups[1].Value, out xres);
                    uint.TryParse(canvas.Groups[2].Value, out yres);
                }
                Match updated = Regex.Match(text, "<(UpdateTime|CreateTime)[^>]*\\stimeString=\"([^\"]+)\"");
                if (updated.Success && DateTime.TryParse(updated.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime date))
                {
                    m_DateTime = date;
                }
            }
            return CarveView.emit(this, nblock, 20UL + xmlSize + binSize, "mdp", "MediBang Paint - ", d =>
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
    /// ZBrush projects and documents (ZPR, ZBR): the type at 0x4C, then the nested blocks from
    /// 0x5C, each opened by the tag 0x00018003 with its id and length and closed by 0x00008803.
    /// </summary>
    internal partial class DeepZPR
    {
        private const uint openTag = 0x00018003U;
        private const uint closeTag = 0x00008803U;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 0x70)
            {
                return false;
            }
            bool zpr = buffer[0x4C] == (byte)'R' && buffer[0x4D] == (byte)'P' && buffer[0x4E] == (byte)'Z';
            bool zbr = buffer[0x4C] == (byte)'R' && buffer[0x4D] == (byte)'B' && buffer[0x4E] == (byte)'Z';
            uint first = (uint)(buffer[0x5C] | buffer[0x5D] << 8 | buffer[0x5E] << 16 | buffer[0x5F] << 24);
            if (!(zpr && searchZPR || zbr && searchZBR) || first != openTag)
            {
                return false;
            }
            isZPR = zpr;
            m_parse_state = ZprParseState.ZPR_HEADER;
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0x5CUL;
            int blocks = 0;
            while (v.le32(pos, out uint tag) && tag == openTag)
            {
                m_parse_state = ZprParseState.ZPR_BODY;
                if (!v.le16(pos + 4UL, out uint id) || !v.le32(pos + 6UL, out uint length) || length < 14U)
                {
                    break;
                }
                // The block ends with its close tag.
                if (!v.le32(pos + length - 4UL, out uint close) || close != closeTag)
                {
                    break;
                }
                m_lastChunkId = (ushort)id;
                pos += length;
                blocks++;
            }
            if (blocks == 0)
            {
                return false;
            }
            m_parse_state = ZprParseState.ZPR_END;
            m_nextchunk = (int)Math.Min(pos, int.MaxValue);
            return CarveView.emit(this, nblock, pos, isZPR ? "zpr" : "zbr", isZPR ? "ZBrush Project - " : "ZBrush Document - ");
        }
    }
}
