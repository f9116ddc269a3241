using System;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Contains extension methods for using IdentifierTriple objects.
    /// </summary>
    public static class IdentifierExtensions
    {
        /// <summary>
        /// Returns the item with the specified identifier. If no items have the
        /// identifier, null is returned.
        /// </summary>
        /// <param name="id">An IdentifierTriple</param>
        public static IVersionable GetItem(this Collection<IVersionable> items, IdentifierTriple id)
        {
            // Linear scan that returns the first value-equal match. Items must not contain null.
            foreach (IVersionable version in items)
            {
                if (version.CompositeId.Equals(id)) return version;
            }
            return null;
        }
    }
}
