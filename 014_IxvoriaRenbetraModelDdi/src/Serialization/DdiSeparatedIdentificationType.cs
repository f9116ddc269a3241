/*
 * Three identification levels, valued 0 to 2 in declaration order.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public enum DdiSeparatedIdentificationType
    {
        Identifiable,
        Versionable,
        Maintainable
    }
}
