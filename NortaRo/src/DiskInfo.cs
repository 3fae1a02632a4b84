/*
 * Models one node in a graph of disks, partitions and volumes, linked to parent and child nodes of
 * the same type, with device identity fields, an optional native image pointer, file system
 * objects and a concurrent dictionary of extra values keyed by the ExtraInfo constants. The parent
 * and child lists are guarded by a per-instance lock and read only as array snapshots, so the
 * recursive walks (allParents, allChildren, disk, isReadOnly) iterate copies while other threads
 * change links. getPartition matches an offset and size against the file systems of a disk's
 * children and then its own. Read-only state set during a scan is kept for physical nodes in a
 * shared UID set on DisksEnumerator.shared and reached by other nodes through their ancestors.
 * Dispose releases the lists, the extra values and the native image.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;

namespace NortaRo
{
    public partial class DiskInfo : IDisposable
    { 
        /// <summary>
        /// Values are stored as object, so readers cast them, as isBoot does with a bool.
        /// freeResources sets this to null, after which extraInfo returns null.
        /// </summary>
        private ConcurrentDictionary<string, Object> _extraInfo;

        /// <summary>
        /// Guards _parents and _children. Each instance has its own lock, so relation changes on
        /// different nodes do not block each other.
        /// </summary>
        private object _lockObj = new Object();

        public const string ExtraInfoSSDTrimKey = "ExtraInfoSSDTrimKey";

        public const string ExtraInfoSSDKey = "ExtraInfoSSDKey";

        public const string ExtraInfoIsBootVolumeKey = "ExtraInfoIsBootVolumeKey";

        public const string ExtraInfoPartitionGuidKey = "ExtraInfoPartitionGuidKey";

        public const string ExtraInfoPartitionTypeGuidKey = "ExtraInfoPartitionTypeGuidKey";

        public const string ExtraInfoIsRemovableKey = "ExtraInfoIsRemovableKey";

        public const string ExtraInfoUSBParentKey = "ExtraInfoUSBParentKey";

        /// <summary>
        /// Appended to the disk UID, or to "unknown", to form autosavedScanFileName.
        /// </summary>
        public const string ScanSessionExtension = ".ddscan";

        public const string ExtraInfoUIDKey = "ExtraInfoUIDKey";

        public const string ExtraInfoRaidKey = "ExtraInfoRaidKey";

        public const string ExtraInfoMountPathsKey = "ExtraInfoMountPathsKey";

        public DiskType diskType;
        /// <summary>
        /// Set to -1 by the constructor. A value of 0 or more marks the node that owns the
        /// read-only-by-scan state; readonlyByScan, makeReadOnly and restoreReadOnly branch on this
        /// test.
        /// </summary>
        public int physicalNumber;

        public string DevicePath;
        public string VolumeDosPath;

        public string label;

        public string serial;
        public string bus;
        public string productId;
        public string productRevision;
        public string vendor;

        public SmartInfoWrapper smartInfo;

        /// <summary>
        /// Non-null marks the node as the one that disk returns and the one whose children
        /// getPartition searches. It is released only through FreeTSKData.
        /// </summary>
        public unsafe TSK_IMG_INFO* imgInfo;

        public int sectorSize = 512;

        internal bool waitForSmart = false;

        private ulong _badBlocks;

        /// <summary>
        /// Refreshes volume data first so that label and fsType are current. If the label is still
        /// the localized default, the number is used. Example: lost "Lost", label "Data", fsType
        /// printing as NTFS gives Lost "Data" (NTFS). With the default label and num 3, it gives
        /// Lost 3 (NTFS).
        /// </summary>
        private void _buildLostName(String lost, int num)
        {
            _readVolume();
            if (label != Localizer.LocalizeString("msg0029"))
            {
                label = String.Format("{0} \"{1}\" ({2})", lost, label, fsType.ToString());
            }
            else
            {
                label = String.Format("{0} {1} ({2})", lost, num, fsType.ToString());
            }
            // Keeps the object reachable until this point so the collector cannot reclaim it while
            // its fields are still in use. The same call recurs throughout this type for the same
            // reason.
            GC.KeepAlive(this);
        }

        internal AbstractFileSystem fs;

        internal bool unallocated = false;

        internal unsafe void* hDeviceNotify;

        internal unsafe void* hNotify;

        /// <summary>
        /// When non-null, getPartition tests this instead of fs for child matches, and tests it as
        /// the final match on this node.
        /// </summary>
        internal AbstractFileSystem encfs;

        internal bool needRemove;

        /// <summary>
        /// Read by isReadOnly together with isDiskReadonly. isDiskReadonly also stops makeReadOnly
        /// from changing a physical disk.
        /// </summary>
        internal bool isVolumeReadOnly = false;

        internal bool isDiskReadonly = false;

        /// <summary>
        /// Clears and drops both relation lists, so the relation properties cannot be used on this
        /// instance afterwards. It then closes the native image and drops the file system
        /// references.
        /// </summary>
        private void freeResources()
        {
            _parents.Clear();
            _parents = null;

            _children.Clear();
            _children = null;

            _extraInfo = null;

            FreeTSKData();

            fs = null;
            encfs = null;
        }

        public unsafe DiskInfo()
        {
            _parents = new List<DiskInfo>();
            _children = new List<DiskInfo>();
            _extraInfo = new ConcurrentDictionary<string, Object>();

            diskType = DiskType.DTUnknown;
            sectorSize = 512;
            physicalNumber = -1;
            // _buildLostName compares the label with this same localized default to decide whether
            // the volume still has no real name.
            label = Localizer.LocalizeString("msg0029");
            hDeviceNotify = (void*)0;
            hNotify = (void*)-1;
            needRemove = false;
            badBlocks = 0;
            unallocated = false;
        }

        private void finalizeResources()
        {
            freeResources();
        }


        /// <summary>
        /// The copy is taken under the lock, so callers can loop over it while other threads add or
        /// remove parents.
        /// </summary>
        public DiskInfo[] parents
        {
            get
            {
                lock (_lockObj)
                {
                    var p = _parents.ToArray();
                    GC.KeepAlive(this);
                    return p;
                }
            }
        }

        /// <summary>
        /// Removes the characters : ? " * &lt; &gt; | \ and /, which Windows forbids in file names.
        /// For example, C:\Data? becomes CData. A null name returns null.
        /// </summary>
        public static string fixFileName(string name)
        {
            if (name == null) return null;

            var r = name.Replace(":", "");

            r = r.Replace("?", "");
            r = r.Replace("\"", "");
            r = r.Replace("*", "");
            r = r.Replace("<", "");
            r = r.Replace(">", "");
            r = r.Replace("|", "");
            r = r.Replace("\\", "");
            return r.Replace("/", "");
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so changes made through it are seen by every
        /// reader.
        /// </summary>
        public ConcurrentDictionary<string, Object> extraInfo
        {
            get
            {
                return _extraInfo;
            }
        }

        public DiskInfo[] children
        {
            get
            {
                lock (_lockObj)
                {
                    DiskInfo[] r = _children.ToArray();
                    GC.KeepAlive(this);

                    return r;

                }
            }
        }

        /// <summary>
        /// Direct parents come first, then each parent's full ancestry depth-first. The lock covers
        /// only the copy of this node's list, so no two node locks are held at once. Nothing is
        /// deduplicated: if A has parents B and C, and both have parent D, the result is [B, C, D,
        /// D].
        /// </summary>
        public DiskInfo[] allParents
        {
            get
            {
                DiskInfo[] af;
                lock (_lockObj)
                {
                    af = _parents.ToArray();
                }

                List<DiskInfo> f = new List<DiskInfo>();

                f.AddRange(af);

                for (int i = 0; i < af.Length; i++)
                {
                    DiskInfo[] r = af[i].allParents;
                    if (r != null)
                    {
                        f.AddRange(r);
                    }
                }
                var r2 = f.ToArray();
                GC.KeepAlive(this);

                return r2;
            }
        }

        /// <summary>
        /// The order is the reverse of allParents: each child's descendants come first and the
        /// direct children are appended last. For a chain A to B to C, A yields [C, B].
        /// </summary>
        public DiskInfo[] allChildren
        {
            get
            {
                DiskInfo[] af;
                lock (_lockObj)
                {
                    af = _children.ToArray();
                }

                List<DiskInfo> f = new List<DiskInfo>();

                for (int i = 0; i < af.Length; i++)
                {
                    DiskInfo[] r = af[i].allChildren;
                    if (r != null)
                    {
                        f.AddRange(r);
                    }
                }

                f.AddRange(af);
                var r2 = f.ToArray();
                GC.KeepAlive(this);

                return r2;
            }
        }


        /// <summary>
        /// Follows only the first parent upward until it reaches a node with an image. It returns
        /// null if the chain ends without one.
        /// </summary>
        public unsafe DiskInfo disk
        {
            get
            {
                if (imgInfo != null)
                {
                    return this;
                }
                var p = parents;
                if (p.Length > 0)
                {
                    var r = p[0].disk;
                    GC.KeepAlive(this);

                    return r;
                }

                GC.KeepAlive(this);

                return null;
            }
        }

        /// <summary>
        /// Only a node with an image searches its children, and only those without an image or that
        /// are BitLocker volumes. The first child whose file system (encfs when present, else fs)
        /// passes Module1.odl is returned. A nonzero onlyInChildren stops here with null. Otherwise
        /// the node's own fs is tested with strict set to true, then its own encfs.
        /// </summary>
        public unsafe DiskInfo getPartition(long offset, long size, int onlyInChildren, int strictSize)
        {
            lock (_lockObj)
            {
                if (imgInfo != null)
                {
                    // The children getter takes _lockObj again on this thread, which is allowed
                    // because C# lock is reentrant.
                    var ch = children;

                    for (var i = 0; i < ch.Length; i++)
                    {
                        var p = ch[i];
                        if (p.imgInfo == null || p.diskType == DiskType.DTBitlockerVolume)
                        {
                            var xfs = p.fs;
                            if (xfs != null)
                            {
                                // Any nonzero strictSize becomes true when passed on.
                                byte ssize = (byte)((strictSize == 0) ? 0 : 1);
                                var xefs = p.encfs;
                                if (xefs != null)
                                {
                                    if (Module1.odl(xefs.tskFS(), offset, size, ssize != 0)) return p;
                                }
                                else
                                {
                                    if (Module1.odl(xfs.tskFS(), offset, size, ssize != 0)) return p;
                                }
                            }
                        }
                    }

                    //try to match me
                    if (onlyInChildren != 0)
                    {
                        return null;
                    }

                    if (fs != null && Module1.odl(fs.tskFS(), offset, size, true))
                    {
                        GC.KeepAlive(this);

                        return this;
                    }
                }
                else if (onlyInChildren != 0)
                {
                    return null;
                }

                var my = encfs;

                if (my != null)
                {
                    if (Module1.odl(my.tskFS(), offset, size, true))
                    {
                        GC.KeepAlive(this);

                        return this;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// True if either of this node's own flags is set. Otherwise each ancestor is checked, and
        /// each ancestor also checks its own ancestors, so any read-only node above makes the
        /// result true.
        /// </summary>
        public unsafe bool isReadOnly
        {
            get
            {
                if (!isVolumeReadOnly && !isDiskReadonly)
                {
                    var parents = allParents;
                    for (var i = 0; i < parents.Length; i++)
                    {
                        if (parents[i].isReadOnly)
                        {
                            GC.KeepAlive(this);

                            return true;
                        }
                    }

                    GC.KeepAlive(this);
                    return false;
                }
                
                    return true;
                
            }
        }

        /// <summary>
        /// Gives diskUID + ".ddscan", or "unknown.ddscan" when the UID is null or empty, combined
        /// with the application data path through Module1.mja.
        /// </summary>
        public string autosavedScanFileName
        {
            get
            {
                var diskFN = "unknown" + ScanSessionExtension;
                if (!String.IsNullOrEmpty(diskUID))
                {
                    diskFN = diskUID + ScanSessionExtension;
                }

                var ret = Module1.mja(Logger.appDataPath(), diskFN);
                
                GC.KeepAlive(this);

                return ret;
                
            }
        }

        /// <summary>
        /// A new config is built on every read. It is null when the node cannot be protected or
        /// when the built config has no folders.
        /// </summary>
        public VaultConfig vaultConf
        {
            get
            {
                if(!canProtected)
                {
                    return null;
                }

                var ret = new VaultConfig(this);
                if (ret.folders != null) return ret;
                return null;
            }
        }

        public bool isEncrypted
        {
            get
            {
                return diskType == DiskType.DTBitlockerVolume;
            }
        }

        /// <summary>
        /// Requires both canProtected and a connected DDServ. It then returns the config's isActive
        /// flag, or false when there is no config.
        /// </summary>
        public bool isProtected
        {
            get
            {
                if (canProtected && DisksEnumerator.m_AdminAccess.DDServ.isConnected())
                {
                    var cfg = vaultConf;
                    if (vaultConf == null)
                    {
                        return false;
                    }
                    return cfg.isActive;
                }

                GC.KeepAlive(this);
                return false;
            }
        }

        public ulong badBlocks
        {
            set
            {
                _badBlocks = value;
            }

            get
            {
                return _badBlocks;
            }
        }

        /// <summary>
        /// Only nodes of type DTVolume can be boot volumes, and a missing key means false. A stored
        /// value that is not a bool would make the cast throw.
        /// </summary>
        public bool isBoot()
        {
            var ret = diskType == DiskType.DTVolume && _extraInfo.ContainsKey(ExtraInfoIsBootVolumeKey) && (bool)_extraInfo[ExtraInfoIsBootVolumeKey];
            GC.KeepAlive(this);
            return ret;
        }

        public bool removed()
        {
            return needRemove;
        }

        /// <summary>
        /// Examples: serial S1 with product P gives S1-P. Only P gives P. Only S1 gives S1. Neither
        /// gives unknown.
        /// </summary>
        internal string _serial()
        {
            var sn = "unknown";
            if (String.IsNullOrEmpty(serial))
            {
                if (!String.IsNullOrEmpty(productId))
                {
                    sn = productId;
                }
            }
            else
            {
                if (String.IsNullOrEmpty(productId))
                {
                    sn = serial;
                }
                else
                {
                    sn = serial + "-" + productId;
                }
            }
            GC.KeepAlive(this);
            return sn;
        }

        /// <summary>
        /// Only this node's list changes, and the reverse link needs a separate addParent call on
        /// the other node. Duplicates are not rejected.
        /// </summary>
        internal void addChild(DiskInfo d)
        {
            lock (_lockObj)
            {
                _children.Add(d);
            }
            GC.KeepAlive(this);
        }

        internal void addParent(DiskInfo d)
        {
            lock (_lockObj)
            {
                _parents.Add(d);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry.
        /// </summary>
        internal void removeChild(DiskInfo d)
        {
            lock (_lockObj)
            {
                _children.Remove(d);
            }
            GC.KeepAlive(this);
        }

        internal void removeParent(DiskInfo d)
        {
            lock (_lockObj)
            {
                _parents.Remove(d);
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Loops over a snapshot because _parents changes inside the loop. Each parent's lock is
        /// taken in removeChild while this node's lock is held.
        /// </summary>
        internal void removeFromParent()
        {
            lock (_lockObj)
            {
                var parents = _parents.ToArray();
                for (var i = 0; i < parents.Length; i++)
                {
                    var p = parents[i];
                    p.removeChild(this);
                    _parents.Remove(p);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Nulls the pointer after closing it, so a second call finds null and does nothing.
        /// </summary>
        internal unsafe void FreeTSKData()
        {
            TSK_IMG_INFO* img = imgInfo;
            if (img != null)
            {
                Module1.tsk_img_close(img);
                imgInfo = null;
            }
        }

        /// <summary>
        /// Physical nodes look up their diskUID in the shared set. Other nodes ask their first
        /// parent, and a node with no parents reports false. The setter changes the set only for
        /// physical nodes and otherwise does nothing.
        /// </summary>
        internal bool readonlyByScan
        {
            get
            {
                if (physicalNumber >= 0)
                {
                    var ret = DisksEnumerator.shared.readOnlyByScanUIDS.Contains(diskUID);
                    GC.KeepAlive(this);
                    return ret;
                }
                else
                {
                    var parents = this.parents;
                    if (parents.Length > 0)
                    {
                        var ret = parents[0].readonlyByScan;
                        GC.KeepAlive(this);
                        return ret;
                    }
                }
                GC.KeepAlive(this);
                return false;
            }

            set
            {
                if (physicalNumber >= 0)
                {
                    if (value)
                    {
                        DisksEnumerator.shared.readOnlyByScanUIDS.Add(diskUID);
                    }
                    else
                    {
                        DisksEnumerator.shared.readOnlyByScanUIDS.Remove(diskUID);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        internal void makeReadOnly()
        {
            // Descendants are checked before taking the lock, so no child lock is taken under it.
            bool wiRaid = physicalNumber >= 0 && containsWiRaid();
            lock (_lockObj)
            {
                // The scan flag is recorded only when setReadOnly succeeds. A disk with a WinRaid
                // descendant is never locked here. A physical node that is already read-only falls
                // into the else branch and passes the request up to its ancestors.
                if (physicalNumber >= 0 && !readonlyByScan && !isDiskReadonly)
                {
                    if (wiRaid == false && setReadOnly(true))
                    {
                        readonlyByScan = true;
                    }
                }
                else if(diskType != DiskType.DTWinRaid)
                {
                    var parents = this.allParents;
                    for (var i = 0; i < parents.Length; i++)
                    {
                        // Ancestors are locked one by one while this node's lock is held.
                        parents[i].makeReadOnly();
                    }
                }
            }
            GC.KeepAlive(this);
        }

        internal void restoreReadOnly()
        {
            lock (_lockObj)
            {
                // The shared flag is cleared only if setReadOnly(false) succeeds, so a failed
                // restore leaves the disk recorded as read-only by scan.
                if (physicalNumber >= 0 && readonlyByScan)
                {
                    if (setReadOnly(false))
                    {
                        readonlyByScan = false;
                    }
                }
                else
                {
                    var parents = this.allParents;
                    for (var i = 0; i < parents.Length; i++)
                    {
                        parents[i].restoreReadOnly();
                    }
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Looks only at descendants, not at this node itself. The list is gathered before the lock
        /// is taken.
        /// </summary>
        internal bool containsWiRaid()
        {
            var children= allChildren;
            lock (_lockObj)
            {
                for(var i=0;i<children.Length;i++)
                {
                    if(children[i].diskType == DiskType.DTWinRaid)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                freeResources();
            }
            else
            {
                freeResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Tells the runtime not to finalize an object that has already been disposed.
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
