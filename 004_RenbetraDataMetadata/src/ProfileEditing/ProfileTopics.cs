/*
 * Suggests topic names for properties in a given language. English codes ("en", or "en-" followed
 * by more) start from the Standard list, and any other language starts empty. Every non-blank
 * topic already used in the profile for that language is then appended, trimmed, in shape order,
 * skipping case-insensitive duplicates.
 */
namespace Renbetra.Data.Metadata.ProfileEditing;

public static class ProfileTopics
{
    public static IReadOnlyList<string> Standard { get; } =
    [
        "Description",
        "Coverage",
        "People and Organizations",
        "Dates",
        "Identifiers and Versions",
        "Rights",
        "Relations",
        "Format",
        "Audience",
        "Collection Management",
        "Structural",
        "References",
    ];

    public static List<string> Suggest(DcTap profile, string language)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(language);

        List<string> topics = string.Equals(language, "en", StringComparison.OrdinalIgnoreCase)
            || language.StartsWith("en-", StringComparison.OrdinalIgnoreCase)
            ? [.. Standard]
            : [];

        foreach (ProfileShape shape in ProfileShapes.All)
        {
            foreach (DcTapProperty property in profile.GetPropertyList(shape))
            {
                foreach ((string topicLanguage, string topic) in property.Topic)
                {
                    // The key is compared case-insensitively while walking the map rather than
                    // looked up, so an "FR" key still matches "fr" whatever comparer the
                    // dictionary uses.
                    if (string.Equals(topicLanguage, language, StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrWhiteSpace(topic)
                        && !topics.Contains(topic.Trim(), StringComparer.OrdinalIgnoreCase))
                    {
                        topics.Add(topic.Trim());
                    }
                }
            }
        }
        return topics;
    }
}
