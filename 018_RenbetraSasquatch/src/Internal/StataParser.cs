/*
 * Parses the structure of a Stata dataset file and builds the dataset description, but does not
 * decode row values. ParseAsync checks the first byte: '<' selects the tagged layout, anything
 * else the legacy binary layout. Both paths set the release and call Configure first. They then
 * read counts, the label, the timestamp and the column descriptors, skip the fixed-width data
 * block, and collect characteristics, strL entries and value-label tables into parser fields. Raw
 * bytes read through BytesAsync and decoded text are charged to one metadata budget. After the
 * structure is read, the data rows are scanned so that every strL reference resolves to an indexed
 * entry.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class StataParser
{
    private readonly ISasDataSource _source;
    private readonly StataReaderOptions _options;
    private readonly StataCursor _cursor;
    /// <summary>
    /// Characteristics parsed from type-1 legacy expansion records and from tagged &lt;ch&gt;
    /// elements.
    /// </summary>
    private readonly List<StataCharacteristic> _characteristics = [];
    /// <summary>
    /// Every legacy expansion record of any type, plus any accepted trailing padding stored as a
    /// type-0 record.
    /// </summary>
    private readonly List<StataExpansionRecord> _expansions = [];
    private readonly List<StataValueLabelTable> _labels = [];
    private readonly List<StataDiagnostic> _diagnostics = [];
    /// <summary>
    /// strL entries keyed by (variable, observation). ValidateReferencesAsync later sets their
    /// Referenced flag.
    /// </summary>
    private readonly Dictionary<StataStrLKey, StataStrL> _strings = [];
    /// <summary>
    /// Running total for Charge, compared against MaximumMetadataBytes after each addition.
    /// </summary>
    private long _metadataBytes;
    private int _release;
    private int _count;
    private long _rows;
    private int _nameWidth;
    private int _labelWidth;
    private int _formatWidth;
    private Encoding _encoding = null!;
    private StataText _label;
    private DateTime? _timestamp;
    /// <summary>
    /// Start and end of the timestamp bytes. HeaderAsync leaves out this range when it captures raw
    /// header bytes. The two are equal when a legacy release has no timestamp.
    /// </summary>
    private long _timestampStart;
    private long _timestampEnd;
    private StataRawHeaderSegment[] _header = [];
    private StataColumnMetadata[] _columns = [];
    private uint[] _sort = [];
    /// <summary>
    /// Fourteen 8-byte section offsets from a tagged release 117+ map. The array stays empty
    /// otherwise, and that turns Map into a no-op.
    /// </summary>
    private ulong[] _map = [];
    /// <summary>
    /// Sum of all column widths. During DescriptorsAsync the running value becomes each column's
    /// offset within a row.
    /// </summary>
    private int _rowWidth;
    /// <summary>
    /// Absolute offset of the first data row, recorded by Data.
    /// </summary>
    private long _dataOffset;

    private StataParser(ISasDataSource source, StataReaderOptions options, StataCursor cursor)
    {
        _source = source;
        _options = options;
        _cursor = cursor;
    }

    /// <summary>
    /// Checks the option bounds, selects the layout, collects metadata, validates strL references
    /// against the data rows, and returns the assembled dataset.
    /// </summary>
    internal static async ValueTask<StataDataset> ParseAsync(
        ISasDataSource source,
        StataReaderOptions options,
        IProgress<StataProgress>? progress,
        CancellationToken token)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumRowBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumValueBytes);
        // A cache size of zero is allowed, unlike the other limits, which must be positive.
        ArgumentOutOfRangeException.ThrowIfNegative(options.MaximumCacheBytes);
        ArgumentNullException.ThrowIfNull(options.LeapSeconds);
        if (!Enum.IsDefined(options.CharacterOutput)) throw new ArgumentOutOfRangeException(nameof(options));
        // The cursor is disposed when this method returns. The returned dataset keeps the source,
        // not the cursor.
        using var cursor = new StataCursor(source);
        var parser = new StataParser(source, options, cursor);
        var reporter = new StataProgressReporter(progress, StataProgressPhase.ReadingMetadata, source.Length); reporter.Start();
        try
        {
            // Both branches seek back to 0 because the probe consumed the first byte, and each
            // layout reads its release from the start.
            if (await cursor.WordAsync(1, token).ConfigureAwait(false) == 60UL) { cursor.Seek(0); await parser.TaggedAsync(token).ConfigureAwait(false); }
            else { cursor.Seek(0); await parser.LegacyAsync(token).ConfigureAwait(false); }
            token.ThrowIfCancellationRequested();
            reporter.Complete(source.Length);
            // One flag per column. ValidateReferencesAsync sets a flag when that column references
            // a binary strL entry.
            var binaryColumns = new bool[parser._count];
            await parser.ValidateReferencesAsync(binaryColumns, progress, token).ConfigureAwait(false);
            var document = new StataFileMetadata(
                parser._release,
                cursor.Little ? StataByteOrder.Lsf : StataByteOrder.Msf,
                parser._label,
                parser._timestamp,
                parser._encoding.WebName,
                parser._release < 118 && options.TextEncoding is null,
                parser._header,
                parser._sort,
                parser._map,
                [.. parser._characteristics],
                [.. parser._expansions],
                [.. parser._labels],
                [.. parser._diagnostics]
            );
            var dataset = new StataDataset
            {
                Source = source,
                Options = options,
                Encoding = parser._encoding,
                Release = parser._release,
                Little = cursor.Little,
                RowCount = parser._rows,
                RowWidth = parser._rowWidth,
                DataOffset = parser._dataOffset,
                Columns = parser._columns,
                BinaryColumns = binaryColumns,
                Strings = parser._strings,
                Metadata = document,
            };
            token.ThrowIfCancellationRequested();
            dataset.CreateDescriptions();
            return dataset;
        }
        catch (Exception ex) when (ex is OverflowException or EndOfStreamException or DecoderFallbackException)
        {
            throw new InvalidDataException($"Invalid Stata structure near absolute offset {cursor.Position}.", ex);
        }
    }

    /// <summary>
    /// Selects the slot widths and text encoding from _release. Every later fixed-width read
    /// depends on these values, so each path calls this right after the release is known.
    /// </summary>
    private void Configure()
    {
        _ = _release switch { 102 or 103 or 104 or 105 or 108 or 110 or 111 or 113 or 114 or 115 or 116 or 117 or 118 or 119 or 120 or 121 => true, _ => throw new NotSupportedException($"Stata release {_release} is not defined by a supported layout.") };
        // Example: release 114 gives 33-byte names, 81-byte labels and 49-byte formats.
        _nameWidth = _release >= 118 ? 129 : _release >= 110 ? 33 : 9;
        _labelWidth = _release >= 118 ? 321 : _release >= 108 ? 81 : 32;
        _formatWidth = _release >= 118 ? 57 : _release >= 114 ? 49 : _release >= 105 ? 12 : 7;
        // The encoding is cloned because the shared static encodings are read-only, and setting
        // the fallbacks below would otherwise fail.
        _encoding = _release >= 118 ? (Encoding)new UTF8Encoding(false, true).Clone() : (Encoding)(_options.TextEncoding ?? Encoding.Latin1).Clone();
        // With exception fallbacks, invalid bytes throw DecoderFallbackException. Text handles
        // that for optional fields, and ParseAsync converts it otherwise.
        _encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
        _encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
    }

    /// <summary>
    /// Reads the pre-tagged binary layout: fixed header bytes, descriptors, expansion records, the
    /// skipped data block, and value-label tables up to the end of the file.
    /// </summary>
    private async ValueTask LegacyAsync(CancellationToken token)
    {
        _release = (int)await _cursor.WordAsync(1, token).ConfigureAwait(false);
        Configure();
        // Configure accepts 116 and above, but those releases exist only in the tagged layout.
        if (_release >= 116) throw new InvalidDataException("A tagged Stata release requires its complete root tag.");
        int order = (int)await _cursor.WordAsync(1, token).ConfigureAwait(false);
        // Release 102 must have 0 here, and the cursor then reads little-endian. Other releases
        // use 1 for big-endian and 2 for little-endian.
        if ((_release == 102 && order != 0) || (_release != 102 && order is not (1 or 2))) throw new InvalidDataException("Invalid legacy Stata byte-order marker.");
        _cursor.Little = order != 1;
        if (await _cursor.WordAsync(1, token).ConfigureAwait(false) != 1) throw new InvalidDataException("Stata input is not a dataset.");
        // This header byte is read past and not checked.
        _ = await _cursor.WordAsync(1, token).ConfigureAwait(false);
        // K is always 2 bytes here. N is 2 bytes for release 102 and 4 bytes otherwise.
        await CountsAsync(2, _release == 102 ? 2 : 4, false, token).ConfigureAwait(false);
        var label = await BytesAsync(_labelWidth, token).ConfigureAwait(false);
        _label = Text(label);
        _timestampStart = _cursor.Position;
        // Releases before 105 have no timestamp, so start and end coincide and the header is
        // captured as one segment.
        if (_release >= 105)
        {
            var bytes = await BytesAsync(18, token).ConfigureAwait(false);
            _timestamp = StataTimestampCodec.Read(bytes, true, _timestampStart, _diagnostics);
        }
        _timestampEnd = _cursor.Position;
        await HeaderAsync(token).ConfigureAwait(false);
        await DescriptorsAsync(false, token).ConfigureAwait(false);
        // Expansion records follow the descriptors from release 105 onward. Each has a type byte
        // and a length (2 bytes up to 108, 4 bytes after that). A type and length that are both
        // zero end the list, and only one of them being zero is rejected.
        if (_release >= 105)
            while (true)
            {
                byte type = (byte)await _cursor.WordAsync(1, token).ConfigureAwait(false);
                int id = checked((int)await _cursor.WordAsync(_release <= 108 ? 2 : 4, token).ConfigureAwait(false));
                if (type == 0 && id == 0) break;
                if (type == 0 || id == 0) throw new InvalidDataException("Invalid Stata expansion terminator or empty record.");
                var bytes = await BytesAsync(id, token).ConfigureAwait(false);
                _expansions.Add(new StataExpansionRecord(type, Array.AsReadOnly(bytes)));
                if (type == 1) Characteristic(bytes);
            }
        // Value-label tables are read until the file ends. A short tail of padding bytes also ends
        // the loop.
        Data();
        while (_cursor.Remaining != 0)
        {
            if (await TrailingPaddingAsync(token).ConfigureAwait(false)) break;
            await LabelTableAsync(false, token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Reads the tagged layout. Each section has to appear in a fixed order between its literal
    /// tags. On 117+, each section's start is also checked against the map.
    /// </summary>
    private async ValueTask TaggedAsync(CancellationToken token)
    {
        await _cursor.ExpectAsync("<stata_dta><header><release>", token).ConfigureAwait(false);
        byte[] digits = await _cursor.BytesAsync(3, token).ConfigureAwait(false);
        if (digits.Any(digit => digit is < (byte)'0' or > (byte)'9')) throw new InvalidDataException("Stata release must contain three ASCII digits.");
        // Example: the digits "118" give (1*100)+(1*10)+8 = 118.
        _release = ((digits[0] - '0') * 100) + ((digits[1] - '0') * 10) + digits[2] - '0';
        Configure();
        if (_release < 116) throw new InvalidDataException("Legacy release in a tagged Stata envelope.");
        await _cursor.ExpectAsync("</release><byteorder>", token).ConfigureAwait(false);
        // LSF keeps the cursor's current byte order, and MSF switches it to big-endian.
        if (await _cursor.AtAsync("LSF", token).ConfigureAwait(false)) await _cursor.ExpectAsync("LSF", token).ConfigureAwait(false);
        else
        {
            await _cursor.ExpectAsync("MSF", token).ConfigureAwait(false);
            _cursor.Little = false;
        }
        await _cursor.ExpectAsync("</byteorder><K>", token).ConfigureAwait(false);
        // K is 4 bytes for 119 and 121 and 2 bytes otherwise. N is 4 bytes up to 117 and 8 bytes
        // after that.
        await CountsAsync(_release is 119 or 121 ? 4 : 2, _release <= 117 ? 4 : 8, true, token).ConfigureAwait(false);
        await _cursor.ExpectAsync("</N><label>", token).ConfigureAwait(false);
        // The label's length prefix is 1 byte up to 117 and 2 bytes after that.
        int width = checked((int)await _cursor.WordAsync(_release <= 117 ? 1 : 2, token).ConfigureAwait(false));
        byte[] label = await BytesAsync(width, token).ConfigureAwait(false);
        _label = Text(label);
        await _cursor.ExpectAsync("</label><timestamp>", token).ConfigureAwait(false);
        await TimestampAsync(token).ConfigureAwait(false);
        await _cursor.ExpectAsync("</timestamp></header>", token).ConfigureAwait(false);
        await HeaderAsync(token).ConfigureAwait(false);
        if (_release >= 117)
        {
            // Nonzero map entries must lie within the file and must not decrease. Zero entries are
            // skipped and do not reset the ordering baseline.
            long mapStart = _cursor.Position; await _cursor.ExpectAsync("<map>", token).ConfigureAwait(false); _map = new ulong[14]; ulong previous = 0;
            for (int i = 0; i < _map.Length; i++)
            {
                ulong value = await _cursor.WordAsync(8, token).ConfigureAwait(false);
                if (value > (ulong)_source.Length || (value != 0 && value < previous)) throw new InvalidDataException("Stata map offsets are outside the file or unordered.");
                _map[i] = value;
                if (value != 0) previous = value;
            }
            // Entry 0 must be zero and entry 1 must be the offset where <map> itself begins.
            if (_map[0] != 0 || (long)_map[1] != mapStart) throw new InvalidDataException("Stata root/map offsets disagree with physical positions.");
            await _cursor.ExpectAsync("</map>", token).ConfigureAwait(false);
        }
        await DescriptorsAsync(true, token).ConfigureAwait(false);
        // Map indexes 8 to 13 follow the order of the remaining sections: characteristics, data,
        // strls, value_labels, the root close tag, and the end after it.
        Map(8); await _cursor.ExpectAsync("<characteristics>", token).ConfigureAwait(false);
        while (!await _cursor.AtAsync("</characteristics>", token).ConfigureAwait(false))
        {
            await _cursor.ExpectAsync("<ch>", token).ConfigureAwait(false);
            int length = checked((int)await _cursor.WordAsync(4, token).ConfigureAwait(false));
            var bytes = await BytesAsync(length, token).ConfigureAwait(false);
            Characteristic(bytes);
            await _cursor.ExpectAsync("</ch>", token).ConfigureAwait(false);
        }
        await _cursor.ExpectAsync("</characteristics>", token).ConfigureAwait(false);
        Map(9); await _cursor.ExpectAsync("<data>", token).ConfigureAwait(false); Data(); await _cursor.ExpectAsync("</data>", token).ConfigureAwait(false);
        // Release 117 and later always have a strls section. For 116 it is read only if present,
        // and Map is a no-op there because 116 has no map.
        if (_release >= 117 || await _cursor.AtAsync("<strls>", token).ConfigureAwait(false)) { Map(10); await StringsAsync(token).ConfigureAwait(false); }
        Map(11); await _cursor.ExpectAsync("<value_labels>", token).ConfigureAwait(false);
        while (!await _cursor.AtAsync("</value_labels>", token).ConfigureAwait(false)) await LabelTableAsync(true, token).ConfigureAwait(false);
        await _cursor.ExpectAsync("</value_labels>", token).ConfigureAwait(false);
        if (_release == 116 && await _cursor.AtAsync("<blobs>", token).ConfigureAwait(false))
        {
            await _cursor.ExpectAsync("<blobs>", token).ConfigureAwait(false);
            if (!await _cursor.AtAsync("</blobs>", token).ConfigureAwait(false)) throw new NotSupportedException("Nonempty Stata 116 blobs have unresolved byte semantics.");
            await _cursor.ExpectAsync("</blobs>", token).ConfigureAwait(false);
        }
        Map(12); await _cursor.ExpectAsync("</stata_dta>", token).ConfigureAwait(false); Map(13);
        // Any bytes after the root close tag must be accepted as trailing padding.
        if (_cursor.Remaining != 0 && !await TrailingPaddingAsync(token).ConfigureAwait(false)) throw new InvalidDataException("Unexpected bytes after the Stata root close.");
    }

    /// <summary>
    /// Reads the column count K and the row count N, checks them against release limits, and
    /// rejects a K whose descriptors could not fit in the remaining bytes.
    /// </summary>
    private async ValueTask CountsAsync(int kWidth, int nWidth, bool tagged, CancellationToken token)
    {
        _count = checked((int)await _cursor.WordAsync(kWidth, token).ConfigureAwait(false));
        if (tagged) await _cursor.ExpectAsync("</K><N>", token).ConfigureAwait(false);
        _rows = checked((long)await _cursor.WordAsync(nWidth, token).ConfigureAwait(false));
        // The K ceiling is 1048575 for releases 119 and 121 and 32767 for all others.
        int ceiling = _release is 119 or 121 ? 1048575 : 32767;
        // With a 4-byte N, values above int.MaxValue are rejected even though the field could hold
        // them.
        if (_count > ceiling || (nWidth < 8 && _rows > int.MaxValue)) throw new InvalidDataException("Stata counts exceed the selected release's declared limits.");
        // Estimated minimum descriptor bytes. Example: release 114 with K=10 gives 1+66+81+49+2 =
        // 199 per column, so 10*199+2 = 1992 bytes must remain.
        if (checked((long)_count * (1 + (2 * _nameWidth) + _labelWidth + _formatWidth + 2) + 2) > _cursor.Remaining)
            throw new InvalidDataException("Stata descriptors cannot fit the remaining source.");
        // Pre-charges 512 bytes per column before any descriptor is read.
        Charge(checked(_count * 512L));
    }

    /// <summary>
    /// Captures the raw header bytes without the timestamp. The first segment runs from 0 to
    /// _timestampStart, and a second runs from _timestampEnd to the current position if that range
    /// is nonempty. The cursor ends where it began.
    /// </summary>
    private async ValueTask HeaderAsync(CancellationToken token)
    {
        long end = _cursor.Position;
        _cursor.Seek(0);
        var prefix = new StataRawHeaderSegment(0, await BytesAsync(checked((int)_timestampStart), token).ConfigureAwait(false)); _cursor.Seek(_timestampEnd);
        _header = end == _timestampEnd ? [prefix] : [prefix, new(_timestampEnd, await BytesAsync(checked((int)(end - _timestampEnd)), token).ConfigureAwait(false))];
    }

    /// <summary>
    /// Reads the tagged timestamp. A declared 1-byte length is trusted only if the header close tag
    /// follows it exactly. Otherwise the payload length is found from the structure.
    /// </summary>
    private async ValueTask TimestampAsync(CancellationToken token)
    {
        _timestampStart = _cursor.Position; int declared = (int)await _cursor.WordAsync(1, token).ConfigureAwait(false); long payload = _cursor.Position; int actual = declared;
        bool exact = false; if (declared <= _cursor.Remaining) { _cursor.Seek(payload + declared); exact = await _cursor.AtAsync("</timestamp></header>", token).ConfigureAwait(false); }
        if (!exact)
        {
            // The search boundary includes the next section's open tag, which makes a false match
            // inside the payload less likely: <map> for 117+, <variable_types> for 116.
            string boundary = "</timestamp></header>" + (_release >= 117 ? "<map>" : "<variable_types>");
            long limit = Math.Min(255, _source.Length - payload - boundary.Length);
            // Every length from 0 to 255 within the file is tried, and exactly one must match.
            // Example: declared 17 but an 18-byte payload yields only candidate 18, which is then
            // used.
            actual = -1; for (int candidate = 0; candidate <= limit; candidate++) { _cursor.Seek(payload + candidate); if (await _cursor.AtAsync(boundary, token).ConfigureAwait(false)) { if (actual >= 0) throw new InvalidDataException($"Ambiguous Stata timestamp boundary at absolute offset {_timestampStart}."); actual = candidate; } }
            if (actual < 0) throw new InvalidDataException($"No bounded Stata timestamp boundary at absolute offset {_timestampStart}.");
            _diagnostics.Add(new("TimestampLengthMismatch", $"Timestamp length declares {declared} bytes; the unique structural boundary establishes {actual} bytes.", _timestampStart));
        }
        _cursor.Seek(payload); byte[] bytes = await BytesAsync(actual, token).ConfigureAwait(false); _timestampEnd = _cursor.Position; _timestamp = StataTimestampCodec.Read(bytes, false, payload, _diagnostics);
    }

    /// <summary>
    /// Reads the seven descriptor arrays in file order and builds column metadata, giving each
    /// column its offset within a row.
    /// </summary>
    private async ValueTask DescriptorsAsync(bool tagged, CancellationToken token)
    {
        byte[] types = await SectionAsync("variable_types", 2, checked(_count * (tagged ? 2 : 1)), tagged, token).ConfigureAwait(false);
        var names = await TextArrayAsync("varnames", 3, _nameWidth, tagged, token).ConfigureAwait(false);
        int sortWidth = _release is 119 or 121 ? 4 : 2;
        // The sort list has K+1 entries, each 4 bytes for 119 and 121 and 2 bytes otherwise.
        byte[] sort = await SectionAsync("sortlist", 4, checked((_count + 1) * sortWidth), tagged, token).ConfigureAwait(false);
        _sort = new uint[_count + 1]; bool inactive = false; var seen = new HashSet<uint>();
        // Entries before the first zero are active and must be unique values from 1 to K. Example
        // with K=3: [2,1,0,0] is accepted and [1,1,0,0] is rejected. Nonzero entries after the
        // zero are kept and produce a single diagnostic.
        for (int i = 0; i < _sort.Length; i++)
        {
            uint v = (uint)StataBinary.Unsigned(sort.AsSpan(i * sortWidth, sortWidth), _cursor.Little); _sort[i] = v;
            if (v == 0) inactive = true;
            if (!inactive && ((long)v > _count || !seen.Add(v))) throw new InvalidDataException("Invalid active Stata sort key.");
            if (inactive && v != 0 && !_diagnostics.Any(item => item.Code == "InactiveSortStorage")) _diagnostics.Add(new("InactiveSortStorage", "Sort entries after the first zero are retained as inactive storage."));
        }
        if (!inactive) throw new InvalidDataException("Stata sort list has no zero terminator.");
        var formats = await TextArrayAsync("formats", 5, _formatWidth, tagged, token).ConfigureAwait(false);
        var labelNames = await TextArrayAsync("value_label_names", 6, _nameWidth, tagged, token).ConfigureAwait(false);
        var labels = await TextArrayAsync("variable_labels", 7, _labelWidth, tagged, token).ConfigureAwait(false);
        _columns = new StataColumnMetadata[_count];
        for (int i = 0; i < _count; i++)
        {
            // Type codes are 1 byte per column in legacy files and 2 bytes in tagged files.
            ushort code = (ushort)StataBinary.Unsigned(types.AsSpan(i * (tagged ? 2 : 1), tagged ? 2 : 1), _cursor.Little);
            (StataStorageType storage, int width) = StataBinary.Storage(_release, code);
            if (storage == StataStorageType.String && width > _options.MaximumValueBytes) throw new InvalidDataException("Fixed string storage exceeds MaximumValueBytes.");
            if (names[i].Value.Length == 0) throw new InvalidDataException("Stata column names cannot be empty.");
            // The offset passed in is the row width before this column is added. Example: widths
            // 8, 4 and 20 give offsets 0, 8 and 12 and a row width of 32.
            _columns[i] = new(code, storage, width, _rowWidth, names[i], labels[i], formats[i], labelNames[i]);
            _rowWidth = checked(_rowWidth + width);
            if (_rowWidth > _options.MaximumRowBytes) throw new InvalidDataException("Stata row width exceeds MaximumRowBytes.");
        }
    }

    /// <summary>
    /// Splits one section into K fixed-width slots. Only variable labels decode leniently, with a
    /// diagnostic that names the column.
    /// </summary>
    private async ValueTask<StataText[]> TextArrayAsync(string tag, int map, int width, bool tagged, CancellationToken token)
    {
        byte[] values = await SectionAsync(tag, map, checked(width * _count), tagged, token).ConfigureAwait(false);
        var result = new StataText[_count]; for (int i = 0; i < result.Length; i++) result[i] = Text(values.AsSpan(i * width, width), tag == "variable_labels", i); return result;
    }

    /// <summary>
    /// In tagged files, checks the map offset and wraps the fixed-length read in the section's open
    /// and close tags. In legacy files it reads only the bytes.
    /// </summary>
    private async ValueTask<byte[]> SectionAsync(string tag, int map, int length, bool tagged, CancellationToken token)
    {
        if (tagged) { Map(map); await _cursor.ExpectAsync("<" + tag + ">", token).ConfigureAwait(false); }
        byte[] bytes = await BytesAsync(length, token).ConfigureAwait(false);
        if (tagged) await _cursor.ExpectAsync("</" + tag + ">", token).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// The layout is two name-width slots followed by NUL-terminated text. This needs at least
    /// 2*nameWidth+1 bytes and a final zero byte.
    /// </summary>
    private void Characteristic(byte[] bytes)
    {
        if (bytes.Length < (2 * _nameWidth) + 1 || bytes[^1] != 0) throw new InvalidDataException("Truncated or unterminated Stata characteristic.");
        _characteristics.Add(new(Text(bytes.AsSpan(0, _nameWidth)), Text(bytes.AsSpan(_nameWidth, _nameWidth)), Text(bytes.AsSpan(2 * _nameWidth))));
    }

    private void Data()
    {
        // Records where the rows start and skips N*rowWidth bytes. Overflow here ends up as
        // InvalidDataException.
        _dataOffset = _cursor.Position; _cursor.Seek(checked(_dataOffset + (_rows * _rowWidth)));
    }

    /// <summary>
    /// Indexes each GSO entry by its (variable, observation) key and records the payload offset and
    /// length. Payloads are not copied.
    /// </summary>
    private async ValueTask StringsAsync(CancellationToken token)
    {
        await _cursor.ExpectAsync("<strls>", token).ConfigureAwait(false);
        StataStrLKey previous = default;
        while (!await _cursor.AtAsync("</strls>", token).ConfigureAwait(false))
        {
            await _cursor.ExpectAsync("GSO", token).ConfigureAwait(false);
            uint variable = (uint)await _cursor.WordAsync(4, token).ConfigureAwait(false);
            ulong observation = await _cursor.WordAsync(_release <= 117 ? 4 : 8, token).ConfigureAwait(false);
            byte type = (byte)await _cursor.WordAsync(1, token).ConfigureAwait(false);
            int length = checked((int)await _cursor.WordAsync(4, token).ConfigureAwait(false));
            // Variable must be between 1 and K and name a strL column, observation must be between
            // 1 and N, type must be 129 or 130, and length must fit both MaximumValueBytes and the
            // remaining bytes.
            if (variable == 0 || (long)variable > _count || observation == 0 || observation > (ulong)_rows || _columns[(int)variable - 1].StorageType != StataStorageType.StrL || type is not (129 or 130) || length > _options.MaximumValueBytes || length > _cursor.Remaining)
                throw new InvalidDataException("Invalid Stata GSO identity, type, or bounded length.");
            var key = new StataStrLKey(variable, observation);
            if (_strings.ContainsKey(key)) throw new InvalidDataException("Duplicated Stata GSO identity.");
            // Canonical order is ascending by observation, then by variable. Out-of-order unique
            // entries are still indexed, with a single diagnostic.
            if ((observation < previous.Observation || (observation == previous.Observation && variable <= previous.Variable)) && !_diagnostics.Any(diagnostic => diagnostic.Code == "UnorderedStrLs")) _diagnostics.Add(new("UnorderedStrLs", "Unique GSO definitions were indexed despite noncanonical physical order."));
            previous = key; Charge(80); long offset = _cursor.Position;
            // For type 130, one trailing NUL is excluded from the payload. Example: length 6 with
            // a last byte of zero gives payload 5. Length 0 gives payload 0 and is treated as
            // unterminated.
            if (type == 130)
            {
                bool terminated = length != 0;
                if (terminated) { _cursor.Seek(offset + length - 1); terminated = await _cursor.WordAsync(1, token).ConfigureAwait(false) == 0; }
                int payloadLength = length - (terminated ? 1 : 0);
                // The text is validated with the strict encoding unless CharacterOutput is Binary,
                // in which case null is passed.
                _cursor.Seek(offset); await _cursor.ValidateTextAsync(payloadLength, _options.CharacterOutput == CharacterOutput.Binary ? null : _encoding, token).ConfigureAwait(false);
                if (!terminated && !_diagnostics.Any(diagnostic => diagnostic.Code == "UnterminatedStrLs")) _diagnostics.Add(new("UnterminatedStrLs", "Counted text GSOs without a terminal NUL retain their complete payload."));
                _strings.Add(key, new(offset, payloadLength, false, false));
                _cursor.Seek(offset + length);
            }
            else { _strings.Add(key, new(offset, length, true, false)); _cursor.Seek(offset + length); }
        }
        await _cursor.ExpectAsync("</strls>", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one value-label table. Releases up to 105 use a counted fixed-slot layout, and later
    /// releases use a length-prefixed table with an offset-indexed text pool.
    /// </summary>
    private async ValueTask LabelTableAsync(bool tagged, CancellationToken token)
    {
        if (tagged) await _cursor.ExpectAsync("<lbl>", token).ConfigureAwait(false);
        int length = checked((int)await _cursor.WordAsync(_release <= 105 ? 2 : 4, token).ConfigureAwait(false));
        byte[] rawName = await BytesAsync(_nameWidth, token).ConfigureAwait(false);
        var name = Text(rawName);
        byte[] padding = await BytesAsync(_release <= 105 ? 1 : 3, token).ConfigureAwait(false);
        byte[] tables; StataValueLabel[] items;
        if (_release <= 105)
        {
            // Here length is the entry count: length 2-byte values followed by length 8-byte text
            // slots, 10 bytes per entry.
            tables = await BytesAsync(checked(length * 10), token).ConfigureAwait(false); items = new StataValueLabel[length];
            for (int i = 0; i < items.Length; i++) { int value = (short)StataBinary.Unsigned(tables.AsSpan(i * 2, 2), _cursor.Little); items[i] = new(value, Text(tables.AsSpan((length * 2) + (i * 8), 8))); }
        }
        else
        {
            if (length < 8) throw new InvalidDataException("Stata label table is shorter than its counts.");
            tables = await BytesAsync(length, token).ConfigureAwait(false);
            // The table starts with the entry count n and the text-pool length, followed by n
            // 4-byte text offsets and n 4-byte values.
            int count = checked((int)StataBinary.Unsigned(tables.AsSpan(0, 4), _cursor.Little)), textLength = checked((int)StataBinary.Unsigned(tables.AsSpan(4, 4), _cursor.Little));
            long fixedLength = 8L + (count * 8L);
            // Example: n=2 and a text length of 10 give 8+16 = 24 fixed bytes, so the table needs
            // at least 34 bytes.
            if (fixedLength + textLength > tables.Length) throw new InvalidDataException("Stata label arrays exceed their declared envelope.");
            Charge(checked(count * 64L));
            int textStart = (int)fixedLength; items = new StataValueLabel[count];
            for (int i = 0; i < count; i++)
            {
                int offset = checked((int)StataBinary.Unsigned(tables.AsSpan(8 + (i * 4), 4), _cursor.Little));
                int value = (int)StataBinary.Unsigned(tables.AsSpan(8 + (count * 4) + (i * 4), 4), _cursor.Little);
                if (offset < 0 || offset >= textLength) throw new InvalidDataException("Stata value-label offset escapes its text pool.");
                // Each label runs from its offset to the first NUL in the pool. The NUL is
                // included in the slice, and Text stops at it.
                var text = tables.AsSpan(textStart + offset, textLength - offset);
                int end = text.IndexOf((byte)0); if (end < 0) throw new InvalidDataException("Unterminated Stata value label.");
                items[i] = new(value, Text(text[..(end + 1)]));
            }
        }
        Charge(checked(padding.Length + tables.Length));
        // The padding and table bytes are kept together as the raw envelope of this table.
        byte[] envelope = new byte[checked(padding.Length + tables.Length)]; padding.CopyTo(envelope, 0); tables.CopyTo(envelope, padding.Length);
        _labels.Add(new(name, items, envelope));
        if (tagged) await _cursor.ExpectAsync("</lbl>", token).ConfigureAwait(false);
    }

    /// <summary>
    /// Accepts the rest of the file as padding only if at most 64 bytes remain and all of them are
    /// NUL, tab, LF, CR or space. Otherwise the cursor is restored and false is returned. These
    /// bytes bypass Charge.
    /// </summary>
    private async ValueTask<bool> TrailingPaddingAsync(CancellationToken token)
    {
        if (_cursor.Remaining > 64) return false;
        long offset = _cursor.Position; var bytes = await _cursor.BytesAsync(checked((int)_cursor.Remaining), token).ConfigureAwait(false);
        if (!bytes.All(value => value is 0 or 9 or 10 or 13 or 32)) { _cursor.Seek(offset); return false; }
        _expansions.Add(new((byte)0, Array.AsReadOnly(bytes)));
        _diagnostics.Add(new("TrailingPadding", "Bounded trailing whitespace or NUL padding is retained.", offset));
        return true;
    }

    /// <summary>
    /// Fails when a nonzero map entry differs from the cursor. Files without a map, and zero
    /// entries, are not checked.
    /// </summary>
    private void Map(int index)
    {
        if (_map.Length != 0 && _map[index] != 0 && (long)_map[index] != _cursor.Position) throw new InvalidDataException($"Stata map entry {index} disagrees with section offset {_cursor.Position}.");
    }

    /// <summary>
    /// Decodes up to the first NUL but keeps all original bytes. A decoding failure in an optional
    /// field returns empty text marked as not decoded and adds a diagnostic. A failure in any other
    /// field propagates.
    /// </summary>
    private StataText Text(ReadOnlySpan<byte> bytes, bool optional = false, int? column = null)
    {
        int terminator = bytes.IndexOf((byte)0); int length = terminator < 0 ? bytes.Length : terminator;
        // Charges 48 bytes of overhead, the raw bytes, and two bytes per possible decoded
        // character.
        Charge(checked(48L + bytes.Length + (_encoding.GetMaxCharCount(length) * 2L)));
        byte[] original = bytes.ToArray();
        try { return new(_encoding.GetString(bytes[..length]), original, true); }
        catch (DecoderFallbackException) when (optional) { _diagnostics.Add(new("UndecodableMetadata", "Optional metadata fails strict text decoding; its original bytes are retained without replacement text.", null, column)); return new("", original, false); }
    }

    /// <summary>
    /// Charges the length before reading, so an oversized length fails before any bytes are read.
    /// </summary>
    private ValueTask<byte[]> BytesAsync(int length, CancellationToken token)
    {
        Charge(length); return _cursor.BytesAsync(length, token);
    }

    private void Charge(long bytes)
    {
        _metadataBytes = checked(_metadataBytes + bytes);
        // The checked addition makes overflow throw, and a negative charge is rejected.
        if (bytes < 0 || _metadataBytes > _options.MaximumMetadataBytes) throw new InvalidDataException("Stata metadata exceeds MaximumMetadataBytes.");
    }

    /// <summary>
    /// Scans every data row, reading 8 bytes at each strL cell. Each nonzero key must exist in the
    /// index. The scan also marks entries as referenced, flags binary columns, and counts unusual
    /// reference placements.
    /// </summary>
    private async ValueTask ValidateReferencesAsync(bool[] binaryColumns, IProgress<StataProgress>? progress, CancellationToken token)
    {
        var strLColumns = _columns.Select((column, index) => (Column: column, Index: index)).Where(item => item.Column.StorageType == StataStorageType.StrL).Select(item => item.Index).ToArray();
        if (strLColumns.Length == 0) return;
        var reporter = new StataProgressReporter(progress, StataProgressPhase.ValidatingReferences, _rows);
        reporter.Start();
        // Batches hold about 64 KiB of rows. Example: a row width of 100 gives 655 rows, and rows
        // wider than 64 KiB go one per batch.
        int batch = Math.Max(1, (64 * 1024) / _rowWidth);
        // The rented buffer may be larger than requested, so only rows*rowWidth bytes of it are
        // filled and read.
        byte[] raw = ArrayPool<byte>.Shared.Rent(checked(batch * _rowWidth));
        long forward = 0, firstUse = 0, forwardOffset = 0, firstOffset = 0;
        try
        {
            for (long first = 0; first < _rows; first += batch)
            {
                int rows = (int)Math.Min(batch, _rows - first);
                long start = checked(_dataOffset + (first * _rowWidth));
                await _source.ReadExactlyAsync(start, raw.AsMemory(0, rows * _rowWidth), token).ConfigureAwait(false);
                for (int r = 0; r < rows; r++) foreach (int column in strLColumns)
                {
                    int at = (r * _rowWidth) + _columns[column].Offset;
                    var key = StataDataset.StringKey(raw.AsSpan(at, 8), _release, _cursor.Little);
                    // An all-zero key means the cell references no string.
                    if (key == default) continue;
                    if (!_strings.TryGetValue(key, out var text)) throw new InvalidDataException($"Invalid strL reference at Stata row {first + r + 1}, variable {column + 1}.");
                    ulong current = (ulong)first + (ulong)r + 1;
                    // A forward reference points to a later row, or to a later column in the same
                    // row. Rows and variables are 1-based here.
                    if (key.Observation > current || (key.Observation == current && key.Variable > column + 1))
                    { if (forward++ == 0) forwardOffset = start + at; }
                    if (!text.Referenced)
                    {
                        _strings[key] = text with { Referenced = true };
                        // This counts first uses that occur at a cell other than the entry's own
                        // coordinates, and remembers the offset of the first such cell.
                        if (key.Observation != current || key.Variable != column + 1) { if (firstUse++ == 0) firstOffset = start + at; }
                    }
                    binaryColumns[column] |= text.Binary;
                }
                reporter.Intermediate(first + rows);
            }
        }
        finally { ArrayPool<byte>.Shared.Return(raw); }
        token.ThrowIfCancellationRequested();
        if (forward != 0) _diagnostics.Add(new("ForwardStrLReference", $"{forward} forward strL references resolved to indexed definitions.", forwardOffset));
        if (firstUse != 0) _diagnostics.Add(new("MisplacedStrLFirstUse", $"{firstUse} strL definitions were first referenced away from their defining coordinates.", firstOffset));
        reporter.Complete(_rows);
    }
}
