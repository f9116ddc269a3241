/*
 * Read-only public views of parsed SPSS (.sav, .zsav, portable) and Stata metadata. Internal
 * constructors copy values out of internal dataset and column objects, and wrap each collection in
 * Array.AsReadOnly over a fresh array, so the snapshot keeps its contents if the source list later
 * changes. SpssFileMetadata is the root: it builds a SpssZsavMetadata only for zsav input and a
 * SpssSavStorageMetadata only for non-portable files with a long enough header. Missing values and
 * the Stata text types also have public factories that check their input before building an
 * instance.
 */
using System.Collections;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>
/// Slot counts for a .sav or .zsav file. SpssFileMetadata derives InferredContinuationSlots as
/// EffectiveDataSlots minus PhysicalDictionarySlots, so 12 effective slots over 10 physical ones
/// gives 2, and a negative value is passed through unchanged.
/// </summary>
public sealed record SpssSavStorageMetadata(
    int DeclaredCaseSlots,
    int PhysicalDictionarySlots,
    int EffectiveDataSlots,
    int InferredContinuationSlots);

public sealed record SpssZsavBlockDescription(
    long ExpandedOffset,
    long PhysicalOffset,
    int ExpandedSize,
    int CompressedSize);

public sealed class SpssZsavMetadata
{
    internal SpssZsavMetadata(Renbetra.Sasquatch.Internal.SpssDataset data)
    {
        RawHeader = data.ZsavHeader;
        RawTrailerHeader = data.ZsavTrailer;
        // Each internal block becomes a public record holding the same four offsets and sizes, in
        // the source order.
        Blocks = Array.AsReadOnly(data.ZsavBlocks
            .Select(b => new SpssZsavBlockDescription(
                b.ExpandedOffset, b.PhysicalOffset, b.ExpandedSize, b.CompressedSize))
            .ToArray());
    }

    public ReadOnlyMemory<byte> RawHeader { get; }
    public ReadOnlyMemory<byte> RawTrailerHeader { get; }
    public IReadOnlyList<SpssZsavBlockDescription> Blocks { get; }
}

/// <summary>
/// RawCode follows the factories below: Discrete stores the count of values (0 to 3), Range stores
/// -2 for a range alone and -3 for a range plus one discrete value, and None uses 0 with no values.
/// </summary>
public sealed class SpssMissingValues
{
    internal SpssMissingValues(
        int code, IEnumerable<SpssValue> discrete, SpssValue? lower = null, SpssValue? upper = null,
        bool lowerUnbounded = false, bool upperUnbounded = false)
    {
        RawCode = code;
        DiscreteValues = Array.AsReadOnly(discrete.ToArray());
        Lower = lower;
        Upper = upper;
        LowerUnbounded = lowerUnbounded;
        UpperUnbounded = upperUnbounded;
    }

    public int RawCode { get; }
    public IReadOnlyList<SpssValue> DiscreteValues { get; }
    public SpssValue? Lower { get; }
    public SpssValue? Upper { get; }
    public bool LowerUnbounded { get; }
    public bool UpperUnbounded { get; }
    /// <summary>
    /// Any endpoint or open-end flag counts as a range. Because Range sets LowerUnbounded whenever
    /// lower is null, every instance it builds reports true, while None and Discrete report false.
    /// </summary>
    public bool HasRange => Lower is not null || Upper is not null || LowerUnbounded || UpperUnbounded;
    public static SpssMissingValues None { get; } = new(0, []);

    public static SpssMissingValues Discrete(params SpssValue[] values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Null elements are rejected as well as more than three values. An empty array passes and
        // gives code 0, like None but as a separate instance.
        if (values.Length > 3 || values.Any(value => value is null))
        {
            throw new ArgumentException(
                "SPSS permits at most three discrete missing values.", nameof(values));
        }

        return new SpssMissingValues(values.Length, values);
    }

    public static SpssMissingValues Range(
        double? lower, double? upper, double? discrete = null)
    {
        // NaN and infinities are refused for all three inputs. The lifted comparison lower > upper
        // is false when either side is null, so open-ended ranges pass: Range(5, 1) throws, but
        // Range(null, 9) passes.
        if (lower is { } low && !double.IsFinite(low)
            || upper is { } high && !double.IsFinite(high)
            || discrete is { } single && !double.IsFinite(single)
            || lower > upper)
        {
            throw new ArgumentException("Missing range endpoints must be ordered finite numbers.");
        }

        // A missing endpoint becomes a null bound plus an unbounded flag. For example, Range(null,
        // 9, 0) gives code -3, Lower null, LowerUnbounded true, Upper 9 and one discrete value 0.
        return new SpssMissingValues(
            discrete is null ? -2 : -3,
            discrete is { } value ? new[] { SpssValue.FromNumber(value) } : Array.Empty<SpssValue>(),
            lower is { } low2 ? SpssValue.FromNumber(low2) : null,
            upper is { } high2 ? SpssValue.FromNumber(high2) : null,
            lower is null,
            upper is null);
    }
}

public sealed class SpssColumnMetadata
{
    internal SpssColumnMetadata(Renbetra.Sasquatch.Internal.SpssColumn column, SpssNumericTypeEvidence evidence)
    {
        // A width of 0 marks a numeric column, and any other width marks a string column.
        StorageKind = column.Width == 0 ? SpssStorageKind.Numeric : SpssStorageKind.String;
        ShortName = column.ShortName;
        StorageWidth = column.Width;
        DictionarySlot = column.Slot;
        // A column in dictionary slot 0 gets no data slot offset. Every other slot exposes the
        // offset stored on the internal column.
        DataSlotOffset = column.Slot == 0 ? default(int?) : column.DataSlotOffset;
        PrintFormat = column.Print;
        WriteFormat = column.Write;
        RawName = column.RawName;
        MissingValues = column.Missing;
        ValueLabels = Array.AsReadOnly(column.Labels.ToArray());
        Segments = Array.AsReadOnly(column.Segments.ToArray());
        Attributes = Array.AsReadOnly(column.Attributes.ToArray());
        Measure = column.Measure;
        DisplayWidth = column.DisplayWidth;
        Alignment = column.Alignment;
        TypeDetermination = evidence;
    }

    public SpssStorageKind StorageKind { get; }
    public string ShortName { get; }
    public int StorageWidth { get; }
    public int DictionarySlot { get; }
    public int? DataSlotOffset { get; }
    public ReadOnlyMemory<byte> RawName { get; }
    public SpssFormat PrintFormat { get; }
    public SpssFormat WriteFormat { get; }
    public SpssMissingValues MissingValues { get; }
    public IReadOnlyList<SpssValueLabel> ValueLabels { get; }
    public IReadOnlyList<SpssStringSegment> Segments { get; }
    public IReadOnlyList<SpssAttribute> Attributes { get; }
    public int? Measure { get; }
    public int? DisplayWidth { get; }
    public int? Alignment { get; }
    public SpssNumericTypeEvidence TypeDetermination { get; }
}

public sealed class SpssFileMetadata
{
    internal SpssFileMetadata(Renbetra.Sasquatch.Internal.SpssDataset dataset)
    {
        Format = dataset.Format;
        Compression = dataset.Compression;
        ByteOrder = dataset.ByteOrder;
        FloatingPointFormat = dataset.FloatingPointFormat;
        // Portable files report a fixed descriptive name here instead of an Encoding's WebName.
        Encoding = dataset.Format == SpssFileFormat.Por ? "SPSS portable character table" : dataset.Encoding.WebName;
        EncodingSource = dataset.EncodingSource;
        Product = dataset.Product;
        CreationDate = dataset.CreationDate;
        CreationTime = dataset.CreationTime;
        DeclaredRowCount = dataset.DeclaredRows;
        ExtendedDeclaredRowCount = dataset.ExtendedRows;
        RowCountSource = dataset.CountSource;
        WeightVariableIndex = dataset.WeightIndex;
        RawHeader = dataset.RawHeader;
        RawEncryptionHeader = dataset.EncryptionHeader;
        // Encryption is inferred only from a non-empty encryption header, so an empty header means
        // not encrypted.
        IsEncrypted = !RawEncryptionHeader.IsEmpty;
        Dictionary = Array.AsReadOnly(dataset.Records.ToArray());
        Diagnostics = dataset.Diagnostics.Snapshot();
        Documents = Array.AsReadOnly(dataset.Documents.ToArray());
        Attributes = Array.AsReadOnly(dataset.Attributes.ToArray());
        VariableSets = Array.AsReadOnly(dataset.VariableSets.ToArray());
        MultipleResponseSets = Array.AsReadOnly(dataset.MultipleResponseSets.ToArray());
        PortableTranslationTable = dataset.PorTable;
        // Each candidate table is copied into its own read-only byte list, nested inside a
        // read-only list of candidates.
        PortableTranslationCandidates = Array.AsReadOnly(dataset.PorCandidates
            .Select(x => (IReadOnlyList<byte>)Array.AsReadOnly(x.ToArray())).ToArray());
        PortableVersion = dataset.PorVersion;
        PortablePrecision = dataset.PorPrecision;
        Author = dataset.Author;
        Subproduct = dataset.Subproduct;
        Zsav = dataset.Format == SpssFileFormat.Zsav ? new(dataset) : null;
        // Storage data is skipped for portable files and for headers shorter than 72 bytes,
        // because the declared slot count is a 4-byte integer read at offset 68, which needs bytes
        // 68 through 71. Zsav files qualify as well as plain .sav files.
        SavStorage = dataset.Format == SpssFileFormat.Por || dataset.RawHeader.Length < 72
            ? null
            : new(dataset.Int32(dataset.RawHeader.AsSpan(68)), dataset.PhysicalSlotCount,
                dataset.SlotCount, dataset.SlotCount - dataset.PhysicalSlotCount);
        ContinuationInferences = Array.AsReadOnly(dataset.ContinuationInferences.ToArray());
    }

    public SpssFileFormat Format { get; }
    public SpssCompression Compression { get; }
    public SpssByteOrder? ByteOrder { get; }
    public SpssFloatingPointFormat? FloatingPointFormat { get; }
    public string Encoding { get; }
    public string EncodingSource { get; }
    public string Product { get; }
    public string CreationDate { get; }
    public string CreationTime { get; }
    public long? DeclaredRowCount { get; }
    public long? ExtendedDeclaredRowCount { get; }
    public SpssRowCountSource RowCountSource { get; }
    public int? WeightVariableIndex { get; }
    public bool IsEncrypted { get; }
    public ReadOnlyMemory<byte> RawHeader { get; }
    public ReadOnlyMemory<byte> RawEncryptionHeader { get; }
    public IReadOnlyList<SpssDictionaryRecord> Dictionary { get; }
    public IReadOnlyList<SpssDiagnostic> Diagnostics { get; }
    public IReadOnlyList<string> Documents { get; }
    public IReadOnlyList<SpssAttribute> Attributes { get; }
    public IReadOnlyList<SpssVariableSet> VariableSets { get; }
    public IReadOnlyList<SpssMultipleResponseSet> MultipleResponseSets { get; }
    public ReadOnlyMemory<byte> PortableTranslationTable { get; }
    public IReadOnlyList<IReadOnlyList<byte>> PortableTranslationCandidates { get; }
    public char? PortableVersion { get; }
    public int? PortablePrecision { get; }
    public string Author { get; }
    public string Subproduct { get; }
    /// <summary>
    /// Null unless the format is Zsav.
    /// </summary>
    public SpssZsavMetadata Zsav { get; }
    /// <summary>
    /// Null for portable files or short headers.
    /// </summary>
    public SpssSavStorageMetadata SavStorage { get; }
    public IReadOnlyList<SpssContinuationInference> ContinuationInferences { get; }
}

/// <summary>
/// Pairs a string with the bytes it came from or encodes to. IsDecoded is true for values built
/// from strings, and internal callers may set it false.
/// </summary>
public sealed class StataText
{
    public string Value { get; }
    public bool IsDecoded { get; }
    public IReadOnlyList<byte> Bytes { get; }

    public static StataText FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The strict encoder writes no BOM and throws on invalid input such as a lone surrogate,
        // so the stored bytes are always well-formed UTF-8.
        return new StataText(value, new UTF8Encoding(false, true).GetBytes(value));
    }

    internal StataText(string value, byte[] bytes, bool isDecoded = true)
    {
        Value = value;
        // Array.AsReadOnly wraps the given array without copying it, so callers must not change
        // the array after passing it in.
        Bytes = Array.AsReadOnly(bytes);
        IsDecoded = isDecoded;
    }

    public override string ToString() => Value;
}

public sealed record StataCharacteristic(StataText Variable, StataText Name, StataText Contents)
{
    /// <summary>
    /// Each string is turned into StataText through FromString, so an invalid string throws here.
    /// </summary>
    public StataCharacteristic(string variable, string name, string contents)
        : this(StataText.FromString(variable), StataText.FromString(name), StataText.FromString(contents))
    {
    }
}

public sealed record StataValueLabel(int Value, StataText Label)
{
    public StataValueLabel(int value, string label) : this(value, StataText.FromString(label))
    {
    }
}

public sealed class StataValueLabelTable
{
    public StataText Name { get; }
    public IReadOnlyList<StataValueLabel> Labels { get; }
    public IReadOnlyList<byte> RawBytes { get; }

    /// <summary>
    /// The name must contain non-whitespace text. The labels are copied into a new array, and
    /// user-built tables carry no raw bytes.
    /// </summary>
    public static StataValueLabelTable Create(string name, IEnumerable<StataValueLabel> labels)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(labels);
        return new StataValueLabelTable(StataText.FromString(name), [.. labels], []);
    }

    /// <summary>
    /// The labels and raw arrays are wrapped, not copied, so callers hand over ownership of both.
    /// </summary>
    internal StataValueLabelTable(
        StataText name, StataValueLabel[] labels, byte[] raw)
    {
        Name = name;
        Labels = Array.AsReadOnly(labels);
        RawBytes = Array.AsReadOnly(raw);
    }
}
