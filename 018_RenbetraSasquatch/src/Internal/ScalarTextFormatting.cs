/*
 * Turns scalar Arrow cells into invariant text for an interchange writer, and decides which schema
 * columns get written. The constructor checks the limits and column types, builds Indexes, records
 * diagnostics and rents a shared char buffer. Callers then Validate each batch, call Format for
 * each non-null cell, and may call Report for throttled progress. Most types format to a fresh
 * string that is checked against MaximumValueBytes. Timestamps, times and durations are written
 * into the shared buffer instead, so each result must be used before the next Format call.
 * Diagnostics are merged by code and column with a running count, and Dispose returns the buffer
 * to the pool.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class ScalarTextFormatting : IDisposable {
    /// <summary>
    /// Strict UTF-8 without a byte order mark; here it is used only to count the bytes of formatted
    /// text against MaximumValueBytes.
    /// </summary>
    private static readonly UTF8Encoding Utf8=new(false,true);

    private static readonly CultureInfo Invariant=CultureInfo.InvariantCulture;

    private readonly InterchangeWriterLimits _limits;

    /// <summary>
    /// Scratch buffer from the shared pool, starting at 256 chars. Timestamp, Time, Duration and
    /// Fraction write into it, Ensure may swap it for a larger one, and Dispose returns it.
    /// </summary>
    private char[] _characters;

    private readonly IArrowType[] _types;

    /// <summary>
    /// One entry per (code, column) pair; a null column means the diagnostic concerns the whole
    /// output.
    /// </summary>
    private readonly Dictionary<(string Code, int? Column),InterchangeDiagnostic> _diagnostics=new();

    private readonly IProgress<InterchangeProgress> _progress;
    /// <summary>
    /// Stopwatch timestamp of the last progress report. It starts at zero, so the first Report call
    /// always passes the 100 ms check.
    /// </summary>
    private long _lastReport;

    /// <summary>
    /// Schema positions of the columns to write, in schema order; companion columns skipped by the
    /// constructor are absent.
    /// </summary>
    internal int[] Indexes{get;}

    internal Schema Schema{get;}

    /// <summary>
    /// Snapshot of the merged diagnostics, so later Diagnostic calls do not change a list that was
    /// already handed out.
    /// </summary>
    internal IReadOnlyList<InterchangeDiagnostic> Diagnostics=>
        Array.AsReadOnly(_diagnostics.Values.ToArray());

    internal ScalarTextFormatting(
        Schema schema,
        InterchangeWriterLimits limits,
        bool companions,
        IProgress<InterchangeProgress> progress){
        // Each limit must be positive; zero or a negative value throws before any state is set.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limits.Limits.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limits.Limits.MaximumRowBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limits.MaximumValueBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limits.MaximumOutputBytes);
        WriterSchemaValidation.ValidateMetadata(schema,limits.Limits.MaximumMetadataBytes);
        Schema=schema;
        _types=[..schema.FieldsList.Select(static field => field.DataType)];
        _limits=limits;
        _progress=progress;
        var indexes=new List<int>(schema.FieldsList.Count);
        for(var i=0;i<schema.FieldsList.Count;i++)
            {
            Field? field=schema.GetFieldByIndex(i);
            // Decimal128 needs precision 1 to 38 and scale -38 to 38; anything else throws for the
            // whole schema.
            if(field.DataType is Decimal128Type d &&
                !(d.Precision is >=1 and <=38 && d.Scale is >=-38 and <=38))
                throw new ArgumentException("Decimal128 precision or scale is outside the supported profile.");
            IReadOnlyDictionary<string,string>? metadata=field.Metadata;
            // A column whose metadata marks it as a missing-reason companion is skipped when
            // companions are off, and a diagnostic is recorded. This happens before the type
            // check, so a skipped column never throws for its type.
            if(metadata is not null&&
                metadata.Keys.Any(static key=>key is "sas.missing_flag_for" or "spss.missing_value_for" or "stata.missing_value_for" or "renbetra.missing_for") &&
                !companions){
                Diagnostic("MissingCompanionOmitted","An explicit missing-reason column was omitted.",i);
                continue;
                }
            // Every remaining column must be one of the flat scalar types Format handles; any
            // other type throws instead of being dropped.
            if(field.DataType is not (NullType or BooleanType or Int8Type or UInt8Type or Int16Type or UInt16Type or Int32Type or UInt32Type or Int64Type or UInt64Type or HalfFloatType or FloatType or DoubleType or StringType or BinaryType or Date32Type or Date64Type or TimestampType or Time32Type or Time64Type or DurationType or Decimal128Type))
                throw new NotSupportedException($"Column {i} ({field.Name}) has unsupported type {field.DataType.Name}; select a scalar view explicitly.");
            indexes.Add(i);
            // Binary columns are kept and noted once per column, because Format writes them as
            // base64.
            if(field.DataType is BinaryType)
                Diagnostic("BinaryAsBase64","Binary cells use base64 text.",i);
            }
        Indexes=indexes.ToArray();
        // Recorded once per writer with no column, whatever the schema holds.
        Diagnostic("MetadataNotStored","This interchange profile does not store statistical labels, formats, missing definitions, or source provenance.");
        // Working capacity is requested before the first 256-char buffer is rented.
        limits.Limits.RequireWorking(256*1024 + 256);
        _characters=ArrayPool<char>.Shared.Rent(256);
        }

    internal void Validate(RecordBatch batch,CancellationToken token){
        WriterSchemaValidation.ValidateBatch(Schema,batch,_limits.Limits.MaximumRowBytes,token);
        }

    /// <summary>
    /// A repeat of the same code and column adds one to Count instead of adding a second entry. The
    /// addition is checked, so it throws on overflow, and the first message is kept.
    /// </summary>
    internal void Diagnostic(string code,string message,int? column=null){
        var key=(code,column);
        if(_diagnostics.TryGetValue(key,out InterchangeDiagnostic existing))
            _diagnostics[key]=existing with{Count=checked(existing.Count+1)};
        else _diagnostics.Add(key,new InterchangeDiagnostic(code,message,1,column));
        }

    /// <summary>
    /// Does nothing without a progress sink. Otherwise it reports at most once every 100 ms, except
    /// that start and completed calls always report.
    /// </summary>
    internal void Report(long rows,long total,bool completed=false,bool start=false){
        if(_progress is null)
            return;
        if(start||completed||Stopwatch.GetElapsedTime(_lastReport).TotalMilliseconds>=100){
            _lastReport=Stopwatch.GetTimestamp();
            _progress.Report(new InterchangeProgress(rows,total,completed));
            }
        }

    /// <summary>
    /// Formats one non-null cell with the invariant culture: round-trip numbers, ISO dates, times
    /// and instants, ISO durations, base64 binary and text as it is. The result may point into the
    /// shared buffer and is valid until the next call.
    /// </summary>
    internal ReadOnlyMemory<char> Format(IArrowArray array,int row,int column){
        // Non-temporal types produce a string here, while the four temporal array types map to
        // null so they fall through to the buffer writers below. Integers use invariant digits,
        // floats use round-trip "R" text (half floats are widened to double first), and Decimal128
        // and strings come from the array's own GetString. Date32 adds its day count to the day
        // number of 1970-01-01, so 1 gives 1970-01-02. Date64 adds milliseconds to the Unix epoch
        // and keeps only the date.
        string text=array switch{
            BooleanArray a=>a.GetValue(row)==true?"true":"false",
            Int8Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            UInt8Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            Int16Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            UInt16Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            Int32Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            UInt32Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            Int64Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            UInt64Array a=>a.GetValue(row)!.Value.ToString(Invariant),
            HalfFloatArray a=>((double)a.GetValue(row)!.Value).ToString("R",Invariant),
            FloatArray a=>a.GetValue(row)!.Value.ToString("R",Invariant),
            DoubleArray a=>a.GetValue(row)!.Value.ToString("R",Invariant),
            Decimal128Array a=>a.GetString(row),
            StringArray a=>a.GetString(row),
            BinaryArray a=>Convert.ToBase64String(a.GetBytes(row)),
            Date32Array a=>DateOnly.FromDayNumber(DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber+a.GetValue(row)!.Value).ToString("yyyy-MM-dd",Invariant),
            Date64Array a=>DateTime.UnixEpoch.AddMilliseconds(a.GetValue(row)!.Value).ToString("yyyy-MM-dd",Invariant),
            TimestampArray a=>null!,
            Time32Array a=>null!,
            Time64Array a=>null!,
            DurationArray a=>null!,
            _=>throw new NotSupportedException($"Column {column} has an unsupported type.")
            };
        // Only string results are measured, and they are measured in UTF-8 bytes, so ten
        // characters that each take two bytes count as 20.
        if(text is not null){
            CheckValue(Utf8.GetByteCount(text));
            return text.AsMemory();
            }
        // Temporal values are read from the raw Values span. The type's Unit sets the scale, and
        // for timestamps the zone sets the suffix. An array reaching the last arm must be a
        // DurationArray, because the switch above threw for every other type.
        return array switch{
            TimestampArray a=>Timestamp(a.Values[row],((TimestampType)a.Data.DataType).Unit,((TimestampType)a.Data.DataType).Timezone),
            Time32Array a=>Time(a.Values[row],((Time32Type)a.Data.DataType).Unit),
            Time64Array a=>Time(a.Values[row],((Time64Type)a.Data.DataType).Unit),
            _=>Duration(((DurationArray)array).Values[row],((DurationType)array.Data.DataType).Unit)
            };
        }

    /// <summary>
    /// Number of units per second. It is used both to split values into whole seconds and a
    /// remainder and to fix how many fraction digits Fraction writes.
    /// </summary>
    private static long UnitsPerSecond(TimeUnit unit)=>unit switch{
        TimeUnit.Second=>1,
        TimeUnit.Millisecond=>1_000,
        TimeUnit.Microsecond=>1_000_000,
        TimeUnit.Nanosecond=>1_000_000_000,
        _=>throw new ArgumentOutOfRangeException(nameof(unit))
        };

    private ReadOnlyMemory<char> Timestamp(long value,TimeUnit unit,string? zone){
        long unitsPerSecond=UnitsPerSecond(unit);
        long seconds=Math.DivRem(value,unitsPerSecond,out long remainder);
        // DivRem truncates toward zero, so a negative remainder is moved down one second. For
        // example, -1 ms gives seconds -1 and remainder 999, which prints as
        // 1969-12-31T23:59:59.999.
        if(remainder<0){
            seconds--;
            remainder+=unitsPerSecond;
            }
        // Only whole seconds become ticks, with overflow checked. The remainder is printed as
        // digits afterwards, so nanosecond precision survives even though a tick is 100 ns.
        DateTime instant=DateTime.UnixEpoch.AddTicks(checked(seconds*10_000_000));
        instant.TryFormat(_characters,out int count,"yyyy-MM-dd'T'HH:mm:ss",Invariant);
        count=Fraction(remainder,unitsPerSecond,count);
        // Any non-empty zone ends the value with Z, since Arrow stores zoned timestamps relative
        // to UTC. Zones other than the three UTC spellings are kept after it in brackets, as in
        // Z[Europe/Paris].
        if(!string.IsNullOrEmpty(zone)){
            _characters[count++]='Z';
            if(zone is not("UTC" or "Etc/UTC" or "+00:00")){
                // Zone names have no length limit, so the buffer is grown to hold the name plus
                // its two brackets.
                Ensure(checked(count+zone.Length+2));
                _characters[count++]='[';
                zone.AsSpan().CopyTo(_characters.AsSpan(count));
                count+=zone.Length;
                _characters[count++]=']';
                }
            }
        return _characters.AsMemory(0,count);
        }

    private ReadOnlyMemory<char> Time(long value,TimeUnit unit){
        long unitsPerSecond=UnitsPerSecond(unit);
        // Values must lie in [0, one day) in the column's unit; for example, 86,400,000 in
        // milliseconds throws.
        if(value<0||value>=86_400L*unitsPerSecond)
            throw new InvalidDataException("Time value is outside a day.");
        long seconds=Math.DivRem(value,unitsPerSecond,out long remainder);
        // Adding whole seconds to the epoch and printing only the clock part gives HH:mm:ss; 3,661
        // s gives 01:01:01.
        DateTime.UnixEpoch.AddSeconds(seconds).TryFormat(_characters,out int count,"HH:mm:ss",Invariant);
        return _characters.AsMemory(0,Fraction(remainder,unitsPerSecond,count));
        }

    /// <summary>
    /// Writes an ISO 8601 duration in seconds only; -1,500 ms gives -PT1.500S and 90 s gives PT90S.
    /// </summary>
    private ReadOnlyMemory<char> Duration(long value,TimeUnit unit){
        long unitsPerSecond=UnitsPerSecond(unit);
        // The sign is written separately and the magnitude is kept unsigned, so the seconds and
        // the remainder below come out non-negative; -5 becomes 5.
        ulong magnitude=(ulong)(value<0 ? (-(value+1))+1 : value);
        int count=0;
        if(value<0)_characters[count++]='-';
        _characters[count++]='P';
        _characters[count++]='T';
        (magnitude/(ulong)unitsPerSecond).TryFormat(_characters.AsSpan(count),out int written,provider:Invariant);
        count+=written;
        count=Fraction((long)(magnitude%(ulong)unitsPerSecond),unitsPerSecond,count);
        _characters[count++]='S';
        return _characters.AsMemory(0,count);
        }

    /// <summary>
    /// Appends a dot and exactly as many digits as the unit has decimal places, zero-padded and not
    /// trimmed, and returns the new length. With 1,000,000 units and remainder 42 it writes
    /// .000042; for seconds it writes nothing.
    /// </summary>
    private int Fraction(long remainder,long units,int count){
        if(units==1)return count;
        _characters[count++]='.';
        for(long divisor=units/10;divisor>0;divisor/=10){
            _characters[count++]= (char)('0'+remainder/divisor);
            remainder%=divisor;
            }
        return count;
        }

    /// <summary>
    /// Reports whether formatted text from a numeric column can be passed on as a number without
    /// losing digits. It requires at most 15 significant digits, only sign, digit and dot
    /// characters before any exponent, a finite parse, no negative zero and no subnormal magnitude.
    /// </summary>
    internal static bool ExcelNumber(IArrowType type,ReadOnlySpan<char> value){
        if(type is not (Int8Type or UInt8Type or Int16Type or UInt16Type or Int32Type or UInt32Type or Int64Type or UInt64Type or HalfFloatType or FloatType or DoubleType or Decimal128Type))
            return false;
        // Leading zeros are not counted but later zeros are, so 0.00120 counts 3 and 1000 counts
        // 4. Exponent digits are never counted.
        int significant=0;
        bool started=false;
        foreach(char character in value)
            {
            // Anything after the exponent mark is left to double.TryParse, which still rejects
            // malformed text there.
            if(character is 'E' or 'e')break;
            if(character is>='0' and<='9')
                {
                started|=character!='0';
                if(started)significant++;
                }
            else if(character is not('+'or'-'or'.'))return false;
            }
        // Letters other than E, as in NaN or Infinity, already failed the loop. The sign-bit test
        // rejects -0 even though it equals 0. The constant 2.2250738585072014e-308 is the smallest
        // positive normal double, so a subnormal such as 1e-310 returns false.
        return significant<=15&&
            double.TryParse(value,NumberStyles.Float,Invariant,out double number)&&
            double.IsFinite(number)&&(number!=0||BitConverter.DoubleToInt64Bits(number)>=0)&&
            (number==0||Math.Abs(number)>=2.2250738585072014e-308);
        }

    /// <summary>
    /// A value exactly at the limit passes; only larger values throw.
    /// </summary>
    private void CheckValue(int bytes){
        if(bytes>_limits.MaximumValueBytes)
            throw new InvalidDataException("A scalar value exceeds MaximumValueBytes.");
        }

    /// <summary>
    /// Grows the scratch buffer to at least count chars and keeps its contents; a buffer that is
    /// already large enough is left as it is.
    /// </summary>
    private void Ensure(int count){
        if(count<=_characters.Length)return;
        // Working capacity is requested for the current buffer, at two bytes per char, plus the
        // new one, because both are held during the copy.
        _limits.Limits.RequireWorking(256L*1024+_characters.Length*2L+WriterResourceOptions.PooledBytes(count,2));
        char[] rented=ArrayPool<char>.Shared.Rent(count);
        // Contents are copied before the old array goes back to the pool, because Timestamp has
        // already written its prefix into it.
        _characters.AsSpan().CopyTo(rented);
        ArrayPool<char>.Shared.Return(_characters);
        _characters=rented;
        }

    /// <summary>
    /// Results returned by Format point into this buffer and must not be used after Dispose.
    /// </summary>
    public void Dispose()=>ArrayPool<char>.Shared.Return(_characters);
    }
