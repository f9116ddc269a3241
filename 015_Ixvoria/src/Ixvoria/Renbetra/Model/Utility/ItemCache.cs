/*
 * Keeps loaded versionable items in a dictionary keyed by their identifier triple so later lookups
 * can reuse them. Every member is virtual, so a subclass can replace the storage or turn caching
 * off.
 */
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model.Utility
{
    public class ItemCache
    {
        private Dictionary<IdentifierTriple, IVersionable> cache = new Dictionary<IdentifierTriple, IVersionable>();

        public virtual IVersionable this[IdentifierTriple index]
        {
            // Throws KeyNotFoundException when the key is absent; the setter adds a new entry or
            // overwrites an existing one.
            get { return this.cache[index]; }
            set { this.cache[index] = value; }
        }

        public virtual bool ContainsItem(IdentifierTriple triple)
        {
            return this.cache.ContainsKey(triple);
        }

        public virtual bool Remove(IdentifierTriple triple)
        {
            return this.cache.Remove(triple);
        }

        public virtual bool TryGetItem(IdentifierTriple triple, out IVersionable item)
        {
            return this.cache.TryGetValue(triple, out item);
        }

        /// <summary>
        /// Returns false with a null item in two cases: when nothing is stored under the triple,
        /// and when the stored item is not a T.
        /// </summary>
        public virtual bool TryGetItem<T>(IdentifierTriple triple, out T item) where T : class, IVersionable, new()
        {
            IVersionable itemFound = null;

            if (this.cache.TryGetValue(triple, out itemFound))
            {
                item = itemFound as T;

                if (item != null)
                {
                    return true;
                }
            }

            item = null;

            return false;
        }
    }
}
