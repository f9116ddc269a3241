/*
 * Stores a directed graph whose edge endpoints are TypedIdTriple values and finds everything
 * reachable from a given composite id. GetSet finds the starting TypedIdTriple by scanning edges
 * for a matching CompositeId, then walks breadth-first, each round scanning all edges through
 * GetChildren. ReverseTraversal sets the direction: forward follows subject to object, and reverse
 * follows object to subject. Roots and Predicate are serialized but not read by the walk.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class TypedAdjacencyMatrix
{
    [DataMember(Name = "Edges")] private Collection<TypedRelationship> edges = new Collection<TypedRelationship>();

    [DataMember(Name = "Roots")] private Collection<IdentifierTriple> roots = new Collection<IdentifierTriple>();


    public Collection<TypedRelationship> Edges
    {
        get { return edges; }
    }

    [DataMember] public bool ReverseTraversal { get; set; }

    public Collection<IdentifierTriple> Roots
    {
        get { return roots; }
    }

    [DataMember] public Guid Predicate { get; set; }
    public Collection<TypedIdTriple> GetSetList(IdentifierTriple root)
    {
        return GetSet(root).ToTypedIdentifierCollection();
    }

    public HashSet<TypedIdTriple> GetSet(IdentifierTriple root)
    {
        var set = new HashSet<TypedIdTriple>();
        var toSearch = new HashSet<TypedIdTriple>();
        TypedIdTriple rootTriple = null;

        // The first edge in list order whose subject or object has this composite id supplies the
        // start, with the subject checked before the object on each edge; the found instance seeds
        // the walk.
        foreach (var relationship in Edges)
        {
            if (relationship.Subject.CompositeId.Equals(root))
            {
                rootTriple = relationship.Subject;
                break;
            }
            if (relationship.Object.CompositeId.Equals(root))
            {
                rootTriple = relationship.Object;
                break;
            }
        }
        // A root found in no edge gives an empty set, even if it is listed in Roots.
        if (rootTriple == null)
        {
            return new HashSet<TypedIdTriple>();
        }

        toSearch.Add(rootTriple);
        set.Add(rootTriple);

        // With edges A→B and B→A and root A, the walk yields {A, B} because A is already in set
        // when found again; there is no leaf cut-off here.
        while (toSearch.Count != 0)
        {
            var newItems = GetChildren(toSearch);

            toSearch.Clear();
            foreach (var id in newItems)
            {
                if (id == null || set.Contains(id))
                {
                    continue;
                }

                set.Add(id);
                toSearch.Add(id);
            }

        }

        return set;
    }

    /// <summary>
    /// ReverseTraversal is read on every edge, so changing it between calls changes the direction
    /// of the next walk.
    /// </summary>
    private HashSet<TypedIdTriple> GetChildren(HashSet<TypedIdTriple> toSearch)
    {
        var childrenSet = new HashSet<TypedIdTriple>();
        foreach (var relationship in Edges)
        {
            if (ReverseTraversal)
            {
                if (toSearch.Contains(relationship.Object))
                {
                    childrenSet.Add(relationship.Subject);
                }
            }
            else
            {
                if (toSearch.Contains(relationship.Subject))
                {
                    childrenSet.Add(relationship.Object);
                }
            }

        }

        return childrenSet;
    }
}
