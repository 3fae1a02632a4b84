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
    }

    public class CompareQuickAndFsReconstructedSort : Comparer<FileFragment>
    {
    }
}
