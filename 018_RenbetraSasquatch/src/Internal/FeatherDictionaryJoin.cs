/*
 * Concatenates a list of Arrow array pieces of one type into a single ArrayData. It handles the
 * layouts for which the generic ArrayDataConcatenator is not used here: dense unions, binary and
 * string views, list views, extension types, sorted maps and nested types containing any of these.
 * Dictionary arrays are handed to FeatherDictionaryStorage. Join dispatches on the type and
 * recurses through ChildParts and Ranges, which collect child arrays and call back into Join. For
 * nested types, affected children are swapped for UInt64 row references, and RowReferences
 * rebuilds them after the generic concatenator joins the parent. Every call draws on one shared
 * byte budget and one cancellation token, so the budget given to the constructor bounds the whole
 * join tree.
 */
namespace Renbetra.Sasquatch.Internal;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

/// <summary>
/// One instance serves a whole join tree: the nested helper classes charge the same budget and
/// re-enter Join for child arrays.
/// </summary>
internal sealed class FeatherDictionaryJoin(
  long available,
  MemoryAllocator allocator,
  CancellationToken token)
{
#region FIELDS

private MemoryAllocator _allocator = allocator;

private CancellationToken _token = token;

/// <summary>
/// Bytes of working memory still allowed; only Charge lowers it and nothing refills it, so it also
/// bounds the recursive joins of children.
/// </summary>
private long _remaining = available;

#endregion
#region PROPERTIES

private MemoryAllocator Allocator => _allocator;

#endregion
#region METHODS

/// <summary>
/// Expects at least one piece, each of the first piece's type; the result is a new reference the
/// caller must dispose, even when a single piece is just retained.
/// </summary>
internal ArrayData Join(IReadOnlyList<ArrayData> pieces)
{
    _token.ThrowIfCancellationRequested();

    var first = pieces[0];
    if (pieces.Count == 1)
    {
        // A single piece needs no copying; Retain gives the caller its own reference to the same
        // data.
        return first.Retain();
    }

    var length = pieces.Sum(part => part.Length);
    var type = first.DataType;
    if (type is DictionaryType)
    {
        return FeatherDictionaryStorage.Concatenate(pieces, this);
    }

    if (type.TypeId is ArrowTypeId.Null)
    {
        // A Null array has no buffers and every row is null, so the null count equals the length.
        return new ArrayData(type, length, length, 0, Array.Empty<ArrowBuffer>());
    }

    if (type is UnionType { Mode: UnionMode.Dense } union)
    {
        return JoinUnion(union, pieces, length);
    }

    if (type.TypeId is ArrowTypeId.BinaryView or ArrowTypeId.StringView)
    {
        return JoinViews(type, pieces, length);
    }

    if (type.TypeId is ArrowTypeId.ListView or ArrowTypeId.LargeListView)
    {
        return JoinListViews(type, pieces, length);
    }

    if (type is ExtensionType extension)
    {
        // The pieces are viewed as their storage type without taking references and joined as
        // storage, then given the extension type again; Retype takes its own references before the
        // using disposes the storage result.
        var stored = pieces
            .Select(part => Borrow(extension.StorageType, part, part.Children))
            .ToArray();
        using var joined = Join(stored);
        return Retype(type, joined);
    }

    // Only nested types with an affected descendant go through JoinNested; other nested types and
    // all remaining flat types use the generic concatenator.
    if (type is NestedType nested && NeedsJoin(type))
    {
        return JoinNested(nested, pieces);
    }

    return ArrayDataConcatenator.Concatenate(pieces, _allocator);
}

/// <summary>
/// True for each type Join handles itself, and for a nested type when any field, at any depth, is
/// such a type.
/// </summary>
private static Boolean NeedsJoin(IArrowType type)
{
    if (type.TypeId is ArrowTypeId.Null or ArrowTypeId.BinaryView
        or ArrowTypeId.StringView or ArrowTypeId.ListView or ArrowTypeId.LargeListView
        || type is ExtensionType or MapType { KeySorted: true }
        or UnionType { Mode: UnionMode.Dense }
    )
    {
        return true;
    }

    return type is NestedType nested && nested.Fields.Any(field => NeedsJoin(field.DataType));
}

/// <summary>
/// Dense union rows are (type id, offset) pairs into per-type children. Each piece's child arrays
/// are appended whole, and each row's offset moves by where its child starts in the joined child.
/// Example: if piece A's child 0 has 5 rows and is registered first, a piece B row at offset 2 of
/// its child 0 becomes 5 + 2 = 7.
/// </summary>
private ArrayData JoinUnion(UnionType type, IReadOnlyList<ArrayData> pieces, Int32 length)
{
    Charge(checked(10L * length + 96L * type.Fields.Count));
    var types = new ArrowBuffer.Builder<Byte>(length);
    var offsets = new ArrowBuffer.Builder<Int32>(length);
    var children = new ChildParts[type.Fields.Count];
    // Maps a union type id, which Arrow keeps within 0..127, to its child position, since type ids
    // need not equal positions.
    Span<Int32> entries = stackalloc Int32[128];
    for (var index = 0; index < children.Length; index++)
    {
        // The first piece's children serve only as prototypes for an empty child when no row uses
        // that type.
        children[index] = new ChildParts(this, pieces[0].Children[index]);
        entries[type.TypeIds[index]] = index;
    }

    foreach (var part in pieces)
    {
        for (var row = 0; row < part.Length; row++)
        {
            Check(row);
            var offset = part.Offset + row;
            var typeId = part.Buffers[0].Span[offset];
            var entry = entries[typeId];
            var childOffset = BinaryPrimitives.ReadInt32LittleEndian(
              part.Buffers[1].Span.Slice(offset * 4));
            types.Append(typeId);
            // Start registers a child on the first row that uses it, so children appear in the
            // joined child in order of first use.
            offsets.Append(checked(children[entry].Start(part.Children[entry])
              + childOffset));
        }
    }

    var buffers = new ArrowBuffer[2];
    var childData = new ArrayData[children.Length];
    try
    {
        buffers[0] = types.Build(_allocator);
        buffers[1] = offsets.Build(_allocator);
        for (var index = 0; index < childData.Length; index++)
        {
            childData[index] = children[index].Finish();
        }

        // Dense unions have no validity bitmap, so the null count is 0.
        return new ArrayData(type, length, 0, 0, buffers, childData);
    }
    catch
    {
        // Releases whatever was built, including already joined children, before rethrowing.
        Release(buffers, childData);
        throw;
    }
}

/// <summary>
/// List views give each row a start and a size into a shared child, so the pieces' children are
/// appended whole and only starts move; sizes are copied unchanged.
/// </summary>
private ArrayData JoinListViews(IArrowType type, IReadOnlyList<ArrayData> pieces,
  Int32 length)
{
    var offsetWidth = type.TypeId is ArrowTypeId.LargeListView ? 8 : 4;
    Charge(checked((4L * offsetWidth + 1L) * length));
    var offsets = new ArrowBuffer.Builder<Byte>(checked(length * offsetWidth));
    var sizes = new ArrowBuffer.Builder<Byte>(checked(length * offsetWidth));
    var validity = new ArrowBuffer.BitmapBuilder(length);
    var child = new ChildParts(this, pieces[0].Children[0]);
    var nulls = 0;
    // Each value is written as 64-bit little-endian and only its first offsetWidth bytes are
    // appended, which for 32-bit list views are its low four bytes.
    Span<Byte> raw = stackalloc Byte[8];
    foreach (var part in pieces)
    {
        // Start of this piece's child within the joined child; every valid row's start is shifted
        // by it.
        var offset = child.Start(part.Children[0]);
        for (var row = 0; row < part.Length; row++)
        {
            Check(row);
            var sourceRow = part.Offset + row;
            var valid = FeatherArrayValidation.Valid(part.Buffers[0], sourceRow);
            validity.Append(valid);
            var start = 0L;
            var size = 0L;
            if (valid)
            {
                start = checked(offset + FeatherArrayValidation
                  .Offset(part.Buffers[1].Span, sourceRow, offsetWidth));
                size = FeatherArrayValidation.Offset(part.Buffers[2].Span, sourceRow,
                  offsetWidth);
            }
            else
            {
                // Null rows get start 0 and size 0 whatever the source holds.
                nulls++;
            }

            BinaryPrimitives.WriteInt64LittleEndian(raw, start);
            offsets.Append(raw[..offsetWidth]);
            BinaryPrimitives.WriteInt64LittleEndian(raw, size);
            sizes.Append(raw[..offsetWidth]);
        }
    }

    var buffers = new ArrowBuffer[3];
    var children = new ArrayData[1];
    try
    {
        // No bitmap is built when no row is null.
        buffers[0] = nulls == 0 ? ArrowBuffer.Empty : validity.Build(_allocator);
        buffers[1] = offsets.Build(_allocator);
        buffers[2] = sizes.Build(_allocator);
        children[0] = child.Finish();
        return new ArrayData(type, length, nulls, 0, buffers, children);
    }
    catch
    {
        Release(buffers, children);
        throw;
    }
}

/// <summary>
/// Each view is 16 bytes: a 4-byte length, then either inline bytes (length up to 12) or a buffer
/// index at byte 8 and an offset at byte 12 into a data buffer. Data buffers are kept whole, so
/// only the buffer index is rewritten.
/// </summary>
private ArrayData JoinViews(IArrowType type, IReadOnlyList<ArrayData> pieces, Int32 length)
{
    Charge(checked(34L * length));
    var views = new ArrowBuffer.Builder<Byte>(checked(length * 16));
    var validity = new ArrowBuffer.BitmapBuilder(length);
    // Slots 0 and 1 are the validity and views buffers, filled at the end; data buffers follow
    // from slot 2.
    var buffers = new List<ArrowBuffer> { ArrowBuffer.Empty, ArrowBuffer.Empty };
    // Keyed by the buffer's memory, so a data buffer seen in several rows or pieces is retained
    // and charged once.
    var retained = new Dictionary<ReadOnlyMemory<Byte>, Int32>();
    var nulls = 0;
    try
    {
        Span<Byte> view = stackalloc Byte[16];
        foreach (var part in pieces)
        {
            for (var row = 0; row < part.Length; row++)
            {
                Check(row);
                var offset = part.Offset + row;
                var valid = FeatherArrayValidation.Valid(part.Buffers[0], offset);
                validity.Append(valid);
                if (!valid)
                {
                    nulls++;
                    // A null row's view is zeroed so nothing from the previous row carries over.
                    view.Clear();
                }
                else
                {
                    part.Buffers[1].Span.Slice(offset * 16, 16).CopyTo(view);
                    if (BinaryPrimitives.ReadInt32LittleEndian(view) > 12)
                    {
                        var source = BinaryPrimitives.ReadInt32LittleEndian(view
                          .Slice(8));
                        // A piece's data buffers start at its slot 2, after validity and views.
                        var buffer = part.Buffers[source + 2];
                        if (!retained.TryGetValue(buffer.Memory, out var destination))
                        {
                            Charge(96);
                            // Example: the first long value takes index 0; a value from another
                            // piece's distinct buffer takes index 1, and its view's index changes
                            // from 0 to 1.
                            destination = buffers.Count - 2;
                            retained.Add(buffer.Memory, destination);
                            buffers.Add(buffer.Retain());
                        }

                        BinaryPrimitives.WriteInt32LittleEndian(view.Slice(8),
                          destination);
                    }
                }

                views.Append(view);
            }
        }

        buffers[0] = nulls == 0 ? ArrowBuffer.Empty : validity.Build(_allocator);
        buffers[1] = views.Build(_allocator);
        return new ArrayData(type, length, nulls, 0, buffers.ToArray());
    }
    catch
    {
        // Disposes the retained data buffers and any buffer already built.
        foreach (var buffer in buffers)
        {
            buffer.Dispose();
        }

        throw;
    }
}

/// <summary>
/// Fields needing a join become non-nullable UInt64 row-reference fields, so the generic
/// concatenator can join the parent's own buffers and carry the references; each referenced child
/// is then rebuilt from those rows. A sorted map is treated as a list of its entries field.
/// </summary>
private ArrayData JoinNested(NestedType type, IReadOnlyList<ArrayData> pieces)
{
    var fields = type.Fields.ToArray();
    var references = new RowReferences?[fields.Length];
    for (var index = 0; index < fields.Length; index++)
    {
        if (!NeedsJoin(fields[index].DataType))
        {
            continue;
        }

        references[index] = new RowReferences(this, pieces[0].Children[index]);
        fields[index] = new Field(fields[index].Name, UInt64Type.Default, false);
    }

    var logicalType = type is MapType
      ? new ListType(fields[0])
      : WriterArrowBinding.WithChildren(type, fields);
    var eligible = new ArrayData[pieces.Count];
    try
    {
        for (var part = 0; part < eligible.Length; part++)
        {
            var source = pieces[part];
            // Cloned so swapping in encoded children leaves the source piece untouched.
            var children = (ArrayData[])source.Children.Clone();
            for (var index = 0; index < children.Length; index++)
            {
                var reference = references[index];
                if (reference is not null)
                {
                    children[index] = reference.Encode(children[index]);
                }
            }

            // Borrowed views share the piece's buffers and are not disposed here.
            eligible[part] = Borrow(logicalType, source, children);
        }

        // Its reference children list the kept rows in joined order; Decode turns them back into
        // real child rows.
        using var joined = ArrayDataConcatenator.Concatenate(eligible, _allocator);
        var decoded = new ArrayData[fields.Length];
        var buffers = Array.Empty<ArrowBuffer>();
        try
        {
            for (var index = 0; index < decoded.Length; index++)
            {
                decoded[index] = references[index]?.Decode(joined.Children[index])
                  ?? joined.Children[index].Retain();
            }

            // Retained because the using disposes joined on return.
            buffers = joined.Buffers.Select(buffer => buffer.Retain()).ToArray();
            return new ArrayData(type, joined.Length, joined.NullCount,
              joined.Offset, buffers, decoded);
        }
        catch
        {
            Release(buffers, decoded);
            throw;
        }
    }
    finally
    {
        // Disposes the encoded reference arrays on every path.
        foreach (var reference in references)
        {
            reference?.Dispose();
        }
    }
}

/// <summary>
/// Wraps data's buffers and dictionary without Retain, so the result must not be disposed and must
/// not outlive data.
/// </summary>
private static ArrayData Borrow(IArrowType type, ArrayData data, ArrayData[] children)
{
    return new ArrayData(type, data.Length, data.NullCount, data.Offset, data.Buffers,
      children, data.Dictionary);
}

/// <summary>
/// Retains every buffer, child and dictionary, so the result stays valid after data is disposed.
/// </summary>
private static ArrayData Retype(IArrowType type, ArrayData data)
{
    return new ArrayData(type, data.Length, data.NullCount, data.Offset,
      data.Buffers.Select(b => b.Retain()).ToArray(),
      data.Children?.Select(child => child.Retain()).ToArray(),
      data.Dictionary?.Retain());
}

private static void Release(ArrowBuffer[] buffers, ArrayData[] children)
{
    foreach (var buffer in buffers)
    {
        buffer.Dispose();
    }

    foreach (var child in children)
    {
        child?.Dispose();
    }
}

/// <summary>
/// Polls cancellation at rows 0, 4096, 8192 and so on, rather than on every row.
/// </summary>
private void Check(Int32 row)
{
    if ((row & 4095) == 0)
    {
        _token.ThrowIfCancellationRequested();
    }
}

/// <summary>
/// Example: with 100 bytes left, Charge(96) leaves 4 and a further Charge(96) throws; a refused
/// charge leaves the budget unchanged.
/// </summary>
private void Charge(Int64 bytes)
{
    if (bytes > _remaining)
    {
        throw new InvalidDataException(
          "Joining Feather dictionary levels exceeds MaximumWorkingBytes.");
    }

    _remaining -= bytes;
}

#endregion

/// <summary>
/// Encodes child arrays as UInt64 row references and decodes joined references back into real rows;
/// sources are numbered in order of first Encode.
/// </summary>
private sealed class RowReferences(FeatherDictionaryJoin owner, ArrayData prototype):
  IDisposable
{
#region FIELDS

private FeatherDictionaryJoin _owner = owner;

private ArrayData _prototype = prototype;

/// <summary>
/// Keyed by object identity, so an array shared by pieces is encoded once and keeps one source
/// number.
/// </summary>
private readonly Dictionary<ArrayData, ArrayData> _encoded = new(
  ReferenceEqualityComparer.Instance);

private readonly List<ArrayData> _sources = [];

#endregion
#region METHODS

internal ArrayData Encode(ArrayData source)
{
    if (_encoded.TryGetValue(source, out var encoded))
    {
        return encoded;
    }

    _owner.Charge(128 + 24L * source.Length);
    // Example: the third distinct source (number 2) encodes row 5 as (2 << 32) | 5. Rows count
    // from 0 of the source's logical view, matching Slice in Ranges.
    var high = (UInt64)_sources.Count << 32;
    var builder = new ArrowBuffer.Builder<UInt64>(source.Length);
    for (var index = 0; index < source.Length; index++)
    {
        _owner.Check(index);
        builder.Append(high | (UInt32)index);
    }

    // No validity buffer, matching the non-nullable field.
    var result = new ArrayData(UInt64Type.Default, source.Length, 0, 0,
      [ArrowBuffer.Empty, builder.Build(_owner.Allocator)]);
    _encoded.Add(source, result);
    _sources.Add(source);
    return result;
}

/// <summary>
/// Reads the references in joined order from data's offset and feeds Ranges, which merges
/// consecutive rows of one source into slices for the owner to join.
/// </summary>
internal ArrayData Decode(ArrayData data)
{
    var ranges = new Ranges(_owner, _prototype);
    var values = MemoryMarshal.Cast<Byte, UInt64>(data.Buffers[1].Span)
      .Slice(data.Offset, data.Length);
    for (var index = 0; index < values.Length; index++)
    {
        _owner.Check(index);
        var value = values[index];
        ranges.Append(_sources[(Int32)(value >> 32)], (Int32)(UInt32)value);
    }

    return ranges.Finish();
}

/// <summary>
/// Disposes only the encoded arrays; the sources belong to the pieces.
/// </summary>
public void Dispose()
{
    foreach (var child in _encoded.Values)
    {
        child.Dispose();
    }
}

#endregion
}

/// <summary>
/// Collects the distinct child arrays of a union or list view and gives each one's start row in the
/// joined child. Example: children of 5 and 3 rows get starts 0 and 5, total 8.
/// </summary>
private sealed class ChildParts(FeatherDictionaryJoin owner, ArrayData prototype)
{
#region FIELDS

private FeatherDictionaryJoin _owner = owner;

private ArrayData _prototype = prototype;

private readonly Dictionary<ArrayData, Int32> _starts = new(
  ReferenceEqualityComparer.Instance);

private readonly List<ArrayData> _parts = [];

private Int32 _length;

#endregion
#region METHODS

internal Int32 Start(ArrayData data)
{
    // A child already registered returns its first start, so a shared child is appended once.
    if (_starts.TryGetValue(data, out var start))
    {
        return start;
    }

    _owner.Charge(96);
    start = _length;
    // checked throws if the joined child would exceed Int32 rows.
    _length = checked(start + data.Length);
    _parts.Add(data);
    _starts.Add(data, start);
    return start;
}

/// <summary>
/// With no registered parts, a zero-length slice of the prototype keeps the child type; otherwise
/// the parts are joined recursively on the same budget.
/// </summary>
internal ArrayData Finish()
{
    return _parts.Count == 0
      ? _prototype.Slice(0, 0).Retain()
      : _owner.Join(_parts);
}

#endregion
}

/// <summary>
/// Turns (source, row) references into as few slices as possible. Example: (S,4), (S,5), (S,6),
/// (T,0) yield S from row 4 for 3 rows and T from row 0 for 1 row.
/// </summary>
private sealed class Ranges(FeatherDictionaryJoin owner, ArrayData prototype)
{
#region FIELDS

private FeatherDictionaryJoin _owner = owner;

private ArrayData _prototype = prototype;

private readonly List<ArrayData> _parts = [];

private ArrayData? _current;

private Int32 _start;

private Int32 _count;

#endregion
#region METHODS

internal void Append(ArrayData source, Int32 row)
{
    // A new run starts when the source changes or the row does not directly follow the current
    // run.
    if (!ReferenceEquals(source, _current) || row != _start + _count)
    {
        Flush();
        _current = source;
        _start = row;
    }

    _count++;
}

internal ArrayData Finish()
{
    Flush();
    return _parts.Count == 0
      ? _prototype.Slice(0, 0).Retain()
      : _owner.Join(_parts);
}

private void Flush()
{
    // Nothing is pending on the first Append or right after a Flush.
    if (_count == 0)
    {
        return;
    }

    _owner.Charge(96);
    _parts.Add(_current!.Slice(_start, _count));
    _count = 0;
}

#endregion
}
}
