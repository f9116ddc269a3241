using System.Text.Json;

namespace Renbetra.Data.Export;

/// <summary>
/// The reader's record of the file it just read: its format, file name, reader version
/// and, where known, the dataset's own name.
/// </summary>
public sealed record SourceEvidence(
    string Format,
    string? SourceFileName,
    string ReaderVersion)
{
    /// <summary>The stable reference a property carries so a verifier knows what it's reading.</summary>
    public const string PropertyUri = "https://datadocumentation.org/ns/datadoc#sasquatchProvenanceV1";

    /// <summary>The file's own name for its dataset, where the format records one.</summary>
    public string? DatasetName { get; init; }

    /// <summary>The format's people-word for the dataset note's sentence.</summary>
    public string FormatLabel => Format switch
    {
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.Sas7bdat) => "SAS data set",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.SasXport) => "SAS transport file",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.SpssSav) => "SPSS system file",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.SpssZsav) => "compressed SPSS system file",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.SpssPor) => "SPSS portable file",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.StataDta) => "Stata data set",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.Lotus) => "Lotus 1-2-3 worksheet",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.FeatherV2) => "Feather V2 (Arrow IPC)",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.Rds) => "R serialized object (RDS)",
        nameof(Renbetra.Sasquatch.DataFrameSourceFormat.RData) => "R workspace (RData)",
        _ => Format,
    };

    /// <summary>Reads the record back; null for missing, foreign, or unreadable shapes.</summary>
    public static SourceEvidence? Read(string json)
    {
        // Null, empty and whitespace-only input all read as no record, without parsing.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }
        try
        {
            // The document is disposed on exit. Values are taken out as strings before that
            // happens.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // Only an object with an integer Version of exactly 1 is read. A string "1", 1.5 or an
            // out-of-range number returns null, as do other versions.
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("Version", out var versionElement)
                || versionElement.ValueKind != JsonValueKind.Number
                || !versionElement.TryGetInt32(out var version)
                || version != 1)
            {
                return null;
            }
            // Format is the one required field. A missing, non-string or blank value rejects the
            // whole record.
            var format = Text(root, "Format");
            if (format is null)
            {
                return null;
            }
            // The file name is nested under an Options object. A missing or non-object Options
            // leaves the name null but keeps the record.
            var name = root.TryGetProperty("Options", out var options)
                && options.ValueKind == JsonValueKind.Object
                ? Text(options, "SourceFileName")
                : null;
            // ReaderVersion and DatasetName are optional here and become null when absent or
            // blank.
            return new SourceEvidence(format, name, Text(root, "ReaderVersion"))
            {
                DatasetName = Text(root, "DatasetName"),
            };
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a foreign shape, returning null instead of throwing.
            return null;
        }
    }

    private static string? Text(JsonElement element, string name)
    {
        // A property counts only if it is a string with non-whitespace content. Numbers, nulls and
        // blank strings read as absent.
        return element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() is { } text
            && !string.IsNullOrWhiteSpace(text)
                ? text
                : null;
    }
}
