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

        /// <summary>
        /// The boot sector of this probe's file system in the size bytes at buffer (which lie at
        /// byte diskOffset of the source), searched sector by sector; null when there is none. A
        /// boot sector found is reported as a found partition (its file system, start and length),
        /// unless mode is 1 (look only). exFAT, ReFS and NTFS probes know their boot sectors here.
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
                if (fs == null || partSize == 0)
                    continue;
                // A backup boot sector inside the partition this probe found last is no new one.
                ulong at512 = (diskOffset + at) / 512;
                if (fileSize > 0 && at512 >= startBlock && at512 < startBlock + fileSize / 512)
                    continue;
                if (mode != 1 && !scanner.quick)
                {
                    startBlock = at512;
                    fileSize = partSize;
                    scanner.addFoundPartition(this, fs, (diskOffset + at) / (ulong)bs, partSize);
                }
                return p;
            }
            return null;
        }
    }
}
