/*
 * Visits a graph of versionable items and asks the repository client to fill in each item that is
 * not yet populated. Each non-null item first goes through the base visitor. It is then filtered
 * by type and skipped if already visited or already populated; otherwise it is populated using a
 * cache shared across the whole visit. Children the client could not find are gathered in
 * UnfoundChildren, and items whose population throws are gathered in MissingItems.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

public class GraphPopulator : VersionableVisitorBase
{
    private RepositoryClientBase client;

    private Collection<Guid> typesToPopulateField = new Collection<Guid>();

    private Collection<IVersionable> missingItemsField = new Collection<IVersionable>();

    public Collection<IVersionable> MissingItems
    {
        get { return missingItemsField; }
    }

    public List<UnfoundChild> UnfoundChildren { get; set; }

    /// <summary>
    /// One cache for the populator's lifetime, handed to every PopulateItem call.
    /// </summary>
    private ItemCache cache = new ItemCache();

    /// <summary>
    /// An empty list means every type is populated; adding type Guids restricts population to those
    /// types.
    /// </summary>
    public Collection<Guid> TypesToPopulate
    {
        get { return typesToPopulateField; }
    }

    public ChildReferenceProcessing ChildProcessing { get; set; }

    public GraphPopulator(RepositoryClientBase baseClient)
    {
        UnfoundChildren = new List<UnfoundChild>();
        this.client = baseClient;
        ChildProcessing = ChildReferenceProcessing.Populate;
    }

    public bool ShouldPopulateType(Guid type)
    {
        if (TypesToPopulate.Count == 0 || TypesToPopulate.Contains(type))
        {
            return true;
        }

        return false;
    }

    private Dictionary<IdentifierTriple, Collection<IVersionable>> visitedItems = new Dictionary<IdentifierTriple, Collection<IVersionable>>();

    public Dictionary<IdentifierTriple, Collection<IVersionable>> VisitedItems
    {
        get
        {
            return visitedItems;
        }
    }
    /// <summary>
    /// Records the item as a side effect: the first call for an item adds it under its composite id
    /// and returns false, and later calls return true. Several distinct objects may share one id,
    /// and each one is checked by the collection's equality.
    /// </summary>
    private bool HasVisitedItem(IVersionable item)
    {
        Collection<IVersionable> itemList = null;

        if (!visitedItems.ContainsKey(item.CompositeId))
        {
            visitedItems[item.CompositeId] = itemList = new Collection<IVersionable>();
        }
        else
        {
            itemList = visitedItems[item.CompositeId];
        }

        if (itemList.Contains(item))
        {
            return true;
        }
        else
        {
            itemList.Add(item);
            return false;
        }
    }

    public override void BeginVisitItem(IVersionable item)
    {
        if (item == null)
        {
            return;
        }

        var treeDepth = depth.Count;
        base.BeginVisitItem(item);

        // The type filter runs before the visited check, so items of skipped types are never
        // recorded in VisitedItems.
        if (!ShouldPopulateType(item.ItemType))
        {
            return;
        }

        if (HasVisitedItem(item))
        {
            return;
        }

        if (item.IsPopulated)
        {
            return;
        }

        try
        {
            var results = client.PopulateItem(item, false, cache, ChildProcessing);
            foreach (UnfoundChild child in results.UnfoundChildren)
            {
                UnfoundChildren.Add(child);
            }

        }
        catch (Exception)
        {
            // Any exception is swallowed and the item is noted here instead, so one failing item
            // does not end the visit.
            MissingItems.Add(item);
        }
    }
}
