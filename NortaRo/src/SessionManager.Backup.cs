using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace NortaRo
{
    /// <summary>
    /// Byte-to-byte backup of the selected disk (or of the part of it that a RangeBackup names)
    /// into an image file. The first stage copies the range in large reads; a read that fails is
    /// repeated block by block, the unreadable blocks are written as zeros and listed as bad, and
    /// the copy goes on. The later stages read the bad blocks again and write those that now
    /// read. An existing image file is continued at its length, which is how a paused backup is
    /// resumed and how the host appends; the host deletes the file when the user chose replace.
    /// While it runs, range.location is the number of bytes done and range.length the size of the
    /// range; the range's start on the disk is kept in skipOffset.
    /// </summary>
    public partial class SessionManager
    {
        private const int BackupChunk = 1024 * 1024;
        private const int BackupRetryStages = 2;

        private Stream _backupSource;

        public void backup2dmg(string path, RangeBackup range, ProgressCallback progress, CompleteCallback complete)
        {
            DiskInfo disk = DisksEnumerator.shared.selected;
            if (disk == null)
            {
                complete?.Invoke("Error: no disk selected");
                return;
            }
            Stream source;
            try
            {
                // Through the disk's image or connection (a partition at its offset, a container
                // format as the disk it holds); a device without either is read as a file.
                try
                {
                    source = new DDIOStream(disk);
                }
                catch (InvalidOperationException) when (disk.DevicePath != null)
                {
                    source = new FileStream(disk.DevicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, FileOptions.None);
                }
            }
            catch (Exception e)
            {
                complete?.Invoke("Error: " + e.Message);
                return;
            }
            if (range.length == 0 && range.stage == 0)
            {
                range.length = disk.size - range.location;
            }
            if (disk.sectorSize > 0)
            {
                range.blockSize = (ulong)disk.sectorSize;
            }
            backup2dmg(source, path, range, progress, complete);
        }

        /// <summary>
        /// Copies range from source into the file at path on a background worker; source is
        /// closed when the backup ends.
        /// </summary>
        internal void backup2dmg(Stream source, string path, RangeBackup range, ProgressCallback progress, CompleteCallback complete)
        {
            lock (sessionLock)
            {
                if (workerBackup != null)
                {
                    source.Dispose();
                    complete?.Invoke("Error: a backup is already running");
                    return;
                }
                _backupProgress = progress;
                _backupComplete = complete;
                _backupSource = source;
                workerBackup = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                workerBackup.DoWork += backgroundWorkerBackup_DoWork;
                workerBackup.ProgressChanged += backgroundWorkerBackup_ProgressChanged;
                workerBackup.RunWorkerCompleted += backgroundWorkerBackup_Completed;
                workerBackup.RunWorkerAsync(new object[] { source, path, range });
            }
        }

        private void _stopBackup()
        {
            var worker = workerBackup;
            if (worker != null && worker.IsBusy)
            {
                worker.CancelAsync();
            }
        }

        private void backgroundWorkerBackup_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Range rng = e.UserState as Range;
            var prog = _backupProgress;
            if (rng != null && prog != null && !prog(rng))
            {
                _stopBackup();
            }
        }

        private void backgroundWorkerBackup_Completed(object sender, RunWorkerCompletedEventArgs e)
        {
            string result = null;
            if (e.Error != null)
                result = e.Error.Message;
            else if (e.Result != null)
                result = e.Result.ToString();

            var src = _backupSource;
            _backupSource = null;
            src?.Dispose();
            var comp = _backupComplete;
            _clean_workerBackup();
            comp?.Invoke(result);
        }

        private void backgroundWorkerBackup_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            object[] args = (object[])e.Argument;
            e.Result = runBackup(worker, (Stream)args[0], (string)args[1], (RangeBackup)args[2]);
        }

        /// <summary>
        /// The copy itself. Returns null when the whole range is done, else the reason it stopped.
        /// </summary>
        private string runBackup(BackgroundWorker worker, Stream source, string path, RangeBackup range)
        {
            ulong bs = range.blockSize > 0 ? range.blockSize : 512;
            if (range.stage == 0)
            {
                // A new run (or a resume of the first stage) starts at the range's start.
                range.skipOffset = range.location;
                range.location = 0;
            }
            ulong start = range.skipOffset;
            ulong length = range.length;
            Stopwatch total = Stopwatch.StartNew();
            Stopwatch stageClock = Stopwatch.StartNew();
            double rtime = 0, rbytes = 0;
            FileStream fs;
            try
            {
                fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            }
            catch (Exception ex)
            {
                range.log(LogItemType.ltInterrupted, ex.Message);
                return "Error: " + ex.Message;
            }
            using Writer writer = new Writer(fs);
            ulong existing = (ulong)fs.Length;
            string stopReason = null;

            bool cancelled()
            {
                if (worker.CancellationPending)
                {
                    stopReason = "Error: cancelled by user";
                    range.log(LogItemType.ltUserPaused, null);
                    return true;
                }
                return false;
            }

            void report()
            {
                range.rspeed = rtime > 0 ? rbytes / rtime / 1048576.0 : 0;
                range.wspeed = writer.wtime > 0 ? writer.wbytes / writer.wtime / 1048576.0 : 0;
                range.duration = (ulong)total.ElapsedMilliseconds;
                range.durationStage = (ulong)stageClock.ElapsedMilliseconds;
                int percent = length > 0 ? (int)(range.location * 100 / length) : 100;
                reportBackupProgress(percent, range);
            }

            // Reads count bytes at pos of the range; false when the read fails.
            bool read(ulong pos, byte[] buf, int count)
            {
                Stopwatch sw = Stopwatch.StartNew();
                try
                {
                    source.Seek((long)(start + pos), SeekOrigin.Begin);
                    int got = 0;
                    while (got < count)
                    {
                        int r = source.Read(buf, got, count - got);
                        if (r <= 0)
                        {
                            Array.Clear(buf, got, count - got);
                            break;
                        }
                        got += r;
                    }
                    range.lastBlockRspeed = sw.Elapsed.TotalSeconds > 0 ? count / sw.Elapsed.TotalSeconds / 1048576.0 : 0;
                    rtime += sw.Elapsed.TotalSeconds;
                    rbytes += count;
                    return true;
                }
                catch (IOException ex)
                {
                    rtime += sw.Elapsed.TotalSeconds;
                    // Not ready, no such device, device not connected: the disk is gone rather
                    // than unreadable here.
                    int code = ex.HResult & 0xFFFF;
                    if (code == 21 || code == 55 || code == 433 || code == 1167)
                    {
                        range.disconnectDetected = true;
                    }
                    return false;
                }
            }

            if (range.disconnectDetected)
            {
                range.disconnectDetected = false;
                range.log(LogItemType.ltReconnectedSD, null);
            }

            string gone()
            {
                range.log(LogItemType.ltInterruptedSD, null);
                return "Error: source disk disconnected";
            }

            if (range.stage == 0)
            {
                // The bytes already in the file are taken as copied.
                if (existing > 0 && existing < length)
                {
                    range.location = existing - existing % bs;
                    range.log(LogItemType.ltContinued, null);
                }
                else
                {
                    range.log(LogItemType.ltStart, null);
                }
                byte[] buf = new byte[BackupChunk];
                while (range.location < length)
                {
                    if (cancelled())
                    {
                        return stopReason;
                    }
                    int count = (int)Math.Min((ulong)buf.Length, length - range.location);
                    if (!read(range.location, buf, count))
                    {
                        if (range.disconnectDetected)
                        {
                            return gone();
                        }
                        // Block by block, so that only the unreadable blocks are lost.
                        for (int off = 0; off < count; off += (int)bs)
                        {
                            int n = (int)Math.Min(bs, (ulong)(count - off));
                            byte[] one = new byte[n];
                            if (read(range.location + (ulong)off, one, n))
                            {
                                Buffer.BlockCopy(one, 0, buf, off, n);
                            }
                            else
                            {
                                Array.Clear(buf, off, n);
                                range.addBad((range.location + (ulong)off) / bs);
                            }
                        }
                    }
                    byte[] data = new byte[count];
                    Buffer.BlockCopy(buf, 0, data, 0, count);
                    writer.Write(data, (long)range.location);
                    if (writer.error != null)
                    {
                        range.log(LogItemType.ltInterrupted, writer.error);
                        return "Error: " + writer.error;
                    }
                    range.location += (ulong)count;
                    report();
                }
                range.stage = 1;
            }

            // The later stages read the bad blocks again.
            int stages = range.retryCount > 0 ? range.retryCount : BackupRetryStages;
            while (range.stage <= stages && range.badList.Length > 0)
            {
                stageClock.Restart();
                range.log(LogItemType.ltStageStart, range.stage.ToString());
                range.log(LogItemType.ltRemapStart, range.badList.Length.ToString());
                ulong before = range.recoveredBad;
                foreach (ulong block in range.badList)
                {
                    if (cancelled())
                    {
                        return stopReason;
                    }
                    ulong pos = block * bs;
                    int n = (int)Math.Min(bs, length - pos);
                    byte[] one = new byte[n];
                    bool ok = read(pos, one, n);
                    if (range.disconnectDetected)
                    {
                        return gone();
                    }
                    if (ok)
                    {
                        writer.Write(one, (long)pos);
                        if (writer.error != null)
                        {
                            range.log(LogItemType.ltInterrupted, writer.error);
                            return "Error: " + writer.error;
                        }
                        range.setRecovered(block);
                    }
                    report();
                }
                range.log(LogItemType.ltRemapDone, (range.recoveredBad - before).ToString());
                range.stage++;
            }

            range.location = length;
            report();
            range.log(LogItemType.ltComplete, null);
            return null;
        }
    }
}
