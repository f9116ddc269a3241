/*
 * Holds the settings for native-reader imports and builds them from a file path. FromPath maps the
 * lowercased extension to a source format, returns null when none matches, and for SAS data also
 * looks beside the file for a catalog to add as a companion. Snapshot copies the options through a
 * JSON round trip and then puts back the password that serialization leaves out. Three records
 * describe diagnostics, columns and frames found in a source.
 */
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Renbetra.Data;

public sealed class SasquatchImportOptions : ImportOptions
{
    public bool ConvertTemporalValues { get; set; } = true;

    public bool InferIntegerTypes { get; set; } = true;

    public bool DecodeFactors { get; set; } = true;

    public bool ScanRowCount { get; set; } = true;

    public List<string> CompanionFiles { get; set; } = new();

    public Dictionary<int, int[]> ColumnsByFrame { get; set; } = new();

    public List<string> BusinessCalendarFiles { get; set; } = new();

    public string XportRowCountPolicy { get; set; } = "MaximumRows";

    public int BatchSize { get; set; } = 16 * 1024;

    public int MaximumMetadataBytes { get; set; } = 512 * 1024 * 1024;

    public int MaximumWorkingBytes { get; set; } = 64 * 1024 * 1024;

    public long MaximumTemporaryBytes { get; set; } = 64L * 1024 * 1024 * 1024;

    public SasquatchImportOptions(string sourceFileName)
        : base(sourceFileName)
    {
    }

    public DatasetSourceFormat Format { get; set; }

    public bool RawValues { get; set; }

    public string? EncodingName { get; set; }

    public bool RawCharacterBytes { get; set; }

    public bool IncludeDeletedRows { get; set; }

    public string? FloatingPointFormat { get; set; }

    public bool LegacyRepeatedMissingLength { get; set; }

    /// <summary>
    /// JsonIgnore keeps the password out of any serialized form, which is why Snapshot has to copy
    /// it by hand.
    /// </summary>
    [JsonIgnore]
    public string? Password { get; set; }

    public bool PasswordIsEncoded { get; set; }

    public string? NativeByteOrder { get; set; }

    public int? HeaderRowIndex { get; set; }

    public int? FirstRow { get; set; }

    public int? LastRow { get; set; }

    public int? FirstColumn { get; set; }

    public int? LastColumn { get; set; }

    public bool RejectInexactValues { get; set; }

    public string? TemporaryDirectory { get; set; }

    /// <summary>
    /// A deep contract snapshot. SAS passwords can never cross the JSON seam,
    /// so the runtime-only secret is copied separately.
    /// </summary>
    public SasquatchImportOptions Snapshot()
    {
        // Serializing and reading back yields a new object whose lists and dictionaries are
        // separate from this one's, so adding to the copy's CompanionFiles leaves the original
        // unchanged.
        string json = JsonSerializer.Serialize(this);
        var copy = JsonSerializer.Deserialize<SasquatchImportOptions>(json)!;
        // The round trip drops the ignored password, so it is restored here.
        copy.Password = Password;
        return copy;
    }

    /// <summary>
    /// Passes false for includeFeather, so ".arrow" and ".feather" paths get null from this
    /// overload.
    /// </summary>
    public static SasquatchImportOptions? FromPath(string path, string language = "en") => FromPath(path, language, false);

    /// <summary>
    /// Like <see cref="FromPath(string, string)"/>, but also recognises Arrow and Feather files.
    /// </summary>
    /// <param name="path">A path to a dataset file.</param>
    /// <param name="language">A language code supplied to the importer.</param>
    /// <returns>A configured native import contract, or <see langword="null"/> when the extension is not a native reader.</returns>
    public static SasquatchImportOptions? FromDesktopPath(string path, string language = "en") => FromPath(path, language, true);

    private static SasquatchImportOptions? FromPath(string path, string language, bool includeFeather) {
        // GetExtension keeps the leading dot and lowercasing lets "Survey.DTA" match ".dta" and
        // map to Stata; the when guard applies to both ".arrow" and ".feather", so they fall to
        // null unless includeFeather is set.
        DatasetSourceFormat? format = Path.GetExtension(path).ToLowerInvariant() switch {
            ".sas7bdat" => DatasetSourceFormat.Sas,
            ".xpt" or ".xport" => DatasetSourceFormat.Xport,
            ".sav" or ".por" or ".zsav" => DatasetSourceFormat.Spss,
            ".dta" => DatasetSourceFormat.Stata,
            ".dtas" => DatasetSourceFormat.StataFrameset,
            ".rda" or ".rds" or ".rdata" => DatasetSourceFormat.R,
            ".wks" or ".wk1" or ".wk2" or ".wk3" or ".123" or ".wk4" => DatasetSourceFormat.Lotus,
            ".arrow" or ".feather" when includeFeather => DatasetSourceFormat.Feather,
            _ => null,
        };
        if (format == null) return null;
        // The path becomes the source file name and the language goes to DefaultSourceLanguage.
        var options = new SasquatchImportOptions(path) { Format = format.Value, DefaultSourceLanguage = language };
        // Only SAS data files get a catalog lookup.
        if (format == DatasetSourceFormat.Sas) {
            string? sideFile = FindSasCatalog(path);
            if (sideFile != null) options.CompanionFiles.Add(sideFile);
        }
        return options;
    }

    private static string? FindSasCatalog(string path) {
        // Relative paths are never searched, so they get no companion catalog.
        if (!Path.IsPathRooted(path)) return null;
        // Both casings are tried because file systems may be case-sensitive; "/d/x.sas7bdat"
        // checks "/d/x.sas7bcat" first and the first existing file wins.
        foreach (string extension in new[] { ".sas7bcat", ".SAS7BCAT" }) {
            string candidate = Path.ChangeExtension(path, extension);
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }
}

/// <summary>
/// Frame and Column stay null when a diagnostic is not tied to one, and Blocking defaults to false.
/// </summary>
public sealed record DatasetImportDiagnostic(
    string Code,
    string Message,
    int? Frame = null,
    int? Column = null,
    bool Blocking = false)
{
}

public sealed record DatasetSourceColumn(
    int Index,
    string Name,
    string Type,
    bool Supported,
    string? Issue)
{
}

public sealed record DatasetSourceFrame(
    int Index,
    string Identity,
    bool HasKnownRowCount,
    IReadOnlyList<DatasetSourceColumn> Columns,
    string? Encoding = null,
    string? Writer = null)
{
}
