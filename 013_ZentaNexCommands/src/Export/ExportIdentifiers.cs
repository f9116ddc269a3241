using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Identifiers as the exports write them: URLs, DOIs, the dataset's IRI and the base the IRIs of its
/// other nodes are minted from.
/// </summary>
public static partial class ExportIdentifiers
{
    private const string UuidScheme = "urn:uuid:";

    /// <summary>True for an absolute http or https URL, surrounding whitespace aside.</summary>
    public static bool IsUrl(string? value) =>
        !string.IsNullOrWhiteSpace(value)
        && Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// The DOI in a value, without resolver or <c>doi:</c> prefix ("https://doi.org/10.1234/x" gives
    /// "10.1234/x"); null when the value holds no DOI.
    /// </summary>
    public static string? ToBareDoi(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        Match match = DoiPattern().Match(value.Trim());
        return match.Success ? Uri.UnescapeDataString(match.Groups["doi"].Value) : null;
    }

    /// <summary>
    /// The dataset's IRI: its DOI resolver URL, else its own URL, else the URN of its identifier.
    /// </summary>
    public static string DatasetIri(string? doi, string? datasetUrl, Guid datasetId) =>
        doi is not null ? "https://doi.org/" + doi
        : datasetUrl ?? UuidScheme + datasetId.ToString("D");

    /// <summary>
    /// The base every minted IRI of a document hangs off: the dataset's URL, else the URN of its
    /// identifier, so the same dataset mints the same IRIs from one export to the next.
    /// </summary>
    public static string MintBase(string? datasetUrl, Guid datasetId) =>
        datasetUrl ?? UuidScheme + datasetId.ToString("D");

    /// <summary>
    /// A name as a fragment of a base IRI; a base that already has a fragment gets the name appended
    /// to that fragment, since an IRI holds one fragment only.
    /// </summary>
    public static string Fragment(string baseIri, string name) =>
        baseIri.Contains('#') ? baseIri + "-" + name : baseIri + "#" + name;

    /// <summary>A relative path with each segment percent-encoded, the slashes kept.</summary>
    public static string EscapePath(string path) =>
        string.Join('/', path.Replace('\\', '/').Split('/').Select(Uri.EscapeDataString));

    /// <summary>
    /// A lower-case name of letters, digits and single hyphens made from a text, accents dropped
    /// ("Labour Force Survey 2024" gives "labour-force-survey-2024"); the fallback where nothing is left.
    /// </summary>
    public static string ToSlug(string? text, string fallback)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return fallback;
        }

        var slug = new StringBuilder();
        foreach (char c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            if (char.IsAsciiLetterOrDigit(c))
            {
                slug.Append(char.ToLowerInvariant(c));
            }
            else if (slug.Length > 0 && slug[^1] != '-')
            {
                slug.Append('-');
            }
        }

        string result = slug.ToString().Trim('-');
        return result.Length == 0 ? fallback : result;
    }

    [GeneratedRegex(@"^(?:(?:https?://)?(?:dx\.)?doi\.org/|doi:\s*)?(?<doi>10\.\d{4,9}/\S+)$", RegexOptions.IgnoreCase)]
    private static partial Regex DoiPattern();
}
