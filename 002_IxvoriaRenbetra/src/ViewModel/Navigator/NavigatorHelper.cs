/*
 * Wraps one repository client to run the searches the navigator needs and turn the results into
 * tree nodes or loaded items. Type searches go through SearchFacet. Relationship lookups from a
 * root item use either a graph search by subject or a typed set search, then fetch the item
 * descriptions in one batch call and wrap each in a RepositoryItemNode. Items whose type has no
 * formatter are dropped, and placeholder children are added on request. Every method uses the
 * client passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    public class NavigatorHelper
    {
        RepositoryClientBase client;

        public NavigatorHelper(RepositoryClientBase client)
        {
            this.client = client;
        }

        public Collection<Node> FindItems(Guid targetType, Node parentItem, bool addPlaceholders)
        {
            return FindItems(new Guid[] { targetType }, parentItem, addPlaceholders);
        }

        /// <summary>
        /// Restricts the search to latest versions, excludes deprecated items and orders results by
        /// label, with language preference taken from the current CultureManager sort order.
        /// </summary>
        public Collection<Node> FindItems(Guid[] targetTypes, Node parentItem, bool addPlaceholders)
        {
            var facet = new SearchFacet();
            facet.SearchLatestVersion = true;
            facet.SearchDepricatedItems = false;
            facet.ResultOrdering = SearchResultOrdering.Label;

            var langDir = CultureManager.Instance.SortOrder;
            foreach (var item in langDir)
            {
                facet.LanguageSortOrder.Add(item);
            }

            // An empty type list returns no nodes without calling the client.
            if (targetTypes.Length == 0)
            {
                return new Collection<Node>();
            }

            foreach (var t in targetTypes)
            {
                facet.ItemTypes.Add(t);
            }

            var response = client.Search(facet);
            var nodes = new Collection<Node>();

            foreach (var item in response.Results)
            {
                var node = new RepositoryItemNode(item, parentItem, client);
                IItemFormatter formatter = ItemFormatPool.Instance.GetFormatterForType(item.ItemType);

                if (formatter != null)
                {

                    if (addPlaceholders)
                    {
                        if (formatter.GetReferencedTypes(item.ItemType).Length > 0)
                        {
                            node.Children.Add(new PlaceholderNode(node));
                        }
                    }
                    nodes.Add(node);
                }

            }

            return nodes;
        }

        public Collection<Node> FindItems(IdentifierTriple rootId, Guid targetType, Node parentItem,
                                                                    bool addPlaceholders)
        {
            return FindItems(rootId, new Guid[] { targetType }, parentItem, addPlaceholders);
        }


        /// <summary>
        /// Returns items related to rootId whose types are in targetTypes; forceDirect makes it use
        /// the graph search even when the type check below would choose the set search.
        /// </summary>
        public Collection<Node> FindItems(IdentifierTriple rootId, Guid[] targetTypes, Node parentItem, bool addPlaceholders,
                                                                                                            bool forceDirect = false)
        {
            if (targetTypes.Length == 0)
            {
                return new Collection<Node>();
            }

            var retVal = new Collection<Node>();
            // The formatter is looked up for the parent node's type; if there is none, no search
            // is made and an empty collection is returned.
            IItemFormatter formatter = ItemFormatPool.Instance.GetFormatterForType(parentItem.ItemType);

            if (formatter == null) { return retVal; }

            bool canUseSetSearch = true;
            var parent = parentItem.GetParentNodeWithVersionable();
            // Only the first target type is checked, against what this formatter reports as
            // referenced types for the node returned by GetParentNodeWithVersionable; when that
            // call gives null, the graph search is used.
            if (parent != null && targetTypes.Length > 0)
            {
                //if target type isn't is a set formatter type, use relationship search
                canUseSetSearch = formatter.GetReferencedTypes(parent.ItemType).Contains(targetTypes[0]);
            }

            Collection<TypedIdTriple> rrs = null;

            if (canUseSetSearch || forceDirect)
            {
                var facet = new GraphSearchFacet();
                facet.TargetItem = rootId;
                foreach (var t in targetTypes)
                {
                    facet.ItemTypes.Add(t);
                }
                facet.UseDistinctTargetItem = true;

                rrs = client.GetRelationshipBySubject(facet);

            }
            else
            {
                var sfacet = new SetSearchFacet();
                foreach (var t in targetTypes)
                {
                    sfacet.ItemTypes.Add(t);
                }
                // The set search follows ResourceReference relationships from rootId, limited to
                // the target types.
                sfacet.Predicate = RelationshipPredicates.ResourceReference;
                rrs = client.SearchTypedSet(rootId, sfacet);
            }

            var ids = rrs.ToIdentifierCollection();

            // Descriptions are read by position, with results[i] treated as the description of
            // ids[i]. A null entry therefore becomes a MissingItemNode for that identifier instead
            // of being dropped.
            var results = client.GetRepositoryItemDescriptions(ids);

            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    var item = results[i];

                    if (item == null)
                    {
                        var missingNode = new MissingItemNode(ids[i], parentItem);
                        retVal.Add(missingNode);
                        continue;
                    }

                    var node = new RepositoryItemNode(item, parentItem, client);
                    IItemFormatter itemFormatter = ItemFormatPool.Instance.GetFormatterForType(item.ItemType);

                    // Non-null items without a formatter are skipped, whereas missing items always
                    // get a MissingItemNode.
                    if (itemFormatter != null)
                    {
                        if (addPlaceholders)
                        {
                            if (itemFormatter.GetReferencedTypes(item.ItemType).Length > 0)
                            {
                                node.Children.Add(new PlaceholderNode(node));
                            }
                        }
                        retVal.Add(node);
                    }

                }
            }

            return retVal;
        }



        /// <summary>
        /// Lists all direct relationship targets of rootId, with no type filter, grouped under one
        /// TypeNode per item type.
        /// </summary>
        public Collection<Node> GetNodesForDirectChildren(IdentifierTriple rootId, Node parentItem, bool addPlaceholders)
        {
            var retVal = new Collection<Node>();

            var facet = new GraphSearchFacet();
            facet.TargetItem = rootId;
            facet.UseDistinctTargetItem = true;

            var rrs = client.GetRelationshipBySubject(facet);

            var ids = rrs.ToIdentifierCollection();

            var results = client.GetRepositoryItemDescriptions(ids);

            if (results != null)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    var item = results[i];

                    if (item == null)
                    {
                        var missingNode = new MissingItemNode(ids[i], parentItem);
                        retVal.Add(missingNode);
                        continue;
                    }

                    var node = new RepositoryItemNode(item, parentItem, client);
                    IItemFormatter itemFormatter = ItemFormatPool.Instance.GetFormatterForType(item.ItemType);

                    if (itemFormatter != null)
                    {

                        // Unlike FindItems, every formatted item gets a placeholder when one is
                        // requested, whether or not its type references other types.
                        if (addPlaceholders)
                        {
                            node.Children.Add(new PlaceholderNode(node));
                        }

                        retVal.Add(node);
                    }

                }
            }

            //context node types
            var nodesGrouped = from x in retVal group x by x.ItemType;
            // The flat list is replaced. Each group becomes a TypeNode under parentItem, and its
            // nodes, MissingItemNodes included, are moved under it by resetting Parent. Groups
            // keep the order in which their type was first seen.
            retVal = new Collection<Node>();

            foreach (var group in nodesGrouped)
            {
                var typeNode = new TypeNode(group.Key, parentItem, false);
                retVal.Add(typeNode);

                foreach (var node in group)
                {
                    node.Parent = typeNode;
                    typeNode.Children.Add(node);
                } //end nodes

                typeNode.UpdateDisplayedChildren();
            } //end grouping



            return retVal;
        }

        /// <summary>
        /// Searches one type without the version and label settings FindItems applies, then loads
        /// each result with a separate GetItem call, so there is one extra client call per result.
        /// </summary>
        public Collection<IVersionable> GetItems(Guid type)
        {
            var facet = new SearchFacet();
            facet.ItemTypes.Add(type);

            var response = client.Search(facet);

            var retVal = new Collection<IVersionable>();

            foreach (var result in response.Results)
            {
                var item = GetItem(result.CompositeId);
                retVal.Add(item);
            }

            return retVal;
        }

        /// <summary>
        /// Finds items that reference targetId through ResourceReference by reverse traversal,
        /// optionally limited to targetTypes, and keeps only the highest version of each
        /// referencing item.
        /// </summary>
        public Collection<IVersionableProvider> GetReferencingItems(IdentifierTriple targetId, List<Guid> targetTypes = null)
        {
            var sfacet = new SetSearchFacet();
            sfacet.ReverseTraversal = true;
            if (targetTypes != null)
            {
                foreach (var t in targetTypes)
                {
                    sfacet.ItemTypes.Add(t);
                }
            }
            sfacet.Predicate = RelationshipPredicates.ResourceReference;
            var srrs = client.SearchTypedSet(targetId, sfacet);

            var sttids = srrs.ToIdentifierCollection();
            var slgroups = from x in sttids group x by x.Identifier;

            var coll = new Collection<IdentifierTriple>();
            foreach (var sg in slgroups)
            {
                // For example, ids (A,1), (A,3), (B,2) give (A,3) and (B,2).
                long v = sg.Max(x => x.Version);
                coll.Add(sg.Where(x => x.Version == v).FirstOrDefault());
            }

            // Null descriptions are dropped and the rest are ordered by item type before being
            // wrapped.
            var ritems = from x in client.GetRepositoryItemDescriptions(coll)
                        where x != null
                        orderby x.ItemType
                        select x;

            return GetNodesFromDescriptions(ritems.ToList());
        }

        public TypedAdjacencyMatrix GetRelationshipMatrix(IdentifierTriple targetId)
        {
            var retVal = client.GetTypedRelationships(targetId);

            return retVal;
        }

        public Collection<IVersionable> GetItems(SearchFacet facet)
        {
            var searchResults = client.Search(facet);

            var results = from x in searchResults.Results select x.CompositeId;

            // Loads all search hits in one batch call, with child items returned.
            return client.GetItems(new Collection<IdentifierTriple>(results.ToList()), ChildReferenceProcessing.ReturnChildItems);

        }

        public IVersionable GetItem(IdentifierTriple id)
        {
            return client.GetItem(id, ChildReferenceProcessing.ReturnChildItems | ChildReferenceProcessing.ReturnLimitedChildItems);
        }

        /// <summary>
        /// The nodes have no parent; the raw response is handed back through searchResponse, so
        /// callers also get its other data.
        /// </summary>
        public Collection<Node> Search(SearchFacet facet, out SearchResponse searchResponse)
        {
            var retVal = new Collection<Node>();

            var response = client.Search(facet);

            searchResponse = response;

            foreach (var item in response.Results)
            {
                var node = new RepositoryItemNode(item, null, client);
                retVal.Add(node);


            }

            return retVal;
        }


        public Collection<IVersionableProvider> GetHistory(Guid identifier, string agency)
        {

            // Without a client no history is requested, and an empty collection is returned.
            if (client == null)
            {
                return new Collection<IVersionableProvider>();
            }

            var response = client.GetVersionHistory(identifier, agency);

            return GetNodesFromDescriptions(response);

        }

        /// <summary>
        /// Each description gets its own new RepositoryNode parent using ModernNavigationLabels, so
        /// these nodes share no existing tree. Null entries are skipped.
        /// </summary>
        private Collection<IVersionableProvider> GetNodesFromDescriptions(System.Collections.Generic.IList<RepositoryItemMetadata> descriptions)
        {
            var retVal = new Collection<IVersionableProvider>();

            foreach (var item in descriptions)
            {
                if (item != null)
                {
                    var nLabels = new Ixvoria.Renbetra.Navigator.Modes.ModernNavigationLabels();

                    var rNode = new RepositoryNode(client, null, nLabels);
                    var node = new RepositoryItemNode(item, rNode, client);
                    retVal.Add(node);
                }
            }

            return retVal;
        }
    }



}
