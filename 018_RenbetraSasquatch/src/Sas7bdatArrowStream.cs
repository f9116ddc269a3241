/*
 * Exposes a SAS dataset's rows as an Arrow record-batch stream, pulling rows from a lazily opened
 * cursor and packing up to BatchSize rows into each batch. Each read claims a one-reader flag, so
 * overlapping reads are rejected. The read that reaches the end disposes the cursor and invokes
 * the lease-release callback. Dispose can race with a read; when a read is in flight, that read's
 * finally block performs the cleanup instead. With a progress sink, the stream reports a start,
 * time-throttled intermediate updates and a completion; any read failure aborts the stream so
 * later reads return null.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class Sas7bdatArrowStream : IArrowArrayStream
{
    /// <summary>
    /// Must stay a power of two because the check is a bit mask: (rows &amp; 1023) == 0 fires at
    /// rows 1024, 2048 and so on.
    /// </summary>
    private const long ProgressRowInterval = 1024;
    /// <summary>
    /// A tenth of a second in Stopwatch ticks, so intermediate reports go out at most about ten
    /// times a second; Math.Max keeps the interval at least one tick.
    /// </summary>
    private static readonly long ProgressTimestampInterval = Math.Max(
        1,
        Stopwatch.Frequency / 10);

    private readonly InternalSasDataset _dataset;
    private readonly ArrowProjectionPlan _projection;
    private readonly Sas7bdatReadOptions _options;
    private readonly IProgress<Sas7bdatProgress>? _progress;
    /// <summary>
    /// Set to null on first release, so the callback runs at most once across the finish, abort and
    /// dispose paths.
    /// </summary>
    private Action? _releaseReaderLease;

    private SasRowCursor? _cursor;
    private long _rowsProcessed;
    private long _lastProgressTimestamp;
    /// <summary>
    /// Page count seen after the previous row; a change forces a progress check even between
    /// row-interval boundaries.
    /// </summary>
    private long _lastObservedPage;
    /// <summary>
    /// These int fields act as 0/1 flags and are changed through Interlocked and Volatile, so read,
    /// dispose and finish paths on different threads agree.
    /// </summary>
    private int _readInProgress;
    private int _started;
    private int _ended;
    private int _disposed;

    public Sas7bdatArrowStream(
        InternalSasDataset dataset,
        ArrowProjectionPlan projection,
        Sas7bdatReadOptions options,
        IProgress<Sas7bdatProgress>? progress,
        Action releaseReaderLease)
    {
        _dataset = dataset ?? throw new ArgumentNullException(nameof(dataset));
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
        _releaseReaderLease = releaseReaderLease
            ?? throw new ArgumentNullException(nameof(releaseReaderLease));
    }

    public Schema Schema => _projection.Schema;

    public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Claims the flag atomically; a second concurrent caller throws here without touching the
        // flag the first caller owns.
        if (Interlocked.CompareExchange(ref _readInProgress, 1, 0) != 0)
        {
            throw new InvalidOperationException(
                "Concurrent reads from one Arrow record-batch stream are not supported.");
        }

        // Dispose may have run after ThrowIfDisposed but while this call held the flag, in which
        // case it skipped cleanup; this call must release the flag and clean up before throwing.
        if (Volatile.Read(ref _disposed) != 0)
        {
            Volatile.Write(ref _readInProgress, 0);
            CleanupResources();
            ThrowIfDisposed();
        }

        // After a finish or abort, every later call returns null, the end-of-stream signal.
        if (Volatile.Read(ref _ended) != 0)
        {
            Volatile.Write(ref _readInProgress, 0);
            if (Volatile.Read(ref _disposed) != 0)
            {
                CleanupResources();
            }

            return ValueTask.FromResult<RecordBatch?>(null);
        }

        return _progress is null
            ? ReadNextWithoutProgressAsync(cancellationToken)
            : ReadNextWithProgressAsync(cancellationToken);
    }

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // An in-flight read owns the one-reader lease and finalization.
        if (Volatile.Read(ref _readInProgress) == 0)
        {
            CleanupResources();
        }
    }

    private async ValueTask<RecordBatch?> ReadNextWithoutProgressAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            var cursor = await EnsureCursorAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfDisposed();

            // Capacity is sized from the rows left, so the last batch does not over-allocate.
            using var batchBuilder = new ArrowBatchBuilder(
                _projection,
                _dataset.Header.ByteOrder,
                _dataset.TextEncoding,
                GetNextBatchCapacity(cursor));

            while (batchBuilder.Length < _options.BatchSize)
            {
                var hasRow = await cursor.MoveNextAsync(cancellationToken).ConfigureAwait(false);
                ThrowIfDisposed();

                if (!hasRow)
                {
                    // An empty builder yields null, which the caller reads as end of stream. The
                    // batch is built before finishing; if finishing throws, it is disposed because
                    // it never reaches the caller.
                    RecordBatch? finalBatch = batchBuilder.Length == 0 ? null : batchBuilder.Build();
                    try
                    {
                        await FinishAsync(reportCompletion: false).ConfigureAwait(false);
                    }
                    catch
                    {
                        finalBatch?.Dispose();
                        throw;
                    }

                    return finalBatch;
                }

                batchBuilder.AppendRow(cursor.Current.Span, cursor.PhysicalRowIndex);
            }

            ThrowIfDisposed();
            return batchBuilder.Build();
        }
        catch
        {
            // Abort marks the stream ended and releases the cursor and lease, so after the
            // exception propagates later reads return null.
            await AbortAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Clearing the flag and then checking the disposed flag covers a Dispose that skipped
            // cleanup because this read held the flag.
            Volatile.Write(ref _readInProgress, 0);
            if (Volatile.Read(ref _disposed) != 0)
            {
                CleanupResources();
            }
        }
    }

    private async ValueTask<RecordBatch?> ReadNextWithProgressAsync(
        CancellationToken cancellationToken)
    {
        try
        {
            // Only the first call reports a start; later calls return early.
            ReportStart();
            ThrowIfDisposed();

            var cursor = await EnsureCursorAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfDisposed();

            using var batchBuilder = new ArrowBatchBuilder(
                _projection,
                _dataset.Header.ByteOrder,
                _dataset.TextEncoding,
                GetNextBatchCapacity(cursor));

            while (batchBuilder.Length < _options.BatchSize)
            {
                var hasRow = await cursor.MoveNextAsync(cancellationToken).ConfigureAwait(false);
                ThrowIfDisposed();

                if (!hasRow)
                {
                    RecordBatch? finalBatch = batchBuilder.Length == 0 ? null : batchBuilder.Build();
                    try
                    {
                        await FinishAsync(reportCompletion: true).ConfigureAwait(false);
                    }
                    catch
                    {
                        finalBatch?.Dispose();
                        throw;
                    }

                    return finalBatch;
                }

                batchBuilder.AppendRow(cursor.Current.Span, cursor.PhysicalRowIndex);
                _rowsProcessed++;

                var observedPage = cursor.PagesProcessed;
                var pageChanged = observedPage != _lastObservedPage;
                if (pageChanged)
                {
                    _lastObservedPage = observedPage;
                }

                // For example, rows 1024 and 2048 always reach the check, as does any row on a new
                // page; MaybeReportIntermediate still applies the time throttle.
                if (pageChanged || (_rowsProcessed & (ProgressRowInterval - 1)) == 0)
                {
                    MaybeReportIntermediate(cursor);
                    ThrowIfDisposed();
                }
            }

            ThrowIfDisposed();
            return batchBuilder.Build();
        }
        catch
        {
            await AbortAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            Volatile.Write(ref _readInProgress, 0);
            if (Volatile.Read(ref _disposed) != 0)
            {
                CleanupResources();
            }
        }
    }

    private ValueTask<SasRowCursor> EnsureCursorAsync(
        CancellationToken cancellationToken)
    {
        var cursor = Volatile.Read(ref _cursor);
        return cursor is null
            ? CreateCursorAsync(cancellationToken)
            : ValueTask.FromResult(cursor);
    }

    private async ValueTask<SasRowCursor> CreateCursorAsync(
        CancellationToken cancellationToken)
    {
        var candidate = await _dataset.OpenRowCursorAsync(
            _options.IncludeDeletedRows,
            cancellationToken).ConfigureAwait(false);

        // Publishes the new cursor only if none is set; if another cursor was published first, the
        // new one is disposed and the published one is reused.
        var published = Interlocked.CompareExchange(ref _cursor, candidate, null);
        if (published is not null)
        {
            candidate.Dispose();
            return published;
        }

        return candidate;
    }

    private void ReportStart()
    {
        if (Interlocked.Exchange(ref _started, 1) != 0)
        {
            return;
        }

        // Seeds the throttle so the first intermediate report waits a full interval after the
        // start.
        _lastProgressTimestamp = Stopwatch.GetTimestamp();
        _progress!.Report(new Sas7bdatProgress(
            Sas7bdatProgressPhase.ReadingRecordBatches,
            1,
            1,
            0,
            _dataset.Header.PageCount,
            0,
            TotalRows,
            0,
            _dataset.Header.FileLength));
    }

    private void MaybeReportIntermediate(SasRowCursor cursor)
    {
        var timestamp = Stopwatch.GetTimestamp();
        if (timestamp - _lastProgressTimestamp < ProgressTimestampInterval)
        {
            return;
        }

        _lastProgressTimestamp = timestamp;
        // Counts are clamped to the header totals, so reported progress never exceeds 100 percent
        // even if the cursor counts more.
        _progress!.Report(new Sas7bdatProgress(
            Sas7bdatProgressPhase.ReadingRecordBatches,
            1,
            1,
            Math.Min(cursor.PagesProcessed, _dataset.Header.PageCount),
            _dataset.Header.PageCount,
            Math.Min(_rowsProcessed, TotalRows),
            TotalRows,
            Math.Min(cursor.BytesProcessed, _dataset.Header.FileLength),
            _dataset.Header.FileLength));
    }

    private async ValueTask FinishAsync(bool reportCompletion)
    {
        ThrowIfDisposed();

        // Only the first finish proceeds; a repeated call does no further disposal, reporting or
        // release.
        if (Interlocked.Exchange(ref _ended, 1) != 0)
        {
            return;
        }

        // Exchange hands the cursor to exactly one disposer, whichever of finish, abort or dispose
        // gets here first.
        var cursor = Interlocked.Exchange(ref _cursor, null);
        if (cursor is not null)
        {
            await cursor.DisposeAsync().ConfigureAwait(false);
        }

        if (reportCompletion)
        {
            _progress!.Report(new Sas7bdatProgress(
                Sas7bdatProgressPhase.ReadingRecordBatches,
                1,
                1,
                _dataset.Header.PageCount,
                _dataset.Header.PageCount,
                TotalRows,
                TotalRows,
                _dataset.Header.FileLength,
                _dataset.Header.FileLength));
            // The progress callback may dispose the stream, which surfaces here as
            // ObjectDisposedException.
            ThrowIfDisposed();
        }

        ReleaseReaderLease();
    }

    private async ValueTask AbortAsync()
    {
        // Set unconditionally, since abort must end the stream even after a partial finish.
        Interlocked.Exchange(ref _ended, 1);

        var cursor = Interlocked.Exchange(ref _cursor, null);
        if (cursor is not null)
        {
            await cursor.DisposeAsync().ConfigureAwait(false);
        }

        ReleaseReaderLease();
    }

    private void ReleaseReaderLease()
    {
        Interlocked.Exchange(ref _releaseReaderLease, null)?.Invoke();
    }

    private void CleanupResources()
    {
        // Uses synchronous Dispose because this runs from Dispose() as well as from read paths.
        Interlocked.Exchange(ref _cursor, null)?.Dispose();
        ReleaseReaderLease();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }

    private int GetNextBatchCapacity(SasRowCursor cursor)
    {
        // For example, with 10,000 total rows, 9,500 processed and a BatchSize of 2,048, the
        // capacity is 500; with none left, it is clamped up to 1.
        var rowsRemaining = Math.Max(0L, TotalRows - cursor.RowsProcessed);
        return checked((int)Math.Max(1L, Math.Min(
            (long)_options.BatchSize,
            rowsRemaining)));
    }

    /// <summary>
    /// The total includes deleted rows only when the options ask the cursor to return them.
    /// </summary>
    private long TotalRows => _options.IncludeDeletedRows
        ? _dataset.ReadableRowCount
        : _dataset.LogicalRowCount;
}
