/*
 * Opens a SAS7BDAT dataset from a path or a readable, seekable stream, attaches companion catalogs
 * loaded beforehand, and exposes its metadata, projected Arrow schema and a streaming Arrow
 * record-batch reader. The reader owns the parsed dataset and lends it to one batch stream at a
 * time through an interlocked lease flag. Disposing the reader disposes any published stream, and
 * the dataset is disposed either directly or when the stream's lease is released after disposal.
 */
using Renbetra.Sasquatch.Internal;
using Apache.Arrow.Ipc;
using Apache.Arrow;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch;

public sealed class Sas7bdatReader : IDisposable, IAsyncDisposable
{
    private readonly InternalSasDataset _dataset;
    private Sas7bdatArrowStream? _activeStream;
    /// <summary>
    /// 1 while a batch stream holds the lease, 0 otherwise; taken by CompareExchange in
    /// GetRecordBatchStream and cleared in ReleaseBatchStreamLease.
    /// </summary>
    private int _activeBatchStream;
    /// <summary>
    /// Goes from 0 to 1 once; the Interlocked.Exchange in Dispose lets only the first call do the
    /// cleanup.
    /// </summary>
    private int _disposed;

    private Sas7bdatReader(InternalSasDataset dataset)
    {
        _dataset = dataset;
    }

    public static async ValueTask<Sas7bdatReader> OpenAsync(string path, Sas7bdatReaderOptions? options = null, IProgress<Sas7bdatProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The path is made absolute here, so a relative path resolves against the current
        // directory at open time.
        return await OpenCoreAsync(Path.GetFullPath(path), null, options, progress, cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<Sas7bdatReader> OpenAsync(Stream seekableStream, Sas7bdatReaderOptions? options = null, IProgress<Sas7bdatProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        if (!seekableStream.CanRead || !seekableStream.CanSeek) throw new ArgumentException("The dataset stream must be readable and seekable.", nameof(seekableStream));
        return await OpenCoreAsync(null, seekableStream, options, progress, cancellationToken).ConfigureAwait(false);
    }

    private static async ValueTask<Sas7bdatReader> OpenCoreAsync(string? path, Stream? stream, Sas7bdatReaderOptions? options, IProgress<Sas7bdatProgress>? progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        options ??= new();
        // Catalogs are loaded before the dataset is opened, so a failure here leaves no dataset to
        // dispose.
        var catalogs = await SasCompanionCatalogs.LoadAsync(SasCompanionCatalogs.Snapshot(options.Catalogs), token).ConfigureAwait(false);
        var dataset = path is null
            ? await InternalSasParser.OpenAsync(stream!, options, progress, token).ConfigureAwait(false)
            : await InternalSasParser.OpenAsync(path, options, progress, token).ConfigureAwait(false);
        // If attaching catalogs fails or is cancelled, no reader will own the dataset, so it is
        // disposed before rethrowing.
        try
        {
            SasCompanionCatalogs.Attach(dataset, catalogs, token);
            return new Sas7bdatReader(dataset);
        }
        catch
        {
            await dataset.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    /// <summary>Returns the dataset's logical metadata.</summary>
    public DataFrameDescription GetMetadata() { ThrowIfDisposed(); return _dataset.Description; }

    /// <summary>Computes the projected Arrow schema.</summary>
    public Apache.Arrow.Schema GetArrowSchema(Sas7bdatReadOptions? options = null)
    {
        ThrowIfDisposed();
        return ArrowProjectionPlan.Create(_dataset.Description, options).Schema;
    }

    /// <summary>Creates a streaming Arrow reader; only one may be active for a reader at a time.</summary>
    public IArrowArrayStream GetRecordBatchStream(Sas7bdatReadOptions? options = null, IProgress<Sas7bdatProgress>? progress = null)
    {
        ThrowIfDisposed();
        options ??= new();
        // The projection plan is built before the lease is taken, so invalid options throw without
        // touching the lease.
        var schemaPlan = ArrowProjectionPlan.Create(_dataset.Description, options);
        if (Interlocked.CompareExchange(ref _activeBatchStream, 1, 0) != 0)
            throw new InvalidOperationException("Only one Arrow record-batch stream may be active for a reader at a time.");
        Sas7bdatArrowStream? stream = null;
        try
        {
            ThrowIfDisposed();
            // The callback passes this stream back, so releasing the lease clears _activeStream
            // only if it still points at this stream.
            stream = new Sas7bdatArrowStream(_dataset, schemaPlan, options, progress, () => BatchStreamDisposed(stream));
            Volatile.Write(ref _activeStream, stream);
            // Dispose may have run after the first check but before the stream was published; in
            // that case the stream is disposed here and ObjectDisposedException is thrown, and the
            // catch below releases the lease.
            if (Volatile.Read(ref _disposed) != 0)
            {
                stream.Dispose();
                ThrowIfDisposed();
            }
            return stream;
        }
        catch
        {
            ReleaseBatchStreamLease(null);
            throw;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        Volatile.Read(ref _activeStream)?.Dispose();
        // While a stream holds the lease, disposing the dataset is left to
        // ReleaseBatchStreamLease.
        if (Volatile.Read(ref _activeBatchStream) == 0)
            _dataset.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private void BatchStreamDisposed(Sas7bdatArrowStream stream) => ReleaseBatchStreamLease(stream);

    /// <summary>
    /// A null argument comes from a failed GetRecordBatchStream, so _activeStream is cleared
    /// unconditionally.
    /// </summary>
    private void ReleaseBatchStreamLease(Sas7bdatArrowStream? expectedStream)
    {
        if (expectedStream is null)
            Interlocked.Exchange(ref _activeStream, null);
        else
            Interlocked.CompareExchange(ref _activeStream, null, expectedStream);
        Volatile.Write(ref _activeBatchStream, 0);

        // A lease released after the reader was disposed finishes the dataset disposal that
        // Dispose deferred.
        if (Volatile.Read(ref _disposed) != 0)
            _dataset.Dispose();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
