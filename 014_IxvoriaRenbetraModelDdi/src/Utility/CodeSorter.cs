/*
 * Orders codes by value: numerically when both values parse as integers, otherwise by
 * current-culture string comparison. A null code sorts before any code.
 */
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public class CodeSorter : IComparer<Code>
    {
        public int Compare(Code x, Code y)
        {
            if (x == null && y == null) { return 0; }
            if (x == null) { return -1; }
            if (y == null) { return 1; }

            int xInt, yInt;
            // Example: "9" sorts before "10" here, while "10" against "A" falls back to string
            // order; digit strings too long for int fail to parse and also compare as text.
            if (int.TryParse(x.Value, out xInt) && int.TryParse(y.Value, out yInt))
            {
                // Compare as integers
                if (xInt == yInt)
                {
                    return 0;
                }
                else if (xInt < yInt)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                // Compare as strings
                return string.Compare(x.Value, y.Value, StringComparison.CurrentCulture);
            }
        }
    }
}
