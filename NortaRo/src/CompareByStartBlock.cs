/*
 * Orders files by their first disk block, so placed files come out in on-disk order and those
 * without a placement (ulong.MaxValue) come last; equal start blocks are ordered by
 * fileCategorySorted.
 */
using System;
using System.Collections.Generic;
using NortaRo;
using ATL;
namespace NortaRo
{
    public class CompareByStartBlock : Comparer<AbstractFSObject>
    {
        //Compare by start block
        public override int Compare(AbstractFSObject a, AbstractFSObject b)
        {
            AbstractFile aa = (AbstractFile)(a);
            

            AbstractFile bb = (AbstractFile)(b);
            UInt64 pA, pB;
            pA = aa.startBlock;
            pB = bb.startBlock;
            if (pA == pB)
            {
                UInt16 pCat = aa.fileCategorySorted();
                UInt16 pCat2 = bb.fileCategorySorted();
                // bool.GetHashCode is 1 for true and 0 for false, so these sums give -1, 0 or 1.
                return -(pCat > pCat2).GetHashCode() + Convert.ToInt32(pCat < pCat2);
            }
            //return 1 if greater that next
            //return -1 otherwize
            return (pA > pB).GetHashCode()  -(pA < pB).GetHashCode();
        }


    }
}
