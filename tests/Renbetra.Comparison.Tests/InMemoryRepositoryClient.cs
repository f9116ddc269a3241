using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison.Tests;

/// <summary>
/// A repository held in memory, for handing ItemComparisonLoader a client in the tests: stores
/// registered items and answers item, batch and set requests from them.
/// </summary>
public class InMemoryRepositoryClient : RepositoryClientBase
{
    private readonly Dictionary<IdentifierTriple, RepositoryItem> items = new();

    public InMemoryRepositoryClient() : base(new RepositoryConnectionInfo())
    {
    }

    public override string Name => "memory";

    public override ClientType ClientType => ClientType.Local;

    public override Collection<RepositoryConflict> RegisterItems(Collection<RepositoryItem> newItems, CommitOptions options)
    {
        foreach (RepositoryItem item in newItems)
        {
            items[item.CompositeId] = item;
        }
        return new Collection<RepositoryConflict>();
    }

    public override RepositoryItem GetRepositoryItem(Guid id, string agency, long version)
        => items.GetValueOrDefault(new IdentifierTriple(id, version, agency));

    public override RepositoryItem GetLatestRepositoryItem(Guid id, string agency)
        => items.Values.Where(x => x.Identifier == id && x.AgencyId == agency).MaxBy(x => x.Version);

    public override Collection<RepositoryItem> GetRepositoryItems(Collection<IdentifierTriple> identifiers)
        => new Collection<RepositoryItem>(identifiers.Select(x => items.GetValueOrDefault(x)).ToList());

    /// <summary>
    /// The root and every item reachable through its children, read from the stored items.
    /// </summary>
    public override Collection<IdentifierTriple> GetSet(IdentifierTriple rootItem)
    {
        var set = new Collection<IdentifierTriple>();
        var pending = new Queue<IdentifierTriple>(new[] { rootItem });
        while (pending.Count > 0)
        {
            IdentifierTriple id = pending.Dequeue();
            if (set.Contains(id) || !items.TryGetValue(id, out RepositoryItem stored))
            {
                continue;
            }
            set.Add(id);
            IVersionable item = ItemFormatPool.Instance.GetItem(stored.ItemType, stored.Item, stored.Notes, new ItemCache(), stored.ItemFormat);
            foreach (IVersionable child in item.GetChildren())
            {
                pending.Enqueue(child.CompositeId);
            }
        }
        return set;
    }

    public override Task<RepositoryTransaction> AddItemsToTransactionAsync(RepositoryTransactionAddItemsRequest request) => throw new NotSupportedException();
    public override Task<RepositoryTransaction> CancelTransactionAsync(RepositoryTransactionCancelOptions options) => throw new NotSupportedException();
    public override Task<RepositoryTransactionResult> CommitTransactionAsync(RepositoryTransactionCommitOptions options) => throw new NotSupportedException();
    public override Task<RepositoryTransaction> CreateTransactionAsync() => throw new NotSupportedException();
    public override Task<Collection<RepositoryItem>> GetItemsInTransactionAsync(long transactionId) => throw new NotSupportedException();
    public override Task<Collection<RepositoryTransaction>> GetTransactionsAsync(Collection<long> transactionIds) => throw new NotSupportedException();
    public override Task<Collection<RepositoryTransaction>> ListTransactionsAsync(RepositoryTransactionListOptions options) => throw new NotSupportedException();
    public override void AddPermissions(RepositorySecurityContext context) => throw new NotSupportedException();
    public override void CreateComment(Guid identifier, string agency, long version, string comment) => throw new NotSupportedException();
    public override void CreateRepository(string agency, string name) => throw new NotSupportedException();
    public override void CreateTag(Guid id, string agency, long version, string name) => throw new NotSupportedException();
    public override void DeprecateAllItemVersions(Guid id, string agency) => throw new NotSupportedException();
    public override void DeprecateItem(Guid id, string agency, long version) => throw new NotSupportedException();
    public override Collection<UserComment> GetComments(Guid identifier, string agency) => throw new NotSupportedException();
    public override Collection<UserComment> GetCommentsCollection(Collection<IdentifierTriple> ids) => throw new NotSupportedException();
    public override Collection<RepositoryItem> GetLatestRepositoryItems(Collection<IdentifierTriple> identifiers) => throw new NotSupportedException();
    public override Collection<IdentifierTriple> GetLatestSet(IdentifierTriple rootItem) => throw new NotSupportedException();
    public override long GetLatestVersionNumber(Guid id, string agency) => throw new NotSupportedException();
    public override long GetLatestVersionNumberOfTag(Guid id, string agency, string tag) => throw new NotSupportedException();
    public override Collection<IdentifierTriple> GetLatestVersionNumbers(Collection<IdentifierTriple> identifiers) => throw new NotSupportedException();
    public override Task<Collection<ItemExistenceResult>> ItemExistsAsync(Collection<IdentifierTriple> identifiers) => throw new NotSupportedException();
    public override RepositorySecurityContext GetPermissions(Collection<IdentifierTriple> identifiers, Collection<Guid> itemTypes) => throw new NotSupportedException();
    public override Collection<TypedIdTriple> GetRelationshipByObject(GraphSearchFacet facet) => throw new NotSupportedException();
    public override Collection<TypedIdTriple> GetRelationshipBySubject(GraphSearchFacet facet) => throw new NotSupportedException();
    public override AdjacencyMatrix GetRelationships(Collection<IdentifierTriple> rootItems, RelationshipFacet facet) => throw new NotSupportedException();
    public override RepositoryInfo GetRepositoryInfo() => throw new NotSupportedException();
    public override RepositoryStatistics GetRepositoryStatistics() => throw new NotSupportedException();
    public override Task<RepositoryItem> GetRepositoryItemAsync(Guid id, string agency, long version, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override Task<RepositoryItem> GetLatestRepositoryItemAsync(Guid id, string agency, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override RepositoryItemMetadata GetRepositoryItemDescription(Guid id, string agency, long version) => throw new NotSupportedException();
    public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptions(Collection<IdentifierTriple> identifiers) => throw new NotSupportedException();
    public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsByObject(GraphSearchFacet facet) => throw new NotSupportedException();
    public override Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsBySubject(GraphSearchFacet facet) => throw new NotSupportedException();
    public override Task<Collection<RepositoryItem>> GetRepositoryItemsAsync(Collection<IdentifierTriple> identifiers, CancellationToken cancellationToken) => throw new NotSupportedException();
    public override RepositorySetting GetRepositorySetting(string settingName) => throw new NotSupportedException();
    public override Collection<RepositorySetting> GetRepositorySettings() => throw new NotSupportedException();
    public override Collection<string> GetTags(Guid id, string agency, long version) => throw new NotSupportedException();
    public override TypedAdjacencyMatrix GetTypedRelationships(Collection<IdentifierTriple> rootItems, RelationshipFacet facet) => throw new NotSupportedException();
    public override Collection<RepositoryItemMetadata> GetVersionHistory(Guid id, string agency) => throw new NotSupportedException();
    public override Collection<IdentifierTriple> GetVersions(Guid id, string agency) => throw new NotSupportedException();
    public override void LogEvent(LoggedEvent loggedEvent) => throw new NotSupportedException();
    public override void RegisterItem(RepositoryItem item, CommitOptions options) => throw new NotSupportedException();
    public override void RemovePermissions(Collection<long> permissionIds) => throw new NotSupportedException();
    public override void RemoveRepository(string agency) => throw new NotSupportedException();
    public override void RemoveRepositorySetting(string settingName) => throw new NotSupportedException();
    public override void RemoveTag(Guid id, string agency, long version, string name) => throw new NotSupportedException();
    public override void RestoreAllItemVersions(Guid id, string agency) => throw new NotSupportedException();
    public override void RestoreItem(Guid id, string agency, long version) => throw new NotSupportedException();
    public override SearchResponse Search(SearchFacet facet) => throw new NotSupportedException();
    public override Task<AdvancedSearchResponse> AdvancedSearchAsync(global::Renbetra.Repository.Api.Requests.V1.AdvancedSearchRequest facet) => throw new NotSupportedException();
    public override Collection<TypedIdTriple> SearchTypedSet(IdentifierTriple rootItem, SetSearchFacet facet) => throw new NotSupportedException();
    public override void SetRepositorySetting(RepositorySetting setting) => throw new NotSupportedException();
    public override void UpdateDeprecatedState(Collection<IdentifierTriple> ids, bool deprecatedState, bool applyToAllVersions) => throw new NotSupportedException();
    public override Task<Collection<Target>> GetWorkflowReplicationTargetsAsync() => throw new NotSupportedException();
    public override Task RequestReplicationAsync(IdentifierTriple rootItem, string repositoryId, string requesterEmail) => throw new NotSupportedException();
    public override Task RequestReplicationAsync(IdentifierTriple rootItem, string repositoryId, string requesterEmail, DateTime? scheduledReplicationTime) => throw new NotSupportedException();
    public override Task<DeleteResult> DeleteItemsAsync(DeleteItems deleteItems) => throw new NotSupportedException();
}
