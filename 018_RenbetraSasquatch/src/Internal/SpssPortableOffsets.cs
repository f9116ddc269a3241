/*
 * Reads and writes SPSS portable (POR) text. SpssPorFraming turns CR/LF physical lines into a
 * stream of fixed 80-column logical lines. SpssPorInput pulls that stream in chunks and remembers
 * where each chunk began, so a buffered position can be mapped back to a resumable physical
 * location. SpssPorNumber turns base-30 tokens into exactly rounded doubles or bounded integers,
 * keeping pooled scratch arrays until it is disposed. SpssPorOutput wraps bytes back into
 * 80-column CRLF lines.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;
#region Parameters, validation, and readers
/// <summary>
/// PhysicalOffset is the source position and LogicalOffset the matching framed position. Skip
/// counts logical bytes past that point. Column and Padding restore the framer's line state, so
/// padding still owed from a short line is not lost.
/// </summary>
internal readonly record struct SpssPorBookmark(long PhysicalOffset,long LogicalOffset,int Skip,int Column=0,int Padding=0);
internal sealed class SpssPorInput:SpssBufferedInput{
 /// <summary>
 /// _produced is the logical offset just past the last framed byte. _chunks holds, in order, the
 /// start bookmark and length of each chunk not yet wholly behind Position.
 /// </summary>
 private readonly SpssPorFraming _framing;private long _produced;private readonly List<Chunk> _chunks=new();
 public SpssPorInput(ISasDataSource source,byte space,SpssPorBookmark bookmark=default,SpssDiagnosticLog? diagnostics=null):base(bookmark.LogicalOffset){
  // The base constructor has already run, so it is disposed before the exception is rethrown.
  try{_framing=new(source,space,bookmark,diagnostics);}catch{base.Dispose();throw;}_produced=bookmark.LogicalOffset;
 }
 /// <summary>
 /// Inside a retained chunk the result is the chunk start plus Skip: Position 5000 in a chunk
 /// starting at logical 4096 gives Skip 904. At _produced the framer's live state is exact. Any
 /// other position has no recorded state and throws.
 /// </summary>
 public SpssPorBookmark Bookmark(){foreach(var c in _chunks)if(Position>=c.Start.LogicalOffset&&Position<c.Start.LogicalOffset+c.Length)return c.Start with{Skip=checked((int)(Position-c.Start.LogicalOffset))};return Position==_produced?_framing.Bookmark(Position):throw new InvalidOperationException("POR bookmark escaped bounded lookahead.");}
 /// <summary>
 /// Drops chunks that end at or before Position, then fills destination in slices of at most 4096
 /// bytes. The bookmark is captured before each slice, and no restored mask is requested. The loop
 /// stops early only when the framer returns 0.
 /// </summary>
 protected override async ValueTask<int> ReadCoreAsync(Memory<byte> destination,CancellationToken token){int first=0;while(first<_chunks.Count&&_chunks[first].Start.LogicalOffset+_chunks[first].Length<=Position)first++;if(first>0)_chunks.RemoveRange(0,first);int written=0;while(written<destination.Length){var start=_framing.Bookmark(_produced);int n=await _framing.ReadAsync(destination.Slice(written,Math.Min(4096,destination.Length-written)),default,token).ConfigureAwait(false);if(n==0)break;_chunks.Add(new(start,n));written+=n;_produced=checked(_produced+n);}return written;}
 public override void Dispose(){base.Dispose();_framing.Dispose();}
 private readonly record struct Chunk(SpssPorBookmark Start,int Length);
}
internal sealed class SpssPorFraming:IDisposable{
 /// <summary>
 /// _column is capped at 81 so overlong lines stay detectable. _padding is the count of fill bytes
 /// still owed.
 /// </summary>
 private readonly SpssSourceInput _physical;private readonly byte _space;private readonly SpssDiagnosticLog? _diagnostics;private int _column;private int _padding;
 internal SpssPorFraming(ISasDataSource source,byte space,SpssPorBookmark bookmark=default,SpssDiagnosticLog? diagnostics=null){_physical=new(source,bookmark.PhysicalOffset);_space=space;_column=bookmark.Column;_padding=bookmark.Padding;_diagnostics=diagnostics;}
 internal SpssPorBookmark Bookmark(long logical)=>new(_physical.Position,logical,0,_column,_padding);
 /// <summary>
 /// When restored is given, it is zeroed and set to 1 wherever padding, rather than a source byte,
 /// was produced.
 /// </summary>
 internal async ValueTask<int> ReadAsync(Memory<byte> target,Memory<byte> restored,CancellationToken token){int written=0,checks=0;if(!restored.IsEmpty)restored.Span.Clear();
  // Pending padding is emitted before the next source byte, so it may span calls. Cancellation is
  // checked once every 4096 passes.
  while(written<target.Length){if(_padding>0){int n=Math.Min(_padding,target.Length-written);target.Span.Slice(written,n).Fill(_space);if(!restored.IsEmpty)restored.Span.Slice(written,n).Fill(1);written+=n;_padding-=n;continue;}if((checks++&0xFFF)==0)token.ThrowIfCancellationRequested();byte value;if(!_physical.TryByte(out value)){if(!await _physical.EnsureAsync(1,token).ConfigureAwait(false))break;_physical.TryByte(out value);}
   // CR is always dropped. It is reported only when the next byte is not LF or the source ends.
   // The LF is only peeked, so the next pass handles it.
   if(value==13){long carriage=_physical.Position-1;if(!await _physical.EnsureAsync(1,token).ConfigureAwait(false)||_physical.Available[0]!=10)_diagnostics?.AddOnce("IgnoredPortableCarriageReturn","Bare CR controls were ignored during POR LF framing.",carriage);continue;}
   // LF pads the line to 80 columns: a 75-byte line owes 5 fill bytes, and a line of 80 or more
   // owes none.
   if(value==10){_padding=Math.Max(0,80-_column);_column=0;}
   else{if(_column==80)_diagnostics?.AddOnce("OverlongPortableLine","POR physical lines longer than 80 characters were retained without truncation.",_physical.Position-1);_column=Math.Min(81,_column+1);target.Span[written++]=value;}
  }
  return written;
 }
 public void Dispose()=>_physical.Dispose();
}
internal sealed class SpssPorNumber:IDisposable{
internal const int MaximumTokenLength=4096;
/// <summary>
/// Big-integer scratch: _n is the numerator, _d the denominator, and _a and _b their shifted copies
/// during division. They are rented on first need and kept across parses.
/// </summary>
private uint[]? _n,_d,_a,_b;
/// <summary>
/// The coefficient and power of 30 are kept as an exact fraction, then divided to 53 bits with ties
/// to even. For example, "A.8/" is 308/30.
/// </summary>
public SpssNumber Parse(ReadOnlySpan<byte> token,CancellationToken cancellationToken=default){
 while(!token.IsEmpty&&token[0]==' ')token=token[1..];
 // The missing-value token is checked before the '/' terminator rule.
 if(token.SequenceEqual(new byte[]{ (byte)'*',(byte)'.'}))return new(0,true,false);
 if(token.Length>MaximumTokenLength||token.Length<2||token[^1]!=(byte)'/')throw new InvalidDataException("Invalid or overlong POR numeric token.");
 int i=0;while(i<token.Length&&token[i]==' ')i++;bool negative=i<token.Length&&token[i]=='-';if(negative)i++;
 bool dot=false,digits=false,overflow=false;int scale=0,significant=0,used=0;ulong value=0;
 // A sign ends the coefficient and starts the exponent. A second '.' fails as a non-digit.
 for(;i<token.Length-1;i++){byte c=token[i];if(c=='+'||c=='-')break;if(c=='.'&&!dot){dot=true;continue;}int d=Digit(c);if(d<0)throw new InvalidDataException("Invalid POR coefficient.");digits=true;if(dot)scale++;if(d!=0||significant!=0)significant++;
  // The value stays in a ulong until the next step could overflow, then switches for good to _n.
  if(!overflow&&value<=(ulong.MaxValue-(uint)d)/30)value=value*30+(uint)d;else{EnsureScratch();if(!overflow){used=Set(_n!,value);overflow=true;}Multiply(_n!,ref used,30,(uint)d);}
  if((i&255)==0)cancellationToken.ThrowIfCancellationRequested();
 }
 if(!digits)throw new InvalidDataException("POR coefficient has no digits.");
 // The exponent is base 30 and clamped at 100000: "1+2/" means 1 times 900.
 int exponent=0;if(i<token.Length-1){bool en=token[i++]=='-';int first=i;while(i<token.Length-1){int d=Digit(token[i++]);if(d<0)throw new InvalidDataException("Invalid POR exponent.");exponent=Math.Min(100000,exponent*30+d);}if(i==first)throw new InvalidDataException("POR exponent has no digits.");if(en)exponent=-exponent;}
 // An all-zero coefficient keeps its sign, so "-0/" is negative zero.
 ulong zero=negative?0x8000000000000000:0;if(significant==0)return new(BitConverter.UInt64BitsToDouble(zero),false,false);
 // The value lies between 30^(significant+exponent-1) and 30^(significant+exponent). Above 211
 // that exceeds 2^1024, and below -222 it is under 2^-1075, which rounds to zero. This also bounds
 // the power loop.
 exponent-=scale;if(significant+exponent>211)return new(negative?double.NegativeInfinity:double.PositiveInfinity,false,false);if(significant+exponent<-222)return new(BitConverter.UInt64BitsToDouble(zero),false,false);if(!overflow&&exponent==0)return new(SpssNumericCodec.ToDouble(value,0,negative),false,false);
 EnsureScratch();if(!overflow)used=Set(_n!,value);int dused=Set(_d!,1);
 for(int e=0;e<Math.Abs(exponent);e++){if(exponent>0)Multiply(_n!,ref used,30,0);else Multiply(_d!,ref dused,30,0);if((e&255)==0)cancellationToken.ThrowIfCancellationRequested();}
 // Bit lengths estimate floor(log2(n/d)) at most one too high, and the comparison corrects it.
 int msb=Bits(_n!,used)-Bits(_d!,dused);if(CompareShift(_n!,used,_d!,dused,msb)<0)msb--;
 if(msb>1023)return new(negative?double.NegativeInfinity:double.PositiveInfinity,false,false);if(msb<-1075)return new(BitConverter.UInt64BitsToDouble(zero),false,false);
 // The scaling gives a 53-bit quotient for normal results, or the subnormal mantissa in units of
 // 2^-1074.
 int shift=msb<-1022?1074:52-msb;int alen=ShiftCopy(_n!,used,_a!,Math.Max(0,shift));int blen=ShiftCopy(_d!,dused,_b!,Math.Max(0,-shift));ulong q=0;
 // Restoring long division, one bit per step from the top, leaves the remainder in _a.
 for(int j=Math.Max(0,Bits(_a!,alen)-Bits(_b!,blen));j>=0;j--)if(CompareShift(_a!,alen,_b!,blen,j)>=0){if(j>=64)throw new InvalidDataException("POR quotient exceeds its validated precision.");SubtractShift(_a!,ref alen,_b!,blen,j);q|=1UL<<j;}
 // Twice the remainder is compared with the divisor: greater rounds up, and equal rounds up only
 // for odd q.
 int rounded=-CompareShift(_b!,blen,_a!,alen,1);if(rounded>0||(rounded==0&&(q&1)!=0))q++;
 // A subnormal q is used as raw bits, so a carry to 2^52 lands on the smallest normal value. A
 // normal q carried to 2^53 is halved and msb is raised, possibly to infinity.
 ulong exponentBits;if(msb<-1022)exponentBits=q;else{if(q==(1UL<<53)){q>>=1;msb++;}exponentBits=msb>1023?0x7FF0000000000000:((ulong)(msb+1023)<<52|(q&0xFFFFFFFFFFFFF));}return new(BitConverter.UInt64BitsToDouble(zero|exponentBits),false,false);
}
/// <summary>
/// A '-' exponent must divide exactly: "10-1/" is 1, but "1-1/" throws. "1+1/" is 30. A '.' fails
/// as fractional.
/// </summary>
public static int Integer(ReadOnlySpan<byte>token,int maximum=1000000){if(token.Length>100||token.Length<2||token[^1]!=(byte)'/')throw new InvalidDataException("Invalid POR structural integer.");int i=0;while(i<token.Length&&token[i]==' ')i++;ulong value=0;int digits=0;while(i<token.Length-1){int d=Digit(token[i]);if(d<0)break;if(value>(ulong.MaxValue-(uint)d)/30)throw new InvalidDataException("POR integer overflow.");value=value*30+(uint)d;i++;digits++;}if(digits==0)throw new InvalidDataException("POR structural integer has no digits.");
 if(i<token.Length-1){byte sign=token[i++];if(sign!='+'&&sign!='-')throw new InvalidDataException("Fractional POR structural integer.");int e=0,start=i;while(i<token.Length-1){int d=Digit(token[i++]);if(d<0||e>13)throw new InvalidDataException("Invalid POR structural exponent.");e=e*30+d;}if(i==start||e>13)throw new InvalidDataException("Invalid POR structural exponent.");while(e-->0){if(sign=='-'){if(value%30!=0)throw new InvalidDataException("Nonintegral POR structural integer.");value/=30;}else{if(value>(ulong)maximum/30)throw new InvalidDataException("POR structural integer exceeds its limit.");value*=30;}}}
 if(value>(ulong)maximum)throw new InvalidDataException("POR structural integer exceeds its limit.");return(int)value;
}
/// <summary>
/// Lowercase letters and letters past 'T' give -1.
/// </summary>
private static int Digit(byte c)=>
    c is >= (byte)'0' and <= (byte)'9' ? c - (byte)'0' :
    c is >= (byte)'A' and <= (byte)'T' ? c - (byte)'A' + 10 : -1;
private void EnsureScratch(){if(_n==null)_n=System.Buffers.ArrayPool<uint>.Shared.Rent(1024);if(_d==null)_d=System.Buffers.ArrayPool<uint>.Shared.Rent(1024);if(_a==null)_a=System.Buffers.ArrayPool<uint>.Shared.Rent(1024);if(_b==null)_b=System.Buffers.ArrayPool<uint>.Shared.Rent(1024);}
/// <summary>
/// The number is stored least significant limb first, and the return value is the used length,
/// which is 0 for zero.
/// </summary>
private static int Set(uint[]a,ulong value){a[0]=(uint)value;a[1]=(uint)(value>>32);return a[1]==0?(value==0?0:1):2;}
private static int Bits(uint[]a,int length)=>length==0?0:(length-1)*32+32-System.Numerics.BitOperations.LeadingZeroCount(a[length-1]);
/// <summary>
/// Computes a = a*multiplier + add in place, so an empty a with a nonzero add becomes one limb. A
/// carry past the array end throws.
/// </summary>
private static void Multiply(uint[]a,ref int length,uint multiplier,uint add){ulong carry=add;for(int i=0;i<length;i++){carry+=(ulong)a[i]*multiplier;a[i]=(uint)carry;carry>>=32;}if(carry!=0){if(length==a.Length)throw new InvalidDataException("POR arithmetic precision limit exceeded.");a[length++]=(uint)carry;}}
/// <summary>
/// The bitShift guard avoids a 32-bit shift, which C# masks to 0.
/// </summary>
private static uint Limb(uint[]a,int length,int index,int shift){int wordShift=shift/32,bitShift=shift%32,source=index-wordShift;uint value=(uint)(source>=0&&source<length?a[source]<<bitShift:0);if(bitShift!=0&&source>0&&source-1<length)value|=a[source-1]>>32-bitShift;return value;}
/// <summary>
/// A negative shift swaps the sides. Bit lengths settle most cases before limbs are compared.
/// </summary>
private static int CompareShift(uint[]a,int alen,uint[]b,int blen,int shift){if(shift<0)return -CompareShift(b,blen,a,alen,-shift);int abits=Bits(a,alen),bbits=blen==0?0:Bits(b,blen)+shift;if(abits!=bbits)return abits.CompareTo(bbits);for(int i=alen-1;i>=0;i--){uint av=a[i],bv=Limb(b,blen,i,shift);if(av!=bv)return av.CompareTo(bv);}return 0;}
private static int ShiftCopy(uint[]source,int length,uint[]target,int shift){int words=(Bits(source,length)+shift+31)/32;if(words>target.Length)throw new InvalidDataException("POR arithmetic precision limit exceeded.");for(int i=0;i<words;i++)target[i]=Limb(source,length,i,shift);return words;}
/// <summary>
/// Callers compare first, so a is never smaller. Leading zero limbs are trimmed.
/// </summary>
private static void SubtractShift(uint[]a,ref int alen,uint[]b,int blen,int shift){ulong borrow=0;for(int i=0;i<alen;i++){ulong value=Limb(b,blen,i,shift)+borrow;uint original=a[i];a[i]=unchecked((uint)(original-value));borrow=original<value?1UL:0UL;}while(alen>0&&a[alen-1]==0)alen--;}
public void Dispose(){foreach(uint[]? array in new[]{_n,_d,_a,_b})if(array!=null)System.Buffers.ArrayPool<uint>.Shared.Return(array,true);_n=_d=_a=null;_b=null;}
}
#endregion
#region Writing
/// <summary>Writes POR bytes wrapped at 80 columns and fills the last line with terminator characters.</summary>
internal sealed class SpssPorOutput:IDisposable{
 private Stream m_destination;
 /// <summary>
 /// _column stays between 0 and 79 between calls.
 /// </summary>
 private readonly byte[] _buffer;private int _used,_column;
 public SpssPorOutput(Stream destination){m_destination=destination;_buffer=System.Buffers.ArrayPool<byte>.Shared.Rent(64*1024);}
 /// <summary>
 /// Room for CRLF is reserved before copying. Writing 100 bytes at column 0 fills one line and
 /// leaves 20 bytes on the next.
 /// </summary>
 internal async ValueTask WriteAsync(ReadOnlyMemory<byte> value,CancellationToken token){while(!value.IsEmpty){int count=Math.Min(80-_column,value.Length);if(_used+count+2>_buffer.Length)await FlushAsync(token).ConfigureAwait(false);value.Span.Slice(0,count).CopyTo(_buffer.AsSpan(_used));_used+=count;_column+=count;value=value[count..];if(_column==80){_buffer[_used++]=13;_buffer[_used++]=10;_column=0;}}}
 /// <summary>
 /// At column 0 this writes a whole line of 'Z'.
 /// </summary>
 internal async ValueTask CompleteAsync(CancellationToken token){if(_used+2+80>_buffer.Length)await FlushAsync(token).ConfigureAwait(false);int count=80-_column;_buffer.AsSpan(_used,count).Fill((byte)'Z');_used+=count;_buffer[_used++]=13;_buffer[_used++]=10;_column=0;await FlushAsync(token).ConfigureAwait(false);}
 private async ValueTask FlushAsync(CancellationToken token){await m_destination.WriteAsync(_buffer.AsMemory(0,_used),token).ConfigureAwait(false);_used=0;}
 /// <summary>
 /// The destination stays open, and unflushed bytes are dropped.
 /// </summary>
 public void Dispose()=>System.Buffers.ArrayPool<byte>.Shared.Return(_buffer);
}
#endregion
