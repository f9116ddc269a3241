/*
 * Compares two code lists code by code to tell whether they hold the same codes, names, missing
 * flags and labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class CodeHarmonizer : IComparer<CodeList>
    {
        public CodeHarmonizer()
        {
        }

        public int Compare(CodeList x, CodeList y)
        {
            if (x == null && y == null) { return 0; }
            if (x == null) { return -1; }
            if (y == null) { return 1; }
            // Count, name, missing-flag and label mismatches all return -1 whichever list comes
            // first, so only 0 is a dependable answer; a null x.ItemName skips the name check.
            if (x.Codes.Count != y.Codes.Count) { return -1; }
            if (x.ItemName?.Equals(y.ItemName) == false) { return -1; }

            var sorter = new CodeSorter();
            for (int i = 0; i < x.Codes.Count; i++)
            {
                var xCode = x.Codes[i];
                var yCode = y.Codes[i];
                // Codes are paired by position, so the same codes in another order differ; the
                // first unequal pair decides through CodeSorter.
                int compareResult = sorter.Compare(xCode, yCode);
                if (compareResult == 0)
                {
                    if (xCode.Category.IsMissing != yCode.Category.IsMissing) { return -1; }
                    if (!xCode.Category.Label.Equals(yCode.Category.Label)) { return -1; }
                }
                else
                {
                    return compareResult;
                }
            }

            return 0;
        }
    }
}
