/*
 * Serves exact-length reads at absolute offsets, from a file opened by path or from a seekable
 * stream supplied by the caller. Each source reads its length once at construction. Every read is
 * checked against that length by the shared ValidateRange before any I/O. The file source reads by
 * position with no shared cursor. The stream source must seek and then read, so it holds a
 * one-slot semaphore around each pair. Both loop until the destination is full and treat a
 * zero-byte read as truncated input.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Renbetra.Sasquatch.Internal;

// Both positional-read abstractions accept multiple simultaneous ReadExactlyAsync
// calls, so consumers need no API-specific synchronization.
internal sealed class SasFileDataSource : ISasDataSource
{
    private readonly SafeFileHandle _handle;
    private bool _disposed;

    public SasFileDataSource(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        _handle = File.OpenHandle(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            FileOptions.Asynchronous | FileOptions.RandomAccess);
        // If the length query fails, the new handle is closed before rethrowing, because no object
        // exists yet for a caller to dispose.
        try
        {
            Length = RandomAccess.GetLength(_handle);
        }
        catch
        {
            _handle.Dispose();
            throw;
        }
    }

    public long Length { get; }

    public async ValueTask ReadExactlyAsync(
        long offset, Memory<byte> destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateRange(offset, destination.Length, Length);

        var completed = 0;
        // A positional read may return fewer bytes than asked, so the loop advances both the
        // destination slice and the file offset by the count read. A zero count means the file
        // ended inside the range that ValidateRange accepted.
        while (completed < destination.Length)
        {
            var count = await RandomAccess
                .ReadAsync(_handle, destination.Slice(completed), checked(offset + completed), cancellationToken)
                .ConfigureAwait(false);
            if (count == 0)
            {
                throw new EndOfStreamException(
                    $"Unexpected end of SAS input at absolute offset {offset + completed}.");
            }

            completed += count;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _handle.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Rejects negative inputs and any range past the end. The last test is written as length &gt;
    /// sourceLength - offset so that offset + length cannot overflow. Example: offset 10, length 5
    /// and sourceLength 12 give 5 &gt; 2, so it throws.
    /// </summary>
    internal static void ValidateRange(long offset, int length, long sourceLength)
    {
        if (offset < 0 || length < 0 || offset > sourceLength || length > sourceLength - offset)
        {
            throw new EndOfStreamException(
                $"SAS read [{offset}, {offset + length}) exceeds the {sourceLength}-byte input.");
        }
    }
}

// A stream cannot provide cursorless positional reads; this adapter therefore
// serializes seek+read.
internal sealed class SasStreamDataSource : ISasDataSource
{
    private readonly Stream _stream;
    private readonly SemaphoreSlim _readLock = new(1, 1);
    private bool _disposed;

    public SasStreamDataSource(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanRead || !stream.CanSeek)
        {
            throw new ArgumentException("The SAS stream must be readable and seekable.", nameof(stream));
        }

        _stream = stream;
        try
        {
            // Length is read once, and later reads are validated against this snapshot. A stream
            // that cannot report its length is rejected as an argument error.
            Length = stream.Length;
        }
        catch (Exception exception) when (exception is NotSupportedException or IOException)
        {
            throw new ArgumentException("The SAS stream must expose a stable length.", nameof(stream), exception);
        }
    }

    public long Length { get; }

    public async ValueTask ReadExactlyAsync(
        long offset, Memory<byte> destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        SasFileDataSource.ValidateRange(offset, destination.Length, Length);

        // The wait happens before the try, so a cancelled wait never releases a slot it did not
        // take. The lock stops another call from moving the position between Seek and the read
        // loop.
        await _readLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _stream.Seek(offset, SeekOrigin.Begin);
            var completed = 0;
            while (completed < destination.Length)
            {
                var count = await _stream
                    .ReadAsync(destination.Slice(completed), cancellationToken).ConfigureAwait(false);
                if (count == 0)
                {
                    throw new EndOfStreamException(
                        $"Unexpected end of SAS stream at absolute offset {offset + completed}.");
                }

                completed += count;
            }
        }
        finally
        {
            _readLock.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Only the semaphore is released here; this class does not dispose the stream passed in.
        _disposed = true;
        _readLock.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
