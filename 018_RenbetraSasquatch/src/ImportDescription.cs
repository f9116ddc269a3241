/*
 * Immutable descriptions that a Lotus reader builds and returns. Records and metadata items point
 * into decoded streams by stream index and byte offset. Streams carry their raw beginning-of-file
 * bytes and the physical fragments they were assembled from. The workbook description gathers
 * streams, worksheets, records, objects, items and diagnostics into read-only lists. Every
 * constructor except the records' is internal, so only code in this assembly can create these
 * objects.
 */
namespace Renbetra.Sasquatch;

public readonly record struct LotusPayloadReference(int StreamIndex, long Offset, long Length);
public readonly record struct LotusRecordDescription(int StreamIndex, long Offset, ushort Identifier, ushort Length, ushort Revision)
{
    /// <summary>
    /// The payload starts 4 bytes past the record's Offset and spans Length bytes. For example, a
    /// record at offset 100 with Length 12 gives a payload at offset 104 with length 12, in the
    /// same stream.
    /// </summary>
    public LotusPayloadReference Payload => new(StreamIndex, Offset + 4, Length);
}
public readonly record struct LotusFragment(long PhysicalOffset, long Length);

public sealed class LotusStreamDescription
{
    internal LotusStreamDescription(int index, ushort revision, LotusFileFormat format, byte[] bof,
        IReadOnlyList<LotusFragment> fragments, long length, string name)
    {
        Index = index; Revision = revision; Format = format; RawBof = Array.AsReadOnly(bof);
        // Fragments are copied with ToArray before wrapping, so later changes to the caller's list
        // do not show through.
        Fragments = Array.AsReadOnly(fragments.ToArray()); Length = length; Name = name;
    }
    public int Index { get; }
    public ushort Revision { get; }
    public LotusFileFormat Format { get; }
    public IReadOnlyList<byte> RawBof { get; }
    public IReadOnlyList<LotusFragment> Fragments { get; }
    public long Length { get; }
    public string Name { get; }
    /// <summary>
    /// A stream counts as a companion only when its format is Fmt or Fm3. Such streams never report
    /// an LmbcsGroup.
    /// </summary>
    public bool IsCompanion => Format is LotusFileFormat.Fmt or LotusFileFormat.Fm3;
    /// <summary>
    /// Exactly these four revision values mark a stream as provisional. Any other revision returns
    /// false.
    /// </summary>
    public bool IsProvisional => Revision is 1536
        or 1538 or 4097
        or 4100;
    /// <summary>
    /// The group is read only when the BOF is exactly 26 bytes long and the stream is not a
    /// companion. It is the byte at index 16, widened to int. A 26-byte BOF whose byte 16 is 3
    /// yields 3, while a 20-byte BOF yields null.
    /// </summary>
    public int? LmbcsGroup => RawBof.Count == 26 && !IsCompanion
        ? RawBof[16] : (int?)null;
}

public sealed class LotusObjectDescription
{
    internal LotusObjectDescription(int stream, int level, int? parent, ushort[] ids, LotusFragment[] fragments, LotusPayloadReference envelope)
        => (StreamIndex, Level, ParentIndex, Identifiers, Fragments, Envelope) = (stream, level, parent, Array.AsReadOnly(ids), Array.AsReadOnly(fragments), envelope);
    public int StreamIndex { get; }
    public int Level { get; }
    public int? ParentIndex { get; }
    public IReadOnlyList<ushort> Identifiers { get; }
    public IReadOnlyList<LotusFragment> Fragments { get; }
    public LotusPayloadReference Envelope { get; }
}

public sealed record LotusMetadataItem(string Kind, int? SourceSheetIndex, string Name, LotusPayloadReference Payload,
    LotusRange? Range = null)
{
    /// <summary>
    /// Fields defaults to an empty list. Because its init accessor is internal, only this assembly
    /// can set it.
    /// </summary>
    public IReadOnlyList<LotusMetadataNumber> Fields { get; internal init; } = Array.Empty<LotusMetadataNumber>();
}
public readonly record struct LotusMetadataNumber(string Name, int Offset, int Width, long Value);
/// <summary>
/// By default the diagnostic has no location (Offset -1) and occurs once (Count 1).
/// </summary>
public sealed record LotusDiagnostic(LotusDiagnosticCode Code, string Message, long Offset = -1, long Count = 1);
public sealed class LotusColumnMetadata
{
    internal LotusColumnMetadata(int sheet, int column, bool mixed, bool status, string issue)
        => (SourceSheetIndex, SourceColumnIndex, IsMixed, HasStatus, TableReadIssue) = (sheet, column, mixed, status, issue);
    public int SourceSheetIndex { get; }
    public int SourceColumnIndex { get; }
    public bool IsMixed { get; }
    public bool HasStatus { get; }
    public string TableReadIssue { get; }
}
public sealed class LotusWorksheetMetadata
{
    internal LotusWorksheetMetadata(int sourceSheetIndex, string name, LotusRange? range, int firstRow, LotusStreamDescription source)
        => (SourceSheetIndex, Name, Range, FirstDataRow, Source) = (sourceSheetIndex, name, range, firstRow, source);
    public int SourceSheetIndex { get; }
    public string Name { get; }
    public LotusRange? Range { get; }
    public int FirstDataRow { get; }
    public LotusStreamDescription Source { get; }
}
public sealed class LotusWorksheetDescription
{
    internal LotusWorksheetDescription(int index, DataFrameDescription dataFrame) => (Index, DataFrame) = (index, dataFrame);
    public int Index { get; }
    public DataFrameDescription DataFrame { get; }
    /// <summary>
    /// The ! only silences the compiler. If DataFrame.Lotus is null, this returns null instead of
    /// throwing.
    /// </summary>
    public LotusWorksheetMetadata Lotus => DataFrame.Lotus!;
}
/// <summary>Everything a Lotus reader found: its streams, worksheets, records, metadata and diagnostics.</summary>
public sealed class LotusWorkbookDescription
{
    internal LotusWorkbookDescription(IEnumerable<LotusStreamDescription> streams, IEnumerable<LotusWorksheetDescription> worksheets,
        LotusRecordDescription[] records, IEnumerable<LotusMetadataItem> items, IEnumerable<LotusDiagnostic> diagnostics,
        bool encrypted, string encodingPolicy, IEnumerable<LotusObjectDescription> objects)
    {
        // Each sequence is enumerated once with ToArray, so lazy sources run only here. The
        // records array is wrapped as passed.
        Streams = Array.AsReadOnly(streams.ToArray());
        Worksheets = Array.AsReadOnly(worksheets.ToArray());
        Records = Array.AsReadOnly(records);
        Items = Array.AsReadOnly(items.ToArray());
        Diagnostics = Array.AsReadOnly(diagnostics.ToArray());
        IsEncrypted = encrypted;
        EncodingPolicy = encodingPolicy;
        Objects = Array.AsReadOnly(objects.ToArray());
    }
    public IReadOnlyList<LotusStreamDescription> Streams { get; }
    public IReadOnlyList<LotusWorksheetDescription> Worksheets { get; }
    public IReadOnlyList<LotusRecordDescription> Records { get; }
    public IReadOnlyList<LotusMetadataItem> Items { get; }
    public IReadOnlyList<LotusDiagnostic> Diagnostics { get; }
    /// <summary>Whether any stream was decrypted with a password.</summary>
    public bool IsEncrypted { get; }
    /// <summary>How text was decoded.</summary>
    public string EncodingPolicy { get; }
    public IReadOnlyList<LotusObjectDescription> Objects { get; }
}
