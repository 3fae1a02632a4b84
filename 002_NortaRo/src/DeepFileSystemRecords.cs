using System;
using System.Collections.Generic;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// A file or folder that a deep file-system scanner read from its file system's own records:
    /// its number and its folder's, its name, size and date, where its record lies on the scanned
    /// data (at, in bytes) and where its data lies: runs in the file system's own units (clusters,
    /// blocks; a run that starts at ulong.MaxValue is sparse) or, when the record holds the data
    /// itself, those bytes (resident).
    /// </summary>
    internal class DeepFsRecord
    {
        public ulong id;
        public ulong parent;
        /// <summary>Null for a record that is no user file; a folder without a name hides what it holds.</summary>
        public string name;
        public bool folder;
        public ulong size;
        public ulong at;
        public DateTime? date;
        public List<FileRun> runs = new List<FileRun>();
        public byte[] resident;

        internal NSDictionary encodeToDictionary()
        {
            var d = new NSDictionary();
            d["id"] = NSObject.Wrap((long)id);
            d["parent"] = NSObject.Wrap((long)parent);
            if (name != null)
                d["name"] = NSObject.Wrap(name);
            d["folder"] = NSObject.Wrap(folder);
            d["size"] = NSObject.Wrap((long)size);
            d["at"] = NSObject.Wrap((long)at);
            if (date is DateTime t)
                d["date"] = NSObject.Wrap((t - DateTime.UnixEpoch).TotalSeconds);
            d["runs"] = new NSData(encodeRuns(runs));
            if (resident != null)
                d["resident"] = new NSData(resident);
            return d;
        }

        internal static DeepFsRecord initWithDictionary(NSDictionary d)
        {
            var r = new DeepFsRecord();
            NSObject o;
            r.id = (ulong)((NSNumber)d["id"]).ToLong();
            r.parent = (ulong)((NSNumber)d["parent"]).ToLong();
            if (d.TryGetValue("name", out o)) r.name = o.ToString();
            r.folder = ((NSNumber)d["folder"]).ToBool();
            r.size = (ulong)((NSNumber)d["size"]).ToLong();
            r.at = (ulong)((NSNumber)d["at"]).ToLong();
            if (d.TryGetValue("date", out o)) r.date = DateTime.UnixEpoch.AddSeconds(((NSNumber)o).ToDouble());
            r.runs = decodeRuns(((NSData)d["runs"]).Bytes);
            if (d.TryGetValue("resident", out o)) r.resident = ((NSData)o).Bytes;
            return r;
        }

        /// <summary>Runs as plist data: start and count of each, 8 bytes apiece.</summary>
        internal static byte[] encodeRuns(List<FileRun> runs)
        {
            var b = new byte[runs.Count * 16];
            for (int i = 0; i < runs.Count; i++)
            {
                BitConverter.GetBytes(runs[i].startBlock).CopyTo(b, i * 16);
                BitConverter.GetBytes(runs[i].blockCount).CopyTo(b, i * 16 + 8);
            }
            return b;
        }

        internal static List<FileRun> decodeRuns(byte[] b)
        {
            var runs = new List<FileRun>();
            for (int i = 0; i + 16 <= b.Length; i += 16)
                runs.Add(new FileRun { startBlock = BitConverter.ToUInt64(b, i), blockCount = BitConverter.ToUInt64(b, i + 8) });
            return runs;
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
        /// Reports the files among records (by their numbers) into group, each in the folders its
        /// parent records name up to the root record (fileSystemPath). Runs count in units of
        /// unitBytes from byte unitAt of the scanned data; folder (or "") goes before each path.
        /// </summary>
        internal void insertFileSystemFiles(FileGroupType group, Dictionary<ulong, DeepFsRecord> records, ulong root,
            long unitAt, ulong unitBytes, string folder)
        {
            var folders = new Dictionary<ulong, (ulong parent, string name)>();
            foreach (DeepFsRecord r in records.Values)
                if (r.folder)
                    folders[r.id] = (r.parent, r.name);
            foreach (DeepFsRecord r in records.Values)
            {
                string path = r.folder || r.name == null || r.id == root ? null
                    : fileSystemPath(folders, root, r.parent, r.name);
                if (path != null)
                    scanner.addFileSystemFile(group, folder + path, r.size, byteRuns(r, unitAt, unitBytes), r.date, r.resident);
            }
        }

        /// <summary>
        /// A record's runs as byte places in the scanned data and lengths (a sparse run's place
        /// ulong.MaxValue); none when a run lies before the scanned data.
        /// </summary>
        private static List<(ulong at, ulong length)> byteRuns(DeepFsRecord r, long unitAt, ulong unitBytes)
        {
            var list = new List<(ulong at, ulong length)>();
            foreach (FileRun run in r.runs)
            {
                long at = unitAt + (long)(run.startBlock * unitBytes);
                if (run.startBlock != ulong.MaxValue && at < 0)
                    return new List<(ulong, ulong)>();
                list.Add((run.startBlock == ulong.MaxValue ? ulong.MaxValue : (ulong)at, run.blockCount * unitBytes));
            }
            return list;
        }
    }
}
