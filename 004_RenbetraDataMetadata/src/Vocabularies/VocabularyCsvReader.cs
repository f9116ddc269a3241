/*
 * Builds a ConceptScheme from CSV text with CsvHelper. The header row is first turned into (field
 * index, lowercased name, language) entries. Each data row is then mapped onto a Concept by those
 * names, and columns with an unrecognised name are ignored. The hierarchy comes only from the
 * broader column's values.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;

namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// Reads flat concept lists: one concept per row, with notation or uri, label, definition,
/// broader and deprecated columns (columns with a [locale=<em>language</em>] suffix
/// are read per language).
/// </summary>
public static class VocabularyCsvReader
{
    /// <summary>
    /// Reads a concept scheme from the reader.
    /// </summary>
    /// <param name="reader">CSV text starting with a header row.</param>
    /// <param name="schemeUri">The scheme the concepts belong to.</param>
    /// <param name="title">The scheme title.</param>
    public static ConceptScheme Read(TextReader reader, string schemeUri, string title)
    {
        if (string.IsNullOrWhiteSpace(schemeUri))
        {
            throw new ArgumentException("A scheme IRI is required.", nameof(schemeUri));
        }

        var scheme = new ConceptScheme
        {
            Uri = schemeUri.Trim(),
            Title = new() { ["en"] = title },
        };

        // With both handlers null, short rows and malformed quoting do not throw; missing values
        // fall through to the empty-value check below.
        var configuration = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = true,
            MissingFieldFound = null,
            BadDataFound = null,
            TrimOptions = TrimOptions.Trim,
        };

        using var csv = new CsvReader(reader, configuration, leaveOpen: false);

        // CsvHelper needs one Read before ReadHeader, which then takes that first row as the
        // header.
        if (!csv.Read())
        {
            throw new InvalidDataException("The CSV file is empty.");
        }

        csv.ReadHeader();
        var headers = csv.HeaderRecord ?? throw new InvalidDataException("The CSV file has no header row.");

        // canonical column -> header field, e.g. "skos:definition [locale=sl]" -> ("definition", "sl")
        var columns = new List<(int Field, string Name, string Language)>();

        for (var index = 0; index < headers.Length; index++)
        {
            var header = headers[index].Trim();
            var name = header;
            var language = "en";

            // E.g. "label [locale=de]" gives ("label", "de"). A header that starts with '[' is
            // kept whole, and bracket text other than locale= is stripped from the name but leaves
            // the language at "en".
            var open = header.IndexOf('[');
            if (open > 0 && header.EndsWith(']'))
            {
                name = header[..open].Trim();
                var attribute = header[(open + 1)..^1].Trim();
                if (attribute.StartsWith("locale=", StringComparison.OrdinalIgnoreCase))
                {
                    language = attribute["locale=".Length..].Trim();
                }
            }

            // Names are lowercased for case-insensitive matching; the language keeps its given
            // case.
            columns.Add((index, name.ToLowerInvariant(), language));
        }

        // Only the exact names "notation" or "uri" satisfy this check; the aliases "code" and
        // "iri" do not.
        if (!columns.Any(column => column.Name is "notation" or "uri"))
        {
            throw new InvalidDataException("The CSV file needs a notation or uri column.");
        }

        while (csv.Read())
        {
            var concept = new Concept();

            // When two columns map to the same field and language, the later column's value wins.
            foreach (var (field, name, language) in columns)
            {
                var value = csv.GetField<string>(field)?.Trim() ?? string.Empty;
                if (value.Length == 0)
                {
                    continue;
                }

                switch (name)
                {
                    case "notation" or "code":
                        concept.Notation = value;
                        break;
                    case "uri" or "iri":
                        concept.Uri = value;
                        break;
                    case "broader" or "parent":
                        concept.Broader = value;
                        break;
                    case "deprecated":
                        // Any value other than "true" in any case or "1" sets Deprecated to false.
                        concept.Deprecated = value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
                        break;
                    case "label" or "preflabel":
                        concept.Label[language] = value;
                        break;
                    case "definition" or "description":
                        concept.Definition[language] = value;
                        break;
                }
            }

            // Rows whose Key is empty are dropped without error.
            if (concept.Key.Length > 0)
            {
                scheme.Concepts.Add(concept);
            }
        }

        if (scheme.Concepts.Count == 0)
        {
            throw new InvalidDataException("The CSV file holds no concepts.");
        }

        scheme.Prepare();
        return scheme;
    }
}
