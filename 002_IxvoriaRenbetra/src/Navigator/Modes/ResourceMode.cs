using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.Modes
{
    /// <summary>
    /// Navigation mode that allows browsing resources by type.
    /// </summary>
    [Export(typeof(INavigationMode))]
    public class ResourceMode : NavigationModeBase
    {
        /// <summary>
        /// Gets the item types that are included in this mode. Folders are only created for these types.
        /// </summary>
        public override Guid[] IncludedTypes
        {
            get { return types; }
        }

        /// <summary>
        /// The order of this array is the order in which type folders appear under a repository
        /// item, so reordering it reorders the tree.
        /// </summary>
        private Guid[] types = new Guid[]
        {
            // Resources in a hierarchical page order.

            // Metadata
            DdiItemType.PhysicalInstance,
            DdiItemType.ConceptScheme,
            DdiItemType.UniverseScheme,
            DdiItemType.CategoryScheme,
            DdiItemType.CodeList,
            DdiItemType.QuestionScheme,
            DdiItemType.DataCollection,
            DdiItemType.Instrument,
            DdiItemType.VariableScheme,
            DdiItemType.VariableGroup,
            DdiItemType.DataRelationship,
            DdiItemType.QualityStatementScheme,
        };

        /// <summary>
        /// Gets a value indicating whether the children of the given item are to be fetched remotely.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public override bool AreChildrenRemote(Node item)
        {
            return item.AreChildrenRemote;
        }

        /// <summary>
        /// Gets the child items for the given node.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public override Collection<Node> GetChildItems(Node item)
        {
            Collection<Node> results = new Collection<Node>();
            // Repository and checkout nodes get no children here; anything other than the three
            // handled node kinds also yields an empty collection.
            if (item is RepositoryNode ||
                item is CheckoutNode)
            {
                // Don't do anything -- the root nodes are always created by custom providers.
            }
            else if (item is RepositoryItemNode && item.Parent is RepositoryNode)
            {
                // Type folders are made only for a repository item sitting directly under a
                // repository node.
                return GetTypes(item as RepositoryItemNode);
            }
            else if (item is TypeNode)
            {
                // Find the items of this type.
                return GetChildrenOfType(item.ItemType, item, false);
            }
            return results;
        }

        private Collection<Node> GetTypes(RepositoryItemNode item)
        {
            NavigatorHelper helper = new NavigatorHelper(item.GetClient());
            TypedAdjacencyMatrix matrix = helper.GetRelationshipMatrix(item.CompositeId);
            Collection<Node> results = new Collection<Node>();
            foreach (Guid type in types)
            {
                // One folder is added for every included type, whether or not the item has
                // anything of that type.
                TypeNode node = new TypeNode(type, item, false);
                results.Add(node);

                // The filtered set is built but never read, so it has no effect on which folders
                // are returned.
                var set = matrix.GetSet(item.CompositeId);
                var filteredSet = Enumerable.Where(set, t => t != null && t.ItemType == type);
            }
            return results;
        }
    }
}
