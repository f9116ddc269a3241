using System.Collections.Generic;
using System.Linq;

namespace ZentaNex.Commands.Export;

/// <summary>
/// The complete export record for one package, assembled from a resolved resource.
/// </summary>
public sealed class ExportRecord
{
    /// <summary>
    /// Descriptive metadata about the resource.
    /// </summary>
    public required DescriptiveRecord Descriptive { get; init; }

    /// <summary>
    /// Structural metadata about the dataset's data file.
    /// </summary>
    public required StructuralRecord Structural { get; init; }

    /// <summary>True when the record describes a series.</summary>
    public bool IsSeries { get; init; }

    /// <summary>
    /// The resource's data files; defaults to the structural record alone.
    /// </summary>
    public IReadOnlyList<StructuralRecord> DataFiles
    {
        // Falls back to a fresh one-element array holding Structural each time it is read, so a
        // record without explicit data files still exports its own structural record.
        get => field ?? new[] { Structural };
        init;
    }

    /// <summary>The structural records of the resource and, transitively, of any member it carries.</summary>
    public IEnumerable<StructuralRecord> AllDataFiles => DataFiles.Concat(Members.SelectMany(member => member.AllDataFiles));

    /// <summary>
    /// The export language, by BCP 47 language-tag.
    /// </summary>
    public required string Language { get; init; }

    /// <summary>
    /// Reduces values keyed by language-tag to the one in the export language, falling back to
    /// the first present where that language is not held.
    /// </summary>
    public string? Text(IReadOnlyDictionary<string, string> values) =>
        values.SelectLanguageOrFirst(Language);

    /// <summary>
    /// The member resources, when the resource is a series. Each carries the record of its own dataset.
    /// </summary>
    public IReadOnlyList<ExportRecord> Members { get; init; } = [];
}

/// <summary>
/// Language-keyed text lookup shared by export records.
/// </summary>
internal static class ExportRecordLanguageExtensions
{
    /// <summary>
    /// Returns the text for the language if it is there and not blank, otherwise the first
    /// non-blank value in dictionary order; null when none qualify. For {"de":" ", "en":"Title"}
    /// with "de", the result is "Title".
    /// </summary>
    public static string? SelectLanguageOrFirst(this IReadOnlyDictionary<string, string> values, string language)
    {
        // An empty dictionary gives null straight away.
        if (values.Count == 0)
        {
            return null;
        }
        if (values.TryGetValue(language, out var selected) && !string.IsNullOrWhiteSpace(selected))
        {
            return selected;
        }
        return values.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
}
