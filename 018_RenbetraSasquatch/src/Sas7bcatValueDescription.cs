namespace Renbetra.Sasquatch;

/// <summary>One cataloged key together with its local 1-based value ordinal.</summary>
public sealed class Sas7bcatValueDescription
{
    /// <summary>
    /// A value of -1 in either field means the geometry is unavailable; the nullable accessors turn
    /// it into null.
    /// </summary>
    private readonly int _characterKeyStorageOffset;
    private readonly int _characterKeyByteLength;

    internal Sas7bcatValueDescription(
        int sourceIndex,
        int payloadLength,
        uint? labelOrdinal,
        Sas7bcatKey key,
        long? absoluteOffset = null,
        int characterKeyStorageOffset = -1,
        int characterKeyByteLength = -1)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        // A null offset is allowed, and only a negative known offset is rejected.
        if (absoluteOffset is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(absoluteOffset));
        }

        // The geometry is checked against the whole envelope, which is the payload plus six bytes.
        // The checked addition throws on overflow instead of wrapping around.
        ValidateCharacterKeyGeometry(
            checked(payloadLength + 6),
            characterKeyStorageOffset,
            characterKeyByteLength);

        SourceIndex = sourceIndex;
        PayloadLength = payloadLength;
        LabelOrdinal = labelOrdinal;
        Key = key;
        AbsoluteOffset = absoluteOffset;
        _characterKeyStorageOffset = characterKeyStorageOffset;
        _characterKeyByteLength = characterKeyByteLength;
    }

    /// <summary>Zero-based entry order within the retained format.</summary>
    public int SourceIndex { get; }

    /// <summary>Declared payload bytes of the value entry.</summary>
    public int PayloadLength { get; }

    /// <summary>Complete value-entry record length, including its six envelope bytes.</summary>
    public int EnvelopeLength => checked(PayloadLength + 6);

    /// <summary>Local label ordinal, when the key storage had room for one.</summary>
    public uint? LabelOrdinal { get; }

    /// <summary>The typed key for this value.</summary>
    public Sas7bcatKey Key { get; }

    /// <summary>Absolute logical byte offset.</summary>
    public long? AbsoluteOffset { get; }

    /// <summary>Known character-storage start inside this entry, or null for numeric values.</summary>
    public int? CharacterKeyStorageOffset => NullableGeometry(_characterKeyStorageOffset);

    /// <summary>Character-storage length inside this entry, or null for numeric values.</summary>
    public int? CharacterKeyStorageByteLength =>
        _characterKeyStorageOffset < 0
            ? null
            : EnvelopeLength - _characterKeyStorageOffset;

    /// <summary>Declared character-key bytes, or null for numeric and malformed values.</summary>
    public int? CharacterKeyByteLength => NullableGeometry(_characterKeyByteLength);

    /// <summary>Value bytes following an extended character key, or null when geometry is unavailable.</summary>
    public int? CharacterKeyTailByteLength =>
        _characterKeyStorageOffset < 0 || _characterKeyByteLength < 0
            ? null
            : EnvelopeLength - _characterKeyStorageOffset - _characterKeyByteLength;

    private static int? NullableGeometry(int value) =>
        value < 0
            ? null
            : value;

    private static void ValidateCharacterKeyGeometry(
        int envelopeLength,
        int storageOffset,
        int keyByteLength)
    {
        // Numeric values must pass exactly -1 for both fields. Any other negative value, or a
        // negative offset paired with a known length, is rejected.
        if (storageOffset < 0)
        {
            if (storageOffset != -1 || keyByteLength != -1)
            {
                throw new ArgumentException("Numeric character-key geometry must use the unavailable sentinel.");
            }

            return;
        }

        // A storage offset equal to the envelope length is allowed, which leaves zero bytes of
        // storage.
        if (storageOffset > envelopeLength)
        {
            throw new ArgumentOutOfRangeException(
                nameof(storageOffset),
                "Character-key storage cannot begin beyond the value entry.");
        }

        // When storage is known, a key length of -1 still means the key length is unknown, for
        // example for a malformed value.
        if (keyByteLength < -1)
        {
            throw new ArgumentOutOfRangeException(nameof(keyByteLength));
        }

        if (keyByteLength > envelopeLength - storageOffset)
        {
            throw new ArgumentOutOfRangeException(
                nameof(keyByteLength),
                "A known character key cannot exceed its bounded storage.");
        }
    }
}
