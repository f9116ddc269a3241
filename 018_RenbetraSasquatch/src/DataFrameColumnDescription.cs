using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch;

/// <summary>Metadata for one source column.</summary>
public sealed partial class DataFrameColumnDescription
{
    internal DataFrameColumnDescription(
        int index,
        Field field,
        string? label,
        string? format,
        int? width,
        int? decimals,
        string? informat) : this(
        index, field.Name, label, field.DataType, DataFrameSourceFormat.FeatherV2, SasColumnStorageKind.Unknown, null, null, format, width, decimals, informat,
        null, null, null, feather: field) { }
    internal DataFrameColumnDescription(int index, string name, IArrowType type, DataFrameSourceFormat format, RColumnMetadata r) : this(index, name, null, type, format, SasColumnStorageKind.Unknown, null,null,null,null,null,null,null,null,null,null,null,null,r) { }
    internal DataFrameColumnDescription(
        int sourceIndex,
        string? name,
        string? label,
        IArrowType arrowType,
        DataFrameSourceFormat sourceFormat,
        SpssColumnMetadata spss) : this(
        sourceIndex, name, label, arrowType, sourceFormat,
        spss.StorageKind == SpssStorageKind.Numeric ? SasColumnStorageKind.Numeric : SasColumnStorageKind.Character,
        null, spss.StorageWidth == 0 ? 8 : spss.StorageWidth, spss.PrintFormat.ToString(),
        spss.PrintFormat.Width, spss.PrintFormat.Decimals, spss.WriteFormat.ToString(),
        null, null, null, spss)
    { }
    private DataFrameColumnDescription(
        int sourceIndex,
        string? name,
        string? label,
        IArrowType arrowType,
        DataFrameSourceFormat sourceFormat,
        SasColumnStorageKind storageKind,
        int? sourceOffset,
        int? storageLength,
        string? format,
        int? formatWidth,
        int? formatDecimals,
        string? informat,
        Sas7bdatColumnMetadata? sas,
        SasXportColumnMetadata? xport,
        SasNumericTypeEvidence? typeDetermination,
        SpssColumnMetadata? spss = null,
        StataColumnMetadata? stata = null,
        LotusColumnMetadata? lotus = null,
        RColumnMetadata? r = null,
        Field? feather = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
        ArgumentNullException.ThrowIfNull(name);
        // R and Feather columns may have an empty name, though never a null one; every other
        // format requires a non-empty name.
        if (r is null && feather is null) ArgumentException.ThrowIfNullOrEmpty(name);
        if (!Enum.IsDefined(sourceFormat)) throw new ArgumentOutOfRangeException(nameof(sourceFormat));
        if (!Enum.IsDefined(storageKind)) throw new ArgumentOutOfRangeException(nameof(storageKind));

        if (sourceOffset < 0) throw new ArgumentOutOfRangeException(nameof(sourceOffset));
        // A null length is allowed. A zero length is accepted only for Stata alias columns; every
        // other value must be positive.
        if (storageLength <= 0 && !(storageLength == 0 && stata?.StorageType == StataStorageType.Alias)) throw new ArgumentOutOfRangeException(nameof(storageLength));
        if (formatWidth < 0) throw new ArgumentOutOfRangeException(nameof(formatWidth));
        if (formatDecimals < 0) throw new ArgumentOutOfRangeException(nameof(formatDecimals));
        // Each per-column attachment must match the source format, exactly as the description
        // constructor requires at the dataset level.
        if ((sourceFormat == DataFrameSourceFormat.Sas7bdat) != (sas is not null) ||
            (sourceFormat == DataFrameSourceFormat.SasXport) != (xport is not null) ||
            DataFrameDescription.IsSpss(sourceFormat) != (spss is not null) ||
            (sourceFormat == DataFrameSourceFormat.StataDta) != (stata is not null) ||
            (sourceFormat == DataFrameSourceFormat.Lotus) != (lotus is not null) ||
            DataFrameDescription.IsR(sourceFormat) != (r is not null) ||
            (sourceFormat == DataFrameSourceFormat.FeatherV2) != (feather is not null))
            throw new ArgumentException("The source format must agree with exactly one parsed column attachment.", nameof(sourceFormat));
        SourceIndex = sourceIndex;
        Name = name;
        Label = label;
        ArrowType = arrowType ?? throw new ArgumentNullException(nameof(arrowType));
        SourceFormat = sourceFormat;
        StorageKind = storageKind;
        SourceOffset = sourceOffset;
        StorageLength = storageLength;
        Format = format;
        FormatWidth = formatWidth;
        FormatDecimals = formatDecimals;
        Informat = informat;
        Sas = sas;
        Xport = xport;
        TypeDetermination = typeDetermination;
        Spss = spss;
        Stata = stata;
        Lotus = lotus;
        R = r;
        Feather = feather;
    }

    /// <summary>Creates column metadata for caller-authored data-frame serialization.</summary>
    public static DataFrameColumnDescription Create(
        int sourceIndex,
        string? name,
        IArrowType arrowType,
        string? label = null,
        int? storageLength = null,
        string? format = null,
        int? formatWidth = null,
        int? formatDecimals = null,
        string? informat = null)
    {
        ArgumentNullException.ThrowIfNull(arrowType);
        // Binary and String Arrow types are stored as Character; every other Arrow type counts as
        // Numeric.
        return new(sourceIndex, name, label, arrowType, DataFrameSourceFormat.Authored,
            arrowType.TypeId is ArrowTypeId.Binary or ArrowTypeId.String ? SasColumnStorageKind.Character : SasColumnStorageKind.Numeric,
            null, storageLength, format, formatWidth, formatDecimals, informat, null, null, null);
    }

    /// <summary>
    /// Only the name changes; all metadata and the source index are kept as they are.
    /// </summary>
    internal DataFrameColumnDescription WithOutputName(string name) => new(
        SourceIndex, name, Label, ArrowType, SourceFormat, StorageKind,
        SourceOffset, StorageLength, Format, FormatWidth, FormatDecimals, Informat, Sas,
        Xport, TypeDetermination, Spss, Stata, Lotus, R, Feather);
    /// <summary>
    /// This requires a SAS7BDAT column; for any other format Sas is null and the dereference
    /// throws.
    /// </summary>
    internal DataFrameColumnDescription WithSasValueLabels(SasColumnValueLabelMetadata labels)
        => new(SourceIndex, Name, Label, ArrowType, Sas!.WithValueLabels(labels), TypeDetermination);

    /// <summary>Zero-based source order.</summary>
    public int SourceIndex { get; }

    /// <summary>Column name.</summary>
    public string? Name { get; }

    /// <summary>Human-readable column description.</summary>
    public string? Label { get; }

    /// <summary>The decoded Arrow type of the column.</summary>
    public IArrowType ArrowType { get; }
    /// <summary>Source format the column was read from.</summary>
    public DataFrameSourceFormat SourceFormat { get; }


    /// <summary>How this column's original values are stored.</summary>
    public SasColumnStorageKind StorageKind { get; }

    /// <summary>Zero-based byte position of its cell within each row.</summary>
    public int? SourceOffset { get; }

    /// <summary>Declared byte length of the stored value.</summary>
    public int? StorageLength { get; }

    /// <summary>Display format as recorded in the file.</summary>
    public string? Format { get; }

    /// <summary>Recorded format width, when present.</summary>
    public int? FormatWidth { get; }

    /// <summary>Recorded format decimal digits, when present and applicable.</summary>
    public int? FormatDecimals { get; }

    /// <summary>Informat as recorded in the file.</summary>
    public string? Informat { get; }

    /// <summary>Original SAS7BDAT storage description, or null for another source.</summary>
    public Sas7bdatColumnMetadata? Sas { get; }

    /// <summary>Original SAS XPORT namestr description, or null for another source.</summary>
    public SasXportColumnMetadata? Xport { get; }
    /// <summary>Original SPSS dictionary metadata, or null for another source.</summary>
    public SpssColumnMetadata? Spss { get; }
    /// <summary>Original Stata column metadata, or null for another source.</summary>
    public StataColumnMetadata? Stata { get; }
    /// <summary>Original Lotus column metadata, or null for another source.</summary>
    public LotusColumnMetadata? Lotus { get; }
    /// <summary>Original R column metadata, or null for another source.</summary>
    public RColumnMetadata? R { get; }
    /// <summary>Source Arrow field for this column, or null for another format.</summary>
    public Field? Feather { get; }
    /// <summary>Decoder evidence for the numeric type determination, when available.</summary>
    public SasNumericTypeEvidence? TypeDetermination { get; }
}
