/*
 * Describes a run of blocks from _start through _start + _count - 1 and keeps the file fragments
 * that occupy it. The position tests compare two runs by their first and inclusive last blocks.
 * The fragment list is filled by AddFileFragment and read by index, by file, or grouped by
 * recovery chance category. isReconstructedStartHere joins the two by asking FileFragment whether
 * a reconstructed file's first run begins at this _start.
 */
using System;
using System.Collections.Generic;

namespace NortaRo
{
    public partial class AllocationFragment
    {
        public ulong _start;
        public ulong _count;

        public AllocationFragment(ulong start, ulong count)
        {
            _start = start;
            _count = count;
            this._files = new List<FileFragment>();
        }

        public AllocationFragment()
        {
            this._files = new List<FileFragment>();
        }

        public void AddFileFragment(FileFragment af)
        {
            this._files.Add(af);
            GC.KeepAlive(this);
        }

        public FileFragment GetFileFragmentAt(int index)
        {
            FileFragment result = this._files[index];
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The returned fragment shares the same AbstractFile but has its own continuity flags, so
        /// splitting or editing it leaves the stored fragment unchanged.
        /// </summary>
        public FileFragment GetCopyFileFragmentAt(int index)
        {
            FileFragment result = this._files[index].Copy();
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Slots are indexed by each file's recovery chance category cast to int, and a slot gets a
        /// list only when some file falls into it, so empty categories stay null and callers must
        /// check for that.
        /// </summary>
        public List<FileFragment>[] GetFilesByRecoveryChanceCategory()
        {
            List<FileFragment>[] array = new List<FileFragment>[4];
            foreach (FileFragment current in this._files)
            {
                int chanceCategory = (int)RecoveryChance.getRecoveryChanceCategory(current.file);
                if (array[chanceCategory] == null)
                {
                    List<FileFragment> list = new List<FileFragment>();
                    array[chanceCategory] = list;
                }
                array[chanceCategory].Add(current);
            }
            GC.KeepAlive(this);
            return array;
        }

        /// <summary>
        /// Linear search that returns the first fragment whose file equals af by ==, or null when
        /// none matches or the list is empty.
        /// </summary>
        public FileFragment GetAbstractFile(AbstractFile af)
        {
            for (int i = 0; i < this._files.Count; i++)
            {
                FileFragment fragment = this._files[i];
                if (fragment.file == af)
                {
                    return fragment;
                }
            }
            GC.KeepAlive(this);
            return null;
        }

        public ulong _last()
        {
            return this._start + this._count - 1UL;
        }

        /// <summary>
        /// The last block is inclusive, so a run 10..14 is before 15..20, while 10..15 shares block
        /// 15 with it and is not.
        /// </summary>
        public bool isBefor(AllocationFragment block)
        {
            return this._start + this._count - 1UL < block._start;
        }

        public bool isAfter(AllocationFragment block)
        {
            bool result = this._start > block._start + block._count - 1UL;
            GC.KeepAlive(this);
            return result;
        }

        public bool isStartBefore(AllocationFragment block)
        {
            return this._start < block._start;
        }

        /// <summary>
        /// This is true only when this run starts strictly after block's start and no later than
        /// block's last block. With block 10..14, starts 11 to 14 give true, while 10 gives false
        /// and is left to isStartSame.
        /// </summary>
        public bool isStartInside(AllocationFragment block)
        {
            bool result;
            if (this._start > block._start)
            {
                ulong blockLast = block._start + block._count - 1UL;
                result = (this._start <= blockLast);
            }
            else
            {
                result = false;
            }
            GC.KeepAlive(this);
            return result;
        }

        public bool isStartSame(AllocationFragment block)
        {
            return this._start == block._start;
        }

        /// <summary>
        /// This is true when this run's last block is at or after block's start but strictly before
        /// block's last block. With block 10..14, a run 8..12 gives true, and 8..14 gives false and
        /// is left to isEndSame.
        /// </summary>
        public bool isEndInside(AllocationFragment block)
        {
            bool result;
            if (this._start + this._count - 1UL >= block._start)
            {
                ulong last = this._start + this._count - 1UL;
                ulong blockLast = block._start + block._count - 1UL;
                result = (last < blockLast);
            }
            else
            {
                result = false;
            }
            GC.KeepAlive(this);
            return result;
        }

        public bool isEndSame(AllocationFragment block)
        {
            bool result = this._start + this._count - 1UL == block._start + block._count - 1UL;
            GC.KeepAlive(this);
            return result;
        }

        public bool isEndAfter(AllocationFragment block)
        {
            bool result = this._start + this._count - 1UL > block._start + block._count - 1UL;
            GC.KeepAlive(this);
            return result;
        }

        public bool isSame(AllocationFragment block)
        {
            return this._start == block._start && this.isEndSame(block);
        }

        /// <summary>
        /// When null is passed, this run's own file list is checked instead. A fragment counts when
        /// its file is in the reconstructed category and isStartFragmentF accepts this run. That
        /// also holds for files without placement info.
        /// </summary>
        public bool isReconstructedStartHere(List<FileFragment> reconstructed)
        {
            List<FileFragment> list;
            if (reconstructed != null)
            {
                list = reconstructed;
            }
            else
            {
                list = this._files;
            }
            for (int i = 0; i < list.Count; i++)
            {
                FileFragment fragment = list[i];
                if (RecoveryChance.getRecoveryChanceCategory(fragment.file) == RECOVERY_CHANCE_CATEGORY.RECOVERY_CAT_RECONSTRUCTED && fragment.isStartFragmentF(this))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
