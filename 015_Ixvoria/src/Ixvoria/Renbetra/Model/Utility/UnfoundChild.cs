using System;
using System.Collections;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// A child reference that could not be loaded: its identifier and type, the list that holds
    /// it and a way to get the placeholder item in that list.
    /// </summary>
    public class UnfoundChild
    {
        public UnfoundChild(IdentifierTriple compositeId, IList list, Func<IVersionable> getItem, Guid itemType)
        {
            CompositeId = compositeId;
            List = list;
            GetItem = getItem;
            ItemType = itemType;
        }

        public IdentifierTriple CompositeId { get; }

        public IList List { get; }

        public Func<IVersionable> GetItem { get; }

        public Guid ItemType { get; }
    }
}
