/*
 * Represents the part of one AbstractFile that lies inside a single allocation run. Two flags say
 * whether the file continues into the next run and from the previous one. Splitting keeps those
 * flags consistent when a run is cut in two. The start and last tests compare a run's _start with
 * the file's first and last placement runs. Other members turn category and partition codes into
 * short labels and step a file's recovery chance down within limits through RecoveryChance.
 */
using System;
using System.Text;

namespace NortaRo
{
    public class FileFragment
    {
        public AbstractFile file;
        public bool isContinuousToNext;
        public bool isContinuousFromPrev;
        private static StringBuilder descriptionStringBldr = null;

        static FileFragment()
        {
            FileFragment.descriptionStringBldr = null;
            descriptionStringBldr = new StringBuilder(4096);
        }

        public FileFragment(AbstractFile _file)
        {
            file = null;
            isContinuousToNext = false;
            isContinuousFromPrev = false;
            file = _file;
        }

        public bool hasFilePlaceInfo()
        {
            var func = false;
            AbstractFilePlace fileInfo = file.filePlace;
            if (fileInfo != null && fileInfo.size > 0)
            {
                func = true;
            }
            GC.KeepAlive(this);
            return func;
        }

        /// <summary>
        /// A file without placement info counts as starting in any run, so isReconstructedStartHere
        /// gets true for it.
        /// </summary>
        public bool isStartFragmentF(AllocationFragment af)
        {
            var func = false;
            if (!hasFilePlaceInfo())
            {
                return true;
            }
            if (af._start == file.filePlace.m_block[0].startBlock)
            {
                func = true;
            }
            return func;
        }

        /// <summary>
        /// This compares with the start of the file's last placement run, not its end. For runs
        /// starting at blocks 100 and 300, only an allocation run starting at 300 qualifies. Files
        /// without placement info again give true.
        /// </summary>
        public bool isLastFragmentF(AllocationFragment af)
        {
            var func = false;
            if (!hasFilePlaceInfo())
            {
                return true;
            }
            int last = file.filePlace.size - 1;
            if (af._start == file.filePlace.m_block[last].startBlock)
            {
                func = true;
            }
            GC.KeepAlive(this);
            return func;
        }

        /// <summary>
        /// The new object is the right-hand piece: it continues from this one and takes over this
        /// one's link to the next run. This one now continues into the new piece. If this had
        /// to-next false, it ends with to-next true, and the new piece has from-prev true and
        /// to-next false.
        /// </summary>
        public FileFragment splitFromRightAndGetNewPart()
        {
            FileFragment newPart = new FileFragment(file);
            newPart.isContinuousFromPrev = true;
            newPart.isContinuousToNext = isContinuousToNext;
            isContinuousToNext = true;
            return newPart;
        }

        /// <summary>
        /// This mirrors the right split: the new object is the left-hand piece, taking this one's
        /// link from the previous run and continuing into this one.
        /// </summary>
        public FileFragment splitFromLeftAndGetNewPart()
        {
            FileFragment newPart = new FileFragment(file);
            newPart.isContinuousFromPrev = isContinuousFromPrev;
            newPart.isContinuousToNext = true;
            isContinuousFromPrev = true;
            return newPart;
        }

        public FileFragment Copy()
        {
            FileFragment copy = new FileFragment(file);
            copy.isContinuousToNext = isContinuousToNext;
            copy.isContinuousFromPrev = isContinuousFromPrev;
            return copy;
        }

        /// <summary>
        /// Codes that are not listed, such as 5 and 17, fall through to UNKNOWN.
        /// </summary>
        public static string fileCategoryDescription(sbyte category)
        {
            switch (category)
            {
                case 0:
                    return "RECONSTR";
                case 1:
                    return "EXISTING";
                case 2:
                    return "DELETED";
                case 3:
                    return "PROTECT_RV";
                case 4:
                    return "PROTECT_GR";
                case 6:
                    return "IDENTIFIED";
                case 7:
                    return "HFS_RECONSTR";
                case 8:
                    return "EXFAT_RECONSTR";
                case 9:
                    return "FAT32_RECONSTRUCTED_DEL";
                case 10:
                    return "HFS_LOSTPART";
                case 11:
                    return "APFS_RECONSTRUCTED";
                case 12:
                    return "FAT32_RECONSTRUCTED_EXST";
                case 13:
                    return "APFS_EXIST";
                case 14:
                    return "APFS_DEL";
                case 15:
                    return "EXFAT_EXISTING";
                case 16:
                    return "EXFAT_DEL";
                case 18:
                    return "TM_LOCALBACKUP";
                case 19:
                    return "NTFS_RECONSTR_EXIST";
                case 20:
                    return "NTFS_RECONSTR_DELETED";
                case 21:
                    return "EXT4_RECONSTR_EXIST";
                case 22:
                    return "EXT4_RECONSTR_DELETED";
                default:
                    return "UNKNOWN";
            }
        }

        public static string fileQuickscanPartitionTypeDescription(AbstractFile file)
        {
            QUICKSCAN_FS_TYPE type = RecoveryChance.getFileQuickscanPartitionType(file);
            switch (type)
            {
                case QUICKSCAN_FS_TYPE.QUICKSCAN_FS_DIPS:
                    return "FS_DIPS";
                case QUICKSCAN_FS_TYPE.QUICKSCAN_FS_VIRTUAL:
                    return "FS_VIRT";
                case QUICKSCAN_FS_TYPE.QUICKSCAN_FS_NOT_MOUNTABLE:
                    return "FS_NOMO";
                case QUICKSCAN_FS_TYPE.QUICKSCAN_FS_EXISTING:
                    return "FS_EXIS";
                case QUICKSCAN_FS_TYPE.QUICKSCAN_FS_UNKNOWN:
                    return "FS_UNKN";
            }
            return "FS_UNKN";
        }

        /// <summary>
        /// The accepted codes are the ones fileCategoryDescription labels EXISTING,
        /// FAT32_RECONSTRUCTED_EXST, APFS_EXIST, EXFAT_EXISTING and NTFS_RECONSTR_EXIST.
        /// </summary>
        public bool isExistingFile()
        {
            byte category = file.fileCategory;
            switch (category)
            {
                case 1:
                case 12:
                case 15:
                case 19:
                case 13:
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// The stored chance drops by exactly one enum step when it is above the floor, and the new
        /// value is returned. At or below the floor it is left as it is and returned. This relies
        /// on a larger enum value meaning a higher chance.
        /// </summary>
        public RECOVERY_CHANCE decreaseRecoveryChanceButNotLess(RECOVERY_CHANCE chance)
        {
            RECOVERY_CHANCE fileChance = RecoveryChance.getFileRecoveryChance(file);
            if (fileChance > chance)
            {
                RECOVERY_CHANCE newChance = (RECOVERY_CHANCE)((int)fileChance -1);
                RecoveryChance.setFileRecoveryChance(file, newChance);
                GC.KeepAlive(this);
                return newChance;
            }
            return fileChance;
        }

        /// <summary>
        /// The order matters: a chance above notMore is clamped straight to notMore with no further
        /// step, and otherwise it drops one step only if it is above notLess. With integer values
        /// notLess 1 and notMore 3, 5 becomes 3, 3 becomes 2, 1 stays 1 and 0 stays 0.
        /// </summary>
        public RECOVERY_CHANCE decreaseRecoveryChanceButNotLessAndNotMore(RECOVERY_CHANCE notLess, RECOVERY_CHANCE notMore)
        {
            RECOVERY_CHANCE fileChance = RecoveryChance.getFileRecoveryChance(file);
            if (fileChance > notMore)
            {
                RecoveryChance.setFileRecoveryChance(file, notMore);
                GC.KeepAlive(this);
                return notMore;
            }
            if (fileChance == notLess)
            {
                return fileChance;
            }
            if (fileChance > notLess)
            {
                RECOVERY_CHANCE newChance = (RECOVERY_CHANCE)((int)fileChance - 1);
                RecoveryChance.setFileRecoveryChance(file, newChance);
                GC.KeepAlive(this);
                return newChance;
            }
            return fileChance;
        }

        public RECOVERY_CHANCE decreaseRecoveryChance()
        {
            return decreaseRecoveryChanceButNotLess(RECOVERY_CHANCE.RECOVERY_CHANCE_MEDIUM);
        }
        /// <summary>
        /// Only the first placement run is read, so the result is the file's last block only for a
        /// single contiguous run. A run at 100 with 8 blocks gives 107.
        /// </summary>
        public ulong getLastBlockForContinuousFile()
        {
            FileRun[] fileRuns = file.filePlace.m_block;
            return fileRuns[0].startBlock + fileRuns[0].blockCount - 1;
        }
    }
}
