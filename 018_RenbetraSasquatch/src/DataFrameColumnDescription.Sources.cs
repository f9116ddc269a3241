using Apache.Arrow.Types;

namespace Renbetra.Sasquatch;

public sealed partial class DataFrameColumnDescription
{
    /// <summary>A sas7bdat column: storage, offset, length and formats come from its SAS metadata.</summary>
    internal DataFrameColumnDescription(int sourceIndex, string? name, string? label, IArrowType arrowType,
        Sas7bdatColumnMetadata sas, SasNumericTypeEvidence typeDetermination) : this(
        sourceIndex, name, label, arrowType, DataFrameSourceFormat.Sas7bdat, sas.StorageKind, sas.Offset, sas.Length,
        sas.Format, sas.FormatWidth, sas.FormatDecimals, sas.Informat, sas, null, typeDetermination)
    { }

    /// <summary>An XPORT column: storage, offset, length and formats come from its NAMESTR metadata.</summary>
    internal DataFrameColumnDescription(int sourceIndex, string? name, string? label, IArrowType arrowType,
        SasXportColumnMetadata xport, SasNumericTypeEvidence typeDetermination) : this(
        sourceIndex, name, label, arrowType, DataFrameSourceFormat.SasXport, xport.StorageKind, xport.Offset, xport.StorageLength,
        xport.Format, xport.FormatWidth, xport.FormatDecimals, xport.Informat, null, xport, typeDetermination)
    { }

    /// <summary>A Stata column: text storage is character, an alias has no storage of its own.</summary>
    internal DataFrameColumnDescription(int sourceIndex, string? name, string? label, IArrowType arrowType,
        StataColumnMetadata stata) : this(
        sourceIndex, name, label, arrowType, DataFrameSourceFormat.StataDta,
        stata.StorageType switch
        {
            StataStorageType.String or StataStorageType.StrL => SasColumnStorageKind.Character,
            StataStorageType.Alias => SasColumnStorageKind.Unknown,
            _ => SasColumnStorageKind.Numeric,
        },
        stata.Offset, stata.Width, stata.DisplayFormat.Value, null, null, null, null, null, null, stata: stata)
    { }

    /// <summary>A Lotus worksheet column: text columns are character, the others numeric.</summary>
    internal DataFrameColumnDescription(int sourceIndex, string? name, IArrowType arrowType, LotusColumnMetadata lotus) : this(
        sourceIndex, name, null, arrowType, DataFrameSourceFormat.Lotus,
        arrowType.TypeId is ArrowTypeId.String or ArrowTypeId.Binary ? SasColumnStorageKind.Character : SasColumnStorageKind.Numeric,
        null, null, null, null, null, null, null, null, null, lotus: lotus)
    { }
}
