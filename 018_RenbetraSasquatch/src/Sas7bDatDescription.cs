namespace Renbetra.Sasquatch;

/// <summary>
/// A source-level description of a complete sas7bdat member. Subheaders, pages, and row indices are not exposed here. Access to rows is
/// provided by the sas7bdat dataframe reader.
/// </summary>
public sealed class Sas7bdatFileMetadata
{
    internal Sas7bdatFileMetadata(
        string encoding,
        SasCompressionKind compression,
        SasByteOrder byteOrder,
        Sas7bdatLayout layout,
        int pageSize,
        long pageCount,
        int headerLength,
        string? release,
        string? platform,
        DateTime? created,
        DateTime? modified,
        ReadOnlyMemory<byte> rawHeaderData,
        long fileLength = -1,
        IReadOnlyList<Sas7bcatDescription>? catalogs = null,
        byte? encodingCode = null,
        string? decodingEncoding = null)
    {
        // The encoding name must be non-empty because DecodingEncoding falls back to it.
        ArgumentException.ThrowIfNullOrEmpty(encoding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);
        ArgumentOutOfRangeException.ThrowIfNegative(pageCount);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(headerLength);
        // -1 is the only negative length allowed; it means the container length is unknown.
        if (fileLength < -1)
        {
            throw new ArgumentOutOfRangeException(nameof(fileLength));
        }

        Encoding = encoding;
        EncodingCode = encodingCode;
        // With no separate decoding name, bytes are decoded with the SAS encoding name itself.
        DecodingEncoding = decodingEncoding ?? encoding;
        Compression = compression;
        ByteOrder = byteOrder;
        Layout = layout;
        PageSize = pageSize;
        PageCount = pageCount;
        HeaderLength = headerLength;
        Release = release;
        Platform = platform;
        Created = created;
        Modified = modified;
        RawHeaderData = rawHeaderData;
        FileLength = fileLength;
        // A null catalog list is stored as empty; a supplied list is copied and rejects null
        // entries.
        Catalogs = catalogs is null ? [] : CatalogModelCollections.Copy(catalogs, nameof(catalogs));
    }

    /// <summary>Gets the normalized uppercase SAS encoding name, or <c>*any</c>.</summary>
    public string Encoding { get; }

    /// <summary>Gets the native SAS encoding byte, or <see langword="null"/> if unavailable.</summary>
    public byte? EncodingCode { get; }

    /// <summary>Gets the .NET encoding name used for interpreting SAS byte values.</summary>
    public string DecodingEncoding { get; }

    /// <summary>Gets a value indicating whether <see cref="Encoding"/> uses the SAS any-format sentinel value.</summary>
    public bool IsEncodingUnspecified => EncodingCode == 0;

    /// <summary>Gets the detected compression representation at the SAS file level.</summary>
    public SasCompressionKind Compression { get; }

    /// <summary>Gets the detected byte order.</summary>
    public SasByteOrder ByteOrder { get; }

    /// <summary>Gets the physical sas7bdat layout detected by <see cref="SasLibrary"/>.</summary>
    public Sas7bdatLayout Layout { get; }

    /// <summary>Gets the header page size in bytes.</summary>
    public int PageSize { get; }

    /// <summary>Gets the declared physical page count.</summary>
    public long PageCount { get; }

    /// <summary>Gets the declared integer header length in bytes.</summary>
    public int HeaderLength { get; }

    /// <summary>Gets the container length to which the reader was configured, or -1 when unknown.</summary>
    public long FileLength { get; }

    /// <summary>Gets the trimmed release string, if present.</summary>
    public string? Release { get; }

    /// <summary>Gets the trimmed host platform string, if present.</summary>
    public string? Platform { get; }

    /// <summary>Gets the member creation timestamp as decoded by the reader, if available.</summary>
    public DateTime? Created { get; }

    /// <summary>Gets the member modification timestamp as decoded by the reader, if available.</summary>
    public DateTime? Modified { get; }

    /// <summary>Gets a copy of the raw header bytes.</summary>
    public ReadOnlyMemory<byte> RawHeaderData { get; }

    /// <summary>Gets complete catalog descriptions retained from a user-supplied validated catalog input.</summary>
    public IReadOnlyList<Sas7bcatDescription> Catalogs { get; }

    /// <summary>
    /// Rebuilds every field and replaces only the catalogs; the constructor runs its checks again.
    /// Any new field must be added here, or it is reset to its default value.
    /// </summary>
    internal Sas7bdatFileMetadata WithCatalogs(IReadOnlyList<Sas7bcatDescription> catalogs)
        => new(
            Encoding,
            Compression,
            ByteOrder,
            Layout,
            PageSize,
            PageCount,
            HeaderLength,
            Release,
            Platform,
            Created,
            Modified,
            RawHeaderData,
            FileLength,
            catalogs,
            EncodingCode,
            DecodingEncoding);
}

/// <summary>
/// Source-level column metadata. Labels and formats are source names; no logical value conversion is performed. The offsets and lengths
/// describe the member's row layout.
/// </summary>
public sealed class Sas7bdatColumnMetadata
{
    internal Sas7bdatColumnMetadata(
        SasColumnStorageKind storageKind,
        int offset,
        int length,
        string? format,
        int? formatWidth,
        int? formatDecimals,
        string? informat,
        int? informatWidth = null,
        int? informatDecimals = null,
        SasColumnValueLabelMetadata? valueLabels = null)
    {
        // Offset 0 is a valid start of row, but a zero-length column is rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        StorageKind = storageKind;
        Offset = offset;
        Length = length;
        Format = format;
        FormatWidth = formatWidth;
        FormatDecimals = formatDecimals;
        Informat = informat;
        InformatWidth = informatWidth;
        InformatDecimals = informatDecimals;
        ValueLabels = valueLabels;
    }

    /// <summary>Gets the SAS storage representation.</summary>
    public SasColumnStorageKind StorageKind { get; }

    /// <summary>Gets the byte offset within a decompressed row.</summary>
    public int Offset { get; }

    /// <summary>Gets the byte length within a decompressed row.</summary>
    public int Length { get; }

    /// <summary>Gets the trimmed column format name from column text, when present.</summary>
    public string? Format { get; }

    /// <summary>Gets the declared display width for <see cref="Format"/>, if present.</summary>
    public int? FormatWidth { get; }

    /// <summary>Gets the declared decimal display width for <see cref="Format"/>, if present.</summary>
    public int? FormatDecimals { get; }

    /// <summary>Gets the trimmed column informat name from column text, when present.</summary>
    public string? Informat { get; }

    /// <summary>Gets the declared input width for <see cref="Informat"/>, if present.</summary>
    public int? InformatWidth { get; }

    /// <summary>Gets the declared input decimal width for <see cref="Informat"/>, if present.</summary>
    public int? InformatDecimals { get; }

    /// <summary>Gets explicit value-label resolution metadata. This remains separate from dataframe label annotations and logical values.</summary>
    public SasColumnValueLabelMetadata? ValueLabels { get; }

    /// <summary>
    /// Returns a copy with only the value-label metadata replaced; all layout and format fields are
    /// passed through unchanged.
    /// </summary>
    internal Sas7bdatColumnMetadata WithValueLabels(SasColumnValueLabelMetadata labels)
        => new(StorageKind, Offset, Length, Format, FormatWidth, FormatDecimals, Informat, InformatWidth, InformatDecimals, labels);
}

/// <summary>
/// Evidence used for a conservative .NET element type choice. The reader does not retain rows, so this cannot prove every value in the
/// data; <see cref="NonMissingValueCount"/> describes only the values that were sampled or examined.
/// </summary>
public sealed class SasNumericTypeEvidence
{
    internal SasNumericTypeEvidence(
        SasNumericTypeDeterminationMethod method,
        long nonMissingValueCount,
        double? minimum,
        double? maximum,
        bool allValuesWereIntegral)
    {
        // A count of zero is allowed, and in that case Minimum and Maximum may be null.
        ArgumentOutOfRangeException.ThrowIfNegative(nonMissingValueCount);
        Method = method;
        NonMissingValueCount = nonMissingValueCount;
        Minimum = minimum;
        Maximum = maximum;
        AllValuesWereIntegral = allValuesWereIntegral;
    }

    /// <summary>Gets the method by which the numeric contract was determined.</summary>
    public SasNumericTypeDeterminationMethod Method { get; }

    /// <summary>Gets the number of non-blank numeric values used as evidence.</summary>
    public long NonMissingValueCount { get; }

    /// <summary>Gets the smallest non-blank value used as evidence, when values were examined.</summary>
    public double? Minimum { get; }

    /// <summary>Gets the largest non-blank value used as evidence, when values were examined.</summary>
    public double? Maximum { get; }

    /// <summary>Gets a value indicating whether every non-blank evidence value was an exact signed 64-bit integer.</summary>
    public bool AllValuesWereIntegral { get; }
}

/// <summary>A sas7bdat file diagnostic with an optional byte offset.</summary>
public sealed record Sas7bdatDiagnostic(string Code, string Message, long? Offset = null);
