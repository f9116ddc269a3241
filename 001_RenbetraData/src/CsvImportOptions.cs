using Renbetra.Data.CommandContracts;

namespace Renbetra.Data;

public sealed class CsvImportOptions : ImportOptions
{
    /// <summary>
    /// Legacy compatibility switch. True preserves the Java behavior. False only
    /// disables the extended null/na tokens; the literal tokens "NA" and "NULL"
    /// still participate because CommandContracts.CsvMissingTokens owns that contract.
    /// </summary>
    public bool TreatNullStringAsMissing { get; set; } = true;

    /// <summary>
    /// True follows the Java CsvParser: empty fields become system missing values.
    /// </summary>
    public bool TreatEmptyStringsAsSystemMissing { get; set; } = true;

    /// <summary>Maintained v1 setting. The Java service uses a header row.</summary>
    public bool HasHeaderRow { get; set; } = true;

    /// <summary>
    /// True preserves the Java parser, which trims surrounding whitespace. Quoted
    /// fields may opt out because they can intentionally begin or end with spaces.
    /// </summary>
    public bool TrimWhitespace { get; set; } = true;

    /// <summary>
    /// Copied into a new list so edits to this instance never change the shared CsvMissingTokens
    /// defaults or other options objects.
    /// </summary>
    public List<string> MissingValueTokens { get; set; } =
        CsvMissingTokens.DefaultStrong.ToList();

    /// <summary>
    /// Also a fresh copy of the shared weak-token defaults, for the same reason as the strong list.
    /// </summary>
    public List<string> WeakMissingValueTokens { get; set; } =
        CsvMissingTokens.DefaultWeak.ToList();

    public bool DetectCategoricalText { get; set; } = true;

    public bool DetectBooleanText { get; set; } = true;

    /// <summary>
    /// Upper bound on distinct values for text to still be treated as categorical; values must stay
    /// below the tracked-distinct limit to be meaningful.
    /// </summary>
    public int MaximumCategoricalValues { get; set; } = 50;

    public int MaximumTrackedDistinctValues { get; set; } = 256;

    /// <summary>
    /// Forced type keyed by zero-based source column index. Autodetection remains a
    /// Version 1 limitation, so this preserves an existing explicit choice.
    /// </summary>
    public Dictionary<int, CsvColumnKind> ColumnOverrides { get; set; } = new();

    /// <summary>
    /// The source file name is passed through to the base import contract; all other settings keep
    /// the defaults above.
    /// </summary>
    public CsvImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }

    public bool PreferDecimalToDouble { get; set; }

    public string? Delimiter { get; set; }

    public string? EncodingName { get; set; }
}
