using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace Renbetra.Sasquatch;

/// <summary>
/// A Stata expansion-field record. Type 0 marks the end of the expansion field.
/// </summary>
/// <param name="Type">The expansion-field record type.</param>
/// <param name="Bytes">The raw record payload.</param>
public sealed record StataExpansionRecord(byte Type, IReadOnlyList<byte> Bytes);

/// <summary>
/// A string variable alias copied from a specific required nonmissing observation in another open frame.
/// </summary>
/// <param name="Frame">The target frame that must be open while writing.</param>
/// <param name="Column">The aliased column in the target frame.</param>
/// <param name="StorageType">The target column's Stata logical storage type. Alias-to-alias chains are rejected.</param>
/// <param name="Release">The Stata release whose current observation governs the copied width.</param>
public sealed record StataResolvedAlias(string Frame, string Column, StataStorageType StorageType, int Release);

/// <summary>
/// Column metadata stored in a Stata dataset header or strLs section.
/// </summary>
public sealed class StataColumnMetadata
{
    /// <summary>
    /// Every value is stored exactly as passed, with no checks on width, offset or type code.
    /// ResolvedAlias starts out null, so a column whose storage type is Alias counts as unresolved
    /// until ResolveAlias is called.
    /// </summary>
    internal StataColumnMetadata(
        ushort typeCode,
        StataStorageType storageType,
        int width,
        int offset,
        StataText name,
        StataText label,
        StataText format,
        StataText labelName)
    {
        TypeCode = typeCode;
        StorageType = storageType;
        Width = width;
        Offset = offset;
        Name = name;
        Label = label;
        DisplayFormat = format;
        ValueLabelName = labelName;
    }

    /// <summary>Gets the release-specific raw type code.</summary>
    public ushort TypeCode { get; }
    /// <summary>Gets the logical Stata storage type.</summary>
    public StataStorageType StorageType { get; }
    /// <summary>Gets the column width in bytes, or zero for strLs.</summary>
    public int Width { get; }
    /// <summary>Gets the zero-based byte offset in the record.</summary>
    public int Offset { get; }
    /// <summary>Gets the raw column name.</summary>
    public StataText Name { get; }
    /// <summary>Gets the raw column label.</summary>
    public StataText Label { get; }
    /// <summary>Gets the raw Stata format string.</summary>
    public StataText DisplayFormat { get; }
    /// <summary>Gets the raw value-label table name.</summary>
    public StataText ValueLabelName { get; }
    /// <summary>Gets the format as decoded by the dataset encoding.</summary>
    public string Format => DisplayFormat.Value;

    /// <summary>Resolved value for an alias column, or null when the alias is unresolved.</summary>
    public StataResolvedAlias? ResolvedAlias { get; private set; }
    /// <summary>True for uninitialized or incompletely mapped alias columns.</summary>
    public bool IsUnresolvedAlias => StorageType == StataStorageType.Alias && ResolvedAlias is null;

    /// <summary>
    /// This is the only setter for ResolvedAlias, and a second call replaces the first alias. The
    /// storage type is not checked, so a non-alias column can also carry an alias;
    /// IsUnresolvedAlias stays false for such a column.
    /// </summary>
    internal void ResolveAlias(StataResolvedAlias alias) => ResolvedAlias = alias;
}

/// <summary>
/// A raw header segment and its byte offset from the start of the Stata file.
/// </summary>
public sealed class StataRawHeaderSegment
{
    /// <summary>
    /// The array is wrapped in a read-only view, not copied, so this object takes ownership of it.
    /// If the caller changes the array afterwards, the change shows through Bytes.
    /// </summary>
    internal StataRawHeaderSegment(long offset, byte[] ownedBytes)
    {
        Offset = offset;
        // AsReadOnly returns a view over ownedBytes, not a snapshot.
        Bytes = Array.AsReadOnly(ownedBytes);
    }

    /// <summary>Gets the absolute starting offset in the source file.</summary>
    public long Offset { get; }
    /// <summary>Gets the exact raw bytes.</summary>
    public IReadOnlyList<byte> Bytes { get; }
}

/// <summary>
/// Metadata stored in a Stata dataset file.
/// </summary>
public sealed class StataFileMetadata
{
    /// <summary>
    /// Each array argument is wrapped in a read-only view, not copied, so the caller gives up
    /// ownership. If the caller later changes an array, the change appears in the matching public
    /// list.
    /// </summary>
    internal StataFileMetadata(
        int release,
        StataByteOrder byteOrder,
        StataText label,
        DateTime? timestamp,
        string encodingName,
        bool defaultEncoding,
        StataRawHeaderSegment[] header,
        uint[] sort,
        ulong[] map,
        StataCharacteristic[] characteristics,
        StataExpansionRecord[] expansions,
        StataValueLabelTable[] labels,
        StataDiagnostic[] diagnostics)
    {
        Release = release;
        ByteOrder = byteOrder;
        Label = label;
        Timestamp = timestamp;
        EncodingName = encodingName;
        UsesDefaultLegacyEncoding = defaultEncoding;
        // The header segment list keeps the caller's order. Nothing here sorts or checks the
        // offsets.
        RawHeaderSegments = Array.AsReadOnly(header);
        SortList = Array.AsReadOnly(sort);
        Map = Array.AsReadOnly(map);
        Characteristics = Array.AsReadOnly(characteristics);
        ExpansionRecords = Array.AsReadOnly(expansions);
        ValueLabels = Array.AsReadOnly(labels);
        Diagnostics = Array.AsReadOnly(diagnostics);
    }

    /// <summary>Gets the DTA release number.</summary>
    public int Release { get; }
    /// <summary>Gets the fixed-width numeric byte order.</summary>
    public StataByteOrder ByteOrder { get; }
    /// <summary>Gets the raw dataset label.</summary>
    public StataText Label { get; }
    /// <summary>Gets the file timestamp, when present and valid.</summary>
    public DateTime? Timestamp { get; }
    /// <summary>Gets the selected dataset encoding.</summary>
    public string EncodingName { get; }
    /// <summary>Gets whether the default legacy encoding was used.</summary>
    public bool UsesDefaultLegacyEncoding { get; }
    /// <summary>Gets every raw header segment and its original offset.</summary>
    public IReadOnlyList<StataRawHeaderSegment> RawHeaderSegments { get; }
    /// <summary>Gets the raw sort-order list.</summary>
    public IReadOnlyList<uint> SortList { get; }
    /// <summary>Gets the raw file map.</summary>
    public IReadOnlyList<ulong> Map { get; }
    /// <summary>Gets raw characteristics.</summary>
    public IReadOnlyList<StataCharacteristic> Characteristics { get; }
    /// <summary>Gets all expansion-field records, including the terminator.</summary>
    public IReadOnlyList<StataExpansionRecord> ExpansionRecords { get; }
    /// <summary>Gets raw value-label tables.</summary>
    public IReadOnlyList<StataValueLabelTable> ValueLabels { get; }
    /// <summary>Gets non-fatal reader diagnostics.</summary>
    public IReadOnlyList<StataDiagnostic> Diagnostics { get; }
}

/// <summary>
/// Column definition for writing a Stata dataset.
/// </summary>
public sealed class StataWriteDefinition
{
    /// <summary>Gets an optional exact storage type, width, and format for each input column.</summary>
    public IReadOnlyList<StataWriteColumn>? Columns { get; init; }
    /// <summary>Gets optional raw characteristics, each written after the data exactly as modern Stata preserves them.</summary>
    public IReadOnlyList<StataCharacteristic>? Characteristics { get; init; }
    /// <summary>Gets optional raw named value-label tables, written in the order supplied.</summary>
    public IReadOnlyList<StataValueLabelTable>? ValueLabels { get; init; }
    /// <summary>Gets the zero-based columns recorded as the file's raw sorted variable list.</summary>
    public IReadOnlyList<int>? SortColumns { get; init; }
    /// <summary>Gets the file timestamp. When omitted, the local wall-clock time is used.</summary>
    public DateTime? Timestamp { get; init; }
}

/// <summary>
/// Explicit Stata physical storage metadata for one column.
/// Unset members preserve the source storage type and logical width.
/// </summary>
public sealed class StataWriteColumn
{
    /// <summary>Gets the exact logical Stata type. Alias columns inherit the type of their resolved target column.</summary>
    public StataStorageType? StorageType { get; init; }
    /// <summary>Gets the exact string width for fixed or emitted strL data. Must be unset for other storage types.</summary>
    public int? StringWidth { get; init; }
    /// <summary>Gets the raw Stata display format. The Stata writer validates its physical family.</summary>
    public string? Format { get; init; }
    /// <summary>Gets the raw value-label table name.</summary>
    public string? ValueLabelName { get; init; }
}

/// <summary>
/// Result of writing a Stata dataset.
/// </summary>
public sealed record StataWriteResult(
    int Release,
    long RowCount,
    IReadOnlyList<StataDiagnostic> Diagnostics)
{
    /// <summary>Whole-file audit of the standard-missing/native-missing boundary.</summary>
    public MissingValueConversionReport Conversion { get; init; } = new(
        WriterMissingTarget.Stata,
        Array.Empty<MissingValueColumnReport>(),
        Array.Empty<MissingValueConversionIssue>(),
        true);
}
