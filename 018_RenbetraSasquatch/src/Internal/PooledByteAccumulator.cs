/*
 * Collects appended byte spans in one array rented from the shared pool, doubling it as needed up
 * to a 64 MiB ceiling, and exposes the bytes written so far. Dispose hands the array back to the
 * pool, after which WrittenSpan and Append throw ObjectDisposedException.
 */
using System.Buffers;

namespace Renbetra.Sasquatch.Internal;

internal sealed class PooledByteAccumulator : IDisposable
{
    /// <summary>
    /// 64 &lt;&lt; 20 is 64 MiB.
    /// </summary>
    private const int MaximumLength = 64 << 20;

    private byte[]? _buffer;

    public PooledByteAccumulator(int initialCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(initialCapacity);
        _buffer = ArrayPool<byte>.Shared.Rent(initialCapacity);
    }

    public int WrittenCount { get; private set; }

    public ReadOnlySpan<byte> WrittenSpan
    {
        get
        {
            var buffer = _buffer ?? throw new ObjectDisposedException(nameof(PooledByteAccumulator));
            // The span aliases the pooled array, so it is stale after a growing Append or Dispose.
            return buffer.AsSpan(0, WrittenCount);
        }
    }

    public void Append(ReadOnlySpan<byte> source)
    {
        var buffer = _buffer ?? throw new ObjectDisposedException(nameof(PooledByteAccumulator));
        var required = checked(WrittenCount + source.Length);
        if (required > buffer.Length)
        {
            var newLength = buffer.Length;
            while (newLength < required)
            {
                // A 4096-byte buffer with 4000 written and 200 appended needs 4200 and grows to
                // Math.Max(4200, 8192) = 8192; a need beyond 64 MiB is clamped below required and
                // throws.
                newLength = Math.Min(MaximumLength, Math.Max(required, checked(newLength * 2)));
                if (newLength < required)
                {
                    throw new InvalidDataException("The catalog block exceeds the pooled-buffer limit.");
                }
            }

            var grown = ArrayPool<byte>.Shared.Rent(newLength);
            buffer.AsSpan(0, WrittenCount).CopyTo(grown);
            // The old array is returned only after its bytes are copied.
            ArrayPool<byte>.Shared.Return(buffer);
            _buffer = buffer = grown;
        }

        source.CopyTo(buffer.AsSpan(WrittenCount));
        WrittenCount = required;
    }

    public void Dispose()
    {
        // Exchange lets only one Dispose call return the array, even if Dispose runs twice.
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }
}
