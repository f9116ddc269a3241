/*
 * Swaps every dictionary-encoded field for its index type, down through nested and extension
 * types, so dictionary arrays can be joined as plain index arrays. A second pass puts the original
 * types and dictionaries back. The constructor builds this stripped storage type once. Transform
 * walks the same tree either way, and a callback decides what happens at each dictionary node.
 * Concatenate strips each piece, joins the indices, and then restores the joined result. Every
 * ArrayData that Transform returns holds its own retained buffers, so the caller must dispose it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class FeatherDictionaryStorage
{
    private readonly Field _field;
    private readonly FeatherDictionaryStorage[] _children;
    private readonly IArrowType _storage;
    private readonly FeatherDictionaryStorage? _extensionStorage;

    internal FeatherDictionaryStorage(Field field)
    {
        _field = field;
        // An extension whose storage holds a dictionary is handled by an inner instance built on
        // the storage type, and this node takes over the inner stripped type.
        if (field.DataType is ExtensionType extension && extension.StorageType.HasDictionary())
        {
            _extensionStorage = new FeatherDictionaryStorage(new Field(
                field.Name,
                extension.StorageType,
                field.IsNullable,
                null));
            _storage = _extensionStorage._storage;
            _children = [];
        }
        else if (field.DataType is NestedType nested && nested.HasDictionary())
        {
            // Each child is stripped recursively, and the nested type is rebuilt from the
            // children's stripped types, keeping each child's name, nullability and metadata.
            _children = nested.Fields.Select(child => new FeatherDictionaryStorage(child)).ToArray();
            var fields = _children.Select(child =>
                new Field(child._field.Name, child._storage, child._field.IsNullable, child._field.Metadata)).ToArray();
            _storage = nested.WithChildren(fields);
        }
        else
        {
            _children = [];
            // A dictionary leaf is stored as its index type, and any other leaf keeps its own
            // type.
            _storage = field.DataType is DictionaryType dictionary ? dictionary.IndexType : field.DataType;
        }
    }

    /// <summary>
    /// With restore false it produces stripped arrays, and with restore true it rebuilds arrays of
    /// the original types; dictionary nodes are handed to the callback.
    /// </summary>
    internal ArrayData Transform(ArrayData data, bool restore,
        Func<Field, ArrayData, ArrayData> dictionary)
    {
        if (_extensionStorage is not null)
        {
            if (!restore)
                return _extensionStorage.Transform(data, false, dictionary);
            using ArrayData storage = _extensionStorage.Transform(data, true, dictionary);
            // The inner result is disposed by the using, so its buffers, children and dictionary
            // are retained before they are rewrapped under the extension type.
            return new ArrayData(_field.DataType, storage.Length, storage.NullCount, storage.Offset,
                storage.Buffers.Select(buffer => buffer.Retain()).ToArray(),
                storage.Children?.Select(child => child.Retain()).ToArray(),
                storage.Dictionary?.Retain());
        }
        if (_field.DataType is DictionaryType)
            return dictionary(_field, data);
        if (_children.Length == 0)
            return data.Retain();

        var children = new ArrayData[_children.Length];
        try
        {
            for (int index = 0; index < children.Length; index++)
                children[index] = _children[index].Transform(data.Children[index], restore, dictionary);
            return new ArrayData(restore ? _field.DataType : _storage, data.Length,
                data.NullCount, data.Offset,
                data.Buffers.Select(buffer => buffer.Retain()).ToArray(), children);
        }
        catch
        {
            // Slots not built yet are null, so only the children already transformed are released.
            foreach (ArrayData? child in children)
                child?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The pieces must be non-empty and share the type of the first piece.
    /// </summary>
    internal static ArrayData Concatenate(IReadOnlyList<ArrayData> pieces, FeatherDictionaryJoin join)
    {
        ArrayData first = pieces[0];
        if (!first.DataType.HasDictionary())
            return join.Join(pieces);

        var storage = new FeatherDictionaryStorage(new Field("", first.DataType, true));
        // Keys are compared by reference; the same storage tree yields the same Field instances on
        // both passes, so each lookup during restore finds its entry.
        var dictionaries = new Dictionary<Field, ArrayData>(ReferenceEqualityComparer.Instance);
        var indices = new ArrayData[pieces.Count];
        try
        {
            for (int index = 0; index < pieces.Count; index++)
                indices[index] = storage.Transform(pieces[index], false, (field, data) =>
                {
                    // TryAdd keeps the dictionary from the earliest piece for each field, and
                    // later pieces do not replace it.
                    dictionaries.TryAdd(field, data.Dictionary!);
                    // Stripping keeps the index buffers under the index type and attaches no
                    // dictionary.
                    return WithDomain(((DictionaryType)field.DataType).IndexType, data, null);
                });

            ArrayData joined = join.Join(indices);
            try
            {
                // Restoring attaches the dictionary recorded for each field to the joined indices.
                return storage.Transform(joined, true, (field, data) => WithDomain(field.DataType,
                    data, dictionaries[field]));
            }
            finally
            {
                joined?.Dispose();
            }
        }
        finally
        {
            foreach (ArrayData? data in indices)
                data?.Dispose();
        }
    }

    /// <summary>
    /// Copies the index layout, retains its buffers, drops any children, and attaches a retained
    /// dictionary only when values is given.
    /// </summary>
    internal static ArrayData WithDomain(IArrowType type, ArrayData indices, ArrayData? values) =>
        new(type, indices.Length, indices.NullCount, indices.Offset,
            indices.Buffers.Select(buffer => buffer.Retain()).ToArray(), null, values?.Retain());
}
