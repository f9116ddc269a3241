/*
 * Parses Lotus worksheet inputs of several revisions, plus FMT/FM3 format companions, into an
 * index of records, cells, sheets, metadata items and deduplicated diagnostics. It then describes
 * each sheet as a table with Apache Arrow column types. OpenSourceAsync identifies each input by
 * its BOF record. It then either walks an object-directory container to reach embedded streams or
 * scans the file directly with ParseRecordsAsync, which decrypts, validates and sends each record
 * to cell or metadata parsing. Charge meters every metadata allocation against one shared budget.
 * FinishAsync must run after every input is opened: it freezes the record and cell lists, applies
 * row formats and infers column types, re-reading bodies through ReadBodyAsync. Dispose zeroes
 * derived keys and releases the physical sources.
 */
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Collects state across OpenSourceAsync calls and is frozen by FinishAsync. None of the shared
/// lists or dictionaries below has locking of its own.
/// </summary>
internal sealed class LotusDataset : IDisposable {
    internal readonly LotusReaderOptions Options;
    /// <summary>
    /// Running total of metered metadata and index bytes. Only Charge changes it, and it only
    /// grows.
    /// </summary>
    private long _metadataBytes;
    internal LotusWorkbookDescription Description = null!;
    internal IProgress<LotusProgress>? Progress;
    /// <summary>
    /// Sum of header-plus-body bytes of every record scanned so far across all streams, reported
    /// through Progress.
    /// </summary>
    internal long ScannedBytes;
    /// <summary>
    /// Stopwatch timestamp of the last progress report, used to limit reports to one per tenth of a
    /// second.
    /// </summary>
    private long _lastReport;
    /// <summary>
    /// Rejects missing encodings or default worksheet options and any nonpositive budget before any
    /// state is built.
    /// </summary>
    internal LotusDataset(LotusReaderOptions options) {
        ArgumentNullException.ThrowIfNull(options.LegacyEncoding); ArgumentNullException.ThrowIfNull(options.DefaultWorksheet);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumMetadataBytes); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumWorkingBytes); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumValueBytes); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumStyleTraversalNodes);
        // The worksheet dictionary and companion array are copied, so later changes to the
        // caller's collections are not seen by this instance.
        var copiedOptions = options with { Worksheets = options.Worksheets == null ? null : new Dictionary<int, LotusWorksheetOptions>(options.Worksheets), Companions = options.Companions?.ToArray() };
        Options = copiedOptions;
    }
    internal readonly List<LotusLogicalSource> Sources = [];
    internal readonly List<LotusPhysicalSource> PhysicalSources = [];
    internal readonly List<LotusSheet> Sheets = [];
    private readonly List<LotusRecord> _records = [];
    private readonly List<LotusCell> _cells = [];
    private readonly List<LotusMetadataItem> _items = [];
    private readonly List<LotusObjectDescription> _objects = [];
    /// <summary>
    /// Keyed by code and exact message text. Repeats with the same message merge into one entry,
    /// which keeps the first offset and a growing count.
    /// </summary>
    private readonly Dictionary<(LotusDiagnosticCode Code, string Message), (long Offset, long Count)> _diagnostics = [];
    /// <summary>
    /// Maps a (logical stream, sheet number in that stream) pair to its position in Sheets, so each
    /// pair gets exactly one LotusSheet.
    /// </summary>
    private readonly Dictionary<(int Stream, int Sheet), int> _sheetIndexes = [];
    /// <summary>
    /// Stays empty until FinishAsync copies _records into it. ReadBodyAsync indexes into this
    /// array, so it only works after that point.
    /// </summary>
    internal LotusRecord[] Records = Array.Empty<LotusRecord>();
    internal LotusCell[] Cells = Array.Empty<LotusCell>();
    /// <summary>
    /// Row-format declarations keyed by stream, sheet and row. A later declaration for the same key
    /// replaces an earlier one, and an entry may instead name another key to copy from.
    /// </summary>
    private readonly Dictionary<(int Stream, int Sheet, int Row), LotusFormatRow> _rowFormats = [];
    /// <summary>
    /// The checked addition makes an overflowing total throw OverflowException instead of wrapping.
    /// Exceeding MaximumMetadataBytes throws InvalidDataException, so every caller aborts parsing
    /// rather than continuing partially.
    /// </summary>
    internal void Charge(long bytes) { _metadataBytes = checked(_metadataBytes + bytes); if (_metadataBytes > Options.MaximumMetadataBytes) throw new InvalidDataException("Lotus metadata/index budget exceeded."); }
    /// <summary>
    /// Only the first occurrence of a (code, message) pair is metered, at 128 bytes plus two per
    /// message character; later calls just add count. For example, three calls with one message at
    /// offsets 10, 20 and 30 yield one entry with offset 10 and count 3.
    /// </summary>
    internal void Diagnose(LotusDiagnosticCode code, string message, long offset = -1, long count = 1) {
        var key = (code, message); if (_diagnostics.TryGetValue(key, out var old)) _diagnostics[key] = (old.Offset, checked(old.Count + count));
        else { Charge(128L + message.Length * 2L); _diagnostics.Add(key, (offset, count)); }
    }

    /// <summary>
    /// Called once per input, where companion marks a caller-supplied FMT/FM3 file. Each call adds
    /// one physical source and at least one logical source.
    /// </summary>
    internal async ValueTask OpenSourceAsync(ISasDataSource input, bool companion, CancellationToken token) {
        var physical = new LotusPhysicalSource(input); PhysicalSources.Add(physical);
        // The working budget is a fixed 589824 bytes plus 65536 per physical source, counting the
        // one just added. With MaximumWorkingBytes of 1000000, six sources need 983040 and pass,
        // while a seventh needs 1048576 and is rejected.
        if (checked(PhysicalSources.Count * 65536L + 589824L) > Options.MaximumWorkingBytes) throw new InvalidDataException("Lotus record/transcoding working budget exceeded.");
        // Only the 6-byte BOF prefix is checked here, so an unsupported revision fails before any
        // record is parsed.
        var prefix = new byte[6]; await physical.ReadAsync(0, prefix, token).ConfigureAwait(false);
        var (revision, format) = Identify(prefix);
        if (companion && format is not (LotusFileFormat.Fmt or LotusFileFormat.Fm3)) throw new ArgumentException("An explicit Lotus companion must be FMT or FM3.");
        // Registers the whole physical file as a single-fragment logical stream. The returned
        // value is a position in Sources, not in PhysicalSources.
        int physicalIndex = await AddLogicalAsync(physical, [new(0, physical.Length)], null, token).ConfigureAwait(false);
        if (companion) { Charge(128); _items.Add(new("ExplicitCompanionAssociation", null, null, new(physicalIndex, 0, physical.Length), null)); }
        // Revisions 0x1002–0x1005 may be directory containers. ParseContainerAsync returns false
        // when no valid trailer and signature exist, and the whole file is then scanned as one
        // record stream.
        if (revision is >= 0x1002 and <= 0x1005 && await ParseContainerAsync(physicalIndex, token).ConfigureAwait(false)) { }
        else await ParseRecordsAsync(physicalIndex, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Fragments are checked against the physical length before use, and the logical length is
    /// their checked sum. The BOF body length at prefix bytes 2–3 selects the era: 2 bytes for
    /// early formats, 26 for modern ones and FM3.
    /// </summary>
    private async ValueTask<int> AddLogicalAsync(LotusPhysicalSource physical, LotusFragment[] fragments, string? name, CancellationToken token) {
        long length = 0; foreach (var fragment in fragments) { if (fragment.PhysicalOffset < 0 || fragment.Length < 0 || fragment.PhysicalOffset > physical.Length || fragment.Length > physical.Length - fragment.PhysicalOffset) throw new InvalidDataException("Lotus fragment escapes its physical source."); length = checked(length + fragment.Length); }
        Charge(512 + fragments.Length * 32L);
        var source = new LotusLogicalSource { Physical = physical, Fragments = fragments, Length = length };
        var prefix = new byte[6]; await source.ReadAsync(0, prefix, token).ConfigureAwait(false);
        var (revision, format) = Identify(prefix); int size = BinaryPrimitives.ReadUInt16LittleEndian(prefix.AsSpan(2));
        // The BOF body begins right after the 4-byte record header, so it is read at logical
        // offset 4 with the length just taken from the prefix.
        var bof = new byte[size]; await source.ReadAsync(4, bof, token).ConfigureAwait(false);
        int index = Sources.Count; source.Description = new(index, revision, format, bof, fragments, length, name);
        // An explicit TextEncodingOverride wins. Otherwise 2-byte-BOF streams use LegacyEncoding,
        // and other streams pass null; a 26-byte BOF also passes byte 16 as the text decoder's
        // second argument.
        source.Text = new(Options.TextEncodingOverride ?? (size == 2 ? Options.LegacyEncoding : null), size == 26 ? bof[16] : 0); Sources.Add(source);
        if (source.Description.IsProvisional) Diagnose(LotusDiagnosticCode.ProvisionalRevision, "Revision/product mapping is provisional; raw BOF identity is authoritative.");
        if (source.Description.IsCompanion && size == 26) Diagnose(LotusDiagnosticCode.CompanionEncodingUnknown, "FM3 BOF fields do not establish a character encoding.");
        return index;
    }
    /// <summary>
    /// Reads the 6-byte prefix as record id (must be 0), body length, then the first two body bytes
    /// as the revision, all little-endian. Unknown revisions throw NotSupportedException;
    /// structural mismatches throw InvalidDataException.
    /// </summary>
    internal static (ushort Revision, LotusFileFormat Format) Identify(ReadOnlySpan<byte> prefix) {
        LotusNumeric.Require(prefix, 0, 6); if (BinaryPrimitives.ReadUInt16LittleEndian(prefix) != 0) throw new InvalidDataException("Lotus input must start with a BOF record.");
        ushort revision = BinaryPrimitives.ReadUInt16LittleEndian(prefix[4..]);
        var format = revision switch {
            0x0404 => LotusFileFormat.Wks,
            0x0406 => LotusFileFormat.Wk1,
            0x0600 => LotusFileFormat.Wj1,
            0x0602 => LotusFileFormat.Wj3,
            0x1000 or 0x1001 => LotusFileFormat.Wk3,
            0x1002 => LotusFileFormat.Wk4,
            0x1003 or 0x1004 or 0x1005 => LotusFileFormat.Lotus123,
            0x8006 => LotusFileFormat.Fmt,
            0x8007 => LotusFileFormat.Fm3,
            _ => throw new NotSupportedException($"Unrecognized/unsupported Lotus BOF revision {revision:x4}.")
        };
        // Revisions 0x1000–0x1005 and 0x8007 require a 26-byte BOF body, and every other accepted
        // revision requires a 2-byte one. For example, revision 0x0406 with length 26 is rejected.
        int expected = revision is >= 0x1000 and <= 0x1005 or 0x8007 ? 26 : 2;
        if (BinaryPrimitives.ReadUInt16LittleEndian(prefix[2..]) != expected)
            throw new InvalidDataException("Lotus BOF length disagrees with its revision (FRM is not FM3).");
        return (revision, format);
    }
    /// <summary>
    /// Gets or creates a sheet. The first reference charges 1024 bytes and appends a LotusSheet, so
    /// Sheets lists sheets in first-reference order.
    /// </summary>
    private int Sheet(int stream, int sheet) {
        if (_sheetIndexes.TryGetValue((stream, sheet), out var index)) return index;
        Charge(1024);
        index = Sheets.Count; Sheets.Add(new LotusSheet { Stream = stream, SourceSheet = sheet }); _sheetIndexes.Add((stream, sheet), index);
        return index;
    }
    /// <summary>
    /// Scans one logical stream record by record from offset 0 to its length. State carried from
    /// record to record includes the revision in force, the cipher position, a pending formula cell
    /// for cache pairing, group nesting and the active style database.
    /// </summary>
    private async ValueTask ParseRecordsAsync(int streamIndex, CancellationToken token) {
        var source = Sources[streamIndex];
        ushort revision = source.Description.Revision, current = revision;
        // A 26-byte BOF marks the modern layout, which changes cell coordinates, record ids and
        // cipher rules throughout the loop.
        bool modern = source.Description.RawBof.Count == 26;
        bool companion = source.Description.IsCompanion;
        // Revisions 0x0600 and 0x0602 are kept as raw records only; no cell, encryption or
        // worksheet handling applies to them.
        bool provisional = revision is 0x0600 or 0x0602;
        // Early worksheet streams get sheet 0 up front. Modern streams create sheets lazily from
        // cell and name records.
        if (!modern && !companion && !provisional) Sheet(streamIndex, 0);
        // Lengths are ushort values, so a body never exceeds 65535 bytes and always fits the
        // 65536-byte buffer. The char buffer receives decoded cell text during ParseCell.
        var buffer = ArrayPool<byte>.Shared.Rent(65536);
        var decoded = ArrayPool<char>.Shared.Rent(131072);
        var header = new byte[4]; var bofPrefix = new byte[6];
        // cipherIndex is the running cipher position carried across consecutive encrypted records.
        // cipherActive matters only for modern streams.
        long offset = 0; bool eofSeen = false; byte cipherIndex = 0; bool cipherActive = true;
        // pendingFormula holds the index of a formula cell just parsed and stays valid for exactly
        // one following record.
        int pendingFormula = -1, nesting = 0;
        LotusStyleDatabase? database = null; bool databaseIgnored = false;
        try {
            while (offset < source.Length) {
                token.ThrowIfCancellationRequested();
                await source.ReadAsync(offset, header, token).ConfigureAwait(false);
                ushort id = BinaryPrimitives.ReadUInt16LittleEndian(header), length = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2));
                // Rejects a body larger than MaximumValueBytes or one running past the stream end.
                // source.Length - offset - 4 is the room left after this header.
                if (length > Options.MaximumValueBytes || length > source.Length - offset - 4) throw new InvalidDataException("Lotus record exceeds its source or value budget.");
                await source.ReadAsync(offset + 4, buffer.AsMemory(0, length), token).ConfigureAwait(false);
                // In modern streams record 270 suspends encryption and 271 resumes it. The switch
                // happens before classification, so 270 itself is read plain and 271 is decrypted.
                if (modern && id == 270) cipherActive = false;
                else if (modern && id == 271) cipherActive = true;
                // Early streams decrypt every record once keys exist. Modern streams exempt
                // records 260 and 261 and anything read while suspended. Keys are only set while
                // the activation record itself is handled, so that record is never decrypted.
                bool encrypted = source.Keys != null && (!modern || cipherActive && id != 260 && id != 261);
                // The cipher position before this record is stored with it, so ReadBodyAsync can
                // decrypt the same body again later.
                byte recordCipher = cipherIndex;
                if (encrypted) cipherIndex = LotusCipher.Transform(buffer.AsSpan(0, length), source.Keys, cipherIndex, modern);
                Charge(112);
                int recordIndex = _records.Count;
                var description = new LotusRecordDescription(streamIndex, offset, id, length, current);
                _records.Add(new(description, recordCipher, encrypted));
                ReadOnlySpan<byte> body = buffer.AsSpan(0, length);
                // Clearing pendingFormula on every record means a cache can only pair with the
                // record immediately before it.
                int previousFormula = pendingFormula; pendingFormula = -1;
                if (id == 0) {
                    // Rebuilds a 6-byte prefix from this header plus the first two body bytes, so
                    // Identify can validate BOF records inside the stream.
                    header.AsSpan().CopyTo(bofPrefix);
                    LotusNumeric.Require(body, 0, 2); body[..2].CopyTo(bofPrefix.AsSpan(4));
                    ushort bofRevision = Identify(bofPrefix).Revision;
                    // Every BOF, the first included, must repeat the stream revision; only 0x8007
                    // may differ, to embed an FM3 section. Following records are then read under
                    // the new revision and companion status.
                    if (bofRevision != revision && bofRevision != 0x8007) throw new InvalidDataException("Conflicting Lotus BOF identities in one logical stream.");
                    current = bofRevision;
                    companion = bofRevision is 0x8006 or 0x8007;
                    _records[recordIndex] = new(description with { Revision = bofRevision }, recordCipher, encrypted);
                    // A companion BOF found after offset 0 is recorded as an association item
                    // pointing at this record's payload.
                    if (offset != 0 && companion) { Charge(128); _items.Add(new("EmbeddedCompanionAssociation", null, "FM3", description.Payload, null)); }
                } else if (id == 1) { if (length != 0) throw new InvalidDataException("Lotus EOF has a nonempty body."); }
                else {
                    // An internal EOF is tolerated: later records are still parsed, and one
                    // counted diagnostic accumulates.
                    if (eofSeen) Diagnose(LotusDiagnosticCode.InternalEof, "Records continue after an internal EOF; all sections are retained.", offset);
                    // Encryption activation is record 2 in modern streams and 0x4b in early ones,
                    // and it is honoured only in worksheet streams.
                    if (id == (modern ? 2 : 0x4b) && !companion && !provisional) {
                        if (source.Keys != null) throw new InvalidDataException("Repeated Lotus encryption activation.");
                        if (Options.PasswordBytes.IsEmpty) throw new NotSupportedException("Encrypted Lotus input requires caller-supplied PasswordBytes.");
                        var keys = LotusCipher.CreateKeys(Options.PasswordBytes.Span, modern, out var adjust);
                        source.Keys = keys;
                        // Modern streams check a 16-byte verifier against the derived keys. Early
                        // streams store a 2-byte verifier equal to adjust with its bytes swapped,
                        // for example 0x3412 for adjust 0x1234.
                        if (modern) {
                            if (length != 16) throw new InvalidDataException("Invalid Lotus password verifier extent.");
                            // All verifier bytes except 7 and 13 must equal the key bytes exactly;
                            // those two carry an overlay derived from adjust.
                            for (int i = 0; i < 16; i++) if (i != 7 && i != 13 && body[i] != keys[i]) throw new InvalidDataException("Incorrect Lotus password/verifier.");
                            // Bytes 7 and 13 should be the key bytes XORed with the high and low
                            // bytes of adjust, for example keys[7]^0x12 and keys[13]^0x34 for
                            // adjust 0x1234. A mismatch only warns, because the other 14 bytes
                            // already matched.
                            if (body[7] != (byte)(keys[7] ^ adjust >> 8) || body[13] != (byte)(keys[13] ^ adjust)) Diagnose(LotusDiagnosticCode.PasswordVerifierVariant, "Verifier overlay differs; remaining bytes and decrypted structure are validated.", offset);
                        } else if (length != 2 || BinaryPrimitives.ReadUInt16LittleEndian(body) != (ushort)(adjust << 8 | adjust >> 8)) throw new InvalidDataException("Incorrect Lotus password/verifier.");
                    } else if (!companion && !provisional && IsCell(id, modern)) {
                        // ParseCell may create a sheet and raise diagnostics. It decodes text only
                        // to detect invalid bytes and keeps offsets instead of strings.
                        var cell = ParseCell(recordIndex, body, id, modern, streamIndex, decoded);
                        Charge(256);
                        // Only formula cells arm pendingFormula, and only for the next record.
                        if (cell.FormulaLength > 0) pendingFormula = _cells.Count;
                        // When a string cache follows a formula at the same coordinate, the
                        // cache's text location replaces the formula cell's value. The cache is
                        // still appended below as a cell of its own.
                        if (cell.IsCache) { if (previousFormula >= 0 && SameCoordinate(_cells[previousFormula], cell)) { var old = _cells[previousFormula]; old.Kind = LotusValueKind.Text; old.TextRecord = cell.TextRecord; old.TextOffset = cell.TextOffset; old.TextLength = cell.TextLength; old.InvalidText = cell.InvalidText; _cells[previousFormula] = old; } else Diagnose(LotusDiagnosticCode.UnassociatedCache, "String cache lacks an adjacent same-coordinate formula.", offset); }
                        _cells.Add(cell);
                        // Only effective cells widen the sheet extent, which FinishAsync later
                        // uses as the default range.
                        if (cell.Effective) { var sheet = Sheets[cell.Sheet]; sheet.MaximumRow = Math.Max(sheet.MaximumRow, cell.Row); sheet.MaximumColumn = Math.Max(sheet.MaximumColumn, cell.Column); }
                    } else {
                        // Every other record becomes a metadata item, including all records of
                        // companion or provisional streams. ParseMetadata also validates the
                        // 0x0804 dimension count and extent before the loop below reads those
                        // fields.
                        ParseMetadata(description, body, modern, companion, provisional);
                        if (modern && !companion && id == 0x0804) {
                            // A new style-dimension declaration is refused while the previous
                            // database is still incomplete.
                            if (database != null && !database.Complete) throw new InvalidDataException("Incomplete Lotus style database before the next declaration.");
                            int count = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
                            // Dimension fields are 4 bytes from revision 0x1005 on and 2 bytes
                            // before it. For count 2 in a 0x1005 stream, values are read at body
                            // offsets 4 and 8.
                            int size = current >= 0x1005 ? 4 : 2;
                            databaseIgnored = false;
                            for (int i = 0; i < count; i++) {
                                var field = body[(4 + i * size)..];
                                uint value = size == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(field) : BinaryPrimitives.ReadUInt32LittleEndian(field);
                                databaseIgnored |= value == 0;
                            }
                            // Any zero dimension disables the database until the next declaration.
                            // databaseIgnored then suppresses the per-node diagnostic.
                            database = databaseIgnored ? null : new LotusStyleDatabase(this, body, size == 4);
                        } else if (modern && !companion && id is >= 0x800 and <= 0x803) {
                            // A style extent error abandons only this database, with a diagnostic.
                            // Any other format error is rethrown with the record offset added to
                            // its message.
                            if (database != null) {
                                try { database.Accept(id, body); }
                                catch (LotusStyleExtentException exception) { Diagnose(LotusDiagnosticCode.UnresolvedSemantics, exception.Message, offset); database = null; databaseIgnored = true; }
                                catch (InvalidDataException exception) { throw new InvalidDataException($"{exception.Message} Record offset 0x{offset:x}.", exception); }
                            } else if (!databaseIgnored) Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Unassociated style nodes retain raw bytes without expansion.", offset);
                        }
                    }
                    // Records 260 and 261 open and close groups, with nesting capped at 256
                    // levels. A close without a matching open throws immediately.
                    if (modern && id == 260) { if (++nesting > 256) throw new InvalidDataException("Lotus nesting limit exceeded."); }
                    else if (modern && id == 261) { if (--nesting < 0) throw new InvalidDataException("Unmatched Lotus group close."); }
                }
                // Set after every record, so when the loop ends it tells whether the final record
                // was an EOF.
                eofSeen = id == 1;
                offset = checked(offset + 4 + length); ScannedBytes = checked(ScannedBytes + 4 + length);
                // The clock is read only on every 1024th record, and a report is sent at most once
                // per tenth of a second.
                if (Progress != null && (_records.Count & 1023) == 0) {
                    long now = Stopwatch.GetTimestamp();
                    if (now - _lastReport >= Stopwatch.Frequency / 10) {
                        _lastReport = now;
                        Progress.Report(new(LotusProgressPhase.ReadingMetadata, ScannedBytes, -1));
                    }
                }
            }
            // The stream must end with an EOF, balanced groups and no half-built style database.
            if (!eofSeen || nesting != 0 || database != null && !database.Complete) throw new InvalidDataException("Lotus stream lacks a final EOF or has unclosed groups.");
            // A worksheet stream that produced no sheet still gets one, numbered from BOF byte 6
            // in modern streams and 0 otherwise.
            if (!source.Description.IsCompanion && !provisional && !Sheets.Any(sheet => sheet.Stream == streamIndex))
                Sheet(streamIndex, modern ? source.Description.RawBof[6] : 0);
        }
        finally {
            // Pooled buffers are cleared on return when the stream had keys, so decrypted bytes
            // and text don't stay in the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, source.Keys != null); ArrayPool<char>.Shared.Return(decoded, source.Keys != null);
        }
    }
    /// <summary>
    /// Cell record ids are 20–26 and 37–40 in modern streams, and 12–16 and 51 in early ones.
    /// </summary>
    private static bool IsCell(int id, bool modern) => modern ? id is >= 20 and <= 26 or >= 37 and <= 40 : id is >= 12 and <= 16 or 51;
    /// <summary>
    /// Compares only sheet, row and column, never values or source records.
    /// </summary>
    private static bool SameCoordinate(LotusCell left, LotusCell right) => left.Sheet == right.Sheet && left.Row == right.Row && left.Column == right.Column;

    /// <summary>
    /// One parsed directory node: its level, 8 - 2×level id words, the nonempty file spans it
    /// names, and the node's own absolute position and size.
    /// </summary>
    private sealed record DirectoryEntry(
        int Level,
        ushort[] Ids,
        LotusFragment[] Fragments,
        long Offset,
        int Length);

    /// <summary>
    /// Each node is a level byte, its id words, then properties up to a terminal property. Level
    /// byte 24 ends the directory, and any bytes after it only raise a diagnostic.
    /// </summary>
    private List<DirectoryEntry> ParseDirectory(ReadOnlySpan<byte> bytes, long baseOffset, long fileLength, CancellationToken token) {
        var result = new List<DirectoryEntry>(); int offset = 0, previous = 0;
        while (offset < bytes.Length) {
            if ((result.Count & 0x3ff) == 0) token.ThrowIfCancellationRequested();
            int start = offset; int level = bytes[offset++];
            if (level == 24) { if (offset < bytes.Length) Diagnose(LotusDiagnosticCode.UnknownMetadata, "Object directory suffix after its terminator remains raw.", baseOffset + offset); return result; }
            // Levels run 1–3 and may deepen by at most one step, so the first node must be level 1
            // and a level-3 node needs a level-2 node before it. A node may return to a shallower
            // level at any time.
            if (level is < 1 or > 3 || level > previous + 1) throw new InvalidDataException("Invalid Lotus object hierarchy."); previous = level;
            // Level 1 carries 6 id words, level 2 carries four and level 3 carries two, each
            // metered at 1024 bytes per node.
            Charge(1024); var ids = new ushort[8 - level * 2]; LotusNumeric.Require(bytes, offset, ids.Length * 2);
            for (int i = 0; i < ids.Length; i++) { ids[i] = BinaryPrimitives.ReadUInt16LittleEndian(bytes[offset..]); offset += 2; }
            var fragments = new List<LotusFragment>();
            for (bool terminal = false; !terminal;) {
                LotusNumeric.Require(bytes, offset, 1); int property = bytes[offset++];
                // Property payloads are 8 bytes (an offset and length pair) for 5 and 6, 4 bytes
                // for 4, 10, 11 and 13, and none for 9. Any other property byte has no known size
                // and aborts parsing.
                int length = property switch { 5 or 6 => 8, 4 or 10 or 11 or 13 => 4, 9 => 0, _ => -1 };
                if (length < 0) throw new InvalidDataException("Unknown unbounded Lotus directory property.");
                LotusNumeric.Require(bytes, offset, length);
                if (property is 5 or 6) {
                    long value = BinaryPrimitives.ReadUInt32LittleEndian(bytes[offset..]), physicalLength = BinaryPrimitives.ReadUInt32LittleEndian(bytes[(offset + 4)..]);
                    // Zero-length spans are dropped. Others must lie inside the file and not
                    // overlap an earlier span of the same node: [100,150) and [140,160) throw,
                    // while [100,150) and [150,160) are accepted.
                    if (physicalLength != 0) {
                        if (value > fileLength || physicalLength > fileLength - value) throw new InvalidDataException("Lotus object span escapes the file.");
                        foreach (var fragment in fragments) if (value < fragment.PhysicalOffset + fragment.Length && fragment.PhysicalOffset < value + physicalLength) throw new InvalidDataException("Overlapping fragments within a Lotus logical stream.");
                        fragments.Add(new(value, physicalLength)); Charge(96);
                    }
                }
                // Properties 5, 9, 10, 11 and 13 end a node, whereas 4 and 6 are followed by
                // further properties.
                offset += length; terminal = property is 5 or 9 or 10 or 11 or 13;
            }
            // baseOffset turns the node's position within the directory into an absolute file
            // offset.
            result.Add(new(level, ids, [.. fragments], baseOffset + start, offset - start));
        }
        // Running out of bytes before a level-24 terminator is an error.
        throw new InvalidDataException("Missing Lotus directory terminator.");
    }

    /// <summary>
    /// Must run once, after every OpenSourceAsync call. For each sheet it picks the range, collects
    /// and sorts the sheet's cells, detects duplicates, gathers per-column evidence and maps it to
    /// Arrow types, and then it builds Description.
    /// </summary>
    internal async ValueTask FinishAsync(CancellationToken token) {
        // ApplyRowFormats writes into the Cells array, so it must follow the snapshot. The lists
        // are cleared afterwards to release their storage.
        Records = _records.ToArray(); Cells = _cells.ToArray(); ApplyRowFormats(); _records.Clear(); _cells.Clear();
        var tables = new List<LotusWorksheetDescription>(Sheets.Count);
        var first = ArrayPool<byte>.Shared.Rent(65536);
        var second = ArrayPool<byte>.Shared.Rent(65536);
        try {
            for (int i = 0; i < Sheets.Count; i++) {
                token.ThrowIfCancellationRequested();
                // Per-sheet options are looked up in Worksheets by the source sheet number,
                // falling back to DefaultWorksheet.
                var sheet = Sheets[i]; sheet.Options = Options.Worksheets != null && Options.Worksheets.TryGetValue(sheet.SourceSheet, out var worksheet) ? worksheet : Options.DefaultWorksheet;
                // Without an explicit range, the extent of effective cells is used. A sheet whose
                // MaximumRow is negative gets no range and therefore zero columns.
                var range = sheet.Options.Range ?? (sheet.MaximumRow >= 0 ? new LotusRange(0, 0, sheet.MaximumRow, sheet.MaximumColumn) : (LotusRange?)null);
                // Sheets from 2-byte-BOF streams allow rows up to 0x1fff and all others up to
                // 0xffff. Columns are capped at 255 either way.
                int rowLimit = Sources[sheet.Stream].Description.RawBof.Count == 2 ? 0x1fff : 0xffff;
                if (range is LotusRange bounded && (bounded.FirstRow < 0 || bounded.FirstColumn < 0 || bounded.LastRow < bounded.FirstRow || bounded.LastColumn < bounded.FirstColumn || bounded.LastRow > rowLimit || bounded.LastColumn > 255)) throw new ArgumentOutOfRangeException(nameof(sheet.Options.Range));
                if (!Enum.IsDefined(sheet.Options.CharacterOutput)) throw new ArgumentException("Invalid Lotus worksheet output mode.");
                // width is the range's column count, or 0 when there is no range; columns 2–5 give
                // width 4.
                int firstRow = range?.FirstRow ?? 0, width = range?.LastColumn - range?.FirstColumn + 1 ?? 0;
                Charge(width * 256L);
                // A header row must lie inside the range, and data starts on the row after it;
                // header 3 gives firstRow 4.
                if (sheet.Options.HeaderRowIndex is int header) {
                    if (range == null || header < range.Value.FirstRow || header > range.Value.LastRow) throw new ArgumentOutOfRangeException(nameof(sheet.Options.HeaderRowIndex));
                    firstRow = header + 1;
                }
                // Two passes, first counting and then filling, size the candidate array exactly.
                int fileCellsForSheet = 0; for (int c = 0; c < Cells.Length; c++) if (Cells[c].Sheet == i && Cells[c].Effective) fileCellsForSheet++;
                var candidates = new int[fileCellsForSheet]; var filtered = 0; for (int c = 0; c < Cells.Length; c++) if (Cells[c].Sheet == i && Cells[c].Effective) candidates[filtered++] = c;
                // Sorts by row, then column, then original cell index, so duplicates at one
                // coordinate sit next to each other in file order.
                Array.Sort(candidates, (left, right) => { int order = Cells[left].Row.CompareTo(Cells[right].Row); if (order == 0) order = Cells[left].Column.CompareTo(Cells[right].Column); return order != 0 ? order : left.CompareTo(right); });
                sheet.Cells = candidates;
                var evidence = new ColumnEvidence[width]; var names = new string?[width];
                for (int selected = 0; selected < candidates.Length; selected++) {
                    if ((selected & 1023) == 0) token.ThrowIfCancellationRequested();
                    var cell = Cells[candidates[selected]];
                    // Cells outside the range stay in sheet.Cells but contribute nothing to
                    // evidence or column names.
                    if (range is not LotusRange bounds || cell.Column < bounds.FirstColumn || cell.Column > bounds.LastColumn || cell.Row < bounds.FirstRow || cell.Row > bounds.LastRow) continue;
                    int column = cell.Column - bounds.FirstColumn;
                    // Adjacent sorted entries at the same coordinate are duplicates. Both record
                    // bodies are re-read and decrypted for the comparison.
                    if (selected > 0 && SameCoordinate(Cells[candidates[selected - 1]], cell)) {
                        var previous = Cells[candidates[selected - 1]];
                        await ReadBodyAsync(previous.Record, first, token).ConfigureAwait(false);
                        await ReadBodyAsync(cell.Record, second, token).ConfigureAwait(false);
                        int length = Records[cell.Record].Description.Length;
                        // Identical means same id and length, byte-equal bodies, same kind, and
                        // each cell's text lying in its own record. Failing that, value
                        // equivalence can still make the pair identical.
                        bool identical = length == Records[previous.Record].Description.Length
                            && Records[cell.Record].Description.Identifier == Records[previous.Record].Description.Identifier
                            && first.AsSpan(0, length).SequenceEqual(second.AsSpan(0, length))
                            && previous.Kind == cell.Kind && previous.TextRecord == previous.Record && cell.TextRecord == cell.Record;
                        // EquivalentValuesAsync reuses both buffers, overwriting the bodies just
                        // compared.
                        identical |= await EquivalentValuesAsync(previous, cell, first, second, token).ConfigureAwait(false);
                        Diagnose(LotusDiagnosticCode.DuplicateCell, identical ? "Equivalent duplicate values are collapsed only in tables; all source occurrences remain in the cell view." : "Conflicting duplicate cells occur at this worksheet coordinate.", Records[cell.Record].Description.Offset);
                        // Only conflicting duplicates in the header row or in data rows mark the
                        // column with an issue.
                        if (!identical && (cell.Row == sheet.Options.HeaderRowIndex || cell.Row >= firstRow)) evidence[column].Issue = "Conflicting values at a worksheet coordinate.";
                    }
                    // Header-row cells supply column names instead of evidence. Numbers become
                    // names through round-trip invariant text.
                    if (cell.Row == sheet.Options.HeaderRowIndex) {
                        if (cell.InvalidText && sheet.Options.CharacterOutput != CharacterOutput.Binary) evidence[column].Issue = "Undecodable header text; select a correct encoding or use worksheet-letter names.";
                        if (cell.Kind == LotusValueKind.Text && !cell.InvalidText) {
                            Charge(128 + cell.TextLength * 2L);
                            await ReadBodyAsync(cell.TextRecord, first, token).ConfigureAwait(false);
                            names[column] = Sources[sheet.Stream].Text.GetString(first.AsSpan(cell.TextOffset, cell.TextLength));
                        }
                        else if (cell.Kind == LotusValueKind.Number) { Charge(128); names[column] = cell.Number.ToString("R", CultureInfo.InvariantCulture); }
                    } else if (cell.Row >= firstRow) {
                        // Evidence flags combine with OR across data rows, so one text cell makes
                        // the whole column textual.
                        evidence[column].Numeric |= cell.Kind == LotusValueKind.Number;
                        evidence[column].Text |= cell.Kind == LotusValueKind.Text;
                        evidence[column].Status |= cell.Kind is LotusValueKind.Error or LotusValueKind.NotAvailable or LotusValueKind.UnknownCache;
                        if (cell.InvalidText && sheet.Options.CharacterOutput != CharacterOutput.Binary) evidence[column].Issue = "Undecodable text; select Binary output or a correct encoding.";
                        if (cell.Kind == LotusValueKind.Unrepresentable || cell.Rounded && sheet.Options.RejectInexactNumbers) evidence[column].Issue = "Numeric value is not exactly representable under the selected policy.";
                        if (cell.Kind == LotusValueKind.Number && sheet.Options.ConvertTemporalValues) {
                            // Temporal stays 0 until a classification sets it, then holds that
                            // shared kind, or -1 once two kinds disagree.
                            int kind = LotusTemporal.Classify(cell.Format);
                            if (evidence[column].Temporal == 0) evidence[column].Temporal = kind;
                            else if (evidence[column].Temporal != kind) evidence[column].Temporal = -1;
                            // Any fractional value, such as 45000.5, makes a date-like column a
                            // timestamp instead of a date.
                            evidence[column].Fraction |= cell.Number != Math.Truncate(cell.Number);
                            // The conversion result is discarded. The call only counts roundings
                            // and captures a message for values it cannot convert.
                            if (kind > 0) { try { LotusTemporal.Convert(cell.Number, kind, out bool rounded); if (rounded) evidence[column].TemporalRoundingCount++; } catch (NotSupportedException exception) { evidence[column].TemporalIssue = exception.Message; } }
                        }
                    }
                }
                // Header names are compared case-insensitively. A repeated name only raises a
                // diagnostic and is kept as is.
                var columns = new DataFrameColumnDescription[width]; var columnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                for (int column = 0; column < columns.Length; column++) {
                    // item is a copy of the struct, so changes to it below affect only this column
                    // description. range is non-null here because width is nonzero.
                    var item = evidence[column]; int originalColumn = range!.Value.FirstColumn + column;
                    // Missing or empty header names fall back to letters from ColumnName; original
                    // column 27 becomes AB.
                    string name = string.IsNullOrEmpty(names[column]) ? ColumnName(originalColumn) : names[column]!; if (!columnNames.Add(name)) Diagnose(LotusDiagnosticCode.DuplicateName, "Duplicate worksheet header names require index-based projection.");
                    bool mixed = item.Numeric && item.Text;
                    if (mixed) { Diagnose(LotusDiagnosticCode.MixedColumn, "Mixed numeric/text columns use invariant round-trip text in tables."); if (sheet.Options.CharacterOutput == CharacterOutput.Binary) item.Issue = "Mixed Binary/numeric columns require the sparse cell view."; }
                    // A column with no text is Double if it holds any number and Null otherwise.
                    // Any text makes it Binary or String by output mode, even when numbers are
                    // mixed in.
                    IArrowType type = !item.Text ? (item.Numeric ? DoubleType.Default : NullType.Default) : sheet.Options.CharacterOutput == CharacterOutput.Binary ? BinaryType.Default : StringType.Default;
                    // Temporal typing needs a purely numeric column with one positive
                    // classification. Kind 2 maps to a microsecond Time64; otherwise fractions
                    // give a microsecond timestamp and whole numbers give Date32.
                    if (item.Numeric && !item.Text && item.Temporal > 0) {
                        item.Issue ??= item.TemporalIssue;
                        if (item.TemporalRoundingCount > 0) Diagnose(LotusDiagnosticCode.TemporalRounding, "Temporal fraction rounded to microseconds, ties to even.", count: item.TemporalRoundingCount);
                        type = item.Temporal == 2 ? new Time64Type(TimeUnit.Microsecond) : item.Fraction ? new TimestampType(TimeUnit.Microsecond, (string?)null) : Date32Type.Default;
                    }
                    columns[column] = new(originalColumn, name, type, new LotusColumnMetadata(sheet.SourceSheet, originalColumn, mixed, item.Status, item.Issue));
                }
                string sheetName = sheet.Name ?? $"Sheet{sheet.SourceSheet + 1}";
                var metadata = new LotusWorksheetMetadata(sheet.SourceSheet, sheetName, range, firstRow, Sources[sheet.Stream].Description);
                // Row count runs from firstRow to the range's last row, clamped at 0; range rows
                // 0–9 with header 0 give 9 rows.
                sheet.Metadata = new(range == null ? 0 : Math.Max(0, range.Value.LastRow - firstRow + 1), columns, metadata);
                tables.Add(new(i, sheet.Metadata));
            }
            // Takes the sources, tables, frozen record descriptions, metadata items, merged
            // diagnostics, whether any source was encrypted, a summary of the text-encoding
            // policy, and the directory objects.
            Description = new(Sources.Select(source => source.Description), tables, Records.Select(record => record.Description).ToArray(), _items, _diagnostics.Select(pair => new LotusDiagnostic(pair.Key.Code, pair.Key.Message, pair.Value.Offset, pair.Value.Count)),
                Sources.Any(source => source.Keys != null), Options.TextEncodingOverride == null ? $"Early: {Options.LegacyEncoding.WebName} policy; modern: declared LMBCS group; companion encoding remains unresolved." : $"Explicit override: {Options.TextEncodingOverride.WebName}", _objects);
        }
        finally {
            // As during parsing, pooled buffers are cleared on return if any source was encrypted.
            bool clear = Sources.Any(source => source.Keys != null);
            ArrayPool<byte>.Shared.Return(first, clear); ArrayPool<byte>.Shared.Return(second, clear);
        }
    }
    /// <summary>
    /// Builds letters right to left in bijective base 26: 0 is A and 25 is Z. For 26, 26%26 gives
    /// A, then 26/26-1 = 0 gives another A, so AA; 255 gives IV. Three characters reach as far as
    /// ZZZ.
    /// </summary>
    internal static string ColumnName(int index) { Span<char> text = stackalloc char[3]; int start = text.Length; do { text[--start] = (char)('A' + index % 26); index = index / 26 - 1; } while (index >= 0); return new(text[start..]); }
    /// <summary>
    /// Decodes one cell record into a LotusCell that holds offsets into the record rather than
    /// copies of its text or formula.
    /// </summary>
    private LotusCell ParseCell(int record, ReadOnlySpan<byte> body, ushort id, bool modern, int streamIndex, Span<char> characters) {
        // Modern prefix: row at bytes 0–1, sheet at 2, column at 3. Early prefix: format at 0,
        // column at 1–2, row at 3–4.
        int prefix = modern ? 4 : 5;
        LotusNumeric.Require(body, 0, prefix);
        int row = BinaryPrimitives.ReadUInt16LittleEndian(body[(modern ? 0 : 3)..]);
        int column = modern ? body[3] : BinaryPrimitives.ReadUInt16LittleEndian(body[1..]);
        // Columns above 255, and rows above 0x1fff in early streams, are rejected.
        if (column > 255 || !modern && row > 0x1fff) throw new InvalidDataException("Lotus cell exceeds its generation's coordinate bounds.");
        // Fixed-size ids must have exactly this body length. Ids mapped to -1 have variable text
        // or formula length.
        int numericLength = modern ? id switch { 20 or 21 => 4, 23 => 14, 24 => 6, 37 => 8, 39 => 12, _ => -1 }
            : id switch { 12 => 5, 13 => 7, 14 => 13, _ => -1 };
        if (numericLength >= 0 && body.Length != numericLength) throw new InvalidDataException("Invalid Lotus numeric/blank cell extent.");
        // Early cells carry their own format byte. Modern cells start at format 0 and may receive
        // one later from row formats.
        var cell = new LotusCell { Record = record, TextRecord = record, Sheet = Sheet(streamIndex, modern ? body[2] : 0), Row = row, Column = column, Format = modern ? (byte)0 : body[0], Kind = LotusValueKind.Blank };
        bool hasText = modern ? id is 22 or 26 or 38 : id is 15 or 51;
        bool hasCoordinate = modern ? id is 25 or 40 : id == 16;
        if (hasText) {
            cell.IsCache = modern ? id == 26 : id == 51; cell.IsComment = modern && id == 38;
            // Text starts right after the prefix, one byte later for modern id 22 and early id 15.
            // It runs to the first zero byte, which must exist.
            cell.TextOffset = prefix + (id == (modern ? 22 : 15) ? 1 : 0); LotusNumeric.Require(body, cell.TextOffset, 1);
            cell.TextLength = body[cell.TextOffset..].IndexOf((byte)0);
            if (cell.TextLength < 0) throw new InvalidDataException("Unterminated Lotus cell text.");
            // A string cache stays UnknownCache unless paired with a formula; modern id 38 is an
            // annotation.
            cell.Kind = cell.IsCache ? LotusValueKind.UnknownCache : cell.IsComment ? LotusValueKind.Annotation : LotusValueKind.Text;
            // Decoding only checks validity. A failure marks the cell and raises a diagnostic
            // instead of aborting.
            try { Sources[streamIndex].Text.Decode(body.Slice(cell.TextOffset, cell.TextLength), characters); }
            catch (DecoderFallbackException) { cell.InvalidText = true; Diagnose(LotusDiagnosticCode.InvalidText, "Cell text cannot be decoded with its declared/selected encoding.", _records[record].Description.Offset); }
        } else if (modern && id is 20 or 21) {
            cell.Kind = id == 20 ? LotusValueKind.Boolean : LotusValueKind.Error;
        } else if (modern || id != 12) {
            int length = modern ? id switch { 23 or 25 => 10, 24 => 2, 37 => 4, _ => 8 } : id == 13 ? 2 : 8;
            LotusNumeric.Require(body, prefix, length);
            var result = modern ? id switch { 23 or 25 => LotusNumeric.Extended80(body[prefix..]), 24 => LotusNumeric.Compact16(body[prefix..]), 37 => LotusNumeric.Compact32(body[prefix..]), _ => LotusNumeric.Binary64(body[prefix..]) }
                : id == 13 ? new(BinaryPrimitives.ReadInt16LittleEndian(body[prefix..]), LotusValueKind.Number, false) : LotusNumeric.Binary64(body[prefix..]);
            cell.Kind = result.Kind; cell.Number = result.Value; cell.Rounded = result.Rounded;
            if (result.Rounded) Diagnose(LotusDiagnosticCode.InexactNumber, "Numeric conversion to Float64 rounded once, ties to even.", _records[record].Description.Offset);
            if (result.Kind == LotusValueKind.Unrepresentable) Diagnose(LotusDiagnosticCode.UnrepresentableNumber, "Numeric value exceeds Float64; original bytes remain accessible.", _records[record].Description.Offset);
        }
        if (hasCoordinate) {
            // Formula records have a fixed part of 14 bytes for modern id 25, 12 for id 40 and 15
            // in early streams, then the formula. Early records state its length at bytes 13–14;
            // modern records use the remainder, which must not be empty.
            int fixedLength = modern ? id == 25 ? 14 : 12 : 15;
            LotusNumeric.Require(body, 0, fixedLength);
            int formulaLength = modern ? body.Length - fixedLength : BinaryPrimitives.ReadUInt16LittleEndian(body[13..]);
            if (fixedLength + formulaLength != body.Length || modern && formulaLength == 0) throw new InvalidDataException("Lotus formula extent disagrees with its record.");
            cell.FormulaOffset = fixedLength; cell.FormulaLength = formulaLength;
            // The last argument is 1 for id 25, 2 for id 40 and 0 for early formulas. A validated
            // length shorter than the formula leaves the rest raw and raises a diagnostic.
            cell.ParsedFormulaLength = LotusNumeric.ValidateFormula(body.Slice(fixedLength, formulaLength), modern ? id == 25 ? 1 : 2 : 0);
            if (cell.ParsedFormulaLength != formulaLength) Diagnose(LotusDiagnosticCode.UnknownFormula, "Formula suffix remains raw; no unknown operand length is guessed.", _records[record].Description.Offset);
        }
        return cell;
    }
    /// <summary>
    /// Re-reads a record body after parsing and repeats decryption from the record's saved cipher
    /// position. The buffer must hold the record length, which is at most 65535 bytes.
    /// </summary>
    internal async ValueTask ReadBodyAsync(int recordIndex, Memory<byte> buffer, CancellationToken token) {
        var record = Records[recordIndex]; var source = Sources[record.Description.StreamIndex];
        int length = record.Description.Length;
        await source.ReadAsync(record.Description.Offset + 4, buffer.Slice(0, length), token).ConfigureAwait(false);
        if (record.Encrypted) LotusCipher.Transform(buffer.Span.Slice(0, length), source.Keys!, record.CipherIndex, source.Description.RawBof.Count == 26);
    }

    /// <summary>
    /// Zeroes the derived keys of every source before disposing the physical sources.
    /// </summary>
    public void Dispose() {
        foreach (var source in Sources) if (source.Keys != null) CryptographicOperations.ZeroMemory(source.Keys);
        foreach (var source in PhysicalSources) source.Dispose();
    }
    /// <summary>
    /// Resolves every row-format declaration, following copy chains. Each cell then takes the
    /// format of the first run whose end column exceeds its column; cells beyond the last run keep
    /// their format.
    /// </summary>
    private void ApplyRowFormats() {
        var resolved = new Dictionary<(int Stream, int Sheet, int Row), LotusFormatRun[]?>();
        foreach (var key in _rowFormats.Keys) Resolve(key, resolved);
        for (int index = 0; index < Cells.Length; index++) {
            var cell = Cells[index]; var sheet = Sheets[cell.Sheet];
            // Keys use the sheet's source number, matching how ParseMetadata stored the
            // declarations.
            if (resolved.TryGetValue((sheet.Stream, sheet.SourceSheet, cell.Row), out var runs) && runs != null)
                foreach (var run in runs) if (cell.Column < run.EndColumn) { Cells[index].Format = run.Format; break; }
        }
    }
    /// <summary>
    /// Follows copy links from key until it reaches a resolved key or a declaration with runs, then
    /// caches that result for every key on the path. A cycle or a path longer than
    /// MaximumStyleTraversalNodes throws, and a missing copy source resolves the whole path to
    /// null.
    /// </summary>
    private void Resolve((int Stream, int Sheet, int Row) key, Dictionary<(int Stream, int Sheet, int Row), LotusFormatRun[]?> resolved) {
        if (resolved.ContainsKey(key)) return;
        var path = new List<(int Stream, int Sheet, int Row)>(); var seen = new HashSet<(int Stream, int Sheet, int Row)>(); LotusFormatRun[]? value = null;
        // Keys resolved by an earlier call end the walk early, and the whole path shares their
        // cached runs.
        while (!resolved.TryGetValue(key, out value)) {
            if (!seen.Add(key)) throw new InvalidDataException("Cyclic Lotus row-format copy."); path.Add(key);
            if (path.Count > Options.MaximumStyleTraversalNodes) throw new InvalidDataException("Lotus row-format resolution budget exceeded.");
            if (!_rowFormats.TryGetValue(key, out var row)) { Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Row-format copy source is absent; the declaration remains unapplied."); break; }
            if (row.Copy is not { } sourceKey) { value = row.Runs; break; }
            key = sourceKey;
        }
        foreach (var item in path) resolved[item] = value;
    }
    /// <summary>
    /// Maps known fixed-layout metadata into named numeric fields with their offsets and sizes.
    /// Companion and provisional records get none.
    /// </summary>
    private static LotusMetadataNumber[] MetadataFields(int id, ReadOnlySpan<byte> body, bool modern, bool opaque) {
        if (opaque) return [];
        var result = new List<LotusMetadataNumber>();
        if (!modern && id is 7 or 9 && body.Length >= 31) {
            string[] names = ["cursor_column", "cursor_row", "column_width", "screen_columns", "screen_rows", "left_column", "top_row", "title_columns", "title_rows", "title_left", "title_top", "border_columns", "border_rows", "window_width"];
            // The first two fields sit at 0 and 2, and the rest skip bytes 4–5, so column_width is
            // at 6 and window_width at 28. Byte 4 is reported separately as format.
            for (int index = 0; index < names.Length; index++) { int offset = index < 2 ? index * 2 : index * 2 + 2; result.Add(new(names[index], offset, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]))); }
            result.Add(new("format", 4, 1, body[4]));
        } else if (!modern && id is 8 or 10 && body.Length >= 3) { result.Add(new("column", 0, 2, BinaryPrimitives.ReadUInt16LittleEndian(body))); result.Add(new("width", 2, 1, body[2])); }
        else if (!modern && id == 40 && body.Length >= 10) { string[] names = ["left_margin", "right_margin", "page_length", "top_margin", "bottom_margin"]; for (int index = 0; index < names.Length; index++) result.Add(new(names[index], index * 2, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[(index * 2)..]))); }
        else if (!modern && body.Length == 1 && id is 2 or 3 or 4 or 5 or 36 or 41 or 47 or 48 or 49) result.Add(new("value", 0, 1, body[0]));
        else if (modern && id == 3 && body.Length >= 6) { result.Add(new("calculation_mode", 0, 2, BinaryPrimitives.ReadUInt16LittleEndian(body))); result.Add(new("calculation_order", 2, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[2..]))); result.Add(new("iterations", 4, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[4..]))); }
        else if (modern && id == 6 && body.Length >= 5) { result.Add(new("sheet", 0, 1, body[0])); result.Add(new("default_character_width", 4, 1, body[4])); }
        else if (modern && id == 27 && body.Length >= 24) {
            ushort style = BinaryPrimitives.ReadUInt16LittleEndian(body);
            if (style is 4001 or 4050) {
                result.Add(new("style_id", 2, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[2..]))); result.Add(new("font", 9, 1, body[9]));
                string[] names = ["size", "foreground", "background", "face_bits", "face_mask"];
                for (int index = 0; index < names.Length; index++) { int offset = 10 + index * 2; result.Add(new(names[index], offset, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]))); }
                result.Add(new("horizontal_alignment", 20, 1, body[20])); result.Add(new("vertical_alignment", 21, 1, body[21])); result.Add(new("rotation", 22, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[22..])));
                // Up to three interior fields at 24, 26 and 28 are read only as far as the body
                // reaches, so a 26-byte body yields just interior_foreground.
                for (int offset = 24; offset + 2 <= Math.Min(body.Length, 30); offset += 2) result.Add(new(offset == 24 ? "interior_foreground" : offset == 26 ? "interior_background" : "interior_pattern", offset, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[offset..])));
            }
        }
        return result.ToArray();
    }
    /// <summary>
    /// Checks a minimum body length per record id, classifies the record into an item type, and
    /// extracts names, ranges, sheet names and row formats. It then appends one metadata item.
    /// </summary>
    private void ParseMetadata(LotusRecordDescription record, ReadOnlySpan<byte> body, bool modern, bool companion, bool provisional) {
        int id = record.Identifier;
        // Minimum lengths per id for each era. Ids not listed, and all companion or provisional
        // records, need none.
        int required = companion || provisional ? 0 : modern ? id switch { 3 => 6, 4 => 28, 5 => 16, 6 => 5, 7 => 4, 9 => 26, 10 => 18, 11 => 1, 13 => 18, 14 => 30, 15 => 49, 16 => 2, 19 => 2, 27 or 0x802 or 0x803 => 2, 516 => 11, 0x804 => 6, _ => 0 }
            : id switch { 2 or 3 or 4 or 5 or 36 or 41 or 47 or 48 or 49 => 1, 6 or 26 or 27 or 28 => 8, 7 or 9 => 31, 8 or 10 => 3, 45 => 437, 46 => 453, 11 => 24, 24 or 25 => 25, 32 or 42 => 16, 40 => 10, 29 or 35 => 9, 50 => 144, _ => 0 };
        if (body.Length < required) {
            // Two short forms are tolerated with a diagnostic: an empty early record 26 and a
            // 12-byte modern record 4.
            if ((!modern && id == 26 && body.Length == 0) || (modern && id == 4 && body.Length == 12)) Diagnose(LotusDiagnosticCode.HistoricalVariant, "Bounded historical metadata variant is retained without applying unresolved fields.", record.Offset);
            else throw new InvalidDataException($"Lotus metadata record {id:x4} is shorter than its established geometry.");
        }
        string type = "Unknown"; string? text = null; int? sheet = null; LotusRange? range = null;
        // Companion records are handed off entirely and produce their own item.
        if (companion) { ParseCompanionMetadata(record, body); return; }
        else if (provisional) { type = "ProvisionalRecord"; Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Japanese cell semantics remain provisional; raw records are available.", record.Offset); }
        else if (!modern && id is 6 or 11 or 26 or 27 or 28) {
            type = id == 11 ? "NamedRange" : "Range"; int pointerOffset = id == 11 ? 16 : 0;
            // The 8-byte range reads first column, first row, last column, last row. A first
            // column of 0xffff means no range.
            if (body.Length >= pointerOffset + 8) { if (BinaryPrimitives.ReadUInt16LittleEndian(body[pointerOffset..]) is var first and not 0xffff) range = new(BinaryPrimitives.ReadUInt16LittleEndian(body[(pointerOffset + 2)..]), first, BinaryPrimitives.ReadUInt16LittleEndian(body[(pointerOffset + 6)..]), BinaryPrimitives.ReadUInt16LittleEndian(body[(pointerOffset + 4)..])); }
            // Early named ranges keep their name in the first 16 bytes, decoded up to the first
            // zero byte.
            if (id == 11) text = MetadataText(record.StreamIndex, body[..16]);
        } else if (modern && id == 9) {
            type = "NamedRange"; text = MetadataText(record.StreamIndex, body.Slice(2, 16)); sheet = body[20];
            // A range is kept only when the start and end sheet bytes (20 and 24) agree.
            if (body[20] == body[24]) range = new(BinaryPrimitives.ReadUInt16LittleEndian(body[18..]), body[21], BinaryPrimitives.ReadUInt16LittleEndian(body[22..]), body[25]);
        } else if (modern && id == 27) {
            ushort style = BinaryPrimitives.ReadUInt16LittleEndian(body); type = style switch { 14000 => "SheetName", 4060 => "Font", 4001 => "TextStyle", 4050 => "CellStyle", _ => "Style" };
            int required27 = style switch { 14000 => 5, 4060 => 10, 4001 or 4050 => 24, _ => 2 };
            LotusNumeric.Require(body, 0, required27);
            if (style == 14000) {
                sheet = body[2]; text = MetadataText(record.StreamIndex, body[4..]);
                // A sheet-name record creates the sheet if needed. The first name wins, and later
                // different names only warn.
                var target = Sheets[Sheet(record.StreamIndex, sheet.Value)];
                if (target.Name != null && target.Name != text) Diagnose(LotusDiagnosticCode.DuplicateName, "Multiple sheet-name declarations are preserved; the first is used for display.", record.Offset);
                target.Name ??= text;
            } else if (style == 4060) text = MetadataText(record.StreamIndex, body[10..]);
        } else if (modern && id == 516) { type = "SheetNameDeclaration"; text = MetadataText(record.StreamIndex, body[10..]); Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Later sheet-name declarations retain physical order and their raw prefix.", record.Offset); }
        else if (modern && id == 19) {
            type = "RowFormats"; sheet = body[0];
            // Mode 0 lists column runs for one row and mode 2 copies another row's formats; other
            // modes store nothing.
            if (body[1] == 0) {
                LotusNumeric.Require(body, 0, 4); int offset = 4, column = 0;
                var runs = new List<LotusFormatRun>();
                // Each run is 4 bytes, and when bit 31 is set a count byte follows that gives
                // count+1 columns. The low byte of packed is the format, and end columns
                // accumulate: 0x80000005 followed by 0x02 gives a run ending at column 3 with
                // format 5.
                while (offset < body.Length) { LotusNumeric.Require(body, offset, 4); uint packed = BinaryPrimitives.ReadUInt32LittleEndian(body[offset..]); offset += 4; int count = 1; if ((packed & 0x80000000) != 0 && offset < body.Length) count = body[offset++] + 1; column = checked(column + count); if (column > 256) throw new InvalidDataException("Lotus row-format run exceeds worksheet columns."); runs.Add(new(column, (byte)packed)); }
                Charge(128 + runs.Count * 32L); _rowFormats[(record.StreamIndex, sheet.Value, BinaryPrimitives.ReadUInt16LittleEndian(body[2..]))] = new(runs.ToArray(), null);
            } else if (body[1] == 2) {
                // A copy names the source sheet (bytes 4–5) and row (6–7) in the same stream.
                // Resolution waits for FinishAsync.
                LotusNumeric.Require(body, 0, 8); (int, int, int) target = (record.StreamIndex, sheet.Value, BinaryPrimitives.ReadUInt16LittleEndian(body[2..]));
                (int, int, int) source = (record.StreamIndex, BinaryPrimitives.ReadUInt16LittleEndian(body[4..]), BinaryPrimitives.ReadUInt16LittleEndian(body[6..])); Charge(128); _rowFormats[target] = new(null, source);
            }
        } else if (modern && id == 0x804) {
            type = "StyleDimensions"; int count = BinaryPrimitives.ReadUInt16LittleEndian(body[2..]);
            // Allows 1 to 3 dimensions, checked here before ParseRecordsAsync reads the same
            // fields.
            if (count is < 1 or > 3) throw new InvalidDataException("Lotus RLDB dimension count must be 1–3.");
            int size = record.Revision >= 0x1005 ? 4 : 2; LotusNumeric.Require(body, 4, count * size);
            long product = 1;
            for (int i = 0; i < count; i++) {
                var field = body[(4 + i * size)..];
                long value = size == 2 ? BinaryPrimitives.ReadUInt16LittleEndian(field) : BinaryPrimitives.ReadUInt32LittleEndian(field);
                // A zero dimension forces the product to 0. Otherwise the running product is
                // rejected before it could overflow a long.
                if (value == 0) { Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Zero RLDB dimension is retained without assigning a logical extent.", record.Offset); product = 0; }
                else { if (product != 0 && value > long.MaxValue / product) throw new InvalidDataException("Lotus RLDB dimension product overflows its bounded representation."); product *= value; }
            }
            Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "RLDB declarations retain bounded raw nodes; unresolved style semantics are not applied.", record.Offset);
        }
        else if (modern && id is >= 0x800 and <= 0x803) type = "StyleNode";
        else if (modern && id == 10) type = "Link";
        else if ((modern && id is 17 or 18 or 30) || (!modern && id is 45 or 46)) type = "Chart";
        else if ((modern && id is 15 or 16) || (!modern && id is >= 32 and <= 42)) type = "PrintOrProtection";
        else if (modern && id is 262 or 263 or 267 or 268 or 269 or 517 or 772) type = "OpaqueObjectOrScript";
        else if (required > 0) type = "WorksheetSetting";
        // Records matching no branch are still kept in the inventory, with a diagnostic.
        if (type == "Unknown") Diagnose(LotusDiagnosticCode.UnknownRecord, "Bounded unsupported records are preserved in the record inventory.", record.Offset);
        // Charges for the item, its text and its fields before appending it.
        Charge(128 + (text?.Length ?? 0) * 2L); var fields = MetadataFields(id, body, modern, companion || provisional); Charge(fields.Length * 64L);
        _items.Add(new(type, sheet, text, record.Payload, range) { Fields = Array.AsReadOnly(fields) });
    }
    /// <summary>
    /// Decodes up to the first zero byte, or the whole span if there is none. An undecodable span
    /// returns null with a diagnostic.
    /// </summary>
    private string? MetadataText(int stream, ReadOnlySpan<byte> bytes) { int end = bytes.IndexOf((byte)0); try { return Sources[stream].Text.GetString(end >= 0 ? bytes[..end] : bytes); } catch (DecoderFallbackException) { Diagnose(LotusDiagnosticCode.InvalidText, "Metadata text remains raw because its encoding is unresolved."); } return null; }
    /// <summary>
    /// Companion records are interpreted only under revision 0x8006. Everything else becomes an
    /// unresolved CompanionRecord item.
    /// </summary>
    private void ParseCompanionMetadata(LotusRecordDescription record, ReadOnlySpan<byte> body) {
        var fields = new List<LotusMetadataNumber>(); string type = "CompanionRecord"; string? text = null; int textOffset = -1;
        if (record.Revision == 0x8006) {
            int id = record.Identifier;
            // One-byte settings. Extra bytes after the value only warn.
            if (id is 150 or 151 or 152 or 153 or 156 or 163 or 2 or 131 or 132 or 133 or 147) {
                LotusNumeric.Require(body, 0, 1);
                type = "CompanionSetting"; fields.Add(new("value", 0, 1, body[0]));
                if (body.Length != 1) Diagnose(LotusDiagnosticCode.UnknownMetadata, "Companion setting suffix remains raw.", record.Offset);
            } else if (id is 135 or 136 or 142 or 154 or 155) {
                LotusNumeric.Require(body, 0, 2);
                type = "CompanionSetting"; fields.Add(new("value", 0, 2, BinaryPrimitives.ReadUInt16LittleEndian(body)));
                if (body.Length != 2) Diagnose(LotusDiagnosticCode.UnknownMetadata, "Companion setting suffix remains raw.", record.Offset);
            } else if (id == 174) { LotusNumeric.Require(body, 0, 2); type = "CompanionFont"; fields.Add(new("font_id", 0, 2, BinaryPrimitives.ReadUInt16LittleEndian(body))); textOffset = 2; }
            else if (id is 175 or 176 or 177) { type = id == 176 ? "CompanionFontIds" : "CompanionFontSizes"; Charge(body.Length / 2 * 64L); for (int offset = 0; offset + 2 <= body.Length; offset += 2) fields.Add(new("value", offset, 2, BinaryPrimitives.ReadUInt16LittleEndian(body[offset..]))); if ((body.Length & 1) != 0) Diagnose(LotusDiagnosticCode.UnknownMetadata, "Odd companion array suffix remains raw.", record.Offset); }
            else if (id is 134 or 137 or 186 or 187) { type = "CompanionText"; textOffset = 0; }
        }
        // Companion text is decoded only under an explicit encoding override; without one it stays
        // raw and raises a diagnostic.
        if (textOffset >= 0 && Options.TextEncodingOverride != null) text = MetadataText(record.StreamIndex, body[textOffset..]);
        else if (textOffset >= 0) Diagnose(LotusDiagnosticCode.CompanionEncodingUnknown, "Companion text requires an explicit encoding override; original bytes remain available.", record.Offset);
        if (type == "CompanionRecord") Diagnose(LotusDiagnosticCode.UnresolvedSemantics, "Unresolved companion records remain raw and are not interpreted as worksheet cells.", record.Offset);
        Charge(256 + (text?.Length ?? 0) * 2L); _items.Add(new(type, null, text, record.Payload, null) { Fields = Array.AsReadOnly(fields.ToArray()) });
    }
    /// <summary>
    /// Treats the stream as a container only if an 8-byte trailer at its end points to a directory
    /// that is followed by a fixed signature. Any failed check returns false, and the caller then
    /// scans records instead.
    /// </summary>
    private async ValueTask<bool> ParseContainerAsync(int physicalIndex, CancellationToken token) {
        var source = Sources[physicalIndex]; if (source.Length < 48) return false;
        var probe = new byte[8]; await source.ReadAsync(source.Length - 8, probe, token).ConfigureAwait(false);
        long offset = BinaryPrimitives.ReadUInt32LittleEndian(probe), length = BinaryPrimitives.ReadUInt32LittleEndian(probe.AsSpan(4));
        // The directory must start at offset 30 or later and be longer than 11 bytes. It must also
        // leave room for the 8-byte signature and the 8-byte trailer before the end.
        if (offset < 30 || offset >= source.Length - 8 || length <= 11 || length > source.Length - 16 - offset) return false;
        await source.ReadAsync(offset + length, probe, token).ConfigureAwait(false);
        if (!probe.AsSpan().SequenceEqual(new byte[] { 0xa4, 0x43, 0x4d, 0xa5, 0x48, 0x64, 0x72, 0xd7 })) return false;
        // Charges four times the directory length as metadata, with an overflow check. The working
        // budget is then applied both to the length and to the rented array, which may be larger.
        Charge(checked(length * 4));
        if (length > int.MaxValue) throw new InvalidDataException("Lotus directory exceeds the metadata allocation limit.");
        if (length + PhysicalSources.Count * 65536L + 589824L > Options.MaximumWorkingBytes) throw new InvalidDataException("Lotus object directory exceeds the working-buffer budget.");
        var directory = ArrayPool<byte>.Shared.Rent((int)length);
        try {
            if (directory.Length + PhysicalSources.Count * 65536L + 589824L > Options.MaximumWorkingBytes) throw new InvalidDataException("Lotus object directory exceeds the working-buffer budget.");
            await source.ReadAsync(offset, directory.AsMemory(0, (int)length), token).ConfigureAwait(false);
            var entries = ParseDirectory(directory.AsSpan(0, (int)length), offset, source.Length, token);
            _items.Add(new("ObjectDirectory", null, null, new(physicalIndex, offset, (int)length), null));
            var names = new Dictionary<ushort, string>();
            var parents = new int[3];
            foreach (var entry in entries) {
                token.ThrowIfCancellationRequested();
                // Level-1 nodes with ids[4] 0x15, ids[5] 0 and one span shorter than 100 bytes
                // hold a type name. The name is read as Latin-1 without trailing zeros and keyed
                // by ids[0], and one key cannot take two different names.
                if (entry.Level == 1 && entry.Ids[4] == 0x15 && entry.Ids[5] == 0 && entry.Fragments.Length == 1 && entry.Fragments[0].Length < 100) {
                    var fragment = entry.Fragments[0]; var bytes = new byte[(int)fragment.Length]; await source.ReadAsync(fragment.PhysicalOffset, bytes, token).ConfigureAwait(false);
                    string name = Encoding.Latin1.GetString(bytes).TrimEnd('\0');
                    if (names.TryGetValue(entry.Ids[0], out var old) && old != name) throw new InvalidDataException("Conflicting Lotus object type identities.");
                    names[entry.Ids[0]] = name;
                }
                _items.Add(new("ObjectDirectoryEntry", null, null, new(physicalIndex, entry.Offset, entry.Length), null));
                // parents holds the latest object index at each level, so a node's parent is the
                // most recent node one level up.
                int? parent = entry.Level > 1 ? parents[entry.Level - 2] : null; parents[entry.Level - 1] = _objects.Count;
                _objects.Add(new(physicalIndex, entry.Level, parent, entry.Ids, entry.Fragments, new(physicalIndex, entry.Offset, entry.Length)));
            }
            var followed = new List<LotusFragment[]>(); bool matched = false;
            foreach (var entry in entries) {
                string? logicalName = null;
                // Ids are read in pairs. A pair whose second word is 1 and whose first word names
                // WK3, 123 or FM3 sets the logical name, and the last such pair wins. Level-1
                // nodes skip their first pair.
                for (int i = entry.Level == 1 ? 2 : 0; i < entry.Ids.Length; i += 2) if (entry.Ids[i + 1] == 1 && names.TryGetValue(entry.Ids[i], out string? id) && id is "WK3" or "123" or "FM3") logicalName = id;
                // Nodes without a name or without spans are skipped, as is any node spanning the
                // entire file, which would re-read this container stream.
                if (logicalName == null || entry.Fragments.Length == 0 || entry.Fragments.Any(fragment => fragment.PhysicalOffset == 0 && fragment.Length == source.Length)) continue;
                // An identical span list is followed only once. A different list that overlaps any
                // followed span throws.
                if (followed.Any(fragments => fragments.AsSpan().SequenceEqual(entry.Fragments))) continue;
                foreach (var fragment in entry.Fragments) foreach (var old in followed.SelectMany(fragments => fragments)) if (fragment.PhysicalOffset < old.PhysicalOffset + old.Length && old.PhysicalOffset < fragment.PhysicalOffset + fragment.Length) throw new InvalidDataException("Conflicting overlapping Lotus logical streams.");
                followed.Add(entry.Fragments); int child = await AddLogicalAsync(source.Physical, entry.Fragments, logicalName, token).ConfigureAwait(false);
                var childDescription = Sources[child].Description;
                // FM3 streams must identify as FM3. WK3 or 123 streams must be non-companion with
                // revision 0x1000–0x1005.
                if (logicalName == "FM3" ? childDescription.Format != LotusFileFormat.Fm3 : childDescription.IsCompanion || childDescription.Revision is not (>= 0x1000 and <= 0x1005))
                    throw new InvalidDataException("Lotus directory stream role conflicts with its BOF identity.");
                // At least one child must share the container's own format, or the directory is
                // rejected.
                matched |= Sources[child].Description.Format == source.Description.Format;
                await ParseRecordsAsync(child, token).ConfigureAwait(false);
            }
            if (!matched) throw new InvalidDataException("Lotus directory has no matching workbook stream.");
            return true;
        } finally { ArrayPool<byte>.Shared.Return(directory); }
    }

    /// <summary>
    /// Per-column flags and counters gathered in FinishAsync. They are updated in place through the
    /// array element.
    /// </summary>
    private struct ColumnEvidence { internal bool Numeric, Text, Status, Fraction; internal int Temporal; internal string? TemporalIssue; internal int TemporalRoundingCount; internal string? Issue; }
    /// <summary>
    /// Value equality for duplicate cells. Numbers match by identical bit patterns with neither
    /// rounded, so 0.0 and -0.0 differ. Blanks always match, text matches by byte equality of the
    /// text spans, and any other kind never matches here.
    /// </summary>
    private async ValueTask<bool> EquivalentValuesAsync(LotusCell left, LotusCell right, Memory<byte> first, Memory<byte> second, CancellationToken token) {
        if (left.Kind != right.Kind) return false;
        if (left.Kind == LotusValueKind.Number) return !left.Rounded && !right.Rounded && BitConverter.DoubleToInt64Bits(left.Number) == BitConverter.DoubleToInt64Bits(right.Number);
        if (left.Kind == LotusValueKind.Blank) return true;
        if (left.Kind != LotusValueKind.Text || left.TextLength != right.TextLength) return false;
        await ReadBodyAsync(left.TextRecord, first, token).ConfigureAwait(false);
        await ReadBodyAsync(right.TextRecord, second, token).ConfigureAwait(false);
        return first.Span.Slice(left.TextOffset, left.TextLength).SequenceEqual(second.Span.Slice(right.TextOffset, right.TextLength));
    }
}
