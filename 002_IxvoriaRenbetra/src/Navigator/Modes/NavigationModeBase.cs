using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.Modes
{
    /// <summary>
    /// A class that helps implement some of the INavigationMode functionality.
    /// </summary>
    public abstract class NavigationModeBase : INavigationMode
    {
        /// <summary>
        /// Gets the name.
        /// </summary>
        public string Name { get; protected set; }

        /// <summary>
        /// Gets the weight.
        /// </summary>
        public int Weight { get; protected set; }

        /// <summary>
        /// Gets the item types that are included in this mode.
        /// </summary>
        public abstract Guid[] IncludedTypes { get; }

        /// <summary>
        /// Gets a value indicating whether the children of the given item are to be fetched remotely.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public abstract bool AreChildrenRemote(Node item);

        /// <summary>
        /// Gets the child items for the given node.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public abstract Collection<Node> GetChildItems(Node item);

        /// <summary>
        /// Gets the child nodes of the given type.
        /// </summary>
        /// <param name="targetType">The type of the items to find.</param>
        /// <param name="item">The item.</param>
        /// <param name="addPlaceholders">if set to <c>true</c> placeholders are added.</param>
        /// <returns></returns>
        public Collection<Node> GetChildrenOfType(Guid targetType, Node item, bool addPlaceholders)
        {
            // Wraps the single type in an array so that both overloads share one lookup path.
            return GetChildrenOfType(new Guid[] { targetType }, item, addPlaceholders);
        }

        /// <summary>
        /// Gets the child nodes of the given types.
        /// </summary>
        /// <param name="targetTypes">The types of the items to find.</param>
        /// <param name="item">The item.</param>
        /// <param name="addPlaceholders">if set to <c>true</c> placeholders are added.</param>
        /// <returns></returns>
        public Collection<Node> GetChildrenOfType(Guid[] targetTypes, Node item, bool addPlaceholders)
        {
            NavigatorHelper helper = new NavigatorHelper(item.GetClient());

            // When an ancestor node holds a versionable with metadata, the search is scoped to
            // that item's composite id.
            IVersionableProvider provider = item.GetParentNodeWithVersionable() as IVersionableProvider;
            if (provider != null && provider.Metadata != null)
            {
                RepositoryItemMetadata metadata = provider.Metadata;
                return helper.FindItems(metadata.CompositeId, targetTypes, item, addPlaceholders, true);
            }

            // Without such an ancestor, the search runs without a scoping item.
            return helper.FindItems(targetTypes, item, addPlaceholders);
        }
    }
}
