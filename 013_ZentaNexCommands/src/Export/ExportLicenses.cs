namespace ZentaNex.Commands.Export;

/// <summary>
/// The license identifiers a repository can resolve a license URL to, table-driven where a schema needs a
/// coded value rather than a sentence.
/// </summary>
public static class ExportLicenses
{
    /// <summary>The licenses a repository might assert, which a downstream harvester resolves by URI.</summary>
    public static IReadOnlyList<ExportLicense> All => Licenses;

    /// <summary>
    /// Resolves a license URL to its license, or null when the URL names no license the catalog asserts.
    /// Aliases and host-case variants of the same license compare equal once normalised, so a stored
    /// <c>http://creativecommons.org/licenses/by/4.0</c> resolves as <c>https://creativecommons.org/licenses/by/4.0/</c>.
    /// </summary>
    public static ExportLicense? Lookup(string url)
    {
        var key = Normalize(url);
        if (key is null)
        {
            return null;
        }

        // alias URIs name the same licenses; resolve those to the canonical URI before matching
        if (Aliases.TryGetValue(key, out var canonical))
        {
            // The alias target is itself a full URL, so it is normalised the same way the
            // catalogue keys were before it can match them.
            key = Normalize(canonical);
        }

        // Re-checking null keeps the lookup honest if an alias target ever fails to normalise.
        return key is not null && ByKey.TryGetValue(key, out var license) ? license : null;
    }

    /// <summary>
    /// Lower-cases, strips the scheme, host-case and a leading <c>www.</c>, and drops a trailing slash and any
    /// query or fragment, so two spellings of one license URL collapse to one key. A non-http(s) value has no
    /// key, which is what keeps an SPDX identifier or a display name away from the license lookup.
    /// </summary>
    private static string? Normalize(string? url)
    {
        // IsUrl is what makes the later IndexOf("://") safe; without it the slice would start at
        // index 2 when no scheme is present.
        if (!ExportIdentifiers.IsUrl(url))
        {
            return null;
        }

        var normalized = url!.Trim();
        normalized = normalized[(normalized.IndexOf("://", StringComparison.Ordinal) + 3)..];
        if (normalized.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[4..];
        }

        // Query and fragment are cut before the trailing slash is trimmed, so "by/4.0/?lang=de"
        // still ends as "by/4.0".
        var cut = normalized.IndexOfAny(['?', '#']);
        if (cut >= 0)
        {
            normalized = normalized[..cut];
        }

        normalized = normalized.TrimEnd('/');

        // a Creative Commons record URI names the deed as <licence>/legalcode or <licence>/deed, which is the
        // same licence, so reduce it to the licence page before matching
        foreach (var sub in new[] { "/legalcode", "/deed" })
        {
            // Only the first of "/legalcode" and "/deed" is applied, and anything after it, such
            // as "/deed.de", goes with it: "licenses/by/4.0/deed.de" becomes "licenses/by/4.0".
            var index = normalized.IndexOf(sub, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                normalized = normalized[..index];
                break;
            }
        }

        // The second trim covers the slash left in front of the cut deed segment.
        return normalized.TrimEnd('/').ToLowerInvariant();
    }

    /// <summary>
    /// Each entry's URL must normalise to a distinct key, or building ByKey throws on the duplicate
    /// when the class is first used.
    /// </summary>
    private static readonly List<ExportLicense> Licenses =
    [
        new("https://creativecommons.org/licenses/by/4.0/", "CC-BY-4.0", "Creative Commons Attribution 4.0 International", SpdxId: "CC-BY-4.0"),
        new("https://creativecommons.org/licenses/by-sa/4.0/", "CC-BY-SA-4.0", "Creative Commons Attribution Share Alike 4.0 International", SpdxId: "CC-BY-SA-4.0"),
        new("https://creativecommons.org/licenses/by-nd/4.0/", "CC-BY-ND-4.0", "Creative Commons Attribution No Derivatives 4.0 International", SpdxId: "CC-BY-ND-4.0"),
        new("https://creativecommons.org/licenses/by-nc/4.0/", "CC-BY-NC-4.0", "Creative Commons Attribution Non Commercial 4.0 International", SpdxId: "CC-BY-NC-4.0"),
        new("https://creativecommons.org/licenses/by-nc-sa/4.0/", "CC-BY-NC-SA-4.0", "Creative Commons Attribution Non Commercial Share Alike 4.0 International", SpdxId: "CC-BY-NC-SA-4.0"),
        new("https://creativecommons.org/licenses/by-nc-nd/4.0/", "CC-BY-NC-ND-4.0", "Creative Commons Attribution Non Commercial No Derivatives 4.0 International", SpdxId: "CC-BY-NC-ND-4.0"),
        new("https://creativecommons.org/licenses/by/3.0/", "CC-BY-3.0", "Creative Commons Attribution 3.0 Unported"),
        new("https://creativecommons.org/licenses/by-sa/3.0/", "CC-BY-SA-3.0", "Creative Commons Attribution Share Alike 3.0 Unported"),
        new("https://creativecommons.org/licenses/by-nd/3.0/", "CC-BY-ND-3.0", "Creative Commons Attribution No Derivatives 3.0 Unported"),
        new("https://creativecommons.org/licenses/by-nc/3.0/", "CC-BY-NC-3.0", "Creative Commons Attribution Non Commercial 3.0 Unported"),
        new("https://creativecommons.org/licenses/by-nc-sa/3.0/", "CC-BY-NC-SA-3.0", "Creative Commons Attribution Non Commercial Share Alike 3.0 Unported"),
        new("https://creativecommons.org/licenses/by-nc-nd/3.0/", "CC-BY-NC-ND-3.0", "Creative Commons Attribution Non Commercial No Derivatives 3.0 Unported"),
        new("https://creativecommons.org/publicdomain/zero/1.0/", "CC0-1.0", "Creative Commons Zero v1.0 Universal", SpdxId: "CC0-1.0"),
        new("https://creativecommons.org/publicdomain/mark/1.0/", "CC-PDM-1.0", "Creative Commons Public Domain Mark 1.0 Universal"),
        new("https://opendatacommons.org/licenses/odbl/1-0/", "ODbL-1.0", "Open Data Commons Open Database License v1.0", SpdxId: "ODbL-1.0"),
        new("https://opendatacommons.org/licenses/by/1-0/", "ODC-By-1.0", "Open Data Commons Attribution License v1.0", SpdxId: "ODC-BY-1.0"),
        new("https://opendatacommons.org/licenses/pddl/1-0/", "PDDL-1.0", "Open Data Commons Public Domain Dedication & License 1.0", SpdxId: "PDDL-1.0"),
    ];

    /// <summary>
    /// Alias URIs that name the same licences, keyed by the normalised form of the alias: the
    /// opendefinition.org licence list and the Open Data Commons pages spelled with a dotted version. Each maps
    /// to the canonical URI this catalogue normalises to.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["opendefinition.org/licenses/cc-by"] = "https://creativecommons.org/licenses/by/4.0/",
        ["opendefinition.org/licenses/cc-by-sa"] = "https://creativecommons.org/licenses/by-sa/4.0/",
        ["opendefinition.org/licenses/cc-zero"] = "https://creativecommons.org/publicdomain/zero/1.0/",
        ["opendefinition.org/licenses/odc-odbl"] = "https://opendatacommons.org/licenses/odbl/1-0/",
        ["opendefinition.org/licenses/odc-by"] = "https://opendatacommons.org/licenses/by/1-0/",
        ["opendefinition.org/licenses/odc-pddl"] = "https://opendatacommons.org/licenses/pddl/1-0/",
        ["opendatacommons.org/licenses/odbl/1.0"] = "https://opendatacommons.org/licenses/odbl/1-0/",
        ["opendatacommons.org/licenses/by/1.0"] = "https://opendatacommons.org/licenses/by/1-0/",
        ["opendatacommons.org/licenses/pddl/1.0"] = "https://opendatacommons.org/licenses/pddl/1-0/",
    };

    /// <summary>
    /// Declared after Licenses because static fields initialise in text order; moved above it, this
    /// would read a null list.
    /// </summary>
    private static readonly Dictionary<string, ExportLicense> ByKey =
        Licenses.ToDictionary(license => Normalize(license.Url)!, StringComparer.OrdinalIgnoreCase);
}
