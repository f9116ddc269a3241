/*
 * Collects values from a parsed R object graph into Apache Arrow builders and then turns them into
 * one Arrow array. The public constructor builds a tree of buffers that mirrors the Arrow type,
 * with one child per struct or union field and one child for a list's element type. AppendAsync
 * walks an R node as its column plan directs and adds one entry at this level per call, recursing
 * into children as needed. BuildAsync then turns the tree into arrays from the bottom up. At every
 * sixteenth nesting level, append and build force an asynchronous yield so that deep trees cannot
 * exhaust the stack.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using System.Collections.Immutable;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class RArrayBuffer
{
    /// <summary>
    /// Validity bits used only when building struct, list and fixed-size-list arrays; scalar
    /// builders track their own nulls.
    /// </summary>
    private readonly ArrowBuffer.BitmapBuilder _validity = new(64);
    /// <summary>
    /// For lists, this holds cumulative end offsets into the child. For unions, it holds each
    /// entry's position inside its branch child.
    /// </summary>
    private readonly ArrowBuffer.Builder<int>? _offsets = new(8);
    /// <summary>
    /// Per-entry branch index for dense unions.
    /// </summary>
    private readonly ArrowBuffer.Builder<byte>? _types = new(8);
    private readonly IArrowType _type;
    /// <summary>
    /// Nesting level below the root buffer; every multiple of 16 triggers a stack-bounding yield.
    /// </summary>
    private readonly int _depth;
    private readonly Int32Array.Builder? _integers;
    private readonly Int64Array.Builder? _longs;
    private readonly DoubleArray.Builder? _reals;
    private readonly UInt8Array.Builder? _raw;
    private readonly BooleanArray.Builder? _logical;
    private readonly StringArray.Builder? _text;
    private readonly BinaryArray.Builder? _binary;
    private readonly RArrayBuffer[] _children;
    /// <summary>
    /// Shared by every WordAsync call this buffer makes.
    /// </summary>
    private readonly RNumericCursor _cursor = new();
    private int _length;

    internal int Length => _length;
    /// <summary>
    /// Running size estimate. Nested appends compare it against MaximumWorkingBytes, and parents
    /// recompute it from their children's totals.
    /// </summary>
    internal long Bytes { get; private set; }

    /// <summary>
    /// Builds the child tree with an explicit stack instead of recursion, so very deep Arrow types
    /// do not overflow the call stack.
    /// </summary>
    internal RArrayBuffer(IArrowType type, int capacity)
        : this(type, capacity, 0)
    {
        if (_children.Length == 0) return;

        Stack<(RArrayBuffer Buffer, int Capacity)> pending = [];
        pending.Push((this, capacity));

        while (pending.TryPop(out var item))
        {
            var parent = item.Buffer;
            for (var field = 0; field < parent._children.Length; field++)
            {
                var elementType = parent._type switch
                {
                    StructType value => value.Fields[field].DataType,
                    UnionType value => value.Fields[field].DataType,
                    ListType value => value.ValueDataType,
                    FixedSizeListType value => value.ValueDataType,
                    _ => throw new InvalidOperationException("Unexpected R nested builder type.")
                };
                // A fixed-size list stores ListSize child values per entry, so the child's
                // reservation is multiplied. For example, capacity 100 with ListSize 3 reserves
                // 300. An overflowing product throws.
                var childCapacity = checked(item.Capacity * (parent._type is FixedSizeListType fixedList ? fixedList.ListSize : 1));
                var child = new RArrayBuffer(elementType, childCapacity, parent._depth + 1);
                parent._children[field] = child;
                if (child._children.Length != 0) pending.Push((child, childCapacity));
            }
        }
    }

    /// <summary>
    /// Creates only the builder that matches the type id. Date32 and Dictionary codes share the
    /// Int32 builder, and Timestamp and Duration share the Int64 builder. Child slots are left
    /// empty for the public constructor to fill.
    /// </summary>
    private RArrayBuffer(IArrowType type, int capacity, int depth)
    {
        _type = type;
        _depth = depth;
        switch (type.TypeId)
        {
            case ArrowTypeId.Int32:
            case ArrowTypeId.Date32:
            case ArrowTypeId.Dictionary:
                _integers = new Int32Array.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.Int64:
            case ArrowTypeId.Timestamp:
            case ArrowTypeId.Duration:
                _longs = new Int64Array.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.Double:
                _reals = new DoubleArray.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.UInt8:
                _raw = new UInt8Array.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.Boolean:
                _logical = new BooleanArray.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.String:
                _text = new StringArray.Builder().Reserve(capacity);
                break;
            case ArrowTypeId.Binary:
                _binary = new BinaryArray.Builder().Reserve(capacity);
                break;
        }
        _children = type switch
        {
            StructType value => new RArrayBuffer[value.Fields.Count],
            UnionType value => new RArrayBuffer[value.Fields.Count],
            ListType or FixedSizeListType => new RArrayBuffer[1],
            _ => []
        };
        _validity.Reserve(capacity);
        // Arrow list offsets have one more entry than the list has rows and start at zero, so the
        // leading 0 is appended up front.
        if (type is ListType)
        {
            _offsets!.Reserve(capacity + 1);
            _offsets.Append(0);
        }
        if (type is UnionType)
        {
            _offsets!.Reserve(capacity);
            _types!.Reserve(capacity);
        }
    }

    /// <summary>
    /// Appends a null entry and keeps nested children aligned with this level. A list repeats its
    /// current end offset, so the null entry spans no child values. A struct adds a null to every
    /// field. A fixed-size list adds ListSize nulls to its child, because its entries must keep
    /// that fixed width.
    /// </summary>
    internal void Null()
    {
        _length++;
        Bytes++;
        _validity.Append(false);
        switch (_type.TypeId)
        {
            case ArrowTypeId.Boolean: _logical!.AppendNull(); break;
            case ArrowTypeId.UInt8: _raw!.AppendNull(); break;
            case ArrowTypeId.Int32:
            case ArrowTypeId.Date32:
            case ArrowTypeId.Dictionary:
                _integers!.AppendNull(); break;
            case ArrowTypeId.Int64:
            case ArrowTypeId.Timestamp:
            case ArrowTypeId.Duration:
                _longs!.AppendNull(); break;
            case ArrowTypeId.Double: _reals!.AppendNull(); break;
            case ArrowTypeId.String: _text!.AppendNull(); break;
            case ArrowTypeId.Binary: _binary!.AppendNull(); break;
            case ArrowTypeId.List: _offsets!.Append(_children[0].Length); break;
            case ArrowTypeId.Struct:
                foreach (var child in _children) child.Null();
                break;
            case ArrowTypeId.FixedSizeList:
                for (var index = 0; index < ((FixedSizeListType)_type).ListSize; index++)
                    _children[0].Null();
                break;
        }
    }

    /// <summary>
    /// Appends an integer-like value. When this buffer holds 32-bit values, the checked narrowing
    /// throws OverflowException for values outside the Int32 range.
    /// </summary>
    internal void Integer(long value)
    {
        _length++;
        Bytes += 8;
        if (_integers is not null) _integers.Append(checked((int)value));
        else _longs!.Append(value);
    }

    /// <summary>
    /// Reinterprets the raw 64-bit word as an IEEE double rather than converting it numerically.
    /// </summary>
    private void Real(long bits)
    {
        _length++;
        Bytes += 8;
        _reals!.Append(BitConverter.Int64BitsToDouble(bits));
    }

    /// <summary>
    /// Routes through the yielding variant at depths 16, 32 and so on; all other depths call the
    /// core directly.
    /// </summary>
    internal ValueTask AppendAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long row, CancellationToken token)
        => _depth != 0 && (_depth & 15) == 0 ? AppendWithStackBoundaryAsync(data, accessor, plan, node, row, token) : AppendCoreAsync(data, accessor, plan, node, row, token);

    private async ValueTask AppendWithStackBoundaryAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long row, CancellationToken token)
    {
        // ForceYielding makes the await always complete asynchronously, so the core runs on a
        // fresh stack. Yielding again afterwards does the same for the awaiting parent's
        // continuation.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        await AppendCoreAsync(data, accessor, plan, node, row, token).ConfigureAwait(false);
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
    }

    /// <summary>
    /// Appends one entry for the given row, choosing the path by plan kind: frame, matrix, list or
    /// union, text, complex, or a scalar read from a single word.
    /// </summary>
    private async ValueTask AppendCoreAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long row, CancellationToken token)
    {
        var wrapperDepth = 0;
        // Follows ALTREP wrappers whose second child is a LIST, stepping to that list's second
        // child. The loop stops at any other ALTREP, such as a sequence, and throws once
        // MaximumDepth wrappers have been followed.
        while (node.Type == RSexpTypes.ALTREP)
        {
            if (wrapperDepth == data.Options.MaximumDepth)
                throw new InvalidDataException("ALTREP wrapper traversal exceeds the depth limit.");
            var data2 = data.Index.Get(data.Index.Resolve(data.Index.Edge(node.Children, 1)));
            if (data2.Type != RSexpTypes.LIST) break;
            node = data.Index.Get(data.Index.Resolve(data.Index.Edge(data2.Children, 1)));
            wrapperDepth++;
        }
        if (plan.Kind == RColumnKind.Null)
        {
            Null();
            return;
        }
        // Each frame column is appended at the same row into its matching child before this level
        // counts the entry.
        if (plan.Kind == RColumnKind.Frame)
        {
            for (var index = 0; index < _children.Length; index++)
            {
                var child = data.Index.Get(data.Index.Resolve(data.Index.Edge(node.Children, index)));
                await _children[index].AppendAsync(data, accessor, plan.Children[index], child, row, token).ConfigureAwait(false);
            }
            _length++;
            _validity.Append(true);
            // Children's Bytes are already cumulative, so the total is recomputed as one byte per
            // entry plus the sum of the children, rather than incremented.
            Bytes = _length;
            foreach (var child in _children) Bytes = checked(Bytes + child.Bytes);
            return;
        }
        if (plan.Kind == RColumnKind.Matrix)
        {
            var length = node.Length;
            if (node.Type == RSexpTypes.ALTREP)
            {
                var sequence = data.Sequence(node);
                length = sequence.Length;
            }
            // R matrices are column-major, so the row count equals the length divided by the
            // product of the dimensions after the first. That row count becomes the stride. For
            // example, a 3x2 matrix of length 6 gives stride 6/2 = 3, and row 1 reads elements 1
            // and 4.
            await MatrixAsync(data, accessor, plan, node, row, 1, length / Product(plan.Dimensions, 1), token).ConfigureAwait(false);
            return;
        }
        if (plan.Kind is RColumnKind.List or RColumnKind.Union)
        {
            // Each row selects one list element through the node's child edges.
            var ordinal = data.Index.Resolve(data.Index.Edge(node.Children, row));
            var element = data.Index.Get(ordinal);
            // The plan mode picks which per-row variant table supplies the branch index.
            var variants = plan.Mode switch
            {
                RInterpretation.Semantic => node.SemanticVariants,
                RInterpretation.Native => node.NativeVariants,
                RInterpretation.TemporalOnly => node.TemporalVariants,
                RInterpretation.FactorsOnly => node.FactorVariants,
                _ => node.RawVariants
            };
            // A plan with no children always uses branch 0.
            var branch = plan.Children.Length == 0 ? 0 : (int)data.Index.Edge(variants, row);
            var list = this;
            // A union records the branch and the entry's position in that branch child. It then
            // appends into that child, which is itself a list buffer. The five bytes cover the
            // type byte and the 32-bit offset.
            if (plan.Kind == RColumnKind.Union)
            {
                _types!.Append((byte)branch);
                _offsets!.Append(_children[branch].Length);
                list = _children[branch];
                _length++;
                Bytes += 5;
            }
            // A NIL element becomes a null entry in the target list.
            if (element.Type is RSexpTypes.NIL or RSexpTypes.NILVALUE_SXP)
                list.Null();
            else
            {
                var child = plan.Children[branch];
                var depth = 0;
                while (element.Type == RSexpTypes.ALTREP)
                {
                    if (depth == data.Options.MaximumDepth)
                        throw new InvalidDataException("ALTREP list traversal exceeds the depth limit.");
                    var data2 = data.Index.Get(data.Index.Resolve(data.Index.Edge(element.Children, 1)));
                    if (data2.Type != RSexpTypes.LIST) break;
                    ordinal = data.Index.Resolve(data.Index.Edge(data2.Children, 1));
                    element = data.Index.Get(ordinal);
                    depth++;
                }
                // An element that is still ALTREP after unwrapping is a sequence, so its length
                // comes from the sequence description.
                var count = element.Length;
                if (element.Type == RSexpTypes.ALTREP)
                {
                    var sequence = data.Sequence(element);
                    count = sequence.Length;
                }
                // A data-frame element contributes one item per frame row. A matrix element
                // contributes one item per matrix row, computed as in the frame-level matrix path.
                if (child.Kind == RColumnKind.Frame) count = data.Frames[data.FrameIndexes[ordinal]].Rows;
                else if (child.Kind == RColumnKind.Matrix) count /= Product(child.Dimensions, 1);
                for (long item = 0; item < count; item++)
                {
                    await list._children[0].AppendAsync(data, accessor, child, element, item, token).ConfigureAwait(false);
                    // Cancellation and the working-byte limit are checked on items 0, 1024, 2048
                    // and so on, not on every item.
                    if ((item & 1023) == 0)
                    {
                        token.ThrowIfCancellationRequested();
                        if (list._children[0].Bytes > data.Options.MaximumWorkingBytes) throw new InvalidDataException("A nested R value exceeds MaximumWorkingBytes.");
                    }
                }
                list._length++;
                list._validity.Append(true);
                list._offsets!.Append(list._children[0].Length);
                // Estimates five bytes per list entry on top of the element bytes.
                list.Bytes = list._children[0].Bytes + list._length * 5L;
            }
            // The union total is recomputed from its branch children plus five bytes per entry.
            if (plan.Kind == RColumnKind.Union)
            {
                Bytes = 5L * _length;
                foreach (var child in _children) Bytes += child.Bytes;
            }
            return;
        }
        if (plan.Kind == RColumnKind.Text)
        {
            // The flag asks for text when the target is a String array and for raw bytes when it
            // is Binary. A null result means a missing string.
            var value = await accessor.TextBytesAsync(data.Index.Edge(node.Children, row), _type.TypeId == ArrowTypeId.String, token).ConfigureAwait(false);
            if (value is null) Null();
            else
            {
                if (_text is not null) _text.Append(value.Value.Span);
                else _binary!.Append(value.Value.Span);
                _length++;
                // Counts the payload plus five bytes for offset and validity.
                Bytes += value.Value.Length + 5;
            }
            return;
        }
        if (plan.Kind == RColumnKind.Complex)
        {
            // Word 0 holds the real part and word 1 the imaginary part of the same row.
            var realBits = await accessor.WordAsync(node, row, 0, token, _cursor).ConfigureAwait(false);
            var imaginaryBits = await accessor.WordAsync(node, row, 1, token, _cursor).ConfigureAwait(false);
            Component(_children[0], realBits, plan.Mode);
            Component(_children[1], imaginaryBits, plan.Mode);
            _length++;
            _validity.Append(true);
            // Two bytes of validity plus two 8-byte doubles.
            Bytes += 2 + 8 + 8;
            return;
        }
        long bits;
        var storageType = node.Type;
        // An ALTREP node here is a sequence, so the value is computed rather than read. For
        // example, First 5, Increment 2 and row 3 give 11. Integer storage narrows with overflow
        // checking, and real storage keeps the double's bit pattern.
        if (node.Type == RSexpTypes.ALTREP)
        {
            var sequence = data.Sequence(node);
            storageType = sequence.StorageType;
            var value = sequence.First + sequence.Increment * row;
            bits = storageType == RSexpTypes.INTSXP ?
                checked((int)value) : BitConverter.DoubleToInt64Bits(value);
        }
        else bits = await accessor.WordAsync(node, row, 0, token, _cursor).ConfigureAwait(false);
        // The missing-value test is skipped for computed sequences, for raw vectors and in Raw
        // mode; in Raw mode, sentinel bit patterns are kept as values.
        if (node.Type != RSexpTypes.ALTREP && plan.Mode != RInterpretation.Raw && node.Type != RSexpTypes.RAWSXP
            && RAccessor.IsMissing(node.Type, bits))
        {
            Null();
            return;
        }
        switch (plan.Kind)
        {
            case RColumnKind.Integer:
                // Integer storage yields a word that fits in 32 bits, so the cast keeps the
                // original value.
                Integer((int)bits);
                break;
            case RColumnKind.Factor:
                // R factor codes start at 1, while Arrow dictionary indices start at 0; for
                // example, code 3 becomes index 2.
                Integer(checked((int)bits - 1));
                break;
            case RColumnKind.Logical:
                // Any nonzero word is true; missing values were already diverted to Null.
                _logical!.Append(bits != 0); _length++; Bytes++;
                break;
            case RColumnKind.Real:
                Real(bits);
                break;
            case RColumnKind.Raw:
                _raw!.Append((byte)bits); _length++; Bytes++;
                break;
            case RColumnKind.Date:
            case RColumnKind.Timestamp:
            case RColumnKind.Duration:
            {
                // Integer-stored temporal values are read as ints and others as doubles before
                // RDataset.Temporal converts them to the stored unit.
                var value = storageType == RSexpTypes.INTSXP ? (int)bits : BitConverter.Int64BitsToDouble(bits);
                Integer(RDataset.Temporal(value, plan, out _));
                break;
            }
            default:
                // Plan kinds not handled above fail with the plan's recorded issue when there is
                // one.
                throw new NotSupportedException(plan.Issue ?? "Unresolved R column.");
        }
    }

    /// <summary>
    /// Multiplies the dimensions from start onward with overflow checking; for example, [3,4,5]
    /// from index 1 gives 20.
    /// </summary>
    private static long Product(int[] dimensions, int start)
    {
        long value = 1;
        for (var index = start; index < dimensions.Length; index++) value = checked(value * dimensions[index]);
        return value;
    }

    private ValueTask MatrixAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long offset, int dimension, long stride, CancellationToken token)
        => _depth != 0 && (_depth & 15) == 0 ? MatrixWithStackBoundaryAsync(data, accessor, plan, node, offset, dimension, stride, token) : MatrixCoreAsync(data, accessor, plan, node, offset, dimension, stride, token);

    private async ValueTask MatrixWithStackBoundaryAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long offset, int dimension, long stride, CancellationToken token)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        await MatrixCoreAsync(data, accessor, plan, node, offset, dimension, stride, token).ConfigureAwait(false);
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
    }

    /// <summary>
    /// Builds one level of nested fixed-size lists per matrix dimension after the first. At each
    /// level, index i adds i times the stride to the offset, and the stride is multiplied by that
    /// dimension's size. Once every dimension is consumed, the computed offset names one element,
    /// which is appended with the element plan.
    /// </summary>
    private async ValueTask MatrixCoreAsync(RDataset data, RAccessor accessor, RColumnPlan plan, RNode node, long offset, int dimension, long stride, CancellationToken token)
    {
        if (dimension == plan.Dimensions.Length)
        {
            await AppendAsync(data, accessor, plan.Children[0], node, offset, token).ConfigureAwait(false);
            return;
        }
        var count = plan.Dimensions[dimension];
        for (var index = 0; index < count; index++)
            await _children[0].MatrixAsync(data, accessor, plan, node, offset + index * (long)stride, dimension + 1, checked(stride * count), token).ConfigureAwait(false);
        _length++;
        _validity.Append(true);
        // One byte per entry plus the child's cumulative bytes.
        Bytes = _children[0].Bytes + _length;
    }

    /// <summary>
    /// Tests each complex component for a missing real value on its own, unless the mode is Raw.
    /// </summary>
    private static void Component(RArrayBuffer buffer, long bits, RInterpretation mode)
    {
        if (mode != RInterpretation.Raw && RAccessor.IsMissing(RSexpTypes.REALSXP, bits)) buffer.Null();
        else buffer.Real(bits);
    }

    /// <summary>
    /// Applies the same depth-based yielding as AppendAsync. The wrapper flag is set when the
    /// parent is a union.
    /// </summary>
    internal ValueTask<IArrowArray> BuildAsync(RDataset data, RAccessor accessor, RColumnPlan? plan, MemoryAllocator allocator, CancellationToken token, bool wrapper = false)
        => _depth != 0 && (_depth & 15) == 0 ? BuildWithStackBoundaryAsync(data, accessor, plan, allocator, token, wrapper) : BuildCoreAsync(data, accessor, plan, allocator, token, wrapper);

    private async ValueTask<IArrowArray> BuildWithStackBoundaryAsync(RDataset data, RAccessor accessor, RColumnPlan? plan, MemoryAllocator allocator, CancellationToken token, bool wrapper)
    {
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        var result = await BuildCoreAsync(data, accessor, plan, allocator, token, wrapper).ConfigureAwait(false);
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        return result;
    }

    /// <summary>
    /// Scalar types build straight from their builders. Date, timestamp, duration and dictionary
    /// arrays are assembled from built integer arrays. Nested types build their children first and
    /// then their own buffers.
    /// </summary>
    private async ValueTask<IArrowArray> BuildCoreAsync(RDataset data, RAccessor accessor, RColumnPlan? plan, MemoryAllocator allocator, CancellationToken token, bool wrapper)
    {
        switch (_type.TypeId)
        {
            case ArrowTypeId.Int32:
                return _integers!.Build(allocator);
            case ArrowTypeId.Int64:
                return _longs!.Build(allocator);
            case ArrowTypeId.Double:
                return _reals!.Build(allocator);
            case ArrowTypeId.Boolean:
                return _logical!.Build(allocator);
            case ArrowTypeId.UInt8:
                return _raw!.Build(allocator);
            case ArrowTypeId.String:
                return _text!.Build(allocator);
            case ArrowTypeId.Binary:
                return _binary!.Build(allocator);
            case ArrowTypeId.Null:
                return new NullArray(_length);
            case ArrowTypeId.Date32:
            {
                using var values = _integers!.Build(allocator);
                // Retain keeps the value and null buffers valid after the using block disposes the
                // intermediate Int32Array.
                return new Date32Array(values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0);
            }
            case ArrowTypeId.Timestamp:
            case ArrowTypeId.Duration:
            {
                using var values = _longs!.Build(allocator);
                if (_type is TimestampType timestamp)
                    return new TimestampArray(timestamp, values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(),
                        values.Length, values.NullCount, 0);
                var duration = (DurationType)_type;
                return new DurationArray(duration, values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(),
                    values.Length, values.NullCount, 0);
            }
            case ArrowTypeId.Dictionary:
            {
                // Factor levels come from the accessor and pair with the 0-based codes built here.
                var levels = await accessor.RetainFactorLevelsAsync(plan!, allocator, token).ConfigureAwait(false);
                IArrowArray? codes = null;
                try
                {
                    codes = _integers!.Build(allocator);
                    return new DictionaryArray((DictionaryType)_type, codes, levels);
                }
                catch
                {
                    // On failure, both the codes and the retained levels are disposed before
                    // rethrowing.
                    codes?.Dispose();
                    levels.Dispose();
                    throw;
                }
            }
            default:
            {
                var children = new IArrowArray[_children.Length];
                var validity = default(ArrowBuffer);
                var offsets = default(ArrowBuffer);
                var types = default(ArrowBuffer);
                try
                {
                    for (var index = 0; index < children.Length; index++)
                    {
                        // Non-matrix plans hand each child its own sub-plan. An index past the
                        // last sub-plan reuses the last one, and a plan with no children passes
                        // null.
                        var childPlan = plan;
                        if (plan is not null && plan.Kind != RColumnKind.Matrix)
                            childPlan = plan.Children.Length == 0 ? null : plan.Children[Math.Min(index, plan.Children.Length - 1)];
                        // A list-typed buffer whose plan is not a list or union passes the same
                        // plan down unchanged.
                        if (_type is ListType && plan is not null)
                            switch (plan.Kind)
                            {
                                case RColumnKind.List:
                                case RColumnKind.Union:
                                    break;
                                default:
                                    childPlan = plan;
                                    break;
                            }
                        // Children of a union receive their branch plan whole, so each branch list
                        // passes it on to its element buffer, as in AppendCoreAsync.
                        if (wrapper) childPlan = plan;
                        // For matrix plans, the element plan is used once the child's Arrow type
                        // matches the element type; earlier dimension levels keep the matrix plan.
                        if (plan?.Kind == RColumnKind.Matrix && _children[index]._type.TypeId == plan.Children[0].Type.TypeId)
                            childPlan = plan.Children[0];
                        children[index] = await _children[index].BuildAsync(data, accessor, childPlan, allocator, token, _type is UnionType).ConfigureAwait(false);
                    }
                    // Dense unions carry no validity bitmap; nulls live inside the branch
                    // children.
                    if (_type is UnionType)
                    {
                        types = _types!.Build(allocator);
                        offsets = _offsets!.Build(allocator);
                        return new DenseUnionArray(_type, _length, children, types, offsets, 0);
                    }
                    validity = _validity.Build(allocator);
                    if (_type is ListType) offsets = _offsets!.Build(allocator);
                    return _type switch
                    {
                        StructType => new StructArray(_type, _length, children, validity, _validity.UnsetBitCount),
                        ListType => new ListArray(_type, _length, offsets, children[0], validity, _validity.UnsetBitCount),
                        FixedSizeListType => new FixedSizeListArray(_type, _length, children[0], validity, _validity.UnsetBitCount),
                        _ => throw new NotSupportedException("Unresolved R nested array type.")
                    };
                }
                catch
                {
                    // On any failure, every buffer and child built so far is disposed before
                    // rethrowing.
                    validity.Dispose();
                    offsets.Dispose();
                    types.Dispose();
                    foreach (var child in children) child?.Dispose();
                    throw;
                }
            }
        }
    }
}
