using System;

namespace NortaRo
{
    /// <summary>
    /// The other half of AbstractFileSystem: where the file system lies, and reading a found
    /// file's bytes, by its placement (runs of blocks from the start of the file system), from
    /// the data its record held or, for a file the file system still lists, by its metadata
    /// address.
    /// </summary>
    internal partial class AbstractFileSystem
    {
        /// <summary>
        /// Takes the byte offset of the file system inside its image from TSK.
        /// </summary>
        unsafe void readStats()
        {
            var f = fs_info;
            if (f != null)
            {
                fsOffset = (ulong)Module1.tsk_fs_offset(f);
            }
        }

        unsafe TSK_IMG_INFO* image
        {
            get
            {
                var f = fs_info;
                return f == null ? null : Module1.tsk_fs_img(f);
            }
        }

        /// <summary>
        /// Reads up to buf.Length bytes of the file from byte position pos; readBytes tells how
        /// many were read (0 at the end of the file or when nothing can be read).
        /// </summary>
        public unsafe void ReadFile(AbstractFile file, byte[] buf, out int readBytes, long pos)
        {
            readBytes = 0;
            if (file == null || buf == null || pos < 0 || (ulong)pos >= file.size)
            {
                return;
            }
            int want = (int)Math.Min((ulong)buf.Length, file.size - (ulong)pos);
            if (want <= 0)
            {
                return;
            }
            var place = file.filePlaceAligned((uint)blockSize);
            if (place != null && place.size > 0)
            {
                readBytes = readPlaced(place, buf, want, pos);
                return;
            }
            if (file.attributes != null && file.attributes.TryGetValue(Scanners.QuickScan.ResidentDataKey, out Claunia.PropertyList.NSObject kept)
                && kept is Claunia.PropertyList.NSData data && (ulong)data.Bytes.Length >= file.size)
            {
                // The file's data lives inside its file-system record.
                Array.Copy(data.Bytes, pos, buf, 0, want);
                readBytes = want;
                return;
            }
            var f = fs_info;
            if (f != null && file.index != 0)
            {
                TSK_FS_FILE* tf = Module1.tsk_fs_file_open_meta(f, null, file.index);
                if (tf != null)
                {
                    try
                    {
                        fixed (byte* p = buf)
                        {
                            var n = Module1.tsk_fs_file_read(tf, pos, p, (nuint)want, 0);
                            readBytes = n > 0 ? (int)n : 0;
                        }
                    }
                    finally
                    {
                        Module1.tsk_fs_file_close(tf);
                    }
                }
            }
        }

        private unsafe int readPlaced(AbstractFilePlace place, byte[] buf, int want, long pos)
        {
            TSK_IMG_INFO* img = image;
            if (img == null)
            {
                return 0;
            }
            ulong unit = (ulong)blockSize;
            ulong skip = (ulong)pos;
            int done = 0;
            var runs = place.m_block;
            fixed (byte* p = buf)
            {
                for (int i = 0; i < place.size && i < runs.Length && done < want; i++)
                {
                    ulong runBytes = runs[i].blockCount * unit;
                    if (skip >= runBytes)
                    {
                        skip -= runBytes;
                        continue;
                    }
                    ulong n = Math.Min(runBytes - skip, (ulong)(want - done));
                    long at = (long)(fsOffset + runs[i].startBlock * unit + skip);
                    var r = Module1.tsk_img_read(img, at, p + done, (nuint)n);
                    if (r <= 0)
                    {
                        break;
                    }
                    done += (int)r;
                    if ((ulong)r < n)
                    {
                        break;
                    }
                    skip = 0;
                }
            }
            return done;
        }
    }
}
