/*
 * Feeds SpssBufferedInput from an ISasDataSource, reading at absolute offsets from offset up to
 * end, which defaults to the source length, so a reader can be bounded to a byte range.
 */
using System.Buffers;
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SpssSourceInput:SpssBufferedInput
    {
    private readonly ISasDataSource _source;
    /// <summary>
    /// Next source offset to fetch. It runs ahead of the base Position, which counts only consumed
    /// bytes.
    /// </summary>
    private long _next;
    private readonly long _end;

    public SpssSourceInput(ISasDataSource source,long offset=0,long? end=null):base(offset)
        {
        _source=source;
        _next=offset;
        _end=end??_source.Length;
        }

    protected override async ValueTask<int> ReadCoreAsync(Memory<byte> destination,CancellationToken token)
        {
        // Reads are clamped to the remaining range and return 0 at its end, which EnsureAsync
        // treats as end of input.
        int count=checked((int)Math.Min(destination.Length,_end-_next));
        if(count<=0)return 0;
        await _source.ReadExactlyAsync(_next,destination[..count],token).ConfigureAwait(false);
        _next+=count;
        return count;
        }
    }
