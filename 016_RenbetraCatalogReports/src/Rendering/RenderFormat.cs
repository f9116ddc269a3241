using System.Globalization;
using Renbetra.Catalog.Domain;

namespace Renbetra.Catalog.Reports.Rendering;

/// <summary>
/// Report-local number and label formatting helpers. These remain free of any Typst
/// concepts; shared markup belongs in <see cref="TypstWriter"/>.
/// </summary>
internal static class RenderFormat
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Counts as whole numbers with grouping.</summary>
    public static string Count(long value) => value.ToString("N0", Inv);

    /// <summary>A statistic, e.g. a mean: whole values grouped, others to at most two decimals.</summary>
    public static string Number(double value)
    {
        // Whole values below 1e15 are grouped as integers, e.g. 12000.0 prints "12,000"; larger
        // values skip the long cast and fall through to plain formatting.
        if (Math.Abs(value % 1.0) < 1e-9 && Math.Abs(value) < 1e15)
            return ((long)Math.Round(value)).ToString("N0", Inv);
        // Fractions print with up to two decimals and no grouping, e.g. 1234.567 prints "1234.57".
        return value.ToString("0.##", Inv);
    }

    /// <summary>
    /// Unlike Number, this never groups thousands, so 12000 prints "12000".
    /// </summary>
    public static string Stat(double value) => value.ToString("0.##", Inv);

    /// <summary>The variable-type label the type block prints.</summary>
    public static string TypeLabel(DataType dataType, bool isCoded)
    {
        // A coded variable is labelled Code whatever its storage type.
        if (isCoded) return "Code";
        // The floating and decimal types read as decimal, while the sized integer types map to
        // integer.
        return dataType switch
        {
            DataType.Decimal or DataType.Double or DataType.Float or DataType.Half => "Numeric (decimal)",
            DataType.Int8 or DataType.Int16 or DataType.Int32 or
                DataType.Int64 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 =>
                    "Numeric (integer)",
            DataType.String => "Text",
            DataType.Uuid => "Identifier",
            DataType.DateOnly or DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 =>
                "Date",
            DataType.TimeSpan or DataType.TimeSpan64 => "Time",
            DataType.Boolean => "Boolean",
            DataType.ByteArray => "Binary",
            _ => dataType.ToString(),
        };
    }

    /// <summary>The long-form date the masthead prints.</summary>
    public static string GeneratedOn(DateTime when) => when.ToString("MMMM d, yyyy", Inv);
}
