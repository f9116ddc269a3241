using Renbetra.Catalog.Domain;

namespace ZentaNex.Commands.Export;

/// <summary>
/// What a file is, by its extension: its media type, its format's name, and the type names the
/// metadata vocabularies give a column of a data type.
/// </summary>
public static class ExportMediaTypes
{
    /// <summary>Extension, media type, format name and the EU file-type code, where each exists.</summary>
    private static readonly Dictionary<string, (string? MediaType, string Label, string? EuCode)> ByExtension =
        new(StringComparer.OrdinalIgnoreCase)
        {
            [".csv"] = ("text/csv", "CSV", "CSV"),
            [".tsv"] = ("text/tab-separated-values", "TSV", "TSV"),
            [".tab"] = ("text/tab-separated-values", "TSV", "TSV"),
            [".txt"] = ("text/plain", "Plain text", "TXT"),
            [".md"] = ("text/markdown", "Markdown", null),
            [".parquet"] = ("application/vnd.apache.parquet", "Apache Parquet", "PARQUET"),
            [".feather"] = ("application/vnd.apache.arrow.file", "Apache Arrow (Feather)", null),
            [".arrow"] = ("application/vnd.apache.arrow.file", "Apache Arrow", null),
            [".json"] = ("application/json", "JSON", "JSON"),
            [".jsonld"] = ("application/ld+json", "JSON-LD", "JSON_LD"),
            [".xml"] = ("application/xml", "XML", "XML"),
            [".ttl"] = ("text/turtle", "Turtle", "RDF_TURTLE"),
            [".html"] = ("text/html", "HTML", "HTML"),
            [".htm"] = ("text/html", "HTML", "HTML"),
            [".pdf"] = ("application/pdf", "PDF", "PDF"),
            [".zip"] = ("application/zip", "ZIP", "ZIP"),
            [".xlsx"] = ("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Excel", "XLSX"),
            [".sav"] = ("application/x-spss-sav", "SPSS Statistics", null),
            [".zsav"] = ("application/x-spss-zsav", "SPSS Statistics (compressed)", null),
            [".por"] = ("application/x-spss-por", "SPSS Portable", null),
            [".dta"] = ("application/x-stata-dta", "Stata", null),
            [".sas7bdat"] = ("application/x-sas-data", "SAS", null),
            [".sas7bcat"] = ("application/x-sas-catalog", "SAS catalog", null),
            [".xpt"] = ("application/x-sas-xport", "SAS transport", null),
            [".rds"] = ("application/x-r-data", "R data", null),
            [".rdata"] = ("application/x-r-data", "R data", null),
            [".rda"] = ("application/x-r-data", "R data", null),
            [".wk1"] = (null, "Lotus 1-2-3", null),
            [".wks"] = (null, "Lotus 1-2-3", null),
        };

    /// <summary>The media types of the table above that IANA registers.</summary>
    private static readonly HashSet<string> Iana = new(StringComparer.OrdinalIgnoreCase)
    {
        "text/csv", "text/tab-separated-values", "text/plain", "text/markdown", "text/turtle", "text/html",
        "application/vnd.apache.parquet", "application/vnd.apache.arrow.file", "application/json",
        "application/ld+json", "application/xml", "application/pdf", "application/zip",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
    };

    /// <summary>The media type of a file by its extension; null when it is not known.</summary>
    public static string? FromFileName(string? fileName) => Lookup(fileName)?.MediaType;

    /// <summary>The name of a file's format by its extension ("Apache Parquet", "Stata"); null when it is not known.</summary>
    public static string? FormatLabel(string? fileName) => Lookup(fileName)?.Label;

    /// <summary>The code of the EU file-type table for a file; null where the table has none.</summary>
    public static string? EuFileType(string? fileName) => Lookup(fileName)?.EuCode;

    /// <summary>True when the media type is one IANA registers, so its IANA IRI resolves.</summary>
    public static bool IsIanaRegistered(string? mediaType) => mediaType is not null && Iana.Contains(mediaType);

    /// <summary>The Croissant (schema.org) data type of a column of the type.</summary>
    public static string CroissantType(DataType dataType) => dataType switch
    {
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
            or DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 => "sc:Integer",
        DataType.Double or DataType.Float or DataType.Half or DataType.Decimal => "sc:Float",
        DataType.Boolean => "sc:Boolean",
        DataType.DateOnly => "sc:Date",
        DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 => "sc:DateTime",
        _ => "sc:Text",
    };

    /// <summary>The Frictionless Table Schema type of a column of the type, and its format where one applies.</summary>
    public static (string Type, string? Format) FrictionlessType(DataType dataType) => dataType switch
    {
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
            or DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 => ("integer", null),
        DataType.Double or DataType.Float or DataType.Half or DataType.Decimal => ("number", null),
        DataType.Boolean => ("boolean", null),
        DataType.DateOnly => ("date", null),
        DataType.DateTime or DataType.DateTime64 or DataType.DateTime96 => ("datetime", null),
        DataType.TimeSpan or DataType.TimeSpan64 => ("duration", null),
        DataType.Uuid => ("string", "uuid"),
        DataType.ByteArray => ("string", "binary"),
        DataType.String => ("string", null),
        _ => ("any", null),
    };

    private static (string? MediaType, string Label, string? EuCode)? Lookup(string? fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        return ByExtension.TryGetValue(Path.GetExtension(fileName.Trim()), out var entry) ? entry : null;
    }
}
