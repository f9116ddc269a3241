using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// This is a special implementation of VersionableVisitorBase which pre-populates
    /// the items that are available in the current set.
    /// </summary>
    public class SetPopulator : VersionableVisitorBase
    {
        /// <summary>
        /// All set lookups and item fetches go through this client during the visit.
        /// </summary>
        RepositoryClientBase client;
        Collection<IVersionable> missingItemsField = new Collection<IVersionable>();
        ItemCache cache = new ItemCache();
        /// <summary>
        /// Keyed by composite id. Each entry lists the distinct item instances seen with that id.
        /// </summary>
        Dictionary<IdentifierTriple, Collection<IVersionable>> visitedItems = new Dictionary<IdentifierTriple, Collection<IVersionable>>();
        /// <summary>
        /// Items fetched for the set, keyed by composite id, after the type filters have been
        /// applied.
        /// </summary>
        Dictionary<IdentifierTriple, RepositoryItem> items = new Dictionary<IdentifierTriple, RepositoryItem>();
        private Collection<IdentifierTriple> setIds;

        /// <summary>
        /// Constructor.
        /// </summary>
        public SetPopulator(RepositoryClientBase baseClient)
        {
            client = baseClient;
        }

        /// <summary>
        /// Any items that are missing from the set will added to this.
        /// </summary>
        public Collection<IVersionable> MissingItems
        {
            get
            {
                return this.missingItemsField;
            }
        }

        /// <summary>
        /// If non-null, this provides a list of item types that should be ignored during population. Useful if there are many items that we know will not be encountered in the visit.
        /// </summary>
        public Collection<Guid> IgnoreItemTypes { get; set; }

        /// <summary>
        /// If non-null, this provides a list of item types that should be considered during population. 
        /// 
        /// This is useful because when querying the server only item ids come back, and then they are fetched later. 
        /// If we only want to fetch certain types, this can provide a substantial performance improvement.
        /// 
        /// This doesn't cause other types to be deleted, incase there is a graph you don't want to walk.
        /// </summary>
        public Collection<Guid> AcceptedItemTypes { get; set; }

        /// <summary>
        /// In order to test updates, by default the current item in the triple is used.  If this is true, then the more
        /// recent items will be used instead.  This is helpful for upgrading migration scenarios.
        /// </summary>
        public bool UseLatest { get; set; }

        /// <summary>
        /// For every visted item items a collection of objects that visit the items is kept in this list.
        /// </summary>
        public Dictionary<IdentifierTriple, Collection<IVersionable>> VisitedItems
        {
            get
            {
                return this.visitedItems;
            }
        }

        /// <summary>
        /// Records that this item has been visited.
        /// </summary>
        /// <returns>
        /// true if this item has already been visited, otherwise false.
        /// </returns>
        bool HasVisitedItem(IVersionable item)
        {
            // A repeated instance reports true. A different instance with the same id is added to
            // the list and reports false.
            Collection<IVersionable> curVisitors = null;

            if (!visitedItems.ContainsKey(item.CompositeId))
            {
                curVisitors = new Collection<IVersionable>();
                visitedItems[item.CompositeId] = curVisitors;
            }
            else
            {
                curVisitors = visitedItems[item.CompositeId];
            }

            if (curVisitors.Contains(item))
            {
                return true;
            }
            else
            {
                curVisitors.Add(item);
            }
            return false;
        }

        /// <summary>
        /// Visits the specified item.
        /// </summary>
        public override void BeginVisitItem(IVersionable item)
        {
            // Get the set.
            if (depth.Count == 0)
            {
                // The set is fetched only while depth is empty, which means at the root item.
                // Deeper items reuse setIds and items.
                if (UseLatest)
                {
                    setIds = client.GetLatestSet(item.CompositeId);
                }
                else
                {
                    SetSearchFacet facet = null;
                    // The ignored types go into LeafItemTypes, so the server can treat them as
                    // leaves and not expand them.
                    if (IgnoreItemTypes != null && IgnoreItemTypes.Count > 0)
                    {
                        facet = new SetSearchFacet();
                        facet.LeafItemTypes.Merge(IgnoreItemTypes);
                    }
                    if (AcceptedItemTypes != null && AcceptedItemTypes.Count > 0)
                    {
                        if (facet == null) facet = new SetSearchFacet();
                        facet.ItemTypes.Merge(AcceptedItemTypes);
                    }

                    if (facet != null)
                    {
                        Collection<TypedIdTriple> result = client.SearchTypedSet(item.CompositeId, facet);
                        // The type filters are applied again to the server result, so only the
                        // accepted types stay in setIds.
                        if (IgnoreItemTypes != null)
                        {
                            result = result.Where(x=> !IgnoreItemTypes.Contains(x.ItemType)).ToTypedIdentifierCollection();
                        }
                        if (AcceptedItemTypes != null)
                        {
                            result = result.Where(x=> AcceptedItemTypes.Contains(x.ItemType)).ToTypedIdentifierCollection();
                        }
                        setIds = result.ToIdentifierCollection();
                    }
                    else
                    {
                        setIds = client.GetSet(item.CompositeId);
                    }
                }

                // Fetch the set.
                Collection<RepositoryItem> fetchedItems = client.GetRepositoryItems(setIds);
                // Null entries are skipped, and so are entries the filters exclude. Those ids then
                // fall into MissingItems later.
                for (int i = 0; i < fetchedItems.Count; i++)
                {
                    RepositoryItem curItem = fetchedItems[i];
                    if (curItem == null) continue;
                    if (IgnoreItemTypes != null && IgnoreItemTypes.Contains(curItem.ItemType)) continue;
                    if (AcceptedItemTypes != null && !AcceptedItemTypes.Contains(curItem.ItemType)) continue;
                    items[curItem.CompositeId] = curItem;
                }

            }

            // This call comes after the root set is loaded and before the early returns, so depth
            // tracking happens on every visit, including repeats.
            base.BeginVisitItem(item);

            if (HasVisitedItem(item))
            {
                return;
            }

            if (item.IsPopulated)
            {
                return;
            }

            // Get the child items.
            try
            {
                PopulationResult result = new PopulationResult();

                // Cached before hydration so that references back to this item resolve to the same
                // instance.
                cache[item.CompositeId] = item;

                // Hydrate the child items.
                if (!items.TryGetValue(item.CompositeId, out RepositoryItem value))
                {
                    // The item is not in the fetched set: it was absent, null, or filtered out.
                    MissingItems.Add(item);
                    return;
                }

                IVersionable matchedItem = ItemFormatPool.Instance.GetItem(value.ItemType, value.Item, value.Notes, cache, value.ItemFormat);

                // If we are always using latest, check to see if the child object's version is different.  If so, swap it out.
                if (UseLatest)
                {
                    ChildItemCollection children = matchedItem.GetChildren();
                    for (int i = 0; i < children.Count; i++)
                    {
                        IVersionable child = children[i];
                        // Finds the set entry that is some version of this child. The first match
                        // wins.
                        IdentifierTriple matchedChild = setIds.Where(x=> x.VersionOf(child.CompositeId)).FirstOrDefault();
                        if (matchedChild != null && matchedChild.Version != child.Version)
                        {
                            // Reuses an instance already in the cache, so that the same id maps to
                            // a single object.
                            if (cache.TryGetItem(matchedChild, out IVersionable globalChild))
                            {
                                matchedItem.ReplaceChild(child.CompositeId, globalChild);
                            }
                            else
                            {
                                // Re-keys the child to the matched version in place. It must be
                                // removed under its old id before the id changes.
                                cache.Remove(child.CompositeId);
                                child.CompositeId = matchedChild;
                                cache[child.CompositeId] = child;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any failure during hydration records the item as missing instead of stopping the
                // visit.
                MissingItems.Add(item);
            }
        }
    }
}
