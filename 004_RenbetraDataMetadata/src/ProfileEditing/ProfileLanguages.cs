/*
 * Works out which languages a profile's text uses, and lets callers count or delete text by
 * language. Every method reads the same maps from TextMaps: the profile label plus the label,
 * topic, description and note of each property in every shape. Resolve builds an ordered list
 * through a fixed fallback chain, so callers always get at least one language.
 */
namespace Renbetra.Data.Metadata.ProfileEditing;

public static class ProfileLanguages
{
    public static List<string> Resolve(DcTap profile, IReadOnlyList<string> defaults)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(defaults);

        // Precedence runs as follows: declared languages first; if there are none, the defaults
        // that have text; then any other language with text, sorted case-insensitively; then all
        // defaults; finally "en". For example, no declared languages, defaults [en, fr] and text
        // in en and de give [en, de].
        List<string> languages = Distinct(profile.Languages);
        HashSet<string> present = Present(profile);
        if (languages.Count == 0)
        {
            languages = Distinct(defaults.Where(present.Contains));
        }
        foreach (string language in present.Order(StringComparer.OrdinalIgnoreCase))
        {
            if (!languages.Contains(language, StringComparer.OrdinalIgnoreCase))
            {
                languages.Add(language);
            }
        }
        if (languages.Count == 0)
        {
            languages = Distinct(defaults);
        }
        if (languages.Count == 0)
        {
            languages.Add("en");
        }
        return languages;
    }

    /// <summary>
    /// A language counts only when both its key and its text are non-blank, so an empty entry left
    /// after editing does not keep a language listed.
    /// </summary>
    public static HashSet<string> Present(DcTap profile)
    {
        HashSet<string> languages = new(StringComparer.OrdinalIgnoreCase);
        foreach (Dictionary<string, string> values in TextMaps(profile))
        {
            foreach ((string language, string value) in values)
            {
                if (!string.IsNullOrWhiteSpace(language) && !string.IsNullOrWhiteSpace(value))
                {
                    languages.Add(language);
                }
            }
        }
        return languages;
    }

    public static int TextCount(DcTap profile, string language)
        => TextMaps(profile).Count(values => values.TryGetValue(language, out string? value)
            && !string.IsNullOrWhiteSpace(value));

    public static void RemoveText(DcTap profile, string language)
    {
        foreach (Dictionary<string, string> values in TextMaps(profile))
        {
            // Matching keys are copied to a list first, because removing entries from a dictionary
            // while enumerating its keys throws.
            foreach (string key in values.Keys
                .Where(key => string.Equals(key, language, StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                values.Remove(key);
            }
        }
    }

    private static List<string> Distinct(IEnumerable<string> languages)
        => languages.Where(language => !string.IsNullOrWhiteSpace(language))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private static IEnumerable<Dictionary<string, string>> TextMaps(DcTap profile)
    {
        yield return profile.Label;
        foreach (ProfileShape shape in ProfileShapes.All)
        {
            foreach (DcTapProperty property in profile.GetPropertyList(shape))
            {
                yield return property.PropertyLabel;
                yield return property.Topic;
                yield return property.Description;
                yield return property.Note;
            }
        }
    }
}
