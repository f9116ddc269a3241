/*
 * Reads every embedded JSON resource whose name starts with the prefix, once, on the first read of
 * All. Each is parsed by ConceptScheme.FromJson, which also builds its lookup indexes, and is then
 * marked as bundled. The schemes come back in ordinal name order.
 */
using System.Reflection;

namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// The vocabularies shipped inside this library as embedded resources.
/// </summary>
public static class BundledVocabularies
{
    private const string ResourcePrefix = "Renbetra.Data.Metadata.Vocabularies.Bundled.";

    /// <summary>
    /// The default Lazy mode runs LoadAll once, even under concurrent reads; an exception from a
    /// bad file is cached and rethrown on every later read.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ConceptScheme>> Loaded = new(LoadAll);

    public static IReadOnlyList<ConceptScheme> All => Loaded.Value;

    private static IReadOnlyList<ConceptScheme> LoadAll()
    {
        var assembly = typeof(BundledVocabularies).Assembly;
        var schemes = new List<ConceptScheme>();
        // Ordinal sorting keeps the order the same whatever the culture or the manifest's order.
        var names = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                && name.EndsWith(".json", StringComparison.Ordinal))
            .OrderBy(static name => name, StringComparer.Ordinal);
        foreach (var name in names)
        {
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidOperationException($"Embedded vocabulary '{name}' could not be opened.");
            var scheme = ConceptScheme.FromJson(stream);
            // This is set after parsing because IsBundled is ignored by JSON.
            scheme.IsBundled = true;
            schemes.Add(scheme);
        }
        return schemes;
    }
}
