/*
 * Represents a directory in an in-memory file tree that keeps running byte and item totals for
 * itself and its ancestors. A folder is built in one of three ways: from an enumeration record,
 * from a real directory path, or as a group folder of a FileGroupType. Folders built either of the
 * first two ways own an AllFiles group folder, which collects files added to them and, while
 * propagation continues upward, files added to their descendants. addObject and removeObject
 * change the child list and totals under this folder's lock. They then walk up the parent chain,
 * updating each ancestor under its own lock, and stop at the first ancestor flagged for removal.
 * fileName is rebuilt on each read by joining the names along the parent chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using msclr;

namespace NortaRo
{
  public partial class ExistingFolder : AbstractFolder
  {
    /// <summary>
    /// Attribute flags copied from the enumeration record or from DirectoryInfo at construction.
    /// </summary>
    internal FileAttributes _attr;

    internal int _dwReserved0;

    /// <summary>
    /// Last-write time from the enumeration record, or last-access time from DirectoryInfo,
    /// depending on the constructor. It stays DateTime.MinValue for group folders, and StringDate
    /// shows that as an empty string.
    /// </summary>
    internal DateTime _date;

    internal bool? _mark;

    internal bool _selected;

    internal bool _hover;

    internal bool _removed;

    /// <summary>
    /// When true on this folder, addObject and removeObject leave ancestors untouched. When true on
    /// an ancestor, the upward walk updates that ancestor and then stops.
    /// </summary>
    internal bool _markForRemove;

    internal object _viewObject;

    internal bool _readOnly;

    internal bool _isSystem;

    internal bool _isHidden;

    internal string _error;

    /// <summary>
    /// Null for a real folder and the FileGroupType for a group folder. Only folders with null here
    /// forward added files into their own _allFiles and into those of their ancestors.
    /// </summary>
    internal Enum _folderType;

    /// <summary>
    /// AllFiles group folder created by the path and enumeration-record constructors. It stays null
    /// for group folders, which never forward into it.
    /// </summary>
    internal ExistingFolder _allFiles;

    public List<AbstractFSObject> children
    {
      get
      {
        return _children;
      }
    }

    public override FolderObjectSort sort
    {
      // Runs under this folder's lock, and Sort is called only when the value actually changes, so
      // assigning the current order does no work.
      set
      {
        @lock folderLock;
        folderLock = new @lock(this);
        try
        {
          if (_sort != value)
          {
            _sort = value;
            Sort();
          }
        }
        finally
        {
          folderLock.Dispose();
        }
      }
    }

    public Enum FolderType
    {
      get
      {
        return _folderType;
      }
    }

    public ExistingFolder allFiles
    {
      get
      {
        return _allFiles;
      }
      set
      {
        _allFiles = value;
      }
    }

    public object ViewObject
    {
      get
      {
        return _viewObject;
      }
      set
      {
        _viewObject = value;
      }
    }

    public bool Hover
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _hover;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _hover = value;
      }
    }

    public bool Removed
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _removed;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _removed = value;
      }
    }

    public bool MarkForRemove
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _markForRemove;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _markForRemove = value;
      }
    }

    public bool Selected
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _selected;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _selected = value;
      }
    }

    public override bool? Mark
    {
      get
      {
        return _mark;
      }
      set
      {
        _mark = value;
      }
    }

    /// <summary>
    /// This setter, like the RawCount setter, writes the total directly, bypassing both the folder
    /// lock and the ancestor propagation that addObject performs.
    /// </summary>
    public ulong RawSize
    {
      get
      {
        return _rawSize;
      }
      set
      {
        _rawSize = value;
      }
    }

    public ulong RawCount
    {
      get
      {
        return _count;
      }
      set
      {
        _count = value;
      }
    }

    public override AbstractFolder parent
    {
      get
      {
        return _parent;
      }
      set
      {
        _parent = value;
      }
    }

    public override string name
    {
      get
      {
        return _fileName;
      }
    }

    /// <summary>
    /// Built recursively, with each parent contributing its own fileName: a folder b whose parent
    /// was built from C:\a yields C:\a\b. A parentless folder returns _fileName as stored, which is
    /// a full path for the path constructor but a bare entry name for the enumeration-record
    /// constructor.
    /// </summary>
    public override string fileName
    {
      get
      {
        if (parent != null)
        {
          string left;
          left = Path.Combine(parent.fileName, _fileName);
          GC.KeepAlive(this);
          return left;
        }
        GC.KeepAlive(this);
        return _fileName;
      }
    }

    public override ValueType modifiedDate
    {
      get
      {
        return _date;
      }
    }

    /// <summary>
    /// Directory part of fileName. Path.GetDirectoryName gives null for a root such as C:\ and an
    /// empty string for a bare name with no directory.
    /// </summary>
    public override string path
    {
      get
      {
        string directoryName;
        if (fileName != null)
        {
          directoryName = Path.GetDirectoryName(fileName);
        }
        else
        {
          directoryName = null;
        }
        GC.KeepAlive(this);
        return directoryName;
      }
    }

    /// <summary>
    /// Empty for DateTime.MinValue or for any year up to 1970. Otherwise _date is relabelled as UTC
    /// without shifting its value, converted to local time and formatted with the culture's short
    /// date and time pattern "g". An exception during conversion also yields an empty string.
    /// </summary>
    public override string StringDate
    {
      get
      {
        if (_date == DateTime.MinValue)
        {
          GC.KeepAlive(this);
          return "";
        }
        try
        {
          DateTime dateTime;
          if (_date.Year > 1970)
          {
            dateTime = DateTime.SpecifyKind(_date, DateTimeKind.Utc);
            string localTime = dateTime.ToLocalTime().ToString("g");
            GC.KeepAlive(this);
            return localTime;
          }
        }
        catch (global::System.Exception)
        {
        }
        GC.KeepAlive(this);
        return "";
      }
    }

    /// <summary>
    /// While _removed is set, the localized msg0694 text replaces any stored error. The setter
    /// always writes _error regardless.
    /// </summary>
    public override string Error
    {
      get
      {
        if (_removed)
        {
          string left;
          left = Localizer.LocalizeString("msg0694");
          GC.KeepAlive(this);
          return left;
        }
        GC.KeepAlive(this);
        return _error;
      }
      set
      {
        _error = value;
      }
    }

    /// <summary>
    /// Looks only at _error, so a removed folder with no stored error reports false even though
    /// Error returns text.
    /// </summary>
    public override bool HasError
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        bool result = _error != null;
        GC.KeepAlive(this);
        return result;
      }
    }

    public bool IsReadOnly
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _readOnly;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _readOnly = value;
      }
    }

    public bool IsSystem
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _isSystem;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _isSystem = value;
      }
    }

    public bool IsHidden
    {
      [return: MarshalAs(UnmanagedType.U1)]
      get
      {
        return _isHidden;
      }
      [param: MarshalAs(UnmanagedType.U1)]
      set
      {
        _isHidden = value;
      }
    }

    /// <summary>
    /// _fileName holds only the entry name here, so the full path comes from parent once the folder
    /// is attached.
    /// </summary>
    public ExistingFolder(Win32_Find_Data fileData)
    {
      _removed = false;
      _readOnly = false;
      _isSystem = false;
      _isHidden = false;
      _folderType = null;
      _allFiles = null;
      _fileName = fileData.name;
      _date = fileData.ftLastWriteTime;
      _attr = fileData.attr;
      _allFiles = new ExistingFolder(FileGroupType.AllFiles);
    }

    /// <summary>
    /// Uses the whole path as the name and reads attributes through DirectoryInfo. It throws when
    /// the path lacks the Directory attribute or has a link target, so linked directories are
    /// rejected.
    /// </summary>
    public ExistingFolder(string path)
    {
      _removed = false;
      _readOnly = false;
      _isSystem = false;
      _isHidden = false;
      _folderType = null;
      _allFiles = null;
      _fileName = path;
      DirectoryInfo directoryInfo;
      FileAttributes attributes;
      DateTime lastAccessTime;
      directoryInfo = new DirectoryInfo(path);
      attributes = directoryInfo.Attributes;
      _attr = attributes;
      if ((attributes & FileAttributes.Directory) == 0 || directoryInfo.LinkTarget != null)
      {
        throw new global::System.Exception("Path is'nt directoty or SymbolicLink");
      }
      lastAccessTime = directoryInfo.LastAccessTime;
      _date = lastAccessTime;
      _allFiles = new ExistingFolder(FileGroupType.AllFiles);
    }

    /// <summary>
    /// Group folder: _folderType holds the group type and _allFiles stays null, which stops
    /// addObject and removeObject from forwarding files any further.
    /// </summary>
    public ExistingFolder(FileGroupType type)
    {
      _removed = false;
      _readOnly = false;
      _isSystem = false;
      _isHidden = false;
      _folderType = null;
      _allFiles = null;
      _folderType = type;
    }

    private ExistingFolder()
    {
      _removed = false;
      _readOnly = false;
      _isSystem = false;
      _isHidden = false;
      _folderType = null;
      _allFiles = null;
    }

    /// <summary>
    /// Maps a Win32 error code to an HRESULT. Zero and values whose top bit is set (negative as
    /// int) pass through unchanged; any other value keeps its low 16 bits under the 0x8007 prefix.
    /// Examples: 5 becomes 0x80070005, 0 stays 0, and 0x80004005 is returned as is.
    /// </summary>
    public static int ConvertToHRESULT(uint val)
    {
      uint result;
      if ((long)(int)val <= 0)
      {
        result = val;
      }
      else
      {
        result = (uint)((int)val & 0xFFFF) | 0x80070000u;
      }
      return (int)result;
    }

    /// <summary>
    /// Adds a child, adopts it if it has no parent, and adds its size and count to this folder and
    /// its ancestors. A folder child contributes its size and _count; a file contributes its size
    /// and 1. Example: adding a 100-byte file to C under B under A, none flagged, adds 100 bytes
    /// and 1 item to each of C, B and A, and puts the file into all three AllFiles groups. If B is
    /// flagged, B is still updated but A is not.
    /// </summary>
    internal override void addObject(AbstractFSObject @object)
    {
      bool flag;
      ExistingFolder ancestor;
      ExistingFile existingFile;
      ExistingFolder addedFolder;
      @lock currentLock = null;
      ulong rawSize;
      ulong rawCount;
      @lock ancestorLock;
      @lock folderLock;
      flag = true;
      addedFolder = @object as ExistingFolder;
      existingFile = null;
      folderLock = new @lock(this);
      try
      {
        currentLock = folderLock;
        _children.Add(@object);
        if (addedFolder != null)
        {
          if (addedFolder.parent == null)
          {
            addedFolder.parent = this;
          }
          rawSize = addedFolder.size;
          rawCount = addedFolder._count;
          _rawSize = rawSize + _rawSize;
          _count = rawCount + _count;
          // This folder's lock is dropped before the ancestor walk, so only one folder lock is
          // held at a time while walking.
          currentLock.release();
        }
        else
        {
          existingFile = @object as ExistingFile;
          if (existingFile.parent == null)
          {
            existingFile.parent = this;
          }
          // The group's own addObject adds the file to the group's totals without reparenting it,
          // because parent is already set by this point.
          if (_folderType == null)
          {
            _allFiles.addObject(existingFile);
          }
          rawSize = existingFile.size;
          rawCount = 1uL;
          _rawSize = rawSize + _rawSize;
          _count = _count + 1;
          currentLock.release();
        }
        ancestor = this;
        // Propagation is skipped entirely when this folder itself is flagged for removal.
        if (_markForRemove != flag)
        {
          while (true)
          {
            ancestor = ancestor.parent as ExistingFolder;
            if (ancestor == null)
            {
              break;
            }
            // Only files, not subfolders, go into ancestors' AllFiles groups, and only into those
            // of non-group ancestors.
            if (existingFile != null && ancestor._folderType == null)
            {
              ancestor._allFiles.addObject(existingFile);
            }
            ancestorLock = new @lock(ancestor);
            try
            {
              currentLock = ancestorLock;
              ancestor._rawSize = ancestor._rawSize + rawSize;
              ancestor._count = ancestor._count + rawCount;
            }
            finally
            {
              ancestorLock.Dispose();
            }
            // The flagged ancestor has already been updated, so the stop is inclusive.
            if (ancestor._markForRemove == flag)
            {
              return;
            }
          }
          return;
        }
      }
      finally
      {
        folderLock.Dispose();
      }
      GC.KeepAlive(this);
    }

    /// <summary>
    /// Reverses addObject, subtracting the child's current size and count. Totals stay consistent
    /// only if that size still matches what was added. _children.Remove does not prevent the
    /// subtraction when the object is absent, so callers must pass an actual child.
    /// </summary>
    public override void removeObject(AbstractFSObject @object)
    {
      bool flag;
      ExistingFolder ancestor;
      ExistingFolder addedFolder;
      @lock currentLock = null;
      ExistingFile existingFile;
      ulong rawSize;
      ulong rawCount;
      @lock ancestorLock;
      @lock folderLock;
      flag = true;
      addedFolder = @object as ExistingFolder;
      existingFile = null;
      folderLock = new @lock(this);
      try
      {
        currentLock = folderLock;
        _children.Remove(@object);
        if (addedFolder != null)
        {
          if (addedFolder.parent == null)
          {
            addedFolder.parent = this;
          }
          rawSize = addedFolder.size;
          rawCount = addedFolder._count;
          _rawSize = _rawSize - rawSize;
          _count = _count - rawCount;
          currentLock.release();
        }
        else
        {
          existingFile = @object as ExistingFile;
          if (existingFile.parent == null)
          {
            existingFile.parent = this;
          }
          if (_folderType == null)
          {
            _allFiles.removeObject(existingFile);
          }
          rawSize = existingFile.size;
          rawCount = 1uL;
          _rawSize = _rawSize - rawSize;
          _count = _count - 1;
          currentLock.release();
        }
        ancestor = this;
        // Mirrors addObject, including the ancestor all-files lists.
        if (_markForRemove != flag)
        {
          while (true)
          {
            ancestor = ancestor.parent as ExistingFolder;
            if (ancestor == null)
            {
              break;
            }
            if (existingFile != null && ancestor._folderType == null)
            {
              ancestor._allFiles.removeObject(existingFile);
            }
            ancestorLock = new @lock(ancestor);
            try
            {
              currentLock = ancestorLock;
              ancestor._rawSize = ancestor._rawSize - rawSize;
              ancestor._count = ancestor._count - rawCount;
            }
            finally
            {
              ancestorLock.Dispose();
            }
            if (ancestor._markForRemove == flag)
            {
              return;
            }
          }
          return;
        }
      }
      finally
      {
        folderLock.Dispose();
      }
      GC.KeepAlive(this);
    }
  }
}
