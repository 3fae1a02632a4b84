using System;
using System.Collections.Generic;

namespace NortaRo
{
    // The ext4 scanner of the deep scan. A superblock (the primary one or a backup that a later
    // block group keeps) tells where the file system starts (partOffset) and its block size
    // (sectorSize); the group descriptors after it lead to the inode tables, whose inodes give
    // the files' data (extents or block maps), and the directories' blocks give their names.
    internal partial class DeepEXT4
    {
        private const ushort Magic = 0xEF53;

        // The cookie of the restorer that reads the files found (0 until the first is found).
        private byte restorerCookie;

        private sealed class Inode
        {
            public ushort mode;
            public ulong size;
            public uint mtime;
            public uint flags;
            public byte[] blocks;
        }

        public override unsafe bool scanForSignature(byte* buf, int size, ulong nblock)
        {
            if (scanner.quick)
                return false;
            for (int at = 0; at < scanner.blocksize && at + 1024 <= size; at += 512)
            {
                if (*(ushort*)(buf + at + 56) != Magic)
                    continue;
                var sb = new ReadOnlySpan<byte>(buf + at, 1024).ToArray();
                if (readVolume(sb, nblock * (ulong)scanner.blocksize + (ulong)at))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Reads the file system whose superblock copy sb lies at byte pos of the scanned data,
        /// unless it is no superblock or its file system was read already.
        /// </summary>
        private bool readVolume(byte[] sb, ulong pos)
        {
            uint logBlock = u32(sb, 24), perGroup = u32(sb, 32), inodesPerGroup = u32(sb, 40), firstData = u32(sb, 20);
            if (logBlock > 6)
                return false;
            ulong bs = 1024UL << (int)logBlock;
            uint group = u16(sb, 90);
            uint inodeSize = u32(sb, 76) == 0 ? 128U : u16(sb, 88);
            if (perGroup == 0 || perGroup > 8 * bs || inodesPerGroup == 0 || inodesPerGroup > 8 * bs || firstData != (bs == 1024 ? 1U : 0U)
                || inodeSize < 128 || inodeSize > bs || (inodeSize & (inodeSize - 1)) != 0)
                return false;
            // The primary superblock lies 1024 bytes in; a backup starts its group's first block.
            ulong back = group == 0 ? 1024 : ((ulong)group * perGroup + firstData) * bs;
            uint incompat = u32(sb, 96), roCompat = u32(sb, 100);
            ulong blocks = u32(sb, 4) | ((incompat & 0x80) != 0 ? (ulong)u32(sb, 336) << 32 : 0);
            string volume = "ext4 at " + (pos - back);
            if (pos < back || blocks <= firstData || blocks > (scanner.dataSize - (pos - back)) / bs || !scanner.fileSystemsRead.Add(volume))
                return false;
            partOffset = pos - back;
            sectorSize = bs;
            int descSize = (incompat & 0x80) != 0 ? Math.Max(32, (int)u16(sb, 254)) : 32;
            ulong groups = (blocks - firstData + perGroup - 1) / perGroup;
            // Only the primary descriptors are kept up to date, so only they tell which inodes
            // were never used (with the group descriptor checksums that make them count).
            bool trustUnused = group == 0 && (roCompat & 0x410) != 0;
            byte[] gdt = readBlocks((ulong)group * perGroup + firstData + 1, (int)((groups * (ulong)descSize + bs - 1) / bs));
            var inodes = new Dictionary<ulong, Inode>();
            for (ulong g = 0; gdt != null && g < groups && !Scanner.shared.isCancelled; g++)
            {
                int d = (int)g * descSize;
                ulong table = u32(gdt, d + 8) | (descSize >= 64 ? (ulong)u32(gdt, d + 40) << 32 : 0);
                uint count = inodesPerGroup;
                if (trustUnused)
                {
                    if ((u16(gdt, d + 18) & 1) != 0)
                        continue;
                    count -= Math.Min(count, u16(gdt, d + 28) | (descSize >= 64 ? (uint)u16(gdt, d + 50) << 16 : 0));
                }
                // The table is read a few MiB at a time.
                uint per = (4U << 20) / inodeSize;
                byte[] t = null;
                for (uint i = 0; table != 0 && table < blocks && i < count; i++)
                {
                    if (i % per == 0)
                        t = readBlocks(table + (ulong)i * inodeSize / bs, (int)((Math.Min(per, count - i) * inodeSize + bs - 1) / bs));
                    if (t == null)
                        break;
                    int o = (int)(i % per * inodeSize);
                    ushort mode = u16(t, o);
                    if ((mode & 0xF000) != 0x8000 && (mode & 0xF000) != 0x4000)
                        continue;
                    inodes[g * inodesPerGroup + i + 1] = new Inode
                    {
                        mode = mode,
                        size = u32(t, o + 4) | (ulong)u32(t, o + 108) << 32,
                        mtime = u32(t, o + 16),
                        flags = u32(t, o + 32),
                        blocks = inlineData(t, o, inodeSize) ?? t.AsSpan(o + 40, 60).ToArray(),
                    };
                }
            }
            // The names: each directory's entries (inode, record length, name length, type,
            // name); without the file type feature the name length takes two bytes.
            bool typed = (incompat & 2) != 0;
            var names = new Dictionary<ulong, (ulong parent, string name)>();
            foreach (var kv in inodes)
            {
                if ((kv.Value.mode & 0xF000) != 0x4000 || Scanner.shared.isCancelled)
                    continue;
                // An inline directory's entries follow its parent's inode number.
                if ((kv.Value.flags & 0x10000000) != 0)
                    entries(kv.Value.blocks, 4, typed, kv.Key, names);
                foreach (var (at, length) in runs(kv.Value))
                {
                    for (ulong b = 0; at != ulong.MaxValue && b < length; b += bs)
                        entries(readScanned(at + b, (int)bs), 0, typed, kv.Key, names);
                }
            }
            // The files: regular inodes past the reserved ones whose data has a place.
            uint firstIno = u32(sb, 76) == 0 ? 11 : u32(sb, 84);
            foreach (var kv in inodes)
            {
                if ((kv.Value.mode & 0xF000) != 0x8000 || kv.Key < firstIno || kv.Value.size == 0 || Scanner.shared.isCancelled)
                    continue;
                // Inline data is kept with the file; the others are read by the ext4 restorer.
                if (restorerCookie == 0)
                    restorerCookie = registerRestorer((path, offset, blockSize) => new DDEXT4Restorer(path, offset, blockSize));
                var data = runs(kv.Value);
                bool inline = (kv.Value.flags & 0x10000000) != 0 && kv.Value.size <= (ulong)kv.Value.blocks.Length;
                if (!inline && (data.Count == 0 || data.TrueForAll(r => r.at == ulong.MaxValue)))
                    continue;
                scanner.addFileSystemFile(FileGroupType.EXT4Deep, fileSystemPath(names, 2, kv.Key), kv.Value.size, data,
                    DateTime.UnixEpoch.AddSeconds(kv.Value.mtime), inline ? kv.Value.blocks.AsSpan(0, (int)kv.Value.size).ToArray() : null,
                    restorerCookie);
            }
            // A read that the user stopped is done again when the scan goes on, and one that
            // found no inode by another copy of the superblock.
            if (Scanner.shared.isCancelled || inodes.Count == 0)
                scanner.fileSystemsRead.Remove(volume);
            return inodes.Count > 0;
        }

        /// <summary>
        /// The directory entries in dir from byte at on (inode, record length, name length,
        /// type, name; without the file type feature the name length takes two bytes): each
        /// named inode's first name and its folder.
        /// </summary>
        private static void entries(byte[] dir, int at, bool typed, ulong folder, Dictionary<ulong, (ulong parent, string name)> names)
        {
            for (int e = at; dir != null && e + 8 <= dir.Length;)
            {
                uint ino = u32(dir, e);
                int rec = u16(dir, e + 4), len = typed ? dir[e + 6] : u16(dir, e + 6);
                if (rec < 8 || e + rec > dir.Length || 8 + len > rec)
                    break;
                string name = System.Text.Encoding.UTF8.GetString(dir, e + 8, len);
                if (ino != 0 && name != "." && name != ".." && !names.ContainsKey(ino))
                    names[ino] = (folder, name);
                e += rec;
            }
        }

        /// <summary>
        /// The data of an inode at t[o] that keeps it inline: its block area, then the value of
        /// its "system.data" attribute in the inode's extra space; null for other inodes.
        /// </summary>
        private static byte[] inlineData(byte[] t, int o, uint inodeSize)
        {
            if ((u32(t, o + 32) & 0x10000000) == 0)
                return null;
            var data = new List<byte>(t.AsSpan(o + 40, 60).ToArray());
            int x = o + 128 + (inodeSize > 128 ? u16(t, o + 128) : 0), end = o + (int)inodeSize;
            if (inodeSize > 128 && x + 4 <= end && u32(t, x) == 0xEA020000)
            {
                for (int e = x + 4; e + 16 <= end && u32(t, e) != 0; e += (16 + t[e] + 3) & ~3)
                {
                    int from = x + 4 + u16(t, e + 2), len = (int)u32(t, e + 8);
                    if (t[e + 1] == 7 && t[e] == 4 && e + 20 <= end && System.Text.Encoding.ASCII.GetString(t, e + 16, 4) == "data"
                        && from + len <= end)
                        data.AddRange(t.AsSpan(from, len).ToArray());
                }
            }
            return data.ToArray();
        }

        /// <summary>
        /// The inode's data as byte places in the scanned data and lengths, in file order, over
        /// its size rounded up to whole blocks (fileRuns); holes and unwritten extents have the
        /// place ulong.MaxValue. Data kept in the inode itself has no place: the list is empty.
        /// </summary>
        private List<(ulong at, ulong length)> runs(Inode inode)
        {
            var map = new List<(ulong logical, ulong physical, ulong count)>();
            ulong needed = (inode.size + sectorSize - 1) / sectorSize;
            if ((inode.flags & 0x10000000) != 0)
                return new List<(ulong, ulong)>();
            if ((inode.flags & 0x80000) != 0)
                extents(inode.blocks, 0, 0, map);
            else
            {
                ulong logical = 0;
                for (int i = 0; i < 15; i++)
                    blockMap(u32(inode.blocks, 4 * i), i < 12 ? 0 : i - 11, ref logical, needed, map);
            }
            return fileRuns(map.ConvertAll(m => (m.logical * sectorSize, m.physical == ulong.MaxValue ? ulong.MaxValue : partOffset + m.physical * sectorSize,
                m.count * sectorSize)), needed * sectorSize);
        }

        /// <summary>
        /// The extents of an extent tree node (its header, then leaf extents or index entries
        /// whose nodes are read in turn); an unwritten extent's blocks read as zeros.
        /// </summary>
        private void extents(byte[] node, int at, int level, List<(ulong, ulong, ulong)> map)
        {
            if (node == null || at + 12 > node.Length || u16(node, at) != 0xF30A || level > 5)
                return;
            int entries = u16(node, at + 2), depth = u16(node, at + 6);
            for (int i = 0; i < entries && at + 24 + 12 * i <= node.Length; i++)
            {
                int e = at + 12 + 12 * i;
                if (depth == 0)
                {
                    uint len = u16(node, e + 4);
                    ulong start = u32(node, e + 8) | (ulong)u16(node, e + 6) << 32;
                    map.Add((u32(node, e), len > 32768 ? ulong.MaxValue : start, len > 32768 ? len - 32768 : len));
                }
                else
                    extents(readBlocks(u32(node, e + 4) | (ulong)u16(node, e + 8) << 32, 1), 0, level + 1, map);
            }
        }

        /// <summary>
        /// The blocks that a block map pointer covers: a data block (depth 0) or an indirect
        /// block of the given depth; a zero pointer is a hole. Stops past the needed blocks.
        /// </summary>
        private void blockMap(uint ptr, int depth, ref ulong logical, ulong needed, List<(ulong, ulong, ulong)> map)
        {
            ulong per = sectorSize / 4, span = 1;
            for (int i = 0; i < depth; i++)
                span *= per;
            if (logical >= needed)
                return;
            if (ptr == 0)
            {
                logical += span;
                return;
            }
            if (depth == 0)
            {
                map.Add((logical++, ptr, 1));
                return;
            }
            byte[] b = readBlocks(ptr, 1);
            for (int i = 0; i < (int)per; i++)
            {
                if (b == null)
                    logical += span / per;
                else
                    blockMap(u32(b, 4 * i), depth - 1, ref logical, needed, map);
            }
        }

        private byte[] readBlocks(ulong block, int count)
        {
            byte[] b = readScanned(partOffset + block * sectorSize, count * (int)sectorSize);
            return b?.Length == count * (int)sectorSize ? b : null;
        }

        private static ushort u16(byte[] b, int at) => BitConverter.ToUInt16(b, at);

        private static uint u32(byte[] b, int at) => BitConverter.ToUInt32(b, at);
    }
}
