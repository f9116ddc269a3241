using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;
/// <summary>Reads R native-format objects as Arrow record-batch streams.</summary>
public sealed class RReader : IDisposable, IAsyncDisposable
{
    private readonly RDataset _data;
    private readonly object _gate = new();
    private RArrowStream? _stream;
    private bool _leased, _disposed, _released;
    private RReader(RDataset data) => _data = data;

    /// <summary>Opens an R .rda or .rds file from disk.</summary>
    public static ValueTask<RReader> OpenAsync(string path, RReaderOptions? options = null, IProgress<RProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return OpenAsync(new SasFileDataSource(path), options, progress, cancellationToken);
    }

    /// <summary>Opens a caller-retained seekable R .rda or .rds stream by using it directly.</summary>
    public static ValueTask<RReader> OpenAsync(Stream seekableStream, RReaderOptions? options = null, IProgress<RProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        return OpenAsync(new SasStreamDataSource(seekableStream), options, progress, cancellationToken);
    }

    private static async ValueTask<RReader> OpenAsync(ISasDataSource source, RReaderOptions? options, IProgress<RProgress>? progress, CancellationToken token)
    {
        RDataset? data = null;
        try
        {
            token.ThrowIfCancellationRequested();
            data = new RDataset(source, options ?? new RReaderOptions());
            await data.OpenAsync(progress, token).ConfigureAwait(false);
            return new RReader(data);
        }
        catch (Exception failure)
        {
            // Until the dataset exists the source has no owner but this method. After that the
            // dataset owns it, so only one of the two is disposed.
            if (data is null)
                source.Dispose();
            else
                data.Dispose();
            // Arithmetic overflow while opening means the file declares sizes that cannot be
            // represented. It is reported as invalid data rather than as a runtime fault.
            if (failure is OverflowException)
                throw new InvalidDataException("An R count, extent, or dimension product overflows its supported geometry.", failure);
            throw;
        }
    }

    /// <summary>Returns source-authored R metadata; omitted view options default to decoded metadata and data.</summary>
    public RFileDescription GetMetadata(RValueView? view = null) { ThrowIfDisposed(); return _data.Descriptions[(int)(view ?? RValueView.Decoded(true, true)).Mode]; }
    /// <summary>Returns the deterministic Arrow schema of one supported selected R frame.</summary>
    public Schema GetArrowSchema(DataFrameDescription frame, RReadOptions? readOptions = null) => Projection(frame, readOptions).Schema;
    /// <summary>Returns the Arrow schema when the file contains exactly one supported frame.</summary>
    public Schema GetArrowSchema(RReadOptions? readOptions = null) => GetArrowSchema(OnlyFrame(), readOptions);
    /// <summary>Returns retained R factor-level strings for one selected reader column.</summary>
    public async ValueTask<IArrowArray> ReadFactorLevelsAsync(DataFrameDescription frame, int sourceColumnIndex, CancellationToken cancellationToken = default)
    {
        RFrame selected = Frame(frame);
        // The unsigned comparison rejects negative indices and indices past the end in one test.
        if ((uint)sourceColumnIndex >= (uint)selected.Columns[0].Length) throw new ArgumentOutOfRangeException(nameof(sourceColumnIndex));
        RColumnPlan column = selected.Columns[0][sourceColumnIndex];
        if (column.Kind != RColumnKind.Factor || column.Issue is not null) throw new NotSupportedException(column.Issue ?? "The column has no established factor dictionary.");
        lock (_gate) Acquire();
        IArrowArray? array = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using RAccessor accessor = new(_data);
            array = await accessor.RetainFactorLevelsAsync(column, MemoryAllocator.Default.Value, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // The reader may have been disposed while the await was pending. A result is not
            // handed out in that case.
            ThrowIfDisposed();
            // Ownership moves to the caller by clearing the local before returning. Any failure
            // earlier, including disposal during the await, leaves the array set so the finally
            // block frees it.
            IArrowArray result = array;
            array = null;
            return result;
        }
        finally
        {
            array?.Dispose();
            Release();
        }
    }
    /// <summary>Returns a lazy Arrow stream for one selected supported frame.</summary>
    public IArrowArrayStream GetRecordBatchStream(DataFrameDescription frame, RReadOptions? readOptions = null, IProgress<RProgress>? progress = null) => Create(Projection(frame, readOptions), progress);
    /// <summary>Returns the only frame-batch stream when the file contains one supported frame.</summary>
    public IArrowArrayStream GetRecordBatchStream(RReadOptions? readOptions = null, IProgress<RProgress>? progress = null) => GetRecordBatchStream(OnlyFrame(), readOptions, progress);

    /// <summary>Returns the deterministic Arrow schema of one selected R grouping key table.</summary>
    public Schema GetGroupKeyArrowSchema(DataFrameDescription frame, RGroupingLayout? profile = null, RReadOptions? readOptions = null) => GroupKeys(frame, profile, readOptions).Schema;
    /// <summary>Returns a lazy Arrow stream whose rows correspond one-to-one with R groups.</summary>
    public IArrowArrayStream GetGroupKeyRecordBatchStream(DataFrameDescription frame, RGroupingLayout? profile = null, RReadOptions? readOptions = null, IProgress<RProgress>? progress = null) => Create(GroupKeys(frame, profile, readOptions), progress);
    /// <summary>Returns the fixed Arrow schema of R named grouping classifications.</summary>
    public Schema GetGroupMembershipArrowSchema(DataFrameDescription frame, RGroupingLayout? profile = null)
    {
        Group(frame, profile);
        return RProjection.MembershipSchema;
    }

    /// <summary>Returns a lazy slot-major Arrow stream of R named grouping classifications.</summary>
    public IArrowArrayStream GetGroupMembershipRecordBatchStream(DataFrameDescription frame, RGroupingLayout? profile = null, RReadOptions? readOptions = null, IProgress<RProgress>? progress = null)
    {
        RGroupingPlan group = Group(frame, profile);
        RReadOptions options = readOptions ?? new RReadOptions();
        // The membership schema is fixed, so any column selection is refused rather than ignored.
        if (options.Selection.Names is not null || options.Selection.Indices is not null)
            throw new ArgumentException("Grouping memberships have a fixed coordinate schema.", nameof(readOptions));
        return Create(new RProjection(_data.Options, options, group), progress);
    }

    private RProjection GroupKeys(DataFrameDescription frame, RGroupingLayout? profile, RReadOptions? options)
    {
        RGroupingPlan group = Group(frame, profile);
        // A negative KeyFrame marks a grouping with no key frame.
        if (group.KeyFrame < 0) throw new NotSupportedException("This grouping profile has no established group-key frame.");
        RFrame keyFrame = _data.Frames[group.KeyFrame];
        RReadOptions readOptions = options ?? new RReadOptions();
        // When the caller selects no columns, the grouping's own key columns become the default
        // projection.
        if (readOptions.Selection.Names is null && readOptions.Selection.Indices is null)
            readOptions = readOptions with { Selection = ColumnSelection.ByIndices(group.KeyColumns) };
        return new RProjection(_data, keyFrame, frame.R!.View.Mode, readOptions);
    }

    private RGroupingPlan Group(DataFrameDescription description, RGroupingLayout? profile)
    {
        RFrame frame = Frame(description);
        // With no profile, every grouping matches, so a frame with several groupings needs an
        // explicit profile.
        RGroupingPlan[] matching = [.. frame.Groups.Where(group => !profile.HasValue || group.Layout == profile.Value)];
        if (matching.Length != 1) throw new ArgumentException("Select one established grouping profile; mixed profiles require an explicit selection.", nameof(profile));
        if (matching[0].Issue is { } issue) throw new NotSupportedException(issue);
        return matching[0];
    }

    private RProjection Projection(DataFrameDescription description, RReadOptions? options) =>
        new(_data, Frame(description), description.R!.View.Mode, options ?? new RReadOptions());

    private RFrame Frame(DataFrameDescription description)
    {
        ThrowIfDisposed(); ArgumentNullException.ThrowIfNull(description);
        RFrameMetadata? metadata = description.R;
        // The description must come from this reader's own dataset and view: same origin, an index
        // in range, and reference identity with the retained metadata. A look-alike copy or one
        // from another reader is rejected.
        if (metadata is null || metadata.Origin != _data.Origin || metadata.FrameIndex < 0 || metadata.FrameIndex >= _data.Frames.Count ||
            !ReferenceEquals(description, _data.Frames[metadata.FrameIndex].Metadata[(int)metadata.View.Mode]))
            throw new ArgumentException("Select a frame description returned by this R reader.", nameof(description));
        return _data.Frames[metadata.FrameIndex];
    }

    private DataFrameDescription OnlyFrame()
    {
        RFileDescription file = GetMetadata();
        // Only frame and workspace roles count as selectable. An .rda file is accepted implicitly
        // only when its single candidate is a plain frame.
        DataFrameDescription[] frames = [.. file.Frames.Where(frame => frame.R!.Role is RFrameRole.Frame or RFrameRole.Workspace)];
        if (frames.Length != 1 || (file.Format == RFileFormat.Rda && frames[0].R!.Role != RFrameRole.Frame))
            throw new InvalidOperationException("Select a frame description explicitly for this R file.");
        return frames[0];
    }

    private RArrowStream Create(RProjection projection, IProgress<RProgress>? progress)
    { lock (_gate) { Acquire(); try { _stream = new(_data, projection, progress, Release); return _stream; } catch { Release(); throw; } } }

    /// <summary>Returns a stable page of object-level R diagnostics. Every entry is retained lazy metadata; no Arrow stream or value copy is materialized.</summary>
    public ValueTask<IReadOnlyList<RObjectDescription>> GetObjectDescriptionsAsync(long firstObjectIndex, int count = 256, CancellationToken cancellationToken = default)
    {
        // The page size is capped at MaximumMetadataBytes / 512, an assumed budget of 512 bytes
        // per description. A start equal to Count is allowed and yields an empty page.
        if (firstObjectIndex < 0 || firstObjectIndex > _data.Index.Count || count < 0 || count > _data.Options.MaximumMetadataBytes / 512)
            throw new ArgumentOutOfRangeException(nameof(firstObjectIndex));
        lock (_gate) Acquire();
        try
        {
            // The page is clipped to the remaining objects. For example, with Count 1000, start
            // 900 and count 256, it returns 100.
            int actual = (int)Math.Min(count, _data.Index.Count - firstObjectIndex);
            RObjectDescription[] descriptions = new RObjectDescription[actual];
            for (int index = 0; index < actual; index++) { cancellationToken.ThrowIfCancellationRequested(); descriptions[index] = _data.ObjectDescription(firstObjectIndex + index); }
            return ValueTask.FromResult<IReadOnlyList<RObjectDescription>>(Array.AsReadOnly(descriptions));
        }
        finally { Release(); }
    }

    /// <summary>Returns a stable bounded page of retained child indices. Object indices and edge arrays do not retain any value payload or stream.</summary>
    public ValueTask<IReadOnlyList<long>> GetObjectChildrenAsync(long objectIndex, long firstChild = 0, int count = 256, CancellationToken cancellationToken = default)
    {
        lock (_gate) Acquire();
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The cap budgets 8 bytes per returned index against MaximumMetadataBytes.
            if (objectIndex < 0 || objectIndex >= _data.Index.Count || firstChild < 0 || count < 0 || count > _data.Options.MaximumMetadataBytes / sizeof(long))
                throw new ArgumentOutOfRangeException(nameof(objectIndex));
            RNode node = _data.Index.Get(objectIndex);
            long children = RDataset.ChildCount(node);
            // A firstChild equal to the child count is allowed and returns an empty page.
            if (firstChild > children) throw new ArgumentOutOfRangeException(nameof(firstChild));
            long[] result = new long[(int)Math.Min(count, children - firstChild)];
            for (int index = 0; index < result.Length; index++) { cancellationToken.ThrowIfCancellationRequested(); result[index] = _data.Index.Edge(node.Children, firstChild + index); }
            return ValueTask.FromResult<IReadOnlyList<long>>(Array.AsReadOnly(result));
        }
        finally { Release(); }
    }

    /// <summary>Reads bounded bytes from a retained XDR payload; prefer a right-sized destination rather than materializing truncated large objects.</summary>
    public async ValueTask<int> ReadPayloadAsync(RPayloadReference payload, Memory<byte> destination, long payloadOffset = 0, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        if (payload.Origin != _data.Origin || payloadOffset < 0 || payloadOffset > payload.Length) throw new ArgumentException("The payload must belong to this reader and the offset must be within it.", nameof(payload));
        lock (_gate) Acquire();
        try
        {
            // At most the remaining payload bytes are read, so a larger destination is only partly
            // filled. The return value tells how many bytes were read.
            int count = (int)Math.Min(destination.Length, payload.Length - payloadOffset);
            await _data.Source.ReadExactlyAsync(payload.Offset + payloadOffset, destination[..count], cancellationToken).ConfigureAwait(false);
            ThrowIfDisposed();
            return count;
        }
        finally { Release(); }
    }

    private void Acquire()
    {
        ThrowIfDisposed();
        // There is a single lease across streams, payload reads and metadata pages. A second
        // caller fails immediately instead of waiting.
        if (_leased) throw new InvalidOperationException("Only one R Arrow stream or raw-payload operation may be active at a time.");
        _leased = true;
    }
    /// <summary>
    /// Release runs from the stream's completion callback as well as from method finally blocks, so
    /// it takes the gate itself. Clearing the lease and the stream reference here lets a deferred
    /// disposal finish through ReleaseSource.
    /// </summary>
    private void Release() { lock (_gate) { _leased = false; _stream = null; ReleaseSource(); } }
    /// <summary>
    /// The dataset is disposed only once, only after Dispose has been called, and only while no
    /// lease is active. Whichever of Dispose or the final Release comes last performs it.
    /// </summary>
    private void ReleaseSource() { if (_disposed && !_leased && !_released) { _released = true; _data.Dispose(); } }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Disposal does not wait for an active lease. It disposes any open stream, and if a lease is
    /// still held, the dataset stays open until that lease's Release.
    /// </summary>
    public void Dispose() { lock (_gate) { if (!_disposed) { _disposed = true; _stream?.Dispose(); ReleaseSource(); } } }
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
