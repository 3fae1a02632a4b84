using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    /// <summary>
    /// OpenEXR carving: the header attributes (of every part of a multi-part file) give the data
    /// window, compression, tiling, chunk type and count; the chunk offset tables follow, and the
    /// file ends where the chunk that lies last ends.
    /// </summary>
    internal partial class DeepEXR
    {
        private int minX;
        private int maxX;
        private uint tileMode;

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (size < 16 || buffer[0] != 0x76 || buffer[1] != 0x2F || buffer[2] != 0x31 || buffer[3] != 0x01)
            {
                return false;
            }
            uint flags = (uint)(buffer[4] | buffer[5] << 8 | buffer[6] << 16 | buffer[7] << 24);
            if ((flags & 0xFF) != 2U || (flags & ~0x1EFFU) != 0U)
            {
                return false;
            }
            DeepEXR deep = new DeepEXR(scanner, nblock);
            try
            {
                ulong end = deep.walk(new CarveView(deep, nblock, buffer, size), flags);
                if (end == 0UL)
                {
                    return false;
                }
                return CarveView.emit(this, nblock, end, "exr", msg1004, d =>
                {
                    deep.setFileNameAndDate();
                    d.setDetectedFileName(deep.detectedFileName());
                    d.modifiedDate = deep.modifiedDate;
                });
            }
            finally
            {
                deep.Dispose();
                GC.KeepAlive(this);
            }
        }

        /// <summary>Reads the headers and offset tables; the file's size, or 0 when it is none.</summary>
        private ulong walk(CarveView v, uint flags)
        {
            version = flags;
            isSingleTile = (flags & 0x200U) != 0U;
            isAttrLongName = (flags & 0x400U) != 0U;
            isContainsDeepData = (flags & 0x800U) != 0U;
            isMultipart = (flags & 0x1000U) != 0U;
            isSingleScanLine = !isSingleTile && !isMultipart && !isContainsDeepData;
            maxAttrNameLength = isAttrLongName ? 255 : 31;
            ulong pos = 8UL;
            List<(int minY, int maxY, int minX, int maxX, exr_compression compression, uint type, uint chunks, uint tileX, uint tileY, uint mode)> parts = new List<(int, int, int, int, exr_compression, uint, uint, uint, uint, uint)>();
            while (true)
            {
                exr_compression compression = exr_compression.EXRC_NO_COMPRESSION;
                uint type = isSingleTile ? 1U : isContainsDeepData ? 2U : 0U;
                chunkCount = 0U;
                tileInfo = new Tuple<uint, uint>(0U, 0U);
                tileMode = 0U;
                int attributes = 0;
                while (true)
                {
                    string name = readString(v, ref pos, maxAttrNameLength);
                    if (name == null)
                    {
                        return 0UL;
                    }
                    if (name.Length == 0)
                    {
                        break;
                    }
                    string attrType = readString(v, ref pos, maxAttrNameLength);
                    if (attrType == null || !v.le32(pos, out uint attrSize) || attrSize > 0x1000000U)
                    {
                        return 0UL;
                    }
                    pos += 4UL;
                    currentAttrFileOffset = (int)pos;
                    readAttribute(v, pos, name, attrType, (int)attrSize, ref compression, ref type);
                    pos += attrSize;
                    attributes++;
                }
                if (attributes == 0)
                {
                    // The empty header that ends a multi-part list.
                    break;
                }
                parts.Add((minY, maxY, minX, maxX, compression, type, chunkCount, tileInfo.Item1, tileInfo.Item2, tileMode));
                chunkCountAndTypeAndCompressionForPart.Add(new Tuple<ulong, uint, uint>(chunkCount, type, (uint)compression));
                if (!isMultipart)
                {
                    break;
                }
            }
            if (parts.Count == 0)
            {
                return 0UL;
            }
            // The offset tables, one per part.
            List<(ulong offset, uint type)> chunks = new List<(ulong, uint)>();
            foreach (var part in parts)
            {
                ulong count = part.chunks;
                if (count == 0UL)
                {
                    count = chunkCountOf(part.minY, part.maxY, part.minX, part.maxX, part.compression, part.type, part.tileX, part.tileY, part.mode);
                }
                if (count == 0UL || count > 0x10000000UL)
                {
                    return 0UL;
                }
                ulong last = 0UL;
                byte[] entry = new byte[8];
                for (ulong i = 0UL; i < count; i++)
                {
                    if (!v.read(pos + i * 8UL, entry, 8))
                    {
                        return 0UL;
                    }
                    ulong offset = BitConverter.ToUInt64(entry, 0);
                    if (i == 0UL && firstScanLineBlockOffset == 0UL)
                    {
                        firstScanLineBlockOffset = offset;
                    }
                    if (offset > last)
                    {
                        last = offset;
                    }
                }
                pos += count * 8UL;
                chunks.Add((last, part.type));
            }
            ulong end = pos;
            foreach (var chunk in chunks)
            {
                ulong at = chunk.offset + (isMultipart ? 4UL : 0UL);
                ulong chunkEnd;
                switch (chunk.type)
                {
                    case 0U:
                        // y, data size, data.
                        if (!v.le32(at + 4UL, out uint lineSize))
                        {
                            return 0UL;
                        }
                        chunkEnd = at + 8UL + lineSize;
                        break;
                    case 1U:
                        // Tile and level coordinates, data size, data.
                        if (!v.le32(at + 16UL, out uint tileSize))
                        {
                            return 0UL;
                        }
                        chunkEnd = at + 20UL + tileSize;
                        break;
                    default:
                        {
                            // Deep: coordinates, then the packed offset table size, the packed
                            // sample data size and the unpacked size, then both packed blocks.
                            ulong head = chunk.type == 2U ? 4UL : 16UL;
                            byte[] sizes = new byte[16];
                            if (!v.read(at + head, sizes, 16))
                            {
                                return 0UL;
                            }
                            chunkEnd = at + head + 24UL + BitConverter.ToUInt64(sizes, 0) + BitConverter.ToUInt64(sizes, 8);
                            break;
                        }
                }
                end = Math.Max(end, chunkEnd);
            }
            fileSize = end;
            return end;
        }

        private static string readString(CarveView v, ref ulong pos, int maxLength)
        {
            byte[] b = new byte[1];
            StringBuilder text = new StringBuilder();
            for (int i = 0; i <= maxLength; i++)
            {
                if (!v.read(pos, b, 1))
                {
                    return null;
                }
                pos++;
                if (b[0] == 0)
                {
                    return text.ToString();
                }
                if (b[0] < 0x20 || b[0] > 0x7E)
                {
                    return null;
                }
                text.Append((char)b[0]);
            }
            return null;
        }

        private void readAttribute(CarveView v, ulong pos, string name, string type, int size, ref exr_compression compression, ref uint chunkKind)
        {
            switch (name)
            {
                case "compression":
                    if (v.u8(pos, out uint c) && c <= 9U)
                    {
                        compression = (exr_compression)c;
                        pixelLinesPerBlock = getPixelLineCountPerBlockByCompression(compression);
                    }
                    return;
                case "dataWindow":
                    if (size >= 16 && v.le32(pos, out uint x0) && v.le32(pos + 4UL, out uint y0) && v.le32(pos + 8UL, out uint x1) && v.le32(pos + 12UL, out uint y1))
                    {
                        minX = (int)x0;
                        minY = (int)y0;
                        maxX = (int)x1;
                        maxY = (int)y1;
                        xres = (uint)(maxX - minX + 1);
                        yres = (uint)(maxY - minY + 1);
                    }
                    return;
                case "tiles":
                    if (size >= 9 && v.le32(pos, out uint tx) && v.le32(pos + 4UL, out uint ty) && v.u8(pos + 8UL, out uint mode))
                    {
                        tileInfo = new Tuple<uint, uint>(tx, ty);
                        tileMode = mode;
                    }
                    return;
                case "chunkCount":
                    if (v.le32(pos, out uint chunks))
                    {
                        chunkCount = chunks;
                    }
                    return;
                case "type":
                    {
                        string kind = stringValue(v, pos, size);
                        chunkKind = kind == "tiledimage" ? 1U : kind == "deepscanline" ? 2U : kind == "deeptile" ? 3U : 0U;
                        chunkType = (exr_chunktype)chunkKind;
                        return;
                    }
            }
            if (type != "string")
            {
                return;
            }
            if (Array.IndexOf(attrs_Model, name) >= 0)
            {
                m_Model ??= stringValue(v, pos, size);
            }
            else if (Array.IndexOf(attrs_Make, name) >= 0)
            {
                m_Make ??= stringValue(v, pos, size);
            }
            else if (Array.IndexOf(attrs_Description, name) >= 0)
            {
                m_Description ??= stringValue(v, pos, size);
            }
            else if (Array.IndexOf(attrs_Creator, name) >= 0)
            {
                m_Creator ??= stringValue(v, pos, size);
            }
            else if (Array.IndexOf(attrs_DocumentName, name) >= 0)
            {
                m_DocumentName ??= stringValue(v, pos, size);
            }
            else if (Array.IndexOf(attrs_DateTime, name) >= 0 && m_DateTime == null)
            {
                string text = stringValue(v, pos, size);
                m_DateTime = text == null ? null : Labeling.getDateTimeFromString(text);
            }
        }

        private static string stringValue(CarveView v, ulong pos, int size)
        {
            if (size <= 0 || size > 1024)
            {
                return null;
            }
            byte[] b = new byte[size];
            if (!v.read(pos, b, size))
            {
                return null;
            }
            string text = Encoding.UTF8.GetString(b).TrimEnd('\0', ' ');
            return text.Length == 0 ? null : text;
        }

        /// <summary>
        /// How many chunks a part without a chunkCount attribute has: scan-line blocks of its
        /// compression's line count, or tiles over every level of its tile mode.
        /// </summary>
        private ulong chunkCountOf(int y0, int y1, int x0, int x1, exr_compression compression, uint type, uint tileX, uint tileY, uint mode)
        {
            long height = (long)y1 - y0 + 1;
            long width = (long)x1 - x0 + 1;
            if (height <= 0 || width <= 0)
            {
                return 0UL;
            }
            if (type == 0U || type == 2U)
            {
                int lines = getPixelLineCountPerBlockByCompression(compression);
                return lines <= 0 ? 0UL : (ulong)((height + lines - 1) / lines);
            }
            if (tileX == 0U || tileY == 0U)
            {
                return 0UL;
            }
            bool roundUp = (mode & 0x10U) != 0U;
            uint levelMode = mode & 0x0FU;
            int levelsX = levels(width, roundUp);
            int levelsY = levels(height, roundUp);
            ulong total = 0UL;
            if (levelMode == 0U)
            {
                return tiles(width, tileX) * tiles(height, tileY);
            }
            if (levelMode == 1U)
            {
                int count = Math.Max(levelsX, levelsY);
                for (int l = 0; l < count; l++)
                {
                    total += tiles(levelSize(width, l, roundUp), tileX) * tiles(levelSize(height, l, roundUp), tileY);
                }
                return total;
            }
            for (int ly = 0; ly < levelsY; ly++)
            {
                for (int lx = 0; lx < levelsX; lx++)
                {
                    total += tiles(levelSize(width, lx, roundUp), tileX) * tiles(levelSize(height, ly, roundUp), tileY);
                }
            }
            return total;
        }

        private static ulong tiles(long size, uint tile)
        {
            return (ulong)((size + tile - 1) / tile);
        }

        private static int levels(long size, bool roundUp)
        {
            int l = 0;
            long s = size;
            while (s > 1)
            {
                s = roundUp ? (s + 1) / 2 : s / 2;
                l++;
            }
            return l + 1;
        }

        private static long levelSize(long size, int level, bool roundUp)
        {
            long s = size;
            for (int i = 0; i < level; i++)
            {
                s = roundUp ? (s + 1) / 2 : s / 2;
            }
            return Math.Max(1L, s);
        }
    }
}
