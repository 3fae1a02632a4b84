using System;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// MPEG audio: an ID3v2 tag, the chain of frames (each frame's length comes from its
    /// header) and an ID3v1 tag after them.
    /// </summary>
    internal partial class DeepMP3
    {
        private static readonly int[,] bitrates = new int[,]
        {
            // MPEG-1 layer 1, 2, 3; MPEG-2/2.5 layer 1, 2/3 (kbit/s, index 1..14)
            { 0, 32, 64, 96, 128, 160, 192, 224, 256, 288, 320, 352, 384, 416, 448 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320, 384 },
            { 0, 32, 40, 48, 56, 64, 80, 96, 112, 128, 160, 192, 224, 256, 320 },
            { 0, 32, 48, 56, 64, 80, 96, 112, 128, 144, 160, 176, 192, 224, 256 },
            { 0, 8, 16, 24, 32, 40, 48, 56, 64, 80, 96, 112, 128, 144, 160 }
        };

        private static readonly int[] sampleRates = new int[] { 44100, 48000, 32000 };

        /// <summary>The length of the frame whose 4-byte header is h, or 0 when it is none.</summary>
        internal static int frameLength(byte[] h)
        {
            if (h[0] != 0xFF || (h[1] & 0xE0) != 0xE0)
            {
                return 0;
            }
            int version = (h[1] >> 3) & 3; // 0: 2.5, 2: 2, 3: 1
            int layer = (h[1] >> 1) & 3;   // 1: III, 2: II, 3: I
            int bitrateIndex = h[2] >> 4;
            int rateIndex = (h[2] >> 2) & 3;
            int padding = (h[2] >> 1) & 1;
            // Version, layer, bit rate and sample rate 01/00/1111/11 and emphasis 10 are reserved.
            if (version == 1 || layer == 0 || bitrateIndex == 0 || bitrateIndex == 15 || rateIndex == 3 || (h[3] & 3) == 2)
            {
                return 0;
            }
            int row = version == 3 ? 3 - layer : (layer == 3 ? 3 : 4);
            int bitrate = bitrates[row, bitrateIndex] * 1000;
            int rate = sampleRates[rateIndex] >> (version == 3 ? 0 : version == 2 ? 1 : 2);
            if (layer == 3)
            {
                return (12 * bitrate / rate + padding) * 4;
            }
            int factor = layer == 1 && version != 3 ? 72 : 144;
            return factor * bitrate / rate + padding;
        }

        /// <summary>Whether frame header h belongs to the same stream as the first one, f.</summary>
        private static bool sameStream(byte[] f, byte[] h)
        {
            return (h[1] & 0xFE) == (f[1] & 0xFE) && (h[2] & 0x0C) == (f[2] & 0x0C) && (h[3] >> 6 == 3) == (f[3] >> 6 == 3);
        }

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            // ID3v2: version 2 to 4, a revision, flags only in the high nibble, a synchsafe size.
            bool id3 = CarveView.starts(buffer, size, "ID3") && buffer[3] >= 2 && buffer[3] <= 4 && buffer[4] != 0xFF && (buffer[5] & 0x0F) == 0 && (buffer[6] | buffer[7] | buffer[8] | buffer[9]) < 0x80;
            if (!id3 && !(buffer[0] == 0xFF && (buffer[1] & 0xE0) == 0xE0))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 0UL;
            if (id3)
            {
                ulong tag = (ulong)(buffer[6] << 21 | buffer[7] << 14 | buffer[8] << 7 | buffer[9]);
                pos = 10UL + tag + ((buffer[5] & 0x10) != 0 ? 10UL : 0UL);
            }
            byte[] header = new byte[4];
            if (id3)
            {
                // Some taggers leave zero padding after the size the tag states.
                for (int n = 0; n < 65536 && v.read(pos, header, 1) && header[0] == 0; n++)
                {
                    pos++;
                }
            }
            byte[] first = new byte[4];
            byte[] body = new byte[4096];
            int frames = 0;
            int repeating = 0;
            while (v.read(pos, header, 4))
            {
                int length = frameLength(header);
                if (length < 24)
                {
                    break;
                }
                if (frames == 0)
                {
                    Array.Copy(header, first, 4);
                }
                else if (!sameStream(first, header))
                {
                    // A stream keeps its version, layer, sample rate and mono or stereo.
                    break;
                }
                if (frames < 32 && length <= body.Length + 4 && v.read(pos + 4UL, body, length - 4) && body.AsSpan(0, length - 4).IndexOf(header) >= 0)
                {
                    // Coded audio holds no copy of its own frame header; tables and code that
                    // repeat every few bytes do.
                    repeating++;
                }
                pos += (ulong)length;
                frames++;
            }
            // Without a tag only a run of frames shows an MP3, not a chance 0xFFE.
            if (frames < (id3 ? 2 : 8) || repeating * 4 > Math.Min(frames, 32))
            {
                return false;
            }
            byte[] v1 = new byte[3];
            if (v.read(pos, v1, 3) && v1[0] == (byte)'T' && v1[1] == (byte)'A' && v1[2] == (byte)'G')
            {
                pos += 128UL;
            }
            return CarveView.emit(this, nblock, pos, "mp3", "MP3 Audio - ");
        }
    }

    /// <summary>
    /// MPEG program stream: pack headers and PES packets up to the end code, or up to the first
    /// thing that is neither.
    /// </summary>
    internal partial class DeepMPG
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 1 || buffer[3] != 0xBA)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[14];
            ulong pos = 0UL;
            int packs = 0;
            while (v.read(pos, h, 6))
            {
                if (h[0] != 0 || h[1] != 0 || h[2] != 1)
                {
                    break;
                }
                byte code = h[3];
                if (code == 0xB9)
                {
                    pos += 4UL;
                    break;
                }
                if (code == 0xBA)
                {
                    if (!v.read(pos, h, 14))
                    {
                        break;
                    }
                    if ((h[4] & 0xC0) == 0x40)
                    {
                        // MPEG-2 pack header: 14 bytes and its stuffing.
                        pos += 14UL + (ulong)(h[13] & 7);
                    }
                    else if ((h[4] & 0xF0) == 0x20)
                    {
                        pos += 12UL;
                    }
                    else
                    {
                        break;
                    }
                    packs++;
                    continue;
                }
                if (code < 0xBB)
                {
                    break;
                }
                // System header, PES packet or padding: 16-bit length.
                pos += 6UL + (ulong)(h[4] << 8 | h[5]);
            }
            if (packs < 2)
            {
                return false;
            }
            return CarveView.emit(this, nblock, pos, "mpg", "MPEG Video - ");
        }
    }

    /// <summary>MXF: the KLV packets from the header partition on, up to the first that is none.</summary>
    internal partial class DeepMXF
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            // Header partition pack key: 06 0E 2B 34 02 05 01 01 0D 01 02 01 01 02 xx xx.
            if (size < 32 || buffer[0] != 0x06 || buffer[1] != 0x0E || buffer[2] != 0x2B || buffer[3] != 0x34 || buffer[4] != 0x02 || buffer[5] != 0x05 || buffer[8] != 0x0D || buffer[9] != 0x01 || buffer[10] != 0x02 || buffer[11] != 0x01 || buffer[12] != 0x01 || buffer[13] != 0x02)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] key = new byte[4];
            byte[] len = new byte[9];
            ulong pos = 0UL;
            int packets = 0;
            while (v.read(pos, key, 4) && key[0] == 0x06 && key[1] == 0x0E && key[2] == 0x2B && key[3] == 0x34)
            {
                if (!v.read(pos + 16UL, len, 1))
                {
                    break;
                }
                ulong length;
                ulong header = 17UL;
                if ((len[0] & 0x80) == 0)
                {
                    length = len[0];
                }
                else
                {
                    int n = len[0] & 0x7F;
                    if (n == 0 || n > 8 || !v.read(pos + 17UL, len, n))
                    {
                        break;
                    }
                    length = 0UL;
                    for (int i = 0; i < n; i++)
                    {
                        length = length << 8 | len[i];
                    }
                    header += (ulong)n;
                }
                if (packets == 0)
                {
                    m_HeaderByteCount = length;
                }
                pos += header + length;
                packets++;
            }
            return packets > 1 && CarveView.emit(this, nblock, pos, "mxf", "MXF Video - ");
        }
    }

    /// <summary>REX2 loops: an IFF "CAT " chunk of type REX2.</summary>
    internal partial class DeepRX2
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "CAT ") || !CarveView.starts(buffer + 8, 4, "REX2"))
            {
                return false;
            }
            uint length = (uint)(buffer[4] << 24 | buffer[5] << 16 | buffer[6] << 8 | buffer[7]);
            return CarveView.emit(this, nblock, 8UL + length + (length & 1U), "rx2", "REX2 Loop - ");
        }
    }

    /// <summary>
    /// Text formats: the signature at the block start tells the type; the file ends after its
    /// closing mark (the brace that closes an RTF, "&lt;/html&gt;", "END:VCALENDAR"...), or
    /// where the text stops (a NUL or a control byte no text holds).
    /// </summary>
    internal partial class DeepRTF
    {
        private const ulong maxTextSize = 64UL << 20;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16)
            {
                return false;
            }
            string head = Encoding.Latin1.GetString(buffer, Math.Min(size, 1024));
            string ext = null;
            string typeName = null;
            string endMark = null;
            bool braces = false;
            if (head.StartsWith("{\\rtf", StringComparison.Ordinal) && searchRTF)
            {
                ext = "rtf";
                typeName = "RTF Document - ";
                braces = true;
                isRTF = true;
            }
            else if ((head.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || head.StartsWith("<html", StringComparison.OrdinalIgnoreCase)) && searchHTML)
            {
                ext = "html";
                typeName = "HTML Document - ";
                endMark = "</html>";
            }
            else if (head.StartsWith("<?xml", StringComparison.Ordinal) || head.StartsWith("<svg", StringComparison.Ordinal))
            {
                if (head.Contains("<plist", StringComparison.Ordinal) && searchPLIST)
                {
                    ext = "plist";
                    endMark = "</plist>";
                }
                else if (head.Contains("<svg", StringComparison.Ordinal) && searchSVG)
                {
                    ext = "svg";
                    endMark = "</svg>";
                }
                else if (head.Contains("<gpx", StringComparison.Ordinal) && searchGPX)
                {
                    ext = "gpx";
                    endMark = "</gpx>";
                }
                else if (head.Contains("<en-export", StringComparison.Ordinal) && searchENEX)
                {
                    ext = "enex";
                    endMark = "</en-export>";
                }
                else if (head.Contains("<FictionBook", StringComparison.Ordinal) && searchFB2)
                {
                    ext = "fb2";
                    endMark = "</FictionBook>";
                }
                else if (head.Contains("<x:xmpmeta", StringComparison.Ordinal) && searchXMP)
                {
                    ext = "xmp";
                    endMark = "</x:xmpmeta>";
                }
                else if (head.Contains("<html", StringComparison.OrdinalIgnoreCase) && searchHTML)
                {
                    ext = "html";
                    endMark = "</html>";
                }
                else if (searchXML)
                {
                    ext = "xml";
                }
                typeName = ext == null ? null : ext.ToUpperInvariant() + " Document - ";
            }
            else if (head.StartsWith("BEGIN:VCALENDAR", StringComparison.Ordinal) && searchICS)
            {
                ext = "ics";
                typeName = "iCalendar - ";
                endMark = "END:VCALENDAR";
            }
            else if (head.StartsWith("BEGIN:VCARD", StringComparison.Ordinal) && searchVCF)
            {
                ext = "vcf";
                typeName = "vCard - ";
            }
            else if (head.StartsWith("%!PS-Adobe-", StringComparison.Ordinal))
            {
                int eol = head.IndexOfAny(new[] { '\r', '\n' });
                bool eps = eol > 0 && head.Substring(0, eol).Contains("EPSF", StringComparison.Ordinal);
                if (eps ? searchEPS : searchPS)
                {
                    ext = eps ? "eps" : "ps";
                    typeName = eps ? "EPS Image - " : "PostScript Document - ";
                    endMark = "%%EOF";
                }
            }
            else if ((head.StartsWith("\\documentclass", StringComparison.Ordinal) || head.StartsWith("\\documentstyle", StringComparison.Ordinal)) && searchTEX)
            {
                ext = "tex";
                typeName = "TeX Document - ";
                endMark = "\\end{document}";
            }
            else if (head.StartsWith("#LyX ", StringComparison.Ordinal) && searchLYX)
            {
                ext = "lyx";
                typeName = "LyX Document - ";
                endMark = "\\end_document";
            }
            else if (head.StartsWith("-----BEGIN RSA PRIVATE KEY-----", StringComparison.Ordinal) && searchRSA)
            {
                ext = "rsa";
                typeName = "RSA Key - ";
                endMark = "-----END RSA PRIVATE KEY-----";
            }
            else if (head.StartsWith("From ", StringComparison.Ordinal) && head.Contains("\nFrom:", StringComparison.Ordinal) == false && head.Contains("\n", StringComparison.Ordinal) && searchMBOX)
            {
                ext = "mbox";
                typeName = "Mailbox - ";
            }
            if (ext == null)
            {
                return false;
            }
            ulong end = textEnd(new CarveView(this, nblock, buffer, size), endMark, braces);
            if (end < 16UL)
            {
                return false;
            }
            return CarveView.emit(this, nblock, end, ext, typeName);
        }

        /// <summary>Where the text ends: after its closing mark, or at the first byte no text holds.</summary>
        private static ulong textEnd(CarveView v, string endMark, bool braces)
        {
            byte[] chunk = new byte[64 * 1024];
            byte[] mark = endMark == null ? null : Encoding.ASCII.GetBytes(endMark);
            int matched = 0;
            long depth = 0;
            bool escaped = false;
            ulong pos = 0UL;
            while (pos < maxTextSize)
            {
                int n = chunk.Length;
                while (n > 0 && !v.read(pos, chunk, n))
                {
                    n >>= 1;
                }
                if (n == 0)
                {
                    return pos;
                }
                for (int i = 0; i < n; i++)
                {
                    byte b = chunk[i];
                    if (b == 0 || b < 0x09 || b > 0x0D && b < 0x20 && b != 0x1B)
                    {
                        return pos + (ulong)i;
                    }
                    if (braces)
                    {
                        if (escaped)
                        {
                            escaped = false;
                        }
                        else if (b == (byte)'\\')
                        {
                            escaped = true;
                        }
                        else if (b == (byte)'{')
                        {
                            depth++;
                        }
                        else if (b == (byte)'}' && --depth == 0)
                        {
                            return pos + (ulong)i + 1UL;
                        }
                    }
                    if (mark != null)
                    {
                        byte m = mark[matched];
                        if (b == m || b >= (byte)'A' && b <= (byte)'Z' && b + 32 == m || b >= (byte)'a' && b <= (byte)'z' && b - 32 == m)
                        {
                            matched++;
                            if (matched == mark.Length)
                            {
                                ulong end = pos + (ulong)i + 1UL;
                                // The line break after the mark belongs to the file.
                                byte[] tail = new byte[2];
                                if (v.read(end, tail, 2))
                                {
                                    if (tail[0] == (byte)'\r')
                                    {
                                        end += tail[1] == (byte)'\n' ? 2UL : 1UL;
                                    }
                                    else if (tail[0] == (byte)'\n')
                                    {
                                        end += 1UL;
                                    }
                                }
                                return end;
                            }
                        }
                        else
                        {
                            matched = b == mark[0] ? 1 : 0;
                        }
                    }
                }
                pos += (ulong)n;
            }
            return pos;
        }
    }
}
