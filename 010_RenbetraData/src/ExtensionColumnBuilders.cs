/*
 * Column builders for decimals and GUIDs that wrap Apache Arrow's own array builders rather than
 * pooled buffers. Rows must arrive in order through RequireNext, and Build returns the wrapped
 * builder's array without adding anything to the owners list. Decimals are checked against the
 * column's declared precision and scale before they are appended, so a value that would lose
 * digits raises InvalidDataFileException.
 */
namespace Renbetra.Data;

using System.Buffers;
using System.Globalization;
using Apache.Arrow;
using Apache.Arrow.Types;
using Renbetra.Data.Metadata.Model;

internal sealed class DecimalColumnBuilder : SequentialColumnBuilder<decimal>
{
    private readonly Decimal128Array.Builder builder;
    private readonly string columnName;
    private readonly int precision;
    private readonly int scale;

    internal DecimalColumnBuilder(DataColumn column, int capacity)
    {
        (precision, scale) = ArrowParquet.ValidateDecimalMetadata(column);
        this.columnName = column.Name;
        this.builder = new Decimal128Array.Builder(new Decimal128Type(precision, scale));
        this.builder.Reserve(capacity);
    }

    /// <summary>
    /// Sixteen bytes per Decimal128 value plus one validity bit per row.
    /// </summary>
    internal override long EstimatedByteCount => Written * 16L + ((Written + 7) / 8);

    internal override void Set(int rowIndex, decimal value)
    {
        // GetBits yields the low, middle and high 32-bit words of the 96-bit integer, then a flags
        // word holding the scale in bits 16 and up and the sign in the top bit.
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(value, bits);
        int sourceScale = (bits[3] >> 16) & 0x7f;
        UInt128 unscaled = (uint)bits[0] | ((UInt128)(uint)bits[1] << 32) |
            ((UInt128)(uint)bits[2] << 64);
        // Trailing zeros are stripped only while the value's scale exceeds the column's: 1.2300m
        // (scale 4) into scale 2 becomes 123 at scale 2, i.e. 1.23, while 1.2345m keeps scale 4
        // and is rejected below.
        while (sourceScale > scale && unscaled % 10 == 0)
        {
            unscaled /= 10;
            --sourceScale;
        }
        // The decimal is rebuilt only when zeros were removed, keeping the sign from the flags
        // word.
        if (sourceScale != ((bits[3] >> 16) & 0x7f))
        {
            value = new decimal((int)unscaled, (int)(unscaled >> 32),
                (int)(unscaled >> 64), (bits[3] & unchecked((int)0x80000000)) != 0,
                (byte)sourceScale);
        }
        decimal absolute = decimal.Truncate(decimal.Abs(value));
        // Integer digits are counted from the text of the truncated absolute value, with zero
        // counting as none: 123.45 in Decimal128(5,2) needs 3 + 2 = 5 digits and fits, 1234.5
        // needs 6 and throws.
        int integerDigits = absolute == 0 ? 0 :
            absolute.ToString("0", CultureInfo.InvariantCulture).Length;
        if (sourceScale > scale || integerDigits + scale > precision)
        {
            throw new InvalidDataFileException(
                $"Value '{value.ToString(CultureInfo.InvariantCulture)}' cannot be stored " +
                $"exactly in decimal column '{columnName}' as Decimal128({precision},{scale}).");
        }
        RequireNext(rowIndex);
        builder.Append(value);
    }

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        builder.AppendNull();
    }

    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return builder.Build();
    }
}

internal sealed class GuidColumnBuilder : SequentialColumnBuilder<Guid>
{
    private readonly GuidArray.Builder builder;
    internal GuidColumnBuilder(int capacity)
    {
        this.builder = new GuidArray.Builder();
        this.builder.Reserve(capacity);
    }
    /// <summary>
    /// The same estimate as decimals: 16 bytes per value plus the validity bitmap.
    /// </summary>
    internal override long EstimatedByteCount => Written * 16L + ((Written + 7) / 8);
    internal override void Set(int rowIndex, Guid value) { RequireNext(rowIndex); builder.Append(value); }
    internal override void SetNull(int rowIndex) { RequireNext(rowIndex); builder.AppendNull(); }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    { ValidateLength(rowCount); return builder.Build(); }
}
