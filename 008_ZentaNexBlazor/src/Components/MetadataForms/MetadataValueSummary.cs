/*
 * Turns a filled metaproperty into display text by switching on its concrete type. Scalars print
 * their value, collections join non-blank entries with "; ", booleans become Yes or No, and
 * language maps and concepts go through helpers. Any other type prints "(set)".
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Components.MetadataForms;

/// <summary>
/// Renders one filled metaproperty as a line of text.
///
/// Controlled concepts are tagged with the scheme they came from; typed-in
/// concepts are marked as such.
/// </summary>
public static class MetadataValueSummary
{
    /// <summary>
    /// An empty property yields "" before any type check. A null value inside a matched type also
    /// yields "". Numbers and dates are formatted with the current culture.
    /// </summary>
    public static string Text(MetapropertyBase property, bool alwaysTagLanguages = false)
    {
        if (property.IsEmpty) return string.Empty;

        return property switch
        {
            PropertyString scalar => scalar.Value ?? string.Empty,
            PropertyLangString scalar => scalar.Value ?? string.Empty,
            PropertyUrl url => url.Value ?? string.Empty,
            PropertyStringCollection set => Join(set.Values),
            PropertyUrlCollection set => Join(set.Values),
            PropertyBool flag => flag.Value == true ? "Yes" : flag.Value == false ? "No" : string.Empty,
            PropertyInt32 number => number.Value?.ToString() ?? string.Empty,
            PropertyInt64 number => number.Value?.ToString() ?? string.Empty,
            PropertyDouble number => number.Value?.ToString() ?? string.Empty,
            PropertyDateTimeOffset stamp => stamp.Value?.ToString("g") ?? string.Empty,
            PropertyLangStringCollection set => Languages(set.Values, alwaysTagLanguages),
            PropertyConcept concept => ConceptText(concept.Value),
            PropertyConceptCollection set => string.Join("; ", (set.Values ?? []).Where(value => !value.IsEmpty).Select(ConceptText)),
            _ => "(set)"
        };
    }

    /// <summary>
    /// For example, ["a", " ", "b"] becomes "a; b".
    /// </summary>
    private static string Join(IEnumerable<string>? values) => string.Join("; ", (values ?? Array.Empty<string>()).Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// A single language is shown plainly unless tagging is forced.
    /// Otherwise each value is labeled with its language code.
    /// </summary>
    private static string Languages(Dictionary<string, string>? values, bool alwaysTag)
    {
        var pairs = (values ?? new()).Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).ToList();
        // {"en": "Cat", "de": ""} gives "Cat", or "(en) Cat" when tagging is forced. Two languages
        // give "(en) Cat  (de) Katze", with the pairs separated by two spaces.
        if (pairs.Count == 1 && !alwaysTag) return pairs[0].Value;
        return string.Join("  ", pairs.Select(pair => $"({pair.Key}) {pair.Value}"));
    }

    private static string ConceptText(ConceptValue? value)
    {
        if (value is null || value.IsEmpty) return string.Empty;

        var text = value.Text("en");
        if (!value.IsControlled) return $"{text} (typed in)";

        // The source falls back from scheme title to scheme URI to the word "vocabulary".
        var source = value.SchemeTitle ?? value.SchemeUri ?? "vocabulary";
        // The notation appears only when it differs from the text, as in "Label [X1] (Scheme)".
        return value.Notation is not null && value.Notation != text
            ? $"{text} [{value.Notation}] ({source})"
            : $"{text} ({source})";
    }
}
