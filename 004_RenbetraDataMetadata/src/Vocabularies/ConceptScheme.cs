using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// A uri-identified set of concepts in one or more languages, the shape the
/// controlled vocabularies use.
/// </summary>
public sealed class ConceptScheme
{
    private Dictionary<string, Concept>? conceptsByUri;

    private Dictionary<string, Concept>? conceptsByNotation;

    public string Uri { get; set; } = string.Empty;

    /// <summary>
    /// The version-specific uri, for a vocabulary that has one.
    /// </summary>
    public string? VersionUri { get; set; }

    /// <summary>
    /// The scheme's URN, where it has one.
    /// </summary>
    public string? Urn { get; set; }

    public string? Notation { get; set; }

    public string? Version { get; set; }

    public Dictionary<string, string> Title { get; set; } = [];

    public Dictionary<string, string> Description { get; set; } = [];

    public string? Publisher { get; set; }

    public string? Homepage { get; set; }

    public string? LicenseName { get; set; }

    public string? LicenseUrl { get; set; }

    public string? Attribution { get; set; }

    /// <summary>
    /// Where the concepts came from, a URL or a short citation.
    /// </summary>
    public string? Source { get; set; }

    public string? Retrieved { get; set; }

    public List<Concept> Concepts { get; set; } = [];

    /// <summary>
    /// Whether the scheme ships inside this library rather than being added by
    /// the caller. Recorded on load, not in the file.
    /// </summary>
    [JsonIgnore]
    public bool IsBundled { get; set; }

    /// <summary>
    /// Every language some concept has a label in, in the order they are first
    /// seen. Not every scheme has an English label on every concept.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> Languages
    {
        get
        {
            var languages = new List<string>();
            foreach (var concept in Concepts)
            {
                foreach (var language in concept.Label.Keys)
                {
                    if (!languages.Contains(language))
                    {
                        languages.Add(language);
                    }
                }
            }
            return languages;
        }
    }

    public string DisplayTitle(string language)
        => LanguageText.Select(Title, language) ?? Notation ?? Uri;

    public string? DisplayDescription(string language)
        => LanguageText.Select(Description, language);

    /// <summary>
    /// Builds the uri and notation indexes and each concept's <see cref="Concept.Depth"/>.
    /// Call it after building a scheme's concept list in code; <see cref="FromJson(System.IO.Stream)"/>
    /// calls it itself.
    /// </summary>
    public void Prepare()
    {
        // Both indexes compare ordinally, so a lookup must match case exactly.
        var byUri = new Dictionary<string, Concept>(StringComparer.Ordinal);
        var byNotation = new Dictionary<string, Concept>(StringComparer.Ordinal);
        foreach (var concept in Concepts)
        {
            if (!string.IsNullOrWhiteSpace(concept.Uri))
            {
                // TryAdd keeps the first concept when a uri or notation repeats; later duplicates
                // are never found by lookup.
                byUri.TryAdd(concept.Uri, concept);
            }
            if (!string.IsNullOrWhiteSpace(concept.Notation))
            {
                byNotation.TryAdd(concept.Notation, concept);
            }
        }
        // The indexes are assigned before depths are computed because FindParent reads them and
        // would otherwise call Prepare again.
        conceptsByUri = byUri;
        conceptsByNotation = byNotation;

        foreach (var concept in Concepts)
        {
            var depth = 0;
            var parent = FindParent(concept);
            var seen = new HashSet<Concept>();
            // The seen set stops a cycle such as A broader B, B broader A, and the cap of 32
            // bounds the walk; a concept in a two-concept cycle gets depth 2 before the repeat is
            // caught.
            while (parent is not null && depth < 32 && seen.Add(parent))
            {
                depth++;
                parent = FindParent(parent);
            }
            concept.Depth = depth;
        }
    }

    public Concept? FindByUri(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }
        EnsurePrepared();
        // EnsurePrepared guarantees both indexes are set, so the null-forgiving access cannot
        // fail.
        return conceptsByUri!.TryGetValue(uri, out var concept) ? concept : null;
    }

    public Concept? FindByNotation(string notation)
    {
        if (string.IsNullOrWhiteSpace(notation))
        {
            return null;
        }
        EnsurePrepared();
        return conceptsByNotation!.TryGetValue(notation, out var concept) ? concept : null;
    }

    /// <summary>
    /// The concept a selection stands for, by its uri where the DDI holds one
    /// and its notation otherwise.
    /// </summary>
    public Concept? Find(string? uri, string? notation)
        => FindByUri(uri!) ?? FindByNotation(notation!);

    public Concept? FindParent(Concept concept)
    {
        if (string.IsNullOrWhiteSpace(concept.Broader))
        {
            return null;
        }
        EnsurePrepared();
        // Broader is tried as a uri first, then as a notation, matching how Broader is recorded.
        var parent = conceptsByUri!.TryGetValue(concept.Broader, out var byUri)
            ? byUri
            : conceptsByNotation!.TryGetValue(concept.Broader, out var byNotation)
                ? byNotation
                : null;
        // A concept naming itself as broader is treated as having no parent, so it sits at depth
        // 0.
        return ReferenceEquals(parent, concept) ? null : parent;
    }

    /// <summary>
    /// The concepts matching a filter, in scheme order. An empty filter matches
    /// every concept not deprecated.
    /// </summary>
    public IEnumerable<Concept> Search(string query, string language, bool includeDeprecated = false)
    {
        // A null or all-whitespace query becomes empty and matches everything, subject to the
        // deprecated filter.
        var trimmed = query?.Trim() ?? string.Empty;
        foreach (var concept in Concepts)
        {
            // Deprecated concepts are skipped before matching, even for an empty query.
            if (!includeDeprecated && concept.Deprecated)
            {
                continue;
            }
            if (trimmed.Length == 0 || concept.Matches(trimmed, language))
            {
                yield return concept;
            }
        }
    }

    /// <summary>
    /// Case-insensitive names let files written in any casing load, while writing always uses
    /// camelCase and omits null properties.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public static ConceptScheme FromJson(Stream stream)
    {
        var scheme = JsonSerializer.Deserialize<ConceptScheme>(stream, JsonOptions)
            ?? throw new InvalidDataException("The vocabulary file is empty.");
        // A scheme without a uri is rejected, since it is what identifies the scheme.
        if (string.IsNullOrWhiteSpace(scheme.Uri))
        {
            throw new InvalidDataException("The vocabulary file has no scheme uri.");
        }
        scheme.Prepare();
        return scheme;
    }

    public static ConceptScheme FromJson(string json)
    {
        // The string is encoded as UTF-8 so the same stream path and checks apply.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(json));
        return FromJson(stream);
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Prepare runs lazily on the first lookup if the scheme was built in code; after Concepts
    /// changes, Prepare must be called again or lookups use the stale indexes.
    /// </summary>
    private void EnsurePrepared()
    {
        if (conceptsByUri is null || conceptsByNotation is null)
        {
            Prepare();
        }
    }
}
