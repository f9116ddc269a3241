/*
 * Data-contract options for a graph search: item types, a predicate that defaults to
 * RelationshipPredicates.ResourceReference, a target item that starts null, and two
 * distinct-result flags.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class GraphSearchFacet
{
    [DataMember(Name = "ItemTypes")] 
    public Collection<Guid> ItemTypes { get; set; } = new Collection<Guid>();

    public GraphSearchFacet()
    {
        Predicate = RelationshipPredicates.ResourceReference;
    }

    [DataMember]
    public Guid Predicate { get; set; }

    [DataMember]
    public IdentifierTriple TargetItem { get; set; }

    [DataMember]
    public bool UseDistinctTargetItem { get; set; }

    [DataMember]
    public bool UseDistinctResultItem { get; set; }
}
