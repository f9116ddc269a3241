/*
 * Reads localized number text, e.g. "(1.234,50 €)" in Comma style, and rewrites it as invariant
 * text ("-1234.50") in a caller buffer, returning shape facts. The typed parsers stackalloc that
 * buffer and parse the invariant text with the invariant culture. Currency and percent marks are
 * stripped and only recorded in the shape, so "50%" parses as 50. Grouping is checked strictly,
 * and numbers with a fraction or exponent fail the integer parsers.
 */
using System.Globalization;

namespace Renbetra.Data.Csv;

/// <summary>Shape facts recognized while converting a localized number to invariant text.</summary>
public readonly record struct CsvNumberShape(
    bool IsInteger,
    int IntegerDigits,
    int Scale,
    bool HasGroupSeparator,
    bool HasCurrency,
    bool HasPercent,
    bool HasParentheses,
    bool HasLeadingZero,
    bool HasExponent )
{
}

/// <summary>Converts localized numeral text through invariant text to .NET numeric values.</summary>
public static class CsvNumberParser
{
    /// <summary>
    /// Each symbol is accepted once, as either a single leading or a single trailing character.
    /// </summary>
    private const string CurrencySymbols = "$€£¥₹";

    /// <summary>Maximum accepted lexical length, excluding surrounding whitespace.</summary>
    public const int MaximumLength = 256;

    /// <summary>
    /// The written text is never longer than the trimmed input: a '-' is added only where a sign or
    /// parentheses were removed, and separators are dropped or replaced one for one.
    /// </summary>
    public static bool TryNormalize( ReadOnlySpan<char> value, CsvDecimalStyle style, Span<char> buffer, out ReadOnlySpan<char> invariant, out CsvNumberShape shape )
    {
        invariant = ReadOnlySpan<char>.Empty;
        shape = default;
        ReadOnlySpan<char> raw = value.Trim();
        // Fails on text that is empty after trimming, longer than 256 characters, or larger than
        // the buffer allows.
        if( raw.IsEmpty || raw.Length > MaximumLength || buffer.Length < raw.Length + 1 ) return false;
        bool negative = false, parentheses = false, currency = false, percent = false;

        // Accounting parentheses mark a negative value, e.g. "(12)" becomes "-12".
        if( raw.Length >= 2 && raw[0] == '(' && raw[^1] == ')' )
        {
            parentheses = negative = true;
            raw = raw[1..^1].Trim();
        }
        bool signAccepted = false;
        // Up to two leading marks, one sign and one currency symbol in either order, so "-$5" and
        // "$-5" both give "-5"; a '-' inside parentheses flips the sign back, e.g. "(-5)" becomes
        // "5".
        for( int i = 0; i < 2 && !raw.IsEmpty; i++ )
        {
            if( !signAccepted && ( raw[0] == '+' || raw[0] == '-' ) )
            {
                negative ^= raw[0] == '-';
                signAccepted = true;
                raw = raw[1..].TrimStart();
            }
            else if( !currency && CurrencySymbols.Contains( raw[0] ) )
            {
                currency = true;
                raw = raw[1..].TrimStart();
            }
        }
        // Up to two trailing marks, a percent and a currency symbol not already seen at the front,
        // in either order: "5€%" and "5%€" both pass.
        for( int i = 0; i < 2 && !raw.IsEmpty; i++ )
        {
            if( !percent && raw[^1] == '%' )
            {
                percent = true;
                raw = raw[..^1].TrimEnd();
            }
            else if( !currency && CurrencySymbols.Contains( raw[^1] ) )
            {
                currency = true;
                raw = raw[..^1].TrimEnd();
            }
        }
        if( raw.IsEmpty ) return false;

        char group = style == CsvDecimalStyle.Point ? ',' : '.';
        char fraction = style == CsvDecimalStyle.Point ? '.' : ',';
        // The exponent starts at the first 'e' or 'E' and must be an optional sign followed by one
        // to four digits.
        int exponentIndex = raw.IndexOfAny( 'e', 'E' );
        ReadOnlySpan<char> mantissa = exponentIndex < 0 ? raw : raw[..exponentIndex];
        ReadOnlySpan<char> exponent = exponentIndex >= 0 ? raw[(exponentIndex + 1)..] : default;
        bool hasExponent = exponentIndex >= 0;
        if( hasExponent && !IsValidExponent( exponent ) ) return false;
        // Only the first fraction separator splits the number, and the fractional part must be all
        // digits, so "1.2.3" in Point style fails.
        int fractionIndex = mantissa.IndexOf( fraction );
        ReadOnlySpan<char> integral = fractionIndex < 0 ? mantissa : mantissa[..fractionIndex];
        ReadOnlySpan<char> fractional = fractionIndex >= 0 ? mantissa[(fractionIndex + 1)..] : default;
        // "5." is rejected, but ".5" passes with an empty integral part and is written as ".5".
        if( fractionIndex >= 0 && fractional.IsEmpty ) return false;
        foreach( char character in fractional ) if( !char.IsAsciiDigit( character ) ) return false;
        // This catches a lone exponent such as "e5", where the mantissa is empty.
        if( integral.IsEmpty && fractional.IsEmpty ) return false;

        int offset = 0, digits = 0, significantDigits = 0, groupDigits = 0, leadingZeroCount = 0;
        bool hasGroup = false;
        char firstInteger = '\0';
        if( negative ) buffer[offset++] = '-';
        // Integral digits are copied as they are; the style's group character, a space, a no-break
        // space or a narrow no-break space count as separators and are dropped.
        foreach( char character in integral )
        {
            if( char.IsAsciiDigit( character ) )
            {
                if( digits == 0 ) firstInteger = character;
                digits++;
                groupDigits++;
                // Leading zeros are not counted as significant, so "007" gives IntegerDigits 1.
                if( significantDigits > 0 || character != '0' ) significantDigits++;
                buffer[offset++] = character;
            }
            else if( character == group || character is ' ' or '\u00a0' or '\u202f' )
            {
                // The first group may have one to three digits, later groups exactly three, and
                // none may be empty: "1,234,567" passes, "1234,567" and "1,,234" fail here, and
                // "12,34" fails at the final check.
                if( groupDigits == 0 || hasGroup && groupDigits != 3 || !hasGroup && groupDigits > 3 ) return false;
                hasGroup = true;
                groupDigits = 0;
            }
            else return false;
        }
        if( hasGroup && groupDigits != 3 ) return false;
        if( !fractional.IsEmpty )
        {
            // The fraction is always written after '.' whatever the input style.
            buffer[offset++] = '.';
            fractional.CopyTo( buffer[offset..] );
            offset += fractional.Length;
        }
        if( hasExponent )
        {
            buffer[offset++] = 'E';
            exponent.CopyTo( buffer[offset..] );
            offset += exponent.Length;
        }
        invariant = buffer[..offset];
        // HasLeadingZero holds only for integer text of more than one digit that starts with '0',
        // e.g. "007" but not "0" or "0.5".
        shape = new CsvNumberShape(
            IsInteger: fractional.IsEmpty && !hasExponent,
            IntegerDigits: significantDigits,
            Scale: fractional.Length,
            HasGroupSeparator: hasGroup,
            HasCurrency: currency,
            HasPercent: percent,
            HasParentheses: parentheses,
            HasLeadingZero: digits > 1 && firstInteger == '0' && fractional.IsEmpty && !hasExponent,
            HasExponent: hasExponent );
        return true;
    }

    /// <summary>
    /// Only integer shapes pass, so "1.0" and "1e3" fail even though their values are whole.
    /// </summary>
    public static bool TryParseInt128( string value, CsvDecimalStyle style, out Int128 result )
    {
        result = 0;
        if( value.Length > MaximumLength ) return false;
        // The buffer needs at most 257 characters because the length was checked first.
        Span<char> buffer = stackalloc char[value.Length + 1];
        return TryNormalize( value.AsSpan(), style, buffer, out ReadOnlySpan<char> invariant, out CsvNumberShape shape ) &&
            shape.IsInteger &&
            Int128.TryParse( invariant, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result );
    }

    public static bool TryParseInt64( string value, CsvDecimalStyle style, out long result )
    {
        result = 0;
        // Values that fit Int128 but not long fail, e.g. "9223372036854775808".
        return TryParseInt128( value, style, out Int128 parsed ) && parsed >= long.MinValue && parsed <= long.MaxValue && ( result = (long)parsed ) == parsed;
    }

    public static bool TryParseUInt64( string value, CsvDecimalStyle style, out ulong result )
    {
        result = 0;
        // Negative values fail even though Int128 parses them.
        return TryParseInt128( value, style, out Int128 parsed ) && parsed >= 0 && parsed <= ulong.MaxValue && ( result = (ulong)parsed ) == parsed;
    }

    public static bool TryParseDouble( string value, CsvDecimalStyle style, out double result )
    {
        result = 0;
        if( value.Length > MaximumLength ) return false;
        // Numbers with a fraction or exponent pass, and percent or currency marks do not change
        // the value.
        Span<char> buffer = stackalloc char[value.Length + 1];
        // Overflow to infinity is a failure: a value that is not finite cannot be stored as read.
        return TryNormalize( value.AsSpan(), style, buffer, out ReadOnlySpan<char> invariant, out _ ) &&
            double.TryParse( invariant, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result ) &&
            double.IsFinite( result );
    }

    public static bool TryParseDecimal( string value, CsvDecimalStyle style, out decimal result )
    {
        result = 0;
        if( value.Length > MaximumLength ) return false;
        Span<char> buffer = stackalloc char[value.Length + 1];
        // decimal.TryParse reports overflow as failure, so no separate range check follows.
        return TryNormalize( value.AsSpan(), style, buffer, out ReadOnlySpan<char> invariant, out _ ) &&
            decimal.TryParse( invariant, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out result );
    }

    /// <summary>
    /// "E+05" passes, while "E", "E+" and "E12345" fail.
    /// </summary>
    private static bool IsValidExponent( ReadOnlySpan<char> exponent )
    {
        if( !exponent.IsEmpty && ( exponent[0] == '+' || exponent[0] == '-' ) ) exponent = exponent[1..];
        if( exponent.IsEmpty || exponent.Length > 4 ) return false;
        foreach( char character in exponent ) if( !char.IsAsciiDigit( character ) ) return false;
        return true;
    }
}
