using System;
using System.IO;
using Claunia.PropertyList;

namespace NortaRo
{
    /// <summary>
    /// Base of the restorers that a scan keeps for reading its found files back: which disk or
    /// image the data lies on (devicePath), where the scanned area starts on it (partOffset) and
    /// the block size the file places count in. A file's data is read from the runs of its
    /// AbstractFilePlace; a subclass whose file system stores data elsewhere overrides readFile.
    /// Saved with the session through DBCoding.
    /// </summary>
    internal abstract class AbstractRestorer : DBCoding, IDisposable
    {
        /// <summary>
        /// The restorers of the open session by the cookie that its files carry in
        /// AbstractFile.restorerCookie.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<byte, AbstractRestorer> _byCookie = new System.Collections.Generic.Dictionary<byte, AbstractRestorer>();

        internal static void register(byte cookie, AbstractRestorer restorer)
        {
            lock (_byCookie)
            {
                if (restorer == null)
                {
                    _byCookie.Remove(cookie);
                }
                else
                {
                    _byCookie[cookie] = restorer;
                }
            }
        }

        /// <summary>
        /// The restorer registered for the file's cookie, or null.
        /// </summary>
        internal static AbstractRestorer registeredFor(AbstractFile file)
        {
            lock (_byCookie)
            {
                AbstractRestorer r;
                return _byCookie.TryGetValue(file.restorerCookie, out r) ? r : null;
            }
        }

        /// <summary>
        /// The restorer registered for cookie, or null.
        /// </summary>
        internal static AbstractRestorer registered(byte cookie)
        {
            lock (_byCookie)
            {
                AbstractRestorer r;
                return _byCookie.TryGetValue(cookie, out r) ? r : null;
            }
        }

        internal static void unregisterAll()
        {
            lock (_byCookie)
            {
                _byCookie.Clear();
            }
        }

        /// <summary>
        /// The restorer that reads file: the one registered for its cookie, else the one of the
        /// open session's disk (null when there is none).
        /// </summary>
        internal static AbstractRestorer of(AbstractFile file)
        {
            return registeredFor(file) ?? SessionRestorer.current;
        }

        internal string devicePath;
        internal ulong partOffset;
        internal ulong blockSize = 512;

        protected AbstractRestorer()
        {
        }

        /// <summary>
        /// A restorer of the area that starts partOffset bytes into the disk or image at
        /// devicePath, whose file places count in blocks of blockSize bytes.
        /// </summary>
        protected AbstractRestorer(string devicePath, ulong partOffset, ulong blockSize)
        {
            this.devicePath = devicePath;
            this.partOffset = partOffset;
            this.blockSize = blockSize;
        }

        /// <summary>
        /// Where the scanned area starts on the source; the file places count from there.
        /// </summary>
        internal virtual ulong offsetOnSource => partOffset;

        private Stream _source;
        private readonly object _sourceLock = new object();

        public virtual NSDictionary encodeToDictionary()
        {
            NSDictionary dic = new NSDictionary();
            if (devicePath != null)
            {
                dic["devicePath"] = NSObject.Wrap(devicePath);
            }
            // Unsigned values are stored as signed long, as the other DBCoding classes do.
            dic["partOffset"] = NSObject.Wrap((long)partOffset);
            dic["blockSize"] = NSObject.Wrap((long)blockSize);
            return dic;
        }

        public virtual void initWithDictionary(NSDictionary dic)
        {
            NSObject aux;
            if (dic == null)
            {
                return;
            }
            if (dic.TryGetValue("devicePath", out aux))
            {
                devicePath = aux.ToString();
            }
            if (dic.TryGetValue("partOffset", out aux))
            {
                partOffset = (ulong)((NSNumber)aux).ToLong();
            }
            if (dic.TryGetValue("blockSize", out aux))
            {
                blockSize = (ulong)((NSNumber)aux).ToLong();
            }
        }

        /// <summary>
        /// The disk or image the files are read from, opened read-only on first use.
        /// </summary>
        internal virtual Stream source
        {
            get
            {
                lock (_sourceLock)
                {
                    if (_source == null && devicePath != null)
                    {
                        _source = new FileStream(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    }
                    return _source;
                }
            }
            set
            {
                lock (_sourceLock)
                {
                    _source = value;
                }
            }
        }

        /// <summary>
        /// Reads up to count bytes of the file's data starting at offset within the file into
        /// buffer. Returns the number of bytes read (0 at the end of the file); a failed disk read
        /// throws IOException.
        /// </summary>
        internal virtual int readFile(AbstractFile file, ulong offset, byte[] buffer, int count)
        {
            AbstractFilePlace place = file.filePlace;
            ulong size = file.size;
            if (place == null || place.size <= 0 || offset >= size)
            {
                return 0;
            }
            if ((ulong)count > size - offset)
            {
                count = (int)(size - offset);
            }
            RunReader read = runReader();
            FileRun[] runs = place.m_block;
            int done = 0;
            ulong runStart = 0;
            for (int i = 0; i < place.size && done < count; i++)
            {
                ulong runBytes = runs[i].blockCount * blockSize;
                ulong want = offset + (ulong)done;
                if (want < runStart + runBytes)
                {
                    ulong inRun = want - runStart;
                    int n = (int)Math.Min((ulong)(count - done), runBytes - inRun);
                    if (runs[i].startBlock == ulong.MaxValue)
                    {
                        // A sparse run reads as zeros.
                        Array.Clear(buffer, done, n);
                    }
                    else
                    {
                        read(runs[i].startBlock, inRun, buffer, done, n);
                    }
                    done += n;
                }
                runStart += runBytes;
            }
            return done;
        }

        /// <summary>
        /// Reads n bytes of a run that starts at block startBlock, from inRun bytes into it, into
        /// buffer at index at; a failed read throws IOException.
        /// </summary>
        protected delegate void RunReader(ulong startBlock, ulong inRun, byte[] buffer, int at, int n);

        /// <summary>
        /// How readFile reads the runs of one call: from the source, where the scanned area starts
        /// at offsetOnSource. With no source it throws IOException.
        /// </summary>
        protected virtual RunReader runReader()
        {
            Stream src = source;
            if (src == null)
            {
                throw new IOException("no source to read from");
            }
            return (startBlock, inRun, buffer, at, n) =>
            {
                ulong pos = offsetOnSource + startBlock * blockSize + inRun;
                lock (_sourceLock)
                {
                    src.Seek((long)pos, SeekOrigin.Begin);
                    int got = 0;
                    while (got < n)
                    {
                        int r = src.Read(buffer, at + got, n - got);
                        if (r <= 0)
                        {
                            throw new IOException("read beyond the end of the source");
                        }
                        got += r;
                    }
                }
            };
        }

        /// <summary>
        /// Copies the whole file into output. Returns null on success, or the error text.
        /// progress gets the bytes copied so far and returns false to stop.
        /// </summary>
        internal virtual string restoreFile(AbstractFile file, Stream output, Func<ulong, bool> progress)
        {
            byte[] buffer = new byte[1024 * 1024];
            ulong offset = 0;
            ulong size = file.size;
            try
            {
                while (offset < size)
                {
                    int n = readFile(file, offset, buffer, buffer.Length);
                    if (n <= 0)
                    {
                        return "file data is incomplete";
                    }
                    output.Write(buffer, 0, n);
                    offset += (ulong)n;
                    if (progress != null && !progress(offset))
                    {
                        return "cancelled";
                    }
                }
            }
            catch (Exception e)
            {
                return e.Message;
            }
            return null;
        }

        /// <summary>
        /// Closes the source; the next read opens it again.
        /// </summary>
        internal void closeSource()
        {
            lock (_sourceLock)
            {
                _source?.Dispose();
                _source = null;
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            closeSource();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
