using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Navigator
{
    /// <summary>
    /// Classes that implement this interface are capable of displaying
    /// items in the navigation tree in a custom mode.
    /// </summary>
    public interface INavigationMode
    {
        String Name { get; }
        int Weight { get; }

        /// <summary>
        /// Check if the item's children are remote.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        bool AreChildrenRemote(Node item);

        /// <summary>
        /// Returns the child items for the passed item. 
        /// The items will be fully populated items from the 
        /// repository
        /// </summary>
        Collection<Node> GetChildItems(Node item);

        /// <summary>
        /// The types of items to show for this mode.
        /// </summary>
        Guid[] IncludedTypes { get; }
    }
}
