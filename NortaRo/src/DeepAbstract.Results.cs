using System;
using System.Text;

namespace NortaRo
{
    internal partial class DeepAbstract
    {
        /// <summary>
        /// Reports the file this carver found: ext is its extension, typeName the text its name
        /// starts with when its metadata gave none (the detected file name wins), place its blocks
        /// (buildFilePlace gives the usual single run from startBlock over fileSize).
        /// </summary>
        public DDFile insertRezFileWithExt(string ext, string typeName, AbstractFilePlace place)
        {
            if (place == null)
                place = buildFilePlace();
            DDFile file = scanner.addFoundFile(this, ext, typeName, place);
            GC.KeepAlive(this);
            return file;
        }

        /// <summary>
        /// Reports a file of this carver that starts at startBlock and is fileSize bytes long.
        /// </summary>
        public DDFile insertRezFileWithExt(string ext, string typeName)
        {
            return insertRezFileWithExt(ext, typeName, buildFilePlace());
        }

        private static unsafe bool bytesAt(byte* p, int size, int at, string text)
        {
            if (at + text.Length > size)
                return false;
            for (int i = 0; i < text.Length; i++)
                if (p[at + i] != (byte)text[i])
                    return false;
            return true;
        }

        private static unsafe uint bigEndian32(byte* p)
        {
            return (uint)(p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]);
        }

        /// <summary>
        /// The boot sector of this probe's file system in the size bytes at buffer (which lie at
        /// byte diskOffset of the source), searched sector by sector; null when there is none. A
        /// boot sector found is reported as a found partition (its file system, start and length),
        /// unless mode is 1 (look only). exFAT, ReFS, NTFS, FAT, ext, HFS+ and BitLocker probes
        /// know their boot sectors (ext: its superblock, HFS+: its volume header) here.
        /// </summary>
        protected unsafe byte* ScanBytes(long mode, ulong diskOffset, ulong size, byte* buffer)
        {
            if (buffer == null || size < 512)
                return null;
            int bs = scanner.blocksize > 0 ? scanner.blocksize : 512;
            // Only the first block is this call's own; the rest is look-ahead that later blocks
            // get.
            ulong limit = Math.Min(size, (ulong)bs);
            for (ulong at = 0; at + 512 <= size && at < limit; at += 512)
            {
                byte* p = buffer + at;
                string fs = null;
                ulong partSize = 0;
                ulong back = 0;
                if (this is DeepExfatPartition)
                {
                    if (bytesAt(p, 512, 3, "EXFAT   ") && p[510] == 0x55 && p[511] == 0xAA)
                    {
                        int shift = p[108];
                        if (shift >= 9 && shift <= 12)
                        {
                            partSize = *(ulong*)(p + 72) << shift;
                            fs = "exFAT";
                        }
                    }
                }
                else if (this is DeepRefsPartition)
                {
                    if (bytesAt(p, 512, 3, "ReFS") && p[7] == 0 && bytesAt(p, 512, 16, "FSRS"))
                    {
                        uint bytesPerSector = *(uint*)(p + 32);
                        if (bytesPerSector >= 512 && bytesPerSector <= 4096)
                        {
                            partSize = *(ulong*)(p + 24) * bytesPerSector;
                            fs = "ReFS";
                        }
                    }
                }
                else if (this is DeepNtfsPartition)
                {
                    if (bytesAt(p, 512, 3, "NTFS    ") && p[510] == 0x55 && p[511] == 0xAA)
                    {
                        ushort bytesPerSector = *(ushort*)(p + 11);
                        if (bytesPerSector >= 512 && bytesPerSector <= 4096)
                        {
                            // The count leaves out the backup boot sector at the partition's end.
                            partSize = (*(ulong*)(p + 40) + 1) * bytesPerSector;
                            fs = "NTFS";
                        }
                    }
                }
                else if (this is DeepFatPartition)
                {
                    ushort bytesPerSector = *(ushort*)(p + 11);
                    byte perCluster = p[13];
                    bool fat32 = bytesAt(p, 512, 82, "FAT32   ");
                    if (p[510] == 0x55 && p[511] == 0xAA && (fat32 || bytesAt(p, 512, 54, "FAT1")) && bytesPerSector >= 512
                        && bytesPerSector <= 4096 && (bytesPerSector & (bytesPerSector - 1)) == 0 && perCluster != 0
                        && (perCluster & (perCluster - 1)) == 0 && *(ushort*)(p + 14) != 0 && (p[16] == 1 || p[16] == 2))
                    {
                        ushort small = *(ushort*)(p + 19);
                        partSize = (small != 0 ? small : *(uint*)(p + 32)) * (ulong)bytesPerSector;
                        fs = fat32 ? "FAT32" : "FAT";
                    }
                }
                else if (this is DeepExtPartition)
                {
                    // The superblock lies 1024 bytes into the partition; backups in other block
                    // groups carry their group's number.
                    uint logBlock = *(uint*)(p + 24);
                    if (*(ushort*)(p + 56) == 0xEF53 && logBlock <= 6 && *(ushort*)(p + 90) == 0 && diskOffset + at >= 1024)
                    {
                        partSize = (ulong)*(uint*)(p + 4) << (int)(10 + logBlock);
                        back = 1024;
                        fs = "ext";
                    }
                }
                else if (this is DeepHfspPartition)
                {
                    // The HFS+ (or HFSX) volume header lies 1024 bytes into the partition, its
                    // numbers big-endian; its alternate copy near the end lies inside the partition.
                    bool plus = p[0] == 'H' && p[1] == '+' && p[2] == 0 && p[3] == 4;
                    bool hfsx = p[0] == 'H' && p[1] == 'X' && p[2] == 0 && p[3] == 5;
                    uint blockSize = bigEndian32(p + 40);
                    uint totalBlocks = bigEndian32(p + 44);
                    if ((plus || hfsx) && blockSize >= 512 && (blockSize & (blockSize - 1)) == 0
                        && bigEndian32(p + 48) <= totalBlocks && diskOffset + at >= 1024)
                    {
                        partSize = (ulong)totalBlocks * blockSize;
                        back = 1024;
                        fs = plus ? "HFS+" : "HFSX";
                    }
                }
                else if (this is DeepBitlockerPartition)
                {
                    if (bytesAt(p, 512, 3, "-FVE-FS-") && p[510] == 0x55 && p[511] == 0xAA)
                    {
                        ushort bytesPerSector = *(ushort*)(p + 11);
                        if (bytesPerSector >= 512 && bytesPerSector <= 4096 && (bytesPerSector & (bytesPerSector - 1)) == 0)
                        {
                            // The sector count stands in the first of its 16-, 32- and 64-bit
                            // fields that is not zero.
                            ushort small = *(ushort*)(p + 19);
                            uint large = *(uint*)(p + 32);
                            ulong sectors = small != 0 ? small : large != 0 ? large : *(ulong*)(p + 40);
                            partSize = sectors * bytesPerSector;
                            fs = "BitLocker";
                        }
                    }
                }
                if (fs == null || partSize == 0)
                    continue;
                // A backup boot sector inside the partition this probe found last is no new one.
                ulong partStart = diskOffset + at - back;
                ulong at512 = partStart / 512;
                if (fileSize > 0 && at512 >= startBlock && at512 < startBlock + fileSize / 512)
                    continue;
                if (mode != 1 && !scanner.quick)
                {
                    startBlock = at512;
                    fileSize = partSize;
                    scanner.addFoundPartition(this, fs, partStart / (ulong)bs, partSize);
                }
                return p;
            }
            return null;
        }
    }
}
