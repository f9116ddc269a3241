/*
 * Stores a directed graph as a list of Relationship edges plus a list of root identifiers, and
 * answers reachability questions over it. Every query rescans Edges, so nothing is indexed and
 * each result reflects the collections at call time. The set queries run a breadth-first walk,
 * either forward from subject to object or backward from object to subject, and can stop expanding
 * at caller-given leaf items. Roots matter only when an identifier appears in no edge, and no
 * method here reads Predicate or ReverseTraversal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

[DataContract(Namespace = "http://ns.renbetra.com/2009/07/")]
public class AdjacencyMatrix
{
    /// <summary>
    /// Serialized under the name Edges through this private field; the public property exposes the
    /// same mutable collection, so callers add edges to it directly.
    /// </summary>
    [DataMember(Name = "Edges")] private Collection<Relationship> edges = new Collection<Relationship>();

    [DataMember(Name = "Roots")] private Collection<IdentifierTriple> roots = new Collection<IdentifierTriple>();

    public Collection<Relationship> Edges
    {
        get { return edges; }
    }

    [DataMember] public bool ReverseTraversal { get; set; }

    public Collection<IdentifierTriple> Roots
    {
        get { return roots; }
    }

    [DataMember] public Guid Predicate { get; set; }

    /// <summary>
    /// Unions the subject and object of every edge with every root; an identifier present several
    /// times appears once under the HashSet's equality.
    /// </summary>
    public HashSet<IdentifierTriple> GetAllItemsSet()
    {
        var ids = new HashSet<IdentifierTriple>();
        foreach (var edge in Edges)
        {
            ids.Add(edge.Subject);
            ids.Add(edge.Object);
        }

        foreach (var root in Roots)
        {
            ids.Add(root);
        }

        return ids;
    }

    public Collection<IdentifierTriple> GetSetList(IdentifierTriple root)
    {
        return GetSet(root).ToIdentifierCollection();
    }

    public HashSet<IdentifierTriple> GetSet(IdentifierTriple root)
    {
        return GetSet(root, null);
    }

    public HashSet<IdentifierTriple> GetReverseSet(IdentifierTriple root)
    {
        return GetSet(root, true, null);
    }

    public HashSet<IdentifierTriple> GetSet(IdentifierTriple root, HashSet<IdentifierTriple> treatAsLeafs)
    {
        return GetSet(root, false, treatAsLeafs);
    }

    /// <summary>
    /// Breadth-first walk where set holds everything found and toSearch holds the current frontier.
    /// With edges A→B, B→C, C→A and root A, the frontier {A} yields {B}, then {C}, then {A}; A is
    /// already in set, so the walk ends with {A, B, C}. The set check is what stops cycles.
    /// </summary>
    private HashSet<IdentifierTriple> GetSet(IdentifierTriple root, bool reverse, HashSet<IdentifierTriple> treatAsLeafs)
    {
        var set = new HashSet<IdentifierTriple>();
        var toSearch = new HashSet<IdentifierTriple>();

        // A walk runs only if root touches at least one edge.
        bool matched = false;
        foreach (var relationship in Edges)
        {
            if (relationship.Subject.Equals(root) || relationship.Object.Equals(root))
            {
                matched = true;
                break;
            }

        }

        // If no relationship is found, return the root in a set or an empty
        // set.
        if (matched == false)
        {
            // An isolated identifier counts as its own set only when it is listed in Roots;
            // otherwise the result is empty.
            if (Roots.Contains(root))
            {
                return new HashSet<IdentifierTriple> { root };
            }
            else
            {
                return new HashSet<IdentifierTriple>();
            }
        }

        set.Add(root);
        // A leaf still joins the result but is never expanded, so with treatAsLeafs {B} the
        // example above stops at {A, B}; a root listed as a leaf yields just {root}.
        if (treatAsLeafs == null || !treatAsLeafs.Contains(root))
        {
            toSearch.Add(root);
        }

        while (toSearch.Count != 0)
        {
            HashSet<IdentifierTriple> newItems = null;
            if (reverse)
            {
                newItems = GetParents(toSearch);
            }
            else
            {
                newItems = GetChildren(toSearch);
            }

            toSearch.Clear();
            foreach (var id in newItems)
            {
                // Null endpoints are skipped so they never enter the result.
                if (id == null || set.Contains(id))
                {
                    continue;
                }

                set.Add(id);
                if (treatAsLeafs == null || !treatAsLeafs.Contains(id))
                {
                    toSearch.Add(id);
                }
            } // foreach each child
        } // End while (toSearch.Count != 0)

        return set;
    }

    /// <summary>
    /// Collects the subject of each edge whose Object matches id under the == operator; an id with
    /// no incoming edge gives an empty set.
    /// </summary>
    public HashSet<IdentifierTriple> GetParents(IdentifierTriple id)
    {
        var parentSet = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            if (relationship.Object == id)
            {
                parentSet.Add(relationship.Subject);
            }
        }

        return parentSet;
    }

    public HashSet<IdentifierTriple> GetChildren(IdentifierTriple id)
    {
        var childrenSet = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            if (relationship.Subject == id)
            {
                childrenSet.Add(relationship.Object);
            }
        }

        return childrenSet;
    }

    /// <summary>
    /// Frontier form used by the reverse walk: one pass over all edges collects the subject of
    /// every edge whose object is in the frontier.
    /// </summary>
    private HashSet<IdentifierTriple> GetParents(HashSet<IdentifierTriple> toSearch)
    {
        var parentSet = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            if (toSearch.Contains(relationship.Object))
            {
                parentSet.Add(relationship.Subject);
            }
        }

        return parentSet;
    }

    /// <summary>
    /// Frontier form used by the forward walk: one pass collects the object of every edge whose
    /// subject is in the frontier.
    /// </summary>
    private HashSet<IdentifierTriple> GetChildren(HashSet<IdentifierTriple> toSearch)
    {
        var childrenSet = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            if (toSearch.Contains(relationship.Subject))
            {
                childrenSet.Add(relationship.Object);
            }
        }

        return childrenSet;
    }


    public HashSet<IdentifierTriple> GetAllObjects()
    {
        var objects = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            objects.Add(relationship.Object);
        }

        return objects;
    }


    public HashSet<IdentifierTriple> GetAllSubjects()
    {
        var subjects = new HashSet<IdentifierTriple>();
        foreach (var relationship in Edges)
        {
            subjects.Add(relationship.Subject);
        }

        return subjects;
    }
}
