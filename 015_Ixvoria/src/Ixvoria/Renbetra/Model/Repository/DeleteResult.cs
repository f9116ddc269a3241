/*
 * Reports a delete outcome: the DeleteType, counts of removed records, and two maps from an
 * identifier to a collection of identifiers. Every member starts non-null.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

public class DeleteResult
{
    public DeleteType DeleteType { get; set; }
    public RemovalCounts DeletedCounts { get; set; } = new RemovalCounts();
    public Dictionary<IdentifierTriple, Collection<IdentifierTriple>> Referenced { get; set; } = new Dictionary<IdentifierTriple, Collection<IdentifierTriple>>();
    public Dictionary<IdentifierTriple, Collection<IdentifierTriple>> ReferencedChildren { get; set; } = new Dictionary<IdentifierTriple, Collection<IdentifierTriple>>();
}
