/*
 * Data-contract enum of orderings for search results.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum SearchResultOrdering
    {
        [EnumMember]
        None,

        [EnumMember]
        Alphabetical,

        [EnumMember]
        ItemType,

        [EnumMember]
        MetadataRank,

        [EnumMember]
        VersionDate,

        /// <summary>
        /// Label equals Alphabetical (1), and because it has no EnumMember it is not itself part of
        /// the data contract.
        /// </summary>
        Label = Alphabetical
    }
}
