/*
 * An ItemCache that never stores anything: writes are discarded, and every lookup, membership test
 * or removal reports a miss, so code expecting a cache can run with caching turned off.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public class NullItemCache : ItemCache
    {
        public override IVersionable this[IdentifierTriple index]
        {
            get
            {
                return null;
            }
            set
            {
            }
        }

        public override bool ContainsItem(IdentifierTriple triple)
        {
            return false;
        }

        public override bool Remove(IdentifierTriple triple)
        {
            return false;
        }

        public override bool TryGetItem(IdentifierTriple triple, out IVersionable item)
        {
            item = null;

            return false;
        }

        public override bool TryGetItem<T>(IdentifierTriple triple, out T item)
        {
            // The override inherits the class constraint from the base method, so assigning null
            // to T compiles.
            item = null;

            return false;
        }
    }
}
