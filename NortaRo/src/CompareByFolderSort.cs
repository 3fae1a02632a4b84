/*
 * Orders files and folders for a listing by the FolderObjectSort mode fixed at construction.
 * Folders always come before files, whatever the mode. Within the same kind, the selected mode
 * gives a primary result, and a zero result falls back to an ascending, case-insensitive
 * comparison of the leaf name, even in reversed modes. The plain name modes and their reversals
 * return directly without that fallback, and modes that only apply to files leave folder pairs to
 * the name fallback.
 */
using System;
using System.Collections.Generic;
using NortaRo;

namespace NortaRo
{
    public class CompareByFolderSort : Comparer<AbstractFSObject>
    {

        private FolderObjectSort _sort;
        /// <summary>
        /// Construct, store user defined SORT
        /// </summary>
        public CompareByFolderSort(FolderObjectSort sort)
        {
            _sort = sort;
        }
        /// <summary>
        /// Sorts items by userdefined FolderObjectSort
        /// </summary>
        public override int Compare(AbstractFSObject a, AbstractFSObject b)
        {
            Boolean isFolderA = ((a as AbstractFolder) != null);
            bool isFolderB = ((b as AbstractFolder) != null);
            // Only mixed pairs are decided here: a folder gets -1 against a file, and a file gets
            // 1 against a folder. Past this point both sides are the same kind, so the isFolderA
            // checks below also describe b.
            if (isFolderA != isFolderB)
            {
                var rz = 1 * (isFolderB ? 1 : -1);
                return rz;
            }
            int rz_i = 0;
            switch (_sort)
            {
                // Ascending by date with undated items first; modifiedDate values are unboxed as
                // DateTime, and pairs that are both undated or have equal dates fall through to
                // the name.
                case FolderObjectSort.ByModifiedDate:
                    {
                        var aMdf = a.modifiedDate;
                        var bMdf = b.modifiedDate;

                        if (aMdf != null)
                        {
                            if (bMdf == null)
                            {
                                return 1;
                            }
                            var aDate = ((DateTime)aMdf);
                            
                            rz_i = DateTime.Compare(aDate, (DateTime)bMdf);
                        }
                        else
                            if (bMdf != null) {
                            return -1;
                        }
                        //else continue
                    }
                    break;
                // Files compare their extensions case-insensitively; folders break out with zero
                // and sort by name.
                case FolderObjectSort.ByType:
                    if (!(isFolderA))
                    {
                        var fileT = GlobalMembers.getFileExtension(a.fileName);
                        var fileT2 = GlobalMembers.getFileExtension(b.fileName);
                        rz_i = String.Compare(fileT, fileT2, true);
                        break;
                    }
                    else
                    {
                        break;
                    }
                // Ascending size; equal sizes go to the name fallback.
                case FolderObjectSort.BySize:
                    {
                        if (a.size > b.size)
                            return 1;
                        if (a.size >= b.size)
                            rz_i = 0;
                        else
                            rz_i = -1;
                        break;
                    }
                // Compares the full fileName, which may carry a category prefix, and returns at
                // once, so equal names are not tie-broken further.
                case FolderObjectSort.ByName:
                        int rz_j = String.Compare(a.fileName, b.fileName, true);
                        return rz_j;
                // Compares the numeric values of the FSObjectMark states; equal marks go to the
                // name fallback.
                case FolderObjectSort.ByMark:
                    {
                        sbyte ma = (sbyte)a.mark;
                        sbyte mb = (sbyte)b.mark;
                        if (ma > mb) {
                            rz_i = 1;
                        } else if (ma >= mb) {
                            rz_i = 0;
                        } else {
                            rz_i = -1;
                        }
                        break;
                    }
                // Compares the recovery chance in the low four bits of _deletedState directly, so
                // an Excellent zero-size file ranks with the Excellent ones even though
                // deletedState reports it as ZeroSize.
                case FolderObjectSort.DeletedType:
                    {
                        if (!(isFolderA))
                        {
                            byte dsB = (byte)((AbstractFile)(b))._deletedState;
                            byte dsA = (byte)((AbstractFile)(a))._deletedState;
                            RECOVERY_CHANCE rcB = (RECOVERY_CHANCE)(dsB & 0xF);
                            RECOVERY_CHANCE rcA = (RECOVERY_CHANCE)(dsA & 0xF);
                            if (rcA == rcB)
                            {
                                rz_i = 0;
                            }
                            else
                            {
                                rz_i = (rcA < rcB) ? -1 : 1;
                            }

                        }
                        break;
                    }
                // Files not yet recovered come before recovered ones; equal states go to the name
                // fallback.
                case FolderObjectSort.ByRecoveredType:
                    {
                        if (!(isFolderA))
                        {
                            var aL = ((AbstractFile)(a)).recovered;
                            var bL = ((AbstractFile)(b)).recovered;
                            if (aL)
                            {
                                if (bL == false)
                                {
                                    return 1;
                                }
                            }
                            else
                            if (bL == true)
                            {
                                return -1;
                            }
                        }
                        break;
                    }
                // Reverse order on the leaf name, rather than on the full fileName used by
                // ByNameRevert.
                case FolderObjectSort.ByNameReverted:
                    String bName = b.name;
                    int tr4 = String.Compare(a.name, bName, true);
                    tr4 = -tr4;
                    return tr4;
                // Dated items come first, newest first, and undated ones come last.
                case FolderObjectSort.ByModifiedDateReverted:
                    {
                        var aMdf = a.modifiedDate;
                        var bMdf = b.modifiedDate;

                        if (aMdf != null)
                        {
                            if (bMdf == null)
                            {
                                return -1;
                            }
                            var aDate = ((DateTime)aMdf);

                            rz_i = -DateTime.Compare(aDate, (DateTime)bMdf);
                        }
                        else
                            if (bMdf != null)
                        {
                            return 1;
                        }
                        //else continue
                    }
                    break;
                // Extensions in descending order for files; folders fall to the name fallback.
                case FolderObjectSort.ByTypeReverted:
                    if (!(isFolderA))
                    {
                        var fileT = GlobalMembers.getFileExtension(a.fileName);
                        var fileT2 = GlobalMembers.getFileExtension(b.fileName);
                        rz_i = -String.Compare(fileT, fileT2, true);
                    }
                    break;
                // Largest first; equal sizes go to the name fallback.
                case FolderObjectSort.BySizeReverted:
                    {
                        if (a.size > b.size)
                            return -1;
                        if (a.size < b.size)
                            return 1;
                        else
                            rz_i = 0;
                        break;
                    }
                // Descending full fileName, returned without a tie-break.
                case FolderObjectSort.ByNameRevert:
                    String v012= b.fileName;
                    int vq = -String.Compare(a.fileName, v012, true);
                    return vq;
                // Higher mark values come first.
                case FolderObjectSort.ByMarkRevert:
                    {
                        sbyte ma = (sbyte)a.mark;
                        sbyte mb = (sbyte)b.mark;
                        if (ma > mb) {
                            rz_i = -1;
                        } else if (ma < mb) {
                            rz_i = 1;
                        } else {
                            rz_i = 0;
                        }
                        break;
                    }
                case FolderObjectSort.DeletedTypeRevert:
                    {
                        if (!(isFolderA))
                        {
                            byte dsA = (byte)((AbstractFile)(a))._deletedState;
                            byte dsB = (byte)((AbstractFile)(b))._deletedState;
                            RECOVERY_CHANCE rcA = (RECOVERY_CHANCE)(dsA & 0xF);
                            RECOVERY_CHANCE rcB = (RECOVERY_CHANCE)(dsB & 0xF);
                            if (rcA == rcB)
                            {
                                rz_i = 0;
                            }
                            else
                            {
                                // Equal values are handled above, so this gives -1 exactly when a
                                // has the higher chance, which makes the order descending.
                                rz_i = (rcA >= rcB) ? -1 : 1;
                            }

                        }
                        break;
                    }
                // Recovered files come first.
                case FolderObjectSort.ByRecoveredTypeRevert:
                    {
                        if (!(isFolderA))
                        {
                            var aL = ((AbstractFile)(a)).recovered;
                            var bL = ((AbstractFile)(b)).recovered;
                            if (aL)
                            {
                                if (bL == false)
                                {
                                    return -1;
                                }
                            }
                            else
                            if (bL == true)
                            {
                                return 1;
                            }
                        }
                        break;
                    }
                default:
                    break;
            }
            // Tie-break on the leaf name, ascending, in every mode that reaches it: under
            // BySizeReverted, two 10-byte files "b.txt" and "a.txt" still come out as "a.txt",
            // "b.txt".
            if (rz_i == 0)
            {
                String v01 = b.name;
                int tr = String.Compare(a.name, v01, true);
                return tr;
            }
            return rz_i;
        }
        
    }
}
