/*
 * Marks study units with their item type and rejects a null child before passing replacement and
 * removal to the base study logic, so the base never receives a null replacement or removal
 * target.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class StudyUnit : StudyBase
    {
        /// <inheritdoc />
        override public Guid ItemType { get { return DdiItemType.StudyUnit; } }

        /// <inheritdoc />
        override public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            return base.ReplaceChild(toReplace, child);
        }

        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            return base.RemoveChild(child);
        }
    }
}
