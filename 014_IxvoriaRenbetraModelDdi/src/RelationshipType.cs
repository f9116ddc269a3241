/*
 * Five relationship kinds, valued 0 to 4 in declaration order.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum RelationshipType
    {
        Nominal,
        Ordinal,
        Interval,
        Ratio,
        Continuous
    }
}
