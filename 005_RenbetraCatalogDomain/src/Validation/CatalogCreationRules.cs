namespace Renbetra.Catalog.Domain.Validation;

/// <summary>
/// Rules enforced when the catalog platform creates scoped data. This class
/// defines the syntax used to name durable platform scopes.
/// </summary>
public static class CatalogCreationRules
{
    /// <summary>Application slugs and team codes use ASCII letters and digits.</summary>
    public const string AlphanumericPattern = "^[A-Za-z0-9]+$";

    /// <summary>Maximum length of an application slug.</summary>
    public const int MaximumSlugLength = 32;

    /// <summary>Minimum number of letters or numbers accepted by a site.</summary>
    public const int MinimumUsernameLength = 3;

    /// <summary>Maximum number of letters or numbers accepted by a site.</summary>
    public const int MaximumUsernameLength = 32;

    /// <summary>
    /// Produces a best-effort lower-case slug for display to a user creating an
    /// application. They remain free to submit any slug matching
    /// <see cref="AlphanumericPattern"/>.
    /// </summary>
    public static string SuggestSlug(string name)
        => new((name ?? string.Empty)
            .ToLowerInvariant()
            .Where(char.IsAsciiLetterOrDigit)
            .ToArray());
}
