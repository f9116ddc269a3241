namespace Renbetra.Sasquatch;

/// <summary>Describes one bounded 16-byte index entry, including whether its block pointer repeats another.</summary>
public sealed class Sas7bcatIndexEntryDescription
{
    /// <summary>
    /// The target page number has no range check and is kept as read, including zero.
    /// </summary>
    internal Sas7bcatIndexEntryDescription(
        int sourcePageIndex,
        int sourceOffset,
        ulong targetPageNumber,
        int targetPosition,
        byte entryType,
        bool usedRetryPadding,
        bool duplicateBlockPointer)
    {
        // Negative page indexes, offsets and positions are rejected, while zero is allowed.
        ArgumentOutOfRangeException.ThrowIfNegative(sourcePageIndex);
        ArgumentOutOfRangeException.ThrowIfNegative(sourceOffset);
        ArgumentOutOfRangeException.ThrowIfNegative(targetPosition);

        SourcePageIndex = sourcePageIndex;
        SourceOffset = sourceOffset;
        TargetPageNumber = targetPageNumber;
        TargetPosition = targetPosition;
        EntryType = entryType;
        UsedRetryPadding = usedRetryPadding;
        DuplicateBlockPointer = duplicateBlockPointer;
    }

    /// <summary>Zero-based page containing the entry.</summary>
    public int SourcePageIndex { get; }

    /// <summary>Byte offset of the entry within its page.</summary>
    public int SourceOffset { get; }

    /// <summary>One-based target page.</summary>
    public ulong TargetPageNumber { get; }

    /// <summary>One-based first-byte position of the declared target.</summary>
    public int TargetPosition { get; }

    /// <summary>Terminal metadata or block-link type.</summary>
    public byte EntryType { get; }

    /// <summary>Whether retry padding advanced the entry cursor.</summary>
    public bool UsedRetryPadding { get; }

    /// <summary>Whether this block pointer repeats one already declared by an earlier entry.</summary>
    public bool DuplicateBlockPointer { get; }

    /// <summary>Whether this entry leads to another index page.</summary>
    public bool PointsToBlock => EntryType == 79;
}
