/*
 * Checks a DcTap profile and returns a flat list of issues. Each issue points at a shape, a
 * property index and a field, and may name a language. Find checks the slug and the profile label,
 * then walks every shape in ProfileShapes.All order and hands each property to FindPropertyIssues,
 * which appends to the same list. The first entry of the language list is the primary language:
 * gaps in it are Blocking, and gaps in the other languages are only Warning. LanguageName turns a
 * language code into the English name used in the messages.
 */
using System.Globalization;

namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>
/// Shape is None and PropertyIndex is -1 when the issue is about the profile itself rather than one
/// property.
/// </summary>
public sealed record ProfileIssue(
    ProfileShape Shape,
    int PropertyIndex,
    ProfileIssueField Field,
    string? Language,
    ProfileIssueSeverity Severity,
    string Message
);

public static class ProfileIssues
{
    public static IReadOnlyList<ProfileIssue> Find(DcTap profile, IReadOnlyList<string> languages)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(languages);

        List<ProfileIssue> issues = [];
        // With an empty language list the primary language falls back to "en", and Skip(1) in
        // FindPropertyIssues then yields no further languages.
        string primary = languages.Count > 0 ? languages[0] : "en";

        if (string.IsNullOrWhiteSpace(profile.Slug))
        {
            issues.Add(new(ProfileShape.None, -1, ProfileIssueField.Slug, null,
                ProfileIssueSeverity.Blocking, "Enter a slug."));
        }
        else if (!ProfileSlugs.IsValid(profile.Slug))
        {
            issues.Add(new(ProfileShape.None, -1, ProfileIssueField.Slug, null,
                ProfileIssueSeverity.Blocking,
                "The slug can contain only letters and digits."));
        }

        if (!HasText(profile.Label, primary))
        {
            issues.Add(new(ProfileShape.None, -1, ProfileIssueField.ProfileLabel, primary,
                ProfileIssueSeverity.Blocking,
                $"Enter the profile name in {LanguageName(primary)}."));
        }

        foreach (ProfileShape shape in ProfileShapes.All)
        {
            List<DcTapProperty> properties = profile.GetPropertyList(shape);
            // A fresh set for each shape, so one property may appear in two different shapes. Ids
            // are compared case-insensitively.
            HashSet<string> ids = new(StringComparer.OrdinalIgnoreCase);

            for (int index = 0; index < properties.Count; index++)
            {
                FindPropertyIssues(
                    issues, shape, index, properties[index], ids, languages, primary);
            }
        }
        return issues;
    }

    private static void FindPropertyIssues(
        List<ProfileIssue> issues,
        ProfileShape shape,
        int index,
        DcTapProperty property,
        HashSet<string> seen,
        IReadOnlyList<string> languages,
        string primary)
    {
        if (string.IsNullOrWhiteSpace(property.PropertyId))
        {
            issues.Add(new(shape, index, ProfileIssueField.PropertyId, null,
                ProfileIssueSeverity.Blocking, "Enter a property IRI."));
        }
        else
        {
            string id = Namespaces.NormalizeUrl(property.PropertyId.Trim());
            // Rejects an id with no colon or a leading colon, one that does not parse as an
            // absolute URI, or one containing whitespace. Only ids that pass are recorded for the
            // duplicate check.
            if (id.IndexOf(':') <= 0
                || !Uri.TryCreate(id, UriKind.Absolute, out _)
                || id.Any(char.IsWhiteSpace))
            {
                issues.Add(new(shape, index, ProfileIssueField.PropertyId, null,
                    ProfileIssueSeverity.Blocking,
                    "Use a full IRI, or a registered prefix such as dct:."));
            }
            else if (!seen.Add(id))
            {
                issues.Add(new(shape, index, ProfileIssueField.PropertyId, null,
                    ProfileIssueSeverity.Blocking,
                    $"This property is already in the {ProfileShapes.Label(shape)} shape."));
            }
        }

        if (!HasText(property.PropertyLabel, primary))
        {
            issues.Add(new(shape, index, ProfileIssueField.PropertyLabel, primary,
                ProfileIssueSeverity.Blocking, $"Missing {LanguageName(primary)} label"));
        }
        foreach (string language in languages.Skip(1))
        {
            if (!HasText(property.PropertyLabel, language))
            {
                issues.Add(new(shape, index, ProfileIssueField.PropertyLabel, language,
                    ProfileIssueSeverity.Warning, $"Missing {LanguageName(language)} label"));
            }
        }
        if (ProfileValueTypes.Classify(property) == ProfileValueType.PickList
            && property.PicklistValues.Count == 0)
        {
            issues.Add(new(shape, index, ProfileIssueField.PicklistValues, null,
                ProfileIssueSeverity.Blocking, "Add at least one pick list value."));
        }
    }

    /// <summary>
    /// False when the language key is absent or its text is blank. The lookup uses the dictionary's
    /// own key comparer.
    /// </summary>
    private static bool HasText(Dictionary<string, string> values, string language)
        => values.TryGetValue(language, out string? value)
            && !string.IsNullOrWhiteSpace(value);

    public static string LanguageName(string code)
    {
        try
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(code);
            // Falls back to the raw code when the runtime gives no name or a placeholder starting
            // with "Unknown". A code it cannot resolve at all lands in the catch and also returns
            // itself.
            return string.IsNullOrEmpty(culture.EnglishName)
                || culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal)
                ? code
                : culture.EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }
}
