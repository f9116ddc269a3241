using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class RProjection {
	internal RReadOptions Options { get; }
	internal Schema Schema { get; }
	internal RColumnPlan[] Columns { get; } = [];
	internal long Rows { get; }
	internal int Capacity { get; }
	internal RGroupingPlan? Membership { get; }
	private static void Validate(RReaderOptions reader, RReadOptions options) {
		// Names and Indices are mutually exclusive; positive limits and a target no larger than
		// the reader's working budget are required before any capacity is derived.
		if (options.BatchSize <= 0 || options.TargetBatchBytes <= 0 || options.TargetBatchBytes > reader.MaximumWorkingBytes || (options.Selection.Names != null && options.Selection.Indices != null)) throw new ArgumentException("Invalid R batch limits or conflicting projections.", nameof(options));
	}
	internal RProjection(RReaderOptions reader, RReadOptions options, RGroupingPlan membership) {
		Validate(reader, options); Options = options; Membership = membership; Schema = MembershipSchema; Rows = membership.MembershipCount;
		// Membership rows are three Int64 columns, so 32 bytes per row is the working estimate;
		// with TargetBatchBytes 3200 and BatchSize 1000 the capacity is 100.
		Capacity = (int)Math.Min(options.BatchSize, Math.Max(1, options.TargetBatchBytes / 32));
	}
	internal RProjection(RDataset data, RFrame frame, RInterpretation mode, RReadOptions options) {
		var reader = data.Options; Validate(reader, options); Options = options;
		if (frame.Rows < 0) throw new NotSupportedException("This R frame has no established row count.");
		var source = frame.Columns[(int)mode]; int[] selected;
		if (options.Selection.Indices != null) selected = options.Selection.Indices.ToArray();
		else if (options.Selection.Names != null) { var resolved = data.NameIndexes(frame, source); selected = new int[options.Selection.Names.Count]; for (var i = 0; i < selected.Length; i++) { if (!resolved.TryGetValue(options.Selection.Names[i], out var value) || value < 0) throw new ArgumentException("R name selection must match exactly one resolved column; use indexes for duplicate names.", nameof(options)); selected[i] = value; } }
		else selected = Enumerable.Range(0, source.Length).ToArray();
		// rowBytes starts at 1 so a projection with no columns still divides safely and yields a
		// positive capacity.
		Columns = new RColumnPlan[selected.Length]; var fields = new Field[selected.Length]; long rowBytes = 1;
		for (var i = 0; i < selected.Length; i++) { var index = selected[i]; if (index < 0 || index >= source.Length) throw new ArgumentOutOfRangeException(nameof(options), "R projection index is outside the frame."); var column = source[index]; if (column.Issue != null) throw new NotSupportedException($"R column {index}: {column.Issue}"); Columns[i] = column; fields[i] = new Field(column.Name, column.Type, true, new Dictionary<string, string> { ["r.source_index"] = index.ToString(System.Globalization.CultureInfo.InvariantCulture), ["r.value_mode"] = mode.ToString(), ["r.name_resolved"] = column.NameResolved ? "true" : "false" }); rowBytes = checked(rowBytes + column.MaximumRowBytes);}
		// Capacity divides the byte target by the summed worst-case row width; a row wider than
		// the target still gets a capacity of 1, and the MaximumWorkingBytes check rejects rows
		// that could never fit.
		Rows = frame.Rows; Capacity = (int)Math.Min(options.BatchSize, Math.Max(1, options.TargetBatchBytes / rowBytes)); if (rowBytes > reader.MaximumWorkingBytes) throw new InvalidDataException("One R output row exceeds MaximumWorkingBytes.");
		Schema = new Schema(fields, new Dictionary<string, string> { ["r.value_mode"] = mode.ToString(), ["r.path"] = frame.Path });
	}
	internal static Schema MembershipSchema { get; } = new(
		[new Field("group_index", Int64Type.Default, false), new Field("member_index", Int64Type.Default, false), new Field("row_index", Int64Type.Default, false)],
		new Dictionary<string, string> { ["r.view"] = "group-membership" });
}

internal sealed class RArrowStream : IArrowArrayStream {
	private readonly RDataset _data; private readonly RProjection _projection; private readonly IProgress<RProgress>? _progress; private readonly RAccessor _accessor;
	private Action? _release; private int _reading, _disposed, _ended, _cleaned; private long _completed, _nextReport; private bool _started;
	private long _group, _member, _memberCount; private RNode? _memberNode; private bool _memberSequence; private double _memberFirst, _memberStep;
	internal RArrowStream(RDataset data, RProjection projection, IProgress<RProgress>? progress, Action release) { _data = data; _projection = projection; _progress = progress; _release = release; _accessor = new(data); }
	public Schema Schema => _projection.Schema;
	public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default) {
		// The flag admits one read at a time; the finally in ReadAsync clears it, and Dispose
		// defers cleanup while it is set.
		ThrowIfDisposed(); if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0) throw new InvalidOperationException("Concurrent R batch reads are not supported.");
		// Once ended or disposed, later reads release resources and then either throw
		// ObjectDisposedException or return null as end of stream.
		if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _ended) != 0) { Volatile.Write(ref _reading, 0); Cleanup(); ThrowIfDisposed(); return ValueTask.FromResult<RecordBatch?>(null); }
		return ReadAsync(cancellationToken);
	}
	private async ValueTask<RecordBatch?> ReadAsync(CancellationToken token) {
		RecordBatch? batch = null;
		try {
			token.ThrowIfCancellationRequested(); if (!_started) { _started = true; Report(true); ThrowIfDisposed(); }
			// An empty frame reaches here on the first call and ends immediately after the forced
			// start report.
			if (_completed == _projection.Rows) { Complete(token); return null; }
			var count = (int)Math.Min(_projection.Capacity, _projection.Rows - _completed);
			var buffers = new RArrayBuffer[Schema.FieldsList.Count];
			for (var column = 0; column < buffers.Length; column++) buffers[column] = new(Schema.GetFieldByIndex(column).DataType, count);
			int appended = count; long batchBytes = 0;
			// Membership mode writes one triple per output row, resuming mid-group across batches
			// because _group, _member and _memberCount persist on the stream.
			if (_projection.Membership != null) for (var row = 0; row < count; row++) { await MembershipAsync(buffers, token).ConfigureAwait(false); _completed++; Checkpoint(token); }
			else { var firstRow = _completed; for (var column = 0; column < buffers.Length; column++) { var plan = _projection.Columns[column]; for (var row = 0; row < count; row++) { await buffers[column].AppendAsync(_data, _accessor, plan, plan.Node, firstRow + row, token).ConfigureAwait(false); if (column == buffers.Length - 1) { _completed++; Checkpoint(token); } else if ((row & 1023) == 0) { token.ThrowIfCancellationRequested(); ThrowIfDisposed(); } if (batchBytes + buffers[column].Bytes > _data.Options.MaximumWorkingBytes - _accessor.FactorBytes) throw new InvalidDataException("R output batch exceeds MaximumWorkingBytes.");} batchBytes = checked(batchBytes + buffers[column].Bytes); }
			// With no columns the inner loops never advance _completed, so the row count is added
			// directly and the batch carries only a length.
			if (buffers.Length == 0) _completed += count; }
			_accessor.BatchBytes = batchBytes;
			var arrays = new IArrowArray[buffers.Length];
			// If any array fails to build, those already built are disposed before rethrowing so
			// allocator memory is not leaked.
			try { for (var column = 0; column < arrays.Length; column++) arrays[column] = await buffers[column].BuildAsync(_data, _accessor, _projection.Membership == null ? _projection.Columns[column] : null, _projection.Options.Allocator ?? MemoryAllocator.Default.Value, token).ConfigureAwait(false); batch = new(Schema, arrays, appended); } catch { foreach (var array in arrays) (array as IDisposable)?.Dispose(); throw; }
			ThrowIfDisposed(); token.ThrowIfCancellationRequested(); if (_completed == _projection.Rows) Complete(token);
			return batch;
		} catch { batch?.Dispose(); Volatile.Write(ref _ended, 1); throw; } finally { Volatile.Write(ref _reading, 0); if (Volatile.Read(ref _ended) != 0 || Volatile.Read(ref _disposed) != 0) Cleanup(); }
	}
	/// <summary>
	/// Cancellation, progress and disposal are checked every 1024 completed rows to keep per-row
	/// overhead low.
	/// </summary>
	private void Checkpoint(CancellationToken token) { if ((_completed & 1023) == 0) { token.ThrowIfCancellationRequested(); Report(false); ThrowIfDisposed(); } }
	private async ValueTask MembershipAsync(RArrayBuffer[] buffers, CancellationToken token) {
		var grouping = _projection.Membership!;
		while (_member >= _memberCount) {
			if (_group >= grouping.Count) throw new InvalidDataException("Grouping membership ended before its validated count.");
			var groupRow = _data.Index.Get(_data.Index.Resolve(grouping.Rows));
			_memberNode = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(groupRow.Children, _group++))); _member = 0;
			var wrappers = 0;
			// Unwraps ALTREP wrapper nodes (type 238) while their second child is a pairlist (type
			// 2), following that pairlist's second child; the loop stops at MaximumDepth wrappers
			// so a cyclic or deeply nested chain cannot spin forever.
			while (_memberNode.Type == 238) { if (wrappers == _data.Options.MaximumDepth) throw new InvalidDataException("Grouping ALTREP wrapper exceeds the traversal limit."); var metadata = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(_memberNode.Children, 1))); if (metadata.Type != 2) break; _memberNode = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(metadata.Children, 1))); wrappers++; }
			// A node still of type 238 after unwrapping is treated as a compact sequence whose
			// state holds count, first value and step, so members are computed rather than read.
			_memberSequence = _memberNode.Type == 238;
			if (_memberSequence) { var state = _data.Index.Get(_data.Index.Resolve(_data.Index.Edge(_memberNode!.Children, 1))); _memberCount = checked((long)await _accessor.NumberAsync(state, 0, token).ConfigureAwait(false)); _memberFirst = await _accessor.NumberAsync(state, 1, token).ConfigureAwait(false); _memberStep = await _accessor.NumberAsync(state, 2, token).ConfigureAwait(false); }
			else _memberCount = _memberNode.Length;
		}
		long targetRow;
		// Sequence members are first + step * member; with first 5 and step 1, member 3 maps to
		// row 8. The checked cast throws when the product leaves the long range.
		if (_memberSequence) targetRow = checked((long)(_memberFirst + _memberStep * _member));
		else targetRow = (int)await _accessor.WordAsync(_memberNode!, _member, 0, token).ConfigureAwait(false);
		// _group was already advanced when the group was entered, so the current group index is
		// _group - 1.
		buffers[0].Integer(_group - 1); buffers[1].Integer(_member++); buffers[2].Integer(targetRow);
	}
	private void Complete(CancellationToken token) { Report(true); ThrowIfDisposed(); token.ThrowIfCancellationRequested(); Volatile.Write(ref _ended, 1); }
	/// <summary>
	/// Unforced reports are throttled to one per 100 ms of TickCount64.
	/// </summary>
	private void Report(bool force) { if (_progress == null) return; var now = Environment.TickCount64; if (force || now >= _nextReport) { _nextReport = now + 100; _progress.Report(new(_projection.Membership == null ? RProgressPhase.Building : RProgressPhase.Membership, _completed, _projection.Rows)); } }
	private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
	public void Dispose() { Interlocked.Exchange(ref _disposed, 1); if (Volatile.Read(ref _reading) == 0) Cleanup(); }
	/// <summary>
	/// The exchange makes cleanup run once even when Dispose and a finishing read race; the release
	/// callback is taken out before it is invoked.
	/// </summary>
	private void Cleanup() { if (Interlocked.Exchange(ref _cleaned, 1) == 0) { _accessor.Dispose(); Interlocked.Exchange(ref _release, null)?.Invoke(); } }
}
