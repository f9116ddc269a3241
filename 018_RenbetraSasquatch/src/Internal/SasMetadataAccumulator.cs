/*
 * Collects SAS metadata subheaders one payload at a time and then turns them into a validated
 * column layout. TryParseSubheader reads the signature word and sends the payload to a parser, or
 * records it as a diagnostic. The parsers store row-size and column-count words, text blobs, and
 * per-column name, attribute and format records in fields and lists. Assemble must run only after
 * every subheader has been fed, because references may select text blobs that arrive later. Both
 * phases add non-fatal findings to the shared Diagnostics list.
 */
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Accumulates records across every metadata subheader in the header and data pages. SAS files place
/// text in multiple blobs and reference names, labels, and formats indirectly through that text, so
/// records cannot be resolved until every subheader has been consumed.
/// </summary>
internal sealed class SasMetadataAccumulator
{
    /// <summary>
    /// Assemble rejects any declared column count above this value before it allocates the column
    /// array.
    /// </summary>
    private const int MaximumColumnCount = 1_000_000;

    private readonly InternalSasHeader _header;
    /// <summary>
    /// Blobs are kept in arrival order, and a reference's TextIndex selects one by position, so the
    /// order of column-text subheaders decides what each reference resolves to.
    /// </summary>
    private readonly List<byte[]> _textBlobs = [];
    /// <summary>
    /// These three lists are matched by position: entry i of each describes column i. Format-label
    /// records may be fewer than columns.
    /// </summary>
    private readonly List<SasTextReference> _columnNames = [];
    private readonly List<SasColumnAttribute> _columnAttributes = [];
    private readonly List<SasFormatLabel> _formatLabels = [];

    /// <summary>
    /// Null means no row-size record has been seen yet. SetConsistent fills each field on first
    /// sight and rejects later values that differ.
    /// </summary>
    private ulong? _rowLength;
    private ulong? _physicalRowCount;
    private ulong? _deletedRowCount;
    private ulong? _unknown8W;
    private ulong? _columnCount;
    private ulong? _mixedPageRowCount;
    /// <summary>
    /// Unlike the word fields, these two are overwritten without a consistency check by each
    /// row-size record long enough to hold them.
    /// </summary>
    private SasTextReference _fileLabelReference;
    private SasTextReference _compressionReference;

    public List<Sas7bdatDiagnostic> Diagnostics { get; } = [];

    public SasMetadataAccumulator(InternalSasHeader header)
    {
        _header = header;
    }

    /// <summary>
    /// Returns true when the signature was parsed or recorded as a metadata-family diagnostic, and
    /// false for anything else. Throws when the payload is shorter than one word or a recognised
    /// record is truncated.
    /// </summary>
    public bool TryParseSubheader(ReadOnlySpan<byte> payload, int pageIndex, int pointerIndex)
    {
        if (payload.Length < _header.WordSize)
            throw InvalidSubheader(pageIndex, pointerIndex, "is shorter than its signature word");

        var reader = new SasSpanReader(payload, _header.ByteOrder);
        var raw = reader.Word(0, _header.WordSize);
        // Null when a wide word matches neither layout. Null matches no case and fails the pattern
        // test below, so it ends in false.
        uint? signature = NormalizeSignature(raw, _header.IsWide, _header.ByteOrder);

        switch (signature)
        {
            case 0xF7F7F7F7u:
                ParseRowSize(reader, payload.Length, pageIndex, pointerIndex);
                return true;
            case 0xF6F6F6F6u:
                ParseColumnSize(reader, payload.Length, pageIndex, pointerIndex);
                return true;
            case 0xFFFFFFFCu:
                ParseColumnAttributes(reader, payload.Length, pageIndex, pointerIndex);
                return true;
            case 0xFFFFFFFDu:
                ParseColumnText(payload, pageIndex, pointerIndex);
                return true;
            case 0xFFFFFFFFu:
                ParseColumnNames(reader, payload.Length, pageIndex, pointerIndex);
                return true;
            case 0xFFFFFBFEu:
                ParseFormatAndLabel(reader, payload.Length, pageIndex, pointerIndex);
                return true;
            // These signatures carry no fields that are read. Only their presence is recorded.
            case 0xFFFFFC00u:
            case 0xFFFFFFFEu:
                Diagnostics.Add(new Sas7bdatDiagnostic(
                    "KnownUnknownSubheader",
                    $"Preserved signature-only metadata subheader 0x{signature:x8}.",
                    _header.PageOffset(pageIndex)));
                return true;
        }

        // Additional subheader signatures occur in some SAS files. Record them as unsupported
        // metadata diagnostics rather than inventing dataset semantics.
        if (signature is { } known && (known & 0xFFFFFFF8u) == 0xFFFFFFF8u)
        {
            Diagnostics.Add(new Sas7bdatDiagnostic(
                "UnknownMetadataSubheader",
                $"Preserved unknown metadata-family signature 0x{signature:x8}.",
                _header.PageOffset(pageIndex)));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Throws when the row-size or column-size record was never seen, when counts exceed their
    /// integer ranges, or when column data does not fit the row.
    /// </summary>
    public SasAssembledMetadata Assemble()
    {
        int rowLength = RequireInt32(_rowLength, "row length");
        long physicalRowCount = RequireInt64(_physicalRowCount, "physical row count");
        long deletedRowCount = RequireInt64(_deletedRowCount, "deleted row count");
        if (deletedRowCount > physicalRowCount)
            throw new InvalidDataException($"SAS metadata declares {deletedRowCount} deleted rows but only {physicalRowCount} physical rows.");

        int columnCount = RequireInt32(_columnCount, "column count");
        if (columnCount > MaximumColumnCount)
            throw new NotSupportedException($"The SAS data set declares {columnCount:N0} columns; the safety limit is {MaximumColumnCount:N0}.");
        // Too few names or attributes is fatal. Extra records only produce a diagnostic, and just
        // the first columnCount entries are used.
        if (_columnNames.Count < columnCount || _columnAttributes.Count < columnCount)
            throw new InvalidDataException($"SAS metadata declares {columnCount} columns but contains {_columnNames.Count} name " +
                                           $"and {_columnAttributes.Count} attribute records.");
        if (_columnNames.Count != columnCount || _columnAttributes.Count != columnCount)
            Diagnostics.Add(new Sas7bdatDiagnostic(
                "ColumnVectorCountMismatch",
                $"Declared {columnCount} columns; found {_columnNames.Count} names and {_columnAttributes.Count} attributes. Extra vector records were preserved but ignored."));

        var columns = new InternalSasColumn[columnCount];
        // Case-insensitive, so "Age" and "AGE" count as duplicates. Duplicates are diagnosed but
        // kept under their source names.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < columns.Length; i++)
        {
            // With required set, an empty reference or all-padding text comes back as "" rather
            // than null, which makes the null-forgiving operator hold and triggers the fallback
            // name below.
            string name = ResolveText(_columnNames[i], required: true)!;
            if (string.IsNullOrEmpty(name))
            {
                name = $"Column{i + 1}";
                Diagnostics.Add(new Sas7bdatDiagnostic("EmptyColumnName", $"Column {i + 1} has an empty source name; exposed as '{name}'."));
            }
            if (!names.Add(name))
                Diagnostics.Add(new Sas7bdatDiagnostic("DuplicateColumnName", $"Column {i + 1} repeats source name '{name}'; select ambiguous columns by index."));

            var attribute = _columnAttributes[i];
            int offset = CheckedInt32(attribute.RowOffset, $"column {i + 1} row offset");
            int width = CheckedInt32(attribute.Width, $"column {i + 1} width");
            // Subtracting instead of adding offset and width avoids int overflow, and the check on
            // offset first keeps rowLength - offset non-negative. With a 16-byte row, offset 8 and
            // width 8 fit, but width 9 is rejected.
            if (width <= 0 ||
                offset > rowLength ||
                width > rowLength - offset)
                throw new InvalidDataException($"Column {i + 1} byte range [{offset}, {offset + width}) " +
                                               $"does not fit the {rowLength}-byte SAS row.");

            SasColumnStorageKind storageKind;
            switch (attribute.StorageType)
            {
                case 1:
                    // A numeric column with a width outside 3 through 8 stops assembly rather than
                    // being skipped.
                    if (width is >= 3 and <= 8)
                        storageKind = SasColumnStorageKind.Numeric;
                    else
                        throw new NotSupportedException($"Numeric column {i + 1} uses unsupported SAS width {width}; expected 3 through 8.");
                    break;
                case 2:
                    storageKind = SasColumnStorageKind.Character;
                    break;
                default:
                    throw new NotSupportedException($"Column {i + 1} uses unknown SAS storage type 0x{attribute.StorageType:x2}.");
            }

            // A column without its own format record gets the default struct. Its informat width
            // and digits are then exposed as null, while FormatWidth and FormatDigits stay 0.
            var formatLabel = i < _formatLabels.Count ? _formatLabels[i] : default;
            columns[i] = new InternalSasColumn
            {
                SourceIndex = i,
                Name = name,
                Label = ResolveText(formatLabel.Label, required: false),
                FormatName = ResolveText(formatLabel.Format, required: false),
                FormatWidth = formatLabel.Width,
                FormatDigits = formatLabel.Digits,
                InformatName = ResolveText(formatLabel.Informat, required: false),
                InformatWidth = i < _formatLabels.Count ? formatLabel.InformatWidth : null,
                InformatDigits = i < _formatLabels.Count ? formatLabel.InformatDigits : null,
                StorageKind = storageKind,
                Offset = offset,
                Length = width,
            };

            // An invalid declaration only adds a diagnostic, and the normalized result is
            // discarded.
            DiagnoseFormat(columns[i].FormatName, formatLabel.Width, formatLabel.Digits, i, "display format");
            DiagnoseFormat(columns[i].InformatName, formatLabel.InformatWidth, formatLabel.InformatDigits, i, "informat");
        }

        string? fileLabel = ResolveText(_fileLabelReference, required: false);
        string? compressionName = ResolveText(_compressionReference, required: false);
        // ResolveText has already trimmed trailing NUL and space bytes, so the names are compared
        // exactly. Any other name throws.
        SasCompressionKind compression = compressionName switch
        {
            null or "" => SasCompressionKind.None,
            "SASYZCRL" => SasCompressionKind.Rle,
            "SASYZCR2" => SasCompressionKind.Rdc,
            _ => throw new NotSupportedException($"SAS row compression '{compressionName}' is not supported.")
        };

        int mixedPageRows = _mixedPageRowCount is null
            ? 0
            : CheckedInt32(_mixedPageRowCount.Value, "mixed-page row count");

        // A zero or missing word is silent. Only a nonzero value is reported.
        if (_unknown8W is { } unknown8W && unknown8W != 0)
            Diagnostics.Add(new Sas7bdatDiagnostic(
                "UnknownRowSizeWord8",
                $"The unresolved row-size word at 8W is {unknown8W}."));

        return new SasAssembledMetadata(rowLength, physicalRowCount, deletedRowCount, mixedPageRows,
            fileLabel, compression, columns);
    }

    private void DiagnoseFormat(string? name, int width, int decimals, int column, string description)
    {
        if (!SasFormatDeclaration.TryNormalize(name, width, decimals, out _, out string? diagnostic))
            Diagnostics.Add(new Sas7bdatDiagnostic(
                "InvalidFormatDeclaration",
                $"Column {column + 1} {description}: {diagnostic} The original fields are retained."));
    }

    /// <summary>
    /// The record must hold at least 16 words, for example 128 bytes when WordSize is 8.
    /// </summary>
    private void ParseRowSize(SasSpanReader reader, int length, int pageIndex, int pointerIndex)
    {
        int required = checked(16 * _header.WordSize);
        if (length < required)
            throw InvalidSubheader(pageIndex, pointerIndex, $"row-size record is {length} bytes; at least {required} are required");

        // Word indexes count from the signature word at index 0.
        SetConsistent(ref _rowLength, reader.Word(5 * _header.WordSize, _header.WordSize), "row length");
        SetConsistent(ref _physicalRowCount, reader.Word(6 * _header.WordSize, _header.WordSize), "row count");
        SetConsistent(ref _deletedRowCount, reader.Word(7 * _header.WordSize, _header.WordSize), "deleted row count");
        SetConsistent(ref _unknown8W, reader.Word(8 * _header.WordSize, _header.WordSize), "unknown 8W word");
        SetConsistent(ref _mixedPageRowCount, reader.Word(15 * _header.WordSize, _header.WordSize), "mixed-page row count");

        // These references sit at fixed distances from the end of the row-size record.
        if (length >= 130 + _header.WordSize)
            _fileLabelReference = ReadReference(reader, length - 130);
        if (length >= 118 + _header.WordSize)
            _compressionReference = ReadReference(reader, length - 118);
    }

    private void ParseColumnSize(SasSpanReader reader, int length, int pageIndex, int pointerIndex)
    {
        if (length < 2 * _header.WordSize)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-size record is truncated");

        // The column count is the second word, right after the signature.
        SetConsistent(ref _columnCount, reader.Word(_header.WordSize, _header.WordSize), "column count");
    }

    private void ParseColumnText(ReadOnlySpan<byte> payload, int pageIndex, int pointerIndex)
    {
        if (payload.Length < _header.WordSize + 2)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-text record is truncated");

        // The signature word is dropped, so reference offsets count from the first byte after it.
        // ToArray copies the bytes, so the blob outlives the payload span.
        _textBlobs.Add(payload[_header.WordSize..].ToArray());
    }

    private void ParseColumnNames(SasSpanReader reader, int length, int pageIndex, int pointerIndex)
    {
        // After 20 or 28 bytes of fixed overhead the rest is a vector of 8-byte entries, and each
        // starts with a three-field text reference. A narrow record of 44 bytes leaves 24 vector
        // bytes, which is 3 names.
        int metadataBytes = _header.IsWide ? 28 : 20;
        if (length < metadataBytes)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-name record is truncated");

        var vectorBytes = length - metadataBytes;
        if ((vectorBytes & 7) != 0)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-name vector is not eight-byte aligned");

        int entries = vectorBytes / 8;
        // The checked sum throws on overflow instead of passing a negative capacity.
        _columnNames.EnsureCapacity(checked(_columnNames.Count + entries));
        int offset = _header.WordSize + 8;
        for (int i = 0; i < entries; i++, offset += 8)
            _columnNames.Add(ReadReference(reader, offset));
    }

    private void ParseColumnAttributes(SasSpanReader reader, int length, int pageIndex, int pointerIndex)
    {
        int metadataBytes = _header.IsWide ? 28 : 20;
        // Each entry holds the row offset word, then a 4-byte width at WordSize and the storage
        // type byte at WordSize + 6. A wide record of 60 bytes leaves 32 vector bytes, which is 2
        // entries of 16.
        int recordBytes = _header.IsWide ? 16 : 12;
        int storageTypeOffset = _header.WordSize + 6;
        if (length < metadataBytes)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-attributes record is truncated");

        var vectorBytes = length - metadataBytes;
        var (entries, remainder) = Math.DivRem(vectorBytes, recordBytes);
        if (remainder != 0)
            throw InvalidSubheader(pageIndex, pointerIndex, "column-attributes vector is not aligned to its architecture-specific record width");

        _columnAttributes.EnsureCapacity(checked(_columnAttributes.Count + entries));
        int offset = _header.WordSize + 8;
        for (int i = 0; i < entries; i++, offset += recordBytes)
        {
            ulong rowOffset = reader.Word(offset, _header.WordSize);
            uint width = reader.UInt32(offset + _header.WordSize);
            byte storageType = reader.Byte(offset + storageTypeOffset);
            _columnAttributes.Add(new SasColumnAttribute(rowOffset, width, storageType));
        }
    }

    private void ParseFormatAndLabel(SasSpanReader reader, int length, int pageIndex, int pointerIndex)
    {
        // The minimum is exactly the end of the last reference: 28 + 12 + 6 = 46 narrow, and 40 +
        // 12 + 6 = 58 wide.
        var minimum = _header.IsWide ? 58 : 46;
        if (length < minimum)
            throw InvalidSubheader(pageIndex, pointerIndex, "format-and-label record is truncated");

        int intOffset = _header.IsWide ? 24 : 12;
        // The three references sit 6 bytes apart in the order informat, format, label, matching
        // the SasFormatLabel parameter order.
        int reference = _header.IsWide ? 40 : 28;
        var formatLabel = new SasFormatLabel(
            reader.UInt16(intOffset),
            reader.UInt16(intOffset + sizeof(ushort)),
            reader.UInt16(_header.IsWide ? 28 : 16),
            reader.UInt16(_header.IsWide ? 30 : 18),
            ReadReference(reader, reference),
            ReadReference(reader, reference + 6),
            ReadReference(reader, reference + 12));
        _formatLabels.Add(formatLabel);
    }

    /// <summary>
    /// Resolves a reference to text, trimming trailing NUL and space bytes, so a slice holding
    /// "AGE", two spaces and a NUL resolves to "AGE". Empty results are "" when required and null
    /// otherwise.
    /// </summary>
    private string? ResolveText(SasTextReference reference, bool required)
    {
        if (reference.IsEmpty)
            return required ? string.Empty : null;
        if (reference.TextIndex >= _textBlobs.Count)
            throw new InvalidDataException($"A SAS text reference selects blob {reference.TextIndex}, but only {_textBlobs.Count} blobs exist.");

        byte[] blob = _textBlobs[(int)reference.TextIndex];
        int offset = reference.Offset;
        int count = reference.Length;
        // Written as a subtraction so that offset + count cannot overflow while checking that the
        // slice stays inside the blob.
        if (offset > blob.Length || count > blob.Length - offset)
            throw new InvalidDataException($"A SAS text reference [{offset}, {offset + count}) exceeds its {blob.Length}-byte blob.");

        var value = blob.AsSpan(offset, count);
        while (!value.IsEmpty && value[^1] is 0 or 32)
            value = value[..^1];
        return value.IsEmpty ? (required ? string.Empty : null) : _header.TextEncoding.GetString(value);
    }

    private SasTextReference ReadReference(SasSpanReader reader, int offset)
        => new(reader.UInt16(offset), reader.UInt16(offset + 2), reader.UInt16(offset + 4));

    private static uint? NormalizeSignature(ulong raw, bool wide, SasByteOrder byteOrder)
    {
        // In the narrow layout the whole word is the signature, and the checked cast throws if it
        // does not fit 32 bits.
        if (!wide)
            return checked((uint)raw);

        // In the 64-bit layout the row-size and column-size signatures fill the word's first four
        // bytes with zero padding; every other signature is the low four bytes followed by
        // FF FF FF FF.
        ulong upper = raw >> 32;
        // Big-endian words read back with the signature in one half and zeros in the other, so the
        // nonzero half is the signature.
        if (byteOrder is SasByteOrder.BigEndian && upper is 0xF7F7F7F7UL or 0xF6F6F6F6UL)
            return checked((uint)upper);
        // These two tests accept a row-size or column-size signature in the low half with zeros
        // above, in either byte order.
        if (byteOrder is SasByteOrder.BigEndian && raw is 0xF7F7F7F7UL or 0xF6F6F6F6UL)
            return (uint)raw;
        if (byteOrder is SasByteOrder.LittleEndian && raw is 0xF7F7F7F7UL or 0xF6F6F6F6UL)
            return (uint)raw;

        // Every other wide signature needs an all-ones upper half. Little-endian
        // 0xFFFFFFFF_FFFFFFFC yields 0xFFFFFFFC, and any other pattern yields null.
        var low = (uint)raw;
        return upper == uint.MaxValue
            && low is not (0xF7F7F7F7u or 0xF6F6F6F6u)
            ? low
            : null;
    }

    /// <summary>
    /// The first value wins, and an identical repeat is accepted. A differing repeat throws and
    /// names both values.
    /// </summary>
    private static void SetConsistent(ref ulong? field, ulong value, string fieldName)
    {
        if (field is null)
        {
            field = value;
        }
        else if (field.Value != value)
        {
            throw new InvalidDataException($"Conflicting SAS {fieldName} values {field.Value} and {value} were encountered.");
        }
    }

    /// <summary>
    /// When positive is set, zero or negative results are also rejected after the range check.
    /// </summary>
    private static int RequireInt32(ulong? value, string name, bool positive = false)
    {
        if (value is not { } nonNull)
            throw new InvalidDataException($"The SAS metadata does not contain a {name}.");
        int result = CheckedInt32(nonNull, name);
        if (positive && result <= 0)
            throw new InvalidDataException($"The SAS {name} must be positive; found {result}.");
        return result;
    }

    /// <summary>
    /// Values above long.MaxValue are refused rather than wrapped to negative counts.
    /// </summary>
    private static long RequireInt64(ulong? value, string name)
    {
        if (value is not { } nonNull)
            throw new InvalidDataException($"The SAS metadata does not contain a {name}.");
        if (nonNull > long.MaxValue)
            throw new NotSupportedException($"The SAS {name} exceeds the supported signed 64-bit range.");
        return (long)nonNull;
    }

    private static int CheckedInt32(ulong value, string name)
    {
        if (value > int.MaxValue)
            throw new NotSupportedException($"The SAS {name} exceeds the supported 32-bit range.");
        return (int)value;
    }

    /// <summary>
    /// Page and pointer indexes are zero-based and are shown one-based in the message.
    /// </summary>
    private static InvalidDataException InvalidSubheader(int pageIndex, int pointerIndex, string detail)
        => new($"SAS page {pageIndex + 1}, pointer {pointerIndex + 1} {detail}.");
}

/// <summary>
/// Width and digits describe the display format. The informat pair and the three text references
/// are stored in the order ParseFormatAndLabel reads them.
/// </summary>
internal readonly record struct SasFormatLabel(
    ushort Width,
    ushort Digits,
    ushort InformatWidth,
    ushort InformatDigits,
    SasTextReference Informat,
    SasTextReference Format,
    SasTextReference Label);
