/*
 * A directed edge between two TypedIdTriple values; TypedAdjacencyMatrix follows it from Subject
 * to Object, or backward when ReverseTraversal is set.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Runtime.Serialization;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class TypedRelationship
{
    [DataMember]
    public TypedIdTriple Subject { get; set; }

    [DataMember]
    public TypedIdTriple Object { get; set; }
}
