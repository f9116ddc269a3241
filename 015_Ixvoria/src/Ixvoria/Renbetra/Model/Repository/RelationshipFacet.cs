/*
 * Data-contract options for a relationship query: a predicate that the constructor sets to
 * RelationshipPredicates.ResourceReference, and a ReverseTraversal flag that starts false.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class RelationshipFacet
{
    public RelationshipFacet()
    {
        Predicate = RelationshipPredicates.ResourceReference;
    }

    [DataMember]
    public Guid Predicate { get; set; }

    [DataMember]
    public bool ReverseTraversal { get; set; }
}
