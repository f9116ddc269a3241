// Part of the stand-in for the DDI repository server (see Program.cs): the repository held in
// memory. Items are kept as registered; their DDI text is read with the model's item formatters to
// find their children (the relationships), their labels (descriptions) and their texts (search).
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace RepositoryServer;

public class RepositoryStore
{
    private sealed class StoredItem
    {
        public RepositoryItem Item;
        public IVersionable Parsed;
        public readonly HashSet<string> Tags = new(StringComparer.OrdinalIgnoreCase);
        public IEnumerable<IVersionable> Children => Parsed?.GetChildren().Where(x => x != null) ?? Enumerable.Empty<IVersionable>();
    }

    private readonly Dictionary<IdentifierTriple, StoredItem> items = new();
    private readonly List<UserComment> comments = new();
    private readonly Dictionary<string, RepositorySetting> settings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> agencies = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, (RepositoryTransaction Transaction, List<RepositoryItem> Items)> transactions = new();
    private long lastTransactionId;

    // Items

    public Collection<RepositoryConflict> Register(IEnumerable<RepositoryItem> newItems, long transactionId = 0)
    {
        var conflicts = new Collection<RepositoryConflict>();
        foreach (RepositoryItem item in newItems)
        {
            if (items.ContainsKey(item.CompositeId))
            {
                conflicts.Add(new RepositoryConflict("Conflict", "The repository already holds " + item.CompositeId, item.CompositeId));
                continue;
            }
            item.TransactionId = transactionId;
            item.VersionCreationType = RepositoryItemCommitType.UserSubmitted;
            IVersionable parsed = ItemFormatPool.Instance.GetItem(item.ItemType, item.Item, item.Notes, new ItemCache(), item.ItemFormat);
            items[item.CompositeId] = new StoredItem { Item = item, Parsed = parsed };
        }
        return conflicts;
    }

    public RepositoryItem Get(IdentifierTriple id) => items.GetValueOrDefault(id)?.Item;

    public RepositoryItem GetLatest(Guid id, string agency) => Versions(id, agency).LastOrDefault()?.Item;

    public long LatestVersion(Guid id, string agency) => GetLatest(id, agency)?.Version ?? 0;

    public long LatestVersionOfTag(Guid id, string agency, string tag)
        => Versions(id, agency).LastOrDefault(x => x.Tags.Contains(tag))?.Item.Version ?? 0;

    public Collection<IdentifierTriple> VersionIds(Guid id, string agency)
        => new(Versions(id, agency).Select(x => x.Item.CompositeId).ToList());

    public Collection<RepositoryItemMetadata> History(Guid id, string agency)
        => new(Versions(id, agency).Reverse().Select(Describe).ToList());

    public RepositoryItemMetadata Description(IdentifierTriple id) => items.TryGetValue(id, out var stored) ? Describe(stored) : null;

    public Collection<ItemExistenceResult> Exists(IEnumerable<IdentifierTriple> ids)
        => new(ids.Select(id => new ItemExistenceResult { Identifier = id, Exists = items.ContainsKey(id), IsDeprecated = Get(id)?.IsDeprecated ?? false }).ToList());

    public void SetDeprecated(IEnumerable<IdentifierTriple> ids, bool state, bool allVersions)
    {
        foreach (IdentifierTriple id in ids)
        {
            var targets = allVersions ? Versions(id.Identifier, id.AgencyId) : items.TryGetValue(id, out var one) ? new[] { one } : Array.Empty<StoredItem>();
            foreach (StoredItem stored in targets)
            {
                stored.Item.IsDeprecated = state;
            }
        }
    }

    /// <summary>
    /// Removes the items, the sets under the set roots and the items of the transactions. An item
    /// that another item outside the removal still references is reported, and then, by the delete
    /// type, stops the whole removal (Warn), is kept (Skip) or is deprecated instead (Deprecate).
    /// </summary>
    public DeleteResult Delete(DeleteType deleteType, IEnumerable<IdentifierTriple> ids, IEnumerable<IdentifierTriple> setRoots, IEnumerable<long> transactionIds)
    {
        var targets = new HashSet<IdentifierTriple>(ids.Where(items.ContainsKey));
        foreach (IdentifierTriple root in setRoots)
        {
            targets.UnionWith(Set(root));
        }
        foreach (long transactionId in transactionIds)
        {
            targets.UnionWith(items.Values.Where(x => x.Item.TransactionId == transactionId).Select(x => x.Item.CompositeId));
        }

        var result = new DeleteResult { DeleteType = deleteType };
        foreach (IdentifierTriple target in targets)
        {
            var parents = items.Values.Where(x => !targets.Contains(x.Item.CompositeId) && x.Children.Any(c => c.CompositeId == target)).Select(x => x.Item.CompositeId).ToList();
            if (parents.Count > 0)
            {
                result.Referenced[target] = new Collection<IdentifierTriple>(parents);
            }
        }
        if (deleteType == DeleteType.Warn && result.Referenced.Count > 0)
        {
            return result;
        }

        foreach (IdentifierTriple target in targets)
        {
            if (result.Referenced.ContainsKey(target))
            {
                if (deleteType == DeleteType.Deprecate)
                {
                    items[target].Item.IsDeprecated = true;
                }
                continue;
            }
            result.DeletedCounts.ItemTag += items[target].Tags.Count;
            result.DeletedCounts.UserComment += comments.RemoveAll(c => c.Identifier == target.Identifier && c.AgencyId == target.AgencyId && c.Version == target.Version);
            items.Remove(target);
            result.DeletedCounts.Item++;
        }
        return result;
    }

    // Relationships and sets

    /// <summary>The items that the target references (by subject) or that reference it (by object), of the given types.</summary>
    public Collection<TypedIdTriple> Related(GraphSearchFacet facet, bool bySubject)
    {
        IEnumerable<TypedIdTriple> found = bySubject
            ? (items.TryGetValue(facet.TargetItem, out var subject) ? subject.Children.Select(c => new TypedIdTriple(c.CompositeId, c.ItemType)) : Enumerable.Empty<TypedIdTriple>())
            : items.Values.Where(x => x.Children.Any(c => c.CompositeId == facet.TargetItem)).Select(x => new TypedIdTriple(x.Item.CompositeId, x.Item.ItemType));
        return new(found.Where(x => facet.ItemTypes.Count == 0 || facet.ItemTypes.Contains(x.ItemType)).Distinct().ToList());
    }

    /// <summary>The descriptions in the order asked, null for an item the repository lacks.</summary>
    public Collection<RepositoryItemMetadata> Descriptions(IEnumerable<IdentifierTriple> ids)
        => new(ids.Select(Description).ToList());

    /// <summary>The root and every stored item reachable from it through references (or, reversed, that reach it).</summary>
    public List<IdentifierTriple> Set(IdentifierTriple root, bool reverse = false, Func<IdentifierTriple, IdentifierTriple> resolve = null, ICollection<Guid> leafTypes = null)
    {
        resolve ??= x => x;
        var set = new List<IdentifierTriple>();
        var seen = new HashSet<IdentifierTriple>();
        var pending = new Queue<IdentifierTriple>();
        pending.Enqueue(resolve(root));
        while (pending.Count > 0)
        {
            IdentifierTriple id = pending.Dequeue();
            if (id == null || !seen.Add(id) || !items.TryGetValue(id, out var stored))
            {
                continue;
            }
            set.Add(id);
            if (set.Count > 1 && leafTypes != null && leafTypes.Contains(stored.Item.ItemType))
            {
                continue;
            }
            var next = reverse
                ? items.Values.Where(x => x.Children.Any(c => c.CompositeId == id)).Select(x => x.Item.CompositeId)
                : stored.Children.Select(c => resolve(c.CompositeId));
            foreach (IdentifierTriple n in next)
            {
                pending.Enqueue(n);
            }
        }
        return set;
    }

    public List<IdentifierTriple> LatestSet(IdentifierTriple root)
        => Set(root, resolve: id => GetLatest(id.Identifier, id.AgencyId)?.CompositeId);

    public Collection<TypedIdTriple> TypedSet(IdentifierTriple root, SetSearchFacet facet)
        => new(Set(root, facet.ReverseTraversal, leafTypes: facet.LeafItemTypes)
            .Select(id => new TypedIdTriple(id, items[id].Item.ItemType))
            .Where(x => facet.ItemTypes.Count == 0 || facet.ItemTypes.Contains(x.ItemType)).ToList());

    public TypedAdjacencyMatrix TypedRelationships(IEnumerable<IdentifierTriple> roots, RelationshipFacet facet)
    {
        var matrix = new TypedAdjacencyMatrix { ReverseTraversal = facet.ReverseTraversal };
        var edges = new HashSet<(IdentifierTriple, IdentifierTriple)>();
        foreach (IdentifierTriple root in roots)
        {
            matrix.Roots.Add(root);
            foreach (IdentifierTriple id in Set(root, facet.ReverseTraversal))
            {
                StoredItem stored = items[id];
                var related = facet.ReverseTraversal
                    ? items.Values.Where(x => x.Children.Any(c => c.CompositeId == id)).Select(x => (Subject: new TypedIdTriple(x.Item.CompositeId, x.Item.ItemType), Object: new TypedIdTriple(id, stored.Item.ItemType)))
                    : stored.Children.Select(c => (Subject: new TypedIdTriple(id, stored.Item.ItemType), Object: new TypedIdTriple(c.CompositeId, c.ItemType)));
                foreach (var edge in related.Where(e => edges.Add((e.Subject.CompositeId, e.Object.CompositeId))))
                {
                    matrix.Edges.Add(new TypedRelationship { Subject = edge.Subject, Object = edge.Object });
                }
            }
        }
        return matrix;
    }

    public AdjacencyMatrix Relationships(IEnumerable<IdentifierTriple> roots, RelationshipFacet facet)
    {
        var typed = TypedRelationships(roots, facet);
        var matrix = new AdjacencyMatrix();
        foreach (IdentifierTriple root in typed.Roots)
        {
            matrix.Roots.Add(root);
        }
        foreach (TypedRelationship edge in typed.Edges)
        {
            matrix.Edges.Add(new Relationship { Subject = edge.Subject.CompositeId, Object = edge.Object.CompositeId });
        }
        return matrix;
    }

    // Search

    /// <summary>
    /// Items whose texts hold every search term (any text when there is none), of the asked types,
    /// agencies and tags, the latest versions only if asked, deprecated ones only if asked.
    /// </summary>
    public SearchResponse Search(SearchFacet facet)
    {
        var terms = facet.SearchTerms.Where(t => !string.IsNullOrWhiteSpace(t) && t.Trim() != "*").Select(t => t.Trim()).ToList();
        var found = new List<StoredItem>();
        foreach (StoredItem stored in items.Values)
        {
            RepositoryItem item = stored.Item;
            if ((item.IsDeprecated && !facet.SearchDepricatedItems)
                || (facet.ItemTypes.Count > 0 && !facet.ItemTypes.Contains(item.ItemType))
                || (facet.AgencyIds.Count > 0 && !facet.AgencyIds.Contains(item.AgencyId, StringComparer.OrdinalIgnoreCase))
                || (facet.Tags.Count > 0 && !facet.Tags.Any(stored.Tags.Contains))
                || (facet.SearchLatestVersion && GetLatest(item.Identifier, item.AgencyId) != item))
            {
                continue;
            }
            if (terms.Count > 0)
            {
                var texts = stored.Parsed == null ? new List<string>() : ItemFormatPool.Instance.GetTextExtract(stored.Parsed)
                    .Where(x => facet.SearchTargets.Count == 0 || facet.SearchTargets.Contains((DdiStringType)x.StringType))
                    .Where(x => facet.Cultures.Count == 0 || x.Culture == "invariant" || facet.Cultures.Contains(x.Culture, StringComparer.OrdinalIgnoreCase))
                    .Select(x => x.Text ?? string.Empty).ToList();
                if (!terms.All(term => texts.Any(text => facet.UsePrefixSearch
                        ? text.Split(' ').Any(word => word.StartsWith(term, StringComparison.OrdinalIgnoreCase))
                        : text.Contains(term, StringComparison.OrdinalIgnoreCase))))
                {
                    continue;
                }
            }
            found.Add(stored);
        }

        var results = found.Select(x => ToSearchResult(x, facet.ReturnIdentifiersOnly)).ToList();
        results = facet.ResultOrdering switch
        {
            SearchResultOrdering.Alphabetical => results.OrderBy(x => x.DisplayLabel, StringComparer.CurrentCultureIgnoreCase).ToList(),
            SearchResultOrdering.ItemType => results.OrderBy(x => x.ItemType).ThenBy(x => x.DisplayLabel, StringComparer.CurrentCultureIgnoreCase).ToList(),
            SearchResultOrdering.VersionDate => results.OrderByDescending(x => x.VersionDate).ToList(),
            _ => results
        };
        var page = results.Skip(facet.ResultOffset).Take(facet.MaxResults > 0 ? facet.MaxResults : int.MaxValue).ToList();
        return new SearchResponse
        {
            Results = new Collection<SearchResult>(page),
            TotalResults = results.Count,
            ReturnedResults = page.Count,
            NextResult = facet.ResultOffset + page.Count < results.Count ? facet.ResultOffset + page.Count : null
        };
    }

    // Tags, comments, settings, agencies

    public bool Tag(IdentifierTriple id, string name, bool add)
    {
        if (!items.TryGetValue(id, out var stored))
        {
            return false;
        }
        if (add) stored.Tags.Add(name); else stored.Tags.Remove(name);
        return true;
    }

    public Collection<string> Tags(IdentifierTriple id) => items.TryGetValue(id, out var stored) ? new(stored.Tags.OrderBy(x => x).ToList()) : null;

    public void Comment(IdentifierTriple id, string user, string text)
        => comments.Add(new UserComment { Identifier = id.Identifier, AgencyId = id.AgencyId, Version = id.Version, Username = user, Comment = text, CommentTime = DateTime.UtcNow });

    public Collection<UserComment> Comments(Func<UserComment, bool> match) => new(comments.Where(match).ToList());

    public RepositorySetting Setting(string name) => settings.GetValueOrDefault(name);

    public Collection<RepositorySetting> Settings() => new(settings.Values.OrderBy(x => x.SettingName).ToList());

    public void SetSetting(RepositorySetting setting) => settings[setting.SettingName] = setting;

    public void RemoveSetting(string name) => settings.Remove(name);

    public void SetAgency(string agency, string name)
    {
        if (name == null) agencies.Remove(agency); else agencies[agency] = name;
    }

    public RepositoryInfo Info() => new() { Repositories = new Dictionary<string, string>(agencies), CanRead = true, CanWrite = true };

    // Transactions

    public RepositoryTransaction CreateTransaction(string user)
    {
        var transaction = new RepositoryTransaction
        {
            TransactionId = ++lastTransactionId,
            PersistentId = Guid.NewGuid(),
            Created = DateTime.UtcNow,
            Modified = DateTime.UtcNow,
            Status = RepositoryTransactionStatus.Active,
            Username = user
        };
        transactions[transaction.TransactionId] = (transaction, new List<RepositoryItem>());
        return transaction;
    }

    public RepositoryTransaction AddToTransaction(long transactionId, IEnumerable<RepositoryItem> newItems)
    {
        var (transaction, pending) = ActiveTransaction(transactionId);
        pending.AddRange(newItems);
        transaction.ItemCount = pending.Count;
        transaction.Modified = DateTime.UtcNow;
        return transaction;
    }

    /// <summary>Stores the items of the transaction; an item the repository already holds is not processed.</summary>
    public RepositoryTransactionResult Commit(RepositoryTransactionCommitOptions options)
    {
        var (transaction, pending) = ActiveTransaction(options.TransactionId);
        var conflicts = Register(pending, transaction.TransactionId).Select(x => x.CompositeId).ToHashSet();
        transaction.TransactionType = options.TransactionType;
        transaction.Status = RepositoryTransactionStatus.Committed;
        transaction.Modified = DateTime.UtcNow;
        var result = new RepositoryTransactionResult { Transaction = transaction };
        foreach (RepositoryItem item in pending)
        {
            (conflicts.Contains(item.CompositeId) ? result.NotProcessed : result.UserCommitted).Add(item.CompositeId);
        }
        return result;
    }

    public RepositoryTransaction Cancel(long transactionId)
    {
        var (transaction, _) = ActiveTransaction(transactionId);
        transaction.Status = RepositoryTransactionStatus.Canceled;
        transaction.Modified = DateTime.UtcNow;
        return transaction;
    }

    public Collection<RepositoryItem> TransactionItems(long transactionId)
        => transactions.TryGetValue(transactionId, out var entry) ? new(entry.Items) : null;

    public Collection<RepositoryTransaction> Transactions(IEnumerable<long> ids)
        => new(ids.Where(transactions.ContainsKey).Select(id => transactions[id].Transaction).ToList());

    public Collection<RepositoryTransaction> ListTransactions(RepositoryTransactionListOptions options)
    {
        var all = transactions.Values.Select(x => x.Transaction);
        all = options.Descending
            ? all.Where(x => options.StartingTransactionId == null || x.TransactionId <= options.StartingTransactionId).OrderByDescending(x => x.TransactionId)
            : all.Where(x => options.StartingTransactionId == null || x.TransactionId >= options.StartingTransactionId).OrderBy(x => x.TransactionId);
        return new(all.Take(options.MaxResultSize ?? int.MaxValue).ToList());
    }

    private (RepositoryTransaction Transaction, List<RepositoryItem> Items) ActiveTransaction(long transactionId)
    {
        if (!transactions.TryGetValue(transactionId, out var entry) || entry.Transaction.Status != RepositoryTransactionStatus.Active)
        {
            throw new InvalidOperationException("No active transaction " + transactionId);
        }
        return entry;
    }

    // Helpers

    private IEnumerable<StoredItem> Versions(Guid id, string agency)
        => items.Values.Where(x => x.Item.Identifier == id && string.Equals(x.Item.AgencyId, agency, StringComparison.OrdinalIgnoreCase)).OrderBy(x => x.Item.Version);

    private static RepositoryItemMetadata Describe(StoredItem stored)
    {
        RepositoryItem item = stored.Item;
        var metadata = new RepositoryItemMetadata
        {
            CompositeId = item.CompositeId,
            ItemType = item.ItemType,
            VersionDate = item.VersionDate,
            VersionResponsibility = item.VersionResponsibility,
            VersionRationale = item.VersionRationale,
            IsPublished = item.IsPublished,
            IsDeprecated = item.IsDeprecated,
            Tags = new Collection<string>(stored.Tags.ToList())
        };
        CopyTexts(stored.Parsed, metadata.ItemName, metadata.Label, metadata.Description, metadata.Summary);
        return metadata;
    }

    private static SearchResult ToSearchResult(StoredItem stored, bool identifiersOnly)
    {
        RepositoryItem item = stored.Item;
        var result = new SearchResult
        {
            CompositeId = item.CompositeId,
            ItemType = item.ItemType,
            Item = identifiersOnly ? null : item.Item,
            ItemFormat = item.ItemFormat,
            Notes = item.Notes,
            VersionDate = item.VersionDate,
            VersionResponsibility = item.VersionResponsibility,
            VersionRationale = item.VersionRationale,
            IsPublished = item.IsPublished,
            IsDeprecated = item.IsDeprecated,
            TransactionId = item.TransactionId,
            Tags = new Collection<string>(stored.Tags.ToList())
        };
        CopyTexts(stored.Parsed, result.ItemName, result.Label, result.Description, result.Summary);
        return result;
    }

    private static void CopyTexts(IVersionable parsed, MultilingualString itemName, MultilingualString label, MultilingualString description, MultilingualString summary)
    {
        if (parsed is IDescribable describable)
        {
            itemName.Copy(describable.ItemName);
            label.Copy(describable.Label);
            description.Copy(describable.Description);
        }
        if (parsed is ISummaryText summaryText)
        {
            summary.Copy(summaryText.Summary);
        }
    }
}
