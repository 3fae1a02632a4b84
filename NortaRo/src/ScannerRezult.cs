/*
 * Keeps the state of one disk scan: a tree of recovered folders keyed by path, per-category path
 * prefixes, native FAT32 lookup indexes and scan progress fields. The constructor loads the
 * localized category names and builds the prefix table, but recreateStructured must run before the
 * structured, plain and raw folders exist. getFolderFor then finds or builds folders under the
 * structured root, holding the shared session lock. clearState empties that tree and the static
 * per-group counters, and copies the current filters into their previous slots. Disposing frees
 * the native FAT32 indexes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using static Module1;

namespace NortaRo
{
    partial class ScannerRezult : IDisposable
    {
        /// <summary>
        /// Maps a full backslash path such as "\\a" to its folder object; recreateStructured and
        /// clearState always put the root back in after clearing it.
        /// </summary>
        internal readonly Dictionary<string, object> subFoldersMap = new Dictionary<string, object>();
        internal AbstractFolder _structuredFiles;
        internal AbstractFolder _rawFiles;
        internal AbstractFolder _plainFiles;
        internal AbstractFolder _selectedFiles;
        /// <summary>
        /// Category path prefixes keyed by the integer value of FileGroupType; each one begins with
        /// a backslash, so getFolderFor accepts it as a path.
        /// </summary>
        internal readonly Dictionary<Int32, String> categoryPrefixes = new Dictionary<Int32, string>();
        /// <summary>
        /// Partition offsets; the HashSet ignores an offset that is added twice.
        /// </summary>
        internal readonly HashSet<ulong> virtualPartitions = new HashSet<ulong>();
        /// <summary>
        /// Static, so every instance shares these counts; clearState on one scan result resets them
        /// for all.
        /// </summary>
        internal static readonly ConcurrentDictionary<FileGroupType, ulong> _fileGroupCntInfo = new ConcurrentDictionary<FileGroupType, ulong>();

        /// <summary>
        /// Static and overwritten by every constructor call, so it holds the prefix built by the
        /// most recent instance.
        /// </summary>
        internal static string part_prefix;

        internal DeepScanner deepScanner;

        virtual internal void recreateStructured()
        {
            // Passing true lets Activator use a non-public parameterless constructor; 'as' yields
            // null if folderClass returns a type that does not derive from AbstractFolder.
            _structuredFiles = Activator.CreateInstance(folderClass(), true) as AbstractFolder;
            _plainFiles = Activator.CreateInstance(folderClass(), true) as AbstractFolder;
            _rawFiles = Activator.CreateInstance(folderClass(), true) as AbstractFolder;
            // Taken from the raw folder created just above, so this must follow that line.
            m_resultFiles = _rawFiles._children;
            subFoldersMap.Clear();
            // Only the root entry survives; folders made before this call are no longer reachable
            // through getFolderFor.
            subFoldersMap["\\"] = _structuredFiles;
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Leaves the structured, plain and raw folders unset; recreateStructured creates them.
        /// </summary>
        internal ScannerRezult()
        {
            elapsedTime = 0;
            elapsedTimeTotal = 0;
            lowSpaceMsg = false;
            bytesScanned = 0;
            currentFSIndex = 0;
            currentFSBlocks = 0;
            partSize = 0;
            partOffset = 0;
            scanType = 0;
            completed = false;
            saveRequired = false;

            L_lostPart = Localizer.LocalizeString("msg0474");
            L_FC_Deleted = @"\" + Localizer.LocalizeString("msg3506");
            L_FC_Deep = @"\" + Localizer.LocalizeString("msg2301");
            L_FC_Existing = @"\" + Localizer.LocalizeString("msg3508");
            L_FC_ProtectedRV = @"\" + Localizer.LocalizeString("msg0666");
            L_FC_ProtectedGR = @"\" + Localizer.LocalizeString("msg0665");
            L_FC_Identified = @"\" + Localizer.LocalizeString("msg2650");
            L_FC_Reconstructed = @"\" + Localizer.LocalizeString("msg2651");
            L_FC_LostDataStructures = @"\" + Localizer.LocalizeString("msg3499");
            // Built from L_FC_Reconstructed, so it must come after that line.
            part_prefix = L_FC_Reconstructed + @"\Partitions\";
            // HFS takes the lost-partition name with its own leading backslash, because L_lostPart
            // has none, unlike the L_FC values.
            categoryPrefixes[(int)FileGroupType.HFS] = @"\" + L_lostPart + " - HFS+";
            categoryPrefixes[(int)FileGroupType.HFSDeep] = L_FC_Deep + " - HFS+";
            categoryPrefixes[(int)FileGroupType.EXFATDeep] = L_FC_Deep + " - EXFAT";
            categoryPrefixes[(int)FileGroupType.EXFAT] = L_FC_Existing + " - EXFAT";
            categoryPrefixes[(int)FileGroupType.DeletedExFAT] = L_FC_Deleted + " - EXFAT";
            categoryPrefixes[(int)FileGroupType.EXT4Deep] = L_FC_Deep + " - EXT4";
            categoryPrefixes[(int)FileGroupType.FAT32Deep] = L_FC_Deep + " - FAT32";
            categoryPrefixes[(int)FileGroupType.APFSDeep] = L_FC_Deep + " - APFS";

            // The quick scan puts an APFS volume's live files in the EXT4 group (Scanner.Quick),
            // so it is labelled " - APFS".
            categoryPrefixes[(int)FileGroupType.EXT4] = L_FC_Existing + " - APFS";
            categoryPrefixes[(int)FileGroupType.DeletedAPFS] = L_FC_Deleted + " - APFS";
            categoryPrefixes[(int)FileGroupType.DeletedFat32] = L_FC_Deleted;
            categoryPrefixes[(int)FileGroupType.Existing] = L_FC_Existing;
            categoryPrefixes[(int)FileGroupType.ShadowCopy] = L_FC_ProtectedRV;
            categoryPrefixes[(int)FileGroupType.VHD] = L_FC_ProtectedGR;
            categoryPrefixes[(int)FileGroupType.Plain] = L_FC_Identified;
            categoryPrefixes[(int)FileGroupType.Deep] = L_FC_Reconstructed;
            categoryPrefixes[(int)FileGroupType.LostFolder] = @"\" + Localizer.LocalizeString("msg3309");
            // Both NTFS groups map to the same prefix, so their files land in the same folder
            // path.
            categoryPrefixes[(int)FileGroupType.LostFilerNTFS] = L_FC_Deep + " - NTFS";
            categoryPrefixes[(int)FileGroupType.LostFiler10NTFS] = L_FC_Deep + " - NTFS";
            // BTRFS and EXT groups also share a single " - EXTX" prefix.
            categoryPrefixes[(int)FileGroupType.LostFilerBTRFS] = L_FC_Deep + " - EXTX";
            categoryPrefixes[(int)FileGroupType.LostFilerEXT] = L_FC_Deep + " - EXTX";
            categoryPrefixes[(int)FileGroupType.LostRawFolder] = L_FC_LostDataStructures;
            // Created directly rather than through folderClass, so it keeps the base type even
            // when a subclass overrides folderClass.
            _selectedFiles = new AbstractFolder();
        }

        /// <summary>
        /// Each index is destructed, then freed, then set to null, so calling this again does
        /// nothing.
        /// </summary>
        unsafe void FAT32_ClusterIndexDestroy()
        {
            if (FAT32ClusterIndex != null)
            {
                FatTableClusterIndex* ptrInst = FAT32ClusterIndex;
                FatTableClusterIndex_Destruct(ptrInst);
                delete(ptrInst, 48ul);
                FAT32ClusterIndex = null;
            }
            if (FAT32FileIndex != null)
            {
                Fat32FileRecordIndex* ptrInst = FAT32FileIndex;
                Fat32FileRecordIndex_Destruct(ptrInst);
                delete(ptrInst, 16ul);
                FAT32FileIndex = null;
            }
        }

        void dispose()
        {
            FAT32_ClusterIndexDestroy();
        }

        /// <summary>
        /// The first two pointers are released by FAT32_ClusterIndexDestroy.
        /// </summary>
        unsafe internal FatTableClusterIndex* FAT32ClusterIndex = null;
        unsafe internal Fat32FileRecordIndex* FAT32FileIndex = null;
        unsafe internal Ext4FileRecordIndex* EXT4FileIndex = null;

        internal AbstractFolder structuredFiles => _structuredFiles;

        internal AbstractFolder rawFiles => _rawFiles;

        internal AbstractFolder plainFiles => _plainFiles;

        internal AbstractFolder selectedFiles => _selectedFiles;
        virtual internal AbstractFilePlace freeSpace { get; set; }

        virtual internal String diskUID { get; set; }

        virtual internal String diskName { get; set; }

        virtual internal int scanType { get; set; }

        virtual internal DiskType diskType { get; set; }

        virtual internal ulong currentFSIndex { get; set; }

        virtual internal ulong currentFSBlocks { get; set; }

        virtual internal double elapsedTime { get; set; }

        internal double elapsedTimeTotal;

        virtual internal bool completed { get; set; }

        virtual internal bool isCancelled { get; set; }

        virtual internal double bytesScanned { get; set; }

        virtual internal ulong partOffset { get; set; }

        virtual internal ulong partSize { get; set; }

        virtual internal byte currentCookie { get; set; }

        internal int version;

        internal bool saveRequired;

        internal ulong recoverErrors;

        internal ulong recoverErrorsSize;

        internal bool lowSpaceMsg;

        internal readonly Dictionary<string, DeepAbstract> cleverScanners = new Dictionary<string, DeepAbstract>();

        internal string L_lostPart;
        internal string L_FC_Deleted;
        internal string L_FC_Deep;
        internal string L_FC_Existing;
        internal string L_FC_ProtectedRV;
        internal string L_FC_ProtectedGR;
        internal string L_FC_Identified;
        internal string L_FC_Reconstructed;
        internal string L_FC_LostDataStructures;

        internal string logError;

        /// <summary>
        /// The base returns null and false here; subclasses can override both.
        /// </summary>
        virtual internal string saveFileName => null;

        virtual internal bool isFilterChanged => false;

        /// <summary>
        /// Adding an offset that is already present leaves the set unchanged.
        /// </summary>
        internal void addVirtualPartition(ulong offset)
        {
            virtualPartitions.Add(offset);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Returns null when path is null or lacks a leading backslash, and the root for "\\".
        /// Otherwise it looks the path up in subFoldersMap by exact, case-sensitive key. When the
        /// folder is missing and createNew is true, the parent is resolved first, recursively, so
        /// missing ancestors are created top-down. The recursive call takes the same lock again,
        /// which a C# lock allows on the same thread. With createNew false, a missing folder gives
        /// null.
        /// </summary>
        virtual internal AbstractFolder getFolderFor(string path, bool createNew)
        {
            lock (SessionManager.shared.sessionLock)
            {
                if (path == null)
                {
                    return null;
                }
                if (!path.StartsWith("\\"))
                {
                    return null;
                }
                if (path.Length == 1)
                {
                    GC.KeepAlive(this);
                    return _structuredFiles;
                }
                object result = null;
                // Values are stored as object, so an entry that is not an AbstractFolder is
                // treated as missing.
                subFoldersMap.TryGetValue(path, out result);
                AbstractFolder folder = result as AbstractFolder;
                if (folder == null)
                {
                    if (createNew)
                    {
                        var parentName = GlobalMembers.getFilePath(path);
                        AbstractFolder parentFolder;
                        // getFilePath("\\a") returns "\\", which means the parent is the
                        // root folder.
                        if (parentName.Length == 1 && parentName == "\\")
                        {
                            parentFolder = _structuredFiles;
                        }
                        else
                        {
                            // Recursion ends once a parent is found in the map or reaches the
                            // root.
                            parentFolder = getFolderFor(parentName, true);
                        }
                        // Only reached if an ancestor path could not be resolved; no folder is
                        // added then.
                        if (parentFolder == null)
                        {
                            return null;
                        }
                        // Example: for "\\a" with an empty map, the parent is the root, and the
                        // new folder gets _fileName "\\a", is stored under "\\a" and is added to
                        // the root's children.
                        folder = (AbstractFolder)Activator.CreateInstance(folderClass(), true);
                        folder._fileName = path;
                        subFoldersMap[path] = folder;
                        folder._parent = parentFolder;
                        parentFolder.addObject(folder);
                    }
                }
                GC.KeepAlive(this);
                return folder;
            }
        }

        /// <summary>
        /// Every folder made through Activator in recreateStructured and getFolderFor uses this
        /// type, so an override must return a subclass of AbstractFolder or folder creation fails.
        /// </summary>
        virtual internal Type folderClass()
        {
            Type result = typeof(AbstractFolder);
            GC.KeepAlive(this);
            return result;
        }

        virtual internal void clearState()
        {
            // Unlike recreateStructured, this keeps the same root folder objects and empties them.
            _structuredFiles.removeAllObjects();
            _plainFiles.removeAllObjects();
            subFoldersMap.Clear();
            // The root is keyed by its own fileName here, not by a literal "\\".
            subFoldersMap[_structuredFiles.fileName] = _structuredFiles;

            // The raw folder's entries are not removed; only its size and count are reset to zero.
            _rawFiles._rawSize = 0;
            _rawFiles._count = 0;
            _fileGroupCntInfo[FileGroupType.AllFiles] = 0;
            _fileGroupCntInfo[FileGroupType.Pictures] = 0;
            _fileGroupCntInfo[FileGroupType.Video] = 0;
            _fileGroupCntInfo[FileGroupType.Audio] = 0;
            _fileGroupCntInfo[FileGroupType.Documents] = 0;
            _fileGroupCntInfo[FileGroupType.Archives] = 0;
            _fileGroupCntInfo[FileGroupType.Other] = 0;

            // Each current filter value is copied into its Prev field, so the saved filters match
            // the state at the moment of clearing.
            var filterGroup = SessionManager.shared.filterGroup;
            SessionManager.shared.filterGroupPrev = filterGroup;
            var filterSizeMin = SessionManager.shared.filterSizeMin;
            SessionManager.shared.filterSizeMinPrev = filterSizeMin;
            var filterSizeMax = SessionManager.shared.filterSizeMax;
            SessionManager.shared.filterSizeMaxPrev = filterSizeMax;
            var filterSearch = SessionManager.shared.filterSearch;
            SessionManager.shared.filterSearchPrev = filterSearch;
            var filterDateMin = SessionManager.shared.filterDateMin;
            SessionManager.shared.filterDateMinPrev = filterDateMin;
            var filterDateMax = SessionManager.shared.filterDateMax;
            SessionManager.shared.filterDateMaxPrev = filterDateMax;
            var filterSystem = SessionManager.shared.filterSystem;
            SessionManager.shared.filterSystemPrev = filterSystem;
            var _filterSearch = SessionManager.shared.filterSearch;
            SessionManager.shared.filterSearchPrev = _filterSearch;
            var filterLostPartition = SessionManager.shared.filterLostPartition;
            SessionManager.shared.filterLostPartitionPrev = filterLostPartition;
            var filterRecoveryChance = SessionManager.shared.filterRecoveryChance;
            SessionManager.shared.filterRecoveryChancePrev = filterRecoveryChance;
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        internal bool isSystemPath(string filename)
        {
            string fnLower = filename.ToLower();
            bool result = (fnLower.Contains(@"\.") || fnLower.EndsWith(@"\$mft") || fnLower.EndsWith(@"\$mftmirr") ||
                fnLower.EndsWith(@"\$logfile") || fnLower.EndsWith(@"\$volume") || fnLower.EndsWith(@"\$attrdef") ||
                fnLower.EndsWith(@"\$bitmap") || fnLower.EndsWith(@"\$boot") || fnLower.EndsWith(@"\$badclus") ||
                fnLower.EndsWith(@"\$secure") || fnLower.EndsWith(@"\$upcase") || fnLower.Contains(@"\$extend\") ||
                fnLower.EndsWith(@"\$quota") || fnLower.EndsWith(@"\$objid") || fnLower.EndsWith(@"\$reparse") ||
                fnLower.Contains(@"\system volume information\") || fnLower.Contains(@"\$recycle.bin\") ||
                fnLower.Contains("hfs+ private data\\"));
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Passes the type code from _getFtype to _getSessionForPartition and casts the result,
        /// which throws if that session is not an ExfatSession.
        /// </summary>
        internal ExfatSession getExfatSession(DiskInfo part)
        {
            return (ExfatSession)_getSessionForPartition(part, _getFtype());
        }

        ExfatSession m_exfatSession;

        uint _getFtype()
        {
            return 0x0A;
        }

        /// <summary>
        /// Both branches call dispose, so the native indexes are released whether or not disposing
        /// is true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                dispose();
                return;
            }
            dispose();
        }

        public void Dispose()
        {
            // SuppressFinalize follows the release so the object is not finalized again after
            // explicit disposal.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
