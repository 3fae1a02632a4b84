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

        /// <summary>
        /// Sorts in descending order of count, so the most frequent extension comes first; an
        /// extension missing from _extCount counts as 0, for example counts 5 and 0 give -1.
        /// </summary>
        public override int Compare(string a, string b)
        {
            ulong value = 0uL;
            DBScannerSession._extCount.TryGetValue(a, out value);
            ulong value2 = 0uL;
            DBScannerSession._extCount.TryGetValue(b, out value2);
            GC.KeepAlive(this);
            int result;
            if (value > value2)
            {
                result = -1;
            }
            else
            {
                result = ((value < value2) ? 1 : 0);
            }

            return result;
        }
    }
}
