/*
 * Orders strings by descending count in the shared DBScannerSession._extCount map; a string
 * missing from the map counts as zero.
 */
using System;
using System.Collections.Generic;

namespace NortaRo
{

    internal class CompareByExtCount : Comparer<string>
    {
        private DBScannerSession scan;

        public CompareByExtCount(DBScannerSession s)
        {
            scan = s;
        }

        public override int Compare(string a, string b)
        {
            ulong countA = 0uL;
            DBScannerSession._extCount.TryGetValue(a, out countA);
            ulong countB = 0uL;
            DBScannerSession._extCount.TryGetValue(b, out countB);
            GC.KeepAlive(this);
            int result;
            // Counts 5 and 2 give -1, so the string with count 5 sorts first; equal counts give 0.
            if (countA > countB)
            {
                result = -1;
            }
            else
            {
                result = ((countA < countB) ? 1 : 0);
            }

            return result;
        }
    }
}
