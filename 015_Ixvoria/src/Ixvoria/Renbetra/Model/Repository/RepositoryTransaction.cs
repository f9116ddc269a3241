using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Information about a transaction.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryTransaction
    {
        public RepositoryTransaction() {

        }

        /// <summary>
        /// The ID of the transaction.
        /// </summary>
        [DataMember]
        public long TransactionId { get; set; }

        /// <summary>
        /// A persistent ID. The server may retain this ID, even across different connections, for use in
        /// the case of connection problems.
        /// </summary>
        [DataMember]
        public Guid PersistentId { get; set; }

        /// <summary>
        /// The time the transaction was created.
        /// </summary>
        [DataMember]
        public DateTime Created { get; set; }

        /// <summary>
        /// The modification time of the transaction.
        /// </summary>
        [DataMember]
        public DateTime Modified { get; set; }

        /// <summary>
        /// The current status of the transaction.
        /// </summary>
        [DataMember]
        public RepositoryTransactionStatus Status { get; set; }

        /// <summary>
        /// The type of transaction.
        /// </summary>
        [DataMember]
        public RepositoryTransactionType TransactionType { get; set; }

        /// <summary>
        /// The informational username of the transaction creator.
        /// </summary>
        [DataMember]
        public string Username { get; set; }

        /// <summary>
        /// The number of items in the transaction.
        /// </summary>
        [DataMember]
        public int ItemCount { get; set; }

        /// <summary>
        /// The number of propagated items in the transaction.
        /// </summary>
        [DataMember]
        public int PropagatedItemCount { get; set; }

        /// <summary>
        /// The total number of items in the transaction.
        /// </summary>
        public int TotalItemCount { get { return ItemCount + PropagatedItemCount; } }

        /// <summary>
        /// Additional data about the transaction.
        /// </summary>
        [DataMember]
        public string Data { get; set; }
    }

    /// <summary>
    /// Options for committing a transaction.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryTransactionCommitOptions : CommitOptions
    {
        /// <summary>
        /// A list of sets that will be included in a commit's transaction, even if items within
        /// the sets were not added during that commit.
        /// </summary>
        [DataMember]
        public Collection<IdentifierTriple> ScopedSets { get; set; } = new Collection<IdentifierTriple>();

        /// <summary>
        /// A list of root items that will be included in a commit's transaction, even if the items
        /// were not added during the commit.
        /// </summary>
        [DataMember]
        public Collection<IdentifierTriple> RootItems { get; set; } = new Collection<IdentifierTriple>();

        public RepositoryTransactionCommitOptions() 
        {

        }

        /// <summary>
        /// Copies only TransactionId; TransactionType keeps its default and both lists start empty.
        /// A null transaction throws NullReferenceException.
        /// </summary>
        public RepositoryTransactionCommitOptions(RepositoryTransaction transaction)
        {
            TransactionId = transaction.TransactionId;
        }

        /// <summary>
        /// The type of transaction.
        /// </summary>
        [DataMember]
        public RepositoryTransactionType TransactionType { get; set; }

        /// <summary>
        /// The ID of the transaction.
        /// </summary>
        [DataMember]
        public long TransactionId { get; set; }
    }

    /// <summary>
    /// Options for adding items to a transaction.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryTransactionAddItemsRequest
    {
        public RepositoryTransactionAddItemsRequest()
        {

        }

        /// <summary>
        /// Takes only TransactionId from the transaction; Items starts empty.
        /// </summary>
        public RepositoryTransactionAddItemsRequest(RepositoryTransaction transaction)
        {
            TransactionId = transaction.TransactionId;
        }

        /// <summary>
        /// The ID of the transaction.
        /// </summary>
        [DataMember]
        public long TransactionId { get; set; }

        /// <summary>
        /// Adds the versionables to the request.
        /// </summary>
        /// <param name="versionables"></param>
        public void AddVersionables(IEnumerable<IVersionable> versionables)
        {
            // Initialize the empty notes collection
            var emptyNotes = new Collection<Note>();

            // Loop through each item 
            foreach (var item in versionables)
            {
                // Every item added in this call shares the same emptyNotes collection and is
                // stored in the Ddi33 format. A null sequence throws when enumerated.
                AddVersionable(item, emptyNotes, RepositoryFormats.Ddi33);
            }
        }

        /// <summary>
        /// Adds the versionable to the request.
        /// </summary>
        /// <param name="versionable"></param>
        public void AddVersionable(IVersionable versionable)
        {
            // Initialize the empty notes collection
            var emptyNotes = new Collection<Note>();

            // Uses Ddi33 like the batch overload. Each call here gets its own empty notes
            // collection.
            AddVersionable(versionable, emptyNotes, RepositoryFormats.Ddi33);
        }

        /// <summary>
        /// Serializes the object in the given format and appends it to Items. Nothing here checks
        /// for duplicates, so adding the same object twice adds two entries.
        /// </summary>
        private void AddVersionable(IVersionable versionable, Collection<Note> emptyNotes, Guid format)
        {
            // ItemFormat on the new item records which format produced this text.
            string dataSerialization = ItemFormatPool.Instance.GetRepresentation(versionable, format);

            // Create a repository item
            var repositoryItem = new RepositoryItem()
            {
                CompositeId = versionable.CompositeId,
                Item = dataSerialization,
                ItemType = versionable.ItemType,
                IsPublished = versionable.IsPublished,
                ItemFormat = format,
                Notes = emptyNotes,
                VersionDate = versionable.VersionDate,
                VersionRationale = versionable.VersionRationale,
                VersionResponsibility = versionable.VersionResponsibility
            };

            // Add that item to the request
            Items.Add(repositoryItem);
        }

        /// <summary>
        /// Items that will be added to the transaction. If an item already exists, it is ignored.
        /// </summary>
        [DataMember]
        public Collection<RepositoryItem> Items { get; set; } = new Collection<RepositoryItem>();
    }

    /// <summary>
    /// Options for cancelling a transaction.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryTransactionCancelOptions
    {
        public RepositoryTransactionCancelOptions()
        {

        }

        /// <summary>
        /// Copies only TransactionId; VersionRationale starts as an empty multilingual string.
        /// </summary>
        public RepositoryTransactionCancelOptions(RepositoryTransaction transaction)
        {
            TransactionId = transaction.TransactionId;
        }

        /// <summary>
        /// The ID of the transaction.
        /// </summary>
        [DataMember]
        public long TransactionId { get; set; }

        /// <summary>
        /// The reason for cancelling the transaction.
        /// </summary>
        [DataMember]
        public MultilingualString VersionRationale { get; set; } = new MultilingualString();
    }

    /// <summary>
    /// Options for listing transactions.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryTransactionListOptions
    {
        /// <summary>
        /// Null StartingTransactionId and MaxResultSize leave the start and size unset. Descending
        /// defaults to true.
        /// </summary>
        public RepositoryTransactionListOptions()
        {

        }

        /// <summary>
        /// The transaction at which to start the list.
        /// </summary>
        [DataMember]
        public long? StartingTransactionId { get; set; }

        /// <summary>
        /// The maximum size of a list.
        /// </summary>
        [DataMember]
        public int? MaxResultSize { get; set; }

        /// <summary>
        /// Whether to list transactions from highest to lowest.
        /// </summary>
        [DataMember]
        public bool Descending { get; set; } = true;
    }
}
