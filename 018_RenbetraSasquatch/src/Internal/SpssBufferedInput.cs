/*
 * Buffered reader that hands out bytes from a pooled window over input that derived classes supply
 * through ReadCoreAsync. Unread bytes lie between _start and _end. Consume and TryByte advance
 * _start together with Position, the absolute offset in the input. EnsureAsync compacts or grows
 * the window so a requested count is contiguous, up to 1 MiB. ByteAsync, ReadExactlyAsync,
 * SkipAsync and Int32Async build on these and throw a truncation error that carries Position when
 * input ends early.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

internal abstract class SpssBufferedInput:IDisposable
    {
    private byte[] _buffer=ArrayPool<byte>.Shared.Rent(64*1024);
    private int _start;
    private int _end;

    public long Position{get;private set;}
    public ReadOnlySpan<byte> Available=>_buffer.AsSpan(_start,_end-_start);
    public int AvailableCount=>_end-_start;

    protected SpssBufferedInput(long position=0)
        {
        Position=position;
        }

    protected abstract ValueTask<int> ReadCoreAsync(Memory<byte> destination,CancellationToken token);

    public void Consume(int count)
        {
        // The unsigned comparison rejects negative counts as well as counts larger than the
        // buffered bytes.
        if((uint)count>(uint)AvailableCount)throw new InvalidOperationException("Input consumption exceeds lookahead.");
        _start+=count;
        Position=checked(Position+count);
        }

    public bool TryByte(out byte value)
        {
        if(_start==_end)
            {
            value=0;
            return false;
            }
        value=_buffer[_start++];
        Position++;
        return true;
        }

    public async ValueTask<bool> EnsureAsync(int count,CancellationToken token)
        {
        // At end of input this returns false instead of throwing; callers decide whether that
        // counts as truncation.
        if(count<0||count>1024*1024)throw new InvalidDataException("SPSS token exceeds the 1 MiB lookahead limit.");
        if(AvailableCount>=count)return true;
        token.ThrowIfCancellationRequested();
        if(_buffer.Length<count)
            {
            byte[] expanded=ArrayPool<byte>.Shared.Rent(count);
            Available.CopyTo(expanded);
            ArrayPool<byte>.Shared.Return(_buffer,true);
            // _end is set from AvailableCount while _start still holds its old value; reversing
            // these two assignments would lose the window length.
            _end=AvailableCount;
            _start=0;
            _buffer=expanded;
            }
        else if(_start>0)
            {
            // Moving the unread bytes to the front leaves room behind them for the read loop.
            Available.CopyTo(_buffer);
            _end=AvailableCount;
            _start=0;
            }
        // A derived reader may return fewer bytes than asked, so reads repeat until count bytes
        // are buffered or a read returns 0.
        while(_end<count)
            {
            int read=await ReadCoreAsync(_buffer.AsMemory(_end),token).ConfigureAwait(false);
            if(read==0)return false;
            _end+=read;
            }
        return true;
        }

    public async ValueTask<byte> ByteAsync(CancellationToken token)
        {
        if(!TryByte(out byte value))
            {
            // Once EnsureAsync(1) succeeds a byte is buffered, so this second TryByte cannot fail.
            if(!await EnsureAsync(1,token).ConfigureAwait(false))throw Truncated();
            TryByte(out value);
            }
        return value;
        }

    public async ValueTask ReadExactlyAsync(Memory<byte> target,CancellationToken token)
        {
        int offset=0;
        // Copies in chunks from whatever is buffered, so a target larger than the 1 MiB lookahead
        // limit still works.
        while(offset<target.Length)
            {
            if(AvailableCount==0&&!await EnsureAsync(1,token).ConfigureAwait(false))throw Truncated();
            int count=Math.Min(AvailableCount,target.Length-offset);
            Available[..count].CopyTo(target.Span[offset..]);
            Consume(count);
            offset+=count;
            }
        }

    public async ValueTask SkipAsync(long count,CancellationToken token)
        {
        if(count<0)throw new InvalidDataException("Negative SPSS skip length.");
        while(count!=0)
            {
            if(AvailableCount==0&&!await EnsureAsync(1,token).ConfigureAwait(false))throw Truncated();
            // Long skips are consumed one buffered chunk at a time, with no copying.
            int step=(int)Math.Min(count,AvailableCount);
            Consume(step);
            count-=step;
            }
        }

    public async ValueTask<int> Int32Async(bool littleEndian,CancellationToken token)
        {
        if(!await EnsureAsync(4,token).ConfigureAwait(false))throw Truncated();
        // Reads from the front of Available and then consumes exactly those 4 bytes.
        int value=littleEndian?BinaryPrimitives.ReadInt32LittleEndian(Available):BinaryPrimitives.ReadInt32BigEndian(Available);
        Consume(4);
        return value;
        }

    protected InvalidDataException Truncated()=>new($"Truncated SPSS input at offset {Position}.");

    public virtual void Dispose()
        {
        // Exchanging in null makes a second Dispose do nothing, instead of returning the same
        // array to the pool twice.
        byte[]? buffer=Interlocked.Exchange(ref _buffer,null!);
        if(buffer is not null)ArrayPool<byte>.Shared.Return(buffer,true);
        }
    }
