/*
 * Validates a SAS format declaration and splits it into name, width and decimals. A dotted
 * declaration written in the name, such as "BEST12.2", is split and takes the place of the
 * separate width and decimal fields; a plain name keeps those fields. Normalize wraps TryNormalize
 * and turns its error text into an ArgumentException.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct SasFormatComponents(string Name, ushort Width, ushort Decimals);

internal static class SasFormatDeclaration
{
    internal static SasFormatComponents Normalize(
        string name, int width, int decimals, string description, bool allowMatchingComponents = false)
    {
        if (!TryNormalize(name, width, decimals, out var result, out var error, allowMatchingComponents))
        {
            throw new ArgumentException("Invalid SAS " + description + ": " + error);
        }
        return result;
    }

    internal static bool TryNormalize(
        string? name, int width, int decimals, out SasFormatComponents result, out string? error,
        bool allowMatchingComponents = false)
    {
        result = default;
        error = null;
        // Checking the range first makes the ushort casts at the end lossless.
        if (width is < 0 or > ushort.MaxValue || decimals is < 0 or > ushort.MaxValue)
        {
            error = "width and decimals must fit unsigned 16-bit fields.";
            return false;
        }
        name ??= string.Empty;
        // Only the first dot counts, so text after a second dot ends up in the decimals part and
        // fails the unsigned parse.
        var dot = name.IndexOf('.');
        if (dot >= 0)
        {
            int digitStart = dot;
            // Scans back over the digits before the dot: for "DATE9.", digitStart stops at 4, so
            // the width text is "9" and the empty decimals text becomes 0.
            while (digitStart > 0 && char.IsAsciiDigit(name[digitStart - 1]))
            {
                digitStart--;
            }
            var namedWidth = name.AsSpan(digitStart, dot - digitStart);
            var namedDecimals = name.AsSpan(dot + 1);
            if (!TryComponent(namedWidth, out var parsedWidth) || !TryComponent(namedDecimals, out var parsedDecimals))
            {
                error = "a complete declaration requires NAMEw.d, NAMEw., NAME., or w.d syntax.";
                return false;
            }
            // The separate fields must both be zero unless allowMatchingComponents is set and they
            // equal the parsed values; "F8.2" with width 8 and decimals 2 passes only with the
            // flag.
            if ((width != 0 || decimals != 0) && (!allowMatchingComponents || width != parsedWidth || decimals != parsedDecimals))
            {
                error = "a complete dotted declaration conflicts with the separate width/decimal fields.";
                return false;
            }
            // ".2" has neither a name nor a width and is rejected; "12.2" gives an empty name with
            // width 12.
            if (digitStart == 0 && namedWidth.IsEmpty)
            {
                error = "a complete declaration requires a name or width.";
                return false;
            }
            name = name[..digitStart];
            width = parsedWidth;
            decimals = parsedDecimals;
        }
        // For example, a bare "$" with decimals 3 and width 0 fails here.
        if (width == 0 && decimals != 0)
        {
            error = "nonzero decimals require a nonzero width.";
            return false;
        }
        var stem = name.AsSpan();
        // One leading '$' is skipped only for checking; the result keeps it in the name.
        if (stem.Length > 0 && stem[0] == '$')
        {
            stem = stem[1..];
        }
        // A trailing digit would be read as part of the width, so names may not end in one.
        if (!stem.IsEmpty && (!IsLetter(stem[0]) || char.IsAsciiDigit(stem[^1])))
        {
            error = "a format name must start with a letter/underscore and must not end in a width digit.";
            return false;
        }
        foreach (var character in stem)
        {
            if (!IsLetter(character) && !char.IsAsciiDigit(character))
            {
                error = "format names require ASCII letters, digits, or underscores, with an optional initial '$'.";
                return false;
            }
        }
        result = new SasFormatComponents(name, (ushort)width, (ushort)decimals);
        return true;
    }

    private static bool TryComponent(ReadOnlySpan<char> text, out ushort value)
    {
        value = 0;
        // As with SAS formats, omission is equivalent to zero.
        return text.IsEmpty || ushort.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    private static bool IsLetter(char value) => char.IsAsciiLetter(value) || value == '_';
}
