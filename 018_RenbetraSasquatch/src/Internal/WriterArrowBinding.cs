/*
 * Rebuilds Arrow schemas and rewraps record batch columns so written data carries the types of a
 * target schema. DistinctDictionaryFields uses HasDictionary to skip the work, then CloneType and
 * WithChildren rebuild every nested type so that each dictionary-encoded position gets its own new
 * DictionaryType. Bind pairs each input column with the schema field at the same position and
 * recursively builds ArrayData typed by that field while passing the input buffers through Retain.
 * An optional remap callback takes over dictionary-typed fields.
 */
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal static class WriterArrowBinding
{
    internal static Schema DistinctDictionaryFields(Schema schema)
    {
        // When no field contains a dictionary at any depth, the same schema instance is returned.
        if (!schema.FieldsList.Any(static field => HasDictionary(field.DataType))) return schema;
        return new Schema(schema.FieldsList.Select(CloneField), schema.Metadata);
    }

    /// <summary>
    /// Recurses through extension storage and every child field, so a dictionary inside a list of
    /// structs still counts.
    /// </summary>
    internal static bool HasDictionary(this IArrowType type) => type switch
    {
        DictionaryType => true,
        ExtensionType extension when HasDictionary(extension.StorageType) => true,
        NestedType nested => nested.Fields.Any(static field => HasDictionary(field.DataType)),
        _ => false,
    };

    private static Field CloneField(Field field) =>
        new(field.Name, CloneType(field.DataType), field.IsNullable, field.Metadata);

    /// <summary>
    /// Leaf types and extensions without dictionaries are reused; a dictionary of dictionaries or
    /// an extension hiding a dictionary throws instead of being rebuilt.
    /// </summary>
    private static IArrowType CloneType(IArrowType type) => type switch
    {
        DictionaryType { ValueType: DictionaryType } =>
            throw new NotSupportedException("An IPC field can declare only one dictionary encoding."),
        DictionaryType dictionary =>
            new DictionaryType(dictionary.IndexType, CloneType(dictionary.ValueType), dictionary.Ordered),
        ExtensionType extension when HasDictionary(extension.StorageType) =>
            throw new NotSupportedException("Supply the Arrow storage type and extension metadata for extensions that contain dictionary storage."),
        ExtensionType => type,
        NestedType nested => WithChildren(nested, nested.Fields.Select(CloneField).ToArray()),
        _ => type,
    };

    /// <summary>
    /// Keeps each type's own parameters (KeySorted, ListSize, TypeIds, Mode) and replaces only the
    /// children; list and map types use the first child and run-end encoded uses two.
    /// </summary>
    internal static NestedType WithChildren(this NestedType type, Field[] children) => type switch
    {
        MapType map => new MapType(children[0], map.KeySorted),
        ListType => new ListType(children[0]),
        LargeListType => new LargeListType(children[0]),
        ListViewType => new ListViewType(children[0]),
        LargeListViewType => new LargeListViewType(children[0]),
        FixedSizeListType fixedSize => new FixedSizeListType(children[0], fixedSize.ListSize),
        StructType => new StructType(children),
        UnionType union => new UnionType(children, union.TypeIds, union.Mode),
        RunEndEncodedType => new RunEndEncodedType(children[0], children[1]),
        _ => throw new NotSupportedException($"Unsupported nested Arrow IPC type '{type.Name}'."),
    };

    /// <summary>
    /// Precondition: schema has a field for every input column, matched by position.
    /// </summary>
    internal static RecordBatch Bind(
        RecordBatch input,
        Schema schema,
        CancellationToken token,
        Func<Field, ArrayData, CancellationToken, ArrayData>? remap = null)
    {
        var arrays = new IArrowArray[input.ColumnCount];
        try
        {
            for (int index = 0; index < arrays.Length; index++)
            {
                Field field = schema.FieldsList[index];
                ArrayData data = input.Column(index).Data;
                // A column longer than the batch is trimmed, e.g. 10 rows in an 8-row batch
                // becomes rows 0 to 7, so every array matches the batch length.
                if (data.Length > input.Length) data = data.Slice(0, input.Length);
                ArrayData bound = BindField(field, data, token, remap);
                // The bound data is not yet in arrays, so it is disposed here because the outer
                // cleanup would miss it.
                try { arrays[index] = ArrowArrayFactory.BuildArray(bound); }
                catch { bound.Dispose(); throw; }
            }
            return new RecordBatch(schema, arrays, input.Length);
        }
        catch
        {
            foreach (IArrowArray? array in arrays) array?.Dispose();
            throw;
        }
    }

    private static ArrayData BindField(
        Field field,
        ArrayData data,
        CancellationToken token,
        Func<Field, ArrayData, CancellationToken, ArrayData>? remap)
    {
        // With a remap callback, a dictionary-typed field is handed over whole and the callback's
        // result is returned unchanged.
        if (field.DataType is DictionaryType && remap is not null) return remap(field, data, token);
        var children = new ArrayData[data.Children?.Length ?? 0];
        var buffers = new ArrowBuffer[data.Buffers.Length];
        ArrayData? dictionary = null;
        try
        {
            if (children.Length > 0)
            {
                // Child types come from the schema, with an extension unwrapped to its storage
                // type.
                var nested = (NestedType)(field.DataType is ExtensionType extension ? extension.StorageType : field.DataType);
                for (int index = 0; index < children.Length; index++)
                {
                    children[index] = BindField(nested.Fields[index], data.Children![index], token, remap);
                }
            }
            if (data.Dictionary is not null && field.DataType is DictionaryType dictionaryType)
            {
                // Dictionary values are rebound without the remap, and only when the schema field
                // itself is dictionary-typed.
                dictionary = BindField(new Field(string.Empty, dictionaryType.ValueType, true), data.Dictionary, token, null);
            }
            for (int index = 0; index < buffers.Length; index++) buffers[index] = data.Buffers[index].Retain();
            // The type comes from the schema field; length, null count and offset come from the
            // input.
            return new ArrayData(field.DataType, data.Length, data.NullCount, data.Offset, buffers, children, dictionary);
        }
        catch
        {
            dictionary?.Dispose();
            foreach (ArrayData? child in children) child?.Dispose();
            foreach (ArrowBuffer buffer in buffers) buffer.Dispose();
            throw;
        }
    }
}
