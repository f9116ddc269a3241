/*
 * Serializes an SPSS system-file dictionary into a MemoryStream: the 176-byte header, one type-2
 * record per 8-byte unit of each variable, value-label and document records, type-7 extension
 * records built from the write plan, and the closing 999 record. Every section goes through a
 * Buffer, which passes each byte count to plan.Reserve before writing. Each extension payload is
 * built in its own Buffer first, so its length and element count are known when the record header
 * is written. Build returns the stream rewound to zero, plus the stream position of the 64-bit
 * case count. EncodeCounts produces the two case-count encodings from a row count.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class SpssWriteDictionary {
    /// <summary>
    /// Writes the sections in a fixed order: header, variables, value labels, documents, then
    /// extensions 3, 4, 20, 11/13/14, 16, 22, 17/18, 5/19, the supplementary records, and finally
    /// the terminator.
    /// </summary>
    internal static MemoryStream Build(
        SpssWritePlan plan,
        out long extendedCountOffset,
        CancellationToken token) {
        // The caller owns the returned stream. This Buffer is disposed only when an exception
        // escapes.
        Buffer output = new(plan);
        try {
            // The header is filled with spaces first, so text fields shorter than their slot end
            // up space-padded.
            Span<byte> header = stackalloc byte[176];
            header.Fill((byte)' ');
            ReadOnlySpan<byte> magic = plan.Compression == SpssCompression.Zlib ? "$FL3"u8 : "$FL2"u8;
            magic.CopyTo(header);
            // The product text takes bytes 4 to 63. The integer fields start at 64.
            plan.Text(plan.Definition.Product, 60).CopyTo(header[4..]);
            BinaryPrimitives.WriteInt32LittleEndian(header[64..], 2);
            // This is the number of 8-byte units per case; for example, a RowWidth of 24 gives 3.
            BinaryPrimitives.WriteInt32LittleEndian(header[68..], plan.RowWidth / 8);
            BinaryPrimitives.WriteInt32LittleEndian(header[72..], (int)plan.Compression);
            BinaryPrimitives.WriteInt32LittleEndian(header[76..], plan.WeightSlot);
            // The 32-bit case count is -1 here. EncodeCounts computes the value for this kind of
            // slot once the row count is known.
            BinaryPrimitives.WriteInt32LittleEndian(header[80..], -1);
            // The compression bias is written as the double 100.
            BinaryPrimitives.WriteDoubleLittleEndian(header[84..], 100);
            // Without a creation time the file gets 1970-01-01 00:00:00, as a portable file does.
            plan.Text(plan.Definition.CreationDate ?? "01 Jan 70", 9).CopyTo(header[92..]);
            plan.Text(plan.Definition.CreationTime ?? "00:00:00", 8).CopyTo(header[101..]);
            plan.Text(plan.Metadata.Label ?? "", 64).CopyTo(header[109..]);
            // The three bytes after the 64-byte label (offsets 173 to 175) are zeros, not spaces.
            header[173..].Clear();
            output.Bytes(header);
            // A column can span several segments, and each segment gets its own variable record.
            foreach (SpssWriteColumnPlan column in plan.Columns) {
                token.ThrowIfCancellationRequested();
                for (int segment = 0; segment < column.Segments.Length; ++segment) {
                    WriteVariable(output, plan, column, segment);
                }
            }
            WriteLabels(output, plan, token);
            // Record type 6 holds the document lines, each padded with spaces to exactly 80 bytes.
            // A line longer than 80 bytes makes Fixed throw.
            if (plan.Definition.Documents.Count != 0) {
                output.Int(6);
                output.Int(plan.Definition.Documents.Count);
                foreach (string document in plan.Definition.Documents) {
                    token.ThrowIfCancellationRequested();
                    output.Fixed(plan.Text(document, 80), 80);
                }
            }
            using Buffer integer = new(plan);
            // The eight integer-info words are in order. The code page of the plan's encoding
            // comes last.
            foreach (int value in (ReadOnlySpan<int>)[1, 0, 0, 0, 1, 1, 2, plan.Encoding.CodePage]) {
                integer.Int(value);
            }
            output.Extension(3, integer, 4);
            using Buffer real = new(plan);
            // The three floating-point info values. The third uses the same bit pattern
            // WriteVariable writes for a missing range with no lower bound.
            real.Double(double.MinValue);
            real.Double(double.MaxValue);
            real.Long(unchecked((long)0xFFEFFFFFFFFFFFFEUL));
            output.Extension(4, real, 8);
            using (Buffer encoding = new(plan)) {
                encoding.Bytes(Encoding.ASCII.GetBytes(plan.Encoding.WebName));
                output.Extension(20, encoding, 1);
            }
            using (Buffer formats = new(plan))
            using (Buffer labels = new(plan))
            using (Buffer shortNames = new(plan)) {
                // Display parameters are repeated for every segment, so a column with two segments
                // contributes 6 ints.
                foreach (SpssWriteColumnPlan column in plan.Columns) {
                    token.ThrowIfCancellationRequested();
                    foreach (SpssWriteSegment segment in column.Segments) {
                        formats.Int(column.Measure);
                        formats.Int(column.DisplayWidth);
                        formats.Int(column.Alignment);
                    }
                    // Pairs are separated, not terminated, by tabs; a trailing tab reads as an empty pair.
                    labels.Bytes(plan.Text((labels.Length == 0 ? "" : "\t") + column.ShortName + "=" + column.Field.Name, int.MaxValue));
                    // Only columns wider than 255 get a very-long-string entry. The width is
                    // written as five zero-padded digits followed by NUL and a tab.
                    if (column.Width > 255) {
                        shortNames.Bytes(plan.Text(column.ShortName + "=" + column.Width.ToString("D5", CultureInfo.InvariantCulture) + "\0\t", int.MaxValue));
                    }
                }
                // The labels buffer is written only together with the display parameters. Both are
                // filled for every column, so both are empty only when there are no columns.
                if (formats.Length != 0) {
                    output.Extension(11, formats, 4);
                    output.Extension(13, labels, 1);
                }
                if (shortNames.Length != 0) {
                    output.Extension(14, shortNames, 1);
                }
            }
            using (Buffer counts = new(plan)) {
                counts.Long(1);
                counts.Long(-1);
                // The 16 bytes are the four-int extension header, and the 8 bytes skip the first
                // long (1). So the offset points at the -1 placeholder for the 64-bit case count.
                extendedCountOffset = output.Length + 16 + 8;
                output.Extension(16, counts, 8);
            }
            WriteLongMissing(output, plan);
            WriteAttributes(output, plan);
            WriteSets(output, plan);
            WriteSupplementaryMetadata(output, plan);
            // Record type 999 ends the dictionary and is followed by a zero filler int.
            output.Int(999);
            output.Int(0);
            // The stream is rewound so the caller can read it from the start.
            output.Stream.Position = 0;
            return output.Stream;
        } catch {
            output.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A negative row count throws. A count above int.MaxValue puts -1 in the 32-bit header slot,
    /// while the 64-bit slot always holds the full value; for example, 3,000,000,000 rows gives -1
    /// and 3000000000.
    /// </summary>
    internal static void EncodeCounts(
        Span<byte> headerCount,
        Span<byte> extendedCount,
        long rows) {
        ArgumentOutOfRangeException.ThrowIfNegative(rows);
        BinaryPrimitives.WriteInt32LittleEndian(
            headerCount,
            rows <= int.MaxValue ? (int)rows : -1);
        BinaryPrimitives.WriteInt64LittleEndian(extendedCount, rows);
    }

    /// <summary>
    /// Only segment 0 carries the column's label, missing values and real formats. Every segment
    /// then writes one continuation record for each further 8 bytes of its storage.
    /// </summary>
    private static void WriteVariable(
        Buffer output,
        SpssWritePlan plan,
        SpssWriteColumnPlan column,
        int segmentIndex) {
        SpssWriteSegment segment = column.Segments[segmentIndex];
        byte[] label = segmentIndex == 0 ? plan.Text(column.Metadata.Label ?? "", 256) : [];
        // Missing values go here only for segment 0 of columns up to 8 wide. A numeric range plus
        // one discrete value gives -3; a range alone gives -2; otherwise the code is the count of
        // discrete values.
        int missingCode = segmentIndex == 0 && column.Width <= 8
            ? column.Missing.HasRange
                ? -2 - column.MissingNumbers.Length
                : column.IsCharacter ? column.MissingStrings.Length : column.MissingNumbers.Length
            : 0;
        output.Int(2);
        output.Int(segment.Width);
        output.Int(label.Length != 0 ? 1 : 0);
        output.Int(missingCode);
        // Segments after the first get format type 1 with the segment's own width and no decimals.
        output.Int(FormatWord(segmentIndex == 0 ? column.Print : new SpssFormat(1, segment.Width, 0, 0)));
        output.Int(FormatWord(segmentIndex == 0 ? column.Write : new SpssFormat(1, segment.Width, 0, 0)));
        output.Fixed(plan.Text(segment.Name, 8), 8);
        if (label.Length != 0) {
            output.Int(label.Length);
            output.Bytes(label);
            // This pads the label to a multiple of 4 bytes; for example, a length of 5 adds 3
            // spaces.
            output.Padding(-label.Length & 3);
        }
        if (missingCode != 0) {
            if (column.IsCharacter) {
                foreach (byte[] value in column.MissingStrings) output.Fixed(value, 8);
            } else {
                if (column.Missing.HasRange) {
                    // An unbounded side is written as the extreme value instead of going through
                    // RequiredNumber.
                    output.Double(column.Missing.LowerUnbounded
                        ? BitConverter.UInt64BitsToDouble(0xFFEFFFFFFFFFFFFE)
                        : SpssWriteColumnPlan.RequiredNumber(column.Missing.Lower, true));
                    output.Double(column.Missing.UpperUnbounded
                        ? double.MaxValue
                        : SpssWriteColumnPlan.RequiredNumber(column.Missing.Upper, true));
                }
                foreach (double value in column.MissingNumbers) output.Double(value);
            }
        }
        // Storage is in bytes, so Storage 24 gives two continuation records with width -1 and a
        // blank name.
        for (int part = 1; part < segment.Storage / 8; ++part) {
            output.Int(2);
            output.Int(-1);
            output.Int(0);
            output.Int(0);
            output.Int(0);
            output.Int(0);
            output.Fixed([], 8);
        }
    }

    /// <summary>
    /// Packs the four format fields into one int, one byte each; for example, type 5, width 8 and 2
    /// decimals gives 0x00050802.
    /// </summary>
    private static int FormatWord(SpssFormat format) =>
        (format.HighByte << 24) |
        (format.Type << 16) |
        (format.Width << 8) |
        format.Decimals;

    /// <summary>
    /// Columns without labels are skipped. Columns wider than 8 go into one extension-21 record
    /// written after the loop. Every other labelled column gets a type-3 record followed by a
    /// type-4 record.
    /// </summary>
    private static void WriteLabels(
        Buffer output,
        SpssWritePlan plan,
        CancellationToken token) {
        using Buffer long_ = new(plan);
        foreach (SpssWriteColumnPlan column in plan.Columns) {
            token.ThrowIfCancellationRequested();
            if (column.Labels.Length == 0) {
                continue;
            }
            // Each long-string entry is the length-prefixed short name, the width, the label
            // count, and then, per label, the width, the key padded to that width and the
            // length-prefixed label.
            if (column.Width > 8) {
                long_.Sized(plan.Text(column.ShortName, int.MaxValue));
                long_.Int(column.Width);
                long_.Int(column.Labels.Length);
                for (int label = 0; label < column.Labels.Length; ++label) {
                    token.ThrowIfCancellationRequested();
                    long_.Int(column.Width);
                    long_.Fixed(column.LabelKeys[label], column.Width);
                    long_.Sized(plan.Text(column.Labels[label].Label, int.MaxValue));
                }
                continue;
            }
            output.Int(3);
            output.Int(column.Labels.Length);
            for (int label = 0; label < column.Labels.Length; ++label) {
                token.ThrowIfCancellationRequested();
                if (column.IsCharacter) {
                    output.Fixed(column.LabelKeys[label], 8);
                } else {
                    output.Double(SpssWriteColumnPlan.RequiredNumber(column.Labels[label].Value, false));
                }
                // The 255-byte limit matches the single length byte written next.
                byte[] bytes = plan.Text(column.Labels[label].Label, 255);
                output.Byte((byte)bytes.Length);
                output.Bytes(bytes);
                // The length byte plus the text is padded to a multiple of 8; for example, a
                // 10-byte label adds 5 spaces.
                output.Padding(-(bytes.Length + 1) & 7);
            }
            // This type-4 record ties the preceding labels to exactly one variable, identified by
            // column.Slot.
            output.Int(4);
            output.Int(1);
            output.Int(column.Slot);
        }
        if (long_.Length != 0) {
            output.Extension(21, long_, 1);
        }
    }

    /// <summary>
    /// Gathers the missing values of string columns wider than 8, which WriteVariable leaves out,
    /// into extension 22. Each entry is the name, a count byte, a value length of 8, and each value
    /// padded to 8 bytes.
    /// </summary>
    private static void WriteLongMissing(Buffer output, SpssWritePlan plan) {
        using Buffer longMissing = new(plan);
        foreach (SpssWriteColumnPlan column in plan.Columns) {
            if (column.Width <= 8 || column.MissingStrings.Length == 0) {
                continue;
            }
            longMissing.Sized(plan.Text(column.ShortName, int.MaxValue));
            longMissing.Byte((byte)column.MissingStrings.Length);
            longMissing.Int(8);
            foreach (byte[] value in column.MissingStrings) longMissing.Fixed(value, 8);
        }
        if (longMissing.Length != 0) {
            output.Extension(22, longMissing, 1);
        }
    }

    /// <summary>
    /// File-level attributes go to extension 17. Per-column attributes go to extension 18, with
    /// entries separated by '/' and each starting with "ShortName:".
    /// </summary>
    private static void WriteAttributes(Buffer output, SpssWritePlan plan) {
        using (Buffer data = new(plan)) {
            Attributes(data, plan, plan.Definition.Attributes);
            if (data.Length != 0) output.Extension(17, data, 1);
        }
        using Buffer variables = new(plan);
        foreach (SpssWriteColumnPlan column in plan.Columns) {
            if (column.Attributes.Length == 0) continue;
            if (variables.Length != 0) variables.Byte((byte)'/');
            variables.Bytes(plan.Text(column.ShortName + ":", int.MaxValue));
            Attributes(variables, plan, column.Attributes);
        }
        if (variables.Length != 0) output.Extension(18, variables, 1);
    }

    /// <summary>
    /// Writes each attribute as name( followed by 'value' and a newline per value, then a closing
    /// ). The name is rejected if it holds any of the delimiter characters, since they would break
    /// this syntax.
    /// </summary>
    private static void Attributes(
        Buffer output,
        SpssWritePlan plan,
        IReadOnlyList<SpssAttribute> attributes) {
        foreach (SpssAttribute attribute in attributes) {
            if (string.IsNullOrEmpty(attribute.Name) || attribute.Name.IndexOfAny("()/:\0\n".ToCharArray()) >= 0) {
                throw new ArgumentException("Invalid SPSS attribute name.");
            }
            output.Bytes(plan.Text(attribute.Name + "(", int.MaxValue));
            foreach (string value in attribute.Values) {
                // The two-character sequence quote-newline would end a value early, so it is
                // refused along with NUL.
                if (value.Contains("'\n", StringComparison.Ordinal) || value.Contains('\0')) {
                    throw new ArgumentException("Attribute contents contain an unrepresentable delimiter.");
                }
                output.Bytes(plan.Text("'" + value + "'\n", int.MaxValue));
            }
            output.Byte((byte)')');
        }
    }

    /// <summary>
    /// Extension 5 holds variable sets as "Name= field names" lines. Extension 19 holds
    /// multiple-response sets. A set naming any column that is missing or ambiguous is skipped with
    /// an omission note instead of throwing.
    /// </summary>
    private static void WriteSets(Buffer output, SpssWritePlan plan) {
        // Short names are accepted as references only when the options define no variable sets of
        // their own.
        Dictionary<string, SpssWriteColumnPlan> writable = SetColumns(plan, plan.Options.Definition?.VariableSets is null);
        using (Buffer variableSets = new(plan)) {
            foreach (SpssVariableSet set in plan.Definition.VariableSets) {
                ValidateSetName(set.Name);
                if (set.Variables.Any(name => !writable.TryGetValue(name, out SpssWriteColumnPlan? value) || value is null)) {
                    plan.Omit("VariableSet", $"Variable set '{set.Name}' references a column absent from the output.");
                    continue;
                }
                // Variable sets list full field names, while multiple-response sets list short
                // names.
                variableSets.Bytes(plan.Text(set.Name + "= " + string.Join(' ', set.Variables.Select(name => writable[name].Field.Name)) + "\n", int.MaxValue));
            }
            if (variableSets.Length != 0) output.Extension(5, variableSets, 1);
        }

        writable = SetColumns(plan, plan.Options.Definition?.MultipleResponseSets is null);
        using Buffer responseSets = new(plan);
        foreach (SpssMultipleResponseSet set in plan.Definition.MultipleResponseSets) {
            ValidateSetName(set.Name);
            // Other kinds are noted and skipped. Kind E additionally needs a non-negative label
            // source, and kinds D and E need a counted value, or the method throws.
            if (set.Kind is not ('C' or 'D' or 'E')) {
                plan.Omit("MultipleResponseSet", $"Multiple-response set '{set.Name}' has an unsupported kind.");
                continue;
            }
            if (set.Variables.Any(name => !writable.TryGetValue(name, out SpssWriteColumnPlan? value) || value is null)) {
                plan.Omit("MultipleResponseSet", $"Multiple-response set '{set.Name}' references a column absent from the output.");
                continue;
            }
            // For example, set $a of kind D with counted value "1", label "Any" and columns v1 and
            // v2 becomes "$a=D1 1 3 Any v1 v2" followed by a newline.
            responseSets.Bytes(plan.Text(set.Name + "=" + set.Kind, int.MaxValue));
            if (set.Kind == 'E') {
                if (set.LabelSource is not int source || source < 0) {
                    throw new ArgumentException("Extended multiple-response sets require a label-source code.");
                }
                responseSets.Bytes(plan.Text(" " + source.ToString(CultureInfo.InvariantCulture) + " ", int.MaxValue));
            }
            if (set.Kind is 'D' or 'E') {
                if (set.CountedValue is null) throw new ArgumentException("Dichotomy response sets require a counted value.");
                LengthText(responseSets, plan, set.CountedValue);
            }
            responseSets.Byte((byte)' ');
            LengthText(responseSets, plan, set.Label);
            responseSets.Byte((byte)' ');
            responseSets.Bytes(plan.Text(string.Join(' ', set.Variables.Select(name => writable[name].ShortName)) + "\n", int.MaxValue));
        }
        if (responseSets.Length != 0) output.Extension(19, responseSets, 1);
    }

    /// <summary>
    /// Maps names case-insensitively to output columns. A null value marks a name that is
    /// duplicated or whose column is not in the output.
    /// </summary>
    private static Dictionary<string, SpssWriteColumnPlan> SetColumns(SpssWritePlan plan, bool sourceReferences) {
        Dictionary<int, SpssWriteColumnPlan> sourceColumns =
            plan.Columns.ToDictionary(column => column.Metadata.SourceIndex);
        Dictionary<string, SpssWriteColumnPlan?> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (DataFrameColumnDescription column in plan.Metadata.Columns) {
            // A second column with the same name, ignoring case, turns that name's entry into
            // null.
            if (!names.TryAdd(column.Name, sourceColumns.GetValueOrDefault(column.SourceIndex))) {
                names[column.Name] = null;
            }
        }
        if (sourceReferences) {
            HashSet<string> shortNames = new(StringComparer.OrdinalIgnoreCase);
            foreach (DataFrameColumnDescription column in plan.Metadata.Columns) {
                if (column.Spss?.ShortName is { Length: > 0 } shortName) {
                    // A repeated short name also maps to null. A short name replaces any
                    // column-name entry with the same key.
                    names[column.Spss.ShortName] = shortNames.Add(column.Spss.ShortName)
                        ? sourceColumns.GetValueOrDefault(column.SourceIndex)
                        : null;
                }
            }
        }
        // The nulls stay in the dictionary. Callers treat a null value the same as a missing key.
        return names!;
    }

    private static void ValidateSetName(string name) {
        // '=' separates the name from its definition, and line breaks end an entry, so they cannot
        // appear in the name.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny("=\n\r\0".ToCharArray()) >= 0) {
            throw new ArgumentException("Invalid SPSS set name.");
        }
    }

    /// <summary>
    /// Writes the encoded byte count as ASCII digits, a space, and then the bytes; for example,
    /// "Any" becomes "3 Any".
    /// </summary>
    private static void LengthText(Buffer output, SpssWritePlan plan, string text) {
        byte[] bytes = plan.Text(text, int.MaxValue);
        output.Bytes(Encoding.ASCII.GetBytes(bytes.Length.ToString(CultureInfo.InvariantCulture) + " "));
        output.Bytes(bytes);
    }

    /// <summary>
    /// Uses the source file's metadata. Only subtype 12 raw records are copied, and only when the
    /// source was little-endian and used this plan's encoding. The other listed subtypes are
    /// skipped silently, and any unlisted subtype gets an omission note.
    /// </summary>
    private static void WriteSupplementaryMetadata(Buffer output, SpssWritePlan plan) {
        SpssFileMetadata? metadata = plan.Metadata.Spss;
        if (metadata is null) {
            return;
        }

        if (metadata.Subproduct is string subproduct) {
            using Buffer product = new(plan);
            product.Bytes(plan.Text(subproduct, int.MaxValue));
            output.Extension(10, product, 1);
        }

        // These are source offsets of extension records that earlier reading flagged as invalid.
        var invalidOffsets = metadata.Diagnostics
            .Where(diagnostic => diagnostic.Code == "InvalidOptionalExtension" && diagnostic.Offset is not null)
            .Select(diagnostic => diagnostic.Offset!.Value)
            .ToHashSet();
        foreach (SpssDictionaryRecord record in metadata.Dictionary) {
            if (invalidOffsets.Contains(record.Offset)) {
                // Invalid subtype 14 or 22 records throw instead of being dropped, because leaving
                // out string geometry or long missing values is not allowed.
                if (record.Subtype is 14 or 22) {
                    throw new NotSupportedException(
                        "Unresolved string geometry or missing definitions cannot be omitted from SPSS output.");
                }
                plan.Omit(
                    "InvalidExtension",
                    $"The invalid optional extension at source offset {record.Offset} was omitted.");
                continue;
            }
            if (record.Type != 7) {
                continue;
            }
            if (record.Subtype == 12 &&
                metadata.ByteOrder == SpssByteOrder.LittleEndian &&
                metadata.Encoding.Equals(plan.Encoding.WebName, StringComparison.OrdinalIgnoreCase)) {
                output.Bytes(record.RawData.Span);
                continue;
            }
            if (record.Subtype is not 3 and not 4 and not 5 and not 7 and not 10 and not 11 and not 13
                and not 14 and not 16 and not 17 and not 18 and not 19 and not 20 and not 21 and not 22) {
                plan.Omit("Extension", $"Unsupported subtype {record.Subtype} at source offset {record.Offset} was omitted.");
                continue;
            }
            // 48 and 40 are the sizes of the subtype 3 and 4 records this class writes, counting
            // their 16-byte header. A longer source record only gets a note that its tail was
            // dropped.
            if (record.Subtype is 3 or 4 && record.RawData.Length > (record.Subtype == 3 ? 48 : 40)) {
                plan.Omit("ExtensionTail", $"Uninterpreted subtype {record.Subtype} extension tail was omitted.");
            }
        }
    }

    /// <summary>
    /// Wraps a MemoryStream and writes little-endian values. Each write is first passed to
    /// plan.Reserve.
    /// </summary>
    private sealed class Buffer : IDisposable {
        private readonly SpssWritePlan plan;

        public Buffer(SpssWritePlan plan) {
            this.plan = plan;
            Stream = new MemoryStream();
        }

        internal MemoryStream Stream { get; }
        internal long Length => Stream.Length;

        internal void Bytes(ReadOnlySpan<byte> bytes) {
            plan.Reserve(bytes.Length);
            Stream.Write(bytes);
        }

        internal void Byte(byte value) {
            plan.Reserve(1);
            Stream.WriteByte(value);
        }

        internal void Int(int value) {
            Span<byte> destination = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(destination, value);
            Bytes(destination);
        }

        internal void Long(long value) {
            Span<byte> destination = stackalloc byte[8];
            BinaryPrimitives.WriteInt64LittleEndian(destination, value);
            Bytes(destination);
        }

        internal void Double(double value) => Long(BitConverter.DoubleToInt64Bits(value));

        /// <summary>
        /// Writes the bytes and pads with spaces up to width. Input longer than width throws
        /// instead of being truncated.
        /// </summary>
        internal void Fixed(ReadOnlySpan<byte> bytes, int width) {
            if (bytes.Length > width) throw new ArgumentException("SPSS metadata would require truncation.");
            Bytes(bytes);
            Padding(width - bytes.Length);
        }

        internal void Sized(ReadOnlySpan<byte> bytes) {
            Int(bytes.Length);
            Bytes(bytes);
        }

        /// <summary>
        /// Writes count spaces in chunks of up to 256. Callers pass counts of zero or more.
        /// </summary>
        internal void Padding(int count) {
            Span<byte> space = stackalloc byte[256];
            space.Fill((byte)' ');
            while (count != 0) {
                int length = Math.Min(count, space.Length);
                Bytes(space[..length]);
                count -= length;
            }
        }

        /// <summary>
        /// Writes record type 7, the subtype, the element size and the element count, then the
        /// payload; for example, a 24-byte payload with element size 4 gets count 6.
        /// </summary>
        internal void Extension(int subtype, Buffer payload, int elementSize = 1) {
            Int(7);
            Int(subtype);
            Int(elementSize);
            Int(checked((int)(payload.Length / elementSize)));
            // GetBuffer works because the stream was created with the parameterless constructor.
            // Only the first Length bytes are written.
            Bytes(payload.Stream.GetBuffer().AsSpan(0, checked((int)payload.Length)));
        }

        public void Dispose() => Stream.Dispose();
    }
}
