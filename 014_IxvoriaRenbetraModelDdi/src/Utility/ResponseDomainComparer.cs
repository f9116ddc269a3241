/*
 * Compares response domains for equivalence rather than for sorting. Nulls come first, and
 * different representation types give -1. Code domains are compared through CodeHarmonizer on
 * their codes, and any other pair of the same type counts as equal.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public class ResponseDomainComparer : IComparer<ResponseDomain>
{
    public int Compare(ResponseDomain left, ResponseDomain right)
    {
        if (left == null && right == null)
        {
            return 0;
        }

        if (left == null && right != null)
        {
            return -1;
        }
        if (left != null && right == null)
        {
            return 1;
        }

        // Returns -1 whichever side is which, so only a zero versus non-zero result carries
        // meaning, as used by VariableConcordanceBuilder.
        if (left.RepresentationType != right.RepresentationType)
        {
            return -1;
        }

        if (left.RepresentationType == RepresentationType.Code)
        {
            var harmonizer = new CodeHarmonizer();
            var leftCd = left as CodeDomain;
            var rightCd = right as CodeDomain;

            var leftCodes = leftCd.Codes;
            var rightCodes = rightCd.Codes;

            var compareCode = harmonizer.Compare(leftCodes, rightCodes);
            if (compareCode != 0)
            {
                return compareCode;
            }
        }

        return 0;
    }
}
