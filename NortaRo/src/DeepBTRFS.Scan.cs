using System;
using System.Collections.Generic;
using System.Text;

namespace NortaRo
{
    // The Btrfs scanner of the deep scan. A superblock copy (the primary at 64 KiB or a mirror
    // at 64 MiB or 256 GiB) tells where the file system starts (partOffset) and its sector size
    // (sectorSize); its system chunk array and the chunk tree map the trees' logical addresses to
    // places, the root tree leads to the file trees, and their leaves' inode, directory and
    // file-extent items give the files with their names, folders and data.
    internal partial class DeepBTRFS
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("_BHRfS_M");

        // The chunks: logical start, length and place of the first stripe on the device.
        private readonly List<(ulong logical, ulong length, ulong physical)> chunks = new List<(ulong, ulong, ulong)>();

        // The nodes one walk has read, so that a damaged tree that points back is read once.
        private readonly HashSet<ulong> walked = new HashSet<ulong>();

        private byte[] fsid;
        private uint nodeSize;

        private sealed class Inode
        {
            public uint mode;
            public ulong size;
            public ulong mtime;
            public bool noPlace;
            public byte[] inline;
            public readonly List<(ulong offset, ulong logical, ulong length)> extents = new List<(ulong, ulong, ulong)>();
        }

        public override unsafe bool scanForSignature(byte* buf, int size, ulong nblock)
        {
            if (scanner.quick || size < 4096 || !new ReadOnlySpan<byte>(buf + 64, 8).SequenceEqual(Magic))
                return false;
            return readVolume(new ReadOnlySpan<byte>(buf, 4096).ToArray(), nblock * (ulong)scanner.blocksize);
        }

        /// <summary>
        /// Reads the file system whose superblock copy sb lies at byte pos of the scanned data,
        /// unless the copy does not lie where it says or its file system was read already.
        /// </summary>
        private bool readVolume(byte[] sb, ulong pos)
        {
            ulong self = u64(sb, 48);
            uint sectors = u32(sb, 144), nodes = u32(sb, 148), sysSize = u32(sb, 160);
            if ((self != 0x10000 && self != 0x4000000 && self != 0x4000000000) || pos < self || sectors < 512
                || (sectors & (sectors - 1)) != 0 || nodes < sectors || nodes > 65536 || (nodes & (nodes - 1)) != 0 || sysSize > 2048
                || !scanner.fileSystemsRead.Add("Btrfs at " + (pos - self)))
                return false;
            partOffset = pos - self;
            sectorSize = sectors;
            nodeSize = nodes;
            fsid = sb.AsSpan(32, 16).ToArray();
            chunks.Clear();
            // The system chunk array: keys and chunk items, by which the chunk tree is read.
            for (int at = 0x32B; at + 17 + 48 <= 0x32B + sysSize;)
            {
                int stripes = u16(sb, at + 17 + 44);
                addChunk(sb, at + 17, u64(sb, at + 9));
                at += 17 + 48 + 32 * stripes;
            }
            walk(u64(sb, 88), 0, (key, item) =>
            {
                if (key.type == 228)
                    addChunk(item.b, item.at, key.offset);
            });
            // The file trees: the top one (5) and the subvolumes, from the root tree's root items.
            var roots = new SortedDictionary<ulong, ulong>();
            walk(u64(sb, 80), 0, (key, item) =>
            {
                if (key.type == 132 && (key.objectid == 5 || (key.objectid >= 256 && key.objectid < 0xFFFFFFFFFFFFFF00)) && item.size >= 184)
                    roots[key.objectid] = u64(item.b, item.at + 176);
            });
            foreach (var root in roots)
                readTree(root.Key, root.Value);
            // A read that the user stopped is done again when the scan goes on, and one that
            // found no file tree by another copy of the superblock.
            if (Scanner.shared.isCancelled || roots.Count == 0)
                scanner.fileSystemsRead.Remove("Btrfs at " + partOffset);
            return roots.Count > 0;
        }

        /// <summary>
        /// The files of one file tree: inode items (mode, size, time), directory items (a child's
        /// name in its folder) and file-extent items (where its data lies).
        /// </summary>
        private void readTree(ulong tree, ulong rootNode)
        {
            var inodes = new Dictionary<ulong, Inode>();
            var names = new Dictionary<ulong, (ulong parent, string name)>();
            Inode of(ulong id) => inodes.TryGetValue(id, out var n) ? n : inodes[id] = new Inode();
            walk(rootNode, 0, (key, item) =>
            {
                byte[] b = item.b;
                int at = item.at;
                if (key.type == 1 && item.size >= 144)
                {
                    Inode n = of(key.objectid);
                    n.size = u64(b, at + 16);
                    n.mode = u32(b, at + 52);
                    n.mtime = u64(b, at + 136);
                }
                else if ((key.type == 84 || key.type == 96) && item.size >= 30)
                {
                    int len = u16(b, at + 27);
                    if (b[at + 8] == 1 && 30 + len <= item.size && !names.ContainsKey(u64(b, at)))
                        names[u64(b, at)] = (key.objectid, Encoding.UTF8.GetString(b, at + 30, len));
                }
                else if (key.type == 108 && item.size >= 21)
                {
                    Inode n = of(key.objectid);
                    // Data inline in the leaf is kept with the file; compressed data cannot be
                    // read as it lies.
                    if (b[at + 20] == 0 && b[at + 16] == 0 && key.offset == 0)
                        n.inline = b.AsSpan(at + 21, item.size - 21).ToArray();
                    else if (b[at + 20] == 0 || b[at + 16] != 0 || item.size < 53)
                        n.noPlace = true;
                    else
                    {
                        ulong disk = u64(b, at + 21);
                        bool hole = disk == 0 || b[at + 20] == 2;
                        n.extents.Add((key.offset, hole ? ulong.MaxValue : disk + u64(b, at + 37), u64(b, at + 45)));
                    }
                }
            });
            string top = tree == 5 ? "" : "\\" + tree;
            foreach (var kv in inodes)
            {
                Inode n = kv.Value;
                if ((n.mode & 0xF000) != 0x8000 || n.noPlace || n.size == 0 || Scanner.shared.isCancelled)
                    continue;
                string path = top + fileSystemPath(names, 256, kv.Key);
                if (n.inline != null && n.extents.Count == 0 && (ulong)n.inline.Length >= n.size)
                {
                    scanner.addFileSystemFile(FileGroupType.LostFilerBTRFS, path, n.size, new List<(ulong, ulong)>(),
                        DateTime.UnixEpoch.AddSeconds(n.mtime), n.inline.AsSpan(0, (int)n.size).ToArray());
                    continue;
                }
                var runs = fileRuns(n.extents, (n.size + sectorSize - 1) / sectorSize * sectorSize);
                for (int i = 0; i < runs.Count; i++)
                {
                    // Data in a chunk whose place is unknown cannot be read.
                    ulong place = runs[i].at == ulong.MaxValue ? ulong.MaxValue : map(runs[i].at);
                    n.noPlace |= runs[i].at != ulong.MaxValue && place == ulong.MaxValue;
                    runs[i] = (place == ulong.MaxValue ? ulong.MaxValue : partOffset + place, runs[i].length);
                }
                if (n.inline != null || n.noPlace || runs.TrueForAll(r => r.at == ulong.MaxValue))
                    continue;
                scanner.addFileSystemFile(FileGroupType.LostFilerBTRFS, path, n.size, runs, DateTime.UnixEpoch.AddSeconds(n.mtime));
            }
        }

        /// <summary>
        /// A chunk item at b[at] for the chunk that starts at the logical address logical.
        /// </summary>
        private void addChunk(byte[] b, int at, ulong logical)
        {
            if (at + 48 + 32 <= b.Length && u16(b, at + 44) > 0 && map(logical) == ulong.MaxValue)
                chunks.Add((logical, u64(b, at), u64(b, at + 56)));
        }

        /// <summary>
        /// Where the logical address lies on the device (ulong.MaxValue when no chunk holds it).
        /// </summary>
        private ulong map(ulong logical)
        {
            foreach (var (start, length, physical) in chunks)
                if (logical >= start && logical - start < length)
                    return physical + (logical - start);
            return ulong.MaxValue;
        }

        /// <summary>
        /// Hands every item of the leaves under the node at the logical address to visit: its
        /// key (object, type, offset) and where its data lies. A node that cannot be read, or is
        /// not this file system's node at that address, is left out.
        /// </summary>
        private void walk(ulong logical, int depth, Action<(ulong objectid, byte type, ulong offset), (byte[] b, int at, int size)> visit)
        {
            if (depth == 0)
                walked.Clear();
            ulong place = map(logical);
            byte[] node = place == ulong.MaxValue || depth > 8 || !walked.Add(logical) || Scanner.shared.isCancelled ? null
                : readScanned(partOffset + place, (int)nodeSize);
            if (node == null || node.Length < nodeSize || u64(node, 48) != logical || !node.AsSpan(32, 16).SequenceEqual(fsid))
                return;
            uint items = u32(node, 96);
            byte level = node[100];
            for (int i = 0; i < items; i++)
            {
                int at = 101 + (level == 0 ? 25 : 33) * i;
                if (at + (level == 0 ? 25 : 33) > node.Length)
                    break;
                var key = (u64(node, at), node[at + 8], u64(node, at + 9));
                if (level > 0)
                    walk(u64(node, at + 17), depth + 1, visit);
                else
                {
                    int data = 101 + (int)u32(node, at + 17), size = (int)u32(node, at + 21);
                    if (data + size <= node.Length)
                        visit(key, (node, data, size));
                }
            }
        }

        private static ushort u16(byte[] b, int at) => BitConverter.ToUInt16(b, at);

        private static uint u32(byte[] b, int at) => BitConverter.ToUInt32(b, at);

        private static ulong u64(byte[] b, int at) => BitConverter.ToUInt64(b, at);
    }
}
