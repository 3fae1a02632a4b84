using System;
using System.IO;

namespace NortaRo
{
    /// <summary>
    /// A read-only, seekable stream over a found file (read through the selected disk's file
    /// system) or over the bytes of a disk, partition or volume (read through its image, or over
    /// SSH for a remote disk); the hex viewer shows it.
    /// </summary>
    public class DDIOStream : Stream
    {
        private readonly AbstractFile _file;
        private readonly DiskInfo _disk;
        private readonly AbstractFileSystem _fs;
        private long _pos;

        public DDIOStream(AbstractFile file)
        {
            _file = file ?? throw new ArgumentNullException(nameof(file));
            var di = DisksEnumerator.shared.selected;
            _fs = di == null ? null : (di.encfs ?? di.fs);
            if (_fs == null)
            {
                throw new InvalidOperationException("No file system to read the file from.");
            }
        }

        public unsafe DDIOStream(DiskInfo disk)
        {
            _disk = disk ?? throw new ArgumentNullException(nameof(disk));
            var d = disk.disk;
            _ssh = remoteConnection(disk);
            if ((d == null || d.imgInfo == null) && _ssh == null)
            {
                throw new InvalidOperationException("The disk has no image to read.");
            }
        }

        private readonly SSHConnection _ssh;

        /// <summary>
        /// The connection through which a remote (SSH) disk is read, or null for a local one.
        /// </summary>
        private static SSHConnection remoteConnection(DiskInfo disk)
        {
            object c;
            return disk.extraInfo != null && disk.extraInfo.TryGetValue(DiskInfo.ExtraSSHConnectionKey, out c) ? c as SSHConnection : null;
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;

        public override long Length => _file != null ? (long)_file.size : (long)_disk.size;

        public override long Position
        {
            get => _pos;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override unsafe int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException(nameof(buffer));
            }
            if (offset < 0 || count < 0 || offset + count > buffer.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(count));
            }
            long left = Length - _pos;
            if (left <= 0 || count == 0)
            {
                return 0;
            }
            int want = (int)Math.Min(count, left);
            int got;
            if (_file != null)
            {
                var tmp = offset == 0 && want == buffer.Length ? buffer : new byte[want];
                _fs.ReadFile(_file, tmp, out got, _pos);
                if (tmp != buffer && got > 0)
                {
                    Buffer.BlockCopy(tmp, 0, buffer, offset, got);
                }
            }
            else if (_ssh != null)
            {
                string error = null;
                var data = _ssh.readDisk(_disk, (ulong)_pos, (ulong)want, ref error);
                if (data == null)
                {
                    throw new IOException(error ?? "Read error.");
                }
                got = Math.Min(data.Length, want);
                Buffer.BlockCopy(data, 0, buffer, offset, got);
            }
            else
            {
                var d = _disk.disk;
                if (d == null || d.imgInfo == null)
                {
                    // Detached (its image closed): ERROR_DEVICE_NOT_CONNECTED, as a pulled device fails.
                    throw new IOException("The disk was removed.", unchecked((int)0x8007048F));
                }
                fixed (byte* p = buffer)
                {
                    // A partition's bytes start at its offset inside the disk image.
                    long at = (_disk == d ? 0 : (long)_disk.offset) + _pos;
                    var r = Module1.tsk_img_read(d.imgInfo, at, p + offset, (nuint)want);
                    if (r < 0)
                    {
                        throw new IOException(Module1.tsk_error_text() ?? "Read error.");
                    }
                    got = (int)r;
                }
            }
            _pos += got;
            return got;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long p;
            switch (origin)
            {
                case SeekOrigin.Begin: p = offset; break;
                case SeekOrigin.Current: p = _pos + offset; break;
                case SeekOrigin.End: p = Length + offset; break;
                default: throw new ArgumentOutOfRangeException(nameof(origin));
            }
            if (p < 0)
            {
                throw new IOException("Seek before the start of the stream.");
            }
            _pos = p;
            return _pos;
        }

        public override void Flush()
        {
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
