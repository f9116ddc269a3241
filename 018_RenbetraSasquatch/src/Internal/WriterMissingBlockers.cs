/*
 * Collects (column, value) pairs and yields them sorted by column, then value, using an external
 * merge sort. Pairs fill a pooled buffer, and each full buffer is sorted and written to a
 * temporary file as a run. Runs are merged sixteen at a time into runs one level up, so the number
 * of files stays bounded. Sorted must come last: it merges every run and any buffered pairs in one
 * pass. A separate gap finder reads one column's sorted values and picks unused numbers from the
 * gaps between them.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Orders pairs by column first and then by value, so one column's values come out as one ascending
/// block.
/// </summary>
internal readonly record struct WriterMissingBlocker(int Column, double Value) : IComparable<WriterMissingBlocker>
{
    public int CompareTo(WriterMissingBlocker other)
    {
        var c = Column.CompareTo(other.Column);
        return c != 0 ? c : Value.CompareTo(other.Value);
    }
}

internal sealed class WriterMissingBlockers : IDisposable
{
    /// <summary>
    /// _capacity is the number of buffer slots in use, which can be fewer than the rented array
    /// holds. For example, 1 MiB of working memory gives 16,384 slots and 1,024-byte file buffers.
    /// </summary>
    private readonly WriterResourceOptions _options; private readonly WriterTemporaryBudget _budget; private readonly WriterMissingBlocker[] _buffer; private readonly int _capacity, _fileBufferSize;
    private readonly List<Run> _runs = []; private int _count; private bool _disposed;
    /// <summary>
    /// Number of runs merged at once, and the minimum buffer capacity.
    /// </summary>
    private const int FanIn = 16;
    internal WriterMissingBlockers(WriterResourceOptions options, WriterTemporaryBudget budget) { _options = options; _budget = budget; _capacity = Math.Max(FanIn, Math.Min(262_144, options.MaximumWorkingBytes / 64)); _fileBufferSize = Math.Clamp(options.MaximumWorkingBytes / 1024, 1, 65536); _buffer = ArrayPool<WriterMissingBlocker>.Shared.Rent(_capacity); }
    /// <summary>
    /// NaN and infinities are dropped. A full buffer is spilled at once, so _count never exceeds
    /// _capacity.
    /// </summary>
    internal void Add(int column, double value, CancellationToken token = default) { if (!double.IsFinite(value)) return; _buffer[_count++] = new(column, value); if (_count == _capacity) Flush(token); }
    /// <summary>
    /// With no runs on disk, sorting stays in memory. Otherwise the final buffer is spilled, and
    /// the first sixteen runs are merged repeatedly until at most sixteen remain for the last
    /// streaming merge.
    /// </summary>
    internal IEnumerable<WriterMissingBlocker> Sorted(CancellationToken token) { ObjectDisposedException.ThrowIf(_disposed, this); if (_runs.Count == 0) { Array.Sort(_buffer, 0, _count); for (var i = 0; i < _count; i++) { if ((i & 4095) == 0) token.ThrowIfCancellationRequested(); yield return _buffer[i]; } yield break; } Flush(token); while (_runs.Count > FanIn) Merge(_runs.Take(FanIn).ToArray(), 0, token); foreach (var b in MergeValues([.. _runs], token)) yield return b; }
    /// <summary>
    /// Each record takes 12 bytes. Setting file to null after it joins _runs stops the finally
    /// block from disposing a file that is now owned by the run list. The cascade merges sixteen
    /// runs at level n into one run at n+1, then checks the next level.
    /// </summary>
    private void Flush(CancellationToken token) { if (_count == 0) return; token.ThrowIfCancellationRequested(); Array.Sort(_buffer, 0, _count); var file = new WriterTemporaryFile(_options.TemporaryDirectory, _budget, _options.MaximumTemporaryBytes, _fileBufferSize); try { Span<byte> bytes = stackalloc byte[12]; for (var j = 0; j < _count; j++) { if ((j & 4095) == 0) token.ThrowIfCancellationRequested(); Write(file.Stream, _buffer[j], bytes); } _runs.Add(new(file, 0)); file = null!; _count = 0; } finally { file?.Dispose(); } { var level = 0; while (_runs.Where(r => r.Level == level).Take(FanIn).ToArray() is var runs && runs.Length == FanIn) { Merge(runs, level + 1, token); level++; } } }
    /// <summary>
    /// Input files are removed and disposed only after the merged output is fully written and
    /// registered.
    /// </summary>
    private void Merge(Run[] inputs, int level, CancellationToken token) { var output = new WriterTemporaryFile(_options.TemporaryDirectory, _budget, _options.MaximumTemporaryBytes, _fileBufferSize); try { var bytes = new byte[12]; foreach (var b in MergeValues(inputs, token)) Write(output.Stream, b, bytes); _runs.Add(new(output, level)); output = null!; foreach (var r in inputs) { _runs.Remove(r); r.File.Dispose(); } } finally { output?.Dispose(); } }
    /// <summary>
    /// A k-way merge: the queue holds the head record of each run, keyed by the record and tagged
    /// with the run's index. Each dequeue pulls that run's next record.
    /// </summary>
    private static IEnumerable<WriterMissingBlocker> MergeValues(Run[] inputs, CancellationToken token) { var queue = new PriorityQueue<int, WriterMissingBlocker>(); var bytes = new byte[12]; for (var i = 0; i < inputs.Length; i++) { var s = inputs[i].File.Stream; s.Position = 0; if (Read(s, bytes, out var b)) queue.Enqueue(i, b); } long read = 0; while (queue.TryDequeue(out var index, out var value)) { if ((read++ & 4095) == 0) token.ThrowIfCancellationRequested(); yield return value; if (Read(inputs[index].File.Stream, bytes, out var next)) queue.Enqueue(index, next); } }
    /// <summary>
    /// End of stream means the run is used up. The record is a little-endian Int32 column followed
    /// by the raw bits of the double.
    /// </summary>
    private static bool Read(Stream stream, Span<byte> bytes, out WriterMissingBlocker value) { if (stream.Position == stream.Length) { value = default; return false; } stream.ReadExactly(bytes); value = new(BinaryPrimitives.ReadInt32LittleEndian(bytes), BitConverter.UInt64BitsToDouble(BinaryPrimitives.ReadUInt64LittleEndian(bytes[4..]))); return true; }
    private static void Write(Stream stream, WriterMissingBlocker value, Span<byte> bytes) { BinaryPrimitives.WriteInt32LittleEndian(bytes, value.Column); BinaryPrimitives.WriteUInt64LittleEndian(bytes[4..], BitConverter.DoubleToUInt64Bits(value.Value)); stream.Write(bytes); }
    /// <summary>
    /// Safe to call twice. It deletes all run files and returns the buffer to the pool.
    /// </summary>
    public void Dispose() { if (_disposed) return; _disposed = true; foreach (var r in _runs) r.File.Dispose(); _runs.Clear(); ArrayPool<WriterMissingBlocker>.Shared.Return(_buffer); }
    private sealed record Run(WriterTemporaryFile File, int Level);
}

/// <summary>
/// Picks count missing-value codes that fall in no gap-free range of the ascending values it
/// observes.
/// </summary>
internal struct WriterMissingGapFinder(int count)
{
    /// <summary>
    /// 2^53, the largest bound within which every integer is exactly representable as a double.
    /// </summary>
    private const double ExactIntegerLimit = 9_007_199_254_740_992;
    /// <summary>
    /// _negative keeps the latest qualifying run, which in ascending input is the run nearest -1.
    /// _positive keeps the first run, the one nearest 1. _finite is a fallback of count adjacent
    /// doubles.
    /// </summary>
    private readonly int _count = count; private double _previous = double.NegativeInfinity; private double? _negative, _positive, _finite;
    /// <summary>
    /// For one to three codes, single integers found in separate gaps are collected. AddNegative
    /// keeps the largest of them in descending order.
    /// </summary>
    private readonly double[]? _negativeDiscrete = count is > 0 and <= 3 ? new double[count] : null; private readonly double[]? _positiveDiscrete = count is > 0 and <= 3 ? new double[count] : null; private int _negativeCount, _positiveCount;
    internal void Observe(double value) { Gap(_previous, value); _previous = value; }
    /// <summary>
    /// The closing gap runs to positive infinity. A negative run is emitted ascending and then
    /// reversed, so with count 2 and _negative -2 the result is -1, -2.
    /// </summary>
    internal MissingValueCode[]? Finish() { Gap(_previous, double.PositiveInfinity); if (_negativeDiscrete is not null && _negativeCount + _positiveCount >= _count) { var values = new MissingValueCode[_count]; for (var i = 0; i < values.Length; i++) values[i] = MissingValueCode.FromFloat64(i < _negativeCount ? _negativeDiscrete[i] : _positiveDiscrete![i - _negativeCount]); return values; } var start = _negative ?? _positive ?? _finite; if (start is null) return null; var descending = _negative is not null || _positive is not null; var output = new MissingValueCode[_count]; var value = start.Value; for (var i = 0; i < output.Length; i++) { output[i] = MissingValueCode.FromFloat64(value); value = descending ? value + 1 : Math.BitIncrement(value); } if (_negative is not null) Array.Reverse(output); return output; }
    /// <summary>
    /// Takes integers strictly inside (lower, upper) and excludes zero. For example, lower 2.5 and
    /// upper 6 give low 3 and high 5. Equal or falling neighbours form no gap.
    /// </summary>
    private void Gap(double lower, double upper) { if (_count == 0 || lower >= upper) return; var low = Math.Max(-ExactIntegerLimit, Math.Floor(lower) + 1); var high = Math.Min(-1, Math.Ceiling(upper) - 1); if (_negativeDiscrete is not null) for (var i = 0; i < _count && high - i >= low; i++) AddNegative(high - i); if (high - low + 1 >= _count) _negative = high - _count + 1; low = Math.Max(1, Math.Floor(lower) + 1); high = Math.Min(ExactIntegerLimit, Math.Ceiling(upper) - 1); if (_positiveDiscrete is not null) for (var i = 0; _positiveCount < _count && low + i <= high; i++) _positiveDiscrete[_positiveCount++] = low + i; if (_positive is null && high - low + 1 >= _count) _positive = low; if (_finite is null) { var candidate = Math.Max(Math.BitIncrement(Math.BitIncrement(double.MinValue)), Math.BitIncrement(lower)); var end = candidate; for (var i = 1; i < _count && end < upper; i++) end = Math.BitIncrement(end); if (double.IsFinite(candidate) && end < upper && end < double.MaxValue) _finite = candidate; } }
    /// <summary>
    /// Duplicates, and values smaller than every kept entry when the list is full, are ignored.
    /// </summary>
    private void AddNegative(double value) { var index = 0; while (index < _negativeCount && _negativeDiscrete![index] > value) index++; if (index >= _count || (index < _negativeCount && _negativeDiscrete![index] == value)) return; for (var i = Math.Min(_negativeCount, _count - 1); i > index; i--) _negativeDiscrete![i] = _negativeDiscrete[i - 1]; _negativeDiscrete![index] = value; _negativeCount = Math.Min(_count, _negativeCount + 1); }
}
