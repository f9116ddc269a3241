/*
 * Parses the schema table of an Arrow IPC flatbuffer into Arrow .NET fields and a Schema, keeping
 * for each field its child layout and dictionary ID. The constructor checks endianness and feature
 * flags, then ReadFields walks the field tree depth first. For each field it calls ReadType for
 * the type union and ReadMetadata for key-value pairs, with Integer, Decimal and Unit reading the
 * typed sub-tables. Every field and metadata entry is charged against the shared budget. Each
 * dictionary-encoded field records its value layout in Dictionaries under its ID, so that a
 * repeated ID can be checked for agreement.
 */
using System.Buffers;

using Apache.Arrow;
using Apache.Arrow.Scalars;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed record FeatherField(
    Field Field,
    FeatherField[] Children,
    long? DictionaryId)
{
    /// <summary>
    /// Two layouts match only when the dictionary IDs are equal, WriterSchemaValidation.SameField
    /// accepts the fields, and every child matches recursively in the same position.
    /// </summary>
    internal bool SameLayout(
        FeatherField other)
    {
        if (DictionaryId != other.DictionaryId
            || !WriterSchemaValidation.SameField(
                Field, other.Field, true)
            || Children.Length != other.Children.Length)
            return false;
        for (int i = 0; i < Children.Length; i++)
            if (!Children[i].SameLayout(other.Children[i]))
                return false;
        return true;
    }
}

internal sealed partial class FeatherSchema
{
    /// <summary>
    /// Maps a dictionary ID to the nameless, nullable value field that it decodes to; entries are
    /// added while fields are read.
    /// </summary>
    internal Dictionary<long, FeatherField> Dictionaries { get; } = [];

    internal FeatherField[] Fields { get; }

    internal Schema Schema { get; }

    internal FeatherSchema(
        FeatherFlatBuffer fb,
        int table,
        FeatherReaderOptions options,
        FeatherMetadataBudget budget)
    {
        // Slot 0 holds the schema's endianness, where 0 is little-endian; the running process must
        // also be little-endian.
        if (fb.Short(table, 0, 0) is not 0 || !BitConverter.IsLittleEndian)
            throw new NotSupportedException(
                "Big-endian IPC value buffers are unsupported.");
        FeatherFlatBuffer.Vector features = fb.Items(table, 3, 8);
        for (int i = 0; i < features.Count; i++)
        {
            // Each required feature must be 0, 1 or 2, and any other value throws rather than
            // being ignored.
            long feature = fb.Int64(features.At(i));
            if (feature is < 0 or > 2)
                throw new NotSupportedException(
                    "Unknown required Arrow IPC schema feature.");
        }
        // Top-level fields start at depth 1 and are read from slot 1, while slot 2 holds the
        // schema-level metadata.
        Fields = ReadFields(
            fb,
            table,
            1,
            1,
            options.MaximumNestingDepth,
            budget);
        Schema = new(
            [.. Fields.Select(value => value.Field)],
            ReadMetadata(fb, table, 2, budget));
    }

    FeatherField[] ReadFields(
        FeatherFlatBuffer fb,
        int table,
        int slot,
        int depth,
        int maximum,
        FeatherMetadataBudget budget)
    {
        FeatherFlatBuffer.Vector vector = fb.Items(table, slot, 4);
        // Depth is tested only when the vector is non-empty, so leaf fields never trip it; with a
        // maximum of 1, top-level fields pass but any child field throws.
        if (vector.Count is not 0 && depth > maximum)
            throw new InvalidDataException(
                "Arrow schema exceeds MaximumNestingDepth.");
        // Each field costs a flat 192 bytes of budget before its name or metadata is charged, so
        // 10 sibling fields charge 1,920.
        budget.Charge(checked(192L * vector.Count));
        FeatherField[] result = new FeatherField[vector.Count];
        for (int i = 0; i < result.Length; i++)
        {
            int field = fb.Indirect(vector.At(i)),
                child = fb.Table(field, 4, false);
            // Children are read first because ReadType needs their fields to build list, struct,
            // map and similar types.
            FeatherField[] children = ReadFields(
                fb, field, 5, depth + 1, maximum, budget);
            IArrowType type = ReadType(fb, field, children, budget);
            Dictionary<string, string>? meta = ReadMetadata(
                fb, field, 6, budget);
            // An extension type replaces the storage type only when the metadata names a
            // registered definition and that definition accepts the storage type and metadata;
            // otherwise the plain type is kept.
            if (meta?.TryGetValue("ARROW:extension:name",
                    out string? extension) is true
                && ExtensionTypeRegistry.Default.TryGetDefinition(
                    extension, out ExtensionDefinition? definition)
                && definition.TryCreateType(
                    type,
                    meta.GetValueOrDefault("ARROW:extension:metadata"),
                    out ExtensionType? extended))
                type = extended;
            long? dictionaryId = null;
            if (child is not 0)
            {
                // A non-zero dictionary kind throws, and the ID, index type and ordered flag are
                // read from the dictionary table.
                if (fb.Short(child, 3, 0) is not 0)
                    throw new NotSupportedException(
                        "Unknown IPC dictionary kind.");
                dictionaryId = fb.Long(child, 0);
                // The value field keeps the decoded type, which may be an extension type, and a
                // repeated ID is accepted only if its layout matches the first one recorded.
                FeatherField value = new(
                    new("", type, true),
                    children,
                    null);
                if (!Dictionaries.TryAdd(dictionaryId.Value, value)
                    && !Dictionaries[dictionaryId.Value].SameLayout(value))
                    throw new InvalidDataException(
                        "Conflicting value types for an IPC dictionary ID.");
                int indexType = fb.Table(child, 1, false);
                type = new DictionaryType(
                    indexType is 0 ? Int32Type.Default : Integer(fb, indexType),
                    type,
                    fb.Byte(child, 2) is not 0);
            }
            // A missing name becomes empty, and the field's nullability is read from slot 1.
            string name = fb.String(field, 0, budget) ?? "";
            result[i] = new(
                new(name, type, fb.Byte(field, 1) is not 0, meta),
                children,
                dictionaryId);
        }
        return result;
    }

    static Dictionary<string, string>? ReadMetadata(
        FeatherFlatBuffer fb,
        int table,
        int slot,
        FeatherMetadataBudget budget)
    {
        FeatherFlatBuffer.Vector vector = fb.Items(table, slot, 4);
        // An empty vector gives null rather than an empty dictionary.
        if (vector.Count is 0) return null;
        // Each entry costs 96 bytes of budget, in addition to whatever String charges for its
        // text.
        budget.Charge(checked(96L * vector.Count));
        Dictionary<string, string> result = new(
            vector.Count,
            StringComparer.Ordinal);
        for (int i = 0; i < vector.Count; i++)
        {
            int item = fb.Indirect(vector.At(i));
            // A key is required and a missing value becomes empty. Keys compare ordinally, so a
            // repeated key throws instead of overwriting the first.
            string key = fb.String(item, 0, budget)
                ?? throw new InvalidDataException("Missing Arrow metadata key."),
                value = fb.String(item, 1, budget) ?? "";
            if (!result.TryAdd(key, value))
                throw new NotSupportedException(
                    "Duplicate Arrow metadata keys cannot be represented "
                    + "by a .NET Schema.");
        }
        return result;
    }

    static IArrowType Integer(
        FeatherFlatBuffer fb,
        int table)
    {
        int width = fb.Int(table, 0, 0),
            sign = fb.Byte(table, 1);
        // Width and sign (1 signed, 0 unsigned) must form one of the eight integer types; a width
        // of 24, for example, throws.
        return (width, sign) switch
        {
            (8, 1) => Int8Type.Default,
            (8, 0) => UInt8Type.Default,
            (16, 1) => Int16Type.Default,
            (16, 0) => UInt16Type.Default,
            (32, 1) => Int32Type.Default,
            (32, 0) => UInt32Type.Default,
            (64, 1) => Int64Type.Default,
            (64, 0) => UInt64Type.Default,
            _ => throw new InvalidDataException(
                "Invalid IPC integer width or sign.")
        };
    }

    static IArrowType ReadType(
        FeatherFlatBuffer fb,
        int field,
        FeatherField[] children,
        FeatherMetadataBudget budget)
    {
        // The type sub-table is read as required because most kinds take their parameters from it;
        // times pair seconds and milliseconds with 32 bits, and microseconds and nanoseconds with
        // 64.
        int kind = fb.Byte(field, 2),
            type = fb.Table(field, 3, true);
        // Child counts follow the kind: list-like kinds and map need one, run-end encoded needs
        // two, struct and union take any number, and all others take none.
        int expected = kind switch
        {
            12 or 16 or 17 or 21 or 25 or 26 => 1,
            22 => 2,
            13 or 14 => children.Length,
            _ => 0
        };
        if (children.Length != expected)
            throw new InvalidDataException(
                "IPC type has an incorrect number of children.");
        Field[] fields = [.. children.Select(child => child.Field)];
        // Kinds follow the Arrow IPC type union numbering. When a guard fails, such as a negative
        // fixed size or a map entry that is not a non-nullable two-field struct with a
        // non-nullable key, the kind falls to the last arm and throws InvalidDataException. Kinds
        // above 26 throw NotSupportedException instead.
        return kind switch
        {
            1 => NullType.Default,
            2 => Integer(fb, type),
            3 => fb.Short(type, 0, 0) switch
            {
                0 => HalfFloatType.Default,
                1 => FloatType.Default,
                2 => DoubleType.Default,
                _ => throw new InvalidDataException(
                    "Invalid floating point precision.")
            },
            4 => BinaryType.Default,
            5 => StringType.Default,
            6 => BooleanType.Default,
            7 => Decimal(
                fb.Int(type, 0, 0),
                fb.Int(type, 1, 0),
                fb.Int(type, 2, 128)),
            8 => fb.Short(type, 0, 1) switch
            {
                0 => Date32Type.Default,
                1 => Date64Type.Default,
                _ => throw new InvalidDataException("Invalid date unit.")
            },
            9 => (fb.Int(type, 1, 32), fb.Short(type, 0, 1)) switch
            {
                (32, 0) => TimeType.Second,
                (32, 1) => TimeType.Millisecond,
                (64, 2) => TimeType.Microsecond,
                (64, 3) => TimeType.Nanosecond,
                _ => throw new InvalidDataException("Invalid time width or unit.")
            },
            10 => new TimestampType(
                Unit(fb.Short(type, 0, 0)), fb.String(type, 1, budget)),
            11 when fb.Short(type, 0, 0) is >= 0 and <= 2 =>
                IntervalType.FromIntervalUnit(
                    (IntervalUnit)fb.Short(type, 0, 0)),
            12 => new ListType(fields[0]),
            13 => new StructType(fields),
            14 => Union(fb, type, fields),
            15 when fb.Int(type, 0, 0) >= 0 =>
                new FixedSizeBinaryType(fb.Int(type, 0, 0)),
            16 when fb.Int(type, 0, 0) >= 0 =>
                new FixedSizeListType(fields[0], fb.Int(type, 0, 0)),
            17 when fields[0].DataType is StructType value
                && value.Fields is { Count: 2 }
                && !fields[0].IsNullable
                && !value.Fields[0].IsNullable =>
                    new MapType(fields[0], fb.Byte(type, 0) is not 0),
            18 => DurationType.FromTimeUnit(Unit(fb.Short(type, 0, 1))),
            19 => LargeBinaryType.Default,
            20 => LargeStringType.Default,
            21 => new LargeListType(fields[0]),
            22 when fields[0].DataType.TypeId
                    is ArrowTypeId.Int16 or ArrowTypeId.Int32 or ArrowTypeId.Int64
                && !fields[0].IsNullable =>
                    new RunEndEncodedType(fields[0], fields[1]),
            23 => BinaryViewType.Default,
            24 => StringViewType.Default,
            25 => new ListViewType(fields[0]),
            26 => new LargeListViewType(fields[0]),
            var value when value > 26 =>
                throw new NotSupportedException(
                    $"Unsupported IPC type {value}."),
            _ => throw new InvalidDataException($"Invalid IPC type {kind}.")
        };
    }

    /// <summary>
    /// Values 0 to 3 map to Second through Nanosecond, and anything else throws.
    /// </summary>
    static TimeUnit Unit(
        int unit)
        => unit is >= 0 and <= 3
            ? (TimeUnit)unit
            : throw new InvalidDataException("Invalid temporal unit.");

    /// <summary>
    /// Precision must be positive and fit the width, so precision 10 throws at width 32 but gives
    /// Decimal64 at width 64; scale is passed through as read.
    /// </summary>
    static IArrowType Decimal(
        int precision,
        int scale,
        int width)
        => (width, precision) switch
        {
            (32, > 0 and <= 9) => new Decimal32Type(precision, scale),
            (64, > 0 and <= 18) => new Decimal64Type(precision, scale),
            (128, > 0 and <= 38) => new Decimal128Type(precision, scale),
            (256, > 0 and <= 76) => new Decimal256Type(precision, scale),
            _ => throw new InvalidDataException(
                "Invalid IPC decimal width or precision.")
        };
}
