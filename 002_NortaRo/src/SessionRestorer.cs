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
            lock (this)
            {
                if (_reader == null)
                {
                    _reader = new SourceReader(_disk, _scan.partOffset, _scan.sectorSize);
                }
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
                        else if (_reader.read(runs[i].startBlock * blockSize + inRun, buffer, done, n) != n)
                        {
                            throw new IOException("read error at block " + (runs[i].startBlock + inRun / blockSize));
                        }
                        done += n;
                    }
                    runStart += runBytes;
                }
                return done;
            }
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
