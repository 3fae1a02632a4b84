using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// The signature (deep) scan of one source. It walks the source's data one block at a time and
    /// hands each block to the carvers:
    /// <list type="bullet">
    /// <item>first every carver in processList (a file it found earlier and is still following)
    /// gets process(buf, size, nblock);</item>
    /// <item>then the carvers in deepersList (one of each enabled format) get
    /// scanForSignature(buf, size, nblock) until one of them claims the block.</item>
    /// </list>
    /// buf points at block nblock (at byte dataOffset + nblock * blocksize of the source) and size
    /// counts the bytes from there to the end of the data in memory; it is at least one block, and
    /// while the source has them, at least lookAhead bytes. A carver that recognises the end of its
    /// file calls insertRezFileWithExt and removeMe; the files found while a buffer was handed out
    /// are what getFilesFrom returns.
    /// </summary>
    internal partial class DeepScanner : IDisposable
    {
        /// <summary>
        /// How many bytes past the current block every call may look at, when the source has them.
        /// </summary>
        internal const int lookAhead = 64 * 1024;

        public readonly List<DeepAbstract> deepersList = new List<DeepAbstract>();
        public readonly List<DeepAbstract> processList = new List<DeepAbstract>();

        /// <summary>Bytes per block (the source's sector size).</summary>
        public int blocksize;
        /// <summary>Where the scanned data starts on the source, in bytes.</summary>
        public ulong dataOffset;
        /// <summary>How many bytes of the source are scanned.</summary>
        public ulong dataSize;
        /// <summary>The source's file system is known to be damaged.</summary>
        public bool corrupt;
        /// <summary>Found files go into subfolders of at most 1000 files each.</summary>
        public bool fsplit1000;
        /// <summary>Carvers only report signatures and follow no file (probing).</summary>
        public bool quick;

        /// <summary>The next block the scan reads; a resumed scan starts here.</summary>
        public ulong currentBlock;

        /// <summary>Files found per extension, numbering the found files of each type.</summary>
        internal readonly Dictionary<string, ulong> foundPerExt = new Dictionary<string, ulong>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The files found since the last getFilesFrom call handed them out.</summary>
        private readonly List<AbstractFSObject> found = new List<AbstractFSObject>();

        /// <summary>The partition layout of the source, told where the scan is.</summary>
        internal DeepLayoutNotifier layout;

        /// <summary>
        /// How many valid bytes follow the data handed to getFilesFrom in the same buffer (the
        /// look-ahead the scan loop reads past the blocks of a round).
        /// </summary>
        internal ulong validAfter;

        internal ulong foundCount;
        internal ulong foundSize;

        public DeepScanner()
        {
            blocksize = 512;
            fsplit1000 = true;
        }

        public DeepScanner(int blockSize, ulong offset, ulong size) : this()
        {
            blocksize = blockSize > 0 ? blockSize : 512;
            dataOffset = offset;
            dataSize = size;
        }

        /// <summary>
        /// The number of blocks the scanned data holds (a last partial block counts).
        /// </summary>
        public ulong blockCount => blocksize <= 0 ? 0 : (dataSize + (ulong)blocksize - 1) / (ulong)blocksize;

        /// <summary>
        /// The carver types of the program: every DeepAbstract with a (DeepScanner, ulong)
        /// constructor. Partition probes (the types named *Partition) are left to PartitionScanner.
        /// </summary>
        internal static IEnumerable<Type> carverTypes(bool partitions)
        {
            Type[] all;
            try
            {
                all = typeof(DeepAbstract).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types tied to libraries the host lacks (window toolkits) are left out.
                all = e.Types.Where(t => t != null).ToArray();
            }
            foreach (Type t in all)
            {
                try
                {
                    if (t.IsAbstract || t == typeof(DeepAbstract) || !typeof(DeepAbstract).IsAssignableFrom(t))
                        continue;
                    if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                            new[] { typeof(DeepScanner), typeof(ulong) }, null) == null)
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }
                bool isPartition = t.Name.IndexOf("Partition", StringComparison.OrdinalIgnoreCase) >= 0;
                if (isPartition == partitions)
                    yield return t;
            }
        }

        /// <summary>
        /// A carver of type t working for this scanner, with every format it knows switched on
        /// (its bool search* fields).
        /// </summary>
        internal DeepAbstract createCarver(Type t)
        {
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                new[] { typeof(DeepScanner), typeof(ulong) }, null);
            var deep = (DeepAbstract)ctor.Invoke(new object[] { this, 0UL });
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.FieldType == typeof(bool) && f.Name.StartsWith("search", StringComparison.Ordinal))
                    f.SetValue(deep, true);
            }
            return deep;
        }

        /// <summary>
        /// Fills deepersList with one carver of each file format. A carver whose constructor fails
        /// is left out, so the other formats are still searched.
        /// </summary>
        internal void initDeepersList()
        {
            deepersList.Clear();
            foreach (Type t in carverTypes(false).OrderBy(t => t.Name, StringComparer.Ordinal))
            {
                try
                {
                    deepersList.Add(createCarver(t));
                }
                catch (Exception ex)
                {
                    Logger.Trace("DeepScanner: carver {0} left out: {1}", t.Name, (ex.InnerException ?? ex).Message);
                }
            }
        }

        /// <summary>
        /// Hands the size bytes at buf (blocks from nblock on) to the carvers, one block at a time,
        /// and returns the files found meanwhile (null when none). With process false the data is
        /// only searched for signatures: the carvers that follow a file are not moved on, as when the
        /// same blocks are looked at again.
        /// </summary>
        public unsafe List<AbstractFSObject> getFilesFrom(void* buf, ulong size, ulong nblock, bool process)
        {
            if (buf == null || size == 0 || blocksize <= 0)
                return takeFound();
            ulong bs = (ulong)blocksize;
            ulong blocks = (size + bs - 1) / bs;
            byte* p = (byte*)buf;
            for (ulong i = 0; i < blocks; i++)
            {
                if (Scanner.shared.isCancelled)
                    break;
                ulong off = i * bs;
                int remain = (int)Math.Min(size - off + validAfter, int.MaxValue);
                scanBlock(p + off, remain, nblock + i, process);
            }
            return takeFound();
        }

        /// <summary>
        /// One block: the carvers following a file first, then the signature search.
        /// </summary>
        internal unsafe void scanBlock(byte* block, int size, ulong nblock, bool process)
        {
            if (process && processList.Count > 0)
            {
                foreach (DeepAbstract deep in processList.ToArray())
                {
                    if (!processList.Contains(deep))
                        continue;
                    try
                    {
                        deep.process(block, size, nblock);
                    }
                    catch (Exception ex)
                    {
                        Logger.Trace("DeepScanner: {0} dropped at block {1}: {2}", deep.GetType().Name, nblock, ex.Message);
                        deep.removeMe();
                    }
                }
            }
            for (int k = 0; k < deepersList.Count; k++)
            {
                DeepAbstract deep = deepersList[k];
                bool hit;
                try
                {
                    hit = deep.scanForSignature(block, size, nblock);
                }
                catch (Exception ex)
                {
                    Logger.Trace("DeepScanner: {0} failed at block {1}: {2}", deep.GetType().Name, nblock, ex.Message);
                    hit = false;
                }
                if (hit)
                    break;
            }
            currentBlock = nblock + 1;
        }

        /// <summary>
        /// Ends the scan of the data: the carvers still following a file have reached the end of
        /// the source before the end of their file, so those files are dropped; the carvers that
        /// gathered a file system's records report its files (endOfData).
        /// </summary>
        internal void finish()
        {
            foreach (DeepAbstract deep in processList.ToArray())
            {
                try
                {
                    deep.endOfData();
                }
                catch (Exception ex)
                {
                    Logger.Trace("DeepScanner: {0} failed at the end: {1}", deep.GetType().Name, ex.Message);
                }
                deep.Dispose();
            }
            processList.Clear();
        }

        private List<AbstractFSObject> takeFound()
        {
            lock (found)
            {
                if (found.Count == 0)
                    return null;
                var list = new List<AbstractFSObject>(found);
                found.Clear();
                return list;
            }
        }

        /// <summary>
        /// Records a file a carver found: ext is its extension, typeName the text its name starts
        /// with when the file's metadata gave it none, place its blocks. The file lands in the
        /// identified files, in the folder of its extension (split in groups of 1000 when
        /// fsplit1000 is on), numbered per extension.
        /// </summary>
        internal DDFile addFoundFile(DeepAbstract deep, string ext, string typeName, AbstractFilePlace place)
        {
            if (string.IsNullOrEmpty(ext))
                ext = "raw";
            ext = ext.ToLowerInvariant();
            ulong n;
            lock (foundPerExt)
            {
                foundPerExt.TryGetValue(ext, out n);
                n++;
                foundPerExt[ext] = n;
            }
            string baseName = deep.detectedFileName();
            if (string.IsNullOrEmpty(baseName))
                baseName = string.IsNullOrEmpty(typeName) ? ext.ToUpperInvariant() + " - " : typeName;
            string folder = deep.folderName(ext, n - 1);
            var file = new DDFile();
            file._fileName = "\\" + folder + "\\" + baseName + n + "." + ext;
            file.fileCategory = (byte)FileGroupType.Plain;
            file.size = deep.fileSize;
            file.filePlace = place;
            file._date = deep.modifiedDate;
            if (deep.badFileDataIntegrity)
                RecoveryChance.setFileDataIntegrity(file, FS_FILE_DATA_INTEGRITY.MODIFCATION_UNKNOWN);
            lock (found)
                found.Add(file);
            foundCount++;
            foundSize += deep.fileSize;
            return file;
        }

        /// <summary>
        /// Records a partition a probe found: fs names its file system, startBlock and sizeBytes
        /// where it lies. It becomes a found file under "Partitions" (category Deep, as
        /// AbstractFile.isFoundPartition expects), which the scan turns into a new source.
        /// </summary>
        internal DDFile addFoundPartition(DeepAbstract probe, string fs, ulong startBlock, ulong sizeBytes)
        {
            ulong bs = (ulong)(blocksize > 0 ? blocksize : 512);
            var place = new AbstractFilePlace();
            place.size = 1;
            place.m_block[0].startBlock = startBlock;
            place.m_block[0].blockCount = (sizeBytes + bs - 1) / bs;
            var file = new DDFile();
            file._fileName = "\\Partitions\\" + fs + " partition at " + (startBlock * bs) + "." + fs.ToLowerInvariant();
            file.fileCategory = (byte)FileGroupType.Deep;
            file.size = sizeBytes;
            file.filePlace = place;
            lock (found)
                found.Add(file);
            foundCount++;
            return file;
        }

        /// <summary>
        /// The state of an unfinished scan, so that it can go on later from currentBlock.
        /// </summary>
        internal NSDictionary encodeToDictionary()
        {
            var dic = new NSDictionary();
            dic["blocksize"] = NSObject.Wrap(blocksize);
            dic["dataOffset"] = NSObject.Wrap((long)dataOffset);
            dic["dataSize"] = NSObject.Wrap((long)dataSize);
            dic["currentBlock"] = NSObject.Wrap((long)currentBlock);
            dic["fsplit1000"] = NSObject.Wrap(fsplit1000);
            dic["corrupt"] = NSObject.Wrap(corrupt);
            var counts = new NSDictionary();
            lock (foundPerExt)
                foreach (var kv in foundPerExt)
                    counts[kv.Key] = NSObject.Wrap((long)kv.Value);
            dic["foundPerExt"] = counts;
            var procs = new NSArray();
            foreach (DeepAbstract deep in processList)
            {
                try
                {
                    var d = deep.encodeToDictionary();
                    d["class"] = NSObject.Wrap(deep.GetType().Name);
                    procs.Add(d);
                }
                catch (Exception) { }
            }
            dic["processList"] = procs;
            var read = new NSArray();
            foreach (string fs in fileSystemsRead)
                read.Add(NSObject.Wrap(fs));
            dic["fileSystemsRead"] = read;
            return dic;
        }

        internal void initWithDictionary(NSDictionary dic)
        {
            if (dic == null)
                return;
            NSObject o;
            if (dic.TryGetValue("blocksize", out o)) blocksize = ((NSNumber)o).ToInt();
            if (dic.TryGetValue("dataOffset", out o)) dataOffset = (ulong)((NSNumber)o).ToLong();
            if (dic.TryGetValue("dataSize", out o)) dataSize = (ulong)((NSNumber)o).ToLong();
            if (dic.TryGetValue("currentBlock", out o)) currentBlock = (ulong)((NSNumber)o).ToLong();
            if (dic.TryGetValue("fsplit1000", out o)) fsplit1000 = ((NSNumber)o).ToBool();
            if (dic.TryGetValue("corrupt", out o)) corrupt = ((NSNumber)o).ToBool();
            if (dic.TryGetValue("foundPerExt", out o) && o is NSDictionary counts)
            {
                lock (foundPerExt)
                    foreach (var kv in counts)
                        foundPerExt[kv.Key] = (ulong)((NSNumber)kv.Value).ToLong();
            }
            if (dic.TryGetValue("fileSystemsRead", out o) && o is NSArray read)
                foreach (NSObject fs in read)
                    fileSystemsRead.Add(fs.ToString());
            processList.Clear();
            if (dic.TryGetValue("processList", out o) && o is NSArray procs)
            {
                var types = carverTypes(false).Concat(carverTypes(true)).ToDictionary(t => t.Name);
                foreach (NSObject item in procs)
                {
                    if (!(item is NSDictionary d) || !d.TryGetValue("class", out NSObject cls))
                        continue;
                    if (!types.TryGetValue(cls.ToString(), out Type t))
                        continue;
                    try
                    {
                        var deep = createCarver(t);
                        deep.initWithDictionary(d);
                        processList.Add(deep);
                    }
                    catch (Exception) { }
                }
            }
        }

        public void Dispose()
        {
            foreach (DeepAbstract deep in processList.ToArray())
                deep.Dispose();
            processList.Clear();
            foreach (DeepAbstract deep in deepersList.ToArray())
                deep.Dispose();
            deepersList.Clear();
        }
    }
}
