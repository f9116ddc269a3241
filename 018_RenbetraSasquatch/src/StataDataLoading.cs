/*
 * Converts values between Stata's storage forms and Arrow or .NET types, plus two small helpers
 * for long-running work. A temporal format string is resolved once into a kind code that picks the
 * Arrow type. Decode then maps each stored double to a microsecond instant or a day count offset
 * by UnixDay, and Encode maps back, refusing values that would lose precision or that do not start
 * their period. The file header timestamp is parsed leniently from bytes, with problems added to a
 * caller's diagnostic list, and written timestamps are rounded to whole minutes before formatting.
 * After Start, the progress reporter throttles intermediate reports to one per 100 ms, and the
 * scratch file is removed when its stream is disposed.
 */
using System; using System.Collections.Concurrent; using System.Collections.Generic; using System.Collections.Immutable; using System.Diagnostics; using System.Globalization; using System.IO; using System.IO.Compression; using System.IO.MemoryMappedFiles; using System.Runtime.CompilerServices; using System.Runtime.InteropServices; using System.Text; using Apache.Arrow; using Apache.Arrow.Types; namespace Renbetra.Sasquatch.Internal {
/// <summary>Opt-in aggregate progress. Report policy is deliberately fixed at ten per second.</summary>
internal sealed class StataProgressReporter { IProgress<StataProgress>? reporter; StataProgressPhase phase; long total,_last; public StataProgressReporter(IProgress<StataProgress>? reporter, StataProgressPhase phase, long total){this.reporter=reporter;this.phase=phase;this.total=total;} internal bool Enabled=>reporter is not null; internal void Start(){if(reporter is not null){_last=Stopwatch.GetTimestamp();reporter.Report(new StataProgress(phase,0,total));}} internal void Intermediate(long completed){if(reporter is null)return;long now=Stopwatch.GetTimestamp();if(Stopwatch.GetElapsedTime(_last,now).TotalMilliseconds>=100){_last=now;reporter.Report(new StataProgress(phase,completed,total));}} internal void Complete(long completed)=>reporter?.Report(new StataProgress(phase,completed,total)); }
/// <summary>Stata temporal semantics: microsecond clocks, whole-day calendar ordinals.</summary>
internal readonly record struct StataTemporal(char Kind,string? CalendarName,StataBusinessCalendar? Calendar,StataLeapSecondTable Leaps) { internal static readonly TimestampType ClockType=new(TimeUnit.Microsecond,(string?)null);internal static readonly TimestampType UtcType=new(TimeUnit.Microsecond,"UTC");
// A leap-aware clock becomes a struct of the physical UTC timestamp and a Boolean leap-second marker.
internal static readonly StructType LeapType=new(new[]{new Field("timestamp",UtcType,false),new Field("is_leap_second",BooleanType.Default,false)});
// Calendar units are stored as the first day of their period.  Weeks count 52 per year from 1 January 1960; months, quarters and
// halves count zero-based from 1960.  Decode maps an ordinal to that day and Encode maps it back.
internal Apache.Arrow.Types.IArrowType? ArrowType=>Kind switch{'c'=>ClockType,'C'=>LeapType,'b'or'd'or'h'or'm'or'q'or'w'or'y'=>Date32Type.Default,_=>null};
/// <summary>
/// Only the third character of a "%t" format becomes the kind, and any "%d" format becomes 'd'.
/// Anything else, including a bare "%t", yields kind 0, for which ArrowType is null. For "%tb" the
/// text after the 'b' is the calendar name. If that name is not in the dictionary, Calendar is left
/// null instead of failing here, and ValidateAvailable or the first Decode reports it.
/// </summary>
internal static StataTemporal Resolve(string format,IReadOnlyDictionary<string,StataBusinessCalendar>? calendars,StataLeapSecondTable leaps)
{int kind=format.StartsWith("%t",StringComparison.Ordinal)&&format.Length>=3?format[2]:format.StartsWith("%d",StringComparison.Ordinal)?'d':0;string? name=kind=='b'?format[3..]:null;StataBusinessCalendar? calendar=null;if(name is not null)calendars?.TryGetValue(name,out calendar);return new StataTemporal((char)kind,name,calendar,leaps);}
/// <summary>
/// Throws only for a 'b' format whose calendar Resolve did not find; every other kind passes.
/// </summary>
internal void ValidateAvailable(){if(Kind=='b'&&Calendar is null)throw new NotSupportedException("Business calendar '"+CalendarName+"' is required. Supply it at opening, or use raw/native numeric output.");}
/// <summary>
/// Clock values are Stata milliseconds. Multiplying by 1000 gives microseconds, which are rounded
/// half to even, and rounded is set when a fraction was dropped, so a scaled 1000.5 becomes 1000.
/// Leap-aware 'C' values go through the leap table, which also sets leap. Plain 'c' values are
/// shifted by the StataDay−UnixDay day gap times 86,400,000,000 microseconds per day, and overflow
/// throws.
/// </summary>
internal long Decode(double value,out bool leap,out bool rounded){leap=false;rounded=false;switch(Kind){case'C':case'c':{double scaled=value*1000d;long r=Integral(scaled,true);rounded=r!=scaled;if(Kind=='C'){var(instant,isLeap)=Leaps.Decode(r);leap=isLeap;return instant;}return checked(r+(StataLeapSecondTable.StataDay-StataLeapSecondTable.UnixDay)*86_400_000_000L);}
 // Day values must be whole and are shifted by the same day gap. Other units need an int ordinal
 // and use floored division, so negative ordinals fall before 1960: monthly -1 gives year 1959 and
 // month 12, that is 1 December 1959, and weekly 53 gives 1 January 1961 plus 7 days. Yearly
 // ordinals are the year itself. DateOnly range errors become InvalidDataException.
 case'd':return checked((int)(Integral(value,false)+StataLeapSecondTable.StataDay-StataLeapSecondTable.UnixDay));default:long ordinal=Integral(value,false);if(ordinal is<int.MinValue or>int.MaxValue)throw new InvalidDataException("Stata calendar ordinal is out of range.");int o=(int)ordinal;try{DateOnly d=Kind switch{'b'=>(Calendar??throw new NotSupportedException("Missing business calendar '"+CalendarName+"'.")).GetDate(o),'w'=>new DateOnly(checked(1960+FloorDiv(o,52)),1,1).AddDays(7*Mod(o,52)),'m'=>new DateOnly(checked(1960+FloorDiv(o,12)),Mod(o,12)+1,1),'q'=>new DateOnly(checked(1960+FloorDiv(o,4)),Mod(o,4)*3+1,1),'h'=>new DateOnly(checked(1960+FloorDiv(o,2)),Mod(o,2)*6+1,1),'y'=>new DateOnly(o,1,1),_=>throw new InvalidOperationException("Not a Stata temporal format.")};return d.DayNumber-StataLeapSecondTable.UnixDay;}catch(ArgumentOutOfRangeException e){throw new InvalidDataException("Stata calendar ordinal exceeds the supplied calendar or supported Gregorian range.",e);}}}
/// <summary>Encodes an Arrow value back into the Stata representation of this format.</summary>
internal double Encode(long value,bool leap=false){switch(Kind){case'c':case'C':{long millis=Kind=='C'?Leaps.Encode(value,leap):checked(value-(StataLeapSecondTable.StataDay-StataLeapSecondTable.UnixDay)*86_400_000_000L);double result=millis/1000d;if(Integral(result*1000d,true)!=millis)throw new InvalidDataException("Timestamp cannot be represented as Stata milliseconds without precision loss.");return result;}
 // For clocks the variable named millis holds microseconds after the epoch shift or leap encoding,
 // and dividing by 1000 gives Stata milliseconds. The result is rejected unless scaling back
 // reproduces the exact count. Calendar units compute the ordinal of the period containing the
 // date, with days 365 and 366 folded into week 51, then decode it again. A monthly value for 15
 // March 1960 yields ordinal 2, which decodes to 1 March, so it is rejected.
 case'd':return checked(value+StataLeapSecondTable.UnixDay-StataLeapSecondTable.StataDay);default:DateOnly date=DateOnly.FromDayNumber(checked((int)value+StataLeapSecondTable.UnixDay));int ordinal=Kind switch{'b'=>(Calendar??throw new NotSupportedException("Missing business calendar '"+CalendarName+"'.")).GetOrdinal(date),'w'=>(date.Year-1960)*52+Math.Min((date.DayOfYear-1)/7,51),'m'=>(date.Year-1960)*12+date.Month-1,'q'=>(date.Year-1960)*4+(date.Month-1)/3,'h'=>(date.Year-1960)*2+(date.Month-1)/6,'y'=>date.Year,_=>throw new InvalidDataException("Date32 requires a Stata date format.")};if(Decode(ordinal,out _,out _)!=value)throw new InvalidDataException("Date32 value is not the beginning of its Stata period.");return ordinal;}}
/// <summary>
/// Accepts finite values in [−2^63, 2^63) and, unless rounding is allowed, only whole numbers. The
/// upper bound is exclusive because 2^63 does not fit in a long. Rounding is half to even, so 2.5
/// becomes 2.
/// </summary>
static long Integral(double number,bool allowRounding){if(!double.IsFinite(number)||number<long.MinValue||number>=9_223_372_036_854_775_808d||!allowRounding&&Math.Truncate(number)!=number)throw new InvalidDataException("Stata temporal value must be finite, representable, and integral for calendar units.");return checked((long)Math.Round(number,MidpointRounding.ToEven));}
/// <summary>
/// Floored quotient and non-negative remainder for positive divisors: FloorDiv(-1, 12) is -1 and
/// Mod(-1, 12) is 11, where C# / and % give 0 and -1.
/// </summary>
static int FloorDiv(int value,int divisor)=> value/divisor-(value%divisor<0?1:0);static int Mod(int value,int divisor)=>(value%divisor+divisor)%divisor;
}
/// <summary>A uniquely named temporary file that is deleted when disposed.</summary>
internal sealed class StataTemporaryFile:IDisposable{internal string Path{get;}internal FileStream Stream{get;}internal StataTemporaryFile(string directory){string root=directory??System.IO.Path.GetTempPath();Path=System.IO.Path.Combine(root,"renbetra-stata-"+Guid.NewGuid().ToString("N")+".tmp");Stream=new FileStream(Path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read,64*1024,FileOptions.DeleteOnClose|FileOptions.Asynchronous);}public void Dispose()=>Stream.Dispose();}
/// <summary>
/// Reads and writes the header timestamp as "dd Mon yyyy hh:mm" text, reporting bad input as
/// diagnostics at the given offset instead of throwing.
/// </summary>
internal static class StataTimestampCodec {
    internal static DateTime? Read(ReadOnlySpan<byte> bytes,bool legacy,long offset,List<StataDiagnostic> diagnostics){
        // A legacy timestamp is NUL-terminated; only the bytes before the first NUL are read.
        if(legacy){int z=bytes.IndexOf((byte)0);if(z>=0)bytes=bytes[..z];}
        while(bytes.Length>0&&(bytes[^1]==0||bytes[^1]==' '))bytes=bytes[..^1];
        // Runs of spaces between tokens are skipped, and a fifth token means trailing text, which
        // invalidates the value.
        ReadOnlySpan<byte> remaining=bytes,day=Token(ref remaining),month=Token(ref remaining),year=Token(ref remaining),time=Token(ref remaining),extra=Token(ref remaining);
        // An empty day token marks a blank field and yields null with no diagnostic. Day and hour
        // take one or two digits, year exactly four and minute exactly two. A time without a colon
        // gives -1 for both hour and minute.
        if(day.IsEmpty)return null;int d=Number(day,1,2),m=Month(month),y=Number(year,4,4);int t=time.IndexOf((byte)':');int h=t<0?-1:Number(time[..t],1,2),packed=t<0?-1:Number(time[(t+1)..],2,2);
        // Month and year are checked before DaysInMonth, which would throw for month 0 or a year
        // outside 1–9999. "31 Apr" fails here.
        if(!extra.IsEmpty||y is<1 or>9999||m==0||d<1||h is<0 or>23||packed is<0 or>59||d>DateTime.DaysInMonth(y,m)){diagnostics.Add(new StataDiagnostic("InvalidTimestamp","The bounded file timestamp is not a valid date and time; its value is null.",offset));return null;}
        // Lenient padding and month case are accepted, but a value whose bytes differ from the canonical
        // "dd Mon yyyy hh:mm" layout gets a compatibility diagnostic.
        if(bytes.Length!=17||bytes[2]!=' '||bytes[6]!=' '||bytes[11]!=' '||bytes[14]!=':'||!bytes.Slice(3,3).SequenceEqual(Months.Slice((m-1)*3,3)))diagnostics.Add(new StataDiagnostic("NoncanonicalTimestamp","The file timestamp was interpreted using noncanonical date/time padding or spelling.",offset));
        return new DateTime(y,m,d,h,packed,0,DateTimeKind.Unspecified);
    }
    /// <summary>
    /// Twelve three-letter abbreviations packed together, so month m starts at byte (m-1)*3.
    /// </summary>
    static ReadOnlySpan<byte> Months=>"JanFebMarAprMayJunJulAugSepOctNovDec"u8;
    /// <summary>
    /// Returns an empty span once only spaces remain, which is how missing fields appear.
    /// </summary>
    static ReadOnlySpan<byte> Token(ref ReadOnlySpan<byte> remaining){while(!remaining.IsEmpty&&remaining[0]==' ')remaining=remaining[1..];int split=remaining.IndexOf((byte)' ');if(split<0){var last=remaining;remaining=default;return last;}var result=remaining[..split];remaining=remaining[(split+1)..];return result;}
    /// <summary>
    /// Callers allow at most four digits, so value cannot overflow. Any non-digit gives -1.
    /// </summary>
    static int Number(ReadOnlySpan<byte> bytes,int minimum,int maximum){if(bytes.Length<minimum||bytes.Length>maximum)return-1;int value=0;foreach(byte b in bytes){if(b is<(byte)'0'or>(byte)'9')return-1;value=value*10+b-'0';}return value;}
    /// <summary>
    /// OR-ing with 32 lowercases ASCII letters, so "JAN", "jan" and "Jan" all match. No match gives
    /// 0.
    /// </summary>
    static int Month(ReadOnlySpan<byte> bytes){if(bytes.Length==3)for(int i=0;i<12;i++){var m=Months.Slice(i*3,3);if((bytes[0]|32)==(m[0]|32)&&(bytes[1]|32)==(m[1]|32)&&(bytes[2]|32)==(m[2]|32))return i+1;}return 0;}

    internal static StataWriteTimestamp Normalize(DateTime value,bool supplied=true){
        // The file timestamp has no seconds: dd MMM yyyy HH:mm.
        // Minute granularity can represent 9999-12-31 23:59, but not 23:59:30.
        // Round toward the nearest representable minute instead of failing large DateTimes.
        long minute=value.Ticks/TimeSpan.TicksPerMinute,remainder=value.Ticks%TimeSpan.TicksPerMinute;
        // Ties go to the even minute: 10:01:30 rounds up to 10:02 because that minute count is
        // odd, while 10:02:30 stays at 10:02.
        if(remainder>TimeSpan.TicksPerMinute/2 || (remainder==TimeSpan.TicksPerMinute/2 && (minute&1L)!=0))minute++;
        // The last minute, 23:59 on 31 Dec 9999, is representable. Rounding from 23:59:30 onward
        // goes past it and is clamped back.
        long max=DateTime.MaxValue.Ticks/TimeSpan.TicksPerMinute;bool clamped=minute>max;long representable=Math.Min(minute,max)*TimeSpan.TicksPerMinute;
        var timestamp=new DateTime(representable,DateTimeKind.Unspecified);
        // Flags are set only for supplied values. Rounded is set whenever the ticks changed,
        // including seconds rounded down, and a Utc or Local kind is reported because clock fields
        // are kept without conversion.
        return new(timestamp,supplied&&representable!=value.Ticks,supplied&clamped,supplied&&value.Kind!=DateTimeKind.Unspecified);
    }
    /// <summary>
    /// The invariant culture produces the same English abbreviations the reader expects, and
    /// four-digit years give the 17-byte canonical form.
    /// </summary>
    internal static string Format(DateTime value)=>value.ToString("dd MMM yyyy HH:mm",CultureInfo.InvariantCulture);
}
/// <summary>Write timestamp after total-minute rounding and boundary clamping.</summary>
internal readonly record struct StataWriteTimestamp(DateTime Value,bool Rounded,bool Clamped,bool KindDiscarded){internal void AddDiagnostics(List<StataDiagnostic> diagnostics){if(Clamped)diagnostics.Add(new StataDiagnostic("TimestampClamped","Timestamp rounding exceeded the last representable minute; output is capped at 31 Dec 9999 23:59."));else if(Rounded)diagnostics.Add(new StataDiagnostic("TimestampRounded","The supplied timestamp was rounded to the nearest minute, with ties to even."));if(KindDiscarded)diagnostics.Add(new StataDiagnostic("TimestampKindDiscarded","The supplied DateTimeKind was discarded without timezone conversion; clock components are preserved."));}}
}
