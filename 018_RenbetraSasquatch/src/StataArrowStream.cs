/*
 * Streams the rows of a Stata dataset as Arrow record batches. Each read loads whole fixed-width
 * row records in chunks of about 64 KiB into a pooled buffer. It decodes every projected column
 * into per-field column buffers and builds a batch once the plan's row capacity or byte budget is
 * reached. Alias and long-string cells are fetched separately through the dataset's alias reader
 * and string table. Reads must not overlap. Pooled buffers and the release callback are handed
 * back when the last row is produced, when a read fails, or on Dispose.
 */
using System.Buffers;
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class StataArrowStream : IArrowArrayStream
{
    private readonly StataDataset _data;
    private readonly StataProjection _plan;
    private readonly StataProgressReporter _progress;
    /// <summary>
    /// _rows holds the current chunk of raw row records, and _value holds one long-string payload.
    /// _utf8 and _characters are scratch space for transcoding non-UTF-8 text. All of them are
    /// rented from the shared pools and returned in Cleanup.
    /// </summary>
    private Action? _release; private byte[]? _rows, _value, _utf8; private char[]? _characters;
    /// <summary>
    /// _reading, _disposed and _ended are int flags so they can be used with Interlocked and
    /// Volatile. _bufferRows and _nextBufferRow track how many rows of _rows are loaded and which
    /// one comes next.
    /// </summary>
    private int _bufferRows, _nextBufferRow, _reading, _disposed, _ended; private long _row; private bool _started, _roundingReported;
    internal StataArrowStream(StataDataset data, StataProjection plan, IProgress<StataProgress>? progress, Action release)
    { _data=data; _plan=plan; _release=release; _progress=new(progress,StataProgressPhase.ReadingRecordBatches,data.RowCount); }
    public Schema Schema => _plan.Schema;
    public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken=default)
    {
        // The compare-exchange makes a second concurrent caller fail instead of sharing the row
        // cursor and buffers.
        ThrowIfDisposed(); if(Interlocked.CompareExchange(ref _reading,1,0)!=0) throw new InvalidOperationException("Concurrent Stata batch reads are not supported.");
        // If Dispose ran while this read held the flag, it skipped Cleanup, so this path clears
        // the flag and cleans up before throwing.
        if(Volatile.Read(ref _disposed)!=0) {Volatile.Write(ref _reading,0);Cleanup();ThrowIfDisposed();}
        if(Volatile.Read(ref _ended)!=0) {Volatile.Write(ref _reading,0);return ValueTask.FromResult<RecordBatch?>(null);}
        return ReadAsync(cancellationToken);
    }
    private async ValueTask<RecordBatch?> ReadAsync(CancellationToken token)
    { try { token.ThrowIfCancellationRequested(); if(!_started){_started=true;_progress.Start();ThrowIfDisposed();}
      // A dataset with no rows finishes at once with a null batch.
      if(_row==_data.RowCount) return Complete(null,token);
      // rows is only an upper bound. The loop can stop earlier on the byte budget, and the batch
      // length comes from how far _row advanced.
      int rows=(int)Math.Min(_plan.Capacity,_data.RowCount-_row); var buffers=new StataColumnBuffer[Schema.FieldsList.Count];
      // When MissingIndex is set, a second field typed with the column's native storage records
      // the bits of extended missing codes.
      foreach(StataProjectedColumn c in _plan.Columns) {buffers[c.PrimaryIndex]=new(c.Type,rows,c.Column.Width); if(c.MissingIndex>=0) buffers[c.MissingIndex]=new(StataDataset.NativeType(c.EffectiveStorage,false),rows,c.Column.Width);}
      long first=_row, bytes=0;
      for(int r=0;r<rows;r++) {
        // When the chunk is used up, this reads as many whole rows as fit in 65536 bytes, at least
        // one, capped by the rows left. For example, RowWidth 100 gives 655 rows, or 65500 bytes,
        // read from DataOffset + _row*100. A zero RowWidth never reads.
        if(_nextBufferRow==_bufferRows && _data.RowWidth!=0) {int bufferRows=(int)Math.Min(Math.Max(1,65536/_data.RowWidth),_data.RowCount-_row);Ensure(ref _rows!,checked(bufferRows*_data.RowWidth)); await _data.Source.ReadExactlyAsync(checked(_data.DataOffset+_row*_data.RowWidth),_rows.AsMemory(0,checked(bufferRows*_data.RowWidth)),token).ConfigureAwait(false);ThrowIfDisposed();_bufferRows=bufferRows;_nextBufferRow=0;}
        foreach(StataProjectedColumn c in _plan.Columns) {
          int offset=checked(_nextBufferRow*_data.RowWidth+c.Column.Offset);
          // Alias cells carry their own storage type, bits, encoding and missing flag rather than
          // using the column's.
          if(c.Column.StorageType==StataStorageType.Alias) {StataCell cell=await _data.Aliases.ReadAsync(c.SourceIndex,_row,token).ConfigureAwait(false);ThrowIfDisposed();if(cell.Storage is StataStorageType.String or StataStorageType.StrL) bytes+=AppendText(buffers[c.PrimaryIndex],c.Type,cell.Bytes.Span,cell.Encoding,cell.SystemMissing,cell.TextLocation);else AppendNumeric(buffers,c,cell.Bits,cell.Release,cell.Storage,cell.SystemMissing);}
          else if(c.Column.StorageType==StataStorageType.StrL) {StataStrLKey key=_data.StringKey(_rows.AsSpan(offset,8)); if(key==default) bytes+=AppendText(buffers[c.PrimaryIndex],c.Type,ReadOnlySpan<byte>.Empty,_data.Encoding,false);else {var strl=_data.Strings[key];Ensure(ref _value!,strl.Length);await _data.Source.ReadExactlyAsync(strl.Offset,_value.AsMemory(0,strl.Length),token).ConfigureAwait(false);ThrowIfDisposed(); bytes+=AppendText(buffers[c.PrimaryIndex],c.Type,_value.AsSpan(0,strl.Length),_data.Encoding,false);}}
          else if(c.Column.StorageType==StataStorageType.String) {var raw=_rows.AsSpan(offset,c.Column.Width);int n=raw.IndexOf((byte)0);bytes+=AppendText(buffers[c.PrimaryIndex],c.Type,n>=0?raw[..n]:raw,_data.Encoding,false,new(checked(_data.DataOffset+_row*_data.RowWidth+c.Column.Offset),_row,c.SourceIndex,c.Column.Name.Value));}
          else {AppendNumeric(buffers,c,StataBinary.Bits(_rows.AsSpan(offset,c.Column.Width),_data.Little),_data.Release,c.Column.StorageType,false);bytes+=c.MissingIndex<0?c.Column.Width:c.Column.Width*2L+2L;}
        }
        _row++;_nextBufferRow++;
        // Cancellation and progress are checked every 1024 rows, when the low ten bits of _row are
        // zero.
        if((_row&1023)==0) {token.ThrowIfCancellationRequested();if(_progress.Enabled) {_progress.Intermediate(_row);ThrowIfDisposed();}}
        // The budget is tested only after a full row, so a batch can exceed it by one row.
        if(bytes>=_plan.ByteBudget) break;
      }
      // If building any array fails, the arrays already built are disposed before rethrowing.
      ThrowIfDisposed();token.ThrowIfCancellationRequested();var arrays=new IArrowArray[buffers.Length];RecordBatch batch;try {for(int i=0;i<arrays.Length;i++)arrays[i]=buffers[i].Build(_plan.Options.Allocator??MemoryAllocator.Default.Value);batch=new RecordBatch(Schema,arrays,checked((int)(_row-first)));} catch {foreach(var a in arrays)a?.Dispose();throw;}
      return _row==_data.RowCount?Complete(batch,token):batch;}
      catch { Volatile.Write(ref _ended,1);Cleanup();throw; } finally { Volatile.Write(ref _reading,0); if(Volatile.Read(ref _disposed)!=0) Cleanup(); }
    }
    private void AppendNumeric(StataColumnBuffer[] buffers,StataProjectedColumn column,ulong bits,int release,StataStorageType storage,bool system)
    {
      StataColumnBuffer primary=buffers[column.PrimaryIndex];
      // A system-missing alias cell is given the system-missing bit pattern for that release and
      // storage.
      if(system) bits=StataMissingValue.SystemBits(release,storage);
      // Raw mode writes the bits unchanged, missing codes included.
      if(_plan.Options.Mode==StataValueMode.Raw){primary.AppendBits(bits);return;}
      var decoded=StataMissingValue.Classify(release,storage,bits);
      if(decoded.Kind!=StataMissingKind.None)
      {
        primary.AppendNull();
        if(column.MissingIndex>=0)
        {
          // System missing leaves both fields null. Extended codes keep their bits in the missing
          // field, so they stay distinguishable.
          if(decoded.Kind==StataMissingKind.System)buffers[column.MissingIndex].AppendNull();
          else buffers[column.MissingIndex].AppendBits(bits);
        }return;
      }
      if(column.Temporal.ArrowType!=null)
      {long code;bool date,rounded;
        try{code=column.Temporal.Decode(StataBinary.Number(bits,storage),out date,out rounded);}
        catch(OverflowException ex){throw new InvalidDataException($"Stata temporal value at row {_row+1}, column {column.SourceIndex+1} exceeds the Arrow range.",ex);}
        primary.AppendTemporal(code,date);
        // The rounding diagnostic is reported at most once per stream.
        if(rounded&&!_roundingReported){_roundingReported=true;_plan.Options.Diagnostics?.Report(new StataDiagnostic("MicrosecondRounding","Temporal fractions were rounded to microseconds using ties to even.",null,column.SourceIndex));ThrowIfDisposed();}
      }
      else primary.AppendBits(bits);
      if(column.MissingIndex>=0)buffers[column.MissingIndex].AppendNull();
    }
    private int AppendText(StataColumnBuffer buffer,IArrowType type,ReadOnlySpan<byte> bytes,Encoding encoding,bool system,StataFixedTextLocation location=default)
    {
      // The returned count feeds the byte budget as payload length plus 5. In non-raw mode, empty
      // and system-missing text become null.
      if(_plan.Options.Mode!=StataValueMode.Raw&&(system||bytes.Length==0)){buffer.AppendNull();return 5;}
      if(type.TypeId==ArrowTypeId.Binary){buffer.AppendBytes(bytes);return checked(bytes.Length+5);}
      if(encoding.CodePage==Encoding.UTF8.CodePage)
      {
        // GetCharCount only validates the text, and the original bytes are appended unchanged.
        try{encoding.GetCharCount(bytes);}
        catch(DecoderFallbackException ex)
        {
          // ex.Index is a position within the span, so adding it to the cell's file offset points
          // at the bad byte.
          if(location.Name!=null)throw new InvalidDataException($"Invalid UTF-8 at Stata row {location.Row+1}, variable {location.Column+1} ('{location.Name}'), absolute byte offset {checked(location.Offset+ex.Index)}. Use Binary character output to retain its bytes.",ex);
          throw new InvalidDataException($"Invalid UTF-8 observation text at Stata row {_row+1}. Use explicit Binary character output to retain its bytes.",ex);
        }
        buffer.AppendBytes(bytes);return checked(bytes.Length+5);
      }
      // The char scratch grows to the encoding's maximum char count, and the smaller array goes
      // back to the pool.
      int max=encoding.GetMaxCharCount(bytes.Length);if(_characters==null||_characters.Length<max){var r=ArrayPool<char>.Shared.Rent(max);if(_characters!=null)ArrayPool<char>.Shared.Return(_characters);_characters=r;}
      int count;try{count=encoding.GetChars(bytes,_characters);}catch(DecoderFallbackException ex){throw new InvalidDataException($"Invalid observation text for the selected encoding at Stata row {_row+1}.",ex);}
      Ensure(ref _utf8!,Encoding.UTF8.GetMaxByteCount(count));
      int utf8=Encoding.UTF8.GetBytes(_characters.AsSpan(0,count),_utf8);buffer.AppendBytes(_utf8.AsSpan(0,utf8));return checked(utf8+5);
    }
    /// <summary>
    /// Final progress is reported before the stream is marked ended. If cancellation or disposal
    /// throws here, the batch is disposed.
    /// </summary>
    private RecordBatch Complete(RecordBatch? batch,CancellationToken token){try{token.ThrowIfCancellationRequested();_progress.Complete(_row);ThrowIfDisposed();Volatile.Write(ref _ended,1);Cleanup();return batch!;}catch{batch?.Dispose();throw;}}
    /// <summary>
    /// Contents are not preserved when growing, and at least one byte is always rented.
    /// </summary>
    private static void Ensure(ref byte[]? buffer,int count) {if(buffer is null || buffer.Length<count){var newBuffer=ArrayPool<byte>.Shared.Rent(Math.Max(1,count));var old=buffer;buffer=newBuffer;if(old!=null)ArrayPool<byte>.Shared.Return(old);}}
    /// <summary>
    /// Cleanup runs here only when no read is active; otherwise the read's finally performs it.
    /// </summary>
    public void Dispose() { if(Interlocked.Exchange(ref _disposed,1)==0&&Volatile.Read(ref _reading)==0)Cleanup(); }
    /// <summary>
    /// The Interlocked exchanges hand back each buffer and the release callback at most once, even
    /// if Cleanup runs twice.
    /// </summary>
    private void Cleanup(){Return(ref _rows);Return(ref _value);Return(ref _utf8);var characters=Interlocked.Exchange(ref _characters,null);if(characters!=null)ArrayPool<char>.Shared.Return(characters);Interlocked.Exchange(ref _release,null)?.Invoke();}
    private static void Return(ref byte[]?buffer){var value=Interlocked.Exchange(ref buffer,null);if(value!=null)ArrayPool<byte>.Shared.Return(value);}
    private void ThrowIfDisposed()=>ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed)!=0,this);
}
