using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a task that is undefined in the final model.
    /// </summary>
    /// <seealso cref="IdentifiableBase" />
    public class UnknownActivity : ActivityBase, IVisitable
    {
        /// <inheritdoc />
        public override Guid ItemType
        {
            // Reading the item type always throws, so code that reads ItemType on every item fails
            // for this one.
            get { throw new NotImplementedException(); }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="UnknownActivity"/> class.
        /// </summary>
        public UnknownActivity()

        {

        }

        /// <inheritdoc />
        override public int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {

            // No null check, unlike RemoveChild; a null child goes straight to the base.
            return base.ReplaceChild(toReplace, child);

        }


        /// <inheritdoc />
        override public int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException(nameof(child));

            return base.RemoveChild(child);

        }

        /// <inheritdoc />
        public override string DisplayLabel
        {
            // A fixed label, because the type itself is unknown.
            get { return "Unknown Item Type"; }
        }

    }
}
