/*
 * Serializes the metadata parts of a Stata dataset file into in-memory streams. Header writes
 * everything from the opening tag through the data tag, and Labels writes the value-label section.
 * Both write through a size-bounded MemoryStream, dispose it if any step throws, and return it
 * rewound to position zero. Header records section start offsets in the caller's map array and
 * reports where the row-count and map placeholders sit, so the caller can patch them later. The
 * helpers Text, CharacterLimit, Fixed, Tag and Word enforce byte and character limits, NUL padding
 * and little-endian integer widths for both builders.
 */
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class StataWriteMetadata
{
    /// <summary>
    /// map must have at least ten slots, because indexes 1 through 9 are written here. Offsets are
    /// positions in this stream, so they hold only if the stream is emitted at file offset zero.
    /// </summary>
    internal static MemoryStream Header(StataWritePlan plan, ulong[] map,
                                        out long rowCountOffset, out long mapOffset)
    {
        var stream = new BoundedMetadataStream(plan.Options.Limits.MaximumMetadataBytes);
        try
    {
        Tag(stream, "<stata_dta><header><release>");
        Tag(stream, plan.Release.ToString());
        Tag(stream, "</release><byteorder>LSF</byteorder><K>");
        // The column count takes two bytes for release 118 and four bytes for any other release.
        // The sortlist words below use the same rule.
        Word(stream, (ulong)plan.Columns.Length, plan.Release == 118 ? 2 : 4);
        Tag(stream, "</K><N>");
        rowCountOffset = stream.Position;
        Word(stream, 0, 8);   // Patched after payload row selection is final.
        Tag(stream, "</N><label>");
        // Two limits apply: at most 80 Unicode scalar values here, and at most 320 UTF-8 bytes on
        // the next line. A label must pass both.
        CharacterLimit(plan.Metadata.Label ?? "", 80, "dataset label");
        byte[] label = Text(plan.Metadata.Label ?? "", 320, "dataset label");
        Word(stream, (ulong)label.Length, 2);
        stream.Write(label);
        Tag(stream, "</label><timestamp>");
        byte[] timestamp = Text(StataTimestampCodec.Format(plan.Timestamp), 17, "timestamp");
        Word(stream, (ulong)timestamp.Length, 1);
        stream.Write(timestamp);
        Tag(stream, "</timestamp></header>");

        // Slot 1 marks where the map begins, immediately after the closing header tag.
        map[1] = (ulong)stream.Position;
        Tag(stream, "<map>");
        mapOffset = stream.Position;
        // Reserves 112 zero bytes (fourteen 8-byte entries) at mapOffset. The map values collected
        // in map[] are written into this space later.
        stream.Write(new byte[7 * 16]);
        Tag(stream, "</map>");

        // Local helper that records the section start in map[index], wraps the per-column writer
        // in open and close tags, and visits columns in output order.
        void Section(string name, int index, Action<StataWriteColumnPlan> write)
        {
            map[index] = (ulong)stream.Position;
            Tag(stream, "<" + name + ">");
            foreach (StataWriteColumnPlan column in plan.Columns)
            {
                write(column);
            }

            Tag(stream, "</" + name + ">");
        }

        Section("variable_types", 2, column => Word(stream, column.TypeCode, 2));
        // A column's original raw name bytes are reused only when the source metadata is release
        // 118 or later. Fixed still writes them only if they decode to exactly this name.
        Section("varnames", 3, column => Fixed(
                    stream, column.Field.Name, 129,
                    plan.Metadata.Stata?.Release >= 118 ? column.Metadata.Stata?.Name : null));
        map[4] = (ulong)stream.Position;
        Tag(stream, "<sortlist>");

        // An explicit SortColumns definition takes priority and is used verbatim as output
        // indexes. Otherwise the stored sort list is translated from 1-based source column numbers
        // to output positions.
        IReadOnlyList<int>? programSort = plan.Options.Definition?.SortColumns;
        List<int> active = [];
        if (programSort is not null)
        {
            active.AddRange(programSort);
        }
        else if (plan.Metadata.Stata is { } sortMetadata)
        {
            var byIndex = plan.Columns
                              .Select((column, index) => (Source: column.Metadata.SourceIndex, Output: index))
                              .ToDictionary(pair => pair.Source, pair => pair.Output);
            foreach (uint source in sortMetadata.SortList)
            {
                // A zero entry ends the active sort keys, so any entries after it are not
                // translated here.
                if (source == 0)
                {
                    break;
                }

                // Throws if a sort key refers to a source column that the projection dropped. For
                // example, source entry 4 looks up SourceIndex 3, and no output column has that
                // index.
                if (!byIndex.TryGetValue(checked((int)source - 1), out int columnIndex))
                {
                    throw new ArgumentException(
                        "A projected write excludes an active sort key. Supply an explicit SortColumns definition.");
                }

                active.Add(columnIndex);
            }
        }

        // Rejects more keys than columns, duplicate keys, and negative or out-of-range indexes.
        // The unsigned cast makes a negative index fail the range test.
        if (active.Count > plan.Columns.Length || active.Distinct().Count() != active.Count ||
            active.Any(index => (uint)index >= plan.Columns.Length))
        {
            throw new ArgumentException("Sort columns must be unique output indexes.");
        }

        // Writes K+1 slots. Slots below active.Count hold 1-based output indexes, and slot
        // active.Count is always the 0 terminator. With 3 columns and active [2,0], the slots are
        // 3, 1, 0 and then slot 3.
        for (int keySlot = 0; keySlot <= plan.Columns.Length; keySlot++)
        {
            ulong value = keySlot < active.Count ? checked((uint)active[keySlot] + 1u) : 0;
            if (keySlot > active.Count && programSort is null)
            {
                // Inactive rounded slots may genuinely record selected
                // variables. Preserve only those explicit, representable
                // slots; do not fabricate a sort key for terminators.
                int? sortCount = plan.Metadata.Stata?.SortList.Count;
                // Only a stored sort list of exactly K+1 entries lines up slot for slot with the
                // output. In that case its trailing slots are copied unchanged.
                if (sortCount == plan.Columns.Length + 1)
                {
                    value = plan.Metadata.Stata!.SortList[keySlot];
                    // Release 118 stores sort slots in two bytes, so a copied value above 65535
                    // could not be written intact.
                    if (plan.Release == 118 && value > ushort.MaxValue)
                    {
                        throw new NotSupportedException(
                            "Inactive wide sort storage requires format 119 " +
                            "or an explicit replacement SortColumns definition.");
                    }
                }
            }

            Word(stream, value, plan.Release == 118 ? 2 : 4);
        }

        Tag(stream, "</sortlist>");
        Section("formats", 5, column =>
        {
            // Format and value-label references are format-118 string
            // overlays. Never repair an opaque overlay merely because the
            // fixed-width prefix changed.
            Fixed(stream, column.Format, 57,
                  plan.Metadata.Stata?.Release >= 118 && column.Format == column.Metadata.Stata?.Format
                      ? column.Metadata.Stata.DisplayFormat : null);
        });
        // The raw label-name bytes are reused only while the name is unchanged from the source
        // column's value-label name.
        Section("value_label_names", 6, column => Fixed(
                    stream, column.LabelName, 129,
                    plan.Metadata.Stata?.Release >= 118 && column.LabelName == column.Metadata.Stata?.ValueLabelName.Value
                        ? column.Metadata.Stata.ValueLabelName : null));
        Section("variable_labels", 7, column =>
        {
            // The 321-byte field allows 320 content bytes plus a NUL. The label is also capped at
            // 80 scalar values.
            CharacterLimit(column.Metadata.Label ?? "", 80, "variable label");
            Fixed(stream, column.Metadata.Label ?? "", 321,
                  plan.Metadata.Stata?.Release >= 118 ? column.Metadata.Stata?.Label : null);
        });

        map[8] = (ulong)stream.Position;
        Tag(stream, "<characteristics>");
        // An explicit Characteristics definition replaces the stored characteristics entirely. If
        // neither exists, no ch entries are written.
        IReadOnlyList<StataCharacteristic> characteristics = plan.Options.Definition?.Characteristics ?? plan.Metadata.Stata?.Characteristics ?? [];
        var emittedVariables = new HashSet<string>(
            plan.Columns.Select(column => column.Field.Name), StringComparer.Ordinal);
        // When any column has Alias storage, characteristics named fralias_ or frlink_ are dropped
        // instead of written.
        bool hasAliasSemantic = plan.Columns.Any(column => column.Metadata.Stata?.StorageType == StataStorageType.Alias);
        foreach (StataCharacteristic characteristic in characteristics)
        {
            if (!characteristic.Variable.IsDecoded || !characteristic.Name.IsDecoded || !characteristic.Contents.IsDecoded)
            {
                throw new NotSupportedException("Undecodable characteristics cannot be written as UTF-8 text.");
            }

            if (hasAliasSemantic && (characteristic.Name.Value.StartsWith("fralias_", StringComparison.Ordinal) ||
                                     characteristic.Name.Value.StartsWith("frlink_", StringComparison.Ordinal)))
            {
                continue;
            }

            // Only the dataset-level name _dta or a name emitted in varnames is accepted as a
            // target.
            if (characteristic.Variable.Value != "_dta" && !emittedVariables.Contains(characteristic.Variable.Value))
            {
                throw new ArgumentException($"Characteristic references excluded variable '{characteristic.Variable.Value}'. Supply an explicit Characteristics definition.");
            }

            CharacterLimit(characteristic.Name.Value, 32, "characteristic name");
            // The decoded text is validated here even when raw bytes are written in its place
            // below. Its limit is one byte less than the raw limit, which leaves room for the
            // appended NUL.
            byte[] contents = Text(
                characteristic.Contents.Value,
                Math.Min(67_783,
                         plan.Options.MaximumValueBytes - 1),
                "characteristic");
            // Raw source bytes that contain a NUL are copied verbatim, including any bytes after
            // the NUL, instead of being re-encoded from the decoded text.
            bool rawV118 = plan.Metadata.Stata?.Release >= 118 &&
                           characteristic.Contents.Bytes.Contains((byte)0);
            if (rawV118)
            {
                if (characteristic.Contents.Bytes.Count >
                    Math.Min(67_784,
                             plan.Options.MaximumValueBytes))
                {
                    throw new ArgumentException(
                        "Raw characteristic exceeds MaximumValueBytes.");
                }

                contents = characteristic.Contents.Bytes.ToArray();
            }

            Tag(stream, "<ch>");
            // The length covers contents, the two 129-byte name fields (258), and the trailing NUL
            // when one is appended. For example, 10 text bytes give 269, while 10 raw bytes give
            // 268.
            Word(stream, (ulong)contents.Length + 258 + (uint)(rawV118 ? 0 : 1), 4);
            Fixed(stream, characteristic.Variable.Value, 129,
                  rawV118 ? characteristic.Variable : null);
            Fixed(stream, characteristic.Name.Value, 129,
                  rawV118 ? characteristic.Name : null);
            stream.Write(contents);
            if (!rawV118)
            {
                stream.WriteByte(0);
            }

            Tag(stream, "</ch>");
        }
        Tag(stream, "</characteristics>");
        map[9] = (ulong)stream.Position;
        Tag(stream, "<data>");
        // Rewinds the stream so the caller reads it from the start. The position of the data tag
        // is already recorded in map[9].
        stream.Position = 0;
        return stream;
    }
        catch
        {
            // Disposes the partly built stream on any failure before rethrowing, so the caller
            // never receives it.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Tables come from an explicit ValueLabels definition, else from stored metadata, else none.
    /// Each table is written either verbatim from its raw bytes or rebuilt from its decoded labels.
    /// </summary>
    internal static MemoryStream Labels(StataWritePlan plan)
    {
        var stream = new BoundedMetadataStream(plan.Options.Limits.MaximumMetadataBytes);
        try
    {
        Tag(stream, "<value_labels>");
        foreach (StataValueLabelTable table in plan.Options.Definition?.ValueLabels ??
                                              plan.Metadata.Stata?.ValueLabels ?? [])
        {
            CharacterLimit(table.Name.Value, 32, "value-label name");
            foreach (StataValueLabel x in table.Labels)
            {
                if (StataWritePlan.Utf8.GetByteCount(x.Label.Value) > 32_000)
                {
                    throw new ArgumentException("A value label exceeds Stata's 32,000-byte limit.");
                }
            }
            // Only a source of release 118 or later with LSF byte order can have its raw table
            // copied as is. At least 11 bytes are needed to cover the padding and both count
            // words.
            if (plan.Metadata.Stata is { Release: >= 118,
                                       ByteOrder: StataByteOrder.Lsf } preserved
                && table.RawBytes.Count >= 11)
            {
                Tag(stream, "<lbl>");
                // The raw bytes begin with 3 padding bytes, and the length word counts everything
                // after that padding.
                Word(stream, (ulong)table.RawBytes.Count - 3, 4);
                Fixed(stream, table.Name.Value, 129, table.Name);
                stream.Write(table.RawBytes.ToArray());
                Tag(stream, "</lbl>");
                continue;
            }

            // A nonempty RawBytes from an older source is checked against the expected layout. The
            // layout is 3 padding bytes, count and text length at offsets 3 and 7 in the source
            // byte order, then 8 bytes per entry and the text.
            byte[]? rawSuffix = table.RawBytes.Count > 0 ? [.. table.RawBytes] : null;
            if (rawSuffix is not null && plan.Metadata.Stata is { Release: >= 108 } suffixMetadata)
            {
                bool littleEndian = suffixMetadata.ByteOrder == StataByteOrder.Lsf;
                long count = (long)StataBinary.Unsigned(rawSuffix.AsSpan(3, 4), littleEndian);
                long textBytes = (long)StataBinary.Unsigned(rawSuffix.AsSpan(7, 4), littleEndian);
                if (checked(11 + count * 8 + textBytes) != rawSuffix.Length)
                {
                    // A reader may deliberately surface an unknown label-table
                    // suffix as bytes. Do not translate such a table as though
                    // its version-specific variable-width layout were known.
                    throw new NotSupportedException(
                        "An unknown label-table suffix cannot be translated between these encodings or byte orders.");
                }
            }

            using var text = new BoundedMetadataStream(plan.Options.Limits.MaximumMetadataBytes);
            // Labels are UTF-8 encoded and NUL-terminated into a separate bounded buffer. Each
            // offset records where its label starts, for example "a" then "bc" gives offsets 0 and
            // 2 and 5 text bytes.
            int[] offsets = new int[table.Labels.Count];
            for (int index = 0; index < offsets.Length; index++)
            {
                StataValueLabel label = table.Labels[index];
                if (!label.Label.IsDecoded)
                {
                    throw new NotSupportedException("Undecodable value labels cannot be written as UTF-8.");
                }

                offsets[index] = checked((int)text.Position);
                text.Write(Text(label.Label.Value, plan.Options.MaximumValueBytes, "value label"));
                text.WriteByte(0);
            }

            Tag(stream, "<lbl>");
            // The table length is 8 for the two count words, 8 per entry for an offset and a key,
            // plus the text length. Two labels with 5 text bytes give 29.
            Word(stream, checked(8ul + (ulong)offsets.Length * 8 + (ulong)text.Length), 4);
            Fixed(stream, table.Name.Value, 129);
            // Copies the source's 3 padding bytes only from a release 108 or later source.
            // Otherwise three zero bytes are written.
            if (rawSuffix is not null && plan.Metadata.Stata?.Release >= 108)
            {
                stream.Write(rawSuffix.AsSpan(0, 3));
            }
            else
            {
                Word(stream, 0, 3);
            }

            Word(stream, (uint)offsets.Length, 4);
            Word(stream, (ulong)text.Length, 4);
            foreach (int offset in offsets)
            {
                Word(stream, (uint)offset, 4);
            }

            foreach (StataValueLabel label in table.Labels)
            {
                int key = label.Value;
                // Keys are remapped only for tables that carry raw bytes from a legacy source.
                // Release 105 or earlier maps 32,767, and releases 108 through 112 map
                // int.MaxValue, both to 2,147,483,621. Other legacy keys at or above that value
                // are rejected.
                if (rawSuffix is not null)
                {
                    if (plan.Metadata.Stata is { Release: <= 105 } && key == 32_767)
                    {
                        key = 2_147_483_621;
                    }
                    else if (plan.Metadata.Stata is { Release: >= 108 and < 113 } && key == int.MaxValue)
                    {
                        key = 2_147_483_621;
                    }
                    else if (plan.Metadata.Stata?.Release is { } release && release < 113 &&
                             key >= 2_147_483_621)
                    {
                        throw new NotSupportedException(
                            "A legacy value-label integer collides with modern missing keys.");
                    }
                }

                Word(stream, (uint)key, 4);
            }

            text.Position = 0;
            // The text buffer is rewound and appended after the keys. Its own using declaration
            // disposes it when the iteration ends.
            text.CopyTo(stream);
            Tag(stream, "</lbl>");
        }
        Tag(stream, "</value_labels>");
        stream.Position = 0;
        return stream;
    }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rejects any embedded NUL and any text whose UTF-8 encoding exceeds maximumBytes. It returns
    /// the encoded bytes.
    /// </summary>
    internal static byte[] Text(string text, int maximumBytes, string field)
    {
        if (text.Contains('\0'))
        {
#pragma warning disable EDF0006 // NUL is backing storage; these guards apply to text and names
            throw new ArgumentException($"Stata {field} cannot contain NUL.");
        }

        if (StataWritePlan.Utf8.GetByteCount(text) > maximumBytes)
        {
            throw new ArgumentException(
                $"Stata {field} exceeds its {maximumBytes}-byte limit.");
        }

        return StataWritePlan.Utf8.GetBytes(text);
    }

    /// <summary>
    /// Counts Unicode scalar values rather than UTF-16 units, so a surrogate pair counts once. It
    /// throws as soon as the count passes maximum.
    /// </summary>
    internal static void CharacterLimit(string text, int maximum, string field)
    {
        int characters = 0;
        foreach (Rune rune in text.EnumerateRunes())
        {
            characters++;
            if (characters > maximum)
            {
                throw new ArgumentException(
                    $"Stata {field} exceeds its {maximum}-character limit.");
            }
        }
    }

    /// <summary>
    /// Writes a NUL-padded field of exactly width bytes. Text limits content to width-1 bytes, so
    /// at least one NUL always follows.
    /// </summary>
    internal static void Fixed(Stream output, string text, int width, StataText? raw = null)
    {
        byte[] bytes = Text(text, width - 1, "fixed metadata");
        // Raw bytes are substituted only when they decode to the same text and already have the
        // full field width. This preserves any bytes stored after the first NUL.
        if (raw is { IsDecoded: true } && raw.Value == text && raw.Bytes.Count == width)
        {
            output.Write(raw.Bytes.ToArray());
            return;
        }

        output.Write(bytes);
        // 321 bytes is the widest field passed here, so the padding slice never exceeds the
        // buffer.
        Span<byte> nulPadding = stackalloc byte[321];
        nulPadding.Clear();
        output.Write(nulPadding[..(width - bytes.Length)]);
    }

    internal static void Tag(Stream stream, string tag) =>
        stream.Write(Encoding.ASCII.GetBytes(tag));

    /// <summary>
    /// Writes the low width bytes of value in little-endian order. Callers must pass values that
    /// fit, because the higher bytes are dropped.
    /// </summary>
    internal static void Word(Stream stream, ulong value, int width)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
        stream.Write(bytes[..width]);
    }

    /// <summary>
    /// A MemoryStream that rejects any write which would end past budget bytes, counted from the
    /// current position.
    /// </summary>
    private sealed class BoundedMetadataStream(long budget) : MemoryStream
    {
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Check(buffer.Length);
            base.Write(buffer);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            Check(count);
            base.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            Check(1);
            base.WriteByte(value);
        }

        private void Check(int count)
        {
            // For example, with a budget of 100 and Position 95, a 6-byte write throws (95 > 94)
            // and a 5-byte write ends exactly at 100.
            if (Position > budget - count)
            {
                throw new ArgumentException(
                    "Encoded Stata metadata exceeds MaximumMetadataBytes.");
            }
        }
    }
}
