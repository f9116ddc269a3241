/*
 * Describes a delete request: a DeleteType and three target collections (item identifiers, set
 * identifiers, transaction ids), each starting empty so callers can add without null checks.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

public class DeleteItems
{
    public DeleteType DeleteType { get; set; }
    public Collection<IdentifierTriple> Identifiers { get; set; } = new Collection<IdentifierTriple>();
    public Collection<IdentifierTriple> SetIdentifiers { get; set; } = new Collection<IdentifierTriple>();
    public Collection<long> TransactionIds { get; set; } = new Collection<long>();
}
