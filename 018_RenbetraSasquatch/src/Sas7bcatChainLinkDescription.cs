namespace Renbetra.Sasquatch;

/// <summary>Exact physical location and successor pointer of one catalog chain record.</summary>
public sealed class Sas7bcatChainLinkDescription
{
    /// <summary>
    /// Page number and position are one-based, so they must be at least 1. The next-page and
    /// next-position values may be zero, because a zero pair marks the end of the chain.
    /// </summary>
    internal Sas7bcatChainLinkDescription(
        long pageNumber,
        int position,
        long nextPageNumber,
        int nextPosition,
        int payloadLength,
        long absoluteOffset)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageNumber);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(position);
        // Only negative values are rejected here, so a link with just one of the two successor
        // values at zero is still accepted.
        ArgumentOutOfRangeException.ThrowIfNegative(nextPageNumber);
        ArgumentOutOfRangeException.ThrowIfNegative(nextPosition);
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        ArgumentOutOfRangeException.ThrowIfNegative(absoluteOffset);

        PageNumber = pageNumber;
        Position = position;
        NextPageNumber = nextPageNumber;
        NextPosition = nextPosition;
        PayloadLength = payloadLength;
        AbsoluteOffset = absoluteOffset;
    }

    /// <summary>One-based page containing this label or format link.</summary>
    public long PageNumber { get; }

    /// <summary>One-based byte offset of the link within its page.</summary>
    public int Position { get; }

    /// <summary>Next one-based catalog page, or zero at the end.</summary>
    public long NextPageNumber { get; }

    /// <summary>Next one-based byte offset, or zero at the end.</summary>
    public int NextPosition { get; }

    /// <summary>Payload bytes carried by this link.</summary>
    public int PayloadLength { get; }

    /// <summary>Absolute logical byte offset of the link.</summary>
    public long AbsoluteOffset { get; }

    /// <summary>Whether zero next page and position end the chain here.</summary>
    public bool IsTerminal => NextPageNumber == 0 && NextPosition == 0;
}
