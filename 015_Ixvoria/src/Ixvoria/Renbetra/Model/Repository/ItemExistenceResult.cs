/*
 * Existence answer for one identifier: whether the item exists, whether it is deprecated, and an
 * optional row id.
 */
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Repository;

public class ItemExistenceResult
{
    public IdentifierTriple Identifier { get; set; }
    public long? RowId { get; set; }
    public bool Exists { get; set; }
    public bool IsDeprecated { get; set; }
}
