/*
 * Reads a member's fixed-width observation rows from the library in batches. A pooled buffer is
 * filled with as many whole rows as fit, and each MoveNextAsync hands out one row. The constructor
 * checks width and count and sizes the buffer; when the buffer is used up, MoveNextAsync refills
 * it from ObservationDataOffset plus row index times width. Current is a slice of the shared
 * buffer, so it is valid only until the next refill or disposal.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Streams fixed-width XPORT observations without materializing the data
/// section.  The buffer is rounded to complete rows so a member never straddles
/// or skips caller-visible row boundaries.
/// </summary>
internal sealed class SasXportRowCursor : IDisposable, IAsyncDisposable
{
    private const int PhysicalRecordLength = 80;
    private const int TargetBufferSize = 256 * 1024;

    // This is a defensive managed-memory limit, not a claim about the legal
    // SAS container size.
    internal const int MaximumRowWidth = 64 * 1024 * 1024;

    private readonly InternalXportLibrary _library;
    private readonly InternalXportMember _member;
    private readonly long _rowCount;
    private byte[] _buffer;
    private int _bufferLength;
    private int _bufferOffset;
    private long _nextRowIndex;

    public SasXportRowCursor(
        InternalXportLibrary library,
        InternalXportMember member,
        long rowCount)
    {
        _library = library ?? throw new ArgumentNullException(nameof(library));
        _member = member ?? throw new ArgumentNullException(nameof(member));
        // Zero-width rows are allowed only with a row count of zero, because such rows carry no
        // bytes.
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        if (member.RowWidth > MaximumRowWidth)
        {
            throw new NotSupportedException(
                $"XPORT member {member.SourceIndex + 1} row width {member.RowWidth} exceeds the " +
                $"{MaximumRowWidth:N0}-byte managed safety limit.");
        }

        if (member.RowWidth == 0 && rowCount != 0)
        {
            throw new InvalidDataException(
                "An XPORT member with zero-width rows cannot contain observations.");
        }

        _rowCount = rowCount;
        RowWidth = checked((int)member.RowWidth);
        // The size is rounded down to whole rows: a 100-byte row gives 262144 - 44 = 262100 bytes,
        // or 2621 rows. A row wider than 256 KiB gets a buffer of one row, and zero width gets 1
        // byte since no row is ever read.
        int physicalBufferLength = RowWidth == 0
            ? 1
            : Math.Max(RowWidth, TargetBufferSize - TargetBufferSize % RowWidth);
        _buffer = ArrayPool<byte>.Shared.Rent(physicalBufferLength);
    }

    public int RowWidth { get; }

    public ReadOnlyMemory<byte> Current { get; private set; }

    public long RowsProcessed { get; private set; }

    public long BytesProcessed { get; private set; }

    /// <summary>
    /// Consumed bytes are rounded up to 80-byte records, so 100 bytes counts as 2, and the result
    /// is capped at the library's physical record count.
    /// </summary>
    public long RecordsProcessed
        => Math.Min(
            _library.PhysicalRecordCount,
            (BytesProcessed + PhysicalRecordLength - 1) / PhysicalRecordLength);

    public async ValueTask<bool> MoveNextAsync(
        CancellationToken cancellationToken = default)
    {
        byte[] buffer = _buffer ?? throw new ObjectDisposedException(nameof(SasXportRowCursor));
        cancellationToken.ThrowIfCancellationRequested();
        // Once every row is consumed, Current is cleared so no stale slice stays visible.
        if (_nextRowIndex >= _rowCount)
        {
            Current = default;
            return false;
        }

        if (_bufferOffset >= _bufferLength)
        {
            long remainingRows = _rowCount - _nextRowIndex;
            // Rows per batch uses the actual rented length, which may exceed the requested size,
            // and never reads past the remaining rows.
            int rowsPerBuffer = Math.Max(1, buffer.Length / RowWidth);
            int rowsToRead = checked((int)Math.Min(
                remainingRows,
                rowsPerBuffer));
            _bufferLength = checked(rowsToRead * RowWidth);
            _bufferOffset = 0;
            // Row offsets are computed from the member start rather than tracked, and checked
            // arithmetic throws on overflow.
            long offset = checked(_member.ObservationDataOffset + (_nextRowIndex * RowWidth));
            await _library.ReadExactlyAsync(
                    offset,
                    buffer.AsMemory(0, _bufferLength),
                    cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            BytesProcessed = checked(BytesProcessed + _bufferLength);
        }

        Current = buffer.AsMemory(_bufferOffset, RowWidth);
        _bufferOffset += RowWidth;
        _nextRowIndex++;
        RowsProcessed++;
        return true;
    }

    public void Dispose()
    {
        byte[] buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
        {
            Current = default;
            _bufferLength = 0;
            _bufferOffset = 0;
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
