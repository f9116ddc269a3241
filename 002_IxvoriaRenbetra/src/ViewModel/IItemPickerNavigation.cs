using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for item picker navigation.</summary>
    public interface IItemPickerNavigation
    {
        /// <summary>Gets the title.</summary>
        /// <value>The title.</value>
        string Title { get; }

        /// <summary>Can handle item selection.</summary>
        /// <param name="context">The context.</param>
        /// <returns>true if it succeeds, false if it fails.</returns>
        bool CanHandleItemSelection(ItemPickerContext context);

        /// <summary>Gets the navigation nodes.</summary>
        /// <param name="context">The context.</param>
        /// <returns>Null if it fails, else the navigation nodes.</returns>
        Collection<Node> GetNavigationNodes(ItemPickerContext context);

        /// <summary>Gets the search results.</summary>
        /// <param name="context">The context.</param>
        /// <param name="selectedNode">The selected node.</param>
        /// <param name="searchText">The search text.</param>
        /// <returns>Null if it fails, else the search results.</returns>
        Collection<Node> GetSearchResults(ItemPickerContext context, Node selectedNode, string searchText);


        /// <summary>Handles the selected item.</summary>
        /// <param name="referencingItem">The referencing item.</param>
        /// <param name="item">The item.</param>
        void HandleSelectedItem(IVersionable referencingItem, object item);

        /// <summary>Gets the history.</summary>
        /// <param name="node">The node.</param>
        /// <returns>Null if it fails, else the history.</returns>
        Collection<Node> GetHistory(Node node);

        /// <summary>Gets a value indicating whether the hide navigator.</summary>
        /// <value>true if hide navigator, false if not.</value>
        bool HideNavigator { get; }

        /// <summary>Gets a value indicating whether the hide details.</summary>
        /// <value>true if hide details, false if not.</value>
        bool HideDetails { get; }
    }
}
