using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// A client of a repository of versioned items. A subclass supplies the transport (the
    /// abstract operations); this class turns stored items into objects and loads their children.
    /// </summary>
    public abstract class RepositoryClientBase
    {
        /// <summary>
        /// Identifiers asked for in one request by BatchGetRepositoryItems.
        /// </summary>
        public const int BatchSize = 500;

        private RepositoryConnectionInfo connectionInfo;

        protected RepositoryClientBase(RepositoryConnectionInfo connectionInfo)
        {
            ConnectionInfo = connectionInfo;
        }

        /// <summary>
        /// Raised when ConnectionInfo is replaced or one of its properties changes.
        /// </summary>
        public event EventHandler ConnectionInfoChanged;

        public RepositoryConnectionInfo ConnectionInfo
        {
            get { return connectionInfo; }
            set
            {
                if (ReferenceEquals(connectionInfo, value))
                {
                    return;
                }
                if (connectionInfo != null)
                {
                    connectionInfo.PropertyChanged -= ConnectionInfo_PropertyChanged;
                }
                connectionInfo = value;
                if (connectionInfo != null)
                {
                    connectionInfo.PropertyChanged += ConnectionInfo_PropertyChanged;
                }
                ConnectionInfoChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public abstract string Name { get; }

        public abstract ClientType ClientType { get; }

        /// <summary>
        /// Gets an item by its identifier and resolves its children as <paramref name="processing"/> asks.
        /// </summary>
        public IVersionable GetItem(IdentifierTriple id, ChildReferenceProcessing processing)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            return GetItem(id.Identifier, id.AgencyId, id.Version, false, processing);
        }

        public IVersionable GetItem(Guid identifier, string agencyId, long version, ChildReferenceProcessing processing)
        {
            return GetItem(identifier, agencyId, version, false, processing);
        }

        /// <summary>
        /// Gets an item; with <paramref name="useLatest"/> the latest version is taken instead of
        /// <paramref name="version"/>. Returns null when the repository does not hold the item.
        /// </summary>
        public IVersionable GetItem(Guid identifier, string agencyId, long version, bool useLatest, ChildReferenceProcessing processing)
        {
            RepositoryItem repositoryItem = useLatest
                ? GetLatestRepositoryItem(identifier, agencyId)
                : GetRepositoryItem(identifier, agencyId, version);
            if (repositoryItem == null)
            {
                return null;
            }
            var cache = new ItemCache();
            IVersionable item = ToVersionable(repositoryItem, cache);
            ProcessChildren(item, cache, processing);
            return item;
        }

        /// <summary>
        /// Gets the latest version of an item, or null when the repository does not hold it.
        /// </summary>
        public IVersionable GetLatestItem(Guid identifier, string agencyId, ChildReferenceProcessing processing)
        {
            return GetItem(identifier, agencyId, 0, true, processing);
        }

        /// <summary>
        /// Gets the items the repository holds for <paramref name="identifiers"/>, sharing one
        /// instance per identifier among them and their children.
        /// </summary>
        public Collection<IVersionable> GetItems(Collection<IdentifierTriple> identifiers, ChildReferenceProcessing processing)
        {
            var cache = new ItemCache();
            var items = new Collection<IVersionable>();
            foreach (RepositoryItem repositoryItem in BatchGetRepositoryItems(identifiers))
            {
                if (repositoryItem != null)
                {
                    items.Add(ToVersionable(repositoryItem, cache));
                }
            }
            foreach (IVersionable item in items)
            {
                ProcessChildren(item, cache, processing);
            }
            return items;
        }

        /// <summary>
        /// Gets stored items in requests of at most BatchSize identifiers.
        /// </summary>
        public Collection<RepositoryItem> BatchGetRepositoryItems(Collection<IdentifierTriple> identifiers)
        {
            var result = new Collection<RepositoryItem>();
            if (identifiers == null)
            {
                return result;
            }
            foreach (var chunk in identifiers.ToChunks(BatchSize))
            {
                result.Merge(GetRepositoryItems(new Collection<IdentifierTriple>(chunk.ToList())));
            }
            return result;
        }

        /// <summary>
        /// Fills an unpopulated item in place from its stored version (the latest one with
        /// <paramref name="useLatest"/>), then resolves its children as <paramref name="processing"/>
        /// asks. Children that cannot be loaded are reported, not thrown.
        /// </summary>
        public PopulationResult PopulateItem(IVersionable item, bool useLatest, ItemCache cache = null, ChildReferenceProcessing processing = ChildReferenceProcessing.Instantiate)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            cache = cache ?? new ItemCache();
            if (!item.IsPopulated)
            {
                RepositoryItem repositoryItem = useLatest
                    ? GetLatestRepositoryItem(item.Identifier, item.AgencyId)
                    : GetRepositoryItem(item.Identifier, item.AgencyId, item.Version);
                Fill(item, repositoryItem, cache);
            }
            return ProcessChildren(item, cache, processing);
        }

        /// <summary>
        /// PopulateItem of the stored version, fetched without blocking.
        /// </summary>
        public async Task<PopulationResult> PopulateItemAsync(IVersionable item, CancellationToken cancellationToken)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var cache = new ItemCache();
            if (!item.IsPopulated)
            {
                RepositoryItem repositoryItem = await GetRepositoryItemAsync(item.Identifier, item.AgencyId, item.Version, cancellationToken).ConfigureAwait(false);
                Fill(item, repositoryItem, cache);
            }
            return ProcessChildren(item, cache, ChildReferenceProcessing.Instantiate);
        }

        public abstract Task<RepositoryTransaction> AddItemsToTransactionAsync(RepositoryTransactionAddItemsRequest request);

        public abstract Task<RepositoryTransaction> CancelTransactionAsync(RepositoryTransactionCancelOptions options);

        public abstract Task<RepositoryTransactionResult> CommitTransactionAsync(RepositoryTransactionCommitOptions options);

        public abstract Task<RepositoryTransaction> CreateTransactionAsync();

        public abstract Task<Collection<RepositoryItem>> GetItemsInTransactionAsync(long transactionId);

        public abstract Task<Collection<RepositoryTransaction>> GetTransactionsAsync(Collection<long> transactionIds);

        public abstract Task<Collection<RepositoryTransaction>> ListTransactionsAsync(RepositoryTransactionListOptions options);

        public abstract void AddPermissions(RepositorySecurityContext context);

        public abstract void CreateComment(Guid identifier, string agency, long version, string comment);

        public abstract void CreateRepository(string agency, string name);

        public abstract void CreateTag(Guid id, string agency, long version, string name);

        public abstract void DeprecateAllItemVersions(Guid id, string agency);

        public abstract void DeprecateItem(Guid id, string agency, long version);

        public abstract Collection<UserComment> GetComments(Guid identifier, string agency);

        public abstract Collection<UserComment> GetCommentsCollection(Collection<IdentifierTriple> ids);

        public abstract RepositoryItem GetLatestRepositoryItem(Guid id, string agency);

        public abstract Collection<RepositoryItem> GetLatestRepositoryItems(Collection<IdentifierTriple> identifiers);

        public abstract Collection<IdentifierTriple> GetLatestSet(IdentifierTriple rootItem);

        public abstract long GetLatestVersionNumber(Guid id, string agency);

        public abstract long GetLatestVersionNumberOfTag(Guid id, string agency, string tag);

        public abstract Collection<IdentifierTriple> GetLatestVersionNumbers(Collection<IdentifierTriple> identifiers);

        public abstract Task<Collection<ItemExistenceResult>> ItemExistsAsync(Collection<IdentifierTriple> identifiers);

        public abstract RepositorySecurityContext GetPermissions(Collection<IdentifierTriple> identifiers, Collection<Guid> itemTypes);

        public abstract Collection<TypedIdTriple> GetRelationshipByObject(GraphSearchFacet facet);

        public abstract Collection<TypedIdTriple> GetRelationshipBySubject(GraphSearchFacet facet);

        public abstract AdjacencyMatrix GetRelationships(Collection<IdentifierTriple> rootItems, RelationshipFacet facet);

        public abstract RepositoryInfo GetRepositoryInfo();

        public abstract RepositoryStatistics GetRepositoryStatistics();

        public abstract RepositoryItem GetRepositoryItem(Guid id, string agency, long version);

        public abstract Task<RepositoryItem> GetRepositoryItemAsync(Guid id, string agency, long version, CancellationToken cancellationToken);

        public abstract Task<RepositoryItem> GetLatestRepositoryItemAsync(Guid id, string agency, CancellationToken cancellationToken);

        public abstract RepositoryItemMetadata GetRepositoryItemDescription(Guid id, string agency, long version);

        public abstract Collection<RepositoryItemMetadata> GetRepositoryItemDescriptions(Collection<IdentifierTriple> identifiers);

        public abstract Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsByObject(GraphSearchFacet facet);

        public abstract Collection<RepositoryItemMetadata> GetRepositoryItemDescriptionsBySubject(GraphSearchFacet facet);

        public abstract Collection<RepositoryItem> GetRepositoryItems(Collection<IdentifierTriple> identifiers);

        public abstract Task<Collection<RepositoryItem>> GetRepositoryItemsAsync(Collection<IdentifierTriple> identifiers, CancellationToken cancellationToken);

        public abstract RepositorySetting GetRepositorySetting(string settingName);

        public abstract Collection<RepositorySetting> GetRepositorySettings();

        public abstract Collection<IdentifierTriple> GetSet(IdentifierTriple rootItem);

        public abstract Collection<string> GetTags(Guid id, string agency, long version);

        public abstract TypedAdjacencyMatrix GetTypedRelationships(Collection<IdentifierTriple> rootItems, RelationshipFacet facet);

        public abstract Collection<RepositoryItemMetadata> GetVersionHistory(Guid id, string agency);

        public abstract Collection<IdentifierTriple> GetVersions(Guid id, string agency);

        public abstract void LogEvent(LoggedEvent loggedEvent);

        public abstract void RegisterItem(RepositoryItem item, CommitOptions options);

        public abstract Collection<RepositoryConflict> RegisterItems(Collection<RepositoryItem> items, CommitOptions options);

        public abstract void RemovePermissions(Collection<long> permissionIds);

        public abstract void RemoveRepository(string agency);

        public abstract void RemoveRepositorySetting(string settingName);

        public abstract void RemoveTag(Guid id, string agency, long version, string name);

        public abstract void RestoreAllItemVersions(Guid id, string agency);

        public abstract void RestoreItem(Guid id, string agency, long version);

        public abstract SearchResponse Search(SearchFacet facet);

        public abstract Task<AdvancedSearchResponse> AdvancedSearchAsync(global::Renbetra.Repository.Api.Requests.V1.AdvancedSearchRequest facet);

        public abstract Collection<TypedIdTriple> SearchTypedSet(IdentifierTriple rootItem, SetSearchFacet facet);

        public abstract void SetRepositorySetting(RepositorySetting setting);

        public abstract void UpdateDeprecatedState(Collection<IdentifierTriple> ids, bool deprecatedState, bool applyToAllVersions);

        public abstract Task<Collection<Target>> GetWorkflowReplicationTargetsAsync();

        public abstract Task RequestReplicationAsync(IdentifierTriple rootItem, string repositoryId, string requesterEmail);

        public abstract Task RequestReplicationAsync(IdentifierTriple rootItem, string repositoryId, string requesterEmail, DateTime? scheduledReplicationTime);

        public abstract Task<DeleteResult> DeleteItemsAsync(DeleteItems deleteItems);

        /// <summary>
        /// The typed relationships of one item, by the default facet (resource references).
        /// </summary>
        public TypedAdjacencyMatrix GetTypedRelationships(IdentifierTriple rootItem)
        {
            return GetTypedRelationships(new Collection<IdentifierTriple> { rootItem }, new RelationshipFacet());
        }

        /// <summary>
        /// Registers items, each stored in the DDI 3.3 format of the item formatters.
        /// </summary>
        public Collection<RepositoryConflict> RegisterItems(Collection<IVersionable> items, CommitOptions options)
        {
            var repositoryItems = new Collection<RepositoryItem>();
            foreach (IVersionable item in items)
            {
                repositoryItems.Add(new RepositoryItem
                {
                    CompositeId = item.CompositeId,
                    ItemType = item.ItemType,
                    Item = ItemFormatPool.Instance.GetRepresentation(item, RepositoryFormats.Ddi33),
                    ItemFormat = RepositoryFormats.Ddi33,
                    Notes = new Collection<Note>(),
                    VersionDate = item.VersionDate,
                    VersionResponsibility = item.VersionResponsibility,
                    VersionRationale = item.VersionRationale,
                    IsPublished = item.IsPublished
                });
            }
            return RegisterItems(repositoryItems, options);
        }

        /// <summary>
        /// Turns a stored item into an object through the item formatters. An item already in the
        /// cache under the same identifier is filled instead of a new one being made.
        /// </summary>
        protected virtual IVersionable ToVersionable(RepositoryItem repositoryItem, ItemCache cache)
        {
            IVersionable item = ItemFormatPool.Instance.GetItem(repositoryItem.ItemType, repositoryItem.Item, repositoryItem.Notes, cache, repositoryItem.ItemFormat);
            if (item != null)
            {
                item.IsPopulated = true;
                item.IsPublished = repositoryItem.IsPublished;
                item.IsDirty = false;
            }
            return item;
        }

        private void Fill(IVersionable item, RepositoryItem repositoryItem, ItemCache cache)
        {
            if (repositoryItem == null)
            {
                throw new InvalidOperationException("The repository holds no item " + item.CompositeId + ".");
            }
            // The stored version may be a later one; the item takes its identifier so that the
            // formatter fills this instance from the cache.
            item.CompositeId = repositoryItem.CompositeId;
            cache[item.CompositeId] = item;
            ToVersionable(repositoryItem, cache);
        }

        private PopulationResult ProcessChildren(IVersionable item, ItemCache cache, ChildReferenceProcessing processing)
        {
            var result = new PopulationResult();
            bool latest = processing == ChildReferenceProcessing.InstantiateLatest || processing == ChildReferenceProcessing.PopulateLatest;
            bool populate = processing == ChildReferenceProcessing.Populate || processing == ChildReferenceProcessing.PopulateLatest;
            if (item == null || (!latest && !populate))
            {
                return result;
            }

            ChildItemCollection children = item.GetChildren();
            foreach (IVersionable child in children.Where(x => x != null && !x.IsPopulated).ToList())
            {
                try
                {
                    if (latest)
                    {
                        child.Version = GetLatestVersionNumber(child.Identifier, child.AgencyId);
                    }
                    if (populate)
                    {
                        cache[child.CompositeId] = child;
                        Fill(child, GetRepositoryItem(child.Identifier, child.AgencyId, child.Version), cache);
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.Log.Warn("Child " + child.CompositeId + " of " + item.CompositeId + " not loaded", e);
                    IVersionable unfound = child;
                    result.UnfoundChildren.Add(new UnfoundChild(child.CompositeId, children, () => unfound, child.ItemType));
                    result.Completion = PopulationCompletion.IncompleteLocalDatabaseMissingChildren;
                }
            }
            return result;
        }

        private void ConnectionInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ConnectionInfoChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
