#nullable enable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// A forward-only Stata reader. One batch stream may be active at a time.
/// </summary>
public sealed class StataReader : IDisposable, IAsyncDisposable
{
    private readonly object _gate = new();
    private StataArrowStream? _active;
    private bool _disposed;
    private int _sourceDisposed;
    internal StataDataset Data { get; }
    internal StataReader(StataDataset data) => Data = data;

    /// <summary>Parse and index a dta file.</summary>
    public static ValueTask<StataReader> OpenAsync(
        string path,
        StataReaderOptions? options = null,
        IProgress<StataProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return OpenSourceAsync(
            new SasFileDataSource(path),
            options ?? new StataReaderOptions(),
            progress,
            cancellationToken);
    }

    /// <summary>
    /// Parse and index a dta file from a seekable stream.
    /// </summary>
    public static ValueTask<StataReader> OpenAsync(
        Stream seekableStream,
        StataReaderOptions? options = null,
        IProgress<StataProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        return OpenSourceAsync(
            new SasStreamDataSource(seekableStream),
            options ?? new StataReaderOptions(),
            progress,
            cancellationToken);
    }

    /// <summary>The complete Stata/Arrow mapping for one value mode.</summary>
    public DataFrameDescription GetMetadata(
        StataValueMode mode = StataValueMode.SplitMissingTemporal)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!Enum.IsDefined(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode));
            }
            return Data.Description(mode);
        }
    }

    /// <summary>The immutable schema produced by <see cref="GetRecordBatchStream" />.</summary>
    public Schema GetArrowSchema(StataReadOptions? options = null)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            return new StataProjection(Data, options ?? new StataReadOptions(), false).Schema;
        }
    }

    /// <summary>
    /// Begin the asynchronous forward-only pull stream. Only one stream may be
    /// active per reader.
    /// </summary>
    public IArrowArrayStream GetRecordBatchStream(
        StataReadOptions? options = null,
        IProgress<StataProgress>? progress = null)
    {
        lock (_gate)
        {
            ThrowIfDisposed();
            // The reader is forward-only, so a second stream at the same time is refused instead
            // of being queued.
            if (_active is not null)
            {
                throw new InvalidOperationException(
                    "Only one Stata Arrow stream may be active per reader.");
            }
            var projection = new StataProjection(Data, options ?? new StataReadOptions(), true);
            // ReleaseStream runs when the stream ends. It clears _active and, if the reader was
            // disposed meanwhile, releases the source.
            _active = new StataArrowStream(Data, projection, progress, ReleaseStream);
            return _active;
        }
    }

    private void ReleaseStream()
    {
        bool disposeSource;
        lock (_gate)
        {
            _active = null;
            // The flag is read under the lock, but the source is released outside it, so no I/O
            // happens while holding _gate.
            disposeSource = _disposed;
        }
        if (disposeSource)
        {
            DisposeSource();
        }
    }

    public void Dispose()
    {
        StataArrowStream? active;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before anything is released, so a second Dispose returns at once and
            // new calls throw.
            _disposed = true;
            active = _active;
        }
        // When a stream is still open, the source belongs to it. Disposing the stream reaches
        // ReleaseStream, which sees _disposed and releases the source there.
        if (active is not null)
        {
            active.Dispose();
            return;
        }
        DisposeSource();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private void DisposeSource()
    {
        // The ReleaseStream continuation and external Dispose may race after
        // _active has been cleared; the source must be released exactly once.
        if (Interlocked.Exchange(ref _sourceDisposed, 1) == 0)
        {
            Data.Source.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    private static async ValueTask<StataReader> OpenSourceAsync(
        ISasDataSource source,
        StataReaderOptions options,
        IProgress<StataProgress>? progress,
        CancellationToken token)
    {
        try
        {
            var data = await StataParser.ParseAsync(
                source, options, progress, token).ConfigureAwait(false);
            // Cancellation racing a successful parse: throwing here lets the
            // catch below release the source.
            token.ThrowIfCancellationRequested();
            // The reader takes over the source once it is returned; until then, this method must
            // release it on any failure.
            return new StataReader(data);
        }
        catch
        {
            // A failure of any kind during parsing, including cancellation, releases the source
            // before the exception continues.
            await source.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
