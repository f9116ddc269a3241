/*
 * Opens an XPORT transport library from a file path or a seekable stream and parses its metadata
 * before a reader exists. When integer inference is enabled, a second pass runs before the reader
 * exists. The reader then serves member metadata, Arrow schemas and Arrow record-batch streams
 * over the parsed dataset. OpenOwnedSourceAsync holds the data source until a reader takes it
 * over, and if parsing fails it disposes whatever it has built. A one-slot lease limits the reader
 * to one batch stream at a time, and the stream's dispose callback gives the lease back. Once the
 * reader is marked disposed, giving back the lease also disposes the dataset, so the dataset can
 * outlive Dispose while a stream is still running.
 */
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;
namespace Renbetra.Sasquatch;

/// <summary>
/// Settings fixed at open time. ValidateOptions rejects a null encoding, undefined enum values and
/// a two-digit-year window start outside 1..9900. Setting InferIntegerTypes makes progress report
/// two passes instead of one.
/// </summary>
public sealed class SasXportReaderOptions
{
    public bool InferIntegerTypes { get; init; }
    public System.Text.Encoding TextEncoding { get; init; } = System.Text.Encoding.Latin1;
    public bool ConvertTemporalValues { get; init; } = true;
    /// <summary>
    /// First year of the 100-year window the parser uses for two-digit years.
    /// </summary>
    public int TwoDigitYearWindowStart { get; init; } = 1920;
    public CharacterOutput CharacterOutput { get; init; }
    public SasXportAmbiguousRowCountPolicy AmbiguousRowCountPolicy { get; init; }
}

/// <summary>
/// Per-stream settings that ArrowProjectionPlan.Create turns into the projected schema;
/// GetRecordBatchStream substitutes a default instance when none is given.
/// </summary>
public sealed class SasXportReadOptions
{
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;
    public bool IncludeMissingCompanions { get; init; } = true;
    public int BatchSize { get; init; } = 65536;
}


/// <summary>Reads a single transport library from local storage or a seekable stream.</summary>
/// <remarks>
/// Transport metadata is parsed before the reader is created. A reader may
/// create several Arrow batch streams over its lifetime, but only one may be
/// active at a time.
/// </remarks>
public sealed class SasXportReader : IDisposable, IAsyncDisposable
{
    private readonly SasXportDataset _dataset;
    /// <summary>
    /// Stream that currently holds the lease, published so Dispose can find and dispose it;
    /// ReleaseBatchStreamLease clears it.
    /// </summary>
    private SasXportArrowStream? _activeStream;
    /// <summary>
    /// Lease flag, 0 or 1, switched with Interlocked so that only one caller at a time can obtain a
    /// batch stream.
    /// </summary>
    private int _activeBatchStream;
    /// <summary>
    /// Becomes 1 on the first Dispose and never returns to 0; it is read with Volatile so other
    /// threads see the change.
    /// </summary>
    private int _disposed;

    private SasXportReader(SasXportDataset dataset)
    {
        _dataset = dataset;
    }

    /// <summary>
    /// Opens a disk-backed XPORT library without materializing it into memory.
    /// </summary>
    /// <remarks>
    /// Metadata parsing and optional integer-type inference complete before the
    /// reader is returned.
    /// </remarks>
    public static ValueTask<SasXportReader> OpenAsync(
        string path,
        SasXportReaderOptions? options = null,
        IProgress<SasXportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The file source belongs to the reader from here on; if opening fails,
        // OpenOwnedSourceAsync disposes it.
        return OpenOwnedSourceAsync(new SasFileDataSource(path), options, progress, cancellationToken);
    }

    /// <summary>
    /// Opens a seekable caller-owned random-access stream.
    /// </summary>
    /// <remarks>
    /// The stream must remain readable, seekable, and exclusively available for
    /// reads until the reader has been disposed.
    /// </remarks>
    public static ValueTask<SasXportReader> OpenAsync(
        Stream seekableStream,
        SasXportReaderOptions? options = null,
        IProgress<SasXportProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        // The caller's stream is wrapped in a data source; on failure OpenOwnedSourceAsync
        // disposes that wrapping source.
        return OpenOwnedSourceAsync(new SasStreamDataSource(seekableStream), options, progress, cancellationToken);
    }

    /// <summary>Lightweight metadata and member catalog for this reader.</summary>
    public SasXportDescription GetMetadata()
    {
        ThrowIfDisposed();
        return _dataset.Description;
    }

    /// <summary>Gets the Arrow schema that GetRecordBatchStream will produce.</summary>
    public Schema GetArrowSchema(int memberIndex, SasXportReadOptions? options = null)
    {
        ThrowIfDisposed();
        // A projection plan is built only to read its schema, from the same member description a
        // batch stream would use.
        return ArrowProjectionPlan.Create(GetMember(memberIndex).DataFrame, options).Schema;
    }

    /// <summary>Gets the schema for a one-member library.</summary>
    public Schema GetArrowSchema(SasXportReadOptions? options = null)
    {
        // GetOnlyMemberIndex throws unless the library has exactly one member, so this always asks
        // for member 0.
        return GetArrowSchema(GetOnlyMemberIndex(), options);
    }

    /// <summary>
    /// Streams one analytical member as Arrow record batches.
    /// </summary>
    /// <remarks>
    /// Only one batch stream may be active for this reader at a time.
    /// </remarks>
    public IArrowArrayStream GetRecordBatchStream(int memberIndex, SasXportReadOptions? options = null, IProgress<SasXportProgress>? progress = null)
    {
        ThrowIfDisposed();
        var member = GetMember(memberIndex);
        options ??= new SasXportReadOptions();
        // The plan is built before the lease is taken, so a bad member index or bad options throw
        // without touching the lease.
        var plan = ArrowProjectionPlan.Create(member.DataFrame, options);
        // Only the caller that swaps the flag from 0 to 1 proceeds. A concurrent second caller
        // sees 1 and throws.
        if (Interlocked.CompareExchange(ref _activeBatchStream, 1, 0) != 0)
        {
            throw new InvalidOperationException("Only one XPORT Arrow record-batch stream may be active for a reader at a time.");
        }

        try
        {
            // Checked again after taking the lease, because Dispose may have run between the first
            // check and the exchange.
            ThrowIfDisposed();
            // Declared before construction so the dispose callback can capture the variable; it
            // holds the new stream before that callback can run.
            SasXportArrowStream? stream = null;
            stream = new SasXportArrowStream(_dataset, memberIndex, plan, options, progress, () => BatchStreamDisposed(stream!));
            // Published so a concurrent Dispose can dispose this stream.
            Volatile.Write(ref _activeStream, stream);
            // If Dispose ran after the re-check, it may have missed this stream. The stream is
            // disposed here, which runs its callback and releases the lease, and then
            // ObjectDisposedException is thrown.
            if (Volatile.Read(ref _disposed) != 0)
            {
                stream.Dispose();
                ThrowIfDisposed();
            }

            return stream;
        }
        catch
        {
            // Any failure before the stream is returned gives the lease back; passing null clears
            // _activeStream whatever it holds.
            ReleaseBatchStreamLease(null);
            throw;
        }
    }

    /// <summary>Streams a one-member library.</summary>
    public IArrowArrayStream GetRecordBatchStream(SasXportReadOptions? options = null, IProgress<SasXportProgress>? progress = null)
    {
        return GetRecordBatchStream(GetOnlyMemberIndex(), options, progress);
    }

    /// <summary>
    /// Prevents new work and disposes immediately when no batch stream is active.
    /// </summary>
    /// <remarks>
    /// Any active stream is disposed first; the dataset is released once the
    /// active stream has released its lease.
    /// </remarks>
    public void Dispose()
    {
        // Only the first call passes this exchange; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // The active stream is disposed first; its callback releases the lease.
        Volatile.Read(ref _activeStream)?.Dispose();
        // With no lease held, the dataset is disposed here. Otherwise ReleaseBatchStreamLease
        // disposes it when the stream gives the lease back.
        if (Volatile.Read(ref _activeBatchStream) == 0)
        {
            _dataset.Dispose();
        }
    }

    /// <summary>
    /// Delegates to the synchronous Dispose; nothing asynchronous is awaited.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Ownership passes from source to library to dataset to reader. Each handoff clears the
    /// previous local, so the catch block disposes only the most recently built owner.
    /// </summary>
    private static async ValueTask<SasXportReader> OpenOwnedSourceAsync(
        ISasDataSource source,
        SasXportReaderOptions? options,
        IProgress<SasXportProgress>? progress,
        CancellationToken cancellationToken)
    {
        options ??= new SasXportReaderOptions();
        InternalXportLibrary? library = null;
        SasXportDataset? dataset = null;
        try
        {
            ValidateOptions(options);
            // Pass 1 is metadata parsing and pass 2 is InferNumericTypesAsync, which runs only
            // when integer inference is on.
            var passCount = options.InferIntegerTypes ? 2 : 1;
            // XPORT data is laid out in 80-byte records, so a 16,000-byte source gives 200 records
            // for progress totals.
            var totalRecords = source.Length / 80L;
            // Initial report at zero progress. The member index, member count and total rows are
            // -1 because they are not known yet.
            progress?.Report(new SasXportProgress(
                SasXportProgressPhase.ReadingMetadata,
                1,
                passCount,
                -1,
                -1,
                0,
                totalRecords,
                0,
                -1,
                0,
                source.Length));
            var lastTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            // Throttled callback handed to the parser. It reports at most once per tenth of a
            // second (Frequency / 10 ticks, at least 1) and stays silent once records reach the
            // total, which the report after parsing covers.
            Action<long, long>? reportMetadataProgress = progress is null
                ? null
                : (records, bytes) =>
                {
                    var now = System.Diagnostics.Stopwatch.GetTimestamp();
                    if (records >= totalRecords || now - lastTimestamp < Math.Max(1L, System.Diagnostics.Stopwatch.Frequency / 10L))
                    {
                        return;
                    }

                    lastTimestamp = now;
                    // Counts are clamped to the totals so the reported fraction never exceeds 1.
                    progress.Report(new SasXportProgress(
                        SasXportProgressPhase.ReadingMetadata,
                        1,
                        passCount,
                        -1,
                        -1,
                        Math.Min(records, totalRecords),
                        totalRecords,
                        0,
                        -1,
                        Math.Min(bytes, source.Length),
                        source.Length));
                };

            library = await InternalXportParser.ParseAsync(
                source,
                options.TextEncoding,
                options.TwoDigitYearWindowStart,
                reportMetadataProgress,
                cancellationToken).ConfigureAwait(false);

            dataset = new SasXportDataset(library, options);
            // The dataset now owns the library; clearing the local keeps the catch block from
            // disposing it a second time.
            library = null;

            // Metadata pass complete: records and bytes are at their totals, and the member count
            // and selected row total are now known.
            progress?.Report(new SasXportProgress(
                SasXportProgressPhase.ReadingMetadata,
                1,
                passCount,
                -1,
                dataset.Library.Members.Length,
                totalRecords,
                totalRecords,
                0,
                dataset.TotalSelectedRows,
                source.Length,
                source.Length));

            if (options.InferIntegerTypes)
            {
                await dataset.InferNumericTypesAsync(progress, cancellationToken).ConfigureAwait(false);
            }

            var reader = new SasXportReader(dataset);
            // The reader now owns the dataset, so the catch block must not dispose it.
            dataset = null;
            return reader;
        }
        catch
        {
            // Dispose only the outermost owner built so far; the dataset and the library are the
            // objects that were given what came before them.
            if (dataset is not null)
            {
                await dataset.DisposeAsync().ConfigureAwait(false);
            }
            else if (library is not null)
            {
                await library.DisposeAsync().ConfigureAwait(false);
            }
            else
            {
                await source.DisposeAsync().ConfigureAwait(false);
            }

            throw;
        }
    }

    private static void ValidateOptions(SasXportReaderOptions options)
    {
        ArgumentNullException.ThrowIfNull(options.TextEncoding);
        if (!Enum.IsDefined(options.CharacterOutput)) throw new ArgumentOutOfRangeException(nameof(options.CharacterOutput));
        if (!Enum.IsDefined(options.AmbiguousRowCountPolicy)) throw new ArgumentOutOfRangeException(nameof(options.AmbiguousRowCountPolicy));
        var windowStart = options.TwoDigitYearWindowStart;
        // The window's last year is start + 99, so the largest start, 9900, ends at 9999, which is
        // the last year DateTime can hold.
        if (windowStart is < 1 or > 9900)
        {
            throw new ArgumentOutOfRangeException(nameof(options.TwoDigitYearWindowStart),
                "The XPORT two-digit-year window must fit a complete 100-year DateTime range.");
        }
    }

    private SasXportMemberDescription GetMember(int memberIndex)
    {
        // The unsigned comparison also catches negative indexes: -1 becomes uint.MaxValue, which
        // exceeds any member count.
        if ((uint)memberIndex >= (uint)_dataset.Description.Members.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(memberIndex));
        }

        return _dataset.Description.Members[memberIndex];
    }

    private int GetOnlyMemberIndex()
    {
        ThrowIfDisposed();
        // The parameterless overloads work only for a library with exactly one member; zero
        // members or several members throw.
        if (_dataset.Description.Members.Count != 1)
        {
            throw new InvalidOperationException("This XPORT library contains multiple members; specify a zero-based member index.");
        }

        return 0;
    }

    /// <summary>
    /// Callback given to each stream; it runs when that stream is disposed.
    /// </summary>
    private void BatchStreamDisposed(SasXportArrowStream stream)
    {
        ReleaseBatchStreamLease(stream);
    }

    private void ReleaseBatchStreamLease(SasXportArrowStream? expectedStream)
    {
        // Null comes from the failure path in GetRecordBatchStream and clears the slot whatever it
        // holds. Otherwise the slot is cleared only if it still holds this stream, so a newer
        // stream's registration survives.
        if (expectedStream is null)
        {
            Interlocked.Exchange(ref _activeStream, null);
        }
        else
        {
            Interlocked.CompareExchange(ref _activeStream, null, expectedStream);
        }

        // The lease is free again. If the reader was disposed meanwhile, the dataset disposal that
        // Dispose deferred happens now.
        Volatile.Write(ref _activeBatchStream, 0);
        if (Volatile.Read(ref _disposed) != 0)
        {
            _dataset.Dispose();
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
    }
}
