using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace NortaRo
{
    /// <summary>
    /// A folder's children as a list a view can show: it reads the folder's current children, and
    /// Refresh tells the view that they changed. Folder may be swapped for another one; SyncRoot is
    /// the lock to hold while doing so.
    /// </summary>
    public class FSObjectProvider : IList<AbstractFSObject>, IList, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private AbstractFolder _folder;
        private readonly object _syncRoot = new object();

        public FSObjectProvider(AbstractFolder folder)
        {
            _folder = folder;
        }

        public AbstractFolder Folder
        {
            get { return _folder; }
            set { _folder = value; }
        }

        public object SyncRoot => _syncRoot;

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the view to read the list again.
        /// </summary>
        public void Refresh()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Count"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private List<AbstractFSObject> items => _folder?._children;

        public int Count
        {
            get
            {
                var l = items;
                if (l == null)
                    return 0;
                lock (_folder)
                    return l.Count;
            }
        }

        public AbstractFSObject this[int index]
        {
            get
            {
                var l = items;
                if (l == null)
                    throw new ArgumentOutOfRangeException(nameof(index));
                lock (_folder)
                    return index >= 0 && index < l.Count ? l[index] : null;
            }
            set { throw new NotSupportedException(); }
        }

        object IList.this[int index]
        {
            get { return this[index]; }
            set { throw new NotSupportedException(); }
        }

        public bool IsReadOnly => true;
        public bool IsFixedSize => false;
        public bool IsSynchronized => true;

        public int IndexOf(AbstractFSObject item)
        {
            var l = items;
            if (l == null)
                return -1;
            lock (_folder)
                return l.IndexOf(item);
        }

        int IList.IndexOf(object value) => value is AbstractFSObject o ? IndexOf(o) : -1;
        public bool Contains(AbstractFSObject item) => IndexOf(item) >= 0;
        bool IList.Contains(object value) => value is AbstractFSObject o && Contains(o);

        public void CopyTo(AbstractFSObject[] array, int arrayIndex)
        {
            var l = items;
            if (l == null)
                return;
            lock (_folder)
                l.CopyTo(array, arrayIndex);
        }

        void ICollection.CopyTo(Array array, int index)
        {
            var l = items;
            if (l == null)
                return;
            lock (_folder)
                ((ICollection)l).CopyTo(array, index);
        }

        public IEnumerator<AbstractFSObject> GetEnumerator()
        {
            var l = items;
            if (l == null)
                return ((IEnumerable<AbstractFSObject>)Array.Empty<AbstractFSObject>()).GetEnumerator();
            AbstractFSObject[] snapshot;
            lock (_folder)
                snapshot = l.ToArray();
            return ((IEnumerable<AbstractFSObject>)snapshot).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Add(AbstractFSObject item) => throw new NotSupportedException();
        int IList.Add(object value) => throw new NotSupportedException();
        public void Clear() => throw new NotSupportedException();
        public void Insert(int index, AbstractFSObject item) => throw new NotSupportedException();
        void IList.Insert(int index, object value) => throw new NotSupportedException();
        public bool Remove(AbstractFSObject item) => throw new NotSupportedException();
        void IList.Remove(object value) => throw new NotSupportedException();
        public void RemoveAt(int index) => throw new NotSupportedException();
    }
}
