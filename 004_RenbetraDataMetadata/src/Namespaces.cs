/*
 * Holds vocabulary namespaces and their prefixes, and converts between a compact "prefix:local"
 * name and a full IRI. NormalizeUrl expands a compact name using caller-supplied prefixes first
 * and then the built-in Prefixes table. CompactUrl goes the other way using only that table. Both
 * return input they cannot map unchanged.
 */
namespace Renbetra.Data.Metadata;

public static class Namespaces
{
    public const string DataDocNamespace = "https://datadocumentation.org/ns/datadoc#";
    public const string DataDocPrefix = "datadoc";

    public const string DcNamespace = "http://purl.org/dc/elements/1.1/";
    public const string DcPrefix = "dc";

    public const string DcTermsNamespace = "http://purl.org/dc/terms/";
    public const string DcTermsPrefix = "dct";

    public const string DcatNamespace = "http://www.w3.org/ns/dcat#";
    public const string DcatPrefix = "dcat";

    public const string DdiNamespace = "http://rdf-vocabulary.ddialliance.org/lifecycle#";
    public const string DdiPrefix = "ddi";

    public const string FoafNamespace = "http://xmlns.com/foaf/0.1/";
    public const string FoafPrefix = "foaf";

    public const string OrganizationNamespace = "http://www.w3.org/ns/org#";
    public const string OrganizationPrefix = "org";

    public const string OwlNamespace = "http://www.w3.org/2002/07/owl#";
    public const string OwlPrefix = "owl";

    public const string RdfsNamespace = "http://www.w3.org/2000/01/rdf-schema#";
    public const string RdfsPrefix = "rdfs";
    
    public const string SchemaOrgNamespace = "https://schema.org/";
    public const string SchemaOrgPrefix = "schema";

    public const string SemapvNamespace = "https://w3id.org/semapv/vocab/";
    public const string SemapvPrefix = "semapv";

    public const string SkosNamespace = "http://www.w3.org/2004/02/skos/core#";
    public const string SkosPrefix = "skos";

    public const string SpdxNamespace = "http://spdx.org/rdf/terms#";
    public const string SpdxPrefix = "spdx";

    public const string XsdNamespace = "http://www.w3.org/2001/XMLSchema#";
    public const string XsdPrefix = "xsd";

    public const string GeoJsonNamespace = "https://purl.org/geojson/vocab#";
    public const string GeoJsonPrefix = "geojson";

    public const string HealthDcatApNamespace = "http://healthdataportal.eu/ns/health#";
    public const string HealthDcatApPrefix = "healthdcatap";

    public const string DcatApNamespace = "http://data.europa.eu/r5r/";
    public const string DcatApPrefix = "dcatap";

    public const string GeoDcatApNamespace = "http://data.europa.eu/930/";
    public const string GeoDcatApPrefix = "geodcatap";

    public const string CoreVocabularyNamespace = "http://data.europa.eu/m8g/";
    public const string CoreVocabularyPrefix = "cv";

    public const string DpvNamespace = "https://w3id.org/dpv#";
    public const string DpvPrefix = "dpv";

    public const string DqvNamespace = "http://www.w3.org/ns/dqv#";
    public const string DqvPrefix = "dqv";

    public const string AdmsNamespace = "http://www.w3.org/ns/adms#";
    public const string AdmsPrefix = "adms";

    /// <summary>
    /// This map repeats the constant pairs above; it is public and mutable, so entries added at
    /// runtime affect both NormalizeUrl and CompactUrl.
    /// </summary>
    public static readonly Dictionary<string, string> Prefixes = new()
    {
        { "healthdcatap", "http://healthdataportal.eu/ns/health#" },
        { "dcatap", "http://data.europa.eu/r5r/" },
        { "geodcatap", "http://data.europa.eu/930/" },
        { "cv", "http://data.europa.eu/m8g/" },
        { "dpv", "https://w3id.org/dpv#" },
        { "dqv", "http://www.w3.org/ns/dqv#" },
        { "adms", "http://www.w3.org/ns/adms#" },
        { "datadoc", "https://datadocumentation.org/ns/datadoc#" },
        { "dc", "http://purl.org/dc/elements/1.1/" },
        { "dct", "http://purl.org/dc/terms/" },
        { "dcat", "http://www.w3.org/ns/dcat#" },
        { "ddi", "http://rdf-vocabulary.ddialliance.org/lifecycle#" },
        { "foaf", "http://xmlns.com/foaf/0.1/" },
        { "org", "http://www.w3.org/ns/org#" },
        { "owl", "http://www.w3.org/2002/07/owl#" },
        { "rdfs", "http://www.w3.org/2000/01/rdf-schema#" },
        { "schema", "https://schema.org/" },
        { "semapv", "https://w3id.org/semapv/vocab/" },
        { "skos", "http://www.w3.org/2004/02/skos/core#" },
        { "spdx", "http://spdx.org/rdf/terms#" },
        { "xsd", "http://www.w3.org/2001/XMLSchema#" },
        { "geojson", "https://purl.org/geojson/vocab#" }
    };

    /// <summary>
    /// Same as the two-argument overload, using only the built-in prefixes.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        return NormalizeUrl(url, additionalPrefixes: null);
    }

    public static string NormalizeUrl(
        string url,
        IReadOnlyDictionary<string, string>? additionalPrefixes)
    {
        // Null, empty and whitespace input comes back unchanged.
        if (string.IsNullOrWhiteSpace(url))
            return url;

        if (url.StartsWith("http://", StringComparison.Ordinal) ||
            url.StartsWith("https://", StringComparison.Ordinal))
            return url;

        int colonIndex = url.IndexOf(':');
        // No colon, or a colon in the first position, means there is no prefix to expand.
        if (colonIndex <= 0)
            return url;

        string prefix = url.Substring(0, colonIndex);
        string localName = url.Substring(colonIndex + 1);

        // Caller-supplied prefixes win over the built-in ones, so mapping "dct" to another
        // namespace overrides the table for that call only.
        if (additionalPrefixes is not null &&
            additionalPrefixes.TryGetValue(prefix, out var additionalNamespace))
            return additionalNamespace + localName;

        if (Prefixes.TryGetValue(prefix, out var namespaceUrl))
        {
            return namespaceUrl + localName;
        }

        // An unknown prefix, as in "foo:bar", is returned unchanged.
        return url;
    }

    public static string CompactUrl(string iri)
    {
        if (string.IsNullOrWhiteSpace(iri))
            return iri;

        string? matchedPrefix = null;
        string? matchedNamespace = null;

        // Every namespace is checked and the longest match wins, so when two namespaces both
        // prefix the IRI, the more specific one is used whatever the dictionary order.
        foreach (var item in Prefixes)
        {
            if (iri.StartsWith(item.Value, StringComparison.Ordinal))
            {
                if (matchedNamespace is null || item.Value.Length > matchedNamespace.Length)
                {
                    matchedPrefix = item.Key;
                    matchedNamespace = item.Value;
                }
            }
        }
        if (matchedPrefix is null || matchedNamespace is null)
            return iri;
        return matchedPrefix + ":" + iri.Substring(matchedNamespace.Length);
    }
}
