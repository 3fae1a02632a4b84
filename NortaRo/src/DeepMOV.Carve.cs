using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// ISO base-media carving: a block that starts with an ftyp box whose brand the carver
    /// searches; the file is walked box by box (m_nextchunk ends at the file's end, m_atomcnt
    /// counts the boxes) and ends before the first header that is no top-level box, or at the
    /// end of the data. A moov read whole gives the duration, the picture size and the text tags
    /// the name is made of.
    /// </summary>
    internal partial class DeepMOV
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[4] != (byte)'f' || buffer[5] != (byte)'t' || buffer[6] != (byte)'y' || buffer[7] != (byte)'p')
            {
                return false;
            }
            uint boxSize = be32(buffer);
            if (boxSize < 16U || boxSize > 512U)
            {
                return false;
            }
            string brand = Encoding.Latin1.GetString(buffer + 8, 4);
            string ext = extensionForBrand(brand);
            if (ext == null)
            {
                return false;
            }
            if (scanner.quick)
            {
                return true;
            }
            DeepMOV deep = new DeepMOV(scanner, nblock);
            try
            {
                deep.gprScanner = gprScanner;
                deep.setKind(ext);
                ulong end = deep.walk(new CarveView(deep, nblock, buffer, size));
                if (end == 0UL)
                {
                    return false;
                }
                string name = deep.makeMovFileName();
                return CarveView.emit(this, nblock, end, ext, ext.ToUpperInvariant() + " Video - ", d =>
                {
                    if (name != null)
                    {
                        d.setDetectedFileName(Labeling.normalizeFileName(name));
                    }
                    d.modifiedDate = deep.m_movCreationTime;
                    d.badFileDataIntegrity = deep.badFileDataIntegrity;
                });
            }
            finally
            {
                deep.Dispose();
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Walks the top-level boxes: the file ends before the first header that is no top-level
        /// box (or at the end of the data, then marked damaged). A moov of up to 16 MiB is read
        /// for the name.
        /// </summary>
        private unsafe ulong walk(CarveView v)
        {
            ulong pos = 0UL;
            byte[] p = new byte[16];
            ulong dataLeft = scanner.dataSize != 0UL ? scanner.dataSize - startBlock * (ulong)scanner.blocksize : ulong.MaxValue;
            while (true)
            {
                if (!v.read(pos, p, 8))
                {
                    break;
                }
                ulong boxSize = (ulong)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
                string type = Encoding.Latin1.GetString(p, 4, 4);
                ulong header = 8UL;
                if (boxSize == 1UL)
                {
                    if (!v.read(pos, p, 16))
                    {
                        break;
                    }
                    boxSize = (ulong)(p[8] << 24 | p[9] << 16 | p[10] << 8 | p[11]) << 32 | (uint)(p[12] << 24 | p[13] << 16 | p[14] << 8 | p[15]);
                    header = 16UL;
                }
                if (!isTopLevel(type, m_atomcnt) || boxSize < header)
                {
                    break;
                }
                if (type == "moov" && boxSize <= 16UL << 20)
                {
                    byte[] moov = new byte[(int)boxSize];
                    if (v.read(pos, moov, moov.Length))
                    {
                        fixed (byte* m = moov)
                        {
                            readMoov(m, moov.Length);
                        }
                    }
                }
                m_hasVideo |= type == "moov";
                m_atomcnt++;
                pos += boxSize;
                if (pos >= dataLeft)
                {
                    badFileDataIntegrity = pos > dataLeft;
                    pos = dataLeft;
                    break;
                }
            }
            m_nextchunk = (long)pos;
            return m_atomcnt > 1 && pos > 16UL ? pos : 0UL;
        }

        /// <summary>The extension of a brand this carver searches, or null.</summary>
        private string extensionForBrand(string brand)
        {
            switch (brand)
            {
                case "qt  ":
                    return searchMOV ? "mov" : null;
                case "crx ":
                    return searchCR3 ? "cr3" : null;
                case "M4A ":
                    return searchM4A ? "m4a" : null;
                case "M4B ":
                    return searchM4B ? "m4b" : null;
                case "M4V ":
                case "M4VH":
                case "M4VP":
                    return searchM4V ? "m4v" : null;
                case "M4P ":
                    return searchM4P ? "m4p" : null;
                case "jp2 ":
                    return searchJP2 ? "jp2" : null;
                case "jpx ":
                    return searchJPX ? "jpx" : null;
                case "heic":
                case "heix":
                case "hevc":
                case "hevx":
                    return searchHEIC ? "heic" : null;
                case "mif1":
                case "msf1":
                    return searchHEIF ? "heif" : null;
                case "crm ":
                    return searchCRM ? "crm" : null;
            }
            if (brand.StartsWith("3gp", StringComparison.Ordinal) || brand.StartsWith("3ge", StringComparison.Ordinal) || brand.StartsWith("3gg", StringComparison.Ordinal))
            {
                return search3GP ? "3gp" : null;
            }
            if (brand.StartsWith("3g2", StringComparison.Ordinal))
            {
                return search3G2 ? "3g2" : null;
            }
            switch (brand)
            {
                case "isom":
                case "iso2":
                case "iso4":
                case "iso5":
                case "iso6":
                case "mp41":
                case "mp42":
                case "avc1":
                case "dash":
                case "MSNV":
                case "NDAS":
                case "XAVC":
                    return searchMP4 ? "mp4" : null;
            }
            return null;
        }

        private void setKind(string ext)
        {
            isMOV = ext == "mov";
            isCR3 = ext == "cr3";
            isM4A = ext == "m4a";
            isM4B = ext == "m4b";
            isM4V = ext == "m4v";
            isM4P = ext == "m4p";
            isJP2 = ext == "jp2";
            isJPX = ext == "jpx";
            isHEIC = ext == "heic";
            isHEIF = ext == "heif";
            isCRM = ext == "crm";
            is3GP = ext == "3gp";
            is3G2 = ext == "3g2";
            isMP4 = ext == "mp4";
        }

        private string kindExtension()
        {
            return isMOV ? "mov" : isCR3 ? "cr3" : isM4A ? "m4a" : isM4B ? "m4b" : isM4V ? "m4v" : isM4P ? "m4p" : isJP2 ? "jp2" : isJPX ? "jpx" : isHEIC ? "heic" : isHEIF ? "heif" : isCRM ? "crm" : is3GP ? "3gp" : is3G2 ? "3g2" : "mp4";
        }

        private static bool isTopLevel(string type, int index)
        {
            if (index == 0)
            {
                return type == "ftyp";
            }
            switch (type)
            {
                case "moov":
                case "mdat":
                case "free":
                case "skip":
                case "wide":
                case "uuid":
                case "udta":
                case "meta":
                case "pnot":
                case "junk":
                case "moof":
                case "mfra":
                case "sidx":
                case "styp":
                case "pdin":
                case "jp2h":
                case "jp2c":
                case "iinf":
                case "iloc":
                case "idat":
                case "prfl":
                case "uinf":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The duration (mvhd), the first picture size (tkhd) and the udta text tags.</summary>
        private unsafe void readMoov(byte* moov, int size)
        {
            int pos = 8;
            while (pos + 8 <= size)
            {
                int boxSize = (int)be32(moov + pos);
                if (boxSize < 8 || pos + boxSize > size)
                {
                    return;
                }
                string type = Encoding.Latin1.GetString(moov + pos + 4, 4);
                byte* box = moov + pos + 8;
                int length = boxSize - 8;
                if (type == "mvhd" && length >= 20)
                {
                    bool v1 = box[0] == 1;
                    ulong created = v1 ? ((ulong)be32(box + 4) << 32 | be32(box + 8)) : be32(box + 4);
                    uint scale = v1 ? be32(box + 20) : be32(box + 12);
                    ulong duration = v1 && length >= 32 ? ((ulong)be32(box + 24) << 32 | be32(box + 28)) : be32(box + 16);
                    if (scale != 0U)
                    {
                        m_movDuration = (uint)(duration / scale);
                    }
                    if (created != 0UL)
                    {
                        // Seconds since 1904-01-01.
                        DateTime time = new DateTime(1904, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(created);
                        if (time.Year > 1970 && time < DateTime.UtcNow.AddYears(1))
                        {
                            m_movCreationTime = time;
                        }
                    }
                }
                else if (type == "trak" && m_movWidth == 0U)
                {
                    readTrak(box, length);
                }
                else if (type == "udta")
                {
                    readUdta(box, length);
                }
                pos += boxSize;
            }
        }

        private unsafe void readTrak(byte* trak, int size)
        {
            int pos = 0;
            while (pos + 8 <= size)
            {
                int boxSize = (int)be32(trak + pos);
                if (boxSize < 8 || pos + boxSize > size)
                {
                    return;
                }
                if (trak[pos + 4] == (byte)'t' && trak[pos + 5] == (byte)'k' && trak[pos + 6] == (byte)'h' && trak[pos + 7] == (byte)'d')
                {
                    byte* box = trak + pos + 8;
                    int at = box[0] == 1 ? 88 : 76;
                    if (boxSize - 8 >= at + 8)
                    {
                        // 16.16 fixed-point width and height.
                        uint width = be32(box + at) >> 16;
                        uint height = be32(box + at + 4) >> 16;
                        if (width > 0U && height > 0U)
                        {
                            m_movWidth = width;
                            m_movHeight = height;
                            m_xres = width;
                            m_yres = height;
                        }
                    }
                }
                pos += boxSize;
            }
        }

        /// <summary>QuickTime text atoms of udta: 16-bit length, 16-bit language, text.</summary>
        private unsafe void readUdta(byte* udta, int size)
        {
            int pos = 0;
            while (pos + 8 <= size)
            {
                int boxSize = (int)be32(udta + pos);
                if (boxSize < 8 || pos + boxSize > size)
                {
                    return;
                }
                byte* box = udta + pos + 8;
                int length = boxSize - 8;
                string key = Encoding.Latin1.GetString(udta + pos + 4, 4);
                if (length > 4 && udta[pos + 4] == 0xA9)
                {
                    int textLength = box[0] << 8 | box[1];
                    if (textLength > 0 && textLength <= length - 4)
                    {
                        string text = Encoding.UTF8.GetString(box + 4, textLength).TrimEnd('\0', ' ');
                        if (text.Length > 0)
                        {
                            mergeMetaData(new KeyValuePair<string, string>(key, text), m_movMetaProperties);
                        }
                    }
                }
                pos += boxSize;
            }
        }

        private static unsafe uint be32(byte* p)
        {
            return (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
        }
    }
}
