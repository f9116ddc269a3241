/*
 * Builds Arrow schemas and record-batch streams over a parsed R dataset. RReader opens a source
 * into an RDataset and maps each caller's frame description back to one of its own frames. It
 * turns read options into an RProjection that fixes the column plans, schema, row count and rows
 * per batch. RArrowStream walks that projection to fill per-column buffers and build one
 * RecordBatch per call; in membership mode it emits group, member and row coordinates instead. One
 * lease, guarded by a lock, allows a single stream or raw-object operation at a time, and
 * disposing the reader during a lease defers disposing the dataset until the lease ends.
 */
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Plan fixed before streaming starts. Membership is set only by the grouping constructor, and in
/// that mode Columns stays empty. Rows is the exact total the stream must produce, and Capacity is
/// the largest number of rows in one batch.
/// </summary>
internal sealed class RProjection {
	internal RReadOptions Options { get; }
	internal Schema Schema { get; }
	internal RColumnPlan[] Columns { get; } = [];
	internal long Rows { get; }
	internal int Capacity { get; }
	internal RGroupingPlan? Membership { get; }
	/// <summary>
	/// Rejects a non-positive batch size or byte target, a byte target above the reader's
	/// MaximumWorkingBytes, and a selection that gives both names and indices.
	/// </summary>
	private static void Validate(RReaderOptions reader, RReadOptions options) {
		if (options.BatchSize <= 0 || options.TargetBatchBytes <= 0 || options.TargetBatchBytes > reader.MaximumWorkingBytes || (options.Selection.Names != null && options.Selection.Indices != null)) throw new ArgumentException("Invalid R batch limits or conflicting projections.", nameof(options));
	}
	/// <summary>
	/// Membership rows are costed at 32 bytes each. For example, TargetBatchBytes 1000 gives 31
	/// rows per batch, and any target under 32 still gives 1, before the BatchSize cap is applied.
	/// </summary>
	internal RProjection(RReaderOptions reader, RReadOptions options, RGroupingPlan membership) {
		Validate(reader, options); Options = options; Membership = membership; Schema = MembershipSchema; Rows = membership.MembershipCount;
		Capacity = (int)Math.Min(options.BatchSize, Math.Max(1, options.TargetBatchBytes / 32));
	}
	/// <summary>
	/// Builds the plan for one frame under one interpretation mode. frame.Columns holds one array
	/// of column plans per mode, indexed by the mode's integer value.
	/// </summary>
	internal RProjection(RDataset data, RFrame frame, RInterpretation mode, RReadOptions options) {
		var reader = data.Options; Validate(reader, options); Options = options;
		// A negative row count marks a frame whose length could not be established, so it cannot
		// be streamed.
		if (frame.Rows < 0) throw new NotSupportedException("This R frame has no established row count.");
		var source = frame.Columns[(int)mode]; int[] selected;
		// Indices are copied as given and checked only in the loop below, so one index may appear
		// more than once. A name that fails to resolve, or resolves to a negative index, is
		// rejected.
		if (options.Selection.Indices != null) selected = options.Selection.Indices.ToArray();
		else if (options.Selection.Names != null) { var resolved = data.NameIndexes(frame, source); selected = new int[options.Selection.Names.Count]; for (var i = 0; i < selected.Length; i++) { if (!resolved.TryGetValue(options.Selection.Names[i], out var value) || value < 0) throw new ArgumentException("R name selection must match exactly one resolved column; use indexes for duplicate names.", nameof(options)); selected[i] = value; } }
		else selected = Enumerable.Range(0, source.Length).ToArray();
		// rowBytes starts at 1, not 0, so the capacity division below stays defined even when no
		// columns are selected.
		Columns = new RColumnPlan[selected.Length]; var fields = new Field[selected.Length]; long rowBytes = 1;
		// Each field is nullable and records its source index, value mode and name-resolution flag
		// as metadata. A column carrying an Issue blocks the whole projection. The checked sum
		// turns an oversized row estimate into an OverflowException.
		for (var i = 0; i < selected.Length; i++) { var index = selected[i]; if (index < 0 || index >= source.Length) throw new ArgumentOutOfRangeException(nameof(options), "R projection index is outside the frame."); var column = source[index]; if (column.Issue != null) throw new NotSupportedException($"R column {index}: {column.Issue}"); Columns[i] = column; fields[i] = new Field(column.Name, column.Type, true, new Dictionary<string, string> { ["r.source_index"] = index.ToString(System.Globalization.CultureInfo.InvariantCulture), ["r.value_mode"] = mode.ToString(), ["r.name_resolved"] = column.NameResolved ? "true" : "false" }); rowBytes = checked(rowBytes + column.MaximumRowBytes);}
		// For example, TargetBatchBytes 1,048,576 with two columns of 8 bytes gives rowBytes 17
		// and 61,680 rows, then capped by BatchSize. A single row larger than MaximumWorkingBytes
		// fails here instead of producing batches that can never fit.
		Rows = frame.Rows; Capacity = (int)Math.Min(options.BatchSize, Math.Max(1, options.TargetBatchBytes / rowBytes)); if (rowBytes > reader.MaximumWorkingBytes) throw new InvalidDataException("One R output row exceeds MaximumWorkingBytes.");
		Schema = new Schema(fields, new Dictionary<string, string> { ["r.value_mode"] = mode.ToString(), ["r.path"] = frame.Path });
	}
	/// <summary>
	/// Shared by every membership stream and by GetGroupMembershipArrowSchema, so both always
	/// report the same three non-nullable Int64 columns.
	/// </summary>
	internal static Schema MembershipSchema { get; } = new(
		[new Field("group_index", Int64Type.Default, false), new Field("member_index", Int64Type.Default, false), new Field("row_index", Int64Type.Default, false)],
		new Dictionary<string, string> { ["r.view"] = "group-membership" });
}

/// <summary>
/// Lazy cursor over one projection. _completed counts rows already emitted and is the only read
/// position. The membership fields below keep the current group and member between calls, so a
/// group can span several batches.
/// </summary>
internal sealed class RArrowStream : IArrowArrayStream {
	private readonly RDataset _data; private readonly RProjection _projection; private readonly IProgress<RProgress>? _progress; private readonly RAccessor _accessor;
	/// <summary>
	/// _reading blocks overlapping reads and _ended is set on completion or on any failure.
	/// _cleaned makes Cleanup run once, and _release is the reader's lease-release callback,
	/// cleared when invoked.
	/// </summary>
	private Action? _release; private int _reading, _disposed, _ended, _cleaned; private long _completed, _nextReport; private bool _started;
	/// <summary>
	/// _memberSequence is true when a group's member node is of type 238. Its members are then
	/// computed from _memberFirst and _memberStep instead of being read one by one.
	/// </summary>
	private long _group, _member, _memberCount; private RNode? _memberNode; private bool _memberSequence; private double _memberFirst, _memberStep;
	internal RArrowStream(RDataset data, RProjection projection, IProgress<RProgress>? progress, Action release) { _data = data; _projection = projection; _progress = progress; _release = release; _accessor = new(data); }
	public Schema Schema => _projection.Schema;
	/// <summary>
	/// The flag is taken synchronously, so a second overlapping call fails at once instead of
	/// queueing. An ended or disposed stream clears the flag and runs cleanup. A disposed stream
	/// then throws, and an ended one returns null to signal the end.
	/// </summary>
	public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default) {
		ThrowIfDisposed(); if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0) throw new InvalidOperationException("Concurrent R batch reads are not supported.");
		if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _ended) != 0) { Volatile.Write(ref _reading, 0); Cleanup(); ThrowIfDisposed(); return ValueTask.FromResult<RecordBatch?>(null); }
		return ReadAsync(cancellationToken);
	}
	private async ValueTask<RecordBatch?> ReadAsync(CancellationToken token) {
		RecordBatch? batch = null;
		// Any failure disposes a built batch and ends the stream for good. The finally clears the
		// read flag and cleans up if the stream ended or was disposed, which also covers a Dispose
		// that arrived while this read was running.
		try {
			// The first read sends a forced progress report at zero rows.
			token.ThrowIfCancellationRequested(); if (!_started) { _started = true; Report(true); ThrowIfDisposed(); }
			// A zero-row projection, or one already fully emitted, completes here and yields null.
			if (_completed == _projection.Rows) { Complete(token); return null; }
			// For example, 2,500 rows with Capacity 1,000 produce batches of 1,000, 1,000 and 500,
			// then null.
			var count = (int)Math.Min(_projection.Capacity, _projection.Rows - _completed);
			var buffers = new RArrayBuffer[Schema.FieldsList.Count];
			for (var column = 0; column < buffers.Length; column++) buffers[column] = new(Schema.GetFieldByIndex(column).DataType, count);
			// appended is the batch length fixed before filling. While a column fills, its running
			// size plus the sizes of earlier columns must stay within MaximumWorkingBytes minus
			// the accessor's FactorBytes, or the read fails.
			int appended = count; long batchBytes = 0;
			// Membership mode writes one coordinate triple per row. Progress, cancellation and
			// disposal are checked every 1,024 rows.
			if (_projection.Membership != null) for (var row = 0; row < count; row++) { await MembershipAsync(buffers, token).ConfigureAwait(false); _completed++; Checkpoint(token); }
			else { var firstRow = _completed; for (var column = 0; column < buffers.Length; column++) { var plan = _projection.Columns[column]; for (var row = 0; row < count; row++) { await buffers[column].AppendAsync(_data, _accessor, plan, plan.Node, firstRow + row, token).ConfigureAwait(false); if (column == buffers.Length - 1) { _completed++; Checkpoint(token); } else if ((row & 1023) == 0) { token.ThrowIfCancellationRequested(); ThrowIfDisposed(); } if (batchBytes + buffers[column].Bytes > _data.Options.MaximumWorkingBytes - _accessor.FactorBytes) throw new InvalidDataException("R output batch exceeds MaximumWorkingBytes.");} batchBytes = checked(batchBytes + buffers[column].Bytes); }
			// The column path fills column by column, and only the last column advances
			// _completed. With no projected columns nothing is appended, so the rows are counted
			// here, giving zero-column batches of the correct length.
			if (buffers.Length == 0) _completed += count; }
			// The accessor is given the total buffer size of the filled batch before the arrays
			// are built.
			_accessor.BatchBytes = batchBytes;
			var arrays = new IArrowArray[buffers.Length];
			// Membership columns are built without a column plan. If any build fails, the arrays
			// already built are disposed before the exception continues.
			try { for (var column = 0; column < arrays.Length; column++) arrays[column] = await buffers[column].BuildAsync(_data, _accessor, _projection.Membership == null ? _projection.Columns[column] : null, _projection.Options.Allocator ?? MemoryAllocator.Default.Value, token).ConfigureAwait(false); batch = new(Schema, arrays, appended); } catch { foreach (var array in arrays) (array as IDisposable)?.Dispose(); throw; }
			// Marking the stream ended as soon as the last row is built lets the next call return
			// null without reading anything.
			ThrowIfDisposed(); token.ThrowIfCancellationRequested(); if (_completed == _projection.Rows) Complete(token);
			return batch;
		} catch { batch?.Dispose(); Volatile.Write(ref _ended, 1); throw; } finally { Volatile.Write(ref _reading, 0); if (Volatile.Read(ref _ended) != 0 || Volatile.Read(ref _disposed) != 0) Cleanup(); }
	}
	/// <summary>
	/// Runs when _completed reaches a multiple of 1,024. It checks cancellation, sends a throttled
	/// progress report, and checks disposal.
	/// </summary>
	private void Checkpoint(CancellationToken token) { if ((_completed & 1023) == 0) { token.ThrowIfCancellationRequested(); Report(false); ThrowIfDisposed(); } }
	/// <summary>
	/// Produces exactly one membership row per call. The loop moves to the next group whenever the
	/// current one is used up, and it also skips groups that have zero members.
	/// </summary>
	private async ValueTask MembershipAsync(RArrayBuffer[] buffers, CancellationToken token) {
		var grouping = _projection.Membership!;
		while (_member >= _memberCount) {
			if (_group >= grouping.Count) throw new InvalidDataException("Grouping membership ended before its validated count.");
			// The group-index node is resolved again on each group change; only its child number
			// _group is used.
			var groupRow = _data.Index.Get(_data.Index.Resolve(grouping.Rows));
			// _group is post-incremented, so it holds one past the current group. This is why the
			// first output column writes _group - 1.
			_memberNode = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(groupRow.Children, _group++))); _member = 0;
			var wrappers = 0;
			// Descends while the node has type 238 and its child 1 has type 2, following that
			// child's child 1. The number of levels is limited by MaximumDepth.
			while (_memberNode.Type == 238) { if (wrappers == _data.Options.MaximumDepth) throw new InvalidDataException("Grouping ALTREP wrapper exceeds the traversal limit."); var metadata = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(_memberNode.Children, 1))); if (metadata.Type != 2) break; _memberNode = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(metadata.Children, 1))); wrappers++; }
			_memberSequence = _memberNode.Type == 238;
			// The three numbers in child 1 are the member count, the first row and the step. For
			// example, 4, 10 and 1 give rows 10, 11, 12 and 13. The checked casts throw on
			// out-of-range values.
			if (_memberSequence) { var state = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(_memberNode!.Children, 1))); _memberCount = checked((long)await _accessor.NumberAsync(state, 0, token).ConfigureAwait(false)); _memberFirst = await _accessor.NumberAsync(state, 1, token).ConfigureAwait(false); _memberStep = await _accessor.NumberAsync(state, 2, token).ConfigureAwait(false); }
			else _memberCount = _memberNode.Length;
		}
		// For a sequence the row is first + step × member. Otherwise word 0 of element _member is
		// read and narrowed to int.
		long targetRow;
		if (_memberSequence) targetRow = checked((long)(_memberFirst + _memberStep * _member));
		else targetRow = (int)await _accessor.WordAsync(_memberNode!, _member, 0, token).ConfigureAwait(false);
		buffers[0].Integer(_group - 1); buffers[1].Integer(_member++); buffers[2].Integer(targetRow);
	}
	/// <summary>
	/// The final report is forced before _ended is set, so a disposal or cancellation detected here
	/// leaves the stream unfinished and throwing.
	/// </summary>
	private void Complete(CancellationToken token) { Report(true); ThrowIfDisposed(); token.ThrowIfCancellationRequested(); Volatile.Write(ref _ended, 1); }
	/// <summary>
	/// Reports at most once per 100 ms of TickCount64 unless forced. The phase is Membership for
	/// coordinate streams and Building for frame or key streams.
	/// </summary>
	private void Report(bool force) { if (_progress == null) return; var now = Environment.TickCount64; if (force || now >= _nextReport) { _nextReport = now + 100; _progress.Report(new(_projection.Membership == null ? RProgressPhase.Building : RProgressPhase.Membership, _completed, _projection.Rows)); } }
	private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
	/// <summary>
	/// If a read is in progress, cleanup is left to that read's finally block or to the next read
	/// call.
	/// </summary>
	public void Dispose() { Interlocked.Exchange(ref _disposed, 1); if (Volatile.Read(ref _reading) == 0) Cleanup(); }
	/// <summary>
	/// The exchange on _cleaned keeps the accessor disposal and the reader release to a single run,
	/// even when Dispose and a finishing read race.
	/// </summary>
	private void Cleanup() { if (Interlocked.Exchange(ref _cleaned, 1) == 0) { _accessor.Dispose(); Interlocked.Exchange(ref _release, null)?.Invoke(); } }
}

/// <summary>Reads R native-format objects as Arrow record-batch streams.</summary>
public sealed class RReader : IDisposable, IAsyncDisposable
{
    private readonly RDataset _data;
    /// <summary>
    /// Guards _leased, _stream, _disposed and _released. The same thread can take it again, so a
    /// stream's release callback can run inside Dispose.
    /// </summary>
    private readonly object _gate = new();
    private RArrowStream? _stream;
    /// <summary>
    /// _leased marks the single active operation. _released ensures the dataset is disposed once,
    /// and only after disposal when no lease remains.
    /// </summary>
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

    /// <summary>
    /// If the dataset was never constructed the source is disposed directly; otherwise the dataset
    /// is disposed instead. An overflow while opening is rethrown as InvalidDataException, and
    /// other failures propagate unchanged.
    /// </summary>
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
            if (data is null)
                source.Dispose();
            else
                data.Dispose();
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
        // Factor lookup always uses the mode-0 column plans, whatever view the description was
        // taken from. The unsigned comparison rejects negative and too-large indexes in one test.
        RFrame selected = Frame(frame);
        if ((uint)sourceColumnIndex >= (uint)selected.Columns[0].Length) throw new ArgumentOutOfRangeException(nameof(sourceColumnIndex));
        RColumnPlan column = selected.Columns[0][sourceColumnIndex];
        if (column.Kind != RColumnKind.Factor || column.Issue is not null) throw new NotSupportedException(column.Issue ?? "The column has no established factor dictionary.");
        // The lease is held for the whole await and given back in the finally block.
        lock (_gate) Acquire();
        IArrowArray? array = null;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            using RAccessor accessor = new(_data);
            array = await accessor.RetainFactorLevelsAsync(column, MemoryAllocator.Default.Value, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            // Clearing array hands ownership to the caller. If the cancellation or disposal checks
            // above throw, the finally block disposes the levels instead.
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
        // Called only to validate the frame and profile; the schema itself is fixed.
        Group(frame, profile);
        return RProjection.MembershipSchema;
    }

    /// <summary>Returns a lazy slot-major Arrow stream of R named grouping classifications.</summary>
    public IArrowArrayStream GetGroupMembershipRecordBatchStream(DataFrameDescription frame, RGroupingLayout? profile = null, RReadOptions? readOptions = null, IProgress<RProgress>? progress = null)
    {
        RGroupingPlan group = Group(frame, profile);
        RReadOptions options = readOptions ?? new RReadOptions();
        // Membership columns are fixed, so any column selection is refused rather than ignored.
        if (options.Selection.Names is not null || options.Selection.Indices is not null)
            throw new ArgumentException("Grouping memberships have a fixed coordinate schema.", nameof(readOptions));
        return Create(new RProjection(_data.Options, options, group), progress);
    }

    /// <summary>
    /// When no selection is given, the key frame is projected onto the grouping's key columns,
    /// using the same view mode as the description supplied.
    /// </summary>
    private RProjection GroupKeys(DataFrameDescription frame, RGroupingLayout? profile, RReadOptions? options)
    {
        RGroupingPlan group = Group(frame, profile);
        // A negative KeyFrame means the grouping has no key frame to read.
        if (group.KeyFrame < 0) throw new NotSupportedException("This grouping profile has no established group-key frame.");
        RFrame keyFrame = _data.Frames[group.KeyFrame];
        RReadOptions readOptions = options ?? new RReadOptions();
        if (readOptions.Selection.Names is null && readOptions.Selection.Indices is null)
            readOptions = readOptions with { Selection = ColumnSelection.ByIndices(group.KeyColumns) };
        return new RProjection(_data, keyFrame, frame.R!.View.Mode, readOptions);
    }

    private RGroupingPlan Group(DataFrameDescription description, RGroupingLayout? profile)
    {
        RFrame frame = Frame(description);
        // A null profile matches every grouping, so a frame with several groupings needs an
        // explicit profile to reach exactly one match.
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
        // The reference check accepts only the exact description object stored for that frame and
        // view mode. An equal-looking copy, or one from another reader, is rejected.
        if (metadata is null || metadata.Origin != _data.Origin || metadata.FrameIndex < 0 || metadata.FrameIndex >= _data.Frames.Count ||
            !ReferenceEquals(description, _data.Frames[metadata.FrameIndex].Metadata[(int)metadata.View.Mode]))
            throw new ArgumentException("Select a frame description returned by this R reader.", nameof(description));
        return _data.Frames[metadata.FrameIndex];
    }

    private DataFrameDescription OnlyFrame()
    {
        RFileDescription file = GetMetadata();
        // Only an rds payload and workspace bindings count as selectable. An .rda file is accepted
        // implicitly only when its single candidate is a binding.
        DataFrameDescription[] frames = [.. file.Frames.Where(frame => frame.R!.Role is RFrameRole.RdsPayload or RFrameRole.Binding)];
        // A single payload or binding is required; anything else asks the caller to choose a
        // frame.
        if (frames.Length != 1 || (file.Format == RFileFormat.RData && frames[0].R!.Role != RFrameRole.Binding))
            throw new InvalidOperationException("Select a frame description explicitly for this R file.");
        return frames[0];
    }

    /// <summary>
    /// The lease is taken before the stream exists; if construction throws, it is given back at
    /// once. The stream later gives it back through its Cleanup.
    /// </summary>
    private RArrowStream Create(RProjection projection, IProgress<RProgress>? progress)
    { lock (_gate) { Acquire(); try { _stream = new(_data, projection, progress, Release); return _stream; } catch { Release(); throw; } } }

    /// <summary>Returns a stable page of object-level R diagnostics. Every entry is retained lazy metadata; no Arrow stream or value copy is materialized.</summary>
    public ValueTask<IReadOnlyList<RObjectDescription>> GetObjectDescriptionsAsync(long firstObjectIndex, int count = 256, CancellationToken cancellationToken = default)
    {
        // A start equal to the object count is allowed and returns an empty page. count is limited
        // to MaximumMetadataBytes / 512.
        if (firstObjectIndex < 0 || firstObjectIndex > _data.Index.Count || count < 0 || count > _data.Options.MaximumMetadataBytes / 512)
            throw new ArgumentOutOfRangeException(nameof(firstObjectIndex));
        lock (_gate) Acquire();
        try
        {
            // For example, 1,000 objects, a start of 900 and a count of 256 return 100
            // descriptions.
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
            // Validation runs inside the lease here, so an out-of-range argument still reaches the
            // finally block that releases it.
            if (objectIndex < 0 || objectIndex >= _data.Index.Count || firstChild < 0 || count < 0 || count > _data.Options.MaximumMetadataBytes / sizeof(long))
                throw new ArgumentOutOfRangeException(nameof(objectIndex));
            RNode node = _data.Index.Get(objectIndex);
            long children = RDataset.ChildCount(node);
            // firstChild equal to the child count is allowed and yields an empty page; a larger
            // value is rejected.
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
        // An offset equal to the payload length is allowed and reads zero bytes.
        if (payload.Origin != _data.Origin || payloadOffset < 0 || payloadOffset > payload.Length) throw new ArgumentException("The payload must belong to this reader and the offset must be within it.", nameof(payload));
        lock (_gate) Acquire();
        try
        {
            // The read is clipped to both the destination size and the bytes left in the payload.
            // The returned count is how many bytes were actually filled.
            int count = (int)Math.Min(destination.Length, payload.Length - payloadOffset);
            await _data.Source.ReadExactlyAsync(payload.Offset + payloadOffset, destination[..count], cancellationToken).ConfigureAwait(false);
            ThrowIfDisposed();
            return count;
        }
        finally { Release(); }
    }

    /// <summary>
    /// Callers hold _gate. A second operation fails immediately instead of waiting for the first.
    /// </summary>
    private void Acquire()
    {
        ThrowIfDisposed();
        if (_leased) throw new InvalidOperationException("Only one R Arrow stream or raw-payload operation may be active at a time.");
        _leased = true;
    }
    /// <summary>
    /// Clears the stream reference and frees the lease. If the reader was disposed meanwhile, the
    /// dataset is disposed now.
    /// </summary>
    private void Release() { lock (_gate) { _leased = false; _stream = null; ReleaseSource(); } }
    private void ReleaseSource() { if (_disposed && !_leased && !_released) { _released = true; _data.Dispose(); } }
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
    /// <summary>
    /// Disposing an idle stream releases the lease immediately, so ReleaseSource can dispose the
    /// dataset right away. A stream that is mid-read keeps the lease, and the dataset is then
    /// disposed only when that read finishes.
    /// </summary>
    public void Dispose() { lock (_gate) { if (!_disposed) { _disposed = true; _stream?.Dispose(); ReleaseSource(); } } }
    /// <summary>
    /// All disposal work is synchronous, so this returns an already-completed task.
    /// </summary>
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
