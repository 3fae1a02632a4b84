using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Base of the deep scanners that rebuild a file system from its own records (directory
    /// entries, file records, inodes) in the data the deep scan reads. The one in the carver list
    /// notes the first block that holds such a record and hands it to a collector of its own type
    /// in the process list, which notes every later one (and is saved with an unfinished scan).
    /// When the scan has read the whole source, the collector reads the noted blocks again and
    /// reports the files it can place (rebuild), with their names, folders and data runs.
    /// </summary>
    internal abstract class DeepFsRecords : DeepAbstract
    {
        /// <summary>The noted blocks, each as block * 4 + the kind of record it holds.</summary>
        protected readonly List<ulong> noted = new List<ulong>();

        /// <summary>The folders found: parent folder and name by the folder's own number.</summary>
        protected readonly Dictionary<ulong, (ulong parent, string name)> folders = new Dictionary<ulong, (ulong, string)>();

        protected DeepFsRecords(DeepScanner scanner, ulong block)
            : base(scanner, block)
        {
        }

        /// <summary>
        /// The kind (0 to 3) of record that the block at p holds, -1 for none; size bytes from p
        /// may be read.
        /// </summary>
        protected abstract unsafe int recordKind(byte* p, int size);

        /// <summary>Reports the files that the noted records describe.</summary>
        protected abstract void rebuild();

        public override unsafe bool scanForSignature(byte* buffer, int size, ulong nblock)
        {
            if (scanner.quick || inProcess())
                return false;
            int kind = recordKind(buffer, size);
            if (kind < 0)
                return false;
            var collector = (DeepFsRecords)scanner.createCarver(GetType());
            collector.startBlock = nblock;
            collector.noted.Add(nblock * 4 + (ulong)kind);
            addToProcess(collector);
            return false;
        }

        public override unsafe void process(byte* buf, int size, ulong nblock)
        {
            int kind = recordKind(buf, size);
            if (kind >= 0)
                noted.Add(nblock * 4 + (ulong)kind);
        }

        internal override void endOfData()
        {
            try
            {
                rebuild();
            }
            finally
            {
                DeepSourceReader.close();
            }
        }

        /// <summary>The byte offsets in the scanned data of the noted blocks of one kind, in order.</summary>
        protected List<ulong> notedAt(int kind)
        {
            var list = new List<ulong>();
            foreach (ulong n in noted)
                if ((int)(n & 3) == kind)
                    list.Add((n >> 2) * (ulong)scanner.blocksize);
            return list;
        }

        /// <summary>
        /// The noted blocks of one kind read again: each run of adjacent blocks, by the offset of
        /// its first block, with its length and extra bytes after it (for a record that goes on
        /// past its block) where the source has them.
        /// </summary>
        protected List<(ulong at, int length, byte[] data)> readRuns(int kind, int extra)
        {
            var runs = new List<(ulong, int, byte[])>();
            List<ulong> at = notedAt(kind);
            ulong bs = (ulong)scanner.blocksize;
            for (int i = 0; i < at.Count;)
            {
                int j = i + 1;
                while (j < at.Count && at[j] == at[j - 1] + bs)
                    j++;
                int length = (int)((ulong)(j - i) * bs);
                byte[] data = readScanned(at[i], length + extra);
                if (data != null)
                    runs.Add((at[i], Math.Min(length, data.Length), data));
                i = j;
            }
            return runs;
        }

        /// <summary>
        /// The folder that each directory block (sorted, by offset) belongs to: a block where a
        /// folder starts (starts) and the directory blocks right after it, up to the next start.
        /// The blocks given to a folder join taken; one taken before ends the run.
        /// </summary>
        protected Dictionary<ulong, ulong> owners(List<ulong> sorted, Dictionary<ulong, ulong> starts, HashSet<ulong> taken)
        {
            var owner = new Dictionary<ulong, ulong>();
            ulong bs = (ulong)scanner.blocksize, prev = 0, folder = 0;
            bool inFolder = false;
            foreach (ulong at in sorted)
            {
                if (starts.TryGetValue(at, out ulong f))
                {
                    folder = f;
                    inFolder = true;
                }
                else if (at != prev + bs)
                {
                    inFolder = false;
                }
                prev = at;
                if (inFolder && taken.Add(at))
                    owner[at] = folder;
                else
                    inFolder = false;
            }
            return owner;
        }

        /// <summary>
        /// The data runs, as (byte offset in the scanned data, bytes), of a file of size bytes from
        /// cluster first on, its clusters cs bytes long from heap (cluster 2) on: along its chain in
        /// the FAT at fat (4-byte entries, the bits of mask used), or one cluster after the other
        /// where there is no FAT (fat 0) or the first cluster's entry is blank. A chain that ends
        /// early gives what it covers.
        /// </summary>
        protected List<(ulong at, ulong bytes)> clusterRuns(ulong first, ulong size, ulong cs, ulong heap, ulong fat, uint mask)
        {
            var runs = new List<(ulong at, ulong bytes)>();
            byte[] sector = null;
            ulong sectorAt = 0, left = size;
            for (ulong c = first; fat != 0 && left > 0 && c >= 2;)
            {
                ulong at = fat + c * 4;
                if (sector == null || at / 512 * 512 != sectorAt)
                {
                    sectorAt = at / 512 * 512;
                    sector = readScanned(sectorAt, 512);
                }
                if (sector == null || sector.Length < 512)
                    break;
                uint next = BitConverter.ToUInt32(sector, (int)(at - sectorAt)) & mask;
                if (next == 0 && runs.Count == 0)
                    break;
                ulong pos = heap + (c - 2) * cs, take = Math.Min(cs, left);
                if (runs.Count > 0 && runs[^1].at + runs[^1].bytes == pos)
                    runs[^1] = (runs[^1].at, runs[^1].bytes + take);
                else
                    runs.Add((pos, take));
                left -= take;
                // The end marks and the bad cluster mark lie at the top of the range.
                c = next < mask - 8 ? next : 0;
            }
            if (runs.Count == 0)
                runs.Add((heap + (first - 2) * cs, size));
            return runs;
        }

        /// <summary>A DOS date and time (as FAT and exFAT keep them), or null when not valid.</summary>
        protected static DateTime? dosDate(uint date, uint time)
        {
            uint month = (date >> 5) & 15, day = date & 31, hour = time >> 11, minute = (time >> 5) & 63, second = (time & 31) * 2;
            if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(1980 + (int)(date >> 9), (int)month) || hour > 23 || minute > 59 || second > 59)
                return null;
            return new DateTime(1980 + (int)(date >> 9), (int)month, (int)day, (int)hour, (int)minute, (int)second, DateTimeKind.Local);
        }

        public override NSDictionary encodeToDictionary()
        {
            NSDictionary dic = base.encodeToDictionary();
            dic["noted"] = new NSData(MemoryMarshal.AsBytes(noted.ToArray().AsSpan()).ToArray());
            return dic;
        }

        public override void initWithDictionary(NSDictionary dic)
        {
            base.initWithDictionary(dic);
            if (dic != null && dic.TryGetValue("noted", out NSObject aux) && aux is NSData data)
            {
                noted.Clear();
                noted.AddRange(MemoryMarshal.Cast<byte, ulong>(data.Bytes.AsSpan()).ToArray());
            }
        }
    }
}
