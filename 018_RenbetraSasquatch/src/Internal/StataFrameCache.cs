/*
 * Caches byte blocks read from dataset sources, keyed by source and a 64 KiB-aligned start offset,
 * under a byte budget with least-recently-used eviction. ReadAsync checks the requested range and
 * serves it from a cached block when that block is long enough. Otherwise LoadAsync reads a fresh
 * block, stores it and evicts from the tail. SameText compares two cells by their decoded
 * characters, using pooled buffers that are kept between calls until Dispose.
 */
using System.Buffers;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

sealed class StataFrameCache : IDisposable
{
    /// <summary>
    /// _lookup and _lru always hold the same entries, and _bytes is the total length of their
    /// arrays.
    /// </summary>
    readonly Dictionary<(ISasDataSource Source, long Offset), LinkedListNode<Entry>> _lookup = [];
    readonly LinkedList<Entry> _lru = [];
    readonly int _budget;
    long _bytes;
    char[]? _leftText, _rightText;

    internal StataFrameCache(int budget)
    {
        // This minimum lets one standard 64 KiB block fit within the budget.
        if (budget < 64 * 1024) throw new ArgumentOutOfRangeException(nameof(budget), "Frameset aliases need a cache budget of at least 64 KiB.");
        _budget = budget;
    }
    internal ValueTask<ReadOnlyMemory<byte>> ReadAsync(ISasDataSource source, long offset, int length, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (offset < 0 || length < 0 || offset > source.Length || length > source.Length - offset)
            throw new InvalidDataException("Frameset cell escapes its dataset source.");
        if (length == 0) return ValueTask.FromResult(ReadOnlyMemory<byte>.Empty);
        // Offsets are rounded down to a block boundary. For example, offset 70000 gives start
        // 65536 and local 4464.
        long start = offset / 65536 * 65536; int local = (int)(offset - start);
        // A block at this start may be too short for the request. In that case the range is
        // reloaded with a larger block.
        if (_lookup.TryGetValue((source, start), out var node) && node.Value.Bytes.Length - local >= length)
        {
            _lru.Remove(node); _lru.AddFirst(node);
            return ValueTask.FromResult((ReadOnlyMemory<byte>)node.Value.Bytes.AsMemory(local, length));
        }
        return LoadAsync(source, start, local, length, token);
    }
    async ValueTask<ReadOnlyMemory<byte>> LoadAsync(ISasDataSource source, long start, int local, int length, CancellationToken token)
    {
        // The block spans at least 64 KiB, or local+length if that is larger, and is clamped to
        // the end of the source.
        int size = (int)Math.Min(source.Length - start, Math.Max(65536L, checked((long)local + length)));
        var bytes = new byte[size];
        await source.ReadExactlyAsync(start, bytes, token).ConfigureAwait(false);
        // A block larger than the budget is returned to the caller without being cached.
        if (size <= _budget)
        {
            // Any shorter block already stored under the same key is dropped first, so the key
            // maps to one entry only.
            if (_lookup.Remove((source, start), out var old)) { _bytes -= old.Value.Bytes.Length; _lru.Remove(old); }
            while (_bytes + size > _budget && _lru.Last is { } last)
            {
                _lookup.Remove((last.Value.Source, last.Value.Offset)); _bytes -= last.Value.Bytes.Length; _lru.RemoveLast();
            }
            var created = _lru.AddFirst(new Entry(source, start, bytes));
            _lookup.Add((source, start), created); _bytes += size;
        }
        return bytes.AsMemory(local, length);
    }
    public void Dispose()
    {
        _lookup.Clear(); _lru.Clear(); _bytes = 0;
        if (_leftText != null) { ArrayPool<char>.Shared.Return(_leftText); _leftText = null; }
        if (_rightText != null) { ArrayPool<char>.Shared.Return(_rightText); _rightText = null; }
    }
    internal bool SameText(StataCell left, StataCell right)
    {
        // Each buffer is sized for the worst-case decoded length, so GetChars cannot overflow it.
        Ensure(ref _leftText, left.Encoding.GetMaxCharCount(left.Bytes.Length));
        Ensure(ref _rightText, right.Encoding.GetMaxCharCount(right.Bytes.Length));
        int a = left.Encoding.GetChars(left.Bytes.Span, _leftText), b = right.Encoding.GetChars(right.Bytes.Span, _rightText);
        return _leftText.AsSpan(0, a).SequenceEqual(_rightText.AsSpan(0, b));
    }
    static void Ensure(ref char[]? buffer, int length)
    {
        // The larger array is rented before the old one is returned, and the new array may be
        // longer than requested.
        if (buffer == null || buffer.Length < length) { var next = ArrayPool<char>.Shared.Rent(Math.Max(1, length)); if (buffer != null) ArrayPool<char>.Shared.Return(buffer); buffer = next; }
    }
    sealed record Entry(ISasDataSource Source, long Offset, byte[] Bytes);
}
