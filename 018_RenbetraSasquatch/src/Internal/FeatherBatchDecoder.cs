/*
 * Turns the buffers of one Arrow IPC record block, read from a random-access source, into Arrow
 * arrays for a chosen set of root columns, under a byte budget. ReadAsync walks each chosen
 * column's node tree through ReadNodeAsync. That method reads every buffer through
 * ReadBufferAsync, recurses into child nodes and takes dictionary values from a per-instance cache
 * filled by ReadDictionaryAsync. Before decompression, FeatherCodecFrames parses the LZ4 or
 * Zstandard frame header and rejects lengths that disagree with the IPC prefix, and block or
 * window sizes beyond the remaining budget. The counters _live and _dictionaryBytes and the shared
 * _prefix buffer are mutable instance state, so calls on one decoder must not overlap.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Compression;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Decodes one validated random-access block at a time.</summary>
internal sealed class FeatherBatchDecoder : IDisposable
{
  private ISasDataSource _source;
  private FeatherIndex _index;
  private int _maximumBytes;
  private MemoryAllocator _allocator;
  private readonly Dictionary<long, ArrayData> _dictionaries;
  private readonly HashSet<long> _loading;
  /// <summary>
  /// Reused 8-byte scratch for each compressed buffer's length prefix.
  /// </summary>
  private readonly byte[] _prefix;
  private ICompressionCodec? _lz4;
  private ICompressionCodec? _zstd;
  /// <summary>
  /// Bytes held by cached dictionaries; persists across batches and is folded into _live at the
  /// start of each ReadAsync.
  /// </summary>
  private long _dictionaryBytes;
  /// <summary>
  /// Bytes charged against _maximumBytes during the current batch, including cached dictionary
  /// bytes.
  /// </summary>
  private long _live;

  /// <summary>Creates a reusable peak-memory scope.</summary>
  public FeatherBatchDecoder(ISasDataSource source, FeatherIndex index, int maximum, MemoryAllocator? allocator)
  {
    _source = source;
    _index = index;
    _maximumBytes = maximum;
    // The null-forgiving operator only silences the warning; a null allocator is kept and selects
    // the native-buffer path in Allocate and the lower charge in ReadBufferAsync.
    _allocator = allocator!;
    _dictionaries = new Dictionary<long, ArrayData>();
    _loading = new HashSet<long>();
    _prefix = new byte[8];
  }

  /// <summary>
  /// Starting _live at _dictionaryBytes charges cached dictionaries against the budget, while the
  /// returned Cost subtracts them, so it counts only bytes newly held by this batch. Dictionaries
  /// loaded during the call also move into _dictionaryBytes and are excluded. Each entry in
  /// selected indexes both block.Roots and the layout fields.
  /// </summary>
  internal async ValueTask<(IArrowArray[] Columns, long Cost)> ReadAsync(
    FeatherBlock block, int[] selected, CancellationToken token)
  {
    _live = _dictionaryBytes;
    IArrowArray[] columns = new IArrowArray[selected.Length];
    try
    {
      for (int i = 0; i < selected.Length; ++i)
      {
        int b = selected[i];
        (ArrayData data, _) = await ReadNodeAsync(
          block, block.Roots[b], _index.Layout.Fields[b], token).ConfigureAwait(false);
        // If building fails, the ArrayData not yet owned by an array is disposed here; arrays
        // already built are disposed by the outer catch.
        try { columns[i] = ArrowArrayFactory.BuildArray(data); }
        catch
        {
          data.Dispose();
          throw;
        }
      }
      return (columns, _live - _dictionaryBytes);
    }
    catch
    {
      foreach (IArrowArray column in columns) { column?.Dispose(); }
      throw;
    }
  }

  /// <summary>
  /// Nodes are laid out depth-first, each followed by its children's subtrees, so the returned Next
  /// is the index just past this subtree, where the caller's next sibling starts.
  /// Dictionary-encoded fields read no children here; their values come from the dictionary.
  /// </summary>
  private async ValueTask<(ArrayData Data, int Next)> ReadNodeAsync(
    FeatherBlock block, int start, FeatherField field, CancellationToken token)
  {
    token.ThrowIfCancellationRequested();
    FeatherNode node = block.Nodes[start];
    int next = start + 1;
    ArrowBuffer[] buffers = new ArrowBuffer[node.BufferCount];
    int[] sizes = new int[buffers.Length];
    ArrayData[] children = new ArrayData[field.DictionaryId is null ? field.Children.Length : 0];
    ArrayData? dictionary = null;
    try
    {
      for (int i = 0; i < buffers.Length; ++i)
      {
        var result = await ReadBufferAsync(
          block.Buffers[node.FirstBuffer + i], block.Compression, token).ConfigureAwait(false);
        buffers[i] = result.Buffer;
        sizes[i] = result.Length;
      }
      for (int i = 0; i < children.Length; ++i)
      {
        var child = await ReadNodeAsync(block, next, field.Children[i], token).ConfigureAwait(false);
        children[i] = child.Data;
        next = child.Next;
      }
      if (field.DictionaryId is { } id)
      {
        ArrayData raw = await ReadDictionaryAsync(id, token).ConfigureAwait(false);
        // The cache keeps its own entry; the array gets a retained handle, and the catch below
        // disposes only that handle.
        dictionary = raw.Retain();
      }
      // Validation receives the real byte lengths in sizes, which can be shorter than the padded
      // buffers.
      FeatherArrayValidation.Validate(
        field.Field.DataType, node, buffers, sizes, children, dictionary, token, 0);
      return (new ArrayData(field.Field.DataType, node.Length, node.NullCount,
        0, buffers, children, dictionary), next);
    }
    catch
    {
      foreach (ArrowBuffer buffer in buffers) { buffer.Dispose(); }
      foreach (ArrayData child in children) { child?.Dispose(); }
      dictionary?.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Loaded dictionaries are cached by id until Dispose. _loading holds ids being read, so a
  /// dictionary whose values lead back to itself throws instead of recursing without end.
  /// </summary>
  private async ValueTask<ArrayData> ReadDictionaryAsync(long id, CancellationToken token)
  {
    if (_dictionaries.TryGetValue(id, out ArrayData? data)) { return data; }
    if (!_index.Dictionaries.TryGetValue(id, out List<FeatherBlock>? blocks) ||
      !_loading.Add(id))
    {
      throw new InvalidDataException($"Missing or cyclic IPC dictionary {id}.");
    }
    var pieces = new List<ArrayData>(blocks.Count);
    try
    {
      long before = _live;
      long cachedBefore = _dictionaryBytes;
      long entries = 0;
      foreach (FeatherBlock block in blocks)
      {
        // All blocks for one id are joined into one array, so their row total must fit an int
        // length; checked also catches long overflow.
        entries = checked(entries + block.Rows);
        if (entries > int.MaxValue)
        {
          throw new NotSupportedException("Combined IPC dictionary exceeds Arrow .NET array length.");
        }
        (ArrayData piece, _) = await ReadNodeAsync(
          block, 0, _index.Layout.Dictionaries[id], token).ConfigureAwait(false);
        pieces.Add(piece);
      }
      // Cost is what these pieces added to _live, minus nested dictionaries cached meanwhile and
      // already counted in _dictionaryBytes. For example, if _live rose by 300 while a nested load
      // added 50 to _dictionaryBytes, cost is 250.
      long cost = _live - before - (_dictionaryBytes - cachedBefore);
      if (pieces.Count == 1)
      {
        // A single piece is adopted as is; clearing the list keeps the finally block from
        // disposing it.
        data = pieces[0];
        pieces.Clear();
      }
      else
      {
        // Joining makes a new copy, so room for another cost bytes is demanded first, and the join
        // receives the budget still left.
        Require(cost);
        data = FeatherDictionaryStorage.Concatenate(pieces,
          new FeatherDictionaryJoin(_maximumBytes - _live, _allocator, token));
      }
      _dictionaryBytes += cost;
      _dictionaries.Add(id, data);
      return data;
    }
    finally
    {
      foreach (ArrayData piece in pieces) { piece.Dispose(); }
      _loading.Remove(id);
    }
  }

  /// <summary>
  /// Compressed IPC buffers begin with a little-endian 64-bit uncompressed length, where -1 means
  /// the body is stored raw. Budget checks run before any allocation, and only the 64-byte-rounded
  /// output is added to _live once the buffer is filled.
  /// </summary>
  private async ValueTask<(ArrowBuffer Buffer, int Length)> ReadBufferAsync(
    FeatherBufferRange range, FeatherCompression compression, CancellationToken token)
  {
    if (range.Length == 0) { return (ArrowBuffer.Empty, 0); }
    long offset = range.Offset;
    long stored = range.Length;
    long expanded = stored;
    if (compression != FeatherCompression.Uncompressed)
    {
      if (stored < 8) { throw new InvalidDataException("Truncated IPC compressed buffer length."); }
      await _source.ReadExactlyAsync(offset, _prefix, token).ConfigureAwait(false);
      expanded = BinaryPrimitives.ReadInt64LittleEndian(_prefix);
      offset += 8;
      stored -= 8;
      if (expanded == -1)
      {
        expanded = stored;
        compression = FeatherCompression.Uncompressed;
      }
      if (expanded < 0) { throw new InvalidDataException("Invalid IPC expanded buffer length."); }
      if (stored == 0 && expanded == 0)
      {
        return (ArrowBuffer.Empty, 0);
      }
    }
    bool codec = compression != FeatherCompression.Uncompressed;
    Require(expanded);
    if (codec) { Require(stored); }
    // Lz4Frame output gets one extra byte beyond the expanded length; the returned length stays at
    // expanded.
    long allocation = checked(expanded + (compression == FeatherCompression.Lz4Frame ? 1 : 0));
    // Rounds up to a multiple of 64: an allocation of 100 becomes 163 & ~63 = 128.
    long rounded = checked(allocation + 63) & ~(long)63;
    long scratch = codec ? WriterResourceOptions.PooledBytes(checked((int)stored), 1) : 0;
    // Charges the output, the pooled scratch for the encoded bytes and, when an allocator is set,
    // the rounded output a second time.
    Require(checked(checked(rounded + scratch) + (_allocator is null ? 0 : rounded)));
    int length = checked((int)expanded);
    ArrowBuffer output = Allocate(checked((int)allocation));
    try
    {
      Memory<byte> memory = MemoryMarshal.AsMemory(output.Memory).Slice(0, checked((int)allocation));
      if (!codec)
      {
        await _source.ReadExactlyAsync(offset, memory, token).ConfigureAwait(false);
      }
      else
      {
        byte[] rented = ArrayPool<byte>.Shared.Rent(checked((int)stored));
        try
        {
          Memory<byte> encoded = rented.AsMemory(0, checked((int)stored));
          await _source.ReadExactlyAsync(offset, encoded, token).ConfigureAwait(false);
          // The frame check gets the budget left after this output and scratch, bounding the
          // decoder's block or window size.
          FeatherCodecFrames.Validate(encoded.Span, compression, length, _maximumBytes - _live - rounded - scratch);
          ICompressionCodec result = compression == FeatherCompression.Lz4Frame
            ? _lz4 ??= new CompressionCodecFactory().CreateCodec(CompressionCodecType.Lz4Frame)
            : _zstd ??= new CompressionCodecFactory().CreateCodec(CompressionCodecType.Zstd);
          // A decompressor result that differs from the prefix length is rejected.
          if (result.Decompress(encoded, memory) != length)
          {
            throw new InvalidDataException("IPC decompression disagrees with its expanded length.");
          }
        }
        finally { ArrayPool<byte>.Shared.Return(rented); }
      }
      // A zero expanded length with a non-empty body ends here: the buffer is released and nothing
      // is charged to _live.
      if (length == 0)
      {
        output.Dispose();
        output = ArrowBuffer.Empty;
        return (output, 0);
      }
      else { _live += rounded; }
      return (output, length);
    }
    catch
    {
      output.Dispose();
      throw;
    }
  }

  /// <summary>
  /// Without an allocator, the bytes come from a native buffer tracked by memory pressure.
  /// </summary>
  private ArrowBuffer Allocate(int length)
  {
    if (length == 0) { return ArrowBuffer.Empty; }
    if (_allocator is not null)
    {
      return new ArrowBuffer.Builder<byte>(length).Resize(length).Build(_allocator);
    }
    using var memory = new NativeBuffer<byte, MemoryPressureAllocationTracker>(length, true, default);
    return memory.Build();
  }

  /// <summary>
  /// Throws when additional bytes would push _live past _maximumBytes; it never changes _live
  /// itself.
  /// </summary>
  private void Require(long additional)
  {
    if (additional > _maximumBytes - _live)
    {
      throw new InvalidDataException("Selected Feather buffers exceed MaximumWorkingBytes.");
    }
  }

  /// <summary>
  /// Releases both lazily created codecs and every cached dictionary.
  /// </summary>
  public void Dispose()
  {
    _lz4?.Dispose();
    _zstd?.Dispose();
    foreach (ArrayData data in _dictionaries.Values) { data.Dispose(); }
  }
}

/// <summary>Explicit codec frame validation for foreign IPC metadata.</summary>
internal static class FeatherCodecFrames
{
  /// <summary>Hostile metadata cannot make the reusable Arrow codec disagree with our bound.</summary>
  internal static void Validate(
    ReadOnlySpan<byte> data, FeatherCompression codec, int expanded, long available)
  {
    if (codec == FeatherCompression.Lz4Frame) { Lz4(data, expanded, available); }
    else { Zstandard(data, expanded, available); }
  }

  /// <summary>
  /// Walks an LZ4 frame: 4-byte magic, FLG and BD bytes, optional 8-byte content size, header
  /// checksum, then size-prefixed blocks ended by a zero word and an optional content checksum. The
  /// span must be consumed exactly.
  /// </summary>
  private static void Lz4(ReadOnlySpan<byte> data, int expansion, long available)
  {
    Require(data, 7);
    if (BinaryPrimitives.ReadUInt32LittleEndian(data) != 0x184D2204)
    {
      throw new InvalidDataException("Invalid LZ4 frame magic in IPC buffer.");
    }
    int options = data[4], block = data[5], maxIndex = block >> 4;
    // FLG must carry version 01 in its top two bits with reserved bit 1 clear; BD may set only
    // bits 4 to 6, and its block-size index must be 4 to 7.
    if ((options & 0xC2) != 0x40 || (block & 0x8F) != 0 || maxIndex < 4 || maxIndex > 7)
    {
      throw new InvalidDataException("Invalid LZ4 frame descriptor.");
    }
    // Block maximum is 1 << (8 + 2 * index): index 4 gives 64 KiB and index 7 gives 4 MiB.
    long blockMaximum = 1L << (8 + (2 * maxIndex));
    if (blockMaximum > available)
    {
      throw new InvalidDataException("IPC LZ4 decoder block exceeds MaximumWorkingBytes.");
    }
    data = data.Slice(6);
    if ((options & 8) != 0)
    {
      Require(data, 8);
      if ((long)BinaryPrimitives.ReadUInt64LittleEndian(data) != expansion)
      {
        throw new InvalidDataException("IPC and LZ4 expanded lengths disagree.");
      }
      data = data.Slice(8);
    }
    if ((options & 1) != 0)
    {
      throw new NotSupportedException("Externally dictionary-compressed IPC LZ4 frames are unsupported.");
    }
    // Skips the one-byte header checksum.
    Advance(ref data, 1);
    for (; ; )
    {
      Require(data, 4);
      uint raw = BinaryPrimitives.ReadUInt32LittleEndian(data);
      data = data.Slice(4);
      if (raw == 0) { break; }
      // The top bit marks a block stored uncompressed; the low 31 bits are its byte length.
      int length = unchecked((int)(raw & 0x7FFFFFFF));
      if (length > blockMaximum)
      {
        throw new InvalidDataException("IPC LZ4 block exceeds its declared frame capacity.");
      }
      Advance(ref data, length);
      // FLG bit 4 adds a 4-byte checksum after each block; bit 2 adds one after the end mark.
      if ((options & 16) != 0) { Advance(ref data, 4); }
    }
    if ((options & 4) != 0) { Advance(ref data, 4); }
    if (!data.IsEmpty) { throw new InvalidDataException("Unused input after IPC LZ4 frame."); }
  }

  /// <summary>
  /// Parses one Zstandard frame header and steps over its blocks without decoding them.
  /// </summary>
  private static void Zstandard(ReadOnlySpan<byte> data, int expanded, long available)
  {
    Require(data, 5);
    if (BinaryPrimitives.ReadUInt32LittleEndian(data) != 0xFD2FB528)
    {
      throw new InvalidDataException("Invalid Zstandard frame magic in IPC buffer.");
    }
    int descriptor = data[4];
    if ((descriptor & 8) != 0)
    {
      throw new InvalidDataException("Reserved Zstandard frame descriptor bit.");
    }
    bool single = (descriptor & 32) != 0;
    data = data.Slice(5);
    if (!single)
    {
      Require(data, 1);
      // Window size is 2^(10 + exponent) plus an eighth of that per mantissa step: descriptor byte
      // 0x09 gives 2048 + 256 = 2304 bytes.
      long unit = 1L << (10 + (data[0] >> 3));
      if (unit + ((unit >> 3) * (data[0] & 7)) > available)
      {
        throw new InvalidDataException("IPC Zstandard window exceeds MaximumWorkingBytes.");
      }
      data = data.Slice(1);
    }

    // Dictionary id fields of 1, 2 or 4 bytes are accepted only when every byte is zero.
    int dictionary = (descriptor & 3) switch { 0 => 0, 1 => 1, 2 => 2, _ => 4 };
    Require(data, dictionary);
    if (data.Slice(0, dictionary).ContainsAnyExcept((byte)0))
    {
      throw new NotSupportedException("External Zstandard compression dictionaries are unsupported in IPC.");
    }
    data = data.Slice(dictionary);
    // With flag 0 the content-size field is 1 byte in single-segment frames and absent otherwise;
    // a 2-byte value is stored minus 256.
    int size = (descriptor >> 6) switch { 0 => single ? 1 : 0, 1 => 2, 2 => 4, _ => 8 };
    Require(data, size);
    // With no size field the IPC length itself is used, so the comparison below cannot fail.
    ulong content = size switch
    {
      0 => (ulong)expanded,
      1 => data[0],
      2 => (ulong)(BinaryPrimitives.ReadUInt16LittleEndian(data) + 256),
      4 => BinaryPrimitives.ReadUInt32LittleEndian(data),
      _ => BinaryPrimitives.ReadUInt64LittleEndian(data),
    };
    if ((long)content != expanded)
    {
      throw new InvalidDataException("IPC and Zstandard expanded lengths disagree.");
    }
    data = data.Slice(size);
    bool last;
    do
    {
      Require(data, 3);
      // Each 3-byte little-endian block header holds the last-block flag in bit 0, the type in
      // bits 1 to 2 and the size above; an RLE block (type 1) stores one byte whatever its size.
      uint header = unchecked((uint)(data[0] | (data[1] << 8) | (data[2] << 16)));
      last = (header & 1) != 0;
      int type = unchecked((int)((header >> 1) & 3));
      int value = unchecked((int)(header >> 3));
      if (type == 3) { throw new InvalidDataException("Reserved Zstandard block type."); }
      data = data.Slice(3);
      Advance(ref data, type == 1 ? 1 : value);
    } while (!last);
    // Descriptor bit 2 adds a 4-byte content checksum after the last block.
    if ((descriptor & 4) != 0) { Advance(ref data, 4); }
    if (!data.IsEmpty) { throw new InvalidDataException("Unused input after IPC Zstandard frame."); }
  }

  private static void Require(ReadOnlySpan<byte> data, int count)
  {
    if (count > data.Length) { throw new InvalidDataException("Truncated compression frame in IPC buffer."); }
  }

  /// <summary>
  /// Moves past count bytes, throwing InvalidDataException on truncation instead of letting Slice
  /// fail.
  /// </summary>
  private static void Advance(ref ReadOnlySpan<byte> data, int count)
  {
    Require(data, count);
    data = data.Slice(count);
  }
}
