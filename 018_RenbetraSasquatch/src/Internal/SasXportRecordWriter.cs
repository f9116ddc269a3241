/*
 * Collects output bytes in a pooled buffer, writes them to the destination stream in chunks, and
 * counts every byte accepted so output can be padded with ASCII spaces to 80-byte record
 * boundaries. WriteAsync copies raw bytes, WriteRecordAsync writes one record padded to 80 bytes,
 * and PadToRecordBoundaryAsync fills out a partial record. Bytes reach the stream only when the
 * buffer fills or CompleteAsync runs. DisposeAsync returns the buffer to the pool without writing,
 * so CompleteAsync must run first or buffered bytes never reach the stream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Emits exactly 80-byte XPORT records into a validated raw-output run.
/// </summary>
internal sealed class SasXportRecordWriter : IAsyncDisposable
{
    internal const int RecordLength = 80;
    private const int BufferSize = 64 * 1024;
    private readonly Stream _stream;
    private byte[] _buffer;
    private int _bufferedLength;

    public SasXportRecordWriter(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanWrite)
        {
            throw new ArgumentException("The XPORT destination stream must be writable.", nameof(stream));
        }

        _stream = stream;
        // The pool may return a larger array than requested; capacity is always taken from
        // buffer.Length, so the whole rented array is used.
        _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
    }

    /// <summary>
    /// This counts bytes accepted into the buffer, including bytes not yet written to the stream.
    /// </summary>
    public long BytesWritten { get; private set; }

    /// <summary>
    /// Partial records round down; for example, 170 bytes gives 2 records.
    /// </summary>
    public long RecordsWritten => BytesWritten / RecordLength;

    public async ValueTask WriteAsync(
        ReadOnlyMemory<byte> source,
        CancellationToken cancellationToken = default)
    {
        // A null buffer marks a disposed writer; the reference is read again after each flush.
        byte[] buffer = _buffer ?? throw new ObjectDisposedException(nameof(SasXportRecordWriter));
        while (!source.IsEmpty)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int capacity = buffer.Length - _bufferedLength;
            if (capacity == 0)
            {
                await FlushBufferAsync(cancellationToken).ConfigureAwait(false);
                buffer = _buffer ?? throw new ObjectDisposedException(nameof(SasXportRecordWriter));
                capacity = buffer.Length;
            }

            int count = Math.Min(capacity, source.Length);
            source.Span[..count].CopyTo(buffer.AsSpan(_bufferedLength));
            _bufferedLength += count;
            BytesWritten = checked(BytesWritten + count);
            source = source[count..];
        }
    }

    public async ValueTask WriteRecordAsync(
        ReadOnlyMemory<byte> contents,
        CancellationToken cancellationToken = default)
    {
        // Content shorter than 80 bytes is padded with spaces, so empty content produces a record
        // of 80 spaces.
        if (contents.Length > RecordLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(contents),
                contents.Length,
                "An XPORT record cannot exceed 80 bytes.");
        }

        await WriteAsync(contents, cancellationToken).ConfigureAwait(false);
        await WritePaddingAsync(RecordLength - contents.Length, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask PadToRecordBoundaryAsync(CancellationToken cancellationToken = default)
    {
        // For example, 170 bytes leaves a remainder of 10, so 70 spaces are written and the total
        // reaches 240.
        int remainder = (int)(BytesWritten % RecordLength);
        return remainder == 0
            ? ValueTask.CompletedTask
            : WritePaddingAsync(RecordLength - remainder, cancellationToken);
    }

    public async ValueTask CompleteAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_buffer is null, this);
        await FlushBufferAsync(cancellationToken).ConfigureAwait(false);
        await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // The exchange makes repeat or concurrent disposal return the array to the pool only once.
        byte[] buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null)
        {
            _bufferedLength = 0;
            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
        }

        return ValueTask.CompletedTask;
    }

    private async ValueTask WritePaddingAsync(
        int length,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(length);
        while (length > 0)
        {
            byte[] buffer = _buffer ?? throw new ObjectDisposedException(nameof(SasXportRecordWriter));
            int capacity = buffer.Length - _bufferedLength;
            if (capacity == 0)
            {
                // After a flush the loop starts over, so the buffer reference and capacity are
                // read fresh.
                await FlushBufferAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            int count = Math.Min(capacity, length);
            buffer.AsSpan(_bufferedLength, count).Fill((byte)' ');
            _bufferedLength += count;
            BytesWritten = checked(BytesWritten + count);
            length -= count;
        }
    }

    private async ValueTask FlushBufferAsync(CancellationToken cancellationToken)
    {
        byte[] buffer = _buffer ?? throw new ObjectDisposedException(nameof(SasXportRecordWriter));
        if (_bufferedLength == 0)
        {
            return;
        }

        int count = _bufferedLength;
        await _stream.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
        // The count is reset only after the stream write completes, so bytes stay buffered if that
        // write throws.
        _bufferedLength = 0;
    }
}
