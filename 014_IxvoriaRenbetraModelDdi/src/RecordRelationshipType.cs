/*
 * Four record relationships, with Unknown last at value 3.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum RecordRelationshipType
    {
        Parent,
        Child,
        Sibling,
        Unknown
    }
}
