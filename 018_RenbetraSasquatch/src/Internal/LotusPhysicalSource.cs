using System.Buffers;
using System.IO;

namespace Renbetra.Sasquatch.Internal
{
    internal sealed class LotusPhysicalSource : IDisposable
    {
        private readonly ISasDataSource _source;
        private byte[]? _cache;
        private int _length;
        private long _offset = -1;

        /// <summary>
        /// The source is owned here and is disposed with this wrapper.
        /// </summary>
        internal LotusPhysicalSource(ISasDataSource source) => _source = source;
        internal long Length => _source.Length;

        /// <summary>
        /// Reads through one pooled 64 KiB window aligned to 64 KiB, so nearby small record reads
        /// share a single underlying read.
        /// </summary>
        internal async ValueTask ReadAsync(
            long offset, Memory<byte> destination, CancellationToken token)
        {
            // Checks the range against the file length before anything is rented or read, so an
            // out-of-range request never reaches the source.
            token.ThrowIfCancellationRequested();
            if (offset < 0 || offset > Length || destination.Length > Length - offset)
            {
                throw new InvalidDataException("Lotus source read exceeds the physical file.");
            }
            _cache ??= ArrayPool<byte>.Shared.Rent(64 * 1024);
            while (!destination.IsEmpty)
            {
                if (offset < _offset || offset >= _offset + _length)
                {
                    long nextOffset = offset / (64 * 1024) * (64 * 1024);
                    int nextLength = (int)Math.Min(64 * 1024, Length - nextOffset);
                    // The window is marked empty before the read, so a failed or cancelled read
                    // does not leave stale bytes looking valid.
                    _length = 0;
                    await _source.ReadExactlyAsync(nextOffset,
                        _cache.AsMemory(0, nextLength), token).ConfigureAwait(false);
                    _offset = nextOffset;
                    _length = nextLength;
                }
                int inside = (int)(offset - _offset);
                int take = Math.Min(destination.Length, _length - inside);
                _cache.AsMemory(inside, take).CopyTo(destination);
                destination = destination[take..];
                offset += take;
            }
        }

        /// <summary>
        /// The pooled buffer is returned only once; setting it to null makes a repeated Dispose
        /// skip the return.
        /// </summary>
        public void Dispose()
        {
            if (_cache is not null)
            {
                ArrayPool<byte>.Shared.Return(_cache);
                _cache = null;
            }
            _source.Dispose();
        }
    }
}
