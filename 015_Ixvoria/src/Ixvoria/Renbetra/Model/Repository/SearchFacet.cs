/*
 * Data contract for one repository search request: several filter collections plus scalar settings
 * for paging, ordering, ranking and which items qualify.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class SearchFacet
    {
        /// <summary>
        /// Explicit Name values pin the serialized element names, so renaming a property would not
        /// change the contract; the initializers give each collection an empty start for objects
        /// built with new, but DataContractSerializer skips initializers, so a collection absent
        /// from incoming data stays null.
        /// </summary>
        [DataMember(Name = "ItemTypes")]
        public Collection<Guid> ItemTypes { get; set; } = new Collection<Guid>();

        [DataMember(Name = "ItemFormats")]
        public Collection<Guid> ItemFormats { get; set; } = new Collection<Guid>();

        [DataMember(Name = "AgencyIds")]
        public Collection<string> AgencyIds { get; set; } = new Collection<string>();

        [DataMember(Name = "SearchSets")]
        public Collection<Utility.IdentifierTriple> SearchSets { get; set; } = new Collection<Utility.IdentifierTriple>();

        [DataMember(Name = "SearchTerms")]
        public Collection<string> SearchTerms { get; set; } = new Collection<string>();

        [DataMember(Name = "LanguageSortOrder")]
        public Collection<string> LanguageSortOrder { get; set; } = new Collection<string>();

        [DataMember(Name = "SearchTargets")]
        public Collection<DdiStringType> SearchTargets { get; set; } = new Collection<DdiStringType>();

        [DataMember(Name = "Cultures")]
        public Collection<string> Cultures { get; set; } = new Collection<string>();

        [DataMember(Name = "Tags")]
        public Collection<string> Tags { get; set; } = new Collection<string>();

        [DataMember]
        public Guid SearchSetPredicate { get; set; }

        /// <summary>
        /// Plain ints with no range check; a value never set serializes as 0.
        /// </summary>
        [DataMember]
        public int MaxResults { get; set; }

        [DataMember]
        public int ResultOffset { get; set; }

        /// <summary>
        /// Nullable, so an unset position stays distinct from position 0; SearchResponse carries a
        /// NextResult of the same type.
        /// </summary>
        [DataMember]
        public long? NextResult { get; set; }

        [DataMember]
        public bool RankResults { get; set; }

        [DataMember]
        public SearchResultOrdering ResultOrdering { get; set; }

        [DataMember]
        public bool SearchLatestVersion { get; set; }

        [DataMember]
        public bool SearchDepricatedItems { get; set; }

        [DataMember]
        public bool UsePrefixSearch { get; set; }

        [DataMember]
        public bool ReturnIdentifiersOnly { get; set; }
    }
}
