/*
 * Holds per-read SPSS settings and per-column state. SpssSettings checks and copies the reader
 * options. SpssColumn gathers a variable's names, formats, labels and missing-value definition and
 * tests cells against that definition. SpssInference follows a column's numeric values to choose
 * the narrowest Arrow type. CompileMissing must run after Missing and Width are set and before
 * either IsMissing overload, because both overloads read only the compiled fields.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SpssSettings
    {
    public readonly bool Scan;
    public readonly bool ConvertTemporalValues;
    public readonly bool InferIntegerTypes;
    public readonly CharacterOutput Characters;
    public readonly Encoding? Encoding;
    public readonly SpssFloatingPointFormat? Floating;
    public readonly SpssLongStringMissingLayout LongMissing;
    public readonly int MetadataLimit;
    public readonly int RowLimit;

    public SpssSettings(SpssReaderOptions options)
        {
        // Every enum option, including an optional floating-point format, must be a defined value;
        // otherwise the whole options object is rejected.
        if(!Enum.IsDefined(options.CharacterOutput)||!Enum.IsDefined(options.LongStringMissingLayout)||options.FloatingPointFormat is {} floating&&!Enum.IsDefined(floating))
            throw new ArgumentOutOfRangeException(nameof(options));
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumRowBytes);
        Scan=options.ScanRowCount;ConvertTemporalValues=options.ConvertTemporalValues;
        InferIntegerTypes=options.InferIntegerTypes;Characters=options.CharacterOutput;
        // The encoding is cloned so that later changes to the caller's Encoding instance, such as
        // its fallbacks, are not seen by this reader.
        Encoding=options.TextEncoding is null?null:(Encoding)options.TextEncoding.Clone();Floating=options.FloatingPointFormat;LongMissing=options.LongStringMissingLayout;
        MetadataLimit=options.MaximumMetadataBytes;RowLimit=options.MaximumRowBytes;
        }
    }

internal sealed class SpssColumn
    {
    public string Name="";
    public string ShortName="";
    public byte[] RawName=Array.Empty<byte>();
    public byte[] RawLabel=Array.Empty<byte>();
    /// <summary>
    /// Width 0 marks a numeric column: CompileMissing then compiles numeric missing values, and
    /// byte strings for any other width.
    /// </summary>
    public int Width;
    public int Slot;
    public int DataSlotOffset;
    public long RecordOffset;
    public SpssFormat Print=new(0,0,0,0);
    public SpssFormat Write=new(0,0,0,0);
    public SpssMissingValues Missing=new(0,Array.Empty<SpssValue>(),null,null,false,false);
    public readonly List<SpssValueLabel> Labels=new();
    public readonly List<SpssStringSegment> Segments=new();
    public string? Label;
    public readonly List<SpssAttribute> Attributes=new();
    public int? Measure,DisplayWidth,Alignment;
    public SpssInference Inference;
    public Apache.Arrow.Types.IArrowType ArrowType=Apache.Arrow.Types.DoubleType.Default;
    public int MissingCode;
    private bool _range,_lowOpen,_highOpen;
    private double _lowNumber,_highNumber;
    public byte[][] RawMissing=Array.Empty<byte[]>();
    private double[] _missingNumbers=Array.Empty<double>();
    private byte[][] _missingStrings=Array.Empty<byte[]>();
    private byte[] _lowString=Array.Empty<byte>(),_highString=Array.Empty<byte>();

    public void CompileMissing()
        {
        // Copies the definition into flat fields so the per-cell IsMissing checks need no lookups
        // or allocation.
        _range=Missing.HasRange;_lowOpen=Missing.LowerUnbounded;_highOpen=Missing.UpperUnbounded;
        if(Width==0)
            {
            // A discrete value with no number becomes NaN, which never equals anything, so it
            // never marks a cell as missing.
            _missingNumbers=Missing.DiscreteValues.Select(v=>v.Number.GetValueOrDefault(double.NaN)).ToArray();
            _lowNumber=Missing.Lower?.Number??double.NaN;
            _highNumber=Missing.Upper?.Number??double.NaN;
            }
        else
            {
            _missingStrings=Missing.DiscreteValues.Select(v=>v.RawData.ToArray()).ToArray();
            _lowString=Missing.Lower?.RawData.ToArray()??Array.Empty<byte>();
            _highString=Missing.Upper?.RawData.ToArray()??Array.Empty<byte>();
            }
        }
    public bool IsMissing(double value)
        {
        // The range test skips NaN and treats an unbounded end as always satisfied. With a range
        // from 1 and an open upper end, 100 is missing and 0 is not.
        if(_range&&!double.IsNaN(value)&&(_lowOpen||value>=_lowNumber)&&(_highOpen||value<=_highNumber))return true;
        foreach(double candidate in _missingNumbers)if(candidate==value)return true;
        return false;
        }

    public bool IsMissing(ReadOnlySpan<byte> value,byte space)
        {
        // Trailing pad bytes are trimmed from both sides before comparing, so "A  " matches a
        // stored "A".
        value=Trim(value,space);
        foreach(byte[] candidate in _missingStrings)if(value.SequenceEqual(Trim(candidate,space)))return true;
        if(!_range)return false;
        // The range compares bytes lexicographically after trimming, so for the range "B" to "D",
        // "C" is missing and "E" is not.
        return(_lowOpen||value.SequenceCompareTo(Trim(_lowString,space))>=0)&&(_highOpen||value.SequenceCompareTo(Trim(_highString,space))<=0);
        }
    internal static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> bytes,byte space)
        {int end=bytes.Length;while(end!=0&&bytes[end-1]==space)end--;return bytes[..end];}
    }

/// <summary>
/// Accumulates values from a numeric column so that Type can choose the column's Arrow type.
/// </summary>
internal struct SpssInference
    {
    public long Count;
    public double Minimum,Maximum;
    public bool NonIntegral;

    public void Add(double value)
        {
        if(Count==0)Minimum=Maximum=value;else{Minimum=Math.Min(Minimum,value);Maximum=Math.Max(Maximum,value);} Count++;
        // Any non-finite, fractional or out-of-long value forces double. So does negative zero,
        // whose bit pattern is the sign bit alone and which an integer cannot keep. The test is >=
        // long.MaxValue because that constant converts to 2^63, which is itself out of range.
        if(!double.IsFinite(value)||value!=Math.Truncate(value)||value<long.MinValue||value>=long.MaxValue||BitConverter.DoubleToUInt64Bits(value)==9223372036854775808ul)
            NonIntegral=true;
        }

    /// <summary>
    /// Picks the narrowest signed type that holds both Minimum and Maximum; no values gives Int8,
    /// and -200 to 100 gives Int16.
    /// </summary>
    public Apache.Arrow.Types.IArrowType Type=>
        NonIntegral?Apache.Arrow.Types.DoubleType.Default:
        Count==0||Minimum>=sbyte.MinValue&&Maximum<=sbyte.MaxValue?Apache.Arrow.Types.Int8Type.Default:
        Minimum>=short.MinValue&&Maximum<=short.MaxValue?Apache.Arrow.Types.Int16Type.Default:
        Minimum>=int.MinValue&&Maximum<=int.MaxValue?Apache.Arrow.Types.Int32Type.Default:Apache.Arrow.Types.Int64Type.Default;
    }
