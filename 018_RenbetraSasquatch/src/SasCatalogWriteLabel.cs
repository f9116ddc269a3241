namespace Renbetra.Sasquatch;

/// <summary>Immutable value-to-label association in a value label format.</summary>
public sealed record SasCatalogWriteLabel(SasCatalogWriteValue Value, string Label);

/// <summary>Discrete key value supported in SAS value label formats.</summary>
public readonly struct SasCatalogWriteValue : IEquatable<SasCatalogWriteValue>
{
    private readonly double _number;
    private readonly string? _text;
    /// <summary>
    /// Only the field matching Kind is set; the others stay 0 or null.
    /// </summary>
    private readonly byte[]? _bytes;

    private SasCatalogWriteValue(
        SasCatalogWriteValueKind kind,
        double number,
        string? text,
        byte[]? bytes)
    {
        Kind = kind;
        _number = number;
        _text = text;
        _bytes = bytes;
    }

    /// <summary>Gets the key type.</summary>
    public SasCatalogWriteValueKind Kind { get; }
    /// <summary>Gets the numeric key.</summary>
    /// <exception cref="InvalidOperationException">The key is not numeric.</exception>
    public double Number
        => Kind == SasCatalogWriteValueKind.Numeric
            ? _number
            : throw new InvalidOperationException("The key is not numeric.");

    /// <summary>Gets the text of a character or missing key.</summary>
    public string Text => Kind is SasCatalogWriteValueKind.Character or SasCatalogWriteValueKind.Missing
        ? _text!
        : throw new InvalidOperationException("The key has no text value.");

    /// <summary>Gets the raw contents of a binary key.</summary>
    public ReadOnlyMemory<byte> Bytes
        => Kind == SasCatalogWriteValueKind.Binary
            ? _bytes!
            : throw new InvalidOperationException("The key is not binary.");

    /// <summary>Creates a finite discrete numeric key.</summary>
    public static SasCatalogWriteValue Numeric(double value)
        => double.IsFinite(value)
            ? new(SasCatalogWriteValueKind.Numeric, value, null, null)
            : throw new ArgumentException("Discrete numeric catalog keys must be finite.", nameof(value));

    /// <summary>Creates a character key.</summary>
    public static SasCatalogWriteValue Character(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        return new(SasCatalogWriteValueKind.Character, 0, value, null);
    }

    /// <summary>Creates a SAS binary key.</summary>
    public static SasCatalogWriteValue Binary(ReadOnlyMemory<byte> value)
        => new(SasCatalogWriteValueKind.Binary, 0, null, value.ToArray());

    /// <summary>Creates a standard or special SAS missing key.</summary>
    public static SasCatalogWriteValue Missing(string tag)
        => tag is "." or [ '.', '_' or >= 'A' and <= 'Z' ]
            ? new(SasCatalogWriteValueKind.Missing, 0, tag, null)
            : throw new ArgumentException(
                "A SAS missing key must be '.', '._', or '.A' through '.Z'.",
                nameof(tag));

    /// <summary>
    /// Numbers compare by bit pattern, so 0.0 and -0.0 are distinct keys. Unused fields are always
    /// 0 or null for non-numeric kinds, so they never break equality.
    /// </summary>
    public bool Equals(SasCatalogWriteValue other)
        => Kind == other.Kind &&
           BitConverter.DoubleToUInt64Bits(_number) == BitConverter.DoubleToUInt64Bits(other._number) &&
           string.Equals(_text, other._text, StringComparison.Ordinal) &&
           _bytes.AsSpan().SequenceEqual(other._bytes);

    public override bool Equals(object? obj)
        => obj is SasCatalogWriteValue value && Equals(value);

    /// <summary>
    /// Hashes the same fields with the same bit and ordinal rules as Equals, keeping equal keys in
    /// the same hash bucket.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Kind);
        hash.Add(BitConverter.DoubleToUInt64Bits(_number));
        hash.Add(_text, StringComparer.Ordinal);
        hash.AddBytes(_bytes);
        return hash.ToHashCode();
    }

    public static bool operator ==(SasCatalogWriteValue left, SasCatalogWriteValue right) => left.Equals(right);
    public static bool operator !=(SasCatalogWriteValue left, SasCatalogWriteValue right) => !left.Equals(right);
}
