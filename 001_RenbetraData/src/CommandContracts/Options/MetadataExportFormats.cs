/*
 * Maps each metadata-export options type, and each data-dictionary format, to the file extension
 * it writes, the content syntax it declares and its save-dialog filters, by pattern matching on
 * the options' runtime type and then on its version, flavor, profile, format or serialization.
 * Options that match no case fall back to the "xml" extension, an empty syntax and an all-files
 * filter. ReplaceExtension swaps the extension on a path and recognises every multi-dot extension
 * that Extension can return, so switching formats turns "study.ddi25.xml" into
 * "study.datacite.json" instead of "study.ddi25.datacite.json".
 */
using System.IO;
using System.Linq;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The file extension a metadata-export format writes and its file-dialog
/// filters, derived from its options.
/// </summary>
public static class MetadataExportFormats
{
    /// <summary>
    /// Every multi-dot extension that Extension returns; each entry is matched only as a suffix
    /// that follows a dot, so a file named exactly "mets.xml" still counts as "mets" plus "xml".
    /// </summary>
    private static readonly string[] CompoundExtensions =
    {
        "ddi33.xml", "ddi25.xml", "ddi26.xml",
        "schemaorg.jsonld", "croissant.json", "cdif.jsonld",
        "datacite.xml", "datacite.json",
        "dcat.ttl", "dcat.jsonld", "dcat-us.json",
        "healthdcat-ap.ttl", "healthdcat-ap.jsonld",
        "datapackage.json", "oai_dc.xml", "datadoc.json",
        "premis.xml", "mets.xml", "premis.ttl",
    };

    /// <summary>The file extension the format's options write.</summary>
    public static string Extension(MetadataExportOptions options) => options switch
    {
        DdiExportOptions ddi => ddi.DdiVersion switch
        {
            DdiVersion.Ddi25 => "ddi25.xml",
            DdiVersion.Ddi26 => "ddi26.xml",
            _ => "ddi33.xml",
        },
        JsonLdExportOptions jsonLd => jsonLd.Flavor switch
        {
            JsonLdFlavor.Croissant => "croissant.json",
            JsonLdFlavor.Cdif => "cdif.jsonld",
            _ => "schemaorg.jsonld",
        },
        DataCiteExportOptions dataCite => dataCite.Format == DataCiteFormat.Json ? "datacite.json" : "datacite.xml",
        DcatExportOptions dcat => dcat.Profile switch
        {
            DcatProfile.DcatUs => "dcat-us.json",
            DcatProfile.HealthDcatAp => dcat.Format == RdfFormat.Turtle ? "healthdcat-ap.ttl" : "healthdcat-ap.jsonld",
            _ => dcat.Format == RdfFormat.Turtle ? "dcat.ttl" : "dcat.jsonld",
        },
        FrictionlessExportOptions => "datapackage.json",
        OaiDcExportOptions => "oai_dc.xml",
        DataDocExportOptions => "datadoc.json",
        PremisExportOptions premis => premis.Serialization switch
        {
            PremisSerialization.Mets => "mets.xml",
            PremisSerialization.Turtle => "premis.ttl",
            _ => "premis.xml",
        },
        PdfExportOptions => "pdf",
        _ => "xml",
    };

    /// <summary>The file extension a data-dictionary format writes.</summary>
    public static string Extension(DataDictionaryFormat format) => format switch
    {
        DataDictionaryFormat.Pdf => "pdf",
        DataDictionaryFormat.Html => "html",
        DataDictionaryFormat.Excel => "xlsx",
        _ => "csv",
    };

    /// <summary>The content syntax a format declares, or empty when it has none.</summary>
    public static string Syntax(MetadataExportOptions options) => options switch
    {
        DdiExportOptions or OaiDcExportOptions => "xml",
        DataCiteExportOptions dataCite => dataCite.Format == DataCiteFormat.Json ? "json" : "xml",
        DcatExportOptions dcat => dcat.Profile == DcatProfile.DcatUs ? "json" : dcat.Format == RdfFormat.Turtle ? "turtle" : "json",
        JsonLdExportOptions or FrictionlessExportOptions or DataDocExportOptions => "json",
        PremisExportOptions premis => premis.Serialization == PremisSerialization.Turtle ? "turtle" : "xml",
        _ => string.Empty,
    };

    /// <summary>
    /// Replaces a recognised compound or simple extension on a path with the
    /// given one, keeping the directory; empty or whitespace paths pass through.
    /// </summary>
    public static string ReplaceExtension(string path, string extension)
    {
        // Null, empty and whitespace-only paths come back unchanged, so an unset target stays
        // unset instead of becoming a bare ".ext" name.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        // Only the file name is examined, so dots in directory names never count as part of an
        // extension.
        var fileName = System.IO.Path.GetFileName(path);
        var directory = System.IO.Path.GetDirectoryName(path);
        var baseName = fileName;
        // The comparison ignores case, and when several entries match, the longest one wins, so
        // the whole compound suffix is removed.
        var recognised = CompoundExtensions
            .Where(known => fileName.EndsWith("." + known, System.StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(known => known.Length)
            .FirstOrDefault();
        if (recognised != null)
        {
            // Trims the matched extension plus its leading dot, e.g. "study.DDI25.xml" matches
            // "ddi25.xml" (9 characters), so 10 characters are dropped and "study" remains.
            baseName = fileName[..^(recognised.Length + 1)];
        }
        else if (System.IO.Path.GetExtension(fileName).Length > 0)
        {
            // With no known compound suffix, only the last extension is dropped, e.g.
            // "notes.v2.txt" becomes "notes.v2"; a name with no dot keeps its whole name, so
            // "study" becomes "study.pdf".
            baseName = System.IO.Path.GetFileNameWithoutExtension(fileName);
        }

        var named = baseName + "." + extension;
        // A bare file name has no directory part and is returned as is; otherwise Path.Combine
        // rejoins the new name to the original directory.
        return string.IsNullOrEmpty(directory) ? named : System.IO.Path.Combine(directory, named);
    }

    /// <summary>The save-dialog filters for a format's options.</summary>
    public static (string Name, string[] Extensions)[] FileFilters(MetadataExportOptions options) => options switch
    {
        JsonLdExportOptions => new[] { (Name: "JSON-LD Files", Extensions: new[] { "*.jsonld", "*.json" }) },
        DataCiteExportOptions dataCite => dataCite.Format == DataCiteFormat.Json
            ? new[] { (Name: "JSON Files", Extensions: new[] { "*.json" }) }
            : new[] { (Name: "XML Files", Extensions: new[] { "*.xml" }) },
        DcatExportOptions dcat => dcat.Profile == DcatProfile.DcatUs
            ? new[] { (Name: "JSON Files", Extensions: new[] { "*.json" }) }
            : dcat.Format == RdfFormat.Turtle
                ? new[] { (Name: "Turtle Files", Extensions: new[] { "*.ttl" }) }
                : new[] { (Name: "JSON-LD Files", Extensions: new[] { "*.jsonld", "*.json" }) },
        FrictionlessExportOptions or DataDocExportOptions => new[] { (Name: "JSON Files", Extensions: new[] { "*.json" }) },
        OaiDcExportOptions or DdiExportOptions => new[] { (Name: "XML Files", Extensions: new[] { "*.xml" }) },
        PremisExportOptions premis => premis.Serialization == PremisSerialization.Turtle
            ? new[] { (Name: "Turtle Files", Extensions: new[] { "*.ttl" }) }
            : new[] { (Name: "XML Files", Extensions: new[] { "*.xml" }) },
        PdfExportOptions => new[] { (Name: "PDF Files", Extensions: new[] { "*.pdf" }) },
        _ => new[] { (Name: "All files", Extensions: new[] { "*.*" }) },
    };

    /// <summary>The save-dialog filters for a data-dictionary format.</summary>
    public static (string Name, string[] Extensions)[] FileFilters(DataDictionaryFormat format) => format switch
    {
        DataDictionaryFormat.Pdf => new[] { (Name: "PDF Files", Extensions: new[] { "*.pdf" }) },
        DataDictionaryFormat.Html => new[] { (Name: "HTML Files", Extensions: new[] { "*.html", "*.htm" }) },
        DataDictionaryFormat.Excel => new[] { (Name: "Excel Files", Extensions: new[] { "*.xlsx" }) },
        _ => new[] { (Name: "CSV Files", Extensions: new[] { "*.csv" }) },
    };
}
