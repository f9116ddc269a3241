namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// Reading one string from a map of them held per language.
/// <br />
/// <br />
/// <see cref="Renbetra.Data.Metadata.Vocabularies"/> keeps every label and
/// definition as a language-keyed dictionary, so showing one for a language
/// the values have never heard of still shows something.
/// </summary>
public static class LanguageText
{
    /// <summary>
    /// The value for a language, else the same language's piece once any
    /// region is stripped (<c>en-US</c> falls back onto <c>en</c>), then
    /// English, then whatever there is, so a scheme without an English value
    /// still labels its concepts. Blank values do not count: a value that is
    /// empty or whitespace is treated as absent.
    /// </summary>
    public static string? Select(IReadOnlyDictionary<string, string>? values, string language)
    {
        // No values at all gives null so callers can apply their own fallback, such as notation or
        // uri.
        if (values is null || values.Count == 0)
        {
            return null;
        }
        if (values.TryGetValue(language, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            return value;
        }
        // Only the part before the first dash is tried, so "zh-Hant-TW" falls back to "zh"; a
        // leading dash (dash at 0) skips this step.
        var dash = language.IndexOf('-');
        if (dash > 0 && values.TryGetValue(language[..dash], out var withoutRegion)
            && !string.IsNullOrWhiteSpace(withoutRegion))
        {
            return withoutRegion;
        }
        // Language keys are looked up with the dictionary's own comparer, so "EN" matches "en"
        // only if the caller's dictionary ignores case.
        if (values.TryGetValue("en", out var english) && !string.IsNullOrWhiteSpace(english))
        {
            return english;
        }
        // The last resort is the first non-blank value in dictionary enumeration order, which for
        // Dictionary is not guaranteed to be insertion order; all blank gives null.
        return values.Values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value));
    }
}
