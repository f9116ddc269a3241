/*
 * Makes and checks profile slugs, which may hold only ASCII letters and digits. FromName drops
 * every other character from a name and uses "profile" if nothing is left. Unique then appends a
 * number until the slug is free, so "My Profile!" becomes "MyProfile".
 */
using System.Globalization;

namespace Renbetra.Data.Metadata.ProfileEditing;

public static class ProfileSlugs
{
    public static bool IsValid(string? slug)
        => !string.IsNullOrEmpty(slug) && slug.All(char.IsAsciiLetterOrDigit);

    public static string FromName(string? name, IEnumerable<string?> taken)
    {
        ArgumentNullException.ThrowIfNull(taken);

        System.Text.StringBuilder slug = new();
        foreach (char character in name ?? string.Empty)
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                slug.Append(character);
            }
        }
        return Unique(slug.Length > 0 ? slug.ToString() : "profile", taken);
    }

    public static string Unique(string stem, IEnumerable<string?> taken)
    {
        ArgumentException.ThrowIfNullOrEmpty(stem);
        ArgumentNullException.ThrowIfNull(taken);

        // Null and empty slugs are ignored and matching is case-insensitive. With profile and
        // Profile2 taken, the stem profile yields profile3.
        HashSet<string> used = new(taken.Where(slug => !string.IsNullOrEmpty(slug))!,
            StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(stem))
        {
            return stem;
        }
        for (int number = 2; ; number++)
        {
            string candidate = stem + number.ToString(CultureInfo.InvariantCulture);
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
    }
}
