namespace Renbetra.Sasquatch;

/// <summary>A logical value produced by a source-preserving SAS value-label conversion.</summary>
public readonly struct SasLogicalValue
{
    /// <summary>
    /// One struct holds every kind, and only the fields that match Kind carry meaning; the
    /// accessors throw for other kinds instead of returning the unused zero fields.
    /// </summary>
    private readonly string? _stringValue;
    private readonly double _doubleValue;
    private readonly long _integerValue;
    private readonly uint _rawMissingTag;
    /// <summary>
    /// A zero tag byte is a possible value, so a separate flag records whether a normalized tag
    /// exists.
    /// </summary>
    private readonly byte _normalizedMissingTag;
    private readonly bool _hasNormalizedMissingTag;

    private SasLogicalValue(
        SasLogicalValueKind kind,
        string? stringValue,
        double doubleValue,
        long integerValue,
        uint rawMissingTag,
        byte normalizedMissingTag,
        bool hasNormalizedMissingTag)
    {
        Kind = kind;
        _stringValue = stringValue;
        _doubleValue = doubleValue;
        _integerValue = integerValue;
        _rawMissingTag = rawMissingTag;
        _normalizedMissingTag = normalizedMissingTag;
        _hasNormalizedMissingTag = hasNormalizedMissingTag;
    }

    /// <summary>Gets the logical value kind.</summary>
    public SasLogicalValueKind Kind { get; }

    /// <summary>Gets the decoded value for a <see cref="SasLogicalValueKind.Utf8"/> value.</summary>
    public string Utf8Value => this is { Kind: SasLogicalValueKind.Utf8 }
        ? _stringValue!
        : throw WrongKind(nameof(Utf8Value));

    /// <summary>Gets the value for a <see cref="SasLogicalValueKind.Float64"/> value.</summary>
    public double Float64Value => this is { Kind: SasLogicalValueKind.Float64 }
        ? _doubleValue
        : throw WrongKind(nameof(Float64Value));

    /// <summary>Gets the value for a <see cref="SasLogicalValueKind.Int8"/>, <see cref="SasLogicalValueKind.UInt8"/>, <see cref="SasLogicalValueKind.Int16"/>, <see cref="SasLogicalValueKind.UInt16"/>, <see cref="SasLogicalValueKind.Int32"/>, or <see cref="SasLogicalValueKind.UInt32"/> value.</summary>
    public long IntegerValue => this is { Kind:
        SasLogicalValueKind.Int8 or
        SasLogicalValueKind.UInt8 or
        SasLogicalValueKind.Int16 or
        SasLogicalValueKind.UInt16 or
        SasLogicalValueKind.Int32 or
        SasLogicalValueKind.UInt32
    }
        ? _integerValue
        : throw WrongKind(nameof(IntegerValue));

    /// <summary>Gets the raw SAS missing tag for a missing logical value.</summary>
    public uint RawMissingTag => IsMissing ? _rawMissingTag : throw WrongKind(nameof(RawMissingTag));

    /// <summary>Gets the normalized missing-tag byte for an R-compatible missing value, or <see langword="null"/> for another missing tag.</summary>
    public byte? NormalizedMissingTag => IsMissing && _hasNormalizedMissingTag ? _normalizedMissingTag : null;

    /// <summary>Gets a value indicating whether this is a missing logical value.</summary>
    public bool IsMissing => Kind is SasLogicalValueKind.SystemMissing or SasLogicalValueKind.TaggedMissing or SasLogicalValueKind.UnknownMissing;

    /// <summary>
    /// A null string is rejected here so Utf8Value can return the stored field with the
    /// null-forgiving operator.
    /// </summary>
    internal static SasLogicalValue Utf8(string value)
        => new(SasLogicalValueKind.Utf8, value ?? throw new ArgumentNullException(nameof(value)), 0, 0, 0, 0, false);

    internal static SasLogicalValue Float64(double value)
        => new(SasLogicalValueKind.Float64, null, value, 0, 0, 0, false);

    /// <summary>
    /// Only the six integer kinds are accepted, which matches the set that IntegerValue allows.
    /// Other kinds, such as Float64 or missing, throw.
    /// </summary>
    internal static SasLogicalValue Integer(SasLogicalValueKind kind, long value)
        => kind is SasLogicalValueKind.Int8 or SasLogicalValueKind.UInt8 or SasLogicalValueKind.Int16 or
            SasLogicalValueKind.UInt16 or SasLogicalValueKind.Int32 or SasLogicalValueKind.UInt32
            ? new(kind, null, 0, value, 0, 0, false)
            : throw new ArgumentOutOfRangeException(nameof(kind));

    /// <summary>
    /// The logical missing kind mirrors the key kind one to one; a key that is not missing throws.
    /// </summary>
    internal static SasLogicalValue Missing(Sas7bcatKey key)
    {
        var kind = key.Kind switch
        {
            Sas7bcatKeyKind.SystemMissing => SasLogicalValueKind.SystemMissing,
            Sas7bcatKeyKind.TaggedMissing => SasLogicalValueKind.TaggedMissing,
            Sas7bcatKeyKind.UnknownMissing => SasLogicalValueKind.UnknownMissing,
            _ => throw new ArgumentException("The catalog key is not missing.", nameof(key)),
        };
        // When the key has no normalized tag, 0 is stored with the flag false, so
        // NormalizedMissingTag returns null and not 0.
        return new(
            kind,
            null,
            0,
            0,
            key.RawMissingTag,
            key.NormalizedMissingTag ?? (byte)0,
            key.NormalizedMissingTag.HasValue);
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so the expression-bodied accessors can use it
    /// in throw expressions.
    /// </summary>
    private InvalidOperationException WrongKind(string property)
        => new($"{property} is not available for a {Kind} logical value.");
}

/// <summary>A catalog value-label candidate for a variable's declared format.</summary>
public sealed class SasValueLabelCandidate
{
    internal SasValueLabelCandidate(
        int catalogIndex,
        Sas7bcatDescription catalog,
        int formatIndex,
        Sas7bcatFormatDescription format,
        bool isStorageCompatible)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(catalogIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(formatIndex);
        CatalogIndex = catalogIndex;
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        FormatIndex = formatIndex;
        Format = format ?? throw new ArgumentNullException(nameof(format));
        IsStorageCompatible = isStorageCompatible;
    }

    /// <summary>Gets the zero-based index of <see cref="Catalog"/> in the supplied catalog sequence.</summary>
    public int CatalogIndex { get; }

    /// <summary>Gets the complete immutable description of the catalog containing <see cref="Format"/>.</summary>
    public Sas7bcatDescription Catalog { get; }

    /// <summary>Gets the zero-based index of <see cref="Format"/> in <see cref="Catalog"/>.</summary>
    public int FormatIndex { get; }

    /// <summary>Gets the catalog value-label format candidate.</summary>
    public Sas7bcatFormatDescription Format { get; }

    /// <summary>Gets a value indicating whether the candidate type can be represented by its column.</summary>
    public bool IsStorageCompatible { get; }
}

/// <summary>A source association whose logical value was converted under a selected candidate's SAS dialect and column type.</summary>
public sealed class SasResolvedValueLabelAssociation
{
    internal SasResolvedValueLabelAssociation(
        Sas7bcatValueLabelAssociation source,
        SasValueLabelConversionStatus conversionStatus,
        SasLogicalValue logicalValue)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        ConversionStatus = conversionStatus;
        LogicalValue = logicalValue;
    }

    /// <summary>Gets the unchanged source association.</summary>
    public Sas7bcatValueLabelAssociation Source { get; }

    /// <summary>Gets whether the source key was convertible.</summary>
    public SasValueLabelConversionStatus ConversionStatus { get; }

    /// <summary>Gets the converted logical value when available.</summary>
    public SasLogicalValue LogicalValue { get; }
}

/// <summary>The source and compatibility resolution of a single column's requested value-label format.</summary>
public sealed class SasColumnValueLabelMetadata
{
    internal SasColumnValueLabelMetadata(
        SasValueLabelResolutionStatus status,
        string? referencedFormatName,
        IReadOnlyList<SasValueLabelCandidate> candidates,
        SasValueLabelCandidate? resolvedCandidate,
        System.Collections.ObjectModel.ReadOnlyCollection<SasResolvedValueLabelAssociation> associations)
    {
        ReferencedFormatName = referencedFormatName;
        Candidates = CatalogModelCollections.Copy(candidates, nameof(candidates));
        Associations = associations;
        // Resolved and a non-null candidate must go together: Resolved needs a candidate, and
        // every other status must have none.
        if ((status == SasValueLabelResolutionStatus.Resolved) != (resolvedCandidate is not null))
        {
            throw new ArgumentException(
                status == SasValueLabelResolutionStatus.Resolved
                    ? "A resolved column must identify its catalog candidate."
                    : "An unresolved column cannot identify a resolved candidate.",
                nameof(resolvedCandidate));
        }
        // Associations belong only to a resolved candidate, so any other status must pass an empty
        // collection.
        if (status != SasValueLabelResolutionStatus.Resolved && Associations.Count != 0)
        {
            throw new ArgumentException("Only a resolved column can expose converted associations.", nameof(associations));
        }
        // Status and the candidate are assigned only after both checks pass.
        Status = status;
        ResolvedCandidate = resolvedCandidate;
    }

    /// <summary>Gets the resolution result for the column's declared format.</summary>
    public SasValueLabelResolutionStatus Status { get; }

    /// <summary>Gets the trimmed format name referenced by the source column, if present.</summary>
    public string? ReferencedFormatName { get; }

    /// <summary>Gets candidates whose format name matches <see cref="ReferencedFormatName"/>, in catalog/index/storage order.</summary>
    public IReadOnlyList<SasValueLabelCandidate> Candidates { get; }

    /// <summary>Gets the chosen compatible candidate, if resolution succeeds.</summary>
    public SasValueLabelCandidate? ResolvedCandidate { get; }

    /// <summary>Gets the resolved candidate's source associations and available logical conversions.</summary>
    public IReadOnlyList<SasResolvedValueLabelAssociation> Associations { get; }

    /// <summary>Gets the resolved candidate's explicit default label record, if one was present in the catalog.</summary>
    public Sas7bcatLabelDescription? DefaultLabel => ResolvedCandidate?.Format.DefaultLabel;
}

/// <summary>One dataframe column and its source-preserving SAS value-label metadata.</summary>
public sealed class SasColumnValueLabelResolution
{
    private readonly SasColumnValueLabelMetadata _metadata;

    /// <summary>
    /// All value-label members delegate to the metadata, so this wrapper adds only the column.
    /// </summary>
    internal SasColumnValueLabelResolution(DataFrameColumnDescription column, SasColumnValueLabelMetadata metadata)
    {
        Column = column ?? throw new ArgumentNullException(nameof(column));
        _metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
    }

    /// <summary>Gets the immutable dataframe column description.</summary>
    public DataFrameColumnDescription Column { get; }

    /// <summary>Gets the resolution result.</summary>
    public SasValueLabelResolutionStatus Status => _metadata.Status;

    /// <summary>Gets the trimmed format name requested by the source column, if present.</summary>
    public string? ReferencedFormatName => _metadata.ReferencedFormatName;

    /// <summary>Gets matching candidates in catalog/index/storage order.</summary>
    public IReadOnlyList<SasValueLabelCandidate> Candidates => _metadata.Candidates;

    /// <summary>Gets the chosen candidate, or <see langword="null"/> when unresolved or ambiguous.</summary>
    public SasValueLabelCandidate? ResolvedCandidate => _metadata.ResolvedCandidate;

    /// <summary>Gets the resolved candidate's associations in stored order.</summary>
    public IReadOnlyList<SasResolvedValueLabelAssociation> Associations => _metadata.Associations;

    /// <summary>Gets the resolved candidate's explicit default label record, if present.</summary>
    public Sas7bcatLabelDescription? DefaultLabel => _metadata.DefaultLabel;
}

/// <summary>The dataframe descriptions and source-preserving column-resolution results produced for one independent data file.</summary>
public sealed class SasDataFrameValueLabelResolution
{
    internal SasDataFrameValueLabelResolution(
        DataFrameDescription dataFrame,
        IReadOnlyList<Sas7bcatDescription> catalogs,
        IReadOnlyList<SasColumnValueLabelResolution> columns)
    {
        DataFrame = dataFrame ?? throw new ArgumentNullException(nameof(dataFrame));
        Catalogs = CatalogModelCollections.Copy(catalogs, nameof(catalogs));
        Columns = CatalogModelCollections.Copy(columns, nameof(columns));
        // Results match columns by position, so the two counts must be equal; a column with no
        // labels still needs its own entry.
        if (Columns.Count != DataFrame.Columns.Count)
        {
            throw new ArgumentException("A dataframe resolution must contain exactly one result per column.", nameof(columns));
        }
    }

    /// <summary>Gets the supplied dataframe description.</summary>
    public DataFrameDescription DataFrame { get; }

    /// <summary>Gets the complete catalog descriptions supplied for explicit resolution.</summary>
    public IReadOnlyList<Sas7bcatDescription> Catalogs { get; }

    /// <summary>Gets column-resolution metadata in dataframe column order.</summary>
    public IReadOnlyList<SasColumnValueLabelResolution> Columns { get; }
}
