namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// The representation of values, datetimes, and text.
    /// </summary>
    public abstract class ManagedRepresentationBase : DescribableBase
    {
        /// <summary>
        /// Abstract base with no behaviour of its own; it groups the representation kinds for the
        /// scheme.
        /// </summary>
        protected ManagedRepresentationBase()
        {
        }
    }
}
