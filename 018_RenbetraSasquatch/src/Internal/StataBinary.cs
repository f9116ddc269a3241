/*
 * Decodes Stata binary data. StataBinary turns raw bytes into unsigned integers, reinterprets
 * those bits as typed numbers, and maps a release's type codes to storage types and widths.
 * StataCursor reads forward through an ISasDataSource using a pooled 64 KiB window. Each cursor
 * read takes bytes at Position in the byte order set by Little, then advances Position, and Seek
 * can jump anywhere. Reads check the requested length against the bytes left, so truncated input
 * throws InvalidDataException. Dispose belongs after all reads, since it hands the window back to
 * the pool.
 */
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;


internal static class StataBinary
{
    /// <summary>
    /// Folds the bytes into one value, most significant first. Little-endian walks from the last
    /// byte, so {0x01, 0x02} gives 0x0201, while big-endian gives 0x0102.
    /// </summary>
    internal static ulong Unsigned(ReadOnlySpan<byte> bytes, bool little)
    {
        ulong value = 0;
        if (little)
        {
            for (var i = bytes.Length - 1; i >= 0; i--) value = value << 8 | bytes[i];
        }
        else
        {
            foreach (var b in bytes) value = value << 8 | b;
        }
        return value;
    }

    /// <summary>
    /// Fixed-width decoding through BinaryPrimitives. Only widths 1, 2, 4 and 8 are accepted, and a
    /// single byte needs no byte order.
    /// </summary>
    internal static ulong Bits(ReadOnlySpan<byte> bytes, bool little) =>
        bytes.Length switch
        {
            1 => bytes[0],
            2 => little ? BinaryPrimitives.ReadUInt16LittleEndian(bytes) : BinaryPrimitives.ReadUInt16BigEndian(bytes),
            4 => little ? BinaryPrimitives.ReadUInt32LittleEndian(bytes) : BinaryPrimitives.ReadUInt32BigEndian(bytes),
            8 => little ? BinaryPrimitives.ReadUInt64LittleEndian(bytes) : BinaryPrimitives.ReadUInt64BigEndian(bytes),
            _ => throw new InvalidDataException("Invalid Stata numeric width."),
        };

    /// <summary>
    /// Reinterprets the low bits as the storage type's signed integer or IEEE float. For Byte, bits
    /// 0xFF become -1; for Int, 0xFFFE becomes -2.
    /// </summary>
    internal static double Number(ulong bits, StataStorageType storage) =>
        storage switch
        {
            StataStorageType.Byte => unchecked((sbyte)bits),
            StataStorageType.Int => unchecked((short)bits),
            StataStorageType.Long => unchecked((int)bits),
            StataStorageType.Float => BitConverter.Int32BitsToSingle(unchecked((int)bits)),
            StataStorageType.Double => BitConverter.Int64BitsToDouble(unchecked((long)bits)),
            _ => throw new InvalidDataException("Expected a numeric Stata column."),
        };

    /// <summary>
    /// Picks the case set by release band: 116 and later use two-byte codes, 111 to 115 use 251–255
    /// for numbers, and older releases use character codes. Any code a band does not match,
    /// including 0, falls through to the throw.
    /// </summary>
    internal static (StataStorageType Storage, int Width) Storage(int release, ushort code)
    {
        if (release >= 116)
        {
            switch (code)
            {
                // Fixed strings take their byte width from the code itself, from 1 to 2045.
                case > 0 and <= 2045: return (StataStorageType.String, code);
                // A strL cell stores an 8-byte reference, not the text.
                case 32768: return (StataStorageType.StrL, 8);
                case 65526: return (StataStorageType.Double, 8);
                case 65527: return (StataStorageType.Float, 4);
                case 65528: return (StataStorageType.Long, 4);
                case 65529: return (StataStorageType.Int, 2);
                case 65530: return (StataStorageType.Byte, 1);
                // Alias has no storage width and is accepted only from release 120.
                case 65525 when release >= 120: return (StataStorageType.Alias, 0);
            }
        }
        else if (release >= 111)
        {
            switch (code)
            {
                case > 0 and <= 244: return (StataStorageType.String, code);
                case 251: return (StataStorageType.Byte, 1);
                case 252: return (StataStorageType.Int, 2);
                case 253: return (StataStorageType.Long, 4);
                case 254: return (StataStorageType.Float, 4);
                case 255: return (StataStorageType.Double, 8);
            }
        }
        else
        {
            switch (code)
            {
                // Old string codes are offset by 127, so code 130 means a 3-byte string.
                case >= 128 and <= 255 when release >= 103: return (StataStorageType.String, code - 127);
                case 98 when release >= 104: return (StataStorageType.Byte, 1);
                case 105: return (StataStorageType.Int, 2);
                case 108: return (StataStorageType.Long, 4);
                case 102: return (StataStorageType.Float, 4);
                case 100: return (StataStorageType.Double, 8);
            }
        }
        throw new InvalidDataException($"Invalid Stata {release} type {code}.");
    }
}

/// <summary>
/// Keeps a window [_start, _start + _length) of the source and refills it only when a read falls
/// outside it.
/// </summary>
internal sealed class StataCursor(ISasDataSource source) : IDisposable
{
    private readonly ISasDataSource _source = source;
    private byte[]? _buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(65536);
    /// <summary>
    /// Starting at -1 with a length of 0 fails the window check for any read, so the first read
    /// always refills.
    /// </summary>
    private long _start = -1;
    private int _length;
    internal bool Little { get; set; } = true;
    internal long Position { get; private set; }
    internal long Remaining => _source.Length - Position;

    /// <summary>
    /// Position may equal the source length, which leaves nothing to read.
    /// </summary>
    internal void Seek(long position)
    {
        if (position < 0 || position > _source.Length)
            throw new InvalidDataException($"Stata offset {position} is outside the source.");
        Position = position;
    }

    /// <summary>
    /// The whole word must fit in the window after a refill.
    /// </summary>
    internal async ValueTask<ulong> WordAsync(int width, CancellationToken token)
    {
        await EnsureAsync(width, token).ConfigureAwait(false);
        var result = StataBinary.Unsigned(_buffer.AsSpan((int)(Position - _start), width), Little);
        Position += width;
        return result;
    }

    /// <summary>
    /// Refills as often as needed, so lengths above the window size stream through chunk by chunk.
    /// </summary>
    internal async ValueTask<byte[]> BytesAsync(int length, CancellationToken token)
    {
        Validate(length);
        var result = new byte[length];
        var completed = 0;
        while (completed < length)
        {
            await EnsureAsync(1, token).ConfigureAwait(false);
            var index = (int)(Position - _start);
            var count = Math.Min(_length - index, length - completed);
            _buffer.AsSpan(index, count).CopyTo(result.AsSpan(completed));
            completed += count;
            Position += count;
        }
        return result;
    }

    /// <summary>
    /// Compares each tag character to one raw byte. Position advances only when the whole tag
    /// matches.
    /// </summary>
    internal async ValueTask ExpectAsync(string tag, CancellationToken token)
    {
        await EnsureAsync(tag.Length, token).ConfigureAwait(false);
        var span = _buffer.AsSpan((int)(Position - _start), tag.Length);
        for (var i = 0; i < tag.Length; i++)
            if (span[i] != tag[i]) throw new InvalidDataException($"Expected {tag} at absolute Stata offset {Position}.");
        Position += tag.Length;
    }

    /// <summary>
    /// Peeks without advancing. Checking Remaining first keeps Validate from throwing, so a short
    /// tail just reports false.
    /// </summary>
    internal async ValueTask<bool> AtAsync(string tag, CancellationToken token)
    {
        if (Remaining < tag.Length) return false;
        await EnsureAsync(tag.Length, token).ConfigureAwait(false);
        var span = _buffer.AsSpan((int)(Position - _start), tag.Length);
        for (var i = 0; i < tag.Length; i++) if (span[i] != tag[i]) return false;
        return true;
    }

    /// <summary>
    /// Streams the bytes, rejects any NUL, and runs them through the encoding's decoder when one is
    /// given, discarding the characters. Whether bad sequences throw depends on the decoder's
    /// fallback.
    /// </summary>
    internal async ValueTask ValidateTextAsync(int length, Encoding? encoding, CancellationToken token)
    {
        Validate(length);
        var decoder = encoding?.GetDecoder();
        var chars = decoder is null ? null : System.Buffers.ArrayPool<char>.Shared.Rent(65536);
        try
        {
            for (var remaining = length; remaining > 0;)
            {
                await EnsureAsync(1, token).ConfigureAwait(false);
                var index = (int)(Position - _start);
                var count = Math.Min(_length - index, remaining);
                var bytes = _buffer.AsSpan(index, count);
                // Check what this buffered read contains.
                if (bytes.Contains((byte)0)) throw new InvalidDataException("A text strL has an embedded NUL.");
                // Consume only bytes already streamed.
                var consumed = count;
                // Flush is requested only on the last chunk, so a multi-byte character split
                // across windows stays in the decoder. If the char buffer fills, consumed is below
                // count and the loop resumes from there.
                if (decoder is not null) decoder.Convert(bytes, chars, remaining == count, out consumed, out _, out _);
                // Advance by the bytes consumed in this buffered read.
                Position += consumed;
                remaining -= consumed;
            }
        }
        finally
        {
            if (chars is not null) System.Buffers.ArrayPool<char>.Shared.Return(chars);
        }
    }

    /// <summary>
    /// Returns at once when [Position, Position + length) is already buffered. Otherwise it refills
    /// from Position with up to 64 KiB or whatever remains.
    /// </summary>
    private ValueTask EnsureAsync(int length, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        Validate(length);
        if (Position >= _start && Position - _start <= _length - length) return ValueTask.CompletedTask;
        _start = Position;
        _length = (int)Math.Min(_buffer!.Length, Remaining);
        return _source.ReadExactlyAsync(Position, _buffer.AsMemory(0, _length), token);
    }

    /// <summary>
    /// Rejects negative lengths and any length past the remaining bytes before any I/O.
    /// </summary>
    private void Validate(int length)
    {
        if (length < 0 || length > Remaining)
            throw new InvalidDataException($"Truncated Stata structure at absolute offset {Position}.");
    }

    public void Dispose()
    {
        // The exchange means a second Dispose sees null and returns nothing.
        var buffer = Interlocked.Exchange(ref _buffer, null);
        if (buffer is not null) System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
    }
}
