namespace Renbetra.Data.CommandContracts;

/// <summary>
/// The source formats Desktop will import. Mirrors DatasetFileTypes.java, trimmed
/// to the formats Desktop supports: flat files plus the native family readers
/// (Renbetra.Data.Sasquatch) which read SAS, SPSS, Stata, XPT, and R directly —
/// no bridge, no JVM.
/// </summary>
public static class DatasetFileTypes {
    /// <summary>
    /// Entries have no leading dot; "txt" is absent here but present in DelimitedTextExtensions and
    /// DesktopExtensions.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedExtensions = new[] {
        "parquet", "sav", "zsav", "por", "dta", "sas7bdat",
        "csv", "tsv", "tab", "rdata", "rds", "rda", "xpt", "xport",
        "dtas", "wks", "wk1", "wk2", "wk3", "wk4", "123"
    };

    public static readonly IReadOnlyList<string> DelimitedTextExtensions = new[] {
        "csv", "tsv", "tab", "txt"
    };

    /// <summary>
    /// Adds "txt", "feather" and "arrow" to the shared list, matching the extra formats
    /// FromDesktopPath accepts.
    /// </summary>
    public static readonly IReadOnlyList<string> DesktopExtensions =
        SupportedExtensions.Concat(new[] { "txt", "feather", "arrow" }).ToArray();

    /// <summary>
    /// Accepts ".CSV" or "csv" alike; null or empty returns false rather than throwing.
    /// </summary>
    public static bool IsDelimitedText(string extension) {
        if (string.IsNullOrEmpty(extension)) return false;
        string normalized = extension.TrimStart('.').ToLowerInvariant();
        return DelimitedTextExtensions.Contains(normalized);
    }
}
