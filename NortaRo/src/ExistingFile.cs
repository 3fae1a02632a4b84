using System;
using System.IO;
using System.Linq;

namespace NortaRo
{
    /// <summary>
    /// Describes a real file system entity.
    /// </summary>
    public class ExistingFile : AbstractFile
    {
        /// <summary>
        /// see `MSDN`
        /// </summary>
        internal FileAttributes _attr;
        /// <summary>
        /// see `MSDN`
        /// </summary>
        internal int _dwReserved0;

        /// <summary>
        /// True for selected files.
        /// </summary>
        internal Boolean? _mark = null;
        /// <summary>
        /// True for selected file.
        /// </summary>
        internal Boolean _selected = false;
        /// <summary>
        /// True for mouse-hovered file.
        /// </summary>
        internal Boolean _hover = false;
        /// <summary>
        /// True for files that were removed since.
        /// </summary>
        internal Boolean _removed = false;
        /// <summary>
        /// True for read-only attributed files.
        /// </summary>
        internal Boolean _readOnly = false;
        /// <summary>
        /// True for system attributed files.
        /// </summary>
        internal Boolean _isSystem = false;
        /// <summary>
        /// True for hidden attributed files.
        /// </summary>
        internal Boolean _isHidden = false;
        /// <summary>
        /// Cached handle for various views.
        /// </summary>
        internal object _viewObject;
        /// <summary>
        /// File extension.
        /// </summary>
        internal string _ext = null;
        /// <summary>
        /// Some error message.
        /// </summary>
        internal string _error = null;
        /// <summary>
        /// An extension of group name in report view.
        /// </summary>
        internal FileGroupType _type = FileGroupType.AllFiles;
        /// <summary>
        /// Group folder the file is filed under in the report view; independent of parent, which
        /// drives the on-disk path.
        /// </summary>
        internal ExistingFolder _groupParent = null;

        /// <summary>
        /// Construct a file instance based on system enumeration data at its creation.
        /// </summary>
        public ExistingFile(Win32_Find_Data fileData)
        {
            // Only size, name, last-write time and attributes are copied from the enumeration
            // record; the read-only, system and hidden flags stay false until set through their
            // properties.
            this.size = fileData.size;
            this._fileName = fileData.name;
            this._date = fileData.ftLastWriteTime;
            this._attr = fileData.attr;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves every field at its default, so fileName falls back to the base value and the
        /// group type is worked out lazily on first use.
        /// </summary>
        public ExistingFile()
        {
        }

        /// <summary>
        /// Caches any view-specific item instance.
        /// </summary>
        public object ViewObject
        {
            get { return _viewObject; }
            set { _viewObject = value; }
        }

        /// <summary>
        /// True for selected files.
        /// </summary>
        public Boolean Selected { get { return _selected; } set { _selected = value; } }

        public Boolean Hover { get { return _hover; } set { _hover = value; } }

        public Boolean Removed { get { return _removed; } set { _removed = value; } }

        public Boolean IsReadOnly { get { return _readOnly; } set { _readOnly = value; } }

        public Boolean IsSystem { get { return _isSystem; } set { _isSystem = value; } }

        public Boolean IsHidden { get { return _isHidden; } set { _isHidden = value; } }

        public override Boolean? Mark { get { return _mark; } set { _mark = value; } }

        /// <summary>
        /// Parent container instance.
        /// </summary>
        public override AbstractFolder parent
        {
            get { return base.parent; }
            internal set { base.parent = value; }
        }

        /// <summary>
        /// Parent file-group object.
        /// </summary>
        public ExistingFolder GroupParent { get { return _groupParent; } set { _groupParent = value; } }

        /// <summary>
        /// The name itself, aka CG_773_0001.jpg
        /// </summary>
        public override string name
        {
            get { return base.name; }
        }

        /// <summary>
        /// <para>Same as <see cref="fileName">fileName</see>.
        /// Reads <c>_parent.fileName</c> (if any), thus it might issue system calls.</para>
        /// </summary>
        public override string fileName
        {
            get
            {
                // With a parent, the full name is rebuilt on every read from the parent's
                // fileName, so a deep tree costs one combine and one mount-point lookup per level.
                if (parent != null)
                    return JunctionPoint.GetMountPoint(Path.Combine(parent.fileName, _fileName));

                return base.fileName;
            }
        }

        /// <summary>
        /// Same as <see cref="fileName">fileName</see>, without name of the file.
        /// Might be faked to the root for some file instance.
        /// </summary>
        public override string path
        {
            get
            {
                // A null fileName gives a null path instead of letting GetDirectoryName run on it.
                return (fileName == null) ? null : Path.GetDirectoryName(fileName);
            }
        }

        public FileGroupType fileGroupType
        {
            get
            {
                // AllFiles marks "not yet classified"; any other value is a cached answer, so
                // changing the name afterwards will not reclassify the file.
                if (_type != FileGroupType.AllFiles) return _type;

                string ext = this.fileExtension;
                // The lists are checked in this order and the first match wins, so an extension
                // listed in two sets lands in the earlier group.
                if (SessionManager._EXT_PICTURE.Contains(ext))
                    _type = FileGroupType.Pictures;
                else if (SessionManager._EXT_VIDEO.Contains(ext))
                    _type = FileGroupType.Video;
                else if (SessionManager._EXT_SOUND.Contains(ext))
                    _type = FileGroupType.Audio;
                else if (SessionManager._EXT_TEXT.Contains(ext))
                    _type = FileGroupType.Documents;
                else if (SessionManager._EXT_ARCH.Contains(ext))
                    _type = FileGroupType.Archives;
                else
                    _type = FileGroupType.Other;

                return _type;
            }
        }

        /// <summary>
        /// File extension, separated from the fileName.
        /// If extension has no dot (like in "CONFIG"), then whole
        ///	image name is returned as an extension.
        ///	If there is no extension (like in "CONFIG." or "CONFIG"),
        ///	then function returns empty string.
        /// </summary>
        public string fileExtension
        {
            get
            {
                // The extension is read once and cached; later renames or moves under another
                // parent do not refresh it.
                if (_ext == null) _ext = Utils.GetFileExt(fileName);
                // Only a leading dot is stripped, and lower-casing happens only then, so ".JPG"
                // becomes "jpg" but an undotted "JPG" stays as is.
                if (!String.IsNullOrEmpty(_ext) && _ext[0] == '.') _ext = _ext.Substring(1).ToLower();
                GC.KeepAlive(this);
                return _ext;
            }
        }

        /// <summary>
        /// Virtual summary on file scanning errors.
        /// </summary>
        public override string Error
        {
            get
            {
                // A removed file always shows the localized removal message, even when _error is
                // null, yet HasError still reports only _error.
                if (_removed) return Localizer.LocalizeString("msg0694");
                return _error;
            }
            set { _error = value; }
        }

        /// <summary>
        /// Ignores _removed, so a removed file with no stored error is reported as error-free.
        /// </summary>
        public override bool HasError { get { return _error != null; } }
    } // ExistingFile
} // namespace NortaRo
