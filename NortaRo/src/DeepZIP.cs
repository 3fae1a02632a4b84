using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// ZIP archives and the documents kept in one: the local entries from the first local header
    /// to the central directory (an entry whose sizes follow its data leaves the rest to a search),
    /// the end-of-central-directory record (its ZIP64 record where the sizes need it) and its
    /// comment. The archive is named by what it holds: an OpenDocument or EPUB mimetype, an Office
    /// Open XML or XPS main part in [Content_Types].xml, an Android manifest, a web application or
    /// a Java manifest; other archives are zip.
    /// </summary>
    internal partial class DeepZIP : DeepAbstract
    {
        private const uint LocalSig = 0x04034B50U, CentralSig = 0x02014B50U, EndSig = 0x06054B50U;
        private const uint DescriptorSig = 0x08074B50U, End64Sig = 0x06064B50U, Locator64Sig = 0x07064B50U;

        // What marks each type, in the archive's names (each between two newlines), its mimetype
        // or its [Content_Types].xml, tested in this order.
        private static readonly (string mark, string ext)[] kinds =
        {
            ("application/epub+zip\n", "epub"),
            ("opendocument.text\n", "odt"),
            ("opendocument.spreadsheet\n", "ods"),
            ("opendocument.presentation\n", "odp"),
            ("wordprocessingml.template.main+xml", "dotx"),
            ("wordprocessingml.document.main+xml", "docx"),
            ("ms-excel.sheet.binary.macroEnabled.main", "xlsb"),
            ("spreadsheetml.sheet.main+xml", "xlsx"),
            ("presentationml.slideshow.main+xml", "ppsx"),
            ("presentationml.presentation.main+xml", "pptx"),
            ("ms-visio.drawing.main+xml", "vsdx"),
            ("xps-fixeddocumentsequence+xml", "xps"),
            ("\nAndroidManifest.xml\n", "apk"),
            ("\nWEB-INF/", "war"),
            ("\nMETA-INF/MANIFEST.MF\n", "jar"),
        };

        public DeepZIP(DeepScanner scanner, ulong block) : base(scanner, block)
        {
        }

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 30 || *(uint*)buffer != LocalSig || !saneLocal(buffer))
            {
                return false;
            }
            CarveView v = new CarveView(this, nblock, buffer, size);
            byte[] h = new byte[30];
            ulong pos = 0UL;
            bool streamed = false;
            while (true)
            {
                if (!v.read(pos, h, 30))
                {
                    return false;
                }
                uint sig = BitConverter.ToUInt32(h, 0);
                if (sig == CentralSig)
                {
                    break;
                }
                fixed (byte* p = h)
                {
                    if (sig != LocalSig || !saneLocal(p))
                    {
                        return false;
                    }
                }
                uint flags = BitConverter.ToUInt16(h, 6);
                uint packed = BitConverter.ToUInt32(h, 18);
                if ((flags & 8U) != 0U && packed == 0U || packed == 0xFFFFFFFFU)
                {
                    streamed = true;
                    break;
                }
                pos += 30UL + BitConverter.ToUInt16(h, 26) + BitConverter.ToUInt16(h, 28) + packed;
                if ((flags & 8U) != 0U)
                {
                    pos += v.le32(pos, out uint d) && d == DescriptorSig ? 16UL : 12UL;
                }
            }
            byte[] endSig = BitConverter.GetBytes(EndSig);
            for (ulong from = pos; ;)
            {
                long at = CarveEnd.find(v, from, ulong.MaxValue >> 1, endSig);
                if (at < 0L)
                {
                    return false;
                }
                if (endRecord(v, (ulong)at, out ulong cdOffset, out ulong cdEnd, out ulong cdSize, out ulong entries, out uint comment)
                    && cdSize <= cdEnd && v.le32(cdEnd - cdSize, out uint first) && first == CentralSig)
                {
                    // The end of an archive: the one that starts here when its central directory
                    // lies where the record says (and where the walk reached it).
                    ulong cdAt = cdEnd - cdSize;
                    if (cdOffset == cdAt && (streamed || cdOffset == pos))
                    {
                        string ext = kindOf(v, cdOffset, cdEnd, entries, out ValueType date);
                        bool archive = ext == "zip" || ext == "jar" || ext == "apk" || ext == "war";
                        return CarveView.emit(this, nblock, (ulong)at + 22UL + comment, ext, ext.ToUpperInvariant() + (archive ? " Archive - " : " Document - "),
                            d => d.modifiedDate = date);
                    }
                    // Another archive's end: one that starts before this header holds it as an
                    // entry; one that starts after it lies in the entry searched, and the search
                    // goes on.
                    if (!streamed || cdOffset > cdAt)
                    {
                        return false;
                    }
                }
                from = (ulong)at + 4UL;
            }
        }

        /// <summary>
        /// A local header whose version, compression method and name could be a ZIP entry's.
        /// </summary>
        private static unsafe bool saneLocal(byte* h)
        {
            uint method = *(ushort*)(h + 8);
            return h[4] <= 63 && (method <= 20U || method >= 93U && method <= 99U) && *(ushort*)(h + 26) != 0;
        }

        /// <summary>
        /// The end-of-central-directory record at eocd of a single-disk archive: where it says its
        /// central directory starts and how long it is, where the directory has to end (at the
        /// record, or at the ZIP64 record that the locator before it names), the number of entries
        /// and the comment's length. False when the record cannot be one.
        /// </summary>
        private static bool endRecord(CarveView v, ulong eocd, out ulong cdOffset, out ulong cdEnd, out ulong cdSize, out ulong entries, out uint comment)
        {
            cdOffset = cdSize = entries = 0UL;
            cdEnd = eocd;
            if (!v.le16(eocd + 4UL, out uint disk) || !v.le16(eocd + 6UL, out uint cdDisk) || !v.le16(eocd + 10UL, out uint total)
                || !v.le32(eocd + 12UL, out uint size) || !v.le32(eocd + 16UL, out uint offset) || !v.le16(eocd + 20UL, out comment)
                || disk != 0U || cdDisk != 0U)
            {
                comment = 0U;
                return false;
            }
            cdOffset = offset;
            cdSize = size;
            entries = total;
            if (size == 0xFFFFFFFFU || offset == 0xFFFFFFFFU || total == 0xFFFFU)
            {
                if (eocd < 20UL || !v.le32(eocd - 20UL, out uint locator) || locator != Locator64Sig || !le64(v, eocd - 12UL, out cdEnd)
                    || !v.le32(cdEnd, out uint sig) || sig != End64Sig || !le64(v, cdEnd + 32UL, out entries)
                    || !le64(v, cdEnd + 40UL, out cdSize) || !le64(v, cdEnd + 48UL, out cdOffset))
                {
                    return false;
                }
            }
            return entries > 0UL;
        }

        private static bool le64(CarveView v, ulong offset, out ulong value)
        {
            bool read = v.le32(offset, out uint low) & v.le32(offset + 4UL, out uint high);
            value = (ulong)high << 32 | low;
            return read;
        }

        /// <summary>
        /// The extension of the archive whose central directory lies from cdStart to cdEnd, from
        /// its entries' names, its mimetype and its [Content_Types].xml; date is its newest entry's
        /// time (null when every entry keeps the earliest DOS year, as Office writes them).
        /// </summary>
        private static string kindOf(CarveView v, ulong cdStart, ulong cdEnd, ulong entries, out ValueType date)
        {
            StringBuilder marks = new StringBuilder("\n");
            byte[] h = new byte[46];
            date = null;
            ulong pos = cdStart;
            for (ulong i = 0UL; i < entries && pos + 46UL <= cdEnd && v.read(pos, h, 46) && BitConverter.ToUInt32(h, 0) == CentralSig; i++)
            {
                int nameLength = BitConverter.ToUInt16(h, 28);
                byte[] name = new byte[nameLength];
                if (!v.read(pos + 46UL, name, nameLength))
                {
                    break;
                }
                string text = Encoding.UTF8.GetString(name);
                marks.Append(text).Append('\n');
                if (text == "mimetype" || text == "[Content_Types].xml")
                {
                    marks.Append(entryText(v, h)).Append('\n');
                }
                ValueType time = dosTime(BitConverter.ToUInt16(h, 14), BitConverter.ToUInt16(h, 12));
                if (time != null && (date == null || (DateTime)time > (DateTime)date))
                {
                    date = time;
                }
                pos += 46UL + (ulong)nameLength + BitConverter.ToUInt16(h, 30) + BitConverter.ToUInt16(h, 32);
            }
            string all = marks.ToString();
            foreach ((string mark, string ext) in kinds)
            {
                if (all.Contains(mark, StringComparison.Ordinal))
                {
                    return ext;
                }
            }
            return "zip";
        }

        /// <summary>
        /// An entry's DOS date and time; null when it is no valid one or lies in 1980, the
        /// earliest DOS year, which Office writes for every entry.
        /// </summary>
        private static ValueType dosTime(uint day, uint time)
        {
            int year = 1980 + (int)(day >> 9), month = (int)(day >> 5 & 15U), mday = (int)(day & 31U);
            int hour = (int)(time >> 11), minute = (int)(time >> 5 & 63U), second = (int)(time & 31U) * 2;
            if (year == 1980 || month < 1 || month > 12 || mday < 1 || mday > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
            {
                return null;
            }
            return new DateTime(year, month, mday, hour, minute, second);
        }

        /// <summary>
        /// The first 64 KiB of the text of the entry whose central header is h (stored or
        /// deflated, up to 1 MiB of it packed); empty when it cannot be read.
        /// </summary>
        private static string entryText(CarveView v, byte[] h)
        {
            uint method = BitConverter.ToUInt16(h, 10);
            uint packed = BitConverter.ToUInt32(h, 20);
            ulong local = BitConverter.ToUInt32(h, 42);
            if (packed > 1U << 20 || method != 0U && method != 8U || !v.le32(local, out uint sig) || sig != LocalSig
                || !v.le16(local + 26UL, out uint nameLength) || !v.le16(local + 28UL, out uint extraLength))
            {
                return "";
            }
            byte[] data = new byte[packed];
            if (!v.read(local + 30UL + nameLength + extraLength, data, data.Length))
            {
                return "";
            }
            if (method == 0U)
            {
                return Encoding.UTF8.GetString(data, 0, Math.Min(data.Length, 64 * 1024));
            }
            byte[] text = new byte[64 * 1024];
            int n = 0;
            try
            {
                using (DeflateStream z = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
                {
                    for (int r; n < text.Length && (r = z.Read(text, n, text.Length - n)) > 0;)
                    {
                        n += r;
                    }
                }
            }
            catch (InvalidDataException)
            {
            }
            return Encoding.UTF8.GetString(text, 0, n);
        }
    }
}
