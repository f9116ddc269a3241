namespace Renbetra.Data.CommandContracts;

/// <summary>
/// The missing-value spellings of delimited text. Strong tokens are missing in every column and
/// match whatever their letter case; weak tokens match exactly and are missing only in columns
/// that are not text.
/// </summary>
public static class CsvMissingTokens
{
    public static IReadOnlyList<string> DefaultStrong { get; } = ["NA", "NULL", "(null)", "#N/A"];

    public static IReadOnlyList<string> DefaultWeak { get; } = ["N/A", "n/a", ".", "-", "--", "?"];
}
