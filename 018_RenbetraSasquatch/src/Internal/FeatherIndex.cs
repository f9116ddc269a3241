/*
 * Validates a Feather V2 (Arrow IPC file) source and builds an index of its schema, dictionary
 * batches and record batches without reading any column data. OpenAsync checks the leading magic,
 * then reads the trailing footer and the block lists it names, confirms that the embedded schema
 * message matches the footer, and then reads each block's message metadata into a FeatherBlock. A
 * single FeatherMetadataBudget is charged by every metadata allocation along the way, so one limit
 * covers the whole open. ReadBlock walks each batch's field nodes and buffers depth-first in
 * schema order, and the index and per-node buffer counts it records let later code locate a
 * column's buffers.
 */
using System.Buffers.Binary;
using System.Buffers;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Immutable result of OpenAsync: Batches is in footer order, and Dictionaries maps each dictionary
/// ID to its batches in the order they were read, base first and deltas after.
/// </summary>
internal sealed class FeatherIndex {
    internal required DataFrameDescription Description { get; init; }
    internal required FeatherSchema Layout { get; init; }
    internal required FeatherBlock[] Batches { get; init; }
    internal required Dictionary<long, List<FeatherBlock>> Dictionaries {
        get;
        init;
    }

    /// <summary>
    /// Rejects other inputs with distinct messages before trusting the footer: legacy Feather V1,
    /// Arrow IPC streams, and streams with the older prefix that has no continuation marker.
    /// </summary>
    internal static async ValueTask<FeatherIndex> OpenAsync(ISasDataSource source, FeatherReaderOptions options,
                                                            FeatherProgressReporter progress, CancellationToken token) {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumWorkingBytes);
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaximumNestingDepth, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(options.MaximumNestingDepth, 256);
        FeatherMetadataBudget budget = new(options.MaximumMetadataBytes);
        byte[] signature = new byte[10];
        // A source shorter than eight bytes is read only as far as it goes, so the magic checks
        // below compare just the bytes that exist.
        int signed = (int)Math.Min(8, source.Length);
        await source.ReadExactlyAsync(0, signature.AsMemory(0, signed), token).ConfigureAwait(false);
        if (signature.AsSpan(0, signed).StartsWith("FEA1"u8)) {
            throw new NotSupportedException("Legacy Feather V1 input. A Feather V2 file is required.");
        }
        if (!signature.AsSpan(0, signed).StartsWith("ARROW1"u8)) {
            // A stream message begins with the all-ones continuation marker, which reads as -1.
            if (signed >= 4 && BinaryPrimitives.ReadInt32LittleEndian(signature) == -1) {
                throw new NotSupportedException("Arrow IPC stream input. A Feather V2 IPC file is required.");
            }
            int lengthPrefix = BinaryPrimitives.ReadInt32LittleEndian(signature);
            // Here the first four bytes are taken as a bare message length and the next four as
            // the flatbuffer root offset; IsLegacySchemaAsync decides whether they really form a
            // schema message.
            bool legacySchema = signed == 8 && lengthPrefix >= 4 && lengthPrefix <= source.Length - 4 &&
                                await IsLegacySchemaAsync(source, lengthPrefix,
                                                          BinaryPrimitives.ReadInt32LittleEndian(signature.AsSpan(4)),
                                                          token).ConfigureAwait(false);
            if (legacySchema) {
                throw new NotSupportedException("Legacy-prefixed Arrow IPC stream input. " +
                                                "A Feather V2 IPC file is required.");
            }
            throw new InvalidDataException("Missing Feather V2 file magic.");
        }
        // Eighteen bytes is the smallest possible file: eight for the padded leading magic and ten
        // for the trailer.
        if (source.Length < 18) {
            throw new InvalidDataException("Truncated Feather V2 file.");
        }

        // The last ten bytes are a little-endian footer length followed by the six-byte magic; the
        // same scratch array is reused.
        await source.ReadExactlyAsync(source.Length - 10, signature, token).ConfigureAwait(false);
        int footerLength = BinaryPrimitives.ReadInt32LittleEndian(signature);
        long footerOffset = source.Length - 10 - footerLength;
        // The footer must lie after the eight-byte leading magic, so a length that would push its
        // offset below 8 is rejected.
        if (!signature.AsSpan(4).SequenceEqual("ARROW1"u8) || footerLength < 4 || footerOffset < 8) {
            throw new InvalidDataException("Invalid Arrow IPC footer trailer or extent.");
        }
        budget.Charge(footerLength);

        byte[] footerBytes = new byte[footerLength];
        await source.ReadExactlyAsync(footerOffset, footerBytes, token).ConfigureAwait(false);
        FeatherFlatBuffer footer = new(footerBytes);
        int root = footer.Root;
        int version = footer.Short(root, 0);
        // Stored metadata versions 3 and 4 are reported to the user as versions 4 and 5, hence the
        // plus one.
        if (version is not (3 or 4)) {
            throw new NotSupportedException($"Unsupported Arrow IPC metadata version {version + 1}.");
        }
        FeatherSchema schema = new(footer, footer.Table(root, 1), options, budget);
        FeatherExtent[] dictionaryBatches = ReadExtents(footer, root, 2, footerOffset, budget);
        FeatherExtent[] recordBatches = ReadExtents(footer, root, 3, footerOffset, budget);
        // Progress counts one step per dictionary or record batch message.
        progress.Start(checked(recordBatches.Length + dictionaryBatches.Length));
        token.ThrowIfCancellationRequested();
        long first = footerOffset;
        long previousEnd = 8;
        // Blocks from both lists are checked together in offset order, so any two that overlap
        // fail regardless of which list they came from. first ends as the lowest block offset, or
        // the footer offset when there are none, and bounds the schema message read below.
        foreach (FeatherExtent entry in dictionaryBatches.Concat(recordBatches).OrderBy(entry => entry.Offset)) {
            if (entry.Offset < previousEnd) {
                throw new InvalidDataException("Overlapping Arrow IPC blocks.");
            }
            first = Math.Min(first, entry.Offset);
            previousEnd = entry.BodyOffset + entry.Body;
        }

        FeatherDiagnostic[]? diagnostics = null;
        // An empty file with footerOffset 16 has room only for eight bytes after the magic. Those
        // must be the continuation marker followed by a zero length, read as one 64-bit value
        // equal to 0xFFFFFFFF.
        if (dictionaryBatches.Length == 0 && recordBatches.Length == 0 && footerOffset == 16) {
            await source.ReadExactlyAsync(8, signature.AsMemory(0, 8), token).ConfigureAwait(false);
            if (BinaryPrimitives.ReadInt64LittleEndian(signature) != 0xFFFFFFFFL) {
                throw new InvalidDataException("Invalid empty IPC file prefix.");
            }
            diagnostics = [new FeatherDiagnostic("FooterOnlySchema", 8,
                                                 "The empty IPC file carries its schema only in the footer.")];
        } else {
            (FeatherFlatBuffer embedded, _) =
                await ReadMessageAsync(source, 8, first - 8, signature, budget, token).ConfigureAwait(false);
            int embeddedRoot = embedded.Root;
            // Message slots are read as 0 version, 1 header type, 2 header table and 3 body
            // length; a schema message has header type 1 and no body.
            if (embedded.Byte(embeddedRoot, 1) != 1 || embedded.Short(embeddedRoot, 0) != version ||
                embedded.Long(embeddedRoot, 3) != 0) {
                throw new InvalidDataException("Invalid embedded Arrow IPC schema message.");
            }
            FeatherSchema embeddedSchema = new(embedded, embedded.Table(embeddedRoot, 2), options, budget);
            // The footer schema stays authoritative; the embedded copy only has to agree in
            // metadata, field count and per-field layout.
            if (!WriterSchemaValidation.SameMetadata(schema.Schema.Metadata, embeddedSchema.Schema.Metadata) ||
                schema.Fields.Length != embeddedSchema.Fields.Length ||
                !schema.Fields.Zip(embeddedSchema.Fields).All(pair => pair.Item1.SameLayout(pair.Item2))) {
                throw new InvalidDataException("Embedded Arrow schema disagrees with its footer.");
            }
        }

        Dictionary<long, List<FeatherBlock>> dictionaries = [];
        FeatherBlock[] batches = new FeatherBlock[recordBatches.Length];
        FeatherRecordBatchMetadata[] records = new FeatherRecordBatchMetadata[recordBatches.Length];
        long rowStart = 0;
        // Dictionary batches take the first indices and record batches the rest, so every
        // dictionary is indexed before any record batch, each list in footer order.
        for (int index = 0; index < recordBatches.Length + dictionaryBatches.Length; ++index) {
            token.ThrowIfCancellationRequested();
            bool dictionary = index < dictionaryBatches.Length;
            int local = dictionary ? index : index - dictionaryBatches.Length;
            FeatherExtent extent = dictionary ? dictionaryBatches[local] : recordBatches[local];
            (FeatherFlatBuffer fb, int length) =
                await ReadMessageAsync(source, extent.Offset, extent.Metadata, signature, budget,
                                       token).ConfigureAwait(false);
            int messageRoot = fb.Root;
            // The metadata length read from the message prefix must equal the footer's, counting
            // the prefix, and the header type must be 2 for a dictionary or 3 for a record batch.
            if (length != extent.Metadata || fb.Byte(messageRoot, 1) != (dictionary ? 2 : 3) ||
                fb.Long(messageRoot, 3) != extent.Body || fb.Short(messageRoot, 0) != version) {
                throw new InvalidDataException("Arrow IPC message disagrees with its footer block.");
            }

            int blockTable = fb.Table(messageRoot, 2);
            if (dictionary) {
                long id = fb.Long(blockTable, 0);
                if (!schema.Dictionaries.TryGetValue(id, out FeatherField? dictionaryField)) {
                    throw new InvalidDataException("IPC dictionary ID is absent from the schema.");
                }
                bool exists = dictionaries.TryGetValue(id, out List<FeatherBlock>? versions);
                // Byte slot 2 is the delta flag: the first batch for an ID must not be a delta,
                // and every later one must be, so a second non-delta batch for the same ID is
                // rejected.
                if (exists != (fb.Byte(blockTable, 2) == 1)) {
                    throw new InvalidDataException("IPC file dictionary replacement or delta without a base.");
                }
                if (!exists) {
                    versions = [];
                    dictionaries.Add(id, versions);
                }
                // A dictionary batch is read as a one-field record batch whose single field is the
                // schema field that declares that ID.
                versions!.Add(ReadBlock(fb, fb.Table(blockTable, 1), extent, [dictionaryField], version, budget));
            } else {
                FeatherBlock block = ReadBlock(fb, blockTable, extent, schema.Fields, version, budget);
                batches[local] = block;
                records[local] = new FeatherRecordBatchMetadata(extent.Offset, extent.Metadata, extent.Body, rowStart,
                                                                block.Rows, block.Compression);
                // rowStart is the running row offset; for batches of 3 and 5 rows the second
                // starts at row 3 and the total is 8.
                rowStart = checked(rowStart + block.Rows);
            }
            progress.Intermediate(index + 1, recordBatches.Length + dictionaryBatches.Length);
        }
        token.ThrowIfCancellationRequested();
        FeatherIndex result = new() {
            Layout = schema,
            Batches = batches,
            Dictionaries = dictionaries,
            Description = FeatherDescriptions.Describe(schema.Schema, rowStart, records, footerOffset,
                                                       diagnostics),
        };
        progress.Complete(recordBatches.Length + dictionaryBatches.Length);
        token.ThrowIfCancellationRequested();
        return result;
    }

    /// <summary>
    /// Parses just enough of a flatbuffer directly from the source to tell whether it is a schema
    /// message. length is the message length and root the root table offset, both measured from
    /// byte 4, just after the length prefix. Any offset that falls outside the message yields false
    /// rather than an exception.
    /// </summary>
    private static async ValueTask<bool> IsLegacySchemaAsync(ISasDataSource source, int length, int root,
                                                             CancellationToken token) {
        if (root < 4 || root > length - 4) {
            return false;
        }
        byte[] word = new byte[12];
        await source.ReadExactlyAsync(4 + root, word.AsMemory(0, 4), token).ConfigureAwait(false);
        // The root table starts with a signed offset back to its vtable.
        long vtable = root - BinaryPrimitives.ReadInt32LittleEndian(word);
        if (vtable < 0 || vtable > length - 8) {
            return false;
        }
        // At most twelve vtable bytes are read: size, object size and the first four field
        // offsets, clamped so the read stays inside the message.
        int vtableRead = (int)Math.Min(word.Length, length - vtable);
        await source.ReadExactlyAsync(4 + vtable, word.AsMemory(0, vtableRead), token).ConfigureAwait(false);
        int declaredSize = BinaryPrimitives.ReadUInt16LittleEndian(word);
        int declaredObject = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(2));
        int schemaOffset = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(4));
        int schemaTypeOffset = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(6));
        // A vtable shorter than twelve bytes has no body-length entry, and an absent field counts
        // as zero.
        int schemaBodyOffset = declaredSize < 12 ? 0 : BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(10));
        // Each field offset must leave room in the table object for the value read from it: two
        // bytes for the version and eight for the body length.
        if (declaredSize < 8 || (declaredSize & 1) != 0 || declaredSize > length - vtable ||
            declaredObject > length - root || schemaOffset < 4 || schemaOffset > declaredObject - 2 ||
            schemaTypeOffset < 4 || schemaTypeOffset >= declaredObject ||
            schemaBodyOffset != 0 && (schemaBodyOffset < 4 || schemaBodyOffset > declaredObject - 8)) {
            return false;
        }
        await source.ReadExactlyAsync(4 + root + schemaOffset, word.AsMemory(0, 2), token).ConfigureAwait(false);
        short declaredSchema = BinaryPrimitives.ReadInt16LittleEndian(word);
        if (declaredSchema is not (3 or 4)) {
            return false;
        }
        await source.ReadExactlyAsync(4 + root + schemaTypeOffset, word.AsMemory(0, 1), token).ConfigureAwait(false);
        // The header type must be 1; with no body-length entry that alone settles the answer.
        if (word[0] != 1 || schemaBodyOffset == 0) {
            return word[0] == 1;
        }
        await source.ReadExactlyAsync(4 + root + schemaBodyOffset, word.AsMemory(0, 8), token).ConfigureAwait(false);
        return BinaryPrimitives.ReadInt64LittleEndian(word) == 0;
    }

    /// <summary>
    /// Reads a footer vector of 24-byte block entries: a 64-bit offset, a 32-bit metadata length
    /// and a 64-bit body length. limit is the footer offset, so each block's metadata and body must
    /// end before the footer.
    /// </summary>
    private static FeatherExtent[] ReadExtents(FeatherFlatBuffer footer, int root, int slot, long limit,
                                               FeatherMetadataBudget budget) {
        FeatherFlatBuffer.Vector vector = footer.Items(root, slot, 24);
        // Charges a fixed amount per entry before allocating the array, so a huge count fails on
        // the budget first.
        budget.Charge(192L * vector.Count);
        FeatherExtent[] extents = new FeatherExtent[vector.Count];
        for (int index = 0; index < extents.Length; ++index) {
            int start = vector.At(index);
            FeatherExtent extent = new(footer.Int64(start), footer.Int32(start + 8), footer.Int64(start + 16));
            // Offsets must be multiples of eight. The comparisons are written as subtractions from
            // limit so that large declared sizes cannot overflow.
            if (extent.Offset < 8 || (extent.Offset & 7) != 0 || extent.Metadata < 4 || extent.Body < 0 ||
                extent.Offset > limit - extent.Metadata || extent.Body > limit - extent.BodyOffset) {
                throw new InvalidDataException("Arrow IPC block lies outside the file data section.");
            }
            extents[index] = extent;
        }
        return extents;
    }

    /// <summary>
    /// Reads one message's flatbuffer metadata at offset, never going beyond available bytes. It
    /// accepts the eight-byte prefix, a continuation marker then a length, and the older bare
    /// four-byte length; the returned length counts the prefix.
    /// </summary>
    private static async ValueTask<(FeatherFlatBuffer Metadata, int Length)> ReadMessageAsync(
        ISasDataSource source, long offset, long available, byte[] scratch, FeatherMetadataBudget budget,
        CancellationToken token) {
        if (available < 4) {
            throw new InvalidDataException("Missing IPC message prefix.");
        }
        await source.ReadExactlyAsync(offset, scratch.AsMemory(0, 4), token).ConfigureAwait(false);
        int prefix = 4;
        int length = BinaryPrimitives.ReadInt32LittleEndian(scratch);
        // With fewer than eight bytes available, a -1 stays as the length and fails the check
        // below.
        if (length == -1 && available >= 8) {
            await source.ReadExactlyAsync(offset + 4, scratch.AsMemory(0, 4), token).ConfigureAwait(false);
            length = BinaryPrimitives.ReadInt32LittleEndian(scratch);
            prefix = 8;
        }
        if (length < 4 || length > available - prefix || length > int.MaxValue - prefix) {
            throw new InvalidDataException("Invalid IPC message length.");
        }
        budget.Charge(length);
        byte[] bytes = new byte[length];
        await source.ReadExactlyAsync(offset + prefix, bytes, token).ConfigureAwait(false);
        return (new FeatherFlatBuffer(bytes), length + prefix);
    }

    /// <summary>
    /// Turns one record batch header into a FeatherBlock. Buffer offsets become absolute file
    /// positions by adding the body offset, and field nodes are matched to schema fields
    /// depth-first, so their totals must come out to exactly the counts declared in the message.
    /// </summary>
    private static FeatherBlock ReadBlock(FeatherFlatBuffer fb, int table, FeatherExtent extent,
                                          FeatherField[] fields, int version, FeatherMetadataBudget budget) {
        long rows = fb.Long(table, 0);
        if (rows < 0) {
            throw new InvalidDataException("Negative IPC record batch length.");
        }

        // Slot 3 is an optional compression table; zero means the batch has none.
        int compression = fb.Table(table, 3, false);
        FeatherCompression codec;
        if (compression == 0) {
            codec = FeatherCompression.Uncompressed;
        } else {
            int method = fb.Byte(compression, 0);
            int codecByte = fb.Byte(compression, 1);
            // The first byte is taken as the method and the second as the codec; only the (0, 0)
            // and (1, 0) pairs map to a supported codec.
            codec = (method, codecByte) switch {
                (0, 0) => FeatherCompression.Lz4Frame,
                (1, 0) => FeatherCompression.Zstandard,
                _ => throw new NotSupportedException("Unsupported Arrow IPC compression codec or method."),
            };
        }
        FeatherFlatBuffer.Vector buffers = fb.Items(table, 2, 16);
        FeatherFlatBuffer.Vector nodes = fb.Items(table, 1, 16);
        FeatherFlatBuffer.Vector variadic = fb.Items(table, 4, 8);
        // Charged before the arrays below are allocated, using the declared counts.
        budget.Charge(checked(16L * buffers.Count + 24L * nodes.Count + 4L * fields.Length));

        FeatherBufferRange[] ranges = new FeatherBufferRange[buffers.Count];
        long ordinal = 0;
        for (int index = 0; index < ranges.Length; ++index) {
            int start = buffers.At(index);
            long offset = fb.Int64(start);
            long length = fb.Int64(start + 8);
            // Buffers must be non-decreasing and non-overlapping inside the body; ordinal holds
            // the end of the previous buffer.
            if (offset < ordinal || length < 0 || offset > extent.Body - length) {
                throw new InvalidDataException("IPC buffer lies outside its body or overlaps another buffer.");
            }
            ordinal = offset + length;
            ranges[index] = new FeatherBufferRange(extent.BodyOffset + offset, length);
        }
        FeatherNode[] levels = new FeatherNode[nodes.Count];
        int[] roots = new int[fields.Length];
        int node = 0;
        int buffer = 0;
        int variable = 0;
        for (int index = 0; index < fields.Length; ++index) {
            // roots[i] records the node index where top-level field i's subtree begins.
            roots[index] = node;
            ReadField(fields[index], rows, ref node, ref buffer, ref variable);
        }
        if (node != nodes.Count || buffer != ranges.Length || variable != variadic.Count) {
            throw new InvalidDataException("IPC field nodes or buffers disagree with the schema.");
        }
        return new FeatherBlock { Rows = rows, Extent = extent, Compression = codec, Buffers = ranges,
                                  Nodes = levels, Roots = roots };

        // Consumes one node and its buffers, then recurses into children. expected is the length
        // the parent requires, or null when unconstrained. For a struct of two Int32 children at 5
        // rows, it uses node 0 with 1 buffer, then nodes 1 and 2 with 2 buffers each, all of
        // length 5.
        void ReadField(FeatherField field, long? expected, ref int node, ref int buffer, ref int variable) {
            if (node >= nodes.Count) {
                throw new InvalidDataException("Missing IPC field node.");
            }
            int entry = nodes.At(node);
            long length = fb.Int64(entry);
            long nulls = fb.Int64(entry + 8);
            if (length < 0 || nulls < 0 || nulls > length || expected is not null && length != expected) {
                throw new InvalidDataException("Invalid IPC field node length or null count.");
            }
            // FeatherNode stores lengths as int, so larger nodes cannot be represented.
            if (length > int.MaxValue) {
                throw new NotSupportedException("IPC field node exceeds the Arrow .NET array length limit.");
            }
            IArrowType storage = field.Field.DataType is ExtensionType extension
                ? extension.StorageType
                : field.Field.DataType;
            // Under stored version 3 a union carries an extra leading buffer, which is skipped;
            // that buffer can only be accepted when the node has no nulls.
            if (storage is UnionType && version == 3) {
                if (nulls > 0) {
                    throw new NotSupportedException("IPC V4 union with top-level nulls.");
                }
                ++buffer;
            }
            // Buffer counts per type: validity plus offsets and data for variable-width types make
            // 3, and view types take 2 plus the next variadic count, for example 3 extra data
            // buffers giving 5.
            int required = storage.TypeId switch {
                ArrowTypeId.Null or ArrowTypeId.RunEndEncoded => 0,
                ArrowTypeId.Struct or ArrowTypeId.FixedSizeList => 1,
                ArrowTypeId.Union => ((UnionType)storage).Mode == UnionMode.Dense ? 2 : 1,
                ArrowTypeId.String or ArrowTypeId.Binary or ArrowTypeId.ListView or ArrowTypeId.LargeBinary or
                ArrowTypeId.LargeString or ArrowTypeId.LargeListView => 3,
                ArrowTypeId.BinaryView or ArrowTypeId.StringView => variable < variadic.Count
                    ? VariadicCount(fb.Int64(variadic.At(variable++))) : throw new InvalidDataException("Missing variadic buffer count."),
                _ => 2,
            };
            // A Null node must be entirely null, and a run-end encoded node must report no nulls.
            if (required < 0 || required > ranges.Length - buffer ||
                storage.TypeId == ArrowTypeId.Null && nulls != length ||
                storage.TypeId == ArrowTypeId.RunEndEncoded && nulls != 0) {
                throw new InvalidDataException("Invalid IPC buffer count or field validity.");
            }
            levels[node++] = new FeatherNode((int)length, (int)nulls, buffer, required);
            buffer += required;

            // Children are walked only for fields without a dictionary ID.
            if (field.DictionaryId is null) {
                // Struct and sparse union children share the parent length, dense union children
                // are unconstrained, and a fixed-size list of size 3 at length 4 requires children
                // of length 12.
                long? childExpected = storage switch {
                    StructType => length,
                    UnionType { Mode: UnionMode.Dense } => null,
                    UnionType => length,
                    FixedSizeListType fixedSize => checked(length * fixedSize.ListSize),
                    _ => null,
                };
                foreach (FeatherField child in field.Children) {
                    ReadField(child, childExpected, ref node, ref buffer, ref variable);
                }
            }
        }
    }

    /// <summary>
    /// Adds the two fixed view buffers to the declared count, rejecting counts whose total would
    /// not fit in an int.
    /// </summary>
    private static int VariadicCount(long count) {
        if (count < 0 || count > int.MaxValue - 2) {
            throw new InvalidDataException("Invalid variadic IPC buffer count.");
        }
        return 2 + (int)count;
    }
}
