/*
 * Defines the in-memory model a parsed XPORT file is built into: a library with its header fields
 * and diagnostics, holding members that each carry header records, variables, long-metadata
 * definitions and row-count candidates. Members also decide how many observation rows to read,
 * preferring an exact count and otherwise choosing among candidates according to a policy.
 * Candidate arrays are read with the largest count first and the smallest last. The library owns
 * the data source, forwards positioned reads to it until disposed, and disposes it once, whichever
 * dispose method runs first.
 */
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Describes one problem found while reading; offset, member index and column index are optional
/// and default to null when not supplied.
/// </summary>
internal readonly record struct InternalXportDiagnostic(
    string Code,
    string Message,
    long? Offset = null,
    int? MemberIndex = null,
    int? ColumnIndex = null);

/// <summary>
/// Keeps a timestamp's raw header text together with its parsed value, which is nullable so text
/// without a DateTime can still be kept.
/// </summary>
internal readonly record struct InternalXportTimestamp(string RawText, DateTime? Value);

internal sealed class InternalXportHeaderRecord
{
    public required long Offset { get; init; }

    public required string Name { get; init; }

    public required long?[] NumericFields { get; init; }

    public required long? TailDecimal { get; init; }

    public required byte[] TailBytes { get; init; }

    public required bool HasCanonicalSuffix { get; init; }
}

/// <summary>
/// One possible row count for a member, paired with its padding byte count; members keep these in
/// arrays whose first entry is read as the largest count and last as the smallest.
/// </summary>
internal readonly record struct InternalXportRowCountCandidate(
    long RowCount,
    int PaddingBytes);

internal sealed class InternalXportLabelDefinition
{
    public required int SourceIndex { get; init; }

    public required long AbsoluteOffset { get; init; }

    public required int VariableNumber { get; init; }

    public required int NameByteLength { get; init; }

    public required int LabelByteLength { get; init; }

    public required int FormatDescriptionByteLength { get; init; }

    public required int InformatDescriptionByteLength { get; init; }

    public required string Name { get; init; }

    public required string Label { get; init; }

    public string? FormatDescription { get; init; }

    public string? InformatDescription { get; init; }
}

internal sealed class InternalXportVariable
{
    public required int SourceIndex { get; init; }

    public required long DescriptorOffset { get; init; }

    public required ushort VariableNumberRaw { get; init; }

    public required ushort StorageTypeRaw { get; init; }

    public required XportVariableStorageKind StorageKind { get; init; }

    public required ushort HashOrFlagsRaw { get; init; }

    public required int StoredWidth { get; init; }

    public required long Position { get; init; }

    public required string ShortName { get; init; }

    public string? LongName { get; init; }

    /// <summary>
    /// Unlike ShortName and LongName, this and EffectiveLabel can be reassigned within the assembly
    /// after the object is created.
    /// </summary>
    public required string EffectiveName { get; internal set; }

    public required string ShortLabel { get; init; }

    public required string EffectiveLabel { get; internal set; }

    public required string ShortFormat { get; init; }

    public required int FormatWidth { get; init; }

    public required int FormatDecimals { get; init; }

    public required ushort JustificationRaw { get; init; }

    public required ushort UnknownWord70Raw { get; init; }

    public required string ShortInformat { get; init; }

    public required int InformatWidth { get; init; }

    public required int InformatDecimals { get; init; }

    public ushort? DeclaredLabelByteLength { get; init; }

    public ushort? DeclaredLongFormatByteLength { get; init; }

    public ushort? DeclaredLongInformatByteLength { get; init; }

    public int DescriptorExtensionByteLength { get; init; }

    public required byte[] DescriptorSuffixBytes { get; init; }

    public string? LongFormatDescription { get; internal set; }

    public string? LongInformatDescription { get; internal set; }

    public InternalXportLabelDefinition? LongMetadataDefinition { get; internal set; }

    /// <summary>
    /// Byte position just past this variable in a row; checked arithmetic throws OverflowException
    /// instead of wrapping, so Position 16 with StoredWidth 8 gives 24.
    /// </summary>
    public long EndPosition => checked(Position + StoredWidth);
}

internal sealed class InternalXportMember
{
    public required int SourceIndex { get; init; }

    public required long StartOffset { get; init; }

    public required long EndOffset { get; init; }

    public required InternalXportHeaderRecord MemberHeader { get; init; }

    public required InternalXportHeaderRecord DescriptorHeader { get; init; }

    public required InternalXportHeaderRecord NamestrHeader { get; init; }

    public required InternalXportHeaderRecord ObservationHeader { get; init; }

    public required string ProductIdentifier { get; init; }

    public required string ShortName { get; init; }

    public string? LongName { get; init; }

    public required string Name { get; init; }

    public required string MemberType { get; init; }

    public required string CreatorRelease { get; init; }

    public required string CreatorOperatingSystem { get; init; }

    public required InternalXportTimestamp Created { get; init; }

    public required InternalXportTimestamp Modified { get; init; }

    public required string Label { get; init; }

    public required string DatasetType { get; init; }

    public required int DescriptorSize { get; init; }

    public required int DescriptorPaddingBytes { get; init; }

    public required InternalXportVariable[] Variables { get; init; }

    public required XportLongMetadataKind LongMetadataKind { get; init; }

    public required InternalXportLabelDefinition[] LongMetadataDefinitions { get; init; }

    public required int LongMetadataPaddingBytes { get; init; }

    public required long ObservationDataOffset { get; init; }

    public required long ObservationRegionByteLength { get; init; }

    public required long RowWidth { get; init; }

    public required long SequentialRowWidth { get; init; }

    public required InternalXportRowCountCandidate[] RowCountCandidates { get; init; }

    public required long? DeclaredObservationCount { get; init; }

    public required long? ExactRowCount { get; init; }

    public required string RowCountSource { get; init; }

    public required IReadOnlyList<InternalXportDiagnostic> Diagnostics { get; init; }

    /// <summary>
    /// Smallest candidate count, taken from the last array entry; with no candidates it falls back
    /// to ExactRowCount, or 0 when that is null. For candidates with counts 10 then 9 this gives 9,
    /// while MaximumRowCount gives 10.
    /// </summary>
    public long MinimumRowCount =>
        RowCountCandidates.Length == 0
            ? ExactRowCount.GetValueOrDefault()
            : RowCountCandidates[^1].RowCount;

    public long MaximumRowCount =>
        RowCountCandidates.Length == 0
            ? ExactRowCount.GetValueOrDefault()
            : RowCountCandidates[0].RowCount;

    /// <summary>
    /// Prefers the exact count, otherwise the largest candidate, so 0 when neither exists.
    /// </summary>
    public long DefaultRowCount =>
        ExactRowCount ?? MaximumRowCount;

    /// <summary>
    /// Padding that goes with the chosen row count: the candidate whose count equals ExactRowCount
    /// if one matches, else the first candidate's padding, which pairs with MaximumRowCount and so
    /// with DefaultRowCount when no exact count exists; 0 with no candidates.
    /// </summary>
    public int DefaultPaddingBytes
    {
        get
        {
            if (ExactRowCount is { } exactRows)
            {
                foreach (InternalXportRowCountCandidate candidate in RowCountCandidates)
                    if (candidate.RowCount == exactRows)
                        return candidate.PaddingBytes;
            }

            return RowCountCandidates.Length == 0
                ? 0
                : RowCountCandidates[0].PaddingBytes;
        }
    }

    /// <summary>
    /// An exact count wins under every policy, so the policies only differ when ExactRowCount is
    /// null. Throw then reports a one-based member number and the minimum-to-maximum range, which
    /// reads 0 through 0 when there are no candidates either; an undefined policy value throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public long ResolveRowCount(XportAmbiguousRowPolicy policy) =>
        policy switch
        {
            XportAmbiguousRowPolicy.MaximumRows =>
                ExactRowCount ?? MaximumRowCount,
            XportAmbiguousRowPolicy.MinimumRows =>
                ExactRowCount ?? MinimumRowCount,
            XportAmbiguousRowPolicy.Throw when ExactRowCount is { } exact =>
                exact,
            XportAmbiguousRowPolicy.Throw =>
                throw new InvalidOperationException(
                    $"XPORT member {SourceIndex + 1} has an ambiguous row count " +
                    $"({MinimumRowCount} through {MaximumRowCount})."),
            _ => throw new ArgumentOutOfRangeException(nameof(policy))
        };
}

/// <summary>
/// Wraps an opened source together with everything parsed from it; disposing this object disposes
/// the source.
/// </summary>
internal sealed class InternalXportLibrary : IDisposable, IAsyncDisposable
{
    private readonly ISasDataSource _source;
    /// <summary>
    /// 0 while usable, 1 once disposed; an int so Interlocked.Exchange and Volatile.Read can act on
    /// it across threads.
    /// </summary>
    private int _disposed;

    public InternalXportLibrary(
        ISasDataSource source,
        XportDialect dialect,
        Encoding textEncoding,
        long fileLength,
        InternalXportHeaderRecord libraryHeader,
        string firstProductIdentifier,
        string secondProductIdentifier,
        string libraryIdentifier,
        string creatorRelease,
        string creatorOperatingSystem,
        InternalXportTimestamp created,
        InternalXportTimestamp modified,
        InternalXportMember[] members,
        IReadOnlyList<InternalXportDiagnostic> diagnostics)
    {
        _source = source;
        Dialect = dialect;
        TextEncoding = textEncoding;
        FileLength = fileLength;
        LibraryHeader = libraryHeader;
        FirstProductIdentifier = firstProductIdentifier;
        SecondProductIdentifier = secondProductIdentifier;
        LibraryIdentifier = libraryIdentifier;
        CreatorRelease = creatorRelease;
        CreatorOperatingSystem = creatorOperatingSystem;
        Created = created;
        Modified = modified;
        Members = members;
        Diagnostics = diagnostics;
    }

    public XportDialect Dialect { get; }

    public Encoding TextEncoding { get; }

    public long FileLength { get; }

    /// <summary>
    /// Every physical record is taken as 80 bytes.
    /// </summary>
    public int PhysicalRecordLength => 80;

    /// <summary>
    /// Integer division drops a trailing partial record: 8,000 bytes give 100 records and 8,050
    /// bytes also give 100.
    /// </summary>
    public long PhysicalRecordCount => FileLength / PhysicalRecordLength;

    public InternalXportHeaderRecord LibraryHeader { get; }

    public string FirstProductIdentifier { get; }

    public string SecondProductIdentifier { get; }

    public string LibraryIdentifier { get; }

    public string CreatorRelease { get; }

    public string CreatorOperatingSystem { get; }

    public InternalXportTimestamp Created { get; }

    public InternalXportTimestamp Modified { get; }

    public InternalXportMember[] Members { get; }

    public IReadOnlyList<InternalXportDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Forwards the positioned read to the source unchanged; calls after disposal throw
    /// ObjectDisposedException instead of reaching the disposed source.
    /// </summary>
    public ValueTask ReadExactlyAsync(
        long offset,
        Memory<byte> destination,
        CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _source.ReadExactlyAsync(offset, destination, cancellationToken);
    }

    public void Dispose()
    {
        // Exchange returns the previous flag, so only the first call to either Dispose or
        // DisposeAsync sees 0 and releases the source; later calls do nothing.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            _source.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        // Shares the flag with Dispose, so mixing the two still disposes the source at most once.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
            await _source.DisposeAsync().ConfigureAwait(false);
    }
}
