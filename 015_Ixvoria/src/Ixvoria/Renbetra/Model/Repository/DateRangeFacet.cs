/*
 * Serializable search facet holding an optional date range, with Start and End both nullable, and
 * a DateRangeFacetType stored in SearchTarget.
 */
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository
{
    [DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
    public class DateRangeFacet
    {
        [DataMember]
        public DateTime? Start { get; set; }

        [DataMember]
        public DateTime? End { get; set; }

        [DataMember]
        public DateRangeFacetType SearchTarget { get; set; }
    }
}
