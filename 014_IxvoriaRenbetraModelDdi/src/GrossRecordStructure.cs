using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi;

/// <summary>
/// DDI Gross Record Structure.
/// </summary>
public class GrossRecordStructure : IdentifiableBase
{
    /// <summary>
    /// Only the identifier of the logical record is kept, not the record itself, so traversal
    /// reaches no child here.
    /// </summary>
    private IdentifierTriple logicalRecordReference;

    /// <summary>
    /// Reference to a DDI logical record.
    /// </summary>
    public IdentifierTriple LogicalRecordReference
    {
        get
        {
            return this.logicalRecordReference;
        }
        set
        {
            // Equality uses IdentifierTriple's == operator, so what counts as unchanged depends on
            // how that type defines it.
            if (this.logicalRecordReference == value)
            {
                return;
            }
            this.logicalRecordReference = value;
            this.RaisePropertyChanged(nameof(this.LogicalRecordReference));
        }
    }
}
