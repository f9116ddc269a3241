using System.Security.Cryptography;
using System.Text;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata.Vocabularies;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Loads reference vocabularies imported by the user from RDF/XML SKOS, vocabulary JSON, or
/// CSV files, and registers them. Imports are stored as JSON documents in the per-user data folder.
/// </summary>
public sealed class VocabularyLibraryService
{
    private static readonly string[] RdfExtensions = { ".rdf", ".xml", ".skos", ".owl" };
    private static readonly string[] CsvExtensions = { ".csv", ".tsv" };

    private readonly string directory;
    private readonly IDatasetsLicenseContext? license;
    private readonly Dictionary<string, string> filesByUri = new(StringComparer.Ordinal);

    /// <summary>Loads the library from the default per-user folder.</summary>
    public VocabularyLibraryService(IDatasetsLicenseContext license) : this(
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Renbetra", "Datasets", "vocabularies"), license)
    {
    }

    /// <summary>Loads the library from an explicit folder.</summary>
    public VocabularyLibraryService(string directory, IDatasetsLicenseContext? license = null)
    {
        this.directory = directory;
        this.license = license;
        Registry = new VocabularyRegistry();
        LoadImported();
    }

    /// <summary>
    /// Whether imported vocabularies may be added, changed, or removed.
    /// </summary>
    public bool CanCustomize
    {
        get
        {
            var current = license?.Current;
            // With no license context, or no current license, customization is allowed; only a
            // loaded license whose edition lacks the feature blocks it.
            return current is null || DatasetsEditionFeatures.CanCustomizeProfilesAndVocabularies(current.Edition);
        }
    }

    /// <summary>The combined registry of compiled-in and imported vocabularies.</summary>
    public VocabularyRegistry Registry { get; }

    /// <summary>File name filters for the import dialog.</summary>
    public static (string Name, string[] Extensions)[] ImportFilters =>
        new[]
        {
            ("Vocabulary files", new[] { "*.rdf", "*.xml", "*.skos", "*.json", "*.csv", "*.tsv" }),
            ("SKOS RDF/XML", new[] { "*.rdf", "*.xml", "*.skos" }),
            ("Vocabulary JSON", new[] { "*.json" }),
            ("CSV", new[] { "*.csv", "*.tsv" }),
            ("All files", new[] { "*.*" }),
        };

    /// <summary>Whether a file needs the scheme IRI entered by the user (CSV has no IRI of its own).</summary>
    public static bool NeedsSchemeDetails(string path) =>
        ((ReadOnlySpan<string>)CsvExtensions).Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Imports a vocabulary file and registers it. Accepts SKOS RDF/XML documents,
    /// <see cref="ConceptScheme.ToJson"/> documents, and CSV files. CSV files
    /// and SKOS files without a title need <paramref name="schemeUri"/> and <paramref name="title"/>.
    /// </summary>
    public ConceptScheme Import(string path, string? schemeUri, string? title)
    {
        if (!CanCustomize)
        {
            throw new InvalidOperationException("Importing a vocabulary needs the Enterprise edition.");
        }

        var scheme = Read(path, schemeUri, title);
        if (string.IsNullOrWhiteSpace(scheme.Source))
        {
            scheme.Source = Path.GetFileName(path);
        }

        if (string.IsNullOrWhiteSpace(scheme.Retrieved))
        {
            scheme.Retrieved = DateTime.UtcNow.ToString("yyyy-MM-dd");
        }

        Directory.CreateDirectory(directory);
        // The file is written before the scheme is registered, so a failed write leaves the
        // registry unchanged.
        var targetPath = Path.Combine(directory, FileNameFor(scheme.Uri));
        File.WriteAllText(targetPath, scheme.ToJson());
        filesByUri[Normalize(scheme.Uri)] = targetPath;
        Registry.Add(scheme);
        return scheme;
    }

    /// <summary>Removes an imported vocabulary; bundled vocabularies cannot be removed.</summary>
    public bool Remove(ConceptScheme scheme)
    {
        if (scheme.IsBundled || !CanCustomize)
        {
            return false;
        }

        var normalized = Normalize(scheme.Uri);
        // Only the entry is dropped if the backing file has already vanished; the registry removal
        // still runs.
        if (filesByUri.Remove(normalized, out var path) && File.Exists(path))
        {
            File.Delete(path);
        }

        return Registry.Remove(scheme.Uri);
    }

    /// <summary>The file backing an imported vocabulary, if it was imported from disk.</summary>
    public string? GetFilePath(ConceptScheme scheme) =>
        filesByUri.TryGetValue(Normalize(scheme.Uri), out var path) ? path : null;

    /// <summary>
    /// Parses a vocabulary file without registering it. The reader is chosen by extension, and
    /// <paramref name="schemeUri"/>/<paramref name="title"/> fill in what the file omits.
    /// </summary>
    public static ConceptScheme Read(string path, string? schemeUri, string? title)
    {
        var extension = Path.GetExtension(path);
        if (((ReadOnlySpan<string>)CsvExtensions).Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(schemeUri))
            {
                throw new InvalidDataException("A CSV vocabulary needs a scheme IRI.");
            }

            using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return VocabularyCsvReader.Read(reader, schemeUri,
                string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(path) : title);
        }

        if (((ReadOnlySpan<string>)RdfExtensions).Contains(extension, StringComparer.OrdinalIgnoreCase))
        {
            using var stream = File.OpenRead(path);
            // A blank IRI becomes null so the reader uses the IRI from the document.
            var scheme = SkosRdfXmlReader.Read(stream, string.IsNullOrWhiteSpace(schemeUri) ? null : schemeUri);
            if (!string.IsNullOrWhiteSpace(title))
            {
                scheme.Title["en"] = title;
            }

            return scheme;
        }

        if (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase))
        {
            using var stream = File.OpenRead(path);
            return ConceptScheme.FromJson(stream);
        }

        throw new InvalidDataException(
            $"Unsupported vocabulary file type '{extension}'. Use SKOS RDF/XML, vocabulary JSON, or CSV.");
    }

    private void LoadImported()
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        // Files load in ordinal name order so the registry is filled the same way on every start
        // whatever order the file system returns.
        foreach (var path in Directory.EnumerateFiles(directory, "*.json")
                                      .OrderBy(name => name, StringComparer.Ordinal))
        {
            try
            {
                using var stream = File.OpenRead(path);
                var scheme = ConceptScheme.FromJson(stream);
                // When two files normalize to the same IRI, the later one in name order wins the
                // dictionary entry.
                filesByUri[Normalize(scheme.Uri)] = path;
                Registry.Add(scheme);
            }
            catch (Exception exception)
            {
                // A corrupt or unreadable file is logged and skipped so one bad import cannot stop
                // the library from loading.
                Log.Warning(exception, "Could not read the imported vocabulary {FileName}; skipping it", path);
            }
        }
    }

    private static string FileNameFor(string uri)
    {
        var normalized = Normalize(uri);
        // The key is the first 16 hex characters of a SHA-256 of the normalized IRI, so
        // re-importing the same scheme overwrites its file while different schemes sharing a last
        // segment get distinct names.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)))[..16].ToLowerInvariant();
        var stem = normalized.Split('/', '#', ':').Where(part => part.Length > 0).LastOrDefault() ?? "vocabulary";
        var builder = new StringBuilder();
        foreach (var c in stem.ToLowerInvariant())
        {
            // Every character other than an ASCII letter or digit becomes '-', so the stem can
            // never hold a path separator or a character that is invalid in file names.
            builder.Append(char.IsAsciiLetterOrDigit(c) ? c : '-');
        }

        return $"{builder.ToString().Trim('-')}-{hash}.json";
    }

    private static string Normalize(string uri) => uri.Trim().TrimEnd('/', '#');
}
