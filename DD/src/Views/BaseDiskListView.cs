/*
 * Builds a tree of disk items for a view and filters which disks appear, using a bitmask of disk
 * types that subclasses can override through VisibleDisksMask. UpdateVisibleDisks walks the global
 * disk list. When ShowPlainDiskList is true it adds one flat item per displayable disk; otherwise
 * it starts branches at root and RAID disks and recurses into children with DiskInfoRecursively.
 * Each branch's children are sorted by a mode read from the registry under the key from SortKey.
 * Static helpers test disk types against masks along parent or child chains, and isGprDisk screens
 * disks by type, size, child count and system role.
 */
using System;
using System.Linq;
using DD.classes;
using NortaRo;


namespace DD.Views {
    public class BaseDiskListView : BaseView {

        /// <summary>
        /// Each mask is a set of bits indexed by disk type and is tested against the single bit
        /// that diskMask returns for a disk.
        /// </summary>
        public static DiskTypeMask AllMask = (DiskTypeMask)0x3FD048DC04FEUL;

        public static DiskTypeMask IOS_MASK = (DiskTypeMask)0x3C000UL;

        public static DiskTypeMask GPR_MASK = (DiskTypeMask)0xC0044EUL;

        public static DiskTypeMask RAID_MASK = (DiskTypeMask)0x200000C0000UL;

        public static DiskTypeMask NAS_MASK = (DiskTypeMask)0x3FC000000000UL;

        public static DiskTypeMask APFS_MASK = (DiskTypeMask)0x48000010UL;

        public bool ShowHidden { get; set; }

        public BaseDiskListView() {
        }

        /// <summary>
        /// Subclasses override this to narrow the view; with the base AllMask, ShowPlainDiskList is
        /// false and the tree form is built.
        /// </summary>
        public virtual DiskTypeMask VisibleDisksMask { get { return AllMask; } }

        public static DiskTypeMask diskMask(DiskInfo disk) {
            // Maps a disk type to one bit by its enum value, so a type with value 5 gives 1 << 5 =
            // 32; the 64-bit shift gives distinct bits for values 0 to 63.
            return (DiskTypeMask)((ulong)1 << (int)disk.diskType);
        }

        // true if the disk or one of its ancestors is of a visible type
        public virtual bool IsNestedDisk(DiskInfo disk) {
            // Checks the disk itself first, then each parent depth-first, stopping at the first
            // match; a root disk that does not match returns false.
            if (VisibleDisksMask.HasFlag(diskMask(disk)))
                return true;
            foreach (var parent in disk.parents) {
                if (IsNestedDisk(parent))
                    return true;
            }

            return false;
        }

        public virtual bool shouldDisplayDisk(DiskInfo disk) {
            // The volume-only view shows any disk with a drive path, except DTType26.
            if (VisibleDisksMask == DiskTypeMask.DTVolumeMask)
                return disk.diskType != DiskType.DTType26 && !String.IsNullOrEmpty(disk.VolumeDosPath);

            // NAS and RAID views also accept a disk whose ancestor matches; otherwise the disk
            // falls through to the plain mask test at the end.
            if (VisibleDisksMask == NAS_MASK || VisibleDisksMask == RAID_MASK) {
               if (IsNestedDisk(disk))
                  return true;
            }

            // An empty mask shows only disks that have no drive path, are not DTType26, are not
            // plain internal or external disks, and are in neither the RAID nor the NAS mask.
            if (VisibleDisksMask == 0) {
                if (diskMask(disk) != DiskTypeMask.DTExternalDiskMask && diskMask(disk) != DiskTypeMask.DTInternalDiskMask && disk.diskType != DiskType.DTType26
                    && String.IsNullOrEmpty(disk.VolumeDosPath) && !RAID_MASK.HasFlag(diskMask(disk)) && !NAS_MASK.HasFlag(diskMask(disk))) {
                    return true;
                }

                return false;
            }

            return VisibleDisksMask.HasFlag(diskMask(disk)) ? true : false;            
        }

        public virtual bool ShowPlainDiskList {
            get {
                // Any mask other than all, empty, RAID or NAS gets a flat list; those four get the
                // parent-child tree.
                return VisibleDisksMask != AllMask && VisibleDisksMask != 0 && VisibleDisksMask != RAID_MASK && VisibleDisksMask != NAS_MASK ? true : false;
            }
        }

        public virtual bool IsRaid(DiskInfo disk) {
            // These three types count as RAID, but SSH disks of those types count only in the RAID
            // view.
            return (disk.diskType == DiskType.DTType19 || disk.diskType == DiskType.DTType18 || disk.diskType == DiskType.DTType41) && (!disk.isSSH || VisibleDisksMask == RAID_MASK);
        }

        public virtual void UpdateVisibleDisks(DiskInfoTreeItem rootItem) {
            bool displaySimpleList = ShowPlainDiskList;

            foreach (DiskInfoWrapper diskInfo in Global.Instance.DisksList) {
                if (diskInfo.IsHidden && !ShowHidden)
                    continue;

                // force an update of the volume, maybe a mounted disk does not have a drive anymore
                diskInfo.VC = diskInfo.dInfo.vaultConf;

                DiskInfoTreeItem diskItem = null;

                if (displaySimpleList) {
                    if (shouldDisplayDisk(diskInfo.dInfo))
                        diskItem = new(diskInfo);
                } else {
                    // In tree mode only disks without parents and RAID disks start a top-level
                    // branch; every other disk can appear only through its parent's recursion.
                    if (diskInfo.dInfo.parents.Count() == 0 || IsRaid(diskInfo.dInfo))
                        diskItem = DiskInfoRecursively(diskInfo, ShowHidden);
                }

                if (diskItem != null)
                    rootItem.Add(diskItem);
            }
        }

        public virtual DiskInfoTreeItem DiskInfoRecursively(DiskInfoWrapper dw, bool flag) {
            DiskInfoTreeItem item = null;
            // Returning null prunes the whole subtree, even if deeper descendants would pass
            // shouldDisplayDisk on their own.
            if (!shouldDisplayDisk(dw.dInfo))
                return null;

            item = new(dw);
                        
            foreach (var child in dw.dInfo.children) {
                // In UpdateVisibleDisks a RAID disk also starts its own top-level branch, and this
                // skip applies whenever flag is false.
                if (IsRaid(child) && !flag)
                    continue;
                DiskInfoTreeItem childItem = DiskInfoRecursively(DiskInfoWrapper.Get(child, false), flag);
                if (childItem != null) {
                    // The RAID child stays in the tree, but its item is flagged as having a hidden
                    // parent.
                    if (IsRaid(child))
                        childItem.ParentIsHidden = true;
                    if(shouldDisplayDisk(child)) {
                        // A hidden child is dropped, and its own children are lifted one level up
                        // into this item, so displayable descendants are not lost.
                        if (childItem.DInfo.isHidden == false || flag)
                            item.Add(childItem);
                        else {
                            // add the other child items to grab the disks that were excluded
                            foreach(var c in childItem.Children)
                                item.Add(c);
                        }
                    }
                }
            }

            // Runs once per level after that level's children are added; the root item filled by
            // UpdateVisibleDisks is not sorted here.
            Sort(item, SortKey());

            return item;
        }

        // sort children of an item with the specified key
        public virtual string SortKey() {
            return "LastDiskSort";
        }

        public virtual void Sort(DiskInfoTreeItem item, string key = null) {
            if (String.IsNullOrEmpty(key))
                key = SortKey();

            // A missing value reads as 0, giving alphabetical ascending. Each mode from 4 to 7
            // sorts by the same field as the mode four below it, but descending. Any other value
            // leaves the order as inserted.
            int sort = RegistryHelper.GetIntValue(key, 0);

            switch (sort) {
                case 0: // alphabetical, ascending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return x.SortString.CompareTo(y.SortString);
                    });
                    break;

                case 4: // alphabetical, descending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return y.SortString.CompareTo(x.SortString);
                    });
                    break;

                case 1: // group, ascending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return x.GroupName.CompareTo(y.GroupName);
                    });
                    break;

                case 5: // group, descending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return y.GroupName.CompareTo(x.GroupName);
                    });
                    break;

                case 2: // file system, ascending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return x.FileSystemString.CompareTo(y.FileSystemString);
                    });
                    break;
                case 6: // file system, descending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return y.FileSystemString.CompareTo(x.FileSystemString);
                    });
                    break;

                case 3: // size, ascending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return x.DInfo.size.CompareTo(y.DInfo.size);
                    });
                    break;
                case 7: // size, descending
                    item.Children.Sort(delegate (DiskInfoTreeItem x, DiskInfoTreeItem y) {
                        return y.DInfo.size.CompareTo(x.DInfo.size);
                    });
                    break;

                default:
                    break;
            }
        }


        /// <summary>
        /// Same upward walk as IsNestedDisk, but against a caller-given mask instead of the view's
        /// mask.
        /// </summary>
        public static bool isNestedDiskOfMask(DiskInfo disk, DiskTypeMask mask) {
            if (mask.HasFlag(diskMask(disk)))
                return true;
            foreach (var parent in disk.parents) {
                if (isNestedDiskOfMask(parent, mask))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Walks down through children instead of up through parents, returning true on the first
        /// disk whose type is in the mask.
        /// </summary>
        public static bool isChildrenDiskOfMask(DiskInfo disk, DiskTypeMask mask) {
            if (mask.HasFlag(diskMask(disk)))
                return true;
            foreach (var child in disk.children) {
                if (isChildrenDiskOfMask(child, mask))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A positive actualW overrides ActualWidth. At a width of 1000 the offset is 500 - 200 =
        /// 300 plus the toolbar padding; a zero width leaves the offset unchanged.
        /// </summary>
        public void UpdateNotificationsOffset(int actualW) {
            double w = ActualWidth;
            if (actualW > 0)
                w = actualW;
            if (w == 0)
                return;

            double f = (w / 2) - 200;

            f += MainToolbar.Instance.ToolBarLeftPadding;
            var th = Global.Instance.NotificationsOffset;
            th.Left = Math.Abs(f);   // Negative offset looks bad...?
            Global.Instance.NotificationsOffset = th;
        }

        public bool isNestedGprDisk(DiskInfo disk) {
            return isNestedGprDisk(disk, ShowHidden);
        }

        public bool isNestedGprDisk(DiskInfo disk, bool showHidden) {
            // True only when every ancestor and the disk itself pass isGprDisk; one failing parent
            // rejects the whole chain, and a root disk is judged on its own.
            foreach (var d in disk.parents) {
                if (isNestedGprDisk(d, showHidden) == false)
                    return false;
            }

            return isGprDisk(disk, showHidden);
        }

        // Attempt to exclude disks that shouldn't be there by default (heuristic)
        public unsafe static bool isGprDisk(DiskInfo disk, bool showHidden = false) {
            DiskInfoWrapper dw = DiskInfoWrapper.Get(disk, false);

            // A missing wrapper does not reject the disk; only a wrapper whose isGprDisk is false
            // does.
            if (dw != null && !dw.isGprDisk)
                return false;

            int nb_children = 0;
            foreach (var child in disk.children) {
                // ignore children that aren't expected in a gpr disk, i.e. metadata
                if (child.diskType == DiskType.DTAPM || (child.diskType == DiskType.DTGPT && child.fsType == FSType.FSType_APFS))
                    continue;
                nb_children++;
            }

            // All gpr pc disks have at most 3 children
            if (nb_children > 3)
                return false;

            // Boot disks, system disks and disks with system partitions are always rejected, even
            // when hidden disks are shown.
            if (disk.isBoot() || disk.isSystem() || (dw != null && dw.HasSystemPartitions()))
                return false;

            if (!showHidden && disk.isHidden)
                return false;

            if (!showHidden) {
                // When hidden disks are not shown, APM and MBR disks and disks without image info
                // are rejected.
                if (disk.diskType == DiskType.DTAPM || disk.diskType == DiskType.DTMBR || disk.imgInfo == null)
                    return false;
            }

            // disks larger than 1 TB are excluded
            ulong one_tb = 1099511627776;
            if (!showHidden && disk.size > one_tb)
                return false;

            // After the earlier checks, the disk's type must also be in GPR_MASK.
            return GPR_MASK.HasFlag(diskMask(disk));
        }
    }
}
