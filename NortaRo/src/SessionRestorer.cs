using System;
using System.IO;

namespace NortaRo
{
    /// <summary>
    /// Reads the found files of the current session from the scanned disk (the restorer used
    /// when a file's scan registered none of its own): the runs of the file's place, in the
    /// session's sectors, through a SourceReader over the disk.
    /// </summary>
    internal sealed class SessionRestorer : AbstractRestorer
    {
        private static SessionRestorer _current;
        private static readonly object _lock = new object();

        private readonly DBScannerSession _scan;
        private readonly DiskInfo _disk;
        private SourceReader _reader;

        private SessionRestorer(DBScannerSession scan, DiskInfo disk)
        {
            _scan = scan;
            _disk = disk;
            blockSize = (ulong)(scan.sectorSize > 0 ? scan.sectorSize : 512);
        }

        /// <summary>
        /// The restorer of the session that is open now, or null when there is no session or
        /// disk.
        /// </summary>
        internal static SessionRestorer current
        {
            get
            {
                SessionManager sm = SessionManager.shared;
                DBScannerSession scan = sm._currentScan();
                DiskInfo disk = Scanner.shared.scanDisk ?? sm.partitionForLoadedSession();
                lock (_lock)
                {
                    if (_current != null && (_current._scan != scan || _current._disk != disk))
                    {
                        _current.Dispose();
                        _current = null;
                    }
                    if (_current == null && scan != null && disk != null)
                    {
                        _current = new SessionRestorer(scan, disk);
                    }
                    return _current;
                }
            }
        }

        internal override int readFile(AbstractFile file, ulong offset, byte[] buffer, int count)
        {
            lock (this)
            {
                return base.readFile(file, offset, buffer, count);
            }
        }

        /// <summary>
        /// The runs are read through a SourceReader over the session's disk, made on first use;
        /// readFile holds the lock while it reads.
        /// </summary>
        protected override RunReader runReader()
        {
            if (_reader == null)
            {
                _reader = new SourceReader(_disk, _scan.partOffset, _scan.sectorSize);
            }
            return (startBlock, inRun, buffer, at, n) =>
            {
                if (_reader.read(startBlock * blockSize + inRun, buffer, at, n) != n)
                {
                    throw new IOException("read error at block " + (startBlock + inRun / blockSize));
                }
            };
        }

        protected override void Dispose(bool disposing)
        {
            lock (this)
            {
                _reader?.Dispose();
                _reader = null;
            }
            base.Dispose(disposing);
        }
    }
}
