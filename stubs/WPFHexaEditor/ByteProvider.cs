// Stand-in for WPFHexaEditor's byte provider (WpfHexaEditor.Core.Bytes.ByteProvider): the stream
// that a HexEditor shows, read and searched by position. Own code, written from the callers in
// DD, which also reach its private field _stream and its long-process events by reflection.
using System;
using System.Collections.Generic;
using System.IO;

namespace WpfHexaEditor.Core.Bytes
{
    public class ByteProvider : IDisposable
    {
        private Stream _stream;

        public ByteProvider(Stream stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        /// <summary>True when the provider is there and still has its stream.</summary>
        public static bool CheckIsOpen(ByteProvider provider) => provider != null && provider.IsOpen;

        public bool IsOpen => _stream != null;

        /// <summary>When set, no write reaches the stream.</summary>
        public bool ReadOnlyMode { get; set; }

        public bool CanWrite => _stream != null && _stream.CanWrite && !ReadOnlyMode;

        public long Length => _stream?.Length ?? -1;

        /// <summary>The stream's own position: reads through the provider and on the stream share it.</summary>
        public long Position
        {
            get => _stream?.Position ?? -1;
            set
            {
                if (_stream != null)
                    _stream.Position = value;
            }
        }

        /// <summary>True while a search or another long pass runs; clearing it cancels the pass.</summary>
        public bool IsOnLongProcess { get; private set; }

        /// <summary>Progress of the long pass, from 0 to 1.</summary>
        public double LongProcessProgress { get; private set; }

        public event EventHandler LongProcessStarted;
        public event EventHandler LongProcessCompleted;
        public event EventHandler LongProcessCanceled;
        public event EventHandler DataChanged;

        /// <summary>The byte at the current position, -1 at the end.</summary>
        public int ReadByte() => _stream?.ReadByte() ?? -1;

        /// <summary>Up to count bytes from position (fewer at the end).</summary>
        public byte[] Read(long position, int count)
        {
            if (_stream == null || position < 0 || position >= _stream.Length || count <= 0)
                return Array.Empty<byte>();
            count = (int)Math.Min(count, _stream.Length - position);
            var buffer = new byte[count];
            _stream.Position = position;
            int done = 0;
            while (done < count)
            {
                int n = _stream.Read(buffer, done, count - done);
                if (n <= 0)
                    break;
                done += n;
            }
            if (done < count)
                Array.Resize(ref buffer, done);
            return buffer;
        }

        /// <summary>Writes one byte; a write at the end grows a stream that can grow.</summary>
        public bool WriteByte(long position, byte value)
        {
            if (!CanWrite || position < 0 || position > _stream.Length)
                return false;
            _stream.Position = position;
            _stream.WriteByte(value);
            DataChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>Cuts or grows the stream, where it allows that.</summary>
        public bool SetLength(long length)
        {
            if (!CanWrite || length < 0)
                return false;
            try
            {
                _stream.SetLength(length);
            }
            catch (NotSupportedException)
            {
                return false;
            }
            DataChanged?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// The positions where bytesToFind starts, from startPosition on, found lazily. The pass
        /// counts as a long process: it raises LongProcessStarted, then LongProcessCompleted or,
        /// when IsOnLongProcess is cleared meanwhile (CancelLongProcess), LongProcessCanceled.
        /// </summary>
        public IEnumerable<long> FindIndexOf(byte[] bytesToFind, long startPosition = 0)
        {
            if (bytesToFind == null || bytesToFind.Length == 0 || _stream == null)
                yield break;

            long length = Length;
            if (startPosition < 0)
                startPosition = 0;

            IsOnLongProcess = true;
            LongProcessProgress = 0;
            LongProcessStarted?.Invoke(this, EventArgs.Empty);

            const int chunk = 1 << 20;
            int overlap = bytesToFind.Length - 1;
            bool cancelled = false;
            long position = startPosition;
            while (position < length)
            {
                if (!IsOnLongProcess)
                {
                    cancelled = true;
                    break;
                }
                // Each block repeats the last pattern-length-1 bytes of the one before, so a
                // match across the border is found once.
                byte[] block = Read(position, (int)Math.Min(chunk + overlap, length - position));
                if (block.Length < bytesToFind.Length)
                    break;
                foreach (long index in MethodExtention.ByteArrayExtention.FindIndexOf(block, bytesToFind))
                {
                    if (index >= chunk)
                        break; // found again at the start of the next block
                    yield return position + index;
                    if (!IsOnLongProcess)
                        break;
                }
                position += chunk;
                LongProcessProgress = Math.Min(1.0, (double)(position - startPosition) / Math.Max(1, length - startPosition));
            }

            if (!IsOnLongProcess)
                cancelled = true;
            IsOnLongProcess = false;
            if (cancelled)
                LongProcessCanceled?.Invoke(this, EventArgs.Empty);
            else
                LongProcessCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Stops a running long pass.</summary>
        public void CancelLongProcess()
        {
            IsOnLongProcess = false;
        }

        /// <summary>Closes the stream; the provider is then closed for good.</summary>
        public void Close()
        {
            IsOnLongProcess = false;
            _stream?.Dispose();
            _stream = null;
        }

        public void Dispose() => Close();
    }
}

namespace WpfHexaEditor.Core.MethodExtention
{
    public static class ByteArrayExtention
    {
        /// <summary>Every index of self at which candidate starts (matches may overlap).</summary>
        public static IEnumerable<long> FindIndexOf(this byte[] self, byte[] candidate)
        {
            if (self == null || candidate == null || candidate.Length == 0 || candidate.Length > self.Length)
                yield break;
            for (int i = 0; i <= self.Length - candidate.Length; i++)
            {
                int idx = Array.IndexOf(self, candidate[0], i, self.Length - candidate.Length - i + 1);
                if (idx < 0)
                    yield break;
                i = idx;
                int k = 1;
                while (k < candidate.Length && self[i + k] == candidate[k])
                    k++;
                if (k == candidate.Length)
                    yield return i;
            }
        }
    }
}
