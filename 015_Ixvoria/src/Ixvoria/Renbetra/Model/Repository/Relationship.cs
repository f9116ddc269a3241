/*
 * A directed edge from Subject to Object; AdjacencyMatrix walks these edges forward or backward.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class Relationship
{
    [DataMember]
    public IdentifierTriple Subject { get; set; }

    [DataMember]
    public IdentifierTriple Object { get; set; }
}
