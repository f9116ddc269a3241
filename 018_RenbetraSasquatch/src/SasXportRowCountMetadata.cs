namespace Renbetra.Sasquatch;

/// <summary>
/// A tail-completed XPORT clock timestamp. SAS XPORT stores created and
/// modified clocks, not time zones, so a value must be unspecified.
/// </summary>
public sealed class SasXportTimestampDescription {
    internal SasXportTimestampDescription(
        string rawText,
        DateTime? value,
        int twoDigitYearWindowStart) {
        // A Local or Utc kind would claim a time zone the file never records; null is allowed and
        // means the field is undated.
        if (value is { Kind: not DateTimeKind.Unspecified }) {
            throw new ArgumentException(
                "XPORT timestamps must have DateTimeKind.Unspecified.",
                nameof(value));
        }

        // Raw text is kept beside the parsed value so a blank or unparsed clock can still be
        // reproduced exactly.
        RawText = rawText;
        Value = value;
        TwoDigitYearWindowStart = twoDigitYearWindowStart;
    }

    public string RawText { get; }

    /// <summary>
    /// The parsed timestamp, or <see langword="null"/> when the field is
    /// blank or otherwise undated in the file.
    /// </summary>
    public DateTime? Value { get; }

    public int TwoDigitYearWindowStart { get; }
}

/// <summary>
/// One row count compatible with a member's physical size, together with
/// the zero-byte padding that count requires.
/// </summary>
public readonly record struct SasXportRowCountCandidate {
    /// <summary>
    /// A zero row count with zero padding is valid and describes an empty observation region.
    /// </summary>
    public SasXportRowCountCandidate(long rowCount, int paddingByteCount) {
        ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
        ArgumentOutOfRangeException.ThrowIfNegative(paddingByteCount);
        // Padding only completes the final 80-byte record, so 80 or more bytes would mean a whole
        // extra record, not padding.
        if (paddingByteCount >= 80) {
            throw new ArgumentOutOfRangeException(
                nameof(paddingByteCount),
                "XPORT physical padding must contain fewer than 80 bytes.");
        }
        RowCount = rowCount;
        PaddingByteCount = paddingByteCount;
    }

    public long RowCount { get; }

    public int PaddingByteCount { get; }
}
