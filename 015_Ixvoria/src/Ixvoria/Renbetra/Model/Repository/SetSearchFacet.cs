/*
 * Data-contract options for a set search: result item types, leaf item types, a predicate and a
 * traversal direction.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class SetSearchFacet
{
    [DataMember(Name = "ItemTypes")] 
    public Collection<Guid> ItemTypes { get; set; } = new Collection<Guid>();

    [DataMember(Name = "LeafItemTypes")]
    public Collection<Guid> LeafItemTypes { get; set; } = new Collection<Guid>();

    /// <summary>
    /// Predicate defaults to RelationshipPredicates.ResourceReference, both type lists start empty,
    /// and ReverseTraversal starts false.
    /// </summary>
    public SetSearchFacet()
    {
        Predicate = RelationshipPredicates.ResourceReference;
    }

    [DataMember]
    public Guid Predicate { get; set; }

    [DataMember]
    public bool ReverseTraversal { get; set; }
}
