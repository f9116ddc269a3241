using System.Collections.Concurrent;

namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// The controlled vocabularias known to the service: the bundled ones plus everything administrators
/// imported. Mutations replace schemes wholesale, so readers always see a complete scheme.
/// </summary>
public sealed class VocabularyRegistry
{
    /// <summary>
    /// Keys are normalized IRIs, so "x/" and "x#" address the same scheme as "x".
    /// </summary>
    private readonly ConcurrentDictionary<string, ConceptScheme> schemes = new(StringComparer.Ordinal);

    /// <summary>
    /// Creates a registry seeded with the bundled vocabularias.
    /// </summary>
    public VocabularyRegistry()
    {
        foreach (var scheme in BundledVocabularies.All)
        {
            // Duplicate IRIs among the bundled schemes keep the last one.
            schemes[Normalize(scheme.Uri)] = scheme;
        }
    }

    /// <summary>
    /// Raised after any change of the registry's content.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// All known vocabularias, bundled first.
    /// </summary>
    public IReadOnlyList<ConceptScheme> Schemes =>
        schemes.Values.OrderBy(scheme => scheme.IsBundled ? 0 : 1).ThenBy(scheme => scheme.DisplayTitle("en"), StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The administrator-imported vocabularias.
    /// </summary>
    public IEnumerable<ConceptScheme> Imported => Schemes.Where(scheme => !scheme.IsBundled);

    /// <summary>
    /// Gets the scheme by its stable IRI, or null when it is not known; a version IRI
    /// (adms:versionUri) resolves to the scheme too.
    /// </summary>
    public ConceptScheme? Get(string? uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
        {
            return null;
        }

        var key = Normalize(uri);

        if (schemes.TryGetValue(key, out var scheme))
        {
            return scheme;
        }

        // Version IRIs are not keys; this falls back to a linear scan and returns the first match.
        return schemes.Values.FirstOrDefault(candidate => candidate.VersionUri != null && Normalize(candidate.VersionUri) == key);
    }

    /// <summary>
    /// Gets the schemes among the references, unknown ones left out.
    /// </summary>
    public List<ConceptScheme> GetAll(IEnumerable<string> uris)
    {
        var result = new List<ConceptScheme>();

        foreach (var uri in uris)
        {
            var scheme = Get(uri);
            // Deduplicates by reference, so a stable and a version IRI of one scheme give one
            // entry.
            if (scheme != null && !result.Contains(scheme))
            {
                result.Add(scheme);
            }
        }

        return result;
    }

    /// <summary>
    /// Finds a concept reference: within one known scheme, or any concept when the scheme is unknown.
    /// </summary>
    public Concept? FindConcept(string? schemeUri, string? conceptUri, string? notation)
    {
        var scheme = Get(schemeUri);

        if (scheme != null)
        {
            return scheme.Find(conceptUri, notation);
        }

        // a reference to a vocabulary that is not loaded: accept it when a known scheme holds the concept
        return conceptUri == null ? null : schemes.Values.Select(candidate => candidate.FindByUri(conceptUri)).FirstOrDefault(concept => concept != null);
    }

    /// <summary>
    /// Adds a vocabulary, replacing the one with the same IRI (imports and refreshes).
    /// </summary>
    public void Add(ConceptScheme scheme)
    {
        if (string.IsNullOrWhiteSpace(scheme.Uri))
        {
            throw new ArgumentException("A scheme needs a uri.", nameof(scheme));
        }

        // Prepared before publication so readers never see an unprepared scheme.
        scheme.Prepare();
        schemes[Normalize(scheme.Uri)] = scheme;
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes an imported vocabulary; bundled ones can only be refreshed from the app, not deleted.
    /// </summary>
    public bool Remove(string uri)
    {
        var key = Normalize(uri);

        // Bundled originals cannot be removed; false also covers unknown IRIs.
        if (!schemes.TryGetValue(key, out var scheme) || scheme.IsBundled)
        {
            return false;
        }

        // an imported replacement of a bundled vocabulary reverts to the bundled version
        var bundled = BundledVocabularies.All.FirstOrDefault(candidate => Normalize(candidate.Uri) == key);
        if (bundled != null)
        {
            // Replacing instead of removing keeps the bundled vocabulary available after its
            // override is dropped.
            schemes[key] = bundled;
        }
        else
        {
            schemes.TryRemove(key, out _);
        }

        Changed?.Invoke();
        return true;
    }

    private static string Normalize(string uri) => uri.Trim().TrimEnd('/', '#');
}
