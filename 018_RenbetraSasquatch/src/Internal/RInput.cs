/*
 * Reads R serialized input from an ISasDataSource through a least-recently-used cache of 64 KiB
 * pages, keeping a logical Position that callers may set freely. Ascii and Little select how
 * values are decoded. In binary mode, values are fixed-width integers in the chosen byte order. In
 * ASCII mode, values are whitespace-separated tokens that TokenAsync gathers into a 1024-byte word
 * buffer before parsing. Every byte comes through ByteAsync or BytesAsync, which call FillAsync
 * whenever Position leaves the current page window. Dispose returns the pooled buffer, so no read
 * may follow it.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Numerics;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class RInput(ISasDataSource source,int cachePages=1):IDisposable
{
    private readonly ISasDataSource _source=source;
    /// <summary>
    /// Each cache page owns one 64 KiB region. The rented array may be longer than requested, but
    /// only the first cachePages*65536 bytes are used.
    /// </summary>
    private readonly byte[] _buffer=ArrayPool<byte>.Shared.Rent(
        checked(cachePages*65536));
    /// <summary>
    /// _pageStarts maps slot to page start, _pages maps page start back to slot, and _pageUses
    /// holds the _use stamp of each slot's last access, for eviction.
    /// </summary>
    private readonly long[] _pageStarts=[..Enumerable.Repeat(-1L,cachePages)];
    private readonly long[] _pageUses=new long[cachePages];
    private readonly Dictionary<long,int> _pages=new(cachePages);
    private long _use;
    private readonly byte[] _word=new byte[1024];
    /// <summary>
    /// _start, _bufferOffset and _count describe the current window: its logical start, where it
    /// sits in _buffer, and how many bytes are valid. The value -1 forces the first read to fill.
    /// </summary>
    private long _start=-1;
    private int _bufferOffset;
    private int _count;

    internal long Position { get; set; }
    internal long Length => _source.Length;
    internal bool Ascii { get; set; }
    internal bool Little { get; set; }
    internal long TokenOffset { get; private set; }
    internal int CacheBytes=>_buffer.Length;

    private async ValueTask FillAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Reading at or past Length is reported as truncation instead of a short read.
        if(Position<0||Position>=Length) throw new InvalidDataException(
            $"Truncated R input at logical offset {Position}.");
        // Pages are aligned to 64 KiB; for example, Position 200,000 maps to page start 196,608.
        long start=Position&~65535L;
        if(!_pages.TryGetValue(start,out int page))
        {
            // Evicts the slot with the smallest stamp. Never-used slots have stamp 0 and are taken
            // first, and the lowest index wins ties.
            page=0;
            for(int candidate=1;candidate<_pageUses.Length;candidate++)
                if(_pageUses[candidate]<_pageUses[page]) page=candidate;
            // For a never-filled slot this removes the key -1, which is simply absent.
            _pages.Remove(_pageStarts[page]);
            // The final page of the input may be shorter than 64 KiB.
            int length=(int)Math.Min(65536,Length-start);
            await _source.ReadExactlyAsync(start,_buffer.AsMemory(
                page*65536,length),token).ConfigureAwait(false);
            _pageStarts[page]=start;
            _pages.Add(start,page);
        }
        // Stamped on hits as well as loads, so eviction picks the least recently used page.
        _pageUses[page]=++_use;
        _start=start;
        _bufferOffset=page*65536;
        _count=(int)Math.Min(65536,Length-start);
    }

    internal async ValueTask<byte> ByteAsync(CancellationToken token)
    {
        if(Position<_start||Position>=_start+_count)
            await FillAsync(token).ConfigureAwait(false);
        return _buffer[_bufferOffset+(int)(Position++-_start)];
    }

    internal async ValueTask BytesAsync(Memory<byte> destination,
        CancellationToken token)
    {
        int offset=0;
        while(offset<destination.Length)
        {
            if(Position<_start||Position>=_start+_count)
                await FillAsync(token).ConfigureAwait(false);
            // Copies no further than the end of the current window, so a read crossing a page
            // boundary becomes one copy per page.
            int length=Math.Min(destination.Length-offset,
                (int)(_start+_count-Position));
            _buffer.AsMemory(_bufferOffset+(int)(Position-_start),length)
                .CopyTo(destination.Slice(offset));
            Position+=length;
            offset+=length;
        }
    }

    internal void Skip(long count)
    {
        // Only moves Position; Skip may reach exactly Length but never beyond it.
        if(count<0||count>Length-Position) throw new InvalidDataException(
            "R payload extends beyond the logical input.");
        Position+=count;
    }

    /// <summary>
    /// Tab, line feed, vertical tab, form feed, carriage return and space.
    /// </summary>
    internal static bool White(byte value)=>
        value is (>=9 and <=13) or 32;

    internal async ValueTask<int> TokenAsync(CancellationToken token)
    {
        byte value;
        do value=await ByteAsync(token).ConfigureAwait(false);
        while(White(value));
        // Position of the token's first byte.
        TokenOffset=Position-1;
        int length=0;
        do
        {
            // More than 1024 non-white bytes is rejected instead of truncated.
            if(length==_word.Length) throw new InvalidDataException(
                "R numeric token exceeds the bounded token buffer.");
            _word[length++]=value;
            // A token at the very end of input stops without a delimiter. Otherwise the whitespace
            // byte after it is consumed along with the token.
            if(Position==Length) break;
            value=await ByteAsync(token).ConfigureAwait(false);
        }while(!White(value));
        return length;
    }

    internal async ValueTask<int> IntAsync(CancellationToken token)
    {
        if(!Ascii)
        {
            await BytesAsync(_word.AsMemory(0,4),token).ConfigureAwait(false);
            return Little?BinaryPrimitives.ReadInt32LittleEndian(_word):
                BinaryPrimitives.ReadInt32BigEndian(_word);
        }
        int length=await TokenAsync(token).ConfigureAwait(false);
        // The literal NA maps to int.MinValue.
        if(_word.AsSpan(0,length).SequenceEqual("NA"u8))return int.MinValue;
        // consumed must equal length, so a token such as 12x fails instead of parsing as 12.
        if(!Utf8Parser.TryParse(_word.AsSpan(0,length),
            out int value,out int consumed)||consumed!=length)
            throw new InvalidDataException("Invalid complete R integer token.");
        return value;
    }

    /// <summary>
    /// Returns bits instead of a double, so both binary values and the special tokens keep their
    /// exact bit patterns, including NaN payloads.
    /// </summary>
    internal async ValueTask<long> RealBitsAsync(CancellationToken token)
    {
        if(!Ascii)
        {
            await BytesAsync(_word.AsMemory(0,8),token).ConfigureAwait(false);
            return Little?BinaryPrimitives.ReadInt64LittleEndian(_word):
                BinaryPrimitives.ReadInt64BigEndian(_word);
        }
        int length=await TokenAsync(token).ConfigureAwait(false);
        var word=_word.AsSpan(0,length);
        if(word.SequenceEqual("NA"u8)) return BitConverter.DoubleToInt64Bits(
            BitConverter.UInt64BitsToDouble(0x7ff00000000007a2));
        if(word.SequenceEqual("NaN"u8)) return BitConverter.DoubleToInt64Bits(
            BitConverter.UInt64BitsToDouble(0x7ff8000000000000));
        if(word.SequenceEqual("Inf"u8)||word.SequenceEqual("+Inf"u8))
            return BitConverter.DoubleToInt64Bits(
                BitConverter.UInt64BitsToDouble(0x7ff0000000000000));
        if(word.SequenceEqual("-Inf"u8))
            return BitConverter.DoubleToInt64Bits(
                BitConverter.UInt64BitsToDouble(0xfff0000000000000));
        // Any x marks a hexadecimal real, and HexReal performs all of its validation.
        if(word.IndexOf((byte)'x')>=0||word.IndexOf((byte)'X')>=0)
            return HexReal(word);
        if(!Utf8Parser.TryParse(word,out double value,out int consumed) ||
            consumed!=length) throw new InvalidDataException(
            "Invalid complete R real token.");
        return BitConverter.DoubleToInt64Bits(value);
    }

    // Parses a C99 hexadecimal real: any number of significand digits
    // (rounded to the nearest double, ties to even), an optional
    // decimal point, and an exponent with an optional sign.
    // Out-of-range magnitudes saturate to the signed zero or infinity.
    private static long HexReal(ReadOnlySpan<byte> word)
    {
        bool negative=word[0]=='-';
        int offset=word[0]is(byte)'+' or(byte)'-'?1:0;
        if(offset+2>=word.Length||word[offset++]!=(byte)'0') throw
            new InvalidDataException("Invalid R hexadecimal real.");
        byte lead=word[offset++];
        if(lead is not((byte)'x' or(byte)'X')) throw
            new InvalidDataException("Invalid R hexadecimal real.");
        ulong significand=0;
        int digits=0,afterPoint=0,trailing=0;
        bool point=false,digitSeen=false,sticky=false;
        while(offset<word.Length)
        {
            byte value=word[offset++];
            if(value==(byte)'.'&&!point)point=true;
            else if(value is((byte)'p' or(byte)'P'))break;
            else
            {
                int digit=HexDigit(value);
                digitSeen=true;
                if(point)afterPoint++;
                // Leading zeros are dropped so all 16 kept digits are significant; they still
                // count toward afterPoint.
                if(digits==0&&digit==0)continue;
                if(digits<16)
                {
                    significand=(significand<<4)|(uint)digit;
                    digits++;
                }
                else
                {
                    // Digits past 16 no longer fit in 64 bits. Each raises the exponent by 4, and
                    // any nonzero one sets sticky for rounding.
                    trailing++;
                    sticky|=digit!=0;
                }
            }
        }
        // Requires at least one digit and a p exponent that consumes the rest of the token.
        if(!digitSeen||offset>=word.Length||
            !Utf8Parser.TryParse(word[offset..],out int parsedExponent,
                out int parsed,'\0')||parsed!=word.Length-offset)throw
            new InvalidDataException("Invalid R hexadecimal exponent.");
        // Worked example: 0x1.8p1 keeps significand 0x18 with afterPoint 1, so the exponent is
        // 1+4*(0-1) = -3, and 24*2^-3 = 3.
        long exponent=checked(parsedExponent+
            4L*(trailing-afterPoint));
        ulong sign=negative?1UL<<63:0;
        if(significand==0)return (long)sign;
        int bits=64-BitOperations.LeadingZeroCount(significand);
        if(exponent+bits-1>1023)return (long)(sign|0x7ff0000000000000UL);
        // Trims the significand to 53 bits, or further when the result would be subnormal so the
        // final exponent stays at least -1074. A negative shift widens the significand instead.
        long shift=Math.Max(bits-53,-1074-exponent);
        ulong mantissa;
        // A shift beyond 64 discards every bit, so the value underflows to signed zero at the
        // check below.
        if(shift>64)mantissa=0;
        else if(shift>0)
        {
            // Round to nearest, ties to even: above half rounds up, and exactly half rounds up
            // only when sticky digits were dropped or the kept value is odd.
            ulong half=1UL<<(int)(shift-1);
            ulong remainder=shift==64?significand:
                significand&((1UL<<(int)shift)-1);
            mantissa=shift==64?0:significand>>(int)shift;
            if(remainder>half||(remainder==half&&
                (sticky||(mantissa&1)!=0)))mantissa++;
        }
        else mantissa=significand<<(int)-shift;
        if(mantissa==0)return (long)sign;
        // The carry of an all-ones mantissa rounding up past 2^53
        // corrects itself on conversion: ScaleB renormalizes the
        // further doubling exactly, and double rounding cannot
        // occur because every step preserves the value exactly.
        double magnitude=Math.ScaleB(mantissa,(int)Math.Clamp(exponent+
            shift,-1074,1024));
        return BitConverter.DoubleToInt64Bits(negative?-magnitude:magnitude);
    }

    internal static int HexDigit(byte value)=>value switch
    {
        >= (byte)'0' and <= (byte)'9'=>value-'0',
        >= (byte)'a' and <= (byte)'f'=>value-'a'+10,
        >= (byte)'A' and <= (byte)'F'=>value-'A'+10,
        _=>throw new InvalidDataException("Invalid R hexadecimal digit."),
    };

    internal async ValueTask<byte> RawByteAsync(CancellationToken token)
    {
        if(!Ascii)return await ByteAsync(token).ConfigureAwait(false);
        // Raw values are written as two hexadecimal digits; any other
        // digit count is a corrupt stream.
        if(await TokenAsync(token).ConfigureAwait(false)!=2)throw new InvalidDataException(
            "R ASCII raw values need exactly two hexadecimal digits.");
        // High nibble first, so the token 3f yields 0x3F.
        return (byte)(HexDigit(_word[0])<<4|HexDigit(_word[1]));
    }

    internal async ValueTask StringBytesAsync(int length,
        Memory<byte> destination,CancellationToken token)
    {
        if(!Ascii)
        {
            // Binary strings are raw bytes; an empty destination skips them without copying.
            if(destination.IsEmpty) Skip(length);
            else await BytesAsync(destination.Slice(0,length),
                token).ConfigureAwait(false);
            return;
        }
        // Whitespace before an ASCII string is skipped, and the first content byte is pushed back
        // by stepping Position back.
        if(length>0)
        {
            byte first;
            do first=await ByteAsync(token).ConfigureAwait(false);
            while(White(first));
            Position--;
        }
        // length counts decoded bytes, not input bytes, so an escape such as backslash n consumes
        // two input bytes for one output byte.
        for(int index=0;index<length;index++)
        {
            byte value=await ByteAsync(token).ConfigureAwait(false);
            // An escape letter not listed below yields the letter itself.
            if(value=='\\')
            {
                value=await ByteAsync(token).ConfigureAwait(false);
                // An octal escape holds up to three digits.
                if(value is >= (byte)'0' and <=(byte)'7')
                {
                    int octal=value-'0';
                    // Stops early at end of input or at a non-octal byte, which is pushed back.
                    // For example, backslash 101 gives 65, and backslash 7x gives 7 and leaves x
                    // for the next read.
                    for(int digit=1;digit<3&&Position<Length;digit++)
                    {
                        byte next=await ByteAsync(token).ConfigureAwait(false);
                        if(next is<(byte)'0' or>(byte)'7')
                        {
                            Position--;
                            break;
                        }
                        octal=octal*8+next-'0';
                    }
                    if(octal>255)throw
                        new InvalidDataException(
                            "R octal escape exceeds a byte.");
                    value=(byte)octal;
                }
                else value=value switch
                {
                    (byte)'a'=>7,
                    (byte)'b'=>8,
                    (byte)'t'=>9,
                    (byte)'n'=>10,
                    (byte)'v'=>11,
                    (byte)'f'=>12,
                    (byte)'r'=>13,
                    (byte)'\\'=>92,
                    (byte)'\''=>39,
                    (byte)'"'=>34,
                    _=>value,
                };
            }
            // With an empty destination the bytes are still consumed, so Position stays aligned
            // with the stream.
            if(!destination.IsEmpty)destination.Span[index]=value;
        }
    }

    public void Dispose() =>
        ArrayPool<byte>.Shared.Return(_buffer,false);
}
