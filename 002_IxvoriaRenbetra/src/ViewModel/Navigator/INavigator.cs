using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    /// <summary>An interface for navigator.</summary>
    public interface INavigator
    {
        /// <summary>Searches for items.</summary>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parentItem">The parent item.</param>
        /// <param name="addPlaceholders">true to add placeholders.</param>
        /// <returns>Null if it fails, else the found items.</returns>
        Collection<Node> FindItems(Guid targetType, Node parentItem, bool addPlaceholders);

        /// <summary>Searches for items.</summary>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parentItem">The parent item.</param>
        /// <param name="addPlaceholders">true to add placeholders.</param>
        /// <returns>The found items.</returns>
        Collection<Node> FindItems(Guid[] targetType, Node parentItem, bool addPlaceholders);

        /// <summary>Searches for items.</summary>
        /// <param name="rootId">Identifier for the root.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parentItem">The parent item.</param>
        /// <param name="addPlaceholders">true to add placeholders.</param>
        /// <returns>The found items.</returns>
        Collection<Node> FindItems(IdentifierTriple rootId, Guid targetType, Node parentItem, bool addPlaceholders);

        /// <summary>Searches for items.</summary>
        /// <param name="rootId">Identifier for the root.</param>
        /// <param name="targetTypes">Target the type belongs to.</param>
        /// <param name="parentItem">The parent item.</param>
        /// <param name="addPlaceholders">true to add placeholders.</param>
        /// <returns>The found items.</returns>
        Collection<Node> FindItems(IdentifierTriple rootId, Guid[] targetTypes, Node parentItem, bool addPlaceholders);

        /// <summary>Gets the referencing items.</summary>
        /// <param name="targetId">Target identifier.</param>
        /// <returns>Null if it fails, else the referencing items.</returns>
        Collection<IVersionableProvider> GetReferencingItems(IdentifierTriple targetId);

        /// <summary>Gets the relationship matrix.</summary>
        /// <param name="targetId">Target identifier.</param>
        /// <returns>Null if it fails, else the relationship matrix.</returns>
        TypedAdjacencyMatrix GetRelationshipMatrix(IdentifierTriple targetId);

        /// <summary>Searches for the first match.</summary>
        /// <param name="facet">The facet.</param>
        /// <param name="searchResponse">The search response.</param>
        /// <returns>Null if it fails, else the found items.</returns>
        Collection<Node> Search(SearchFacet facet, out SearchResponse searchResponse);
        /// <summary>
        /// Same facet search as Search but returns the items rather than tree nodes.
        /// </summary>
        Collection<IVersionable> GetItems(SearchFacet facet);
        /// <summary>
        /// Lists all versions of the item named by identifier and agency.
        /// </summary>
        Collection<IVersionableProvider> GetHistory(Guid identifier, string agency);

        /// <summary>
        /// Get the latest version of an item from any open checkpoint.
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        IVersionable GetItem(IdentifierTriple id);
    }
}
