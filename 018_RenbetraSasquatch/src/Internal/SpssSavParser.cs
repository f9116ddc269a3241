/*
 * Reads the header and dictionary of an SPSS system file (SAV or ZSAV) into an SpssDataset,
 * leaving the case data itself unread. ParseAsync checks the 176-byte header and settles byte
 * order and compression. It then walks the dictionary records until the type-999 terminator,
 * keeping every record's raw bytes and collecting variables, value labels and documents.
 * ResolveRepresentation then fixes the float format, bias and text encoding from the header and
 * the extension records. It must run before any text or numeric decoding, because names, labels,
 * missing values and documents are only decoded after it has run. DictionaryInput reads each
 * record field by field, charges each read to the dataset's metadata budget and keeps a copy of
 * the bytes.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class SpssSavParser
{
    /// <summary>
    /// Accepts the two ASCII signatures or a four-byte form whose first byte, 0x5B, is the one
    /// ParseAsync later treats as EBCDIC. The final byte selects plain or ZSAV in either form.
    /// </summary>
    internal static bool HasMagic(ReadOnlySpan<byte> bytes) =>
        bytes.Length >= 4 && (bytes[..4].SequenceEqual("$FL2"u8) || bytes[..4].SequenceEqual("$FL3"u8)
            || bytes[0] == 0x5B && bytes[1] == 0xC6 && bytes[2] == 0xD3 && (bytes[3] is 0xF2 or 0xF3));

    internal static async ValueTask ParseAsync(SpssDataset data, CancellationToken token, SpssProgressReporter? progress = null)
    {
        // The fixed header is 176 bytes and holds the layout, compression, weight, case-count and
        // bias fields that are read below.
        if (data.Source.Length < 176L)
            throw new InvalidDataException("Truncated SAV header.");
        byte[] header = new byte[176];
        await data.Source.ReadExactlyAsync(0, header, token).ConfigureAwait(false);
        if (!HasMagic(header))
            throw new InvalidDataException("Invalid SAV signature.");
        data.RawHeader = header;
        bool ebcdic = header[0] == 0x5B;
        data.Format = header[3] is 0x33 or 0xF3 ? SpssFileFormat.Zsav : SpssFileFormat.Sav;
        // The layout word must be 2 or 3 under exactly one byte order. For example, bytes 02 00 00
        // 00 give 2 little-endian but 33554432 big-endian, so the file is little-endian; a word
        // that fits both orders, or neither, is rejected.
        int layoutLe = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(64));
        int layoutBe = BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(64));
        if ((layoutLe is 2 or 3) == (layoutBe is 2 or 3))
            throw new InvalidDataException("Invalid or ambiguous SAV layout word.");
        data.ByteOrder = layoutLe is 2 or 3 ? SpssByteOrder.LittleEndian : SpssByteOrder.BigEndian;
        // data.Int32 can only be used after ByteOrder is set above. Compression 2 is accepted only
        // together with a ZSAV signature, and a ZSAV signature requires it.
        int compressionWord = data.Int32(header.AsSpan(72));
        if (compressionWord is < 0 or > 2 || (compressionWord == 2) != (data.Format == SpssFileFormat.Zsav))
            throw new InvalidDataException("SAV signature and compression selector disagree.");
        data.Compression = (SpssCompression)compressionWord;
        int declaredRows = data.Int32(header.AsSpan(80));
        if (declaredRows < -1)
            throw new InvalidDataException("Invalid SAV declared case count.");
        // A count of -1 means the header gives no case count and is stored as null.
        data.DeclaredRows = declaredRows >= 0 ? declaredRows : null;
        int weight = data.Int32(header.AsSpan(76));
        using var input = new SpssSourceInput(data.Source, 176);
        var record = new DictionaryInput(data, input);
        int continuations = 0;
        SpssColumn? continuationOwner = null;
        // Maps each variable's 1-based physical slot number to its column. Only the first slot of
        // each variable is added, so references to continuation slots do not resolve.
        var slots = new Dictionary<int, SpssColumn>();
        var labelSets = new List<(List<(byte[] Value, byte[] Label)> Labels, int[] Slots, long Offset)>();
        List<(byte[] Value, byte[] Label)>? pendingLabels = null;
        var documents = new List<byte[]>();
        for (int records = 0; ; records++)
        {
            token.ThrowIfCancellationRequested();
            if (records == 1_000_000)
                throw new InvalidDataException("SAV dictionary exceeds the record limit.");
            record.Start();
            int type = await record.IntAsync(token).ConfigureAwait(false);
            // A string's continuation chain ends at the first record that is not another variable,
            // so an unfinished chain is checked and cleared here.
            if (type != 2) FinishContinuations(data, continuationOwner, continuations);
            if (type != 2) (continuationOwner, continuations) = (null, 0);
            int? subtype = null;
            // A label record (type 3) must be followed at once by its reference record (type 4).
            if (pendingLabels is not null && type != 4)
                throw new InvalidDataException("SAV value labels lack a reference record.");
            switch (type)
            {
                case 2:
                    int width = await record.IntAsync(token).ConfigureAwait(false);
                    int hasLabel = await record.IntAsync(token).ConfigureAwait(false);
                    int missing = await record.IntAsync(token).ConfigureAwait(false);
                    int print = await record.IntAsync(token).ConfigureAwait(false);
                    int write = await record.IntAsync(token).ConfigureAwait(false);
                    var name = await record.BytesAsync(8, token).ConfigureAwait(false);
                    // Width 0 is numeric, a positive width is a string and -1 marks a continuation
                    // slot. The missing code gives the number of 8-byte missing-value words, from
                    // -3 to 3.
                    if (width is < -1 || width > data.Settings.RowLimit || hasLabel is < 0 or > 1 || missing is < -3 or > 3)
                        throw new InvalidDataException("Invalid SAV variable geometry.");
                    var label = Array.Empty<byte>();
                    if (hasLabel != 0)
                    {
                        int length = await record.IntAsync(token).ConfigureAwait(false);
                        label = await record.BytesAsync(length, token).ConfigureAwait(false);
                        // Label text is padded to a 4-byte boundary; for example, length 5 is
                        // followed by 3 padding bytes.
                        await record.BytesAsync((4 - (length & 3)) & 3, token).ConfigureAwait(false);
                    }
                    var keys = new byte[Math.Abs(missing)][];
                    for (int index = 0; index < keys.Length; index ++)
                        keys[index] = await record.BytesAsync(8, token).ConfigureAwait(false);
                    // Every type-2 record, continuation slots included, counts as a physical slot,
                    // so slot numbers match the file's own slot references.
                    data.PhysicalSlotCount ++;
                    if (width == -1)
                    {
                        if (continuations == 0 || missing != 0 || hasLabel != 0) throw new InvalidDataException("Unexpected SAV continuation slot.");
                        continuations --;
                        break;
                    }
                    FinishContinuations(data, continuationOwner, continuations);
                    // A string uses one 8-byte slot per 8 bytes of width; for example, width 20
                    // owns one slot plus (20-1)/8 = 2 continuation slots.
                    continuations = width == 0 ? 0 : (width - 1) / 8;
                    continuationOwner = new()
                    {
                        Width = width, Slot = data.PhysicalSlotCount, DataSlotOffset = data.SlotCount,
                        RecordOffset = record.Offset, RawName = name, RawLabel = label,
                        Print = Format(print), Write = Format(write), RawMissing = keys, MissingCode = missing,
                    };
                    if (width > 0) continuationOwner.Segments.Add(
                        new(continuationOwner.Slot, width, 1 + continuations)
                        { DataSlotOffset = continuationOwner.DataSlotOffset });
                    // SlotCount counts 8-byte data slots, so a width-20 string adds 3 here. It is
                    // added at once, even if the continuation records never arrive.
                    data.SlotCount = checked(data.SlotCount + continuations + 1);
                    if ((long)8 * data.SlotCount > data.Settings.RowLimit)
                        throw new InvalidDataException("SAV case exceeds the row byte limit.");
                    data.Columns.Add(continuationOwner);
                    slots.Add(continuationOwner.Slot, continuationOwner);
                    break;
                case 3:
                    // Each label needs at least 16 bytes, and Count uses that to reject counts the
                    // rest of the file could not hold.
                    int labelCount = record.Count(await record.IntAsync(token).ConfigureAwait(false), 16);
                    pendingLabels = new(labelCount);
                    for (int index = 0; index < labelCount; index ++)
                    {
                        label = await record.BytesAsync(8, token).ConfigureAwait(false);
                        // Each entry is an 8-byte value, a one-byte text length, the text, and
                        // padding so that length byte plus text fill a multiple of 8. For example,
                        // 5 bytes of text take 2 padding bytes.
                        int raw = (await record.BytesAsync(1, token).ConfigureAwait(false))[0];
                        var value = await record.BytesAsync(raw, token).ConfigureAwait(false);
                        _ = await record.BytesAsync((8 - ((raw + 1) & 7)) & 7, token).ConfigureAwait(false);
                        pendingLabels.Add((label, value));
                    }
                    break;
                case 4:
                    if (pendingLabels is null) throw new InvalidDataException("SAV label references have no preceding labels.");
                    // The references are physical slot numbers, which are resolved through slots
                    // once the whole dictionary has been read.
                    int referenceCount = record.Count(await record.IntAsync(token).ConfigureAwait(false), 4);
                    var references = new int[referenceCount];
                    for (int index = 0; index < referenceCount; index ++)
                        references[index] = await record.IntAsync(token).ConfigureAwait(false);
                    labelSets.Add((pendingLabels, references, record.Offset));
                    pendingLabels = null;
                    break;
                case 6:
                    int documentCount = record.Count(await record.IntAsync(token).ConfigureAwait(false), 80);
                    for (int index = 0; index < documentCount; index ++)
                        documents.Add(await record.BytesAsync(80, token).ConfigureAwait(false));
                    break;
                case 7:
                    subtype = await record.IntAsync(token).ConfigureAwait(false);
                    // Extension records are skipped here by size times count; their bytes stay in
                    // the raw record for ResolveRepresentation and SpssSavExtensions to read
                    // later.
                    int size = await record.IntAsync(token).ConfigureAwait(false);
                    int count = await record.IntAsync(token).ConfigureAwait(false);
                    if (size < 0 || count < 0) throw new InvalidDataException("Negative SAV extension geometry.");
                    long total = (long)size * count;
                    if (total > int.MaxValue) throw new InvalidDataException("SAV extension exceeds the supported size.");
                    await record.BytesAsync((int)total, token).ConfigureAwait(false);
                    break;
                case 999:
                    // The terminator has one filler word, after which the case data begins.
                    _ = await record.IntAsync(token).ConfigureAwait(false);
                    break;
                default:
                    // Without a known layout the record's length cannot be found, so parsing
                    // cannot go on past it.
                    throw new InvalidDataException($"Unknown SAV base record {type} at offset {record.Offset}; its boundary is unknown.");
            }
            data.Records.Add(new(type, subtype, record.Offset, record.Finish()));
            // Progress is reported once every 256 records.
            if ((records & 0xff) == 0) progress?.Intermediate(0, input.Position);
            if (type == 999) break;
        }
        data.RowWidth = checked(data.SlotCount * 8);
        // The input now stands just past the terminator, which is where the case data starts.
        data.DataOffset = input.Position;
        int nominalCaseSize = data.Int32(header.AsSpan(68));
        if (nominalCaseSize > 0 && nominalCaseSize != data.SlotCount)
            data.Diagnostics.Add("NominalCaseSize", "Header case size differs from the dictionary slot count.", 68);
        // Must run before the decoding below, because it sets the encoding, float format and
        // system-missing word that Text, Value and Missing use.
        ResolveRepresentation(data, ebcdic);
        data.Product = data.Text(header.AsSpan(4, 60), trim: true);
        data.CreationDate = data.Text(header.AsSpan(92, 9), trim: true);
        data.CreationTime = data.Text(header.AsSpan(101, 8), trim: true);
        data.Label = data.Text(header.AsSpan(109, 64), trim: true);
        foreach (var column in data.Columns)
        {
            column.Name = column.ShortName = data.Text(column.RawName, trim: true).TrimEnd('\0', ' ');
            column.Label = column.RawLabel.Length == 0 ? null : data.Text(column.RawLabel);
            column.Missing = Missing(data, column);
        }
        foreach (var set in labelSets)
        {
            // If any referenced slot is unknown, the whole set is skipped with a diagnostic
            // instead of being applied in part.
            if (set.Slots.Any(slot => !slots.ContainsKey(slot)))
            {
                data.Diagnostics.Add("UnresolvedLabelReference",
                    "A label association references an absent or continuation dictionary slot; the complete raw association was retained.",
                    set.Offset);
                continue;
            }
            data.ReserveMetadata(checked((long)set.Labels.Count * set.Slots.Length * 8));
            SpssValueLabel[]? numeric = null, text = null;
            foreach (var slot in set.Slots)
            {
                if (!slots.TryGetValue(slot, out var column))
                    throw new InvalidDataException("Value label references an absent or continuation dictionary slot.");
                // Labels are decoded once for numeric columns and once for string columns, and the
                // array is shared by every column of that kind in the set. A set naming three
                // numeric variables decodes its values only once.
                var usable = column.Width == 0 ? numeric : text;
                if (usable is null)
                {
                    data.ReserveMetadata(set.Labels.Sum(p => 96L + p.Label.Length * 2));
                    usable = new SpssValueLabel[set.Labels.Count];
                    for (int index = 0; index < usable.Length; index++)
                    {
                        // Cancellation is checked once every 1024 labels.
                        if ((index & 0x3ff) == 0) token.ThrowIfCancellationRequested();
                        (byte[] rawValue, byte[] rawText) = set.Labels[index];
                        usable[index] = new(Value(data, column, rawValue), data.Text(rawText), rawText);
                    }
                    if (column.Width == 0) numeric = usable; else text = usable;
                }
                column.Labels.AddRange(usable);
            }
        }
        foreach (var raw in documents)
            data.Documents.Add(data.Text(raw, trim: true));
        SpssSavExtensions.Apply(data);
        // The weight word holds a physical slot number, and 0 means no weight. It only counts if
        // it names a numeric column that is still in Columns after the extensions have been
        // applied.
        if (weight != 0)
        {
            if (!slots.TryGetValue(weight, out var column) || column.Width != 0 || !data.Columns.Contains(column))
                data.Diagnostics.Add("UnresolvedWeightReference",
                    "The weight reference does not identify a numeric physical dictionary variable; the raw header was retained.", 76);
            else data.WeightIndex = data.Columns.IndexOf(column);
        }
        // ZSAV case data is indexed here so that its compressed blocks can be found later.
        if (data.Compression == SpssCompression.Zlib)
            await SpssZsavInput.IndexAsync(data, token).ConfigureAwait(false);
        data.ResolveTypes();
    }

    /// <summary>
    /// Called when a string's chain ends early. Only a chain that is missing entirely is accepted,
    /// for widths 9 to 255; it is recorded as an inference and the first segment is marked as
    /// taking one physical slot. A chain that is only partly present is rejected.
    /// </summary>
    private static void FinishContinuations(SpssDataset data, SpssColumn? owner, int remaining)
    {
        if (remaining == 0) return;
        if (owner is null || owner.Width is < 9 or > 255 || remaining != (owner.Width - 1) / 8)
            throw new InvalidDataException("Incomplete SAV string continuation chain.");
        data.ReserveMetadata(64);
        data.ContinuationInferences.Add(new(owner.RecordOffset, owner.Slot, owner.DataSlotOffset, remaining));
        owner.Segments[0] = owner.Segments[0] with { PhysicalStorageSlots = 1 };
        data.Diagnostics.Add("InferredStringContinuations",
            "A wholly absent ordinary-string continuation chain was inferred from its declared width.", owner.RecordOffset);
    }

    /// <summary>
    /// Splits the format word into bytes: bits 16-23, then 8-15, then 0-7, with the top byte last.
    /// For example, 0x00050802 gives (5, 8, 2, 0).
    /// </summary>
    private static SpssFormat Format(int word) => new(
        word >> 16 & 0xff, word >> 8 & 0xff, word & 0xff, (byte)(word >>> 24));

    private static void ResolveRepresentation(SpssDataset data, bool ebcdic)
    {
        int? legacyBias = null;
        int? machineCode = null;
        string? declaredEncoding = null;
        foreach (var record in data.Records)
        {
            // Extension payloads begin after the 16-byte type, subtype, size and count prefix.
            var bytes = record.Type == 7 ? record.RawData.Span[16..] : default;
            if (record.Subtype == 3 && bytes.Length >= 32)
            {
                // Reads integer fields from the subtype-3 payload at byte offsets 16, 24 and 28. A
                // byte-order field other than 2 for little-endian or 1 for big-endian is reported
                // and not enforced.
                legacyBias = data.Int32(bytes[16..]);
                machineCode = data.Int32(bytes[28..]);
                if (data.Int32(bytes[24..]) != (data.LittleEndian ? 2 : 1))
                    data.Diagnostics.Add("EndianConflict", "Machine information conflicts with the layout byte order.", record.Offset);
            }
            if (record.Subtype == 4 && bytes.Length >= 24)
            {
                // These three words are read little-endian whatever the file's byte order.
                data.SystemMissingWord = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
                data.HighestWord = BinaryPrimitives.ReadUInt64LittleEndian(bytes[8..]);
                data.LowestWord = BinaryPrimitives.ReadUInt64LittleEndian(bytes[16..]);
            }
            if (record.Subtype == 20)
                declaredEncoding = (ebcdic ? GetEncoding(37)! : Encoding.ASCII).GetString(bytes).TrimEnd('\0', ' ');
        }
        // The float format is worked out from the header's bias bytes, the byte order, the legacy
        // bias field and the settings. The bias is then decoded in that format.
        data.FloatingPointFormat = SpssNumericCodec.Identify(
            data.RawHeader.AsSpan(84, 8), data.LittleEndian, legacyBias, data.Settings.Floating);
        // The legacy bias field expected for each format: 2 for IBM 370, 3 for VAX, 1 for the
        // rest.
        int requiredBias = data.FloatingPointFormat switch
        {
            SpssFloatingPointFormat.Ibm370 => 2,
            SpssFloatingPointFormat.VaxD or SpssFloatingPointFormat.VaxG => 3,
            _ => 1,
        };
        if (legacyBias is { } bias && bias != requiredBias)
            data.Diagnostics.Add("FloatingRepresentationConflict",
                "Raw bias or explicit override conflicts with the machine floating-point representation.");
        data.Bias = SpssNumericCodec.Decode(data.RawHeader.AsSpan(84, 8), data.FloatingPointFormat!.Value).Value;
        if (!double.IsFinite(data.Bias))
            throw new InvalidDataException("Nonfinite SAV compression bias.");
        Encoding? declared = null;
        if (declaredEncoding is not null)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // An encoding name that cannot be resolved only adds a diagnostic, and the other
            // sources are used instead.
            try { declared = Encoding.GetEncoding(declaredEncoding); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException)
            { data.Diagnostics.Add("UnknownEncoding", $"Unrecognized declared encoding '{declaredEncoding}'."); }
        }
        // Machine code 1 maps to code page 37 and 4 to 932, and other positive codes are used as
        // code pages themselves. Codes 2 and 3 give no encoding.
        var machine = machineCode switch
        {
            1 => GetEncoding(37),
            2 => null,
            3 => null,
            4 => GetEncoding(932),
            > 0 => GetEncoding(machineCode.Value),
            _ => null,
        };
        // Code 2 counts as ASCII only for the conflict check; it never becomes the chosen
        // encoding.
        var observed = machineCode == 2 ? Encoding.ASCII : machine;
        if (declared is not null && observed is not null && declared.CodePage != observed.CodePage)
            data.Diagnostics.Add("EncodingConflict", "Declared encoding and machine character code disagree; the declared name takes precedence.");
        if (data.Settings.Encoding is { } overrideEncoding &&
            (declared ?? observed) is { } observedEncoding &&
            overrideEncoding.CodePage != observedEncoding.CodePage)
            data.Diagnostics.Add("EncodingOverride", "The explicit text encoding overrides conflicting dictionary encoding evidence.");
        // The order of precedence is the override, then the declared name, then the machine code,
        // then code page 37 for EBCDIC files or Latin-1.
        data.Encoding = data.Settings.Encoding ?? declared ?? machine ?? (ebcdic ? GetEncoding(37)! : Encoding.Latin1);
        if (data.Settings.Encoding is null)
        {
            // Encodings returned by GetEncoding are read-only, so the fallback is set on a clone.
            // An override is left exactly as the caller gave it.
            data.Encoding = (Encoding)data.Encoding.Clone();
            data.Encoding.DecoderFallback = new DecoderReplacementFallback("�");
        }
        data.EncodingSource = data.Settings.Encoding is not null ? "override" :
            declared is not null ? "encoding extension" : machine is not null ? "machine information" :
            ebcdic ? "CP037 fallback" : "Latin-1 fallback";
        // The padding byte is 0x40 for EBCDIC files or any encoding that encodes a space as 0x40,
        // and 0x20 otherwise.
        data.Space = ebcdic || data.Encoding.GetBytes(" ")[0] == 0x40 ? (byte)0x40 : (byte)0x20;
        if (declared is null && machine is null && data.Settings.Encoding is null)
            data.Diagnostics.Add("EncodingFallback", $"Using {data.EncodingSource} for unspecified text.");
    }

    /// <summary>
    /// Returns null instead of throwing when the code page is unknown. The provider is registered
    /// first so that Windows and IBM code pages can be found.
    /// </summary>
    private static Encoding? GetEncoding(int code)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try { return Encoding.GetEncoding(code); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// String values are decoded as trimmed text. Numeric values are decoded in the file's float
    /// format and checked against the system-missing word.
    /// </summary>
    internal static SpssValue Value(SpssDataset data, SpssColumn column, byte[] raw)
    {
        if (column.Width != 0)
            return new(null, data.Text(raw, trim: true), raw, false);
        var number = SpssNumericCodec.Decode(raw, data.FloatingPointFormat!.Value, data.SystemMissingWord);
        if (number.ReservedOperand)
            data.Diagnostics.Add("ReservedVaxOperand", "A reserved VAX operand was retained as ordinary NaN.");
        return new(number.Value, null, raw, number.IsSystemMissing);
    }

    private static SpssMissingValues Missing(SpssDataset data, SpssColumn column)
    {
        // Codes 0 to 3 are plain discrete values. Codes -2 and -3 start with a low and a high
        // range bound, and -3 adds one discrete value after them.
        var values = column.RawMissing.Select(raw => Value(data, column, raw)).ToArray();
        if (column.MissingCode == -1)
        {
            data.Diagnostics.Add("UnknownMissingDefinition", "Missing code -1 is retained without assigning missing-value semantics.");
            return new(-1, [], null, null, false, false);
        }
        if (column.MissingCode >= 0) return new(column.MissingCode, values, null, null, false, false);
        bool lowClosed = false, highClosed = false;
        if (column.Width == 0)
        {
            // For numeric ranges, each bound is checked against the file's lowest and highest
            // sentinel words, and the results are passed on as the two range flags.
            lowClosed = SpssNumericCodec.IsRangeSentinel(column.RawMissing[0], data.FloatingPointFormat!.Value,
                true, data.LowestWord);
            highClosed = SpssNumericCodec.IsRangeSentinel(column.RawMissing[1], data.FloatingPointFormat!.Value,
                false, data.HighestWord);
        }
        return new(column.MissingCode, values[2..], values[0], values[1], lowClosed, highClosed);
    }

    /// <summary>
    /// Reads dictionary fields from the shared source. Start marks where a record begins, every
    /// read is added to _record, and Finish returns the bytes read since Start.
    /// </summary>
    private sealed class DictionaryInput(SpssDataset data, SpssSourceInput input)
    {
        private readonly ArrayBufferWriter<byte> _record = new();
        public long Offset { get; private set; }

        public void Start()
        {
            Offset = input.Position;
            _record.Clear();
        }

        public byte[] Finish() => _record.WrittenSpan.ToArray();

        /// <summary>
        /// Rejects counts that are negative or over 1,000,000, and counts whose minimum size would
        /// run past the end of the source.
        /// </summary>
        public int Count(int count, int minimumBytes)
        {
            if (count < 0 || count > 1_000_000 || (long)count * minimumBytes > data.Source.Length - input.Position)
                throw new InvalidDataException("Invalid SAV dictionary count.");
            return count;
        }

        /// <summary>
        /// The integer is read in the file's byte order, and its four raw bytes are kept for the
        /// record.
        /// </summary>
        public async ValueTask<int> IntAsync(CancellationToken token)
        {
            if (!await input.EnsureAsync(4, token).ConfigureAwait(false))
                throw new InvalidDataException("Truncated SAV dictionary integer.");
            data.ReserveMetadata(8);
            int value = data.Int32(input.Available);
            _record.Write(input.Available[..4]);
            input.Consume(4);
            return value;
        }

        public async ValueTask<byte[]> BytesAsync(int length, CancellationToken token)
        {
            // A negative length, or one longer than what remains of the source, is rejected before
            // any buffer is allocated. The metadata budget is charged twice the length.
            if (length < 0 || length > data.Source.Length - input.Position)
                throw new InvalidDataException("Invalid SAV dictionary byte length.");
            data.ReserveMetadata(2L * length);
            var bytes = new byte[length];
            await input.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
            _record.Write(bytes);
            return bytes;
        }
    }
}
