/*
 * Reads the dictionary of a POR export and leaves the dataset positioned where its case data
 * begins. A fixed-size header is read first through SpssPorFraming and normalised using the byte
 * at offset 326. Its 256-byte table from offset 200 seeds SpssPorCharacters. SpssPorInput then
 * reopens the source past those 456 bytes and feeds SpssPorFields. Each dictionary record is
 * opened with BeginRecord, identified by a one-character tag, decoded, closed with EndRecord and
 * stored in data.Records until tag F. Final checks then set the weight column, the data bookmark
 * and the resolved types.
 */
namespace Renbetra.Sasquatch.Internal;

/// <summary>Internal parser for IBM SPSS Statistics POR export files.</summary>
internal static class SpssPorParser
{
    /// <summary>Parses the dictionary and records where the case data begins.</summary>
    internal static async ValueTask ParseAsync(SpssDataset data, CancellationToken token, SpssProgressReporter? progress = null)
    {
        data.Format = SpssFileFormat.Por;
        var lower = new byte[480];
        var upper = new byte[lower.Length];
        int read;
        using (var framing = new SpssPorFraming(data.Source, 0, default, null))
            read = await framing.ReadAsync(lower, upper, token).ConfigureAwait(false);
        // At least 464 of the 480 requested bytes must arrive, and position 326 must not itself be
        // flagged in upper, because its byte is used as the replacement below.
        if (read < 464 || upper[326] != 0)
            throw new InvalidDataException("Incomplete POR header or space mapping.");
        byte native = lower[326];
        // Every position whose upper byte is nonzero is overwritten with the byte from 326;
        // positions at or past read are left as zero.
        for (int i = 0; i < read; i++) if (upper[i] != 0) lower[i] = native;
        data.RawHeader = lower[..456];
        // Only the first 456 bytes are kept as the raw header, and bytes 200 to 455 form the
        // 256-entry table passed on.
        SpssPorCharacters.Initialize(data, lower[200..456]);

        // A second reader starts again at offset 0, so the 456 header bytes already consumed must
        // be skipped before field parsing begins.
        using var input = new SpssPorInput(data.Source, native, default, data.Diagnostics);
        await input.SkipAsync(456, token).ConfigureAwait(false);
        using var fields = new SpssPorFields(data, input);

        fields.BeginRecord();
        // The eight signature characters are read one tag at a time; any mismatch stops parsing
        // before the version byte is read.
        foreach (byte expected in "SPSSPORT"u8.ToArray())
            if (await fields.TagAsync(token).ConfigureAwait(false) != expected)
                throw new InvalidDataException("Invalid POR signature after its translation table.");
        data.PorVersion = (char)await fields.TagAsync(token).ConfigureAwait(false);
        data.CreationDate = data.Text(await fields.StringAsync(token).ConfigureAwait(false));
        data.CreationTime = data.Text(await fields.StringAsync(token).ConfigureAwait(false));
        // The raw bytes of this first record are appended after the 456 header bytes, so RawHeader
        // ends up holding the header plus the signature, version, date and time.
        var endedHeader = fields.EndRecord(0).RawData.Span;
        var combinedHeader = new byte[(data.RawHeader?.Length ?? 0) + endedHeader.Length];
        int headerOffset = 0;
        var header = new ReadOnlySpan<byte>(data.RawHeader);
        header.CopyTo(combinedHeader.AsSpan(headerOffset, header.Length));
        headerOffset += header.Length;
        endedHeader.CopyTo(combinedHeader.AsSpan(headerOffset, endedHeader.Length));
        headerOffset += endedHeader.Length;
        data.RawHeader = combinedHeader;

        int? declared = null;
        SpssColumn? current = null;
        byte[]? weight = null;
        for (int records = 0; ; records++)
        {
            token.ThrowIfCancellationRequested();
            // The check runs before each record is read, so at most 1,000,000 dictionary records,
            // numbered 0 to 999,999, are processed.
            if (records == 1_000_000)
                throw new InvalidDataException("POR dictionary exceeds the record limit.");
            fields.BeginRecord();
            int tag = await fields.TagAsync(token).ConfigureAwait(false);
            switch (tag)
            {
                case '1':
                    data.Product = data.Text(await fields.StringAsync(token).ConfigureAwait(false));
                    break;
                case '2':
                    data.Author = data.Text(await fields.StringAsync(token).ConfigureAwait(false));
                    break;
                case '3':
                    data.Subproduct = data.Text(await fields.StringAsync(token).ConfigureAwait(false));
                    break;
                case '4':
                    // A second count record is rejected, so the value checked against column
                    // definitions is always the first one.
                    if (declared is not null) throw new InvalidDataException("Duplicate POR variable count.");
                    declared = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    break;
                case '5':
                    data.PorPrecision = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    break;
                case '6':
                    weight = await fields.StringAsync(token).ConfigureAwait(false);
                    break;
                case '7':
                    // A definition is accepted only after the count record has been seen and while
                    // fewer columns than declared exist.
                    if (declared is null || data.Columns.Count >= declared.Value)
                        throw new InvalidDataException("POR variable definition exceeds its declared count.");
                    // The column length is read with data.Settings.RowLimit as its second argument
                    // rather than the 1,000,000 used for the other integers.
                    int length = await fields.IntegerAsync(token, data.Settings.RowLimit).ConfigureAwait(false);
                    var name = await fields.StringAsync(token).ConfigureAwait(false);
                    int print = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    int width = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    int decimals = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    var format = new SpssFormat(print, width, decimals, 0);
                    int writeType = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    int writeWidth = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    int writeDecimals = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    current = new SpssColumn
                    {
                        Width = length,
                        RawName = name,
                        Name = data.Text(name),
                        ShortName = data.Text(name),
                        Print = format,
                        Write = new SpssFormat(writeType, writeWidth, writeDecimals, 0)
                    };
                    data.Columns.Add(current);
                    // Each column adds at least 8 bytes: length 0 adds 8, length 3 adds 8 and
                    // length 20 adds 20. The sum is formed in long, so it is compared with the
                    // limit before it can wrap.
                    long rowWidth = (long)data.RowWidth + Math.Max(8, length);
                    if (rowWidth > data.Settings.RowLimit)
                        throw new InvalidDataException("POR case exceeds the row byte limit.");
                    data.RowWidth = (int)rowWidth;
                    break;
                case '8':
                case '9':
                case 'A':
                case 'B':
                    // Missing-value records always apply to the most recent variable definition.
                    if (current is null) throw new InvalidDataException("POR missing definition precedes its variable.");
                    var value = await fields.ValueAsync(current, token).ConfigureAwait(false);
                    SpssMissingValues existing = current.Missing;
                    // Each discrete missing value adds one to a count code, or turns a range code
                    // into range plus one discrete value, and keeps any range already recorded.
                    if (tag == '8')
                        current.Missing = new SpssMissingValues(
                            existing.RawCode < 0 ? existing.RawCode - 1 : existing.RawCode + 1,
                            existing.DiscreteValues.Append(value), existing.Lower, existing.Upper,
                            existing.LowerUnbounded, existing.UpperUnbounded);
                    else if (existing.HasRange)
                        throw new InvalidDataException("Multiple POR missing ranges for one variable.");
                    else
                    {
                        // Tag 9 leaves the low end open, A leaves the high end open, and B reads a
                        // second value for the high end. For example, B with 1 and 5 gives the
                        // range 1 to 5.
                        SpssValue? low = tag == '9' ? null : value;
                        SpssValue? high = tag == 'A'
                            ? null
                            : tag == 'B'
                                ? await fields.ValueAsync(current, token).ConfigureAwait(false)
                                : value;
                        // A range sets the code to -2 and keeps any discrete values already
                        // collected.
                        current.Missing = new SpssMissingValues(-2, existing.DiscreteValues, low, high,
                            tag == '9', tag == 'A');
                    }
                    break;
                case 'C':
                    if (current is null) throw new InvalidDataException("POR label precedes its variable.");
                    current.RawLabel = await fields.StringAsync(token).ConfigureAwait(false);
                    current.Label = data.Text(current.RawLabel);
                    break;
                case 'D':
                    int count = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    // The reference count must lie between 1 and the number of columns defined so
                    // far.
                    if (count == 0 || count > data.Columns.Count)
                        throw new InvalidDataException("Invalid POR label reference count.");
                    var columns = new SpssColumn[count];
                    for (int i = 0; i < count; i++)
                    {
                        int reference = i;
                        var name2 = await fields.StringAsync(token).ConfigureAwait(false);
                        columns[reference] = Find(data, name2);
                    }
                    // All referenced columns must share columns[0]'s kind, either numeric (width
                    // 0) or string, because every label value is decoded using columns[0].
                    for (int i = 0; i < columns.Length; i++)
                        if ((columns[i].Width == 0) != (columns[0].Width == 0))
                            throw new InvalidDataException("Mixed POR label value kinds.");
                    int labels = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    // The reservation is labels times columns times 8 bytes; checked makes an
                    // overflowing product throw OverflowException instead of wrapping.
                    data.ReserveMetadata(checked((long)labels * columns.Length * 8));
                    for (int i = 0; i < labels; i++)
                    {
                        var value2 = await fields.ValueAsync(columns[0], token).ConfigureAwait(false);
                        var raw = await fields.StringAsync(token).ConfigureAwait(false);
                        var label = new SpssValueLabel(value2, data.Text(raw), raw);
                        // The same label instance is added to every referenced column.
                        foreach (var column in columns) column.Labels.Add(label);
                    }
                    break;
                case 'E':
                    int lines = await fields.IntegerAsync(token, 1_000_000).ConfigureAwait(false);
                    for (int i = 0; i < lines; i++)
                        data.Documents.Add(data.Text(await fields.StringAsync(token).ConfigureAwait(false)));
                    break;
                // The end-of-dictionary tag carries no fields; the loop exits only after its
                // record has been stored.
                case 'F':
                    break;
                default:
                    // The reported offset is one less than the input's current logical position.
                    throw new InvalidDataException($"Unknown POR dictionary tag {(char)tag} at logical offset {input.Position - 1}.");
            }
            data.Records.Add(fields.EndRecord(tag));
            // Progress is reported on records 0, 256, 512 and so on, using the physical offset of
            // the input's current bookmark.
            if ((records & 255) == 0) progress?.Intermediate(0, input.Bookmark().PhysicalOffset);
            if (tag == 'F') break;
        }

        // The number of variable definitions must equal the declared count exactly, and a missing
        // count record also fails here.
        if (declared is null || data.Columns.Count != declared.Value)
            throw new InvalidDataException("POR variable definitions do not match the declared count.");
        if (weight is not null)
        {
            var column = Find(data, weight);
            // The weight name must resolve to exactly one column, and that column must be numeric.
            if (column.Width != 0) throw new InvalidDataException("POR weight variable is not numeric.");
            data.WeightIndex = data.Columns.IndexOf(column);
        }
        // The bookmark is taken right after the F record, which marks the point where the case
        // data begins.
        data.PorDataBookmark = input.Bookmark();
        data.DataOffset = data.PorDataBookmark.PhysicalOffset;
        // Types are resolved only after every column and label has been collected.
        data.ResolveTypes();
    }

    /// <summary>
    /// Names are matched as exact raw bytes. The scan continues after a match so that a duplicate
    /// name is reported as ambiguous instead of silently taking the first column.
    /// </summary>
    private static SpssColumn Find(SpssDataset data, byte[] name)
    {
        SpssColumn? found = null;
        foreach (var column in data.Columns)
            if (column.RawName.AsSpan().SequenceEqual(name))
            {
                if (found is not null) throw new InvalidDataException("Ambiguous POR dictionary name reference.");
                found = column;
            }
        return found ?? throw new InvalidDataException("Unknown POR dictionary name reference.");
    }
}
