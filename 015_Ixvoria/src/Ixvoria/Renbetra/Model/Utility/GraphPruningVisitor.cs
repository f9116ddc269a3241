using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Represents a method for cleaning up an item graph by removing certain item
    /// types.
    /// </summary>
    public class GraphPruningVisitor : VersionableVisitorBase
    {
        /// <summary>
        /// The type of item to be included or removed from the graph, e.g. include all Variables, etc.
        /// </summary>
        private Collection<Guid> itemTypes = new Collection<Guid>();

        /// <summary>
        /// WhiteList is the default, so with an empty ItemTypes every child is removed.
        /// </summary>
        public GraphPruningVisitor() : base()
        {
            PruningType = ItemPruningType.WhiteList;
        }

        /// <summary>
        /// Gets the item types to keep or remove from the graph, depending on PruningType.
        /// </summary>
        public Collection<Guid> ItemTypes { get { return itemTypes; } }

        public ItemPruningType PruningType { get; set; }

        public long ChildrenRemoved { get; set; }

        public override void BeginVisitItem(IVersionable item)
        {
            // WhiteList removes children whose type is not listed, and TypesToRemove removes the
            // listed types. ChildrenRemoved accumulates the results of RemoveChild across all
            // visits.
            foreach (TypedIdTriple child in item.GetChildren().GetAllRelationships())
            {
                bool ItemTypeAllowed = ItemTypes.Contains(child.ItemType);
                if ((PruningType == ItemPruningType.WhiteList && !ItemTypeAllowed) ||
                    (PruningType == ItemPruningType.TypesToRemove && ItemTypeAllowed))
                {
                    ChildrenRemoved += item.RemoveChild(child.CompositeId);
                }
            }
        }
    }
}
