using System.Collections;
using System.Collections.Generic;
using System.Windows;

namespace NortaRo
{
    //
    // Классы для сортировки экземпляров FileFragment.
    //
    public class CompareDeepSort : Comparer<FileFragment>
    {
        /// <summary>
        /// Sorts by the first block's start in descending order, so higher start blocks come first.
        /// The file must have at least one block, or indexing m_block[0] throws.
        /// </summary>
        public override int Compare(FileFragment a, FileFragment b)
        {
            ulong aStart, bStart;

            aStart = a.file.filePlace.m_block[0].startBlock;
            bStart = b.file.filePlace.m_block[0].startBlock;

            if (aStart > bStart)
            {
                return -1;
            }

            if (bStart > aStart)
            {
                return 1;
            }

            return 0;
        }
    }

    public class CompareQuickSort : Comparer<FileFragment>
    {
        /// <summary>
        /// Files that still exist come before deleted ones; within each, higher start blocks come
        /// first, as in CompareDeepSort.
        /// </summary>
        public override int Compare(FileFragment a, FileFragment b)
        {
            bool aExisting = a.isExistingFile();
            bool bExisting = b.isExistingFile();
            if (aExisting != bExisting)
            {
                return aExisting ? -1 : 1;
            }
            return b.file.startBlock.CompareTo(a.file.startBlock);
        }
    }

    public class CompareQuickAndFsReconstructedSort : Comparer<FileFragment>
    {
        /// <summary>
        /// Files the file system lists come before files rebuilt from its records; then the order
        /// of CompareQuickSort.
        /// </summary>
        public override int Compare(FileFragment a, FileFragment b)
        {
            bool aReconstructed = RecoveryChance.getRecoveryChanceCategory(a.file) == RECOVERY_CHANCE_CATEGORY.MEDIA;
            bool bReconstructed = RecoveryChance.getRecoveryChanceCategory(b.file) == RECOVERY_CHANCE_CATEGORY.MEDIA;
            if (aReconstructed != bReconstructed)
            {
                return aReconstructed ? 1 : -1;
            }
            return new CompareQuickSort().Compare(a, b);
        }
    }
}
