using System;
using System.Collections.Generic;

namespace NortaRo
{
    // What the deep scan's file-system scanners share: reading the scanned data at any place (a
    // file system's tables lie before or after the record that tells where they are), the path
    // of a file from its parent links, its data runs from its extents, reporting a file that a
    // file system's records describe, with its path and data runs, the restorer that recovers
    // such files, and the end-of-data hook where a scanner that gathered records reports them.
    internal partial class DeepScanner
    {
        /// <summary>
        /// The file systems whose files this scan listed (their kind and where they start), so
        /// that another copy of their superblock, or the scan going on later, lists them no more.
        /// </summary>
        internal readonly HashSet<string> fileSystemsRead = new HashSet<string>();

        /// <summary>
        /// Records a file found in a file system's records: group names its result group, path
        /// its folders and name ("\dir\name", the names as the file system gives them), runs its
        /// data in file order as byte places in the scanned data and lengths (a place of
        /// ulong.MaxValue is a hole, read as zeros). The runs count in this scan's blocks, as
        /// the carved files' do; a file with runs is recovered by the restorer registered under
        /// cookie (0: the session's own run-based read). Data kept in the record itself
        /// (resident, with no runs) is kept with the file as the quick scan keeps it.
        /// </summary>
        internal DDFile addFileSystemFile(FileGroupType group, string path, ulong size, List<(ulong at, ulong length)> runs, DateTime? modified,
            byte[] resident = null, byte cookie = 0)
        {
            ulong bs = (ulong)blocksize;
            var list = new List<FileRun>();
            foreach (var (at, length) in runs)
            {
                ulong start = at == ulong.MaxValue ? ulong.MaxValue : at / bs;
                ulong count = (length + bs - 1) / bs;
                if (list.Count > 0)
                {
                    FileRun last = list[list.Count - 1];
                    bool hole = start == ulong.MaxValue;
                    if (hole ? last.startBlock == ulong.MaxValue : last.startBlock != ulong.MaxValue && last.startBlock + last.blockCount == start)
                    {
                        last.blockCount += count;
                        list[list.Count - 1] = last;
                        continue;
                    }
                }
                list.Add(new FileRun { startBlock = start, blockCount = count });
            }
            var file = new DDFile();
            file.fileName = path;
            file.fileCategory = (byte)group;
            file.size = size;
            if (list.Count > 0)
            {
                file.filePlace = new AbstractFilePlace { m_block = list.ToArray() };
                file.restorerCookie = cookie;
            }
            else if (resident != null)
                file.setAttribute(Scanners.QuickScan.ResidentDataKey, new Claunia.PropertyList.NSData(resident));
            file._date = modified;
            lock (found)
                found.Add(file);
            foundCount++;
            foundSize += size;
            return file;
        }
    }

    internal partial class DeepAbstract
    {
        /// <summary>
        /// The scan reached the end of the data while this carver was in processList. A carver
        /// following a file has no file then (it is dropped after this); one that gathered a file
        /// system's records reports their files here.
        /// </summary>
        internal virtual void endOfData()
        {
        }

        /// <summary>
        /// Registers a restorer of the scanned data (the disk or image it lies on, where it
        /// starts there, this scan's block size) made by make, under a new cookie of the session,
        /// as the camera scan does; the cookie its files carry.
        /// </summary>
        protected byte registerRestorer(Func<string, ulong, ulong, AbstractRestorer> make)
        {
            if (!DeepSourceReader.resolve(DeepSourceReader.scannedDisk(), out string path, out ulong baseOffset))
                return 0;
            DBScannerSession session = SessionManager.shared.scan;
            byte cookie = session != null ? ++session.currentCookie : (byte)1;
            AbstractRestorer.register(cookie, make(path, baseOffset + scanner.dataOffset, (ulong)scanner.blocksize));
            return cookie;
        }

        /// <summary>
        /// Up to n bytes of the scanned data from byte position pos (fewer at the end of the
        /// source; null when none can be read).
        /// </summary>
        protected unsafe byte[] readScanned(ulong pos, int n)
        {
            if (n <= 0 || !DeepSourceReader.resolve(DeepSourceReader.scannedDisk(), out string path, out ulong baseOffset))
                return null;
            var buf = new byte[n];
            int got;
            fixed (byte* p = buf)
                got = DeepSourceReader.read(path, baseOffset + scanner.dataOffset + pos, p, n);
            if (got <= 0)
                return null;
            Array.Resize(ref buf, got);
            return buf;
        }

        /// <summary>
        /// A file's data in file order over its first end bytes, as byte places and lengths, from
        /// its extents (offset in the file, place, length; a place of ulong.MaxValue is a hole):
        /// the gaps between them are holes; an extent that overlaps the one before it or starts
        /// past the end is left out.
        /// </summary>
        internal static List<(ulong at, ulong length)> fileRuns(List<(ulong offset, ulong at, ulong length)> extents, ulong end)
        {
            extents.Sort((a, b) => a.offset.CompareTo(b.offset));
            var runs = new List<(ulong at, ulong length)>();
            ulong next = 0;
            foreach (var (offset, at, length) in extents)
            {
                if (offset < next || offset >= end)
                    continue;
                if (offset > next)
                    runs.Add((ulong.MaxValue, offset - next));
                ulong take = Math.Min(length, end - offset);
                runs.Add((at, take));
                next = offset + take;
            }
            if (next < end)
                runs.Add((ulong.MaxValue, end - next));
            return runs;
        }

        /// <summary>
        /// The path of node in a file system's folder tree, or of the file or folder named child
        /// in it: names holds each named node's parent and name, root is the root folder. Where
        /// the chain of parents breaks off before the root, the first node not found is named by
        /// its number ("Folder " and its number where something lies in it); a folder without a
        /// name (null) hides what it holds: the path is null then.
        /// </summary>
        internal static string fileSystemPath(Dictionary<ulong, (ulong parent, string name)> names, ulong root, ulong node, string child = null)
        {
            string path = child == null ? "" : "\\" + child.Replace('\\', '_');
            for (int depth = 0; node != root; depth++)
            {
                if (depth > 256 || !names.TryGetValue(node, out var entry))
                    return "\\" + (path.Length > 0 ? "Folder " : "") + node + path;
                if (entry.name == null)
                    return null;
                path = "\\" + entry.name.Replace('\\', '_') + path;
                node = entry.parent;
            }
            return path;
        }
    }
}
