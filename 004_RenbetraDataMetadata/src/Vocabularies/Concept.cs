using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Vocabularies;

public sealed class Concept
{
    public string? Uri { get; set; }

    public Dictionary<string, string> Label { get; set; } = [];

    public Dictionary<string, string> Definition { get; set; } = [];

    /// <summary>
    /// The concept's short code, such as "BRA" for a country. Not every
    /// vocabulary has notations, so such concepts are recorded by their uri.
    /// </summary>
    public string? Notation { get; set; }

    /// <summary>
    /// The broader concept, by its uri or, failing that, its notation.
    /// </summary>
    public string? Broader { get; set; }

    public bool Deprecated { get; set; }

    /// <summary>
    /// How far down the hierarchy the concept sits, 0 at the top. Filled in by
    /// <see cref="ConceptScheme.Prepare"/>; not part of the serialized file.
    /// </summary>
    [JsonIgnore]
    public int Depth { get; set; }

    /// <summary>
    /// The concept's identifier and its selection value: the uri where the
    /// scheme has one, the notation otherwise.
    /// </summary>
    [JsonIgnore]
    public string Key => Uri ?? Notation ?? string.Empty;

    /// <summary>
    /// The label in the requested language, falling back on <see cref="LanguageText.Select"/>'s
    /// rules, then to the notation and finally the uri, so the picker never
    /// shows a blank entry.
    /// </summary>
    public string DisplayLabel(string language)
        => LanguageText.Select(Label, language) ?? Notation ?? Uri ?? string.Empty;

    public string? DisplayDefinition(string language)
        => LanguageText.Select(Definition, language);

    /// <summary>
    /// Whether the concept matches a filter, by its label in the requested
    /// language, its definition, or its notation, ignoring case.
    /// </summary>
    public bool Matches(string query, string language)
    {
        // Checks label, then notation, then definition, and stops at the first match; the label
        // always falls back to something, so it is never null here.
        if (DisplayLabel(language).Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (Notation is not null && Notation.Contains(query, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // The definition may be absent in every language, hence the null check.
        var definition = DisplayDefinition(language);
        return definition is not null && definition.Contains(query, StringComparison.OrdinalIgnoreCase);
    }
}
