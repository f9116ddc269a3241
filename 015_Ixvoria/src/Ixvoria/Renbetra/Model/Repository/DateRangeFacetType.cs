/*
 * Data-contract enum, serialized by member name, that chooses the date a range facet uses: none,
 * version date or coverage.
 */
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public enum DateRangeFacetType
    {
        [EnumMember]
        None,

        [EnumMember]
        VersionDate,

        [EnumMember]
        Coverage
    }
}
