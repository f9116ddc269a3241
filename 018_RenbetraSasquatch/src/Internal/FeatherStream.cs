/*
 * Serves an indexed Feather file as a stream of Arrow batches. Each physical block is decoded once
 * for the selected columns and then handed out in row slices sized to a byte target, with progress
 * reported as rows are emitted. A lock-guarded set of flags allows one read at a time and holds
 * back cleanup until the stream ends or is disposed outside a read.
 */
using Apache.Arrow;
using Apache.Arrow.Ipc;

namespace Renbetra.Sasquatch.Internal;

internal sealed class FeatherStream : IArrowArrayStream
{
	private readonly FeatherIndex _index;
	private readonly int[] _selected;
	private readonly FeatherReadOptions _options;
	private readonly Action _release;
	private readonly FeatherBatchDecoder _decoder;
	private readonly FeatherProgressReporter _progress;
	private readonly object _gate=new();
	/// <summary>
	/// _ended is set once every block has been emitted, and _released makes cleanup run at most
	/// once.
	/// </summary>
	private bool _reading,_disposed,_ended,_released,_started;
	private IArrowArray[]? _columns;
	private int _physical,_batchSize;
	private long _offset,_emitted;
	public FeatherStream(ISasDataSource source,FeatherIndex index,int maximum,Schema schema,int[] selected,FeatherReadOptions options,IProgress<FeatherProgress>? progress,Action release){_index=index;_selected=selected;_options=options;_release=release;_decoder=new(source,_index,maximum,_options.Allocator);_progress=new(progress,FeatherProgressPhase.ReadingRows);_gate=new();Schema=schema;}
	public Schema Schema{get;}
	public async ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken=default)
	{
		lock(_gate){ObjectDisposedException.ThrowIf(_disposed,this);if(_ended)return null;if(_reading)throw new InvalidOperationException("Concurrent Feather batch reads are unsupported.");_reading=true;}
		RecordBatch?result=null;var completed=false;
		try{
			Check(cancellationToken);
			if(!_started){_progress.Start(_index.Description.LogicalRowCount);_started=true;Check(cancellationToken);}
			if(_physical<_index.Batches.Length)
			{
				var block=_index.Batches[_physical];
				if(_columns is null)
				{
					long source;
					(_columns,source)=await _decoder.ReadAsync(block,_selected,cancellationToken).ConfigureAwait(false);
					// Rows per batch come from the block's decoded bytes per row, rounded up. For
					// example, 1000 bytes over 300 rows gives 4, so a 64-byte target yields 16
					// rows; the result is capped by BatchSize and never drops below 1.
					var denominator=source==0||block.Rows==0?1L:1L+(source-1L)/block.Rows;_batchSize=(int)Math.Min(_options.BatchSize,Math.Max(1L,_options.TargetBatchBytes/denominator));
				}
				var count=(int)Math.Min(block.Rows-_offset,_batchSize);var slices=new IArrowArray[_columns.Length];
				try
				{
					for(var i=0;i<slices.Length;i++)slices[i]=ArrowArrayFactory.SliceShared(_columns[i],checked((int)_offset),count);
					result=new(Schema,slices,count);
				}
				catch{foreach(var slice in slices)slice?.Dispose();throw;}
				_offset+=count;_emitted+=count;
				// A fully emitted block frees its decoded columns, so the next call decodes the
				// next block from the start.
				if(_offset==block.Rows){ClearColumns();_physical++;_offset=0;}
			}
			// The call that emits the last rows already marks the stream ended, so the following
			// call returns null. An index with no blocks ends on the first call and returns null.
			completed=_physical==_index.Batches.Length;if(completed)_progress.Complete(_emitted);else _progress.Intermediate(_emitted,_index.Description.LogicalRowCount);
			Check(cancellationToken);return result;
		}
		catch{result?.Dispose();Dispose();throw;}
		finally{lock(_gate){_ended=completed;_reading=false;if(_ended||_disposed)ReleaseUnsafe();}}
		void Check(CancellationToken token){token.ThrowIfCancellationRequested();ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed),this);}
	}
	private void ClearColumns(){if(_columns is not null){foreach(var column in _columns)column.Dispose();_columns=null;}}
	private void ReleaseUnsafe(){if(_released)return;_released=true;ClearColumns();_decoder.Dispose();_release();}
	/// <summary>
	/// During a read only the flag is set here; that read's finally block performs the release.
	/// </summary>
	public void Dispose(){lock(_gate){_disposed=true;if(!_reading)ReleaseUnsafe();}}
}
