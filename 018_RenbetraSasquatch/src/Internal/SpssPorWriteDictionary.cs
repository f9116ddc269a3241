/*
 * Writes a write plan's dictionary into an in-memory stream in the SPSS portable (POR) text
 * layout, stopping at the tag that comes before case data. Build drives a private Fields writer,
 * which reports each byte count to the plan through Reserve before it appends the bytes. Numbers
 * go through SpssPorWriteNumber, which writes integers and doubles as base-30 digit strings ended
 * by a slash. Date normalizes the plan's creation date and time. The returned stream is rewound
 * and belongs to the caller; on any exception, including cancellation, it is disposed before the
 * exception propagates.
 */
using System.Globalization;

namespace Renbetra.Sasquatch.Internal;

internal static class SpssPorWriteDictionary
{
    /// <summary>
    /// Records go out in a fixed order: header lines, table, signature, date, time, product tags,
    /// per-variable records, value labels, documents and the end tag. Cancellation is checked once
    /// per variable, once per label and once per document line.
    /// </summary>
    internal static MemoryStream Build(SpssWritePlan plan,CancellationToken token)
    {
        MemoryStream output=new();
        try
        {
            Fields fields=new(output,plan);
            for(int blank=0;blank<5;blank++)
                fields.Bytes("ASCII SPSS PORT FILE                    "u8);
            fields.Bytes(SpssPorEncoding.Table);
            fields.Bytes("SPSSPORTA"u8);
            fields.String(Date(plan,true));
            fields.String(Date(plan,false));
            fields.Tag('1');fields.String(plan.Definition.Product);
            if(plan.Definition.Author is { } author){fields.Tag('2');fields.String(author);}
            if(plan.Definition.Subproduct is { } subproduct){fields.Tag('3');fields.String(subproduct);}
            fields.Tag('4');fields.Integer(plan.Columns.Length);
            fields.Tag('5');fields.Integer(SpssPorWriteNumber.Precision);
            // The weight is matched by source index, so a weight index that names no planned
            // column writes no tag 6.
            SpssWriteColumnPlan? weight=plan.Columns.FirstOrDefault(column=>
                column.Metadata.SourceIndex==plan.Definition.WeightVariableIndex);
            if(weight is not null){fields.Tag('6');fields.String(weight.ShortName);}
            foreach(SpssWriteColumnPlan column in plan.Columns)
            {
                token.ThrowIfCancellationRequested();
                fields.Tag('7');fields.Integer(column.Width);
                fields.String(column.ShortName);
                fields.Format(column.Print);fields.Format(column.Write);
                SpssMissingValues missing=column.Missing;
                if(missing.HasRange)
                {
                    // A range open only below uses tag 9 with Upper, and one open only above uses
                    // tag A with Lower. Ranges bounded on both sides and ranges open on both sides
                    // fall through to tag B, which takes two values.
                    if(missing.LowerUnbounded&&!missing.UpperUnbounded)
                    {
                        fields.Tag('9');fields.Number(missing.Upper.Number!.Value);
                    }else if(missing.UpperUnbounded&&!missing.LowerUnbounded)
                    {
                        fields.Tag('A');fields.Number(missing.Lower.Number!.Value);
                    }else
                    {
                        if(missing.LowerUnbounded&&missing.UpperUnbounded)
                            plan.Diagnostics.Add(new SpssDiagnostic("PortableRangeBounded","A doubly unbounded missing range was expressed with finite SPSS bounds; all representable ordinary POR numeric values retain their missing classification."));
                        fields.Tag('B');
                        // An unbounded side is replaced by a fixed finite value here, because
                        // Format throws on infinities.
                        fields.Number(missing.LowerUnbounded?BitConverter.UInt64BitsToDouble(0xFFEFFFFFFFFFFFFE):missing.Lower.Number!.Value);
                        fields.Number(missing.UpperUnbounded?double.MaxValue:missing.Upper.Number!.Value);
                    }
                }
                // DiscreteValues supplies only the count. The written values come from the
                // column's parallel MissingStrings or MissingNumbers, which must hold at least
                // that many entries.
                for(int index=0;index<missing.DiscreteValues.Count;index++)
                {fields.Tag('8');if(column.IsCharacter)fields.StringBytes(column.MissingStrings[index]);else fields.Number(column.MissingNumbers[index]);}
                if(column.Metadata.Label is { } label){fields.Tag('C');fields.String(label);}
            }
            foreach(SpssWriteColumnPlan column in plan.Columns)
            {
                token.ThrowIfCancellationRequested();
                if(column.Labels.Length==0)continue;
                // Each D record names one variable, hence the count 1, followed by its label
                // count; columns without labels emit no record.
                fields.Tag('D');fields.Integer(1);fields.String(column.ShortName);fields.Integer(column.Labels.Length);
                for(int index=0;index<column.Labels.Length;index++)
                {
                    token.ThrowIfCancellationRequested();
                    SpssValueLabel label=column.Labels[index];
                    // A system-missing numeric key is written as the literal '*.' rather than
                    // through Number.
                    if(column.IsCharacter)fields.StringBytes(column.LabelKeys[index]);
                    else if(label.Value.IsSystemMissing)fields.Bytes("*."u8);
                    else fields.Number(label.Value.Number!.Value);
                    fields.String(label.Label);
                }
            }
            if(plan.Definition.Documents.Count!=0)
            {
                // Tag E carries a line count, then each line passed through plan.Text with 80 as
                // its second argument, written with a length prefix.
                fields.Tag('E');fields.Integer(plan.Definition.Documents.Count);
                foreach(string line in plan.Definition.Documents)
                {token.ThrowIfCancellationRequested();fields.StringBytes(plan.Text(line,80));}
            }
            fields.Tag('F');
            // Rewinding lets the caller read from the first header byte.
            output.Position=0;
            return output;
        }catch
        {
            // The stream is disposed only on failure; on success the caller owns it.
            output.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the date as yyyyMMdd or the time as HHmmss. For example, the time ' 14:03:09 ' is
    /// trimmed, matches HH:mm:ss and is returned as 140309. Empty input gives the Unix epoch in the
    /// same layout.
    /// </summary>
    private static string Date(SpssWritePlan plan,bool date)
    {
        string? raw=date?plan.Definition.CreationDate:plan.Definition.CreationTime;
        string fallback=date?"yyyyMMdd":"HHmmss";
        if(string.IsNullOrEmpty(raw))
            return DateTime.UnixEpoch.ToString(fallback,CultureInfo.InvariantCulture);
        string[] formats=date?new[]{"yyyyMMdd","dd MMM yy","dd MMM yyyy","yyyy-MM-dd"}
            :new[]{"HHmmss","HH:mm:ss"};
        if(DateTime.TryParseExact(raw.Trim(),formats,CultureInfo.InvariantCulture,
            DateTimeStyles.None,out DateTime parsed))
            return parsed.ToString(fallback,CultureInfo.InvariantCulture);
        // An unparsable value that the caller set in Options.Definition throws. A value that is
        // present only in plan.Definition is replaced by the epoch default and recorded through
        // plan.Omit.
        if(date?plan.Options.Definition?.CreationDate is not null:
            plan.Options.Definition?.CreationTime is not null)
            throw new ArgumentException("The authored POR creation date or time is invalid.");
        plan.Omit("CreationTimestamp","An unusable inherited creation timestamp was replaced with the documented 1970-01-01 00:00:00 default.");
        return DateTime.UnixEpoch.ToString(fallback,CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Every append first calls plan.Reserve with its byte count, so the plan sees each size before
    /// the stream grows.
    /// </summary>
    private sealed class Fields(MemoryStream output,SpssWritePlan plan)
    {
        internal void Bytes(ReadOnlySpan<byte> bytes)
        {plan.Reserve(bytes.Length);output.Write(bytes);}
        internal void Tag(char tag){plan.Reserve(1);output.WriteByte((byte)tag);}
        /// <summary>
        /// A negative value throws here because SpssPorWriteNumber.Integer takes an unsigned value.
        /// </summary>
        internal void Integer(int value)
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            Span<byte> scratch=stackalloc byte[SpssPorWriteNumber.MaximumLength];
            Bytes(scratch[..SpssPorWriteNumber.Integer((uint)value,scratch)]);
        }
        internal void Number(double value)
        {
            Span<byte> scratch=stackalloc byte[SpssPorWriteNumber.MaximumLength];
            Bytes(scratch[..SpssPorWriteNumber.Format(value,scratch)]);
        }
        /// <summary>
        /// Strings are converted by plan.Text and then written with a base-30 length ended by a
        /// slash; for example, three bytes are written as '3/' followed by the bytes.
        /// </summary>
        internal void String(string value)=>StringBytes(plan.Text(value));
        internal void StringBytes(ReadOnlySpan<byte> value)
        {Integer(value.Length);Bytes(value);}
        internal void Format(SpssFormat format)
        {Integer(format.Type);Integer(format.Width);Integer(format.Decimals);}
    }
}

/// <summary>
/// Writes numbers in base 30, using the digits 0-9 and then A-T, and ends each number with '/' or
/// with a signed base-30 exponent that itself ends in '/'.
/// </summary>
internal static class SpssPorWriteNumber
{
    internal const int MaximumLength=24;
    internal const int Precision=12;
    /// <summary>
    /// Digits are produced least significant first, reversed, and followed by '/'. For example, 45
    /// yields 15 ('F') and then 1, giving '1F/'. Because of the do-while, zero gives '0/'.
    /// </summary>
    internal static int Integer(ulong value,Span<byte> output)
    {
        int index=0;
        do
        {output[index++]=Digit((int)(value%30));value/=30;}while(value!=0);
        output[..index].Reverse();output[index++]=(byte)'/';
        return index;
    }
    /// <summary>
    /// Converts the double exactly into integer and fractional base-30 digits with multiword
    /// arithmetic. It keeps Precision digits with round-half-to-even and writes the mantissa as an
    /// integer scaled by a power of 30.
    /// </summary>
    internal static int Format(double value,Span<byte> output)
    {
        if(!double.IsFinite(value))throw new ArgumentException("POR cannot preserve an ordinary NaN or infinity.");
        ulong bits=BitConverter.DoubleToUInt64Bits(value);
        int index=0;
        if((bits>>63)!=0)output[index++]=(byte)'-';
        // The value equals significand times 2^exp2. Subnormals have no implicit bit and use exp2
        // -1074.
        ulong significand=bits&0xFFFFFFFFFFFFF;
        int exponent=(int)((bits>>52)&0x7FF);
        if(exponent!=0)significand|=0x10000000000000;
        int exp2=exponent==0?-1074:exponent-1075;
        // Zero ends here; a negative zero keeps its sign and gives '-0/'.
        if(significand==0){output[index++]=(byte)'0';output[index++]=(byte)'/';return index;}
        // The largest exp2 is 971, and with a 53-bit significand the integer part fits in 1024
        // bits, well inside 35 words.
        Span<uint> numerator=stackalloc uint[35];
        Span<uint> remainder=stackalloc uint[35];
        Span<byte> digits=stackalloc byte[224];
        numerator.Clear();remainder.Clear();
        int neg=Math.Max(0,-exp2);
        ulong frac;
        // A non-negative exp2 shifts the significand across up to three words and leaves no
        // fraction. Otherwise the low neg bits form the fraction, which fits in two remainder
        // words.
        if(exp2>=0)
        {
            int word=exp2/32,bit=exp2%32;
            ulong shifted=significand<<bit;
            numerator[word]=(uint)shifted;
            numerator[word+1]=(uint)(shifted>>32);
            numerator[word+2]=bit==0?0u:(uint)(significand>>(64-bit));
            frac=0;
        }
        else
        {
            ulong shifted=neg>=64?0:significand>>neg;
            numerator[0]=(uint)shifted;
            numerator[1]=(uint)(shifted>>32);
            frac=neg>=64?significand:significand&((1UL<<neg)-1);
        }
        remainder[0]=(uint)frac;remainder[1]=(uint)(frac>>32);
        // Repeated long division by 30 removes integer digits least significant first; actual
        // keeps their count.
        int count=numerator.Length,digitCount=0;
        while(count!=0)
        {
            while(count!=0&&numerator[count-1]==0)count--;
            if(count==0)break;
            ulong carry=0;
            for(int word=count-1;word>=0;word--)
            {
                ulong current=(carry<<32)|numerator[word];
                numerator[word]=(uint)(current/30);
                carry=current%30;
            }
            digits[digitCount++]=(byte)carry;
        }
        digits[..digitCount].Reverse();
        int actual=digitCount;
        bool hasFraction=frac!=0;
        int words=(neg+31)/32;
        // Each pass multiplies the neg-bit fraction by 30, takes the bits above bit neg as the
        // next digit, and masks them off, producing one guard digit past Precision. Leading zeros
        // of a pure fraction decrement actual instead of being stored. For example, 0.5 has neg 53
        // and yields the single digit 15 with actual 0.
        while(hasFraction&&digitCount<=Precision)
        {
            ulong carry=0;
            for(int word=0;word<words;word++)
            {
                ulong current=(ulong)remainder[word]*30+carry;
                remainder[word]=(uint)current;
                carry=current>>32;
            }
            int rem=neg%32;
            byte digit=rem==0?(byte)carry:(byte)((carry<<(32-rem))|(remainder[words-1]>>rem));
            if(rem!=0)remainder[words-1]&=(uint)((1u<<rem)-1);
            hasFraction=false;
            for(int word=0;word<words;word++)hasFraction|=remainder[word]!=0;
            if(digitCount==0&&digit==0)actual--;else digits[digitCount++]=digit;
        }
        // Rounding uses the guard digit. A guard above 15 rounds up. Exactly 15 rounds up if any
        // later digit or leftover fraction is nonzero, or otherwise if the last kept digit is odd.
        if(digitCount>Precision)
        {
            bool round=hasFraction;
            for(int position=Precision+1;position<digitCount;position++)round|=digits[position]!=0;
            bool increment=digits[Precision]>15||
                digits[Precision]==15&&(round||(digits[Precision-1]&1)!=0);
            digitCount=Precision;
            for(int position=digitCount-1;position>=0&&increment;position--)
            {
                if(++digits[position]!=30){increment=false;continue;}
                digits[position]=0;
            }
            // A carry out of the top means every kept digit was 29. The mantissa becomes 1 and
            // actual grows by one.
            if(increment)
            {
                digits[0]=1;
                digitCount=1;
                actual++;
            }
        }
        while(digitCount>1&&digits[digitCount-1]==0)digitCount--;
        for(int position=0;position<digitCount;position++)output[index++]=Digit(digits[position]);
        // For example, 0.5 gives 'F' with exponent -1, written 'F-1/'. The value 30 gives the
        // digits '10', trimmed to '1' with exponent 1, written '1+1/'.
        int exponentValue=actual-digitCount;
        if(exponentValue!=0)
        {
            output[index++]=exponentValue<0?(byte)'-':(byte)'+';
            return index+Integer((uint)Math.Abs(exponentValue),output[index..]);
        }
        output[index++]=(byte)'/';
        return index;
    }
    private static byte Digit(int value)=>(byte)(value<10?'0'+value:'A'+value-10);
}
