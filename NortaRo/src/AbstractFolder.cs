/*
 * Represents a folder in a tree of scanned file-system objects. It holds the folder's children,
 * the total byte size and file count of everything below it, and a check mark that can be checked,
 * unchecked, partial or undefined. Adding or removing a child changes this folder's totals under
 * its own lock, then walks the parent chain to apply the same change and fold marks through
 * updateMark. Setting mark pushes the state down through recurseSet, which also keeps the
 * session's selected-file totals, then passes the result upward and notifies the session. The
 * scan's _rawFiles and _plainFiles folders get special handling for sorting, marks and
 * propagation.
 */
using NortaRo.Tree;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;

namespace NortaRo;

public partial class AbstractFolder : AbstractFSObject
{
    /// <summary>
    /// Parent folder. A null parent ends every upward walk in addObject, removeObject,
    /// removeAllObjects and the mark setter.
    /// </summary>
    internal AbstractFolder _parent;

    /// <summary>
    /// Backslash-separated path of the folder. The parameterless constructor sets it to "\\", which
    /// the mark setter treats as the root.
    /// </summary>
    internal string _fileName;

    /// <summary>
    /// One of Checked, Unchecked, Partial or Undef. Undef is used whenever the folder has no
    /// children.
    /// </summary>
    internal FSObjectMark _mark;

    /// <summary>
    /// Sum of the sizes of every descendant. addObject, removeObject and removeAllObjects apply the
    /// same change to each ancestor.
    /// </summary>
    internal ulong _rawSize;

    /// <summary>
    /// Count of files below this folder at any depth. A file adds 1 and a subfolder adds its own
    /// _count, so two files plus a subfolder holding three files gives 5, while an empty subfolder
    /// adds 0.
    /// </summary>
    internal ulong _count;

    /// <summary>
    /// Ordering last applied to _children. addObject resets it to Undef because an appended child
    /// breaks the order, so the next assignment of a real criterion sorts again.
    /// </summary>
    internal FolderObjectSort _sort;

    /// <summary>
    /// Stored boxed as ValueType, with no check on the type put in.
    /// </summary>
    private ValueType _modifiedDate;

    private string _error;

    public virtual FolderObjectSort sort
    {
        get
        {
            return _sort;
        }
        set
        {
            // The scan's _rawFiles folder is never sorted, and assignments to it are dropped.
            if (this == SessionManager.shared.scan._rawFiles)
            {
                GC.KeepAlive(this);
                return;
            }
            lock (this)
            {
                // Sorting happens only when the criterion changes. Because adds reset _sort to
                // Undef, setting the same criterion again after an add still sorts.
                if (_sort != value)
                {
                    _sort = value;
                    Sort();
                }
            }
        }
    }

    public long allCount => (long)_count;

    public long childrenCount
    {
        get
        {
            // Reads the list count without taking the folder lock.
            long count = _children.Count;
            GC.KeepAlive(this);
            return count;
        }
    }

    /// <summary>
    /// Returns null for an index outside 0..Count-1 instead of throwing. The long is cast to int
    /// only after the range check.
    /// </summary>
    public AbstractFSObject childAtIndex(long index)
    {
        AbstractFSObject result;
        lock (this)
        {
            if (index >= 0 && index < _children.Count)
            {
                result = _children[(int)index];
            }
            else
            {
                result = null;
            }
        }
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Linear scan comparing each child's full fileName by ordinal string equality. The first match
    /// wins, and null or empty input returns null.
    /// </summary>
    public AbstractFSObject fsObjectOf(string filename)
    {
        if (string.IsNullOrEmpty(filename))
        {
            GC.KeepAlive(this);
            return null;
        }
        lock (this)
        {
            int count = _children.Count;
            for (int i = 0; i < count; i++)
            {
                AbstractFSObject abstractFSObject = _children[i];
                if (filename == abstractFSObject.fileName)
                {
                    GC.KeepAlive(this);
                    return abstractFSObject;
                }
            }
            return null;
        }
    }

    public long indexOf(AbstractFSObject obj)
    {
        long result;
        lock (this)
        {
            result = _children.IndexOf(obj);
        }
        GC.KeepAlive(this);
        return result;
    }

    /// <summary>
    /// Same scan as fsObjectOf but returns the position, or -1 when the name is empty or not found.
    /// </summary>
    public long indexOf(string filename)
    {
        if (string.IsNullOrEmpty(filename))
        {
            GC.KeepAlive(this);
            return -1L;
        }
        lock (this)
        {
            int count = _children.Count;
            for (int i = 0; i < count; i++)
            {
                AbstractFSObject abstractFSObject = _children[i];
                if (filename == abstractFSObject.fileName)
                {
                    GC.KeepAlive(this);
                    return i;
                }
            }
            return -1L;
        }
    }

    public virtual string fileName => _fileName;

    public virtual FSObjectMark mark
    {
        get
        {
            // The _plainFiles folder has no mark of its own: reads and writes go to
            // _structuredFiles instead.
            if (this == SessionManager.shared.scan._plainFiles)
            {
                FSObjectMark mark = SessionManager.shared.scan._structuredFiles.mark;
                GC.KeepAlive(this);
                return mark;
            }
            GC.KeepAlive(this);
            return _mark;
        }
        set
        {
            if (SessionManager.shared.scan != null && this == SessionManager.shared.scan._plainFiles)
            {
                SessionManager.shared.scan._structuredFiles.mark = value;
                GC.KeepAlive(this);
                return;
            }
            // Only Checked and Unchecked can be assigned. Partial and Undef are derived states and
            // are ignored here.
            if (value != FSObjectMark.Checked && value != FSObjectMark.Unchecked)
            {
                return;
            }
            if (value == mark)
            {
                return;
            }
            // A folder that cannot be marked refuses Checked, but it can always be unchecked.
            if (value == FSObjectMark.Checked && !canMark)
            {
                return;
            }
            bool lockTaken = false;
            try
            {
                Monitor.Enter(this, ref lockTaken);
                _mark = value;
                List<AbstractFSObject> children = _children;
                byte check = (byte)((value == FSObjectMark.Checked) ? 1 : 0);
                // recurseSet rewrites the whole subtree and returns the state that actually
                // resulted, which replaces the requested value. For example, checking a folder
                // whose only file has canMark false leaves the folder Unchecked.
                FSObjectMark depth_result = recurseSet(check != 0, children);
                _mark = depth_result;
                if (_children.Count == 0)
                {
                    _mark = FSObjectMark.Undef;
                }
                // The lock is released before the upward walk, so ancestors are updated without
                // this folder's lock held.
                Monitor.Exit(this);
                lockTaken = false;
                // The root named "\\" has no ancestors to update.
                if (fileName != "\\")
                {
                    AbstractFolder parent = this.parent;
                    while (parent != null)
                    {
                        // Each ancestor folds the state coming up from below into its own mark and
                        // returns what the next ancestor should fold in.
                        depth_result = parent.updateMark(depth_result);
                        parent = parent.parent;
                    }
                }
                SessionManager.shared.selectionChanged();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(this);
                }
            }
            GC.KeepAlive(this);
        }
    }

    public virtual ulong size => _rawSize;

    public virtual ValueType modifiedDate
    {
        get
        {
            return _modifiedDate;
        }
        set
        {
            _modifiedDate = value;
        }
    }

    public virtual string kind => null;

    public virtual string path
    {
        get
        {
            string text = Module1.mjb(fileName);
            GC.KeepAlive(this);
            return text;
        }
    }

    public virtual string name
    {
        get
        {
            string text = fileName;
            string result;
            if (text != null)
            {
                result = Module1.mjc(text);
            }
            else
            {
                result = null;
            }
            GC.KeepAlive(this);
            return result;
        }
    }

    public virtual string displayName
    {
        get
        {
            string text = name;
            if (text != null)
            {
                text = string.Join("", text.Split(AbstractFile.invisibleChars));
            }
            string result;
            if (string.IsNullOrEmpty(text))
            {
                result = Localizer.LocalizeString("msg0059");
            }
            else
            {
                result = text;
            }
            GC.KeepAlive(this);
            return result;
        }
    }

    public virtual string error
    {
        get
        {
            return _error;
        }
        set
        {
            _error = value;
        }
    }

    internal void Sort()
    {
        // Sorts the list in place and takes no lock itself. The sort setter calls it while holding
        // the folder lock.
        List<AbstractFSObject> children = _children;
        CompareByFolderSort comparer = new CompareByFolderSort(_sort);
        children.Sort(comparer);
        GC.KeepAlive(this);
    }

    internal virtual void addObject(AbstractFSObject @object)
    {
        // The child's mark is read before locking and later folded into this folder's mark and its
        // ancestors' marks.
        FSObjectMark mark = @object.mark;
        ulong addedCount = 1uL;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(this, ref lockTaken);
            _children.Add(@object);
            _sort = FolderObjectSort.Undef;
            ulong size = @object.size;
            // Example: adding a subfolder with _count 4 and size 1000 adds 4 and 1000 here, and
            // the loop below adds the same amounts to every ancestor.
            _rawSize += size;
            if (@object is AbstractFolder abstractFolder)
            {
                addedCount = abstractFolder._count;
                _count += addedCount;
            }
            else
            {
                _count++;
            }
            Monitor.Exit(this);
            lockTaken = false;
            // For the _plainFiles folder only its own totals change. Ancestors and marks are left
            // alone.
            if (this == SessionManager.shared.scan._plainFiles)
            {
                return;
            }
            mark = updateMark(mark);
            AbstractFolder parent = this.parent;
            while (parent != null)
            {
                lock (parent)
                {
                    parent._rawSize += size;
                    parent._count += addedCount;
                }
                mark = parent.updateMark(mark);
                parent = parent.parent;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(this);
            }
            GC.KeepAlive(this);
        }
    }

    public virtual void removeObject(AbstractFSObject @object)
    {
        ulong removedSize = 0uL;
        ulong removedCount = 0uL;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(this, ref lockTaken);
            // A child not in the list changes nothing, and the method returns right after
            // releasing the lock.
            int index = _children.IndexOf(@object);
            bool removed = false;
            if (index >= 0)
            {
                removedSize = @object.size;
                removedCount = (@object is AbstractFolder removedFolder) ? removedFolder._count : 1uL;
                _rawSize -= removedSize;
                _count -= removedCount;
                removed = true;
                _children.RemoveAt(index);
                if (_children.Count == 0)
                {
                    // A folder left empty drops to Undef, matching the rule used by the mark
                    // setter and updateMark.
                    _mark = FSObjectMark.Undef;
                }
            }
            Monitor.Exit(this);
            lockTaken = false;
            if (!removed)
            {
                return;
            }
            // The first remaining child's mark stands in for the change and is passed up the
            // chain. When the folder is now empty it stays Undef, and updateMark then leaves every
            // mark as it is.
            FSObjectMark mark = FSObjectMark.Undef;
            if (_children.Count > 0)
            {
                mark = _children[0].mark;
            }
            mark = updateMark(mark);
            AbstractFolder parent = this.parent;
            while (parent != null)
            {
                lock (parent)
                {
                    // Ancestors lose the removed child's file count and size, locking one ancestor
                    // at a time.
                    parent._count -= removedCount;
                    parent._rawSize -= removedSize;
                }
                mark = parent.updateMark(mark);
                parent = parent.parent;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(this);
            }
            GC.KeepAlive(this);
        }
    }

    /// <summary>
    /// Empties the folder and subtracts its former totals from every ancestor. Only totals travel
    /// upward here, and ancestor marks are left as they are.
    /// </summary>
    internal virtual void removeAllObjects()
    {
        bool lockTaken = false;
        try
        {
            Monitor.Enter(this, ref lockTaken);
            _children.Clear();
            _mark = FSObjectMark.Undef;
            _sort = FolderObjectSort.Undef;
            // Totals are captured before they are zeroed, because the ancestor walk needs the old
            // values.
            ulong rawSize = _rawSize;
            ulong count = _count;
            _rawSize = 0uL;
            _count = 0uL;
            Monitor.Exit(this);
            lockTaken = false;
            AbstractFolder parent = this.parent;
            while (parent != null)
            {
                lock (parent)
                {
                    parent._rawSize -= rawSize;
                    parent._count -= count;
                }
                parent = parent.parent;
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(this);
            }
            GC.KeepAlive(this);
        }
    }

    internal AbstractFolder(string path)
        : this()
    {
        _fileName = path;
    }

    /// <summary>
    /// A folder built without a path gets "\\", the name the mark setter treats as the root.
    /// </summary>
    internal AbstractFolder()
    {
        _children = new List<AbstractFSObject>();
        _fileName = "\\";
        _mark = FSObjectMark.Undef;
        _rawSize = 0uL;
        _count = 0uL;
        _sort = FolderObjectSort.Undef;
    }

    /// <summary>
    /// Resets the folder the same way removeAllObjects does, but ancestors' totals are not touched.
    /// </summary>
    internal virtual void clean()
    {
        lock (this)
        {
            _children.Clear();
            _mark = FSObjectMark.Undef;
            _sort = FolderObjectSort.Undef;
            _rawSize = 0uL;
            _count = 0uL;
        }
    }

    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool Equals(AbstractFSObject other)
    {
        // Equality is reference identity, so two folders with the same path are still different
        // objects.
        return object.ReferenceEquals(this, other);
    }

    /// <summary>
    /// Sets every descendant to mark, limited by each child's canMark, and returns the folder's
    /// combined state. This is the first defined child state, Partial if any later child differs,
    /// or the requested state when no child gave a defined state. Example: checking files A
    /// (markable) and B (not markable) yields Checked then Unchecked, so the result is Partial.
    /// </summary>
    internal static FSObjectMark recurseSet([MarshalAs(UnmanagedType.U1)] bool mark, List<AbstractFSObject> _children)
    {
        // allSame stays true only while every child seen so far has the same state as the first one.
        bool allSame = true;
        FSObjectMark result = FSObjectMark.Undef;
        for (int i = 0; i < _children.Count; i++)
        {
            AbstractFSObject abstractFSObject = _children[i];
            bool childMark = mark && abstractFSObject.canMark;
            if (abstractFSObject is AbstractFolder abstractFolder)
            {
                lock (abstractFolder)
                {
                    // A subfolder's mark is replaced by the result of recursing into its own
                    // children, computed while its lock is held.
                    abstractFolder._mark = recurseSet(childMark, abstractFolder._children);
                    if (result != FSObjectMark.Undef)
                    {
                        if (allSame && abstractFolder.mark != FSObjectMark.Undef && result != abstractFolder.mark)
                        {
                            allSame = false;
                        }
                    }
                    else
                    {
                        result = abstractFolder.mark;
                    }
                }
            }
            else if (abstractFSObject is AbstractFile abstractFile)
            {
                // Files change only when their state actually flips. Setting the same state twice
                // therefore never counts a file twice in the session's selected totals.
                if (childMark != abstractFile._mark)
                {
                    abstractFile._mark = childMark;
                    if (childMark)
                    {
                        SessionManager.shared.__selectedFiles++;
                        SessionManager.shared.__selectedSize += abstractFile.size;
                    }
                    else
                    {
                        SessionManager.shared.__selectedFiles--;
                        SessionManager.shared.__selectedSize -= abstractFile.size;
                    }
                    // DDFile children are told after their mark flips.
                    if (abstractFSObject is DDFile dDFile)
                    {
                        dDFile.markChanged();
                    }
                }
                if (result != FSObjectMark.Undef)
                {
                    if (result != (childMark ? FSObjectMark.Checked : FSObjectMark.Unchecked))
                    {
                        allSame = false;
                    }
                }
                else
                {
                    result = childMark ? FSObjectMark.Checked : FSObjectMark.Unchecked;
                }
            }
        }
        if (result != FSObjectMark.Undef)
        {
            return allSame ? result : FSObjectMark.Partial;
        }
        // Reached when there are no children, or only subfolders whose marks stayed Undef. The
        // requested state is returned as is.
        return mark ? FSObjectMark.Checked : FSObjectMark.Unchecked;
    }

    /// <summary>
    /// Folds one child's new state into this folder's mark and returns the state the caller should
    /// pass to the parent. Example: a Checked folder receiving Unchecked becomes Partial, unless
    /// every child is now Unchecked, in which case it becomes Unchecked. An Undef input changes
    /// nothing and is returned unchanged.
    /// </summary>
    internal FSObjectMark updateMark(FSObjectMark mark)
    {
        if (mark == FSObjectMark.Undef)
        {
            return FSObjectMark.Undef;
        }
        if (_children.Count != 0)
        {
            FSObjectMark current = _mark;
            if (current == FSObjectMark.Undef)
            {
                _mark = mark;
            }
            else if (current != mark)
            {
                _mark = FSObjectMark.Partial;
                if (mark != FSObjectMark.Partial)
                {
                    bool allSame = true;
                    // The scan runs only for a definite Checked or Unchecked input. It stops at
                    // the first child that is Partial or differs from the input.
                    for (int i = 0; i < _children.Count; i++)
                    {
                        AbstractFSObject abstractFSObject = _children[i];
                        if (abstractFSObject.mark == FSObjectMark.Partial || mark != abstractFSObject.mark)
                        {
                            allSame = false;
                            break;
                        }
                    }
                    if (allSame)
                    {
                        _mark = mark;
                    }
                }
            }
        }
        else
        {
            _mark = FSObjectMark.Undef;
        }
        // Reads through the mark property, so the _plainFiles redirect applies. Our own mark is
        // returned when it is defined, and otherwise the input passes through.
        if (this.mark != FSObjectMark.Undef)
        {
            mark = this.mark;
        }
        return mark;
    }

    /// <summary>
    /// Only acts on the scan's _rawFiles folder, deriving its mark from the session's selected-file
    /// counter. Zero gives Unchecked, a count equal to the number of children gives Checked, and
    /// anything else, such as 3 of 10, gives Partial.
    /// </summary>
    internal void updateSelected()
    {
        if (SessionManager.shared.scan == null)
        {
            return;
        }
        ScannerRezult scan = SessionManager.shared.scan;
        if (!(this == scan._rawFiles))
        {
            return;
        }
        if (SessionManager.shared.__selectedFiles == 0L)
        {
            _mark = FSObjectMark.Unchecked;
            return;
        }
        ulong childCount = (ulong)_children.Count;
        if (SessionManager.shared.__selectedFiles == childCount)
        {
            _mark = FSObjectMark.Checked;
        }
        else
        {
            _mark = FSObjectMark.Partial;
        }
    }

    public virtual AbstractFolder parent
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

    public virtual bool canMark
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return true;
        }
    }

    public virtual bool? Mark
    {
        get
        {
            FSObjectMark fSObjectMark = mark;
            // Partial maps to null, Checked to true, and Unchecked or Undef to false.
            bool? result = default(bool?);
            if (fSObjectMark == FSObjectMark.Checked)
            {
                result = true;
            }
            else if (fSObjectMark == FSObjectMark.Unchecked || fSObjectMark == FSObjectMark.Undef)
            {
                result = false;
            }
            GC.KeepAlive(this);
            return result;
        }
        set
        {
            // A null assignment makes Value throw InvalidOperationException, so callers must pass
            // true or false.
            if (value.Value)
            {
                mark = FSObjectMark.Checked;
            }
            else
            {
                mark = FSObjectMark.Unchecked;
            }
        }
    }

    /// <summary>
    /// When the adaptive setting is on, follows chains of folders that hold exactly one child that
    /// is a folder. For a\b\c, where a and b each contain only their subfolder, it returns c.
    /// Otherwise it returns this folder.
    /// </summary>
    public AbstractFolder adaptiveRoot
    {
        get
        {
            if (_children.Count == 1 && SessionManager.adaptiveIgnoreDirStructure && _children[0] is AbstractFolder abstractFolder)
            {
                AbstractFolder adaptiveRoot = abstractFolder.adaptiveRoot;
                GC.KeepAlive(this);
                return adaptiveRoot;
            }
            GC.KeepAlive(this);
            return this;
        }
    }

    public virtual bool AllowPreview
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return true;
        }
    }

    public virtual bool IsFolder
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return true;
        }
    }

    public virtual string StringSize
    {
        get
        {
            string text = AbstractFile.StringFromSize(size);
            GC.KeepAlive(this);
            return text;
        }
    }

    public virtual bool AllowHexView
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return false;
        }
    }

    public virtual string Label => name;

    public virtual string Name
    {
        get
        {
            // Name followed by the file count, for example "docs (12)".
            string result = name + " (" + (long)_count + ")";
            GC.KeepAlive(this);
            return result;
        }
    }

    public virtual string NameWithSize
    {
        get
        {
            string sizeText = StringSize;
            // Appends the formatted size to Name after " - ".
            string result = Name + " - " + sizeText;
            GC.KeepAlive(this);
            return result;
        }
    }

    public virtual int Level
    {
        get
        {
            // A path that splits into more than two parts is level 1, otherwise 0. For example,
            // "\a" splits into "" and "a" and gives 0, while "\a\b" gives three parts and level 1.
            string[] array = fileName.Split('\\');
            if (array.Length > 2)
            {
                GC.KeepAlive(this);
                return 1;
            }
            return 0;
        }
    }

    public virtual bool Recovered
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return false;
        }
    }

    public virtual bool HasError
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return false;
        }
    }

    public virtual string Error
    {
        // Reads through the virtual error property but writes the field directly.
        get => error;
        set => _error = value;
    }

    public virtual string StringType
    {
        get
        {
            string text = Localizer.LocalizeString("msg0083");
            GC.KeepAlive(this);
            return text;
        }
    }

    public virtual string StringDate => "";

    public virtual ImageSource Image
    {
        get
        {
            // Calls the static method held in AbstractFile.ImageGet with this folder as its only
            // argument. The result is cast with as, so a non-ImageSource result becomes null.
            if (AbstractFile.ImageGet != null)
            {
                object[] arg = new object[1]
                {
                    this
                };
                ImageSource result = AbstractFile.ImageGet.Invoke(null, arg) as ImageSource;
                GC.KeepAlive(this);
                return result;
            }
            GC.KeepAlive(this);
            return null;
        }
    }
}
