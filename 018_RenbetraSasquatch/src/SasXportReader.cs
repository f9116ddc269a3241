namespace Renbetra.Sasquatch;

public sealed class SasXportReaderOptions
{
    public bool InferIntegerTypes { get; init; }
    public System.Text.Encoding TextEncoding { get; init; } = System.Text.Encoding.Latin1;
    public bool ConvertTemporalValues { get; init; } = true;
    /// <summary>
    /// First year of the two-digit year window; with the default 1920, two-digit years map into
    /// 1920 through 2019.
    /// </summary>
    public int TwoDigitYearWindowStart { get; init; } = 1920;
    public CharacterOutput CharacterOutput { get; init; }
    public SasXportAmbiguousRowCountPolicy AmbiguousRowCountPolicy { get; init; }
}

public sealed class SasXportReadOptions
{
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;
    public bool IncludeMissingCompanions { get; init; } = true;
    /// <summary>
    /// Rows per batch, 65536 by default.
    /// </summary>
    public int BatchSize { get; init; } = 65536;
}
