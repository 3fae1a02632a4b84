/*
 * Holds the state of a file found on disk: name, size, category, mark, deletion rating, block
 * placement and an optional attribute dictionary, and exposes it to lists and sorting. Marking a
 * file through SetMark updates the selection counters in SessionManager.shared and pushes the new
 * state up through every parent folder's updateMark. Names pass through fixFilePath when stored,
 * and the fileName getter adds a per-category prefix from the active scan session. Helpers format
 * byte counts, trim a block list to the file's real length and look up type descriptions in the
 * Windows registry.
 */
using Claunia.PropertyList;
using NortaRo;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NortaRo
{
    public partial class AbstractFile: AbstractFSObject
    {

        public static NSObject NSFileTypeSymbolicLink = NSObject.Wrap("NSFileTypeSymbolicLink");

        public const String DBPathIndexKey = "DBPathIndexKey";
        public const string NTFSFileDataInfoKey = "NTFSFileDataInfo";
        public const string EXT4FileDataInfoKey = "EXT4FileDataInfoKey";
        public const String NSFileType = "NSFileType";
        public const String NSFileCreationDate = "NSFileCreationDate";
        public const String NSFileModificationDate = "NSFileModificationDate";
        public const String NSFileSize = "NSFileSize";
        public const String SoftLinkDataKey = "SoftLinkDataKey";

        #region Fields

        /// <summary>
        /// Owning folder; SetMark walks this chain upward so that each ancestor can recompute its
        /// own mark.
        /// </summary>
        private AbstractFolder _parent;
        private ulong _size;

        internal const string _NSFileTypeSymbolicLink = "NSFileTypeSymbolicLink";

        /// <summary>
        /// Stored path, already passed through fixFilePath by the fileName setter; path and name
        /// derive from it without the category prefix that the fileName getter may add.
        /// </summary>
        internal String _fileName;

        internal bool _recovered;
        /// <summary>
        /// Characters stripped from the leaf name by displayName; notInFileNameChars below are
        /// stripped from whole paths by fixFilePath.
        /// </summary>
        internal static char[] invisibleChars;
        internal static char[] notInFileNameChars;
        /// <summary>
        /// The low four bits hold the recovery chance read by deletedState and by the DeletedType
        /// sorts; higher bits are not read here.
        /// </summary>
        internal ushort _deletedState;

        /// <summary>
        /// Selection flag; change it through SetMark so that the session counters and the parent
        /// marks stay in step.
        /// </summary>
        internal bool _mark;
        /// <summary>
        /// Category code used for the prefix lookup in fileName, for the vault counter in SetMark
        /// and for start-block ordering in fileCategorySorted.
        /// </summary>
        internal byte fileCategory;
        internal ulong index;
        /// <summary>
        /// Boxed modification date; CompareByFolderSort unboxes any non-null value as DateTime, so
        /// no other type may be stored here.
        /// </summary>
        internal ValueType _date;

        /// <summary>
        /// Block runs on disk; null means no known placement, which makes startBlock report
        /// ulong.MaxValue.
        /// </summary>
        internal AbstractFilePlace filePlace;
        internal String _error;
        internal byte restorerCookie;

        /// <summary>
        /// Stays null until setAttribute stores a value, and returns to null once its last key is
        /// removed.
        /// </summary>
        internal NSDictionary attributes;

        private string _recoveredFileName;
        #endregion

        #region Methods
        /// <summary>
        /// Maps the category to a sort key for CompareByStartBlock: category 6 becomes 1 so it
        /// comes first, 19, 12, 13, 15 and 21 move up by 100, 1 and 4 move up by 200, and all
        /// others keep their code; for example, at the same start block a category 4 file (204)
        /// sorts after a category 12 file (112).
        /// </summary>
        internal ushort fileCategorySorted()
        {
            ushort r;
            byte cat = this.fileCategory;
            if (cat == 6)
            {
                r = 1;
            }
            else
                switch (cat)
                {        
                    case 19:
                    case 12:
                    case 13:
                    case 15:
                    case 21:
                        r = (ushort)(cat + 100);
                        break;       
                    case 1:
                    case 4:
                        r = (ushort)(cat + 200);
                        break;
                    default:
                        r = cat;
                        break;
                }
            return r;
        }

        
        /// <summary>
        /// Does nothing unless the mark actually changes, so repeated calls never count a file
        /// twice in the session totals. Callers that set many marks can pass notify as false and
        /// raise selectionChanged once at the end; this method takes no lock itself, and the mark
        /// setter supplies it.
        /// </summary>
        internal virtual void SetMark([MarshalAs(UnmanagedType.U1)] bool mark,
            [MarshalAs(UnmanagedType.U1)] bool notify)
        {
            if (_mark != mark)
            {
                _mark = mark;
                if (mark)
                {
                    SessionManager.shared.__selectedFiles++;
                    SessionManager.shared.__selectedSize += this._size;
                }
                else
                {
                    SessionManager.shared.__selectedFiles--;
                    ulong v = this._size;
                    SessionManager.shared.__selectedSize -= v;
                }
                // Categories 3 and 4 are also tallied in the vault total, read through the virtual
                // size property rather than the field.
                byte cat = this.fileCategory;
                if (cat == 4 || cat == 3)
                {
                    if (_mark)
                    {
                        ulong v = this.size;
                        SessionManager.shared.__selectedSizeVault += v;
                    }
                    else
                    {
                        ulong v = this.size;
                        SessionManager.shared.__selectedSizeVault -= v;
                    }
                }
                // Each ancestor recomputes its mark from the state handed up by the level below,
                // and that result is passed on to its own parent until the root is reached.
                AbstractFolder p = this.parent;
                FSObjectMark state = this.mark;
                while (p != null)
                {
                    state = p.updateMark(state);
                    p = p.parent;
                }

                if (notify)   SessionManager.shared.selectionChanged();
            }
        }

        /// <summary>
        /// Divides by 1024 per step (0.0009765625 is 1/1024) and stops at the first unit where the
        /// next step would fall below 1: 500 gives "500 bytes", 1536 gives "1.50 KB" and 2097152
        /// gives "2 MB". KB values always show two decimals, while MB to PB drop the decimals when
        /// the value is whole; anything of 1024 PB or more gets the fixed text at the end.
        /// </summary>
        internal static String getTitleForSize(ulong _size)
        {
            double v = _size*0.0009765625;
            bool c = v < 1.0;
            if(c)
                return String.Format("{0} bytes", _size);
            double v2 = (double)v*0.0009765625;
            c = v2 < 1.0;
            if (c)
                return String.Format("{0:f2} KB", v);
            v = (double)v2;
            v2 = (double)v*0.0009765625;
            c = v2 < 1.0;
            if (c)
            {
                double v3 = (double)v;
                
                c = v == (Int32)v;
                String f = c ? "{0:f0} MB" : "{0:f2} MB";
                return String.Format(f, v3);
            }
            v = (double)v2;
            v2 = (double)v*0.0009765625;
            c = v2 < 1.0;
            if (c)
            {
                double v3 = (double)v;
                c = v == (Int32)v;
                String f = c ? "{0:f0} GB" : "{0:f2} GB";
                return String.Format(f, v3);
            }
            v = (double)v2;
            v2 = (double)v*0.0009765625;
            c = v2 < 1.0;
            if (c)
            {
                double v3 = (double)v;
                c = v == (Int32)v;
                String f = c ? "{0:f0} TB" : "{0:f2} TB";
                return String.Format(f, v3);
            }
            v = (double)v2;
            v2 = (double)v*0.0009765625;
            if (v2 < 1.0)
            {
                double v3 = (double)v;
                c = v == (Int32)v;
                String f = c ? "{0:f0} PB" : "{0:f2} PB";
                return String.Format(f, v3);
            }
            return "too large ^___^";
        }

        
        /// <summary>
        /// Returns null for null input; otherwise it removes forbidden characters, decomposes
        /// Unicode to FormD and tidies separators and dots. If normalization fails even after the
        /// text is run through the DOS code-page helper, or if the result is empty or more than 32
        /// characters longer than the input, the path from fixFilePathAfterError is returned
        /// instead.
        /// </summary>
        internal static String fixFilePath(String fname)
        {
            String str = null;
            if (fname == null)
            {
                return null;
            }
            int initialcount = fname.Length;
            var arrIn = notInFileNameChars;
            // Splitting on every forbidden character and joining with nothing deletes each of
            // them.
            String[] arr_ = fname.Split(arrIn);
            str = String.Join(String.Empty, arr_);
            try
            {
                // Normalize throws for text that is not valid Unicode, such as unpaired
                // surrogates, which sends control to the fallback conversion.
                str = str.Normalize(NormalizationForm.FormD);
            }
            catch(Exception)
            {
                try
                {
                    str = GlobalMembers.convertToDosString_Win866(str).Normalize(NormalizationForm.FormD);
                }
                catch(Exception)
                {
                    return GlobalMembers.fixFilePathAfterError();
                }
            }
            str = str.Replace("\\.Trash", "\\Trash").Trim();
            bool c = str.Contains(".\\");
            bool equ;
            if (c)
            {
                // Looped because one Replace pass leaves a dot behind in runs of dots: "a..\b"
                // becomes "a.\b", and only the second pass gives "a\b".
                do
                {
                    str = str.Replace(".\\", "\\");
                    equ = str.Contains(".\\");
                }
                while (equ == true);
            }
            // Only the single space directly before each separator becomes an underscore, so "dir
            // \x" turns into "dir_\x".
            str = str.Replace(" \\", "_\\");
            c = str.EndsWith(".");
            if (c)
            {
                // Strips trailing dots one at a time and trims whitespace after each, so "name. ."
                // ends as "name".
                do
                {
                    str = str.Remove(str.Length - 1).Trim();
                    equ = str.EndsWith(".");
                }
                while (equ == true);
            }
            c = str.Contains("\\\\");
            if (c)
            {
                // Repeats until no doubled separator remains, since three backslashes in a row
                // still leave a pair after one pass.
                do
                {
                    str = str.Replace("\\\\", "\\");
                    equ = str.Contains("\\\\");
                }
                while (equ == true);
            }
            // The other steps never lengthen the string, so growth of more than 32 characters can
            // only come from the normalization stage, where precomposed letters split into base
            // and combining characters.
            c = str.Length == 0 || str.Length - initialcount > 32;
            if (c)
            {
                str = GlobalMembers.fixFilePathAfterError();
            }
            return str;
        }

        #pragma warning disable
        /// <summary>
        /// A null key is ignored. A null value removes the key, and an emptied dictionary is
        /// dropped back to null so that files without attributes hold no dictionary.
        /// </summary>
        internal void setAttribute(String key, NSObject value)
        {
            if (key == null)
                return;
            if (this.attributes == null)
                this.attributes = new NSDictionary();
            if(value != null)
                this.attributes[key] = value;
            else
            {
                this.attributes.Remove(key);
                if(this.attributes.Count == 0)
                    this.attributes = null;
            }
        }

        /// <summary>
        /// True only for category 0 entries with at least one block run whose displayed name, which
        /// may already carry the category prefix, begins with the partitions folder or with the
        /// scanner's partition prefix.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        internal virtual bool isFoundPartition()
        {
            if (this.fileCategory == 0 && this.filePlace != null && this.filePlace.size > 0)
            {
                string n = fileName;
                if(n.StartsWith("\\Partitions") || n.StartsWith(ScannerRezult.part_prefix))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the placement unchanged when it is not more than one sector longer than the file
        /// size; otherwise it builds a copy whose runs stop at the end of the file. For example,
        /// with 512-byte sectors, a size of 1300 and runs of 2 and 4 sectors, the first run reaches
        /// 1024 bytes and is kept whole. The second reaches 3072, so (3072-1300)/512 = 3 sectors
        /// are cut, leaving 1 sector and a run count of 2.
        /// </summary>
        internal AbstractFilePlace filePlaceAligned(uint sectorSize)
        {
            AbstractFilePlace fp = filePlace;
            if (fp == null)
                return null;
            var curSize = _size;
            if (curSize > 0 && fp.size > 0 
                && fp.sizeForSector((int)sectorSize)> curSize
                && fp.sizeForSector((int)sectorSize) - curSize > sectorSize)
            {
                ulong counterAll = 0, counterMb = 0;
                fp = new AbstractFilePlace();
                var arr = filePlace.m_block;
                fp.size = arr.Length;
                for (ulong i = 0; i < (ulong)arr.Length; ++i)
                {
                    uint j = (uint)i;
                    counterAll += (ulong)arr[j].blockCount * sectorSize;
                    ++counterMb;
                    ulong f = arr[j].startBlock;
                    // A run start of ulong.MaxValue abandons trimming and hands back the original
                    // placement object.
                    if (f == ulong.MaxValue)
                    {
                        return filePlace;
                    }
                    int k = (int)(counterMb - 1);
                    fp.m_block[k].startBlock = f;
                    if (counterAll > curSize)
                    {
                        // Integer division rounds the cut down, so the partial last sector that
                        // still holds file data is kept.
                        fp.m_block[k].blockCount = arr[j].blockCount - (counterAll - curSize) / sectorSize;
                        fp.size = (int)counterMb;
                        break;
                    }
                    else
                    {
                        fp.m_block[k].blockCount = arr[j].blockCount;
                    }
                }
            }
            return fp;
        }

        /// <summary>
        /// Resolves a display description through the Windows registry: the lowercased extension
        /// key under HKEY_CLASSES_ROOT holds a class name in its default value, and that class
        /// key's default value is the description. Returns null when any step is missing or throws,
        /// for example for a name with characters FileInfo rejects; both keys are closed in
        /// finally.
        /// </summary>
        internal static String GetFileDescription(string file)
        {
            Microsoft.Win32.RegistryKey extensionKey = null;
            Microsoft.Win32.RegistryKey classKey = null;
            try
            {
                string extension = new FileInfo(file).Extension;
                if (string.IsNullOrEmpty(extension))
                {
                    return null;
                }
                extensionKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension.ToLowerInvariant());
                if (extensionKey == null)
                {
                    return null;
                }
                string className = extensionKey.GetValue(null) as string;
                if (string.IsNullOrEmpty(className))
                {
                    return null;
                }
                classKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(className);
                if (classKey == null)
                {
                    return null;
                }
                return classKey.GetValue(null) as string;
            }
            catch (Exception) 
            {
                return null;
            }
            finally
            {
                if (classKey != null)
                {
                    classKey.Close();
                }
                if (extensionKey != null)
                {
                    extensionKey.Close();
                }
            }
        }

        #endregion Methods

        #region Properties 

        public virtual bool recovered
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return this._recovered;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            internal set
            {
                this._recovered = value;
            }
        }
        public String recoveredFileName
        {
            get
            {
                return this._recoveredFileName;
            }
            set
            {
                this._recoveredFileName = value;
            }
        }

        /// <summary>
        /// Reads the recovery chance from the low four bits of _deletedState; an Excellent rating
        /// on a zero-length file is reported as ZeroSize instead.
        /// </summary>
        public FSObjectRecoveryChance deletedState
        {
            get
            {
                FSObjectRecoveryChance result;
                FSObjectRecoveryChance rc = (FSObjectRecoveryChance)((byte)(this._deletedState & 15));
                if (rc == FSObjectRecoveryChance.Excellent && this._size == 0UL)
                {
                    result = FSObjectRecoveryChance.ZeroSize;
                }
                else result = rc;
                return result;
            }
        }

        /// <summary>
        /// Reports ulong.MaxValue when there is no placement, which puts such files after all
        /// placed ones in CompareByStartBlock.
        /// </summary>
        public ulong startBlock
        {
            get
            {
                AbstractFilePlace f = this.filePlace;
                if (f != null)
                {
                    ulong rz = f.startBlock;
                    return rz;
                }
                return ulong.MaxValue;
            }
        }

        /// <summary>
        /// Writes whether the path is a directory to *isFolder by testing bit 4 of the attributes
        /// (the Directory flag, value 16) and returns true. Any exception, such as one for a
        /// missing path, returns false and leaves *isFolder unwritten.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public static unsafe bool isExist(String path, bool* isFolder)
        {
            try
            {
                int m;
                var p = File.GetAttributes(path);
                int attribute = (int)p;
                int rz = attribute >> 4 & 1;
                *((sbyte*)isFolder) = (sbyte)rz;
                m = 1;
                return m != 0;
            }
            catch (Exception err)
            {
                return false;
            }
        }

        /// <summary>
        /// While a scan session is active, the category's prefix is added to the stored name unless
        /// the name already begins with it. The setter stores the name only after fixFilePath, so a
        /// read can differ from what was written.
        /// </summary>
        public virtual string fileName
        {
            get
            {
                DBScannerSession scan = SessionManager.shared.scan;
                if (scan != null)
                {
                    String prefix = scan.categoryPrefixes[this.fileCategory];
                    if (!String.IsNullOrEmpty(prefix))
                    {
                        string n = _fileName;
                        if (!n.StartsWith(prefix))
                        {
                            return GlobalMembers.addPrefix(prefix, n);
                        }
                    }
                }
                return _fileName;
            }
            internal set
            {
                this._fileName = AbstractFile.fixFilePath(value);
            }
        }
        public virtual FSObjectMark mark
        {
            get
            {
                FSObjectMark result;
                bool mk = this._mark;
                if (!mk)
                {
                    result = FSObjectMark.Unchecked;
                }
                else
                    result = FSObjectMark.Checked;
                return result;
            }
            // Takes the session lock so that counter updates and parent propagation do not
            // interleave, and always notifies; only Checked marks the file, and any other value
            // clears it.
            set
            {
                lock (SessionManager.shared.sessionLock)
                {
                    bool mark = value == FSObjectMark.Checked;
                    this.SetMark(mark, true);
                }
            }
        }

        public virtual ValueType modifiedDate { get {
                return _date;
            } }
        /// <summary>
        /// Both path and name derive from the stored _fileName, not from fileName, so they never
        /// carry the category prefix.
        /// </summary>
        public virtual string path { get  { 
                return (_fileName != null) ? NortaRo.GlobalMembers.getFilePath(_fileName) : null; } }
        public virtual ulong size {
            get {
                return _size; 
            }
            internal set { this._size = value; }
        }
        public virtual string name { get  {
                string n = this._fileName;
                return (n != null) ? GlobalMembers.getFileName(n) : null; } }
        /// <summary>
        /// Strips invisible characters from the leaf name and falls back to the localized
        /// placeholder when nothing is left.
        /// </summary>
        public virtual string displayName {
            get {
                String nm = this.name;
                if (nm != null)
                {
                    string[] msg = nm.Split(invisibleChars);
                    nm = String.Join("", msg);
                }
                return !String.IsNullOrEmpty(nm) ? nm : Localizer.LocalizeString.Invoke("msg0059");
        } 
        }

        public virtual string error {
            get {
                return _error;        
            }
            internal set {
                _error = value;
            }
        }
        public virtual AbstractFolder parent { 
            get {
                return this._parent;
            }
            internal set {
                this._parent = value;
            }
        }
        
        public virtual bool canMark { [return: MarshalAs(UnmanagedType.U1)]
            get {
                return true;
            }
        }
        /// <summary>
        /// Three-state view for binding: Checked gives true, Unchecked or Undef give false, and any
        /// other mark gives null. The setter writes Checked for true and Unchecked for false
        /// through mark, which takes the session lock.
        /// </summary>
        public virtual Nullable<bool> Mark { get  { FSObjectMark m = this.mark; Nullable<bool> result = null; if(m == FSObjectMark.Checked) { Nullable<bool> r = true; result = r; }else if(m == FSObjectMark.Unchecked || m == FSObjectMark.Undef) { Nullable<bool> r = false; result = r; } return result; } set  { if(value.Value) { this.mark = FSObjectMark.Checked; } else this.mark = FSObjectMark.Unchecked; } }
        public virtual bool AllowPreview { [return: MarshalAs(UnmanagedType.U1)]
            get {
                return true;
        } }
        public virtual bool IsFolder { [return: MarshalAs(UnmanagedType.U1)]
            get {
                return false;
        } }
        public virtual string StringSize { get  { string r = StringFromSize(size); return r; } }
        public virtual bool AllowHexView { [return: MarshalAs(UnmanagedType.U1)]
            get {
                // Hex view needs the Dokan mount driver and a non-empty file.
                return Mounter.isDokanInstalled && size != 0;
        } }
        public virtual String Label
        {
            get { return name; }
        }

        public virtual string Name { get { return name; } }
        public virtual string NameWithSize { get  { string sz = StringSize; string rz = Name + (" - ") + sz; return rz; } }
        /// <summary>
        /// Counts path segments: "\Folder\a.txt" splits into three parts and gives 1, while
        /// "\a.txt" splits into two and gives 0.
        /// </summary>
        public virtual int Level { get  { var k = this.fileName.Split('\\'); return k.Length > 2 ? 1:  0;
        } }
        public virtual bool Recovered { [return: MarshalAs(UnmanagedType.U1)]
            get {
                return this.recovered;
        } }
        public virtual bool HasError { [return: MarshalAs(UnmanagedType.U1)]
            get {
                string s = this.error;
                return s != null;
        } }
        /// <summary>
        /// A recovered file without an error shows the localized text, while HasError still reads
        /// the raw field and stays false.
        /// </summary>
        public virtual string Error { get {
                String s = this.error;
                //Recovered File has no error message
                if (s == null && recovered)
                {
                    return Localizer.LocalizeString.Invoke("msg0694");
                }
                return s;
            }
            set { _error = value; } }

        /// <summary>
        /// Uses the registry description when one exists. Otherwise it returns the extension
        /// without dots, in upper case, plus a localized suffix, so an unregistered "report.xyz"
        /// gives "XYZ" followed by that suffix. No extension gives an empty string, and an
        /// extension made only of dots gives the placeholder text.
        /// </summary>
        public virtual string StringType { get {
                String rz = GetFileDescription(this.name);
                if(rz != null)
                {
                    return rz;
                }
                rz = GlobalMembers.getFileExtension(this.name);
                if (rz == null)
                {
                    return String.Empty;
                }
                rz = rz.Replace(".", "");
                rz = rz.ToUpper();
                if (String.IsNullOrEmpty(rz))
                {
                    return Localizer.LocalizeString.Invoke("msg0059");
                }
                String msg = Localizer.LocalizeString.Invoke("msg2531");
                rz = rz + " " + msg;
                return rz;
        } }

        /// <summary>
        /// Optional static method supplied through reflection; Image calls it with this file as the
        /// only argument, and returns null when the method is unset or yields something other than
        /// an ImageSource.
        /// </summary>
        internal static MethodInfo ImageGet = null;
        public virtual System.Windows.Media.ImageSource Image
        {
            get
            {
                
                if (ImageGet != null)
                {
                    var rz = ImageGet.Invoke(null, new Object[] { this });
                    System.Windows.Media.ImageSource img = rz as System.Windows.Media.ImageSource;
                    return img;
                }
                
                return null;
            }
        }
        #endregion Properties 
        #pragma warning restore
        #region Instance Methods

        /// <summary>
        /// Equality is identity: two objects describing the same file are still unequal.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Equals(AbstractFSObject other)
        {
            return object.ReferenceEquals(this, other);
        }

        #endregion Instance Methods
    }

}
