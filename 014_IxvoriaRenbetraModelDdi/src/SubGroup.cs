/*
 * Keeps all group behavior and changes only the reported item type.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public class SubGroup : Group
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.SubGroup; } }
    }
}
