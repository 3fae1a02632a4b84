using System;
using System.IO;
using System.IO.Compression;

namespace NortaRo
{
    internal partial class DeepGZ
    {
        /// <summary>The byte after the raw deflate stream at at, or 0 when there is none.</summary>
        internal static ulong deflateEnd(CarveView v, ulong at)
        {
            CarveBits bits = new CarveBits(v, at);
            return inflateSkip(bits) ? bits.position : 0UL;
        }
    }

    /// <summary>Save games of the Creation Engine (Skyrim, Fallout 4): the parts of their header.</summary>
    internal static class CarveSave
    {
        /// <summary>The FILETIME at pos as a date, or null when it is none a save could hold.</summary>
        internal static DateTime? fileTime(CarveView v, ulong pos)
        {
            if (!v.le32(pos, out uint low) || !v.le32(pos + 4UL, out uint high))
            {
                return null;
            }
            long ticks = (long)((ulong)high << 32 | low);
            if (ticks < 0L || ticks > DateTime.MaxValue.ToFileTimeUtc())
            {
                return null;
            }
            DateTime date = DateTime.FromFileTimeUtc(ticks);
            return date.Year >= 2000 && date.Year < 2200 ? date : null;
        }

        /// <summary>
        /// The end of the header and screenshot of a save whose header (of the size at sizeAt)
        /// ends with the FILETIME and the screenshot's width and height, tail bytes before its
        /// end; 0 when the header is no such header.
        /// </summary>
        internal static ulong afterScreenshot(CarveView v, ulong sizeAt, ulong tail, ulong bytesPerPixel, out DateTime? date)
        {
            date = null;
            if (!v.le32(sizeAt, out uint headerSize) || headerSize < 40U || headerSize > 4096U)
            {
                return 0UL;
            }
            ulong headerEnd = sizeAt + 4UL + headerSize;
            ulong dims = headerEnd - tail - 8UL;
            if (!v.le32(dims, out uint width) || !v.le32(dims + 4UL, out uint height) || width == 0U || height == 0U || width > 4096U || height > 4096U)
            {
                return 0UL;
            }
            date = fileTime(v, dims - 8UL);
            return headerEnd + (ulong)width * height * bytesPerPixel;
        }

        internal static unsafe bool emit(DeepAbstract proto, byte* buffer, int size, ulong nblock, ulong minSize, ulong exactSize, DateTime? date, string ext, string typeName)
        {
            if (exactSize != 0UL)
            {
                return CarveView.emit(proto, nblock, exactSize, ext, typeName, found => found.modifiedDate = date);
            }
            CarveView v = new CarveView(proto, nblock, buffer, size);
            ulong end = CarveEnd.untilNextFile(v, proto, minSize, 2UL << 30);
            return end >= minSize && CarveView.emit(proto, nblock, end, ext, typeName, found => found.modifiedDate = date);
        }
    }

    /// <summary>
    /// Elder Scrolls saves (ESS). Skyrim's "TESV_SAVEGAME" header ends with the save's time and
    /// the size of the screenshot after it (RGB; RGBA in the Special Edition, version 12, whose
    /// body after the screenshot is one compressed block of stated length). The rest, and
    /// Oblivion's "TES4SAVEGAME" saves, state no size: they run to the next file.
    /// </summary>
    internal partial class DeepESS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64)
            {
                return false;
            }
            fLocation = buffer;
            if (CarveView.starts(buffer, size, "TES4SAVEGAME"))
            {
                return CarveSimple.untilNext(this, buffer, size, nblock, "ess", "Elder Scrolls Save - ", 1024UL);
            }
            if (!CarveView.starts(buffer, size, "TESV_SAVEGAME"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            if (!v.le32(17UL, out uint version) || version < 7U || version > 12U)
            {
                return false;
            }
            bool special = version >= 12U;
            ulong shotEnd = CarveSave.afterScreenshot(v, 13UL, special ? 2UL : 0UL, special ? 4UL : 3UL, out DateTime? date);
            if (shotEnd == 0UL)
            {
                return false;
            }
            ulong exact = 0UL;
            // The Special Edition's header ends with its compression type (0: none).
            if (special && v.le32(13UL, out uint headerSize) && v.le16(15UL + headerSize, out uint compression) && compression != 0U)
            {
                // Uncompressed and compressed length, then the compressed body to the end.
                if (!v.le32(shotEnd + 4UL, out uint compressed) || compressed == 0U)
                {
                    return false;
                }
                exact = shotEnd + 8UL + compressed;
            }
            return CarveSave.emit(this, buffer, size, nblock, shotEnd + 1UL, exact, date, "ess", "Elder Scrolls Save - ");
        }
    }

    /// <summary>
    /// Fallout saves (FOS): Fallout 4's "FO4_SAVEGAME" header ends with the save's time and the
    /// size of its RGBA screenshot; Fallout 3 and New Vegas open with "FO3SAVEGAME". The body
    /// states no size: it runs to the next file.
    /// </summary>
    internal partial class DeepFOS
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 64)
            {
                return false;
            }
            fLocation = buffer;
            if (CarveView.starts(buffer, size, "FO3SAVEGAME"))
            {
                CarveView v3 = new CarveView(this, nblock, buffer, size);
                if (!v3.le32(11UL, out uint headerSize) || headerSize < 16U || headerSize > 4096U)
                {
                    return false;
                }
                return CarveSimple.untilNext(this, buffer, size, nblock, "fos", "Fallout Save - ", 15UL + headerSize);
            }
            if (!CarveView.starts(buffer, size, "FO4_SAVEGAME"))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong shotEnd = CarveSave.afterScreenshot(v, 12UL, 0UL, 4UL, out DateTime? date);
            if (shotEnd == 0UL)
            {
                return false;
            }
            return CarveSave.emit(this, buffer, size, nblock, shotEnd + 1UL, 0UL, date, "fos", "Fallout Save - ");
        }
    }

    /// <summary>
    /// Maya binary scenes (MB; MP for Maya PLE): an IFF file whose outer "FOR4" group (32-bit
    /// size) or "FOR8" group (64-bit size) has the form type "Maya"; the group's size gives the
    /// file's.
    /// </summary>
    internal partial class DeepMB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 32)
            {
                return false;
            }
            ulong total;
            if (CarveView.starts(buffer, size, "FOR4") && CarveView.starts(buffer + 8, 4, "Maya"))
            {
                total = 8UL + bigEndian(buffer + 4, 4);
            }
            else if (CarveView.starts(buffer, size, "FOR8") && CarveView.starts(buffer + 12, 4, "Maya"))
            {
                total = 12UL + bigEndian(buffer + 4, 8);
            }
            else if (CarveView.starts(buffer, size, "FOR8") && CarveView.starts(buffer + 16, 4, "Maya"))
            {
                // The size aligned to 8 bytes after the group's tag.
                total = 16UL + bigEndian(buffer + 8, 8);
            }
            else
            {
                return false;
            }
            if (total < 32UL || total > 1UL << 36)
            {
                return false;
            }
            string ext = searchMB || !searchMP ? "mb" : "mp";
            return CarveView.emit(this, nblock, total, ext, "Maya Scene - ");
        }

        private static unsafe ulong bigEndian(byte* p, int count)
        {
            ulong value = 0UL;
            for (int i = 0; i < count; i++)
            {
                value = value << 8 | p[i];
            }
            return value;
        }
    }

    /// <summary>
    /// DefleMask modules (DMF): a zlib stream whose data opens with ".DelekDefleMask."; the
    /// file ends with the stream's Adler-32 after the last deflate block.
    /// </summary>
    internal partial class DeepDMF
    {
        private static readonly byte[] magic = System.Text.Encoding.ASCII.GetBytes(".DelekDefleMask.");

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            // zlib header: deflate with a window of up to 32 KB, no preset dictionary, and the
            // check bits that make it a multiple of 31.
            if (size < 32 || (buffer[0] & 0x0F) != 8 || buffer[0] >> 4 > 7 || (buffer[1] & 0x20) != 0 || (buffer[0] << 8 | buffer[1]) % 31 != 0)
            {
                return false;
            }
            SMALL_CHUNK_SIZE = (uint)Math.Min(size, 4096);
            byte[] head = new byte[SMALL_CHUNK_SIZE];
            new ReadOnlySpan<byte>(buffer, head.Length).CopyTo(head);
            byte[] text = new byte[magic.Length + 1];
            int got = 0;
            try
            {
                using (ZLibStream z = new ZLibStream(new MemoryStream(head), CompressionMode.Decompress))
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
            if (got < text.Length || !text.AsSpan(0, magic.Length).SequenceEqual(magic))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong end = DeepGZ.deflateEnd(v, 2UL);
            return end > 0UL && CarveView.emit(this, nblock, end + 4UL, "dmf", "DefleMask Module - ");
        }
    }
}

namespace NortaRo
{
    /// <summary>
    /// Redis database dumps (RDB): "REDIS" and a four-digit version, then the opcodes and the
    /// key/value records (length-encoded strings) up to the 0xFF end opcode and, from version 5
    /// on, its 8-byte checksum. A record of a type whose layout is not walked here (module and
    /// stream values) leaves the rest to run to the next file.
    /// </summary>
    internal partial class DeepRDB
    {
        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || !CarveView.starts(buffer, size, "REDIS"))
            {
                return false;
            }
            int version = 0;
            for (int i = 5; i < 9; i++)
            {
                if (buffer[i] < (byte)'0' || buffer[i] > (byte)'9')
                {
                    return false;
                }
                version = version * 10 + (buffer[i] - '0');
            }
            if (version < 1 || version > 99)
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            ulong pos = 9UL;
            if (!walk(v, ref pos))
            {
                return pos > 9UL && CarveSimple.untilNext(this, buffer, size, nblock, "rdb", "Redis Database - ", pos);
            }
            return CarveView.emit(this, nblock, pos + (version >= 5 ? 8UL : 0UL), "rdb", "Redis Database - ");
        }

        /// <summary>
        /// Walks the records from pos; true with pos after the end opcode, false with pos at the
        /// first record that could not be walked.
        /// </summary>
        private static bool walk(CarveView v, ref ulong pos)
        {
            for (long n = 0; n < 100000000L; n++)
            {
                if (!v.u8(pos, out uint op))
                {
                    return false;
                }
                ulong at = pos + 1UL;
                bool ok;
                switch (op)
                {
                    case 0xFF:
                        pos = at;
                        return true;
                    case 0xFA: // auxiliary field: name and value
                        ok = skipString(v, ref at) && skipString(v, ref at);
                        break;
                    case 0xFE: // database selector
                    case 0xF8: // idle time
                        ok = length(v, ref at, out _, out bool enc1) && !enc1;
                        break;
                    case 0xFB: // hash table sizes
                        ok = length(v, ref at, out _, out bool enc2) && !enc2 && length(v, ref at, out _, out bool enc3) && !enc3;
                        break;
                    case 0xFD: // expiry in seconds, then the record
                        at += 4UL;
                        ok = true;
                        break;
                    case 0xFC: // expiry in milliseconds, then the record
                        at += 8UL;
                        ok = true;
                        break;
                    case 0xF9: // access frequency
                        at += 1UL;
                        ok = true;
                        break;
                    default:
                        ok = skipString(v, ref at) && skipValue(v, op, ref at);
                        break;
                }
                if (!ok)
                {
                    return false;
                }
                pos = at;
            }
            return false;
        }

        private static bool skipValue(CarveView v, uint type, ref ulong at)
        {
            ulong count;
            switch (type)
            {
                case 0: // string
                case 9: // zipmap
                case 10: // ziplist
                case 11: // intset
                case 12: // sorted set in a ziplist
                case 13: // hash in a ziplist
                case 16: // hash in a listpack
                case 17: // sorted set in a listpack
                case 20: // set in a listpack
                    return skipString(v, ref at);
                case 1: // list
                case 2: // set
                case 14: // quicklist of ziplists
                    if (!count0(v, ref at, out count))
                    {
                        return false;
                    }
                    for (ulong i = 0; i < count; i++)
                    {
                        if (!skipString(v, ref at))
                        {
                            return false;
                        }
                    }
                    return true;
                case 4: // hash: field and value
                    if (!count0(v, ref at, out count))
                    {
                        return false;
                    }
                    for (ulong i = 0; i < count * 2UL; i++)
                    {
                        if (!skipString(v, ref at))
                        {
                            return false;
                        }
                    }
                    return true;
                case 3: // sorted set: member and score as text (253-255: NaN and infinities)
                case 5: // sorted set: member and binary double
                    if (!count0(v, ref at, out count))
                    {
                        return false;
                    }
                    for (ulong i = 0; i < count; i++)
                    {
                        if (!skipString(v, ref at))
                        {
                            return false;
                        }
                        if (type == 5)
                        {
                            at += 8UL;
                        }
                        else
                        {
                            if (!v.u8(at, out uint len))
                            {
                                return false;
                            }
                            at += 1UL + (len >= 253U ? 0UL : len);
                        }
                    }
                    return true;
                case 18: // quicklist of listpacks: container type, then the listpack
                    if (!count0(v, ref at, out count))
                    {
                        return false;
                    }
                    for (ulong i = 0; i < count; i++)
                    {
                        if (!length(v, ref at, out _, out bool encoded) || encoded || !skipString(v, ref at))
                        {
                            return false;
                        }
                    }
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>A plain length that counts elements (at most a billion).</summary>
        private static bool count0(CarveView v, ref ulong at, out ulong count)
        {
            return length(v, ref at, out count, out bool encoded) && !encoded && count < 1000000000UL;
        }

        /// <summary>
        /// A length: 6 bits, 14 bits, or 32/64 bits big-endian after 0x80/0x81; encoded (the top
        /// bits 11) gives the format of a special string in value.
        /// </summary>
        private static bool length(CarveView v, ref ulong at, out ulong value, out bool encoded)
        {
            value = 0UL;
            encoded = false;
            if (!v.u8(at, out uint b))
            {
                return false;
            }
            at++;
            switch (b >> 6)
            {
                case 0:
                    value = b & 0x3FU;
                    return true;
                case 1:
                    if (!v.u8(at, out uint low))
                    {
                        return false;
                    }
                    at++;
                    value = (b & 0x3FU) << 8 | low;
                    return true;
                case 2:
                    if (b == 0x80U && v.be32(at, out uint v32))
                    {
                        at += 4UL;
                        value = v32;
                        return true;
                    }
                    if (b == 0x81U && v.be32(at, out uint high) && v.be32(at + 4UL, out uint rest))
                    {
                        at += 8UL;
                        value = (ulong)high << 32 | rest;
                        return true;
                    }
                    return false;
                default:
                    encoded = true;
                    value = b & 0x3FU;
                    return true;
            }
        }

        /// <summary>A string: its length and bytes, an 8/16/32-bit integer, or LZF-compressed.</summary>
        private static bool skipString(CarveView v, ref ulong at)
        {
            if (!length(v, ref at, out ulong len, out bool encoded))
            {
                return false;
            }
            if (!encoded)
            {
                if (len > 1UL << 32)
                {
                    return false;
                }
                at += len;
                return true;
            }
            switch (len)
            {
                case 0:
                    at += 1UL;
                    return true;
                case 1:
                    at += 2UL;
                    return true;
                case 2:
                    at += 4UL;
                    return true;
                case 3:
                    if (!count0(v, ref at, out ulong packed) || !count0(v, ref at, out _))
                    {
                        return false;
                    }
                    at += packed;
                    return true;
                default:
                    return false;
            }
        }
    }
}
