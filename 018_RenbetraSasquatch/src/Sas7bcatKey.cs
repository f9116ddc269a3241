namespace Renbetra.Sasquatch;

/// <summary>Separately carries a catalog key’s transformed bits and raw missing tag.</summary>
public readonly struct Sas7bcatKey
{
    private readonly double _numericValue;
    private readonly string? _characterValue;
    private readonly ulong _transformedWord;
    private readonly uint _rawMissingTag;
    private readonly byte _normalizedMissingTag;
    private readonly bool _hasNormalizedMissingTag;

    /// <summary>
    /// Every field is set for every kind, and accessors decide which ones are readable, so unused
    /// fields simply hold zero or null.
    /// </summary>
    private Sas7bcatKey(
        Sas7bcatKeyKind kind,
        double numericValue,
        string? characterValue,
        ulong transformedWord,
        uint rawMissingTag,
        byte normalizedMissingTag,
        bool hasNormalizedMissingTag)
    {
        Kind = kind;
        _numericValue = numericValue;
        _characterValue = characterValue;
        _transformedWord = transformedWord;
        _rawMissingTag = rawMissingTag;
        _normalizedMissingTag = normalizedMissingTag;
        _hasNormalizedMissingTag = hasNormalizedMissingTag;
    }

    /// <summary>The complete structural category.</summary>
    public Sas7bcatKeyKind Kind { get; }

    /// <summary>Available only for numeric keys; the transformed bits remain separate.</summary>
    public double NumericValue =>
        Kind is Sas7bcatKeyKind.Numeric
            ? _numericValue
            : throw WrongKind(nameof(NumericValue));

    /// <summary>Available only for a cataloged character key.</summary>
    public string CharacterValue =>
        Kind is Sas7bcatKeyKind.Character
            ? _characterValue!
            : throw WrongKind(nameof(CharacterValue));

    /// <summary>Numeric transformed bits are retained even when .NET treats the value as NaN.</summary>
    public ulong TransformedWord =>
        Kind is Sas7bcatKeyKind.Numeric
            or Sas7bcatKeyKind.SystemMissing
            or Sas7bcatKeyKind.TaggedMissing
            or Sas7bcatKeyKind.UnknownMissing
                ? _transformedWord
                : throw WrongKind(nameof(TransformedWord));

    /// <summary>The unmodified missing tag. Only missing keys expose one.</summary>
    public uint RawMissingTag =>
        IsMissing
            ? _rawMissingTag
            : throw WrongKind(nameof(RawMissingTag));

    /// <summary>The conventional '.', A..Z or '_' byte, or null for an unknown tag.</summary>
    public byte? NormalizedMissingTag =>
        IsMissing && _hasNormalizedMissingTag
            ? _normalizedMissingTag
            : null;

    /// <summary>Whether the key is a system, tagged or unknown missing value.</summary>
    public bool IsMissing =>
        Kind is
            Sas7bcatKeyKind.SystemMissing
            or Sas7bcatKeyKind.TaggedMissing
            or Sas7bcatKeyKind.UnknownMissing;

    /// <summary>
    /// The default struct has Kind equal to the enum's zero value, and every kind-guarded accessor
    /// except IsMissing and NormalizedMissingTag throws for it.
    /// </summary>
    internal static Sas7bcatKey Unavailable() =>
        default;

    internal static Sas7bcatKey Numeric(
        double value,
        ulong transformedWord) =>
        new(Sas7bcatKeyKind.Numeric, value, null, transformedWord, 0, 0, false);

    internal static Sas7bcatKey Character(string value)
    {
        // Rejecting null here is what lets CharacterValue use the null-forgiving operator without
        // risk.
        ArgumentNullException.ThrowIfNull(value);
        return new(Sas7bcatKeyKind.Character, 0, value, 0, 0, 0, false);
    }

    internal static Sas7bcatKey Missing(
        ulong transformedWord,
        uint rawMissingTag)
    {
        // Normalization happens once at construction; the raw tag is stored unchanged next to it,
        // so both forms stay available.
        var (kind, normalized, hasNormalized) = NormalizeMissingTag(rawMissingTag);
        return new(kind, 0, null, transformedWord, rawMissingTag, normalized, hasNormalized);
    }

    /// <summary>
    /// The arms are tried in order. For example 0 and 95 both give '_', 1 and 46 both give '.',
    /// 65..90 keep their letter, and 2..27 shift to letters, so 2 gives 'A' (65) and 27 gives 'Z'
    /// (90). Any other tag, such as 28 or 91, becomes UnknownMissing with no normalized byte.
    /// </summary>
    private static (Sas7bcatKeyKind Kind, byte Normalized, bool HasNormalized) NormalizeMissingTag(uint rawMissingTag) =>
        rawMissingTag switch
        {
            0 or 95 => (Sas7bcatKeyKind.TaggedMissing, (byte)'_', true),
            1 or 46 => (Sas7bcatKeyKind.SystemMissing, (byte)'.', true),
            >= 65 and <= 90 => (Sas7bcatKeyKind.TaggedMissing, checked((byte)rawMissingTag), true),
            >= 2 and <= 27 => (Sas7bcatKeyKind.TaggedMissing, checked((byte)(65 + rawMissingTag - 2)), true),
            _ => (Sas7bcatKeyKind.UnknownMissing, 0, false),
        };

    /// <summary>
    /// The message names the actual kind so a caller can tell which accessor was used on the wrong
    /// key.
    /// </summary>
    private InvalidOperationException WrongKind(
        string property) =>
        new($"{property} is not available for a {Kind} catalog key.");
}
