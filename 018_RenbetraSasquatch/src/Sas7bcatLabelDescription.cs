namespace Renbetra.Sasquatch;

/// <summary>One cataloged label string, including SAS’s fixed-slot padding and terminal count byte.</summary>
public sealed class Sas7bcatLabelDescription
{
    /// <summary>
    /// The text is not checked against the byte lengths, because decoding can change the character
    /// count.
    /// </summary>
    internal Sas7bcatLabelDescription(
        int sourceIndex,
        string text,
        int declaredByteLength,
        int availableByteLength,
        bool isTruncated,
        byte? terminator,
        long? absoluteOffset = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
        ArgumentNullException.ThrowIfNull(text);
        ArgumentOutOfRangeException.ThrowIfNegative(declaredByteLength);
        ArgumentOutOfRangeException.ThrowIfNegative(availableByteLength);
        // These checks keep available no greater than declared, and make IsTruncated exactly equal
        // to available < declared, so the flag can never contradict the lengths.
        if (availableByteLength > declaredByteLength)
        {
            throw new ArgumentOutOfRangeException(nameof(availableByteLength), "Available label bytes cannot exceed the declared length.");
        }

        if (isTruncated != availableByteLength < declaredByteLength)
        {
            throw new ArgumentException("Label truncation must agree with its declared and available lengths.", nameof(isTruncated));
        }

        if (absoluteOffset is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(absoluteOffset));
        }

        SourceIndex = sourceIndex;
        Text = text;
        DeclaredByteLength = declaredByteLength;
        AvailableByteLength = availableByteLength;
        IsTruncated = isTruncated;
        Terminator = terminator;
        AbsoluteOffset = absoluteOffset;
    }

    /// <summary>Zero-based label order within the same format.</summary>
    public int SourceIndex { get; }

    /// <summary>Exact byte-cleaned and decoded label text, without a synthetic terminator.</summary>
    public string Text { get; }

    /// <summary>Physical label length declared by the low byte of the packed length field.</summary>
    public int DeclaredByteLength { get; }

    /// <summary>Label bytes physically present before requested EOF, a zero count, or another format.</summary>
    public int AvailableByteLength { get; }

    /// <summary>Whether available bytes are fewer than the declared physical length.</summary>
    public bool IsTruncated { get; }

    /// <summary>The actual retained count byte. Even an invalid or out-of-range count may be observed here.</summary>
    public byte? Terminator { get; }

    /// <summary>Absolute logical byte offset.</summary>
    public long? AbsoluteOffset { get; }
}
