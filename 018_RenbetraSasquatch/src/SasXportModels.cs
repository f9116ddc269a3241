namespace Renbetra.Sasquatch;

/// <summary>Describes a recoverable issue encountered while reading a SAS XPORT file.</summary>
public sealed record SasXportDiagnostic(
    string Code,
    string Message,
    long? Offset = null,
    int? MemberIndex = null,
    int? ColumnIndex = null);

/// <summary>An immutable description of a SAS XPORT dataset.</summary>
public sealed class SasXportMemberDescription
{
    internal SasXportMemberDescription(
        DataFrameDescription dataFrame,
        SasXportMemberMetadata xport,
        IReadOnlyList<SasXportDiagnostic>? diagnostics = null)
    {
        DataFrame = dataFrame ?? throw new ArgumentNullException(nameof(dataFrame));
        Xport = xport ?? throw new ArgumentNullException(nameof(xport));
        // Requiring both the XPORT source format and the identical metadata instance keeps
        // DataFrame.Xport and Xport from ever describing different members.
        if (DataFrame.SourceFormat != DataFrameSourceFormat.SasXport || !ReferenceEquals(DataFrame.Xport, Xport))
        {
            throw new ArgumentException("The dataframe must carry this XPORT member metadata.", nameof(dataFrame));
        }
        // A null diagnostics list becomes an empty one, so Diagnostics is never null; a non-null
        // list is copied and rejected if any item is null.
        Diagnostics = diagnostics is null
            ? []
            : XportModelCollections.Copy(diagnostics, nameof(diagnostics));
    }

    /// <summary>Gets the shared dataset description.</summary>
    public DataFrameDescription DataFrame { get; }

    /// <summary>Gets XPORT-specific metadata.</summary>
    public SasXportMemberMetadata Xport { get; }

    /// <summary>Gets diagnostics associated with this member.</summary>
    public IReadOnlyList<SasXportDiagnostic> Diagnostics { get; }
}

/// <summary>An immutable description of an open XPORT file reader.</summary>
public sealed class SasXportDescription
{
    internal SasXportDescription(
        SasXportFileMetadata file,
        IReadOnlyList<SasXportMemberDescription> members,
        IReadOnlyList<SasXportDiagnostic>? diagnostics = null)
    {
        File = file ?? throw new ArgumentNullException(nameof(file));
        // Members has no null default: a null list throws, and every member must be non-null.
        Members = XportModelCollections.Copy(members, nameof(members));
        Diagnostics = diagnostics is null
            ? []
            : XportModelCollections.Copy(diagnostics, nameof(diagnostics));
    }

    /// <summary>Gets the retained top-level file metadata.</summary>
    public SasXportFileMetadata File { get; }

    /// <summary>Gets the described dataset members.</summary>
    public IReadOnlyList<SasXportMemberDescription> Members { get; }

    /// <summary>Gets file-level diagnostics.</summary>
    public IReadOnlyList<SasXportDiagnostic> Diagnostics { get; }
}

/// <summary>Summarizes one dataset member after XPORT serialization.</summary>
public sealed class SasXportWriteMemberResult
{
    internal SasXportWriteMemberResult(
        int memberIndex,
        string name,
        long rowsWritten,
        long bytesWritten,
        IReadOnlyList<SasXportRowCountCandidate> v5RowCountCandidates,
        long numericValuesRounded,
        long characterValuesTruncated,
        int metadataFieldsTruncated,
        IReadOnlyList<SasXportDiagnostic>? diagnostics = null)
    {
        // Every count and index must be zero or more; zero rows or bytes is accepted, so an empty
        // member still gets a result.
        ArgumentOutOfRangeException.ThrowIfNegative(memberIndex);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentOutOfRangeException.ThrowIfNegative(rowsWritten);
        ArgumentOutOfRangeException.ThrowIfNegative(bytesWritten);
        ArgumentNullException.ThrowIfNull(v5RowCountCandidates);
        ArgumentOutOfRangeException.ThrowIfNegative(numericValuesRounded);
        ArgumentOutOfRangeException.ThrowIfNegative(characterValuesTruncated);
        ArgumentOutOfRangeException.ThrowIfNegative(metadataFieldsTruncated);

        MemberIndex = memberIndex;
        Name = name;
        RowsWritten = rowsWritten;
        BytesWritten = bytesWritten;
        // The candidates are copied into a fresh array so later changes to the caller's list
        // cannot reach this result; unlike the other lists, null items are not checked here.
        V5RowCountCandidates = Array.AsReadOnly(v5RowCountCandidates.ToArray());
        NumericValuesRounded = numericValuesRounded;
        CharacterValuesTruncated = characterValuesTruncated;
        MetadataFieldsTruncated = metadataFieldsTruncated;
        Diagnostics = diagnostics is null
            ? []
            : XportModelCollections.Copy(diagnostics, nameof(diagnostics));
    }

    /// <summary>Gets this member's zero-based dataset index.</summary>
    public int MemberIndex { get; }

    /// <summary>Gets the member name.</summary>
    public string Name { get; }

    /// <summary>Gets the number of serialized observations.</summary>
    public long RowsWritten { get; }

    /// <summary>Gets the serialized variable and observation bytes.</summary>
    public long BytesWritten { get; }

    /// <summary>Gets possible row counts available in the NAMESTR <c>NOBS</c> field.</summary>
    public IReadOnlyList<SasXportRowCountCandidate> V5RowCountCandidates { get; }

    /// <summary>Gets the number of numeric values whose representation changed during conversion.</summary>
    public long NumericValuesRounded { get; }

    /// <summary>Gets the number of character values whose byte representation was truncated.</summary>
    public long CharacterValuesTruncated { get; }

    /// <summary>Gets the number of metadata fields truncated while encoding NAMESTR records.</summary>
    public int MetadataFieldsTruncated { get; }

    /// <summary>Gets warnings encountered while writing this member.</summary>
    public IReadOnlyList<SasXportDiagnostic> Diagnostics { get; }
}

/// <summary>An immutable summary of an XPORT file writing operation.</summary>
public sealed class SasXportWriteResult
{
    /// <summary>Gets the missing-value conversion report for this write.</summary>
    public MissingValueConversionReport Conversion { get; internal init; }

    /// <summary>
    /// Conversion is set by an internal initializer rather than this constructor, so it stays at
    /// its default unless the creator assigns it.
    /// </summary>
    internal SasXportWriteResult(
        SasXportVersion version,
        long bytesWritten,
        long rowsWritten,
        IReadOnlyList<SasXportWriteMemberResult> members,
        IReadOnlyList<SasXportDiagnostic>? diagnostics = null)
    {
        // Only the totals are range-checked; they are not compared with the per-member sums, so
        // callers should not assume they match.
        ArgumentOutOfRangeException.ThrowIfNegative(bytesWritten);
        ArgumentOutOfRangeException.ThrowIfNegative(rowsWritten);

        Version = version;
        BytesWritten = bytesWritten;
        RowsWritten = rowsWritten;
        // Version is an enum and is stored without a range check.
        Members = XportModelCollections.Copy(members, nameof(members));
        Diagnostics = diagnostics is null
            ? []
            : XportModelCollections.Copy(diagnostics, nameof(diagnostics));
    }

    /// <summary>Gets the serialized XPORT version.</summary>
    public SasXportVersion Version { get; }

    /// <summary>Gets the total number of bytes written to the stream.</summary>
    public long BytesWritten { get; }

    /// <summary>Gets the total number of observations written across all members.</summary>
    public long RowsWritten { get; }

    /// <summary>Gets per-member conversion and layout details.</summary>
    public IReadOnlyList<SasXportWriteMemberResult> Members { get; }

    /// <summary>Gets whole-file diagnostics emitted during serialization.</summary>
    public IReadOnlyList<SasXportDiagnostic> Diagnostics { get; }

    /// <summary>Gets the total number of rounded numeric values across members.</summary>
    public long NumericValuesRounded => Members.Sum(static member => member.NumericValuesRounded);

    /// <summary>Gets the total number of character values truncated across members.</summary>
    public long CharacterValuesTruncated => Members.Sum(
        static member => member.CharacterValuesTruncated);

    /// <summary>Gets the total number of metadata fields truncated across members.</summary>
    public int MetadataFieldsTruncated => Diagnostics.Count(
        static diagnostic => diagnostic.Code == "TextTruncated");
}

internal static class XportModelCollections
{
    /// <summary>
    /// Returns a read-only wrapper over a new array: changes to the source after the call do not
    /// show through, and a single null item fails the whole copy with an ArgumentException naming
    /// the caller's parameter.
    /// </summary>
    public static IReadOnlyList<T> Copy<T>(IReadOnlyList<T> source, string parameterName)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(source, parameterName);
        // Count is read once, so the source must not change size while it is copied.
        var result = new T[source.Count];
        for (var index = 0; index < result.Length; index++)
        {
            result[index] = source[index] ?? throw new ArgumentException(
                "A metadata collection item cannot be null.",
                parameterName);
        }
        // Wrapping stops callers casting the result back to a writable array.
        return Array.AsReadOnly(result);
    }
}
