using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// Adds counts to RepositoryInfo, so it also carries the citation, the synchronization list and
    /// the permission flags. The per-type dictionaries are keyed by item type and start empty, but
    /// their setters accept null.
    /// </summary>
    [DataContract(Namespace = V20090715.Namespace)]
    public class RepositoryStatistics : RepositoryInfo 
    {
        public RepositoryStatistics()
        {

        }

        /// <summary>
        /// Total items in the repository.
        /// </summary>
        [DataMember]
        public long TotalItems { get; set; }

        /// <summary>
        /// Total items in the repository, including deprecated.
        /// </summary>
        [DataMember]
        public long TotalItemsWithDeprecated { get; set; }


        /// <summary>
        /// Total revisions in the repository.
        /// </summary>
        [DataMember]
        public long TotalRevisions { get; set; }

        /// <summary>
        /// Total revisions in the repository, including deprecated.
        /// </summary>
        [DataMember]
        public long TotalRevisionsWithDeprecated { get; set; }

        /// <summary>
        /// Total size of the repository.
        /// </summary>
        [DataMember]
        public long TotalSize { get; set; }

        /// <summary>
        /// Get the number of items for each type in the repository, including deprecated.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, long> ItemCountsWithDeprecated { get; set; } = new Dictionary<Guid, long>();

        /// <summary>
        /// Get the number of items for each type in the repository.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, long> ItemCounts { get; set; } = new Dictionary<Guid, long>();

        /// <summary>
        /// Get the number of revisions for each type in the repository, including deprecated.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, long> ItemRevisionCountsWithDeprecated { get; set; } = new Dictionary<Guid, long>();

        /// <summary>
        /// Get the number of revisions for each type in the repository.
        /// </summary>
        [DataMember]
        public Dictionary<Guid, long> ItemRevisionCounts { get; set; } = new Dictionary<Guid, long>();
    }
}
