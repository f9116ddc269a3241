/*
 * Turns numeric strings into a canonical key so that equal numbers written differently compare as
 * equal strings, while text values pass through as they are. IsNumericType picks the mode from a
 * column type name, case-insensitively; ComparisonKey does the normalization.
 */
namespace Renbetra.Catalog.Domain;

/// <summary>
/// Provisional, deterministic value normalization for relationship checks.
/// </summary>
public static class CurationValueComparison
{
    public static bool IsNumericType(string? dataType) => dataType?.ToUpperInvariant() is
        "INT8" or "HALF" or "INT16" or "INT32" or "INT64" or
        "UINT8" or "FLOAT" or "UINT16" or "UINT32" or "UINT64" or
        "DOUBLE" or "DECIMAL";

    /// <summary>
    /// A numeric key is an optional minus, the significant digits without leading or trailing
    /// zeros, then "e" and a power of ten: "1.50" gives digits "150", one trailing zero, exponent 0
    /// - 2 + 1 = -1, so "15e-1", matching "15E-1"; "100" gives "1e2".
    /// </summary>
    public static string? ComparisonKey(string? value, bool numeric)
    {
        if (!numeric)
            return value;

        var span = value.AsSpan().Trim();
        var negative = span.StartsWith("-", StringComparison.Ordinal);
        if (span.StartsWith("+", StringComparison.Ordinal) || negative)
            span = span[1..];
        var exponentIndex = span.IndexOfAny('e', 'E');
        long exponent = 0;
        if (exponentIndex >= 0)
        {
            if (!long.TryParse(span[(exponentIndex + 1)..],
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out exponent))
            {
                return value;
            }
            span = span[..exponentIndex];
        }
        var decimalIndex = span.IndexOf('.');
        var unscaled = decimalIndex < 0
            ? span.ToString()
            : span[..decimalIndex].ToString() + span[(decimalIndex + 1)..].ToString();
        // Input that is not plain digits with at most one point and an integer exponent, such as
        // "1,000" or "abc", is returned unchanged and so compares as raw text.
        if (unscaled.Length == 0 || unscaled.Any(character => character is < '0' or > '9'))
            return value;
        unscaled = unscaled.TrimStart('0');
        // Any all-zero value, including "-0.00", yields "0" with no sign.
        if (unscaled.Length == 0)
            return "0";
        var trailing = unscaled.Length - unscaled.TrimEnd('0').Length;
        try
        {
            exponent = checked(exponent - (decimalIndex < 0 ? 0 : span.Length - decimalIndex - 1) + trailing);
        }
        catch (OverflowException)
        {
            return value;
        }
        unscaled = unscaled[..^trailing];
        return (negative ? "-" : string.Empty) + unscaled + "e" +
            exponent.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
