/*
 * Loads two versions of a repository item for comparison, then fills in labels of unpopulated
 * nodes in a finished result. The full path loads each version with its child references resolved
 * at their recorded versions through a set populator. The sparse path reads both versions' set
 * memberships and downloads only the two roots and the members whose version differs,
 * deserializing each side into its own cache. Both paths put the lower version of one identifier
 * on the old side and collect unloadable items into the pair's missing list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    public static class ItemComparisonLoader
    {
        /// <summary>
        /// Arguments are checked on the caller's thread, so errors throw directly instead of
        /// faulting the task. The two downloads then run one after the other on the thread pool,
        /// with cancellation checked before each and before returning.
        /// </summary>
        public static Task<ItemComparisonPair> LoadAsync(
            RepositoryClientBase client,
            IdentifierTriple oldId,
            IdentifierTriple newId,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (oldId == null)
            {
                throw new ArgumentNullException("oldId");
            }
            if (newId == null)
            {
                throw new ArgumentNullException("newId");
            }

            // Only two versions of the same identifier are reordered: an old v5 and a new v3
            // become an old v3 and a new v5. Different identifiers keep the given order.
            if (oldId.Identifier == newId.Identifier && oldId.Version > newId.Version)
            {
                IdentifierTriple swap = oldId;
                oldId = newId;
                newId = swap;
            }

            // The lambda captures these locals, which hold the ids after any swap.
            IdentifierTriple resolvedOldId = oldId;
            IdentifierTriple resolvedNewId = newId;

            return Task.Run(
                () =>
                {
                    ItemComparisonPair pair = new ItemComparisonPair();

                    cancellationToken.ThrowIfCancellationRequested();
                    if (progress != null)
                    {
                        progress.Report(string.Format("Downloading version {0}…", resolvedOldId.Version));
                    }
                    // Both sides append to the same MissingItems list, so it mixes entries from
                    // the two versions.
                    pair.OldItem = LoadItemAt(client, resolvedOldId, pair.MissingItems);

                    cancellationToken.ThrowIfCancellationRequested();
                    if (progress != null)
                    {
                        progress.Report(string.Format("Downloading version {0}…", resolvedNewId.Version));
                    }
                    pair.NewItem = LoadItemAt(client, resolvedNewId, pair.MissingItems);

                    cancellationToken.ThrowIfCancellationRequested();
                    return pair;
                },
                cancellationToken);
        }

        /// <summary>
        /// The caller's missingItems list is appended to from a pool thread.
        /// </summary>
        public static Task<IVersionable> LoadItemAsync(
            RepositoryClientBase client,
            IdentifierTriple id,
            bool useLatest,
            List<IdentifierTriple> missingItems,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            return Task.Run(
                () =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    return LoadItem(client, id, useLatest, missingItems);
                },
                cancellationToken);
        }

        // Retrieve one item and populate its child references, recording any that could
        // not be loaded.
        public static IVersionable LoadItem(
            RepositoryClientBase client,
            IdentifierTriple id,
            bool useLatest,
            List<IdentifierTriple> missingItems)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }

            // useLatest selects both the version fetched and how child references are resolved.
            ChildReferenceProcessing processing = useLatest
                ? ChildReferenceProcessing.LoadLatestChildVersions
                : ChildReferenceProcessing.LoadAssociatedChildVersions;

            IVersionable item = client.GetItem(id.Identifier, id.AgencyId, id.Version, useLatest, processing);
            if (item == null)
            {
                // A root that cannot be loaded throws, while missing children are only recorded.
                throw new InvalidOperationException(string.Format("The item {0} could not be loaded.", id));
            }

            SetPopulator populator = new SetPopulator(client);
            populator.UseLatest = useLatest;
            // The populator walks the item and loads its child references through the same client,
            // collecting the items it could not load.
            item.Accept(populator);

            // With a null list, missing children are not reported anywhere.
            if (missingItems != null)
            {
                foreach (IVersionable missing in populator.MissingItems)
                {
                    if (missing != null)
                    {
                        missingItems.Add(missing.CompositeId);
                    }
                }
            }
            return item;
        }

        private static IVersionable LoadItemAt(RepositoryClientBase client, IdentifierTriple id, List<IdentifierTriple> missingItems)
        {
            // Keep child references at their recorded versions.
            return LoadItem(client, id, false, missingItems);
        }

        // ---- Direct, sparse comparison ----------------------------------------------------
        // Old/new are two versions whose sets are compared by membership: only the root and
        // the set members whose version differs between the two sets are downloaded.

        public static Task<ItemComparisonPair> LoadChangedSetAsync(
            RepositoryClientBase client,
            IdentifierTriple oldId,
            IdentifierTriple newId,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (oldId == null)
            {
                throw new ArgumentNullException("oldId");
            }
            if (newId == null)
            {
                throw new ArgumentNullException("newId");
            }

            return Task.Run(() => LoadChangedSet(client, oldId, newId, progress, cancellationToken), cancellationToken);
        }

        /// <summary>
        /// The arguments are checked again because this method is also public and callable without
        /// the async wrapper.
        /// </summary>
        public static ItemComparisonPair LoadChangedSet(
            RepositoryClientBase client,
            IdentifierTriple oldId,
            IdentifierTriple newId,
            IProgress<string> progress,
            CancellationToken cancellationToken)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (oldId == null)
            {
                throw new ArgumentNullException("oldId");
            }
            if (newId == null)
            {
                throw new ArgumentNullException("newId");
            }

            if (oldId.Identifier == newId.Identifier && oldId.Version > newId.Version)
            {
                IdentifierTriple swap = oldId;
                oldId = newId;
                newId = swap;
            }

            if (progress != null)
            {
                progress.Report("Comparing set membership…");
            }

            // Each set fetch is a round trip; cancellation is checked after each one.
            Collection<IdentifierTriple> oldSet = client.GetSet(oldId);
            cancellationToken.ThrowIfCancellationRequested();
            Collection<IdentifierTriple> newSet = client.GetSet(newId);
            cancellationToken.ThrowIfCancellationRequested();

            // Null entries are dropped, and for duplicate identifiers the first entry is kept.
            Dictionary<Guid, IdentifierTriple> oldIndex = IndexSet(oldSet);
            Dictionary<Guid, IdentifierTriple> newIndex = IndexSet(newSet);

            // The compared pair always resolves to the versions the user asked for, whatever
            // the set reports for its own items.
            oldIndex[oldId.Identifier] = oldId;
            newIndex[newId.Identifier] = newId;

            // Items whose version differs between the two sets changed; everything else is shared.
            Collection<IdentifierTriple> oldChanged = new Collection<IdentifierTriple>();
            Collection<IdentifierTriple> newChanged = new Collection<IdentifierTriple>();
            // Suppose the old set holds P v1 and Q v2 and the new set holds P v1, Q v3 and R v1.
            // Only Q differs, so Q v2 and Q v3 are fetched; P is shared, and R, present on one
            // side only, is not downloaded.
            foreach (KeyValuePair<Guid, IdentifierTriple> pair in newIndex)
            {
                if (pair.Key == newId.Identifier)
                {
                    continue;
                }
                IdentifierTriple oldMember;
                if (oldIndex.TryGetValue(pair.Key, out oldMember) && oldMember.Version != pair.Value.Version)
                {
                    oldChanged.Add(oldMember);
                    newChanged.Add(pair.Value);
                }
            }
            // The roots are appended last, so they are fetched even when the sets leave them out.
            oldChanged.Add(oldId);
            newChanged.Add(newId);

            if (progress != null)
            {
                // The count adds both sides, so one changed member plus the roots reports 4.
                progress.Report(string.Format("Downloading {0:n0} changed items…", oldChanged.Count + newChanged.Count));
            }

            Collection<RepositoryItem> oldItems = client.BatchGetRepositoryItems(oldChanged);
            cancellationToken.ThrowIfCancellationRequested();
            Collection<RepositoryItem> newItems = client.BatchGetRepositoryItems(newChanged);
            cancellationToken.ThrowIfCancellationRequested();

            ItemComparisonPair pair2 = new ItemComparisonPair();
            pair2.OldItem = Materialize(oldItems, oldChanged, oldId, pair2.MissingItems);
            pair2.NewItem = Materialize(newItems, newChanged, newId, pair2.MissingItems);
            return pair2;
        }

        // Materialize downloaded items into an object graph sharing one cache. Requested
        // items that are absent or unpopulated are recorded as missing.
        private static IVersionable Materialize(
            Collection<RepositoryItem> repositoryItems,
            Collection<IdentifierTriple> requested,
            IdentifierTriple rootId,
            List<IdentifierTriple> missingItems)
        {
            // Each call gets its own cache, so the old and new graphs never share deserialized
            // objects.
            ItemCache cache = new ItemCache();
            foreach (RepositoryItem repositoryItem in repositoryItems)
            {
                if (repositoryItem == null)
                {
                    continue;
                }

                IVersionable item = ItemFormatPool.Instance.GetItem(
                    repositoryItem.ItemType,
                    repositoryItem.Item,
                    repositoryItem.Notes,
                    cache,
                    repositoryItem.ItemFormat);
                // Stored under the repository item's composite id, the key that TryGetItem later
                // receives from the requested triples.
                cache[repositoryItem.CompositeId] = item;
            }

            if (missingItems != null)
            {
                foreach (IdentifierTriple triple in requested)
                {
                    IVersionable found;
                    // Absent, null and unpopulated entries all count as missing; this runs before
                    // the root check, so a failing root is also listed.
                    if (!cache.TryGetItem(triple, out found) || found == null || !found.IsPopulated)
                    {
                        missingItems.Add(triple);
                    }
                }
            }

            IVersionable root;
            if (!cache.TryGetItem(rootId, out root) || root == null || !root.IsPopulated)
            {
                throw new InvalidOperationException(string.Format("The item {0} could not be loaded.", rootId));
            }
            return root;
        }

        private static Dictionary<Guid, IdentifierTriple> IndexSet(Collection<IdentifierTriple> set)
        {
            Dictionary<Guid, IdentifierTriple> index = new Dictionary<Guid, IdentifierTriple>();
            foreach (IdentifierTriple triple in set)
            {
                if (triple != null && !index.ContainsKey(triple.Identifier))
                {
                    index.Add(triple.Identifier, triple);
                }
            }
            return index;
        }

        // Fetches the repository descriptions of the unpopulated items in a result that still
        // lack a label or a name. Returns null when the descriptions cannot be retrieved.
        public static Dictionary<IdentifierTriple, RepositoryItemMetadata> FetchStubDescriptions(
            RepositoryClientBase client,
            ComparisonResult result)
        {
            if (client == null)
            {
                throw new ArgumentNullException("client");
            }
            if (result == null)
            {
                throw new ArgumentNullException("result");
            }

            // Nodes that share an item are requested only once, as the set compares the triples.
            Collection<IdentifierTriple> triples = new Collection<IdentifierTriple>();
            HashSet<IdentifierTriple> seen = new HashSet<IdentifierTriple>();
            foreach (ChangeNode node in result.AllNodes)
            {
                IdentifierTriple triple = GetStubLabelTriple(node);
                if (triple != null && seen.Add(triple))
                {
                    triples.Add(triple);
                }
            }

            // An empty dictionary is returned when nothing needs a label, so a null return signals
            // only a failed retrieval.
            if (triples.Count == 0)
            {
                return new Dictionary<IdentifierTriple, RepositoryItemMetadata>();
            }

            try
            {
                Collection<RepositoryItemMetadata> descriptions = client.GetRepositoryItemDescriptions(triples);
                Dictionary<IdentifierTriple, RepositoryItemMetadata> index = new Dictionary<IdentifierTriple, RepositoryItemMetadata>();
                foreach (RepositoryItemMetadata description in descriptions)
                {
                    // For duplicate composite ids, the first description wins.
                    if (description != null && !index.ContainsKey(description.CompositeId))
                    {
                        index.Add(description.CompositeId, description);
                    }
                }
                return index;
            }
            catch
            {
                // Any exception from the request is absorbed and reported as null.
                return null;
            }
        }

        // Fills an empty DisplayLabel and Name of unpopulated nodes from the fetched
        // descriptions.
        public static void ApplyStubLabels(
            ComparisonResult result,
            Dictionary<IdentifierTriple, RepositoryItemMetadata> descriptions)
        {
            // A null or empty lookup, such as the null from a failed fetch, leaves the result
            // untouched.
            if (result == null || descriptions == null || descriptions.Count == 0)
            {
                return;
            }

            foreach (ChangeNode node in result.AllNodes)
            {
                // Uses the same selection as FetchStubDescriptions, so only nodes that were looked
                // up can change.
                IdentifierTriple triple = GetStubLabelTriple(node);
                if (triple == null)
                {
                    continue;
                }

                RepositoryItemMetadata description;
                if (!descriptions.TryGetValue(triple, out description))
                {
                    continue;
                }

                // Only blank fields are filled; existing labels and names are kept.
                if (string.IsNullOrWhiteSpace(node.DisplayLabel))
                {
                    node.DisplayLabel = description.DisplayLabel ?? string.Empty;
                }
                if (string.IsNullOrWhiteSpace(node.Name) && description.ItemName != null)
                {
                    node.Name = description.ItemName.Best ?? string.Empty;
                }
            }
        }

        // The item of a changed node that lacks a label or a name and whose item is not
        // populated; null otherwise.
        private static IdentifierTriple GetStubLabelTriple(ChangeNode node)
        {
            // Unchanged nodes without field changes are skipped even when they lack labels.
            if (node.Kind == ChangeKind.Unchanged && !node.HasFieldChanges)
            {
                return null;
            }
            if (!string.IsNullOrWhiteSpace(node.DisplayLabel) && !string.IsNullOrWhiteSpace(node.Name))
            {
                return null;
            }
            // The new item is preferred, matching how CreateNode picks labels.
            IVersionable item = node.NewItem != null ? node.NewItem : node.OldItem;
            if (item == null || item.IsPopulated)
            {
                return null;
            }
            return item.CompositeId;
        }
    }
}
