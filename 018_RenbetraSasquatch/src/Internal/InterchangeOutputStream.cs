/*
 * Write-only stream that counts every byte against a maximum output size. It can hold
 * synchronously written data in memory, up to a limit, until the next asynchronous write or
 * FlushAsync pushes it to the destination ahead of new data.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class InterchangeOutputStream(Stream destination,long maximum,CancellationToken token,long zipBufferLimit=0):Stream
{
	private readonly Stream _destination=destination;private readonly long _maximum=maximum,_zipBufferLimit=zipBufferLimit;private readonly CancellationToken _token=token;private long _count;
	private readonly MemoryStream? _zipPending=zipBufferLimit>0?new():null;
	/// <summary>
	/// Length and Position report every byte accepted so far, including bytes still held in memory.
	/// </summary>
	public override bool CanRead=>false;public override bool CanSeek=>false;public override bool CanWrite=>_destination.CanWrite;public override long Length=>_count;public override long Position{get=>_count;set=>throw new NotSupportedException();}
	/// <summary>
	/// When a pending buffer exists, synchronous Flush leaves the destination untouched; only
	/// FlushAsync drains it.
	/// </summary>
	public override void Flush(){if(_zipPending is null)_destination.Flush();}
	public override async Task FlushAsync(CancellationToken cancellationToken){await DrainPendingAsync(cancellationToken).ConfigureAwait(false);await _destination.FlushAsync(cancellationToken).ConfigureAwait(false);}
	public override void Write(byte[] buffer,int offset,int count)=>Write(buffer.AsSpan(offset,count));
	public override void Write(ReadOnlySpan<byte> buffer)
	{Reserve(buffer.Length);if(_zipPending is null)_destination.Write(buffer);else if(_zipPending.Length+buffer.Length>_zipBufferLimit)throw new InvalidDataException("Pending ZIP entry data exceeds the writer working memory budget.");else _zipPending.Write(buffer);}
	public override Task WriteAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken)=>WriteAsync(buffer.AsMemory(offset,count),cancellationToken).AsTask();
	/// <summary>
	/// Pending bytes are written before the new buffer so the destination keeps the original order.
	/// The call's token is used when it can be cancelled; otherwise the constructor token is used.
	/// </summary>
	public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,CancellationToken cancellationToken=default){Reserve(buffer.Length);await DrainPendingAsync(cancellationToken).ConfigureAwait(false);await _destination.WriteAsync(buffer,cancellationToken.CanBeCanceled?cancellationToken:_token).ConfigureAwait(false);}
	private async ValueTask DrainPendingAsync(CancellationToken cancellationToken){if(_zipPending is not null&&_zipPending.Length>0){await _destination.WriteAsync(_zipPending.GetBuffer().AsMemory(0,checked((int)_zipPending.Length)),cancellationToken.CanBeCanceled?cancellationToken:_token).ConfigureAwait(false);_zipPending.SetLength(0);}}
	protected override void Dispose(bool disposing){if(disposing)_zipPending?.Dispose();base.Dispose(disposing);}
	private void Reserve(int length)
	{_token.ThrowIfCancellationRequested();var next=checked(_count+length);if(next>_maximum)throw new InvalidDataException("Output exceeds MaximumOutputBytes.");_count=next;}
	public override int Read(byte[] buffer,int offset,int count)=>throw new NotSupportedException();
	public override long Seek(long offset,SeekOrigin origin)=>throw new NotSupportedException();public override void SetLength(long value)=>throw new NotSupportedException();
}
