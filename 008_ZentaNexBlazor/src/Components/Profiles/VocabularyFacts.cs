using Renbetra.Data.Metadata.Vocabularies;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// The facts a vocabulary profile states about itself — its size and kind, and where it came from.
/// </summary>
internal static class VocabularyFacts
{
    /// <summary>
    /// The profile's one-line <i>summary</i> — the fact people actually read first.
    /// </summary>
    public static string Summary(ConceptScheme scheme)
    {
        // The count leads every summary and is singular only for exactly one, so zero reads "0
        // terms".
        List<string> parts = new() { scheme.Concepts.Count == 1 ? "1 term" : $"{scheme.Concepts.Count} terms" };

        // A named publisher takes priority; "imported" appears only for unbundled schemes without
        // one, and bundled ones without a publisher add nothing.
        if (!string.IsNullOrWhiteSpace(scheme.Publisher))
        {
            parts.Add(scheme.Publisher);
        }
        else if (!scheme.IsBundled)
        {
            // Say where it came from when no publisher is named.
            parts.Add("imported");
        }

        // Any concept with a non-empty Broader makes the whole scheme count as hierarchical.
        if (scheme.Concepts.Any(static concept => !string.IsNullOrEmpty(concept.Broader)))
        {
            parts.Add("hierarchical");
        }

        return string.Join(", ", parts);
    }

    public static string? Provenance(ConceptScheme scheme)
    {
        string? byPublisher = string.IsNullOrWhiteSpace(scheme.Publisher) ? null : $"Published by {scheme.Publisher}";
        string? license = string.IsNullOrWhiteSpace(scheme.LicenseName) ? null : $"under {scheme.LicenseName}";

        // Each part is optional; e.g. a licence with no publisher gives "Licensed under X.", and
        // neither gives null so the caller can omit the line.
        return (byPublisher, license) switch
        {
            (not null, not null) => $"{byPublisher} {license}.",
            (not null, null) => $"{byPublisher}.",
            (null, not null) => $"Licensed {license}.",
            _ => null,
        };
    }
}
