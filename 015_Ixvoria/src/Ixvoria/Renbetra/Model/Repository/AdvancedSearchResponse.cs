/*
 * Plain holder for an advanced search reply: a results collection that starts empty, a returned
 * count, an optional next-result value, two timing spans and a details string.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    public class AdvancedSearchResponse 
    {
        public long ReturnedResults { get; set; }
        public long? NextResult { get; set; }
        public TimeSpan DatabaseTime { get; set; }
        public TimeSpan RepositoryTime { get; set; }
        public string ExecutionDetails { get; set; }
        public Collection<AdvancedSearchResult> Results { get; set; } = new Collection<AdvancedSearchResult>();
    }
}
