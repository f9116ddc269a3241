using System;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Repository
{
    /// <summary>
    /// This holds a set of results for a query.  It supports paged results, so you get a subset of the total results.
    /// </summary>
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class SearchResponse
    {
        [DataMember]
        public Collection<SearchResult> Results { get; set; }  // The results returned by this search

        [DataMember]
        public long TotalResults { get; set; }  // The number of results in the entire set

        /// <summary>
        /// May be smaller than TotalResults when results are paged.
        /// </summary>
        [DataMember]
        public long ReturnedResults { get; set; }  // The number of results in this search.  This could be a paged number of results that are returned in curResultSet.

        /// <summary>
        /// Null when there are no more results to continue from.
        /// </summary>
        [DataMember]
        public long? NextResult { get; set; } // The position of the next result if this is a continuation.

        /// <summary>
        /// Time taken by the database, if known.
        /// </summary>
        [DataMember]
        public TimeSpan DatabaseTime { get; set; }

        /// <summary>
        /// Time taken by the repository to process the request.
        /// </summary>
        [DataMember]
        public TimeSpan RepositoryTime { get; set; }

    }
}
