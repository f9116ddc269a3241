namespace Renbetra.Sasquatch;

/// <summary>Identifies an SPSS print or write format in a documented source format.</summary>
public sealed record SpssFormat(
    int Type,
    int Width,
    int Decimals,
    byte HighByte = 0)
{
    /// <inheritdoc />
    public override string ToString()
        => $"{Type}:{Width}.{Decimals}";
}

/// <summary>A decoded SPSS value. A value contains one of number, string, byte array, or missing.</summary>
public sealed class SpssValue
{
    /// <summary>Gets a numeric value.</summary>
    public static SpssValue FromNumber(double value)
        => new(value, null, ReadOnlyMemory<byte>.Empty);

    /// <summary>Gets the SPSS system-missing value.</summary>
    public static SpssValue SystemMissing { get; }
        = new(null, null, ReadOnlyMemory<byte>.Empty, true);

    /// <summary>Creates a character value.</summary>
    public static SpssValue FromString(string value)
    {
        // Strings reject null so a null Text always means the value is not a string.
        ArgumentNullException.ThrowIfNull(value);
        return new SpssValue(null, value, ReadOnlyMemory<byte>.Empty);
    }

    /// <summary>Creates a byte-array value.</summary>
    public static SpssValue FromBytes(ReadOnlySpan<byte> value)
        => new(null, null, value.ToArray());

    /// <summary>
    /// No check enforces the single-component rule in the summary, so internal callers must set
    /// only one of number, text, raw data or the missing flag.
    /// </summary>
    internal SpssValue(
        double? number,
        string? text,
        ReadOnlyMemory<byte> raw,
        bool systemMissing = false)
    {
        Number = number;
        Text = text;
        // Non-byte values carry empty raw data, so an empty RawData does not tell a byte value of
        // length zero apart from a number or string.
        RawData = raw;
        IsSystemMissing = systemMissing;
    }

    /// <summary>Gets the numeric component.</summary>
    public double? Number { get; }

    /// <summary>Gets the character component.</summary>
    public string? Text { get; }

    /// <summary>Gets the byte-array component.</summary>
    public ReadOnlyMemory<byte> RawData { get; }

    /// <summary>Gets a value indicating whether the value is SPSS system missing.</summary>
    public bool IsSystemMissing { get; }
}

/// <summary>Defines a label for a single SPSS value.</summary>
public sealed record SpssValueLabel(
    SpssValue Value,
    string Label,
    ReadOnlyMemory<byte> RawLabel);
