using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace NortaRo
{
    public partial class AbstractFile
    {
        static AbstractFile()
        {
            // Characters that are never shown in a name: the control characters and the
            // invisible format characters (zero-width spaces and joiners, direction marks).
            invisibleChars = Enumerable.Range(0, 32).Select(i => (char)i)
                .Concat(new[] { '\u007f', '\u200b', '\u200c', '\u200d', '\u200e', '\u200f', '\u202a', '\u202b',
                                '\u202c', '\u202d', '\u202e', '\u2060', '\ufeff' })
                .ToArray();
            // Characters a Windows file name cannot hold; the backslash stays, as the separator.
            notInFileNameChars = Enumerable.Range(0, 32).Select(i => (char)i)
                .Concat(new[] { '<', '>', ':', '"', '/', '|', '?', '*' })
                .ToArray();
        }

        /// <summary>
        /// Where the file comes from: the localized name of its category folder.
        /// </summary>
        public virtual string kind
        {
            get
            {
                var scan = SessionManager.shared.scan;
                if (scan != null && scan.categoryPrefixes.TryGetValue(fileCategory, out string prefix) && !string.IsNullOrEmpty(prefix))
                    return prefix.TrimStart('\\');
                return null;
            }
        }

        /// <summary>
        /// The modification date in the user's format, or "" when it is not known.
        /// </summary>
        public virtual string StringDate
        {
            get
            {
                if (modifiedDate is DateTime d)
                    return d.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
                return "";
            }
        }

        private static readonly System.Collections.Generic.HashSet<string> repairableVideo =
            new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase) { "mp4", "mov", "m4v", "3gp", "3g2", "mxf" };

        /// <summary>
        /// A video in a container the video repair takes (MP4/QuickTime family, MXF): after its
        /// recovery the host offers to repair it.
        /// </summary>
        public bool isSuitableForVR => size > 0 && repairableVideo.Contains(DBScannerSession.extOf(_fileName));

        /// <summary>
        /// A size for the user: bytes, KB, MB... as getTitleForSize writes it.
        /// </summary>
        public static string StringFromSize(ulong size)
        {
            return getTitleForSize(size);
        }

        /// <summary>
        /// The bytes in a block of the source the file was found on.
        /// </summary>
        internal static uint sourceSectorSize()
        {
            var disk = Scanner.shared.scanDisk;
            if (disk != null && disk.sectorSize > 0)
                return (uint)disk.sectorSize;
            return 512;
        }

        /// <summary>
        /// Makes the size agree with the blocks the file lies on: a file whose runs cover fewer
        /// bytes than its recorded size can give no more than those bytes, so its size is cut to
        /// them. A file with no known blocks keeps its size.
        /// </summary>
        internal unsafe void fixSize(TSK_FS_INFO* fs)
        {
            AbstractFilePlace fp = filePlace;
            if (fp == null || fp.size == 0)
                return;
            for (int i = 0; i < fp.size; i++)
            {
                // A run at ulong.MaxValue is a sparse (unallocated) stretch: its bytes read as
                // zeros, so it does not limit the size.
                if (fp.m_block[i].startBlock == ulong.MaxValue)
                    return;
            }
            ulong covered = fp.sizeForSector(sourceSectorSize());
            if (covered > 0 && _size > covered)
                _size = covered;
        }
    }

    /// <summary>
    /// A file found by a scan. Its mark, recovered flag and recovery-chance state are kept in the
    /// session's database, so that a saved session remembers them.
    /// </summary>
    public class DDFile : AbstractFile
    {
        /// <summary>
        /// The file's row in the session database; 0 until it is stored.
        /// </summary>
        internal long dbRow;

        internal DDFile()
        {
        }

        internal override void SetMark([MarshalAs(UnmanagedType.U1)] bool mark, [MarshalAs(UnmanagedType.U1)] bool notify)
        {
            bool before = _mark;
            base.SetMark(mark, notify);
            if (before != _mark)
                markChanged();
        }

        /// <summary>
        /// Writes the mark to the session database.
        /// </summary>
        internal void markChanged()
        {
            SessionManager.shared._currentScan()?.database?.updateField(this, DBFileField.DBFileMark, _mark ? 1 : 0);
        }

        /// <summary>
        /// Writes the recovery-chance state to the session database.
        /// </summary>
        internal void deletedStateChanged()
        {
            SessionManager.shared._currentScan()?.database?.updateField(this, DBFileField.DBFileDeletedState, _deletedState);
        }

        /// <summary>
        /// Writes the recovered flag to the session database.
        /// </summary>
        internal void recoveredChanged()
        {
            SessionManager.shared._currentScan()?.database?.updateField(this, DBFileField.DBFileRecovered, _recovered ? 1 : 0);
        }
    }

    /// <summary>
    /// A list handed to native code through a GCHandle.
    /// </summary>
    internal class ListContainer
    {
        public readonly System.Collections.Generic.List<AbstractFSObject> list;

        public ListContainer()
        {
            list = new System.Collections.Generic.List<AbstractFSObject>();
        }

        public ListContainer(System.Collections.Generic.List<AbstractFSObject> l)
        {
            list = l ?? new System.Collections.Generic.List<AbstractFSObject>();
        }
    }

    /// <summary>
    /// What the preview panel shows of any file or folder.
    /// </summary>
    public static class AbstractFSObjectExtensions
    {
        /// <summary>
        /// The file's recovery chance, or NotSet for a folder and for a scan that rates none.
        /// </summary>
        public static FSObjectRecoveryChance RecoveryChance(this AbstractFSObject o)
        {
            if (o is AbstractFile f)
                return f.deletedState;
            return FSObjectRecoveryChance.NotSet;
        }

        /// <summary>
        /// Whether the chance means something for this object: a file of a scan that rates chances.
        /// </summary>
        public static System.Windows.Visibility RecoveryChanceVisible(this AbstractFSObject o)
        {
            return o is AbstractFile && SessionManager.shared.isCalculateRecoveryChances
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// The chance in words, with what lowered it.
        /// </summary>
        public static string StringChance(this AbstractFSObject o)
        {
            if (!(o is AbstractFile f))
                return "";
            string s;
            switch (f.deletedState)
            {
                case FSObjectRecoveryChance.Excellent: s = "Excellent"; break;
                case FSObjectRecoveryChance.Good: s = "Good"; break;
                case FSObjectRecoveryChance.Above_average: s = "Above average"; break;
                case FSObjectRecoveryChance.Average: s = "Average"; break;
                case FSObjectRecoveryChance.Below_average: s = "Below average"; break;
                case FSObjectRecoveryChance.Poor: s = "Poor"; break;
                case FSObjectRecoveryChance.Calculating: s = "Calculating..."; break;
                case FSObjectRecoveryChance.Waiting: s = "Waiting"; break;
                case FSObjectRecoveryChance.ZeroSize: s = "Empty file"; break;
                default: s = "Unknown"; break;
            }
            if (NortaRo.RecoveryChance.getFileDataIntegrity(f))
                s += " (file data may be changed)";
            return s;
        }

        /// <summary>
        /// The largest picture decoded for a preview.
        /// </summary>
        private const ulong PreviewMaxSize = 64UL << 20;

        /// <summary>
        /// What the preview panel shows: a found picture decoded from its recovered bytes (at most
        /// 512 pixels wide), or else the icon of the object's type, in which case isFileIcon is
        /// set.
        /// </summary>
        public static ImageSource GetPreview(this AbstractFSObject o, out bool isFileIcon)
        {
            isFileIcon = true;
            if (o is AbstractFile f && f.size > 0 && f.size <= PreviewMaxSize
                && SessionManager._EXT_PICTURE.Contains(DBScannerSession.extOf(f._fileName)))
            {
                try
                {
                    var data = new MemoryStream();
                    using (var source = new DDIOStream(f))
                        source.CopyTo(data);
                    data.Position = 0;
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.DecodePixelWidth = 512;
                    bmp.StreamSource = data;
                    bmp.EndInit();
                    bmp.Freeze();
                    isFileIcon = false;
                    return bmp;
                }
                catch (Exception ex)
                {
                    // A picture whose bytes cannot be read or decoded shows its type's icon.
                    Logger.Trace("preview of {0}: {1}", f._fileName, ex.Message);
                }
            }
            return o?.Image;
        }
    }
}
