/*
 * Maps metadata and data-dictionary export options to and from the short string keys the export
 * dialogs select with, and builds the label lists those dialogs and their completion and summary
 * cards show. The format lists, FormatKey and ApplyFormat share one set of key strings, so a key
 * read from an options record can be written back onto it. PublicationFields turns an options
 * record into a fixed plan of twelve flags. OutputFiles feeds OutputPaths, which rejoins the
 * listed names to the target's folder. The remaining helpers format sizes, type markers, labels
 * and settings rows for dataset tables and summaries, and every helper is stateless.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Choices, defaults and human-readable labels for the export dialogs.
/// </summary>
public static class ExportDisplay
{
    /// <summary>The four data dictionary formats.</summary>
    public static IReadOnlyList<ExportFormatChoice> DictionaryFormats { get; } =
    [
        new("pdf", "PDF data dictionary", "pdf", "PDF"),
        new("html", "HTML data dictionary", "html", "HTML"),
        new("xlsx", "Excel data dictionary", "xlsx", "Excel"),
        new("csv", "CSV data dictionary", "csv", "CSV"),
    ];

    #region Metadata formats

    /// <summary>
    /// The first value of each entry is the selector key, and it must match a string that FormatKey
    /// returns and ApplyFormat reads, or the dialog cannot show or restore the current choice.
    /// </summary>
    private static readonly IReadOnlyList<ExportFormatChoice> DataCiteFormats =
    [
        new("datacite-xml", "DataCite 4.6, XML", "datacite.xml", "DataCite"),
        new("datacite-json", "DataCite, JSON (REST API attributes)", "datacite.json", "DataCite"),
    ];

    /// <summary>
    /// The DDI keys pair with the DdiVersion cases in FormatKey and ApplyFormat, where DDI
    /// Lifecycle 3.3 is the fallback for any other version or key.
    /// </summary>
    private static readonly IReadOnlyList<ExportFormatChoice> DdiFormats =
    [
        new("ddi33", "DDI Lifecycle 3.3", "ddi33.xml", "DDI Lifecycle"),
        new("ddi25", "DDI Codebook 2.5", "ddi25.xml", "DDI Codebook"),
        new("ddi26", "DDI Codebook 2.6", "ddi26.xml", "DDI Codebook"),
    ];

    /// <summary>
    /// Keys here follow the profile-prefix plus "-ttl" or "-jsonld" pattern that FormatKey builds
    /// by concatenation and ApplyFormat splits with StartsWith and EndsWith; "dcatus" alone has no
    /// suffix. The DCAT-AP and DCAT 3 entries share output file names.
    /// </summary>
    private static readonly IReadOnlyList<ExportFormatChoice> DcatFormats =
    [
        new("dcatap-ttl", "DCAT-AP 3.0.1, Turtle", "dcat.ttl", "DCAT-AP"),
        new("dcatap-jsonld", "DCAT-AP 3.0.1, JSON-LD", "dcat.jsonld", "DCAT-AP"),
        new("healthdcatap-ttl", "HealthDCAT-AP Release 8, Turtle", "healthdcat-ap.ttl", "HealthDCAT-AP"),
        new("healthdcatap-jsonld", "HealthDCAT-AP Release 8, JSON-LD", "healthdcat-ap.jsonld", "HealthDCAT-AP"),
        new("dcat3-ttl", "DCAT 3, Turtle", "dcat.ttl", "DCAT"),
        new("dcat3-jsonld", "DCAT 3, JSON-LD", "dcat.jsonld", "DCAT"),
        new("dcatus", "DCAT-US 3.0, data.json", "dcat-us.json", "DCAT-US"),
    ];

    private static readonly IReadOnlyList<ExportFormatChoice> JsonLdFormats =
    [
        new("schemaorg", "Schema.org Dataset", "schemaorg.jsonld", "Schema.org"),
        new("croissant", "Croissant", "croissant.json", "Croissant"),
        new("cdif", "CDIF Discovery", "cdif.jsonld", "CDIF"),
    ];

    private static readonly IReadOnlyList<ExportFormatChoice> FrictionlessFormats =
    [
        new("frictionless", "Frictionless Data Package", "datapackage.json", "Frictionless"),
    ];

    private static readonly IReadOnlyList<ExportFormatChoice> OaiDcFormats =
    [
        new("oai_dc", "Dublin Core (oai_dc)", "oai_dc.xml", "Dublin Core"),
    ];

    private static readonly IReadOnlyList<ExportFormatChoice> DataDocFormats =
    [
        new("datadoc", "DataDoc (JSON)", "datadoc.json", "DataDoc"),
    ];

    private static readonly IReadOnlyList<ExportFormatChoice> PremisFormats =
    [
        new("premis-xml", "PREMIS 3.0, XML", "premis.xml", "PREMIS"),
        new("premis-mets", "PREMIS 3.0 in METS, XML", "mets.xml", "PREMIS"),
        new("premis-ttl", "PREMIS 3 OWL, Turtle", "premis.ttl", "PREMIS"),
    ];

    /// <summary>The formats a record of one family may be written as.</summary>
    public static IReadOnlyList<ExportFormatChoice> MetadataFormats(MetadataExportOptions options) => options switch
    {
        DataCiteExportOptions => DataCiteFormats,
        DdiExportOptions => DdiFormats,
        DcatExportOptions => DcatFormats,
        JsonLdExportOptions => JsonLdFormats,
        FrictionlessExportOptions => FrictionlessFormats,
        OaiDcExportOptions => OaiDcFormats,
        DataDocExportOptions => DataDocFormats,
        PremisExportOptions => PremisFormats,
        _ => [],
    };

    /// <summary>The selector key of one options record's current format.</summary>
    public static string FormatKey(MetadataExportOptions options) => options switch
    {
        DataCiteExportOptions datacite => datacite.Format == DataCiteFormat.Json ? "datacite-json" : "datacite-xml",
        DdiExportOptions ddi => ddi.DdiVersion switch
        {
            DdiVersion.Ddi25 => "ddi25",
            DdiVersion.Ddi26 => "ddi26",
            _ => "ddi33",
        },
        DcatExportOptions dcat => dcat.Profile == DcatProfile.DcatUs
            ? "dcatus"
            : (dcat.Profile == DcatProfile.Dcat3 ? "dcat3"
               : dcat.Profile == DcatProfile.HealthDcatAp ? "healthdcatap"
               : "dcatap") + (dcat.Format == RdfFormat.Turtle ? "-ttl" : "-jsonld"),
        JsonLdExportOptions jsonLd => jsonLd.Flavor switch
        {
            JsonLdFlavor.Croissant => "croissant",
            JsonLdFlavor.Cdif => "cdif",
            _ => "schemaorg",
        },
        FrictionlessExportOptions => "frictionless",
        DataDocExportOptions => "datadoc",
        PremisExportOptions premis => premis.Serialization switch
        {
            PremisSerialization.Mets => "premis-mets",
            PremisSerialization.Turtle => "premis-ttl",
            _ => "premis-xml",
        },
        _ => "oai_dc",
    };

    /// <summary>Applies a selector key back onto the options record.</summary>
    public static void ApplyFormat(MetadataExportOptions options, string key)
    {
        // Frictionless, OaiDc and DataDoc records have a single format, so they have no case and
        // the key leaves them unchanged, as does any other record type.
        switch (options)
        {
            case DataCiteExportOptions datacite:
                // Any key other than "datacite-json" selects XML, so an unknown key resets the
                // record to XML rather than leaving it as it was.
                datacite.Format = key == "datacite-json" ? DataCiteFormat.Json : DataCiteFormat.Xml;
                break;

            case DdiExportOptions ddi:
                ddi.DdiVersion = key switch
                {
                    "ddi25" => DdiVersion.Ddi25,
                    "ddi26" => DdiVersion.Ddi26,
                    _ => DdiVersion.Ddi33,
                };
                break;

            case DcatExportOptions dcat:
                // The profile comes from the key's prefix and the serialization from its suffix.
                // For example, "healthdcatap-jsonld" matches none of the first two prefixes,
                // matches "healthdcatap", and then, not ending in "-ttl", sets JsonLd. Any key
                // with none of the three prefixes, "dcatap-ttl" included, yields DcatAp.
                dcat.Profile = key.StartsWith("dcat3", StringComparison.Ordinal) ? DcatProfile.Dcat3
                    : key.StartsWith("dcatus", StringComparison.Ordinal) ? DcatProfile.DcatUs
                    : key.StartsWith("healthdcatap", StringComparison.Ordinal) ? DcatProfile.HealthDcatAp
                    : DcatProfile.DcatAp;
                // DCAT-US has a single serialization with no suffix in its key, so Format is left
                // as it was; FormatKey likewise ignores Format for DcatUs, which keeps the round
                // trip stable.
                if (dcat.Profile != DcatProfile.DcatUs)
                {
                    dcat.Format = key.EndsWith("-ttl", StringComparison.Ordinal) ? RdfFormat.Turtle : RdfFormat.JsonLd;
                }
                break;

            case JsonLdExportOptions jsonLd:
                // Unknown keys fall back to Schema.org, the same default FormatKey uses for any
                // flavor other than Croissant or Cdif.
                jsonLd.Flavor = key switch
                {
                    "croissant" => JsonLdFlavor.Croissant,
                    "cdif" => JsonLdFlavor.Cdif,
                    _ => JsonLdFlavor.SchemaOrg,
                };
                break;

            case PremisExportOptions premis:
                // Only "premis-mets" and "premis-ttl" change the serialization away from plain
                // XML; every other key, unknown ones included, selects XML.
                premis.Serialization = key switch
                {
                    "premis-mets" => PremisSerialization.Mets,
                    "premis-ttl" => PremisSerialization.Turtle,
                    _ => PremisSerialization.Xml,
                };
                break;
        }
    }

    /// <summary>The selector key of one data dictionary format.</summary>
    public static string DictionaryKey(DataDictionaryFormat format) => format switch
    {
        DataDictionaryFormat.Pdf => "pdf",
        DataDictionaryFormat.Html => "html",
        DataDictionaryFormat.Excel => "xlsx",
        _ => "csv",
    };

    /// <summary>The data dictionary format of one selector key.</summary>
    public static DataDictionaryFormat DictionaryFormat(string key) => key switch
    {
        "pdf" => DataDictionaryFormat.Pdf,
        "html" => DataDictionaryFormat.Html,
        "xlsx" => DataDictionaryFormat.Excel,
        _ => DataDictionaryFormat.Csv,
    };

    #endregion

    #region Plan

    /// <summary>
    /// One option group per metadata family, so an unmapped field hides its own control instead
    /// of being forced through another format.
    /// </summary>
    public static PublicationFieldPlan PublicationFields(MetadataExportOptions options) => options switch
    {
        DataCiteExportOptions datacite => new(
            datacite.Format == DataCiteFormat.Json, false, true, false, false, false,
            false, false, false, false, false, false),

        JsonLdExportOptions jsonLd => new(
            true, true, true, true, jsonLd.Flavor == JsonLdFlavor.SchemaOrg, false,
            false, false, false, false, false, false),

        DcatExportOptions dcat => new(
            true, true, true, false, true, false, false, false, true,
            dcat.Profile == DcatProfile.DcatAp || (dcat.Profile == DcatProfile.HealthDcatAp && NamesCatalog(dcat)),
            dcat.Profile == DcatProfile.DcatUs,
            dcat.Profile is DcatProfile.DcatAp or DcatProfile.HealthDcatAp),

        FrictionlessExportOptions => new(
            true, false, true, false, false, true,
            false, false, false, false, false, false),

        DdiExportOptions => new(
            true, false, true, false, false, false,
            true, false, false, false, false, false),

        OaiDcExportOptions => new(
            true, false, true, false, false, false,
            false, false, false, false, false, false),

        PremisExportOptions => new(
            true, false, true, false, false, false,
            false, false, false, false, false, false),

        PdfExportOptions => new(
            false, false, false, false, false, false,
            false, true, false, false, false, false),

        _ => new(
            false, false, false, false, false, false,
            false, false, false, false, false, false),
    };

    /// <summary>Whether the options name a catalog by its title or its publisher.</summary>
    private static bool NamesCatalog(DcatExportOptions options) =>
        !string.IsNullOrWhiteSpace(options.CatalogTitle)
        || !string.IsNullOrWhiteSpace(options.CatalogPublisher);

    #endregion

    #region Output files

    /// <summary>The files one data write produced, in order of importance.</summary>
    public static IReadOnlyList<OutputFileRow> OutputFiles(DataExportContent content)
    {
        // A blank target means nothing was written, so the list is empty rather than holding a row
        // with no name.
        var target = content.TargetFileName;
        if (string.IsNullOrWhiteSpace(target))
        {
            return [];
        }

        var name = Path.GetFileName(target);
        // The count uses the N0 format, so 1200 columns reads as "1,200 variables" under a culture
        // that groups with commas, while exactly one column gets the singular form.
        string scale = content.Columns.Count == 1 ? "1 variable" : $"{content.Columns.Count:N0} variables";
        var files = new List<OutputFileRow> { new(name, $"Data, {scale}") };

        // The companion catalog row is listed only for SAS7BDAT output with IncludeSasCatalog set;
        // it takes the target's name with its extension swapped, so "survey.sas7bdat" gives
        // "survey.sas7bcat".
        var sas = content.Settings.Target == DatasetExportTarget.Sas7bdat;
        if (sas && content.Settings.IncludeSasCatalog)
        {
            files.Add(new(Path.GetFileName(Path.ChangeExtension(target, ".sas7bcat")), "Value labels as formats"));
        }

        if (content.WritesCsvw)
        {
            files.Add(new(Path.GetFileName(CsvwFileNames.Descriptor(target)), "CSV on the Web metadata"));
        }

        return files;
    }

    /// <summary>Every path the write produced, in the order they were opened.</summary>
    public static IReadOnlyList<string> OutputPaths(ExportContent content)
    {
        // Non-data exports report their single target path, and data exports report the rows of
        // OutputFiles rejoined to the target's folder, so both lists stay in the same order.
        var target = content.TargetFileName;
        if (string.IsNullOrWhiteSpace(target))
        {
            return [];
        }

        if (content is not DataExportContent dataContent)
        {
            return [target];
        }

        // Bare row names are returned when the target has no directory part, such as "out.csv";
        // otherwise each name is combined with the target's folder.
        var directory = Path.GetDirectoryName(target);
        return OutputFiles(dataContent)
            .Select(row => string.IsNullOrEmpty(directory) ? row.FileName : Path.Combine(directory, row.FileName))
            .ToList();
    }

    /// <summary>The settings column of the completion card, in declaration order.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> OutputFacts(DataExportContent content)
    {
        var settings = content.Settings;
        DatasetExportTarget target = settings.Target;

        // These flags group the targets by family, and the rows below test them in order; arrow is
        // true only for Feather, which is also one of the unlabelled targets.
        var sas = target == DatasetExportTarget.Sas7bdat;
        var transport = target is DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8;
        var spss = target is DatasetExportTarget.Sav or DatasetExportTarget.Zsav;
        var stata = target is DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119;
        var unlabelled = target is DatasetExportTarget.Csv or DatasetExportTarget.Feather;
        var arrow = target == DatasetExportTarget.Feather;

        var facts = new List<KeyValuePair<string, string>>
        {
            new("Rows", content.RowCount.ToString("N0")),
            new("Variables", content.Columns.Count.ToString("N0")),
        };

        // The row stays hidden for SAV, ZSAV, Stata and CSV, whose settings never receive a
        // dataset name.
        if (sas || transport || arrow)
        {
            facts.Add(new("Dataset name", settings.DatasetName));
        }

        // The encoding row is left out for Feather and Stata. When no encoding name is set, the
        // format default is shown, which is ISO-8859-1 for the two transport targets and UTF-8 for
        // the rest.
        if (target != DatasetExportTarget.Feather && !stata && !arrow)
        {
            string format = transport ? "ISO-8859-1 (format default)" : "UTF-8 (format default)";
            facts.Add(new("Encoding", settings.EncodingName ?? format));
        }

        // Only SAS7BDAT, SAV, Feather and ZSAV get a compression row. SAV reports any setting
        // other than None as bytecode, ZSAV always reports zlib, and Feather treats every setting
        // other than None and Zstandard as LZ4 Frame.
        if (sas)
        {
            facts.Add(new("Compression", settings.Compression switch
            {
                DatasetExportCompression.Rle => "RLE",
                DatasetExportCompression.Rdc => "RDC",
                _ => "None",
            }));
        }
        else if (target == DatasetExportTarget.Sav)
        {
            facts.Add(new("Compression", settings.Compression == DatasetExportCompression.None
                ? "None"
                : "Bytecode"));
        }
        else if (arrow)
        {
            facts.Add(new("Compression", settings.Compression switch
            {
                DatasetExportCompression.None => "Uncompressed",
                DatasetExportCompression.Zstandard => "Zstandard",
                _ => "LZ4 Frame",
            }));
        }
        else if (target == DatasetExportTarget.Zsav)
        {
            facts.Add(new("Compression", "zlib"));
        }

        // The branches are tested in order, so the first match decides the row. A CSV target with
        // WritesCsvw set reports the CSV on the Web metadata, not "Not stored", because that
        // branch is checked before the unlabelled one.
        string labels = sas
            ? (settings.IncludeSasCatalog ? "As formats in the companion catalog" : "Left out, no catalog")
            : arrow ? "Imported Arrow dictionaries"
            : transport ? "Not stored by SAS transport"
            : content.WritesCsvw ? "In the CSV on the Web metadata"
            : unlabelled ? "Not stored"
            : "In the file";
        facts.Add(new("Value labels", labels));

        // Native missing codes take precedence by family. Only targets outside SAS, transport,
        // Stata and SPSS fall to the last branch, where Feather always reports companion columns
        // and CSV does so only with IncludeCompanions set.
        string missings = sas || transport
            ? "Native codes, .A to .Z"
            : stata
                ? "Native codes, .a to .z"
            : spss
                ? "Up to three discrete values per variable"
            : arrow || settings.IncludeCompanions ? "Companion columns" : "Left out";
        // The suffix is never added for CSV or Feather. For example, SAV with
        // KeepUnrepresentableMissingColumns set reads "Up to three discrete values per variable;
        // extra reasons in companion columns".
        if (!unlabelled && !arrow && settings.KeepUnrepresentableMissingColumns)
        {
            missings += "; extra reasons in companion columns";
        }

        facts.Add(new("Missing values", missings));
        facts.Add(new("Source", Path.GetFileName(content.SourceFileName)));

        return facts;
    }

    #endregion

    #region Dataset table

    /// <summary>A byte count in binary steps.</summary>
    public static string FileSize(long bytes)
    {
        // Each unit is used below the next power of 1024. For example, 5000 bytes is 4.88 KB and
        // prints as "5 KB", and 1,500,000 bytes is 1.43 MB and prints as "1.4 MB". Any value below
        // 1024, a negative one included, prints as plain bytes.
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        if (bytes < 1024 * 1024)
        {
            return $"{bytes / 1024.0:0} KB";
        }

        if (bytes < 1024L * 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024):0.0} MB";
        }

        return $"{bytes / (1024.0 * 1024 * 1024):0.00} GB";
    }

    /// <summary>The kind marker a dataset table draws in front of a type name.</summary>
    public static string TypeChipClass(DataType dataType) => dataType switch
    {
        DataType.Boolean or DataType.Int8 or DataType.UInt8
            or DataType.Int16 or DataType.UInt16 or DataType.Int32 or DataType.UInt32
            or DataType.Int64 or DataType.UInt64
            or DataType.Float or DataType.Double or DataType.Decimal
            => "k-num",
        DataType.String => "k-text",
        DataType.DateOnly or DataType.DateTime or DataType.DateTime64 or DataType.DateTime96
            or DataType.TimeSpan or DataType.TimeSpan64 => "k-date",
        _ => string.Empty,
    };

    /// <summary>A variable's label in one language, falling back to the first one it has.</summary>
    public static string Label(ExportColumnInfo column, string language)
    {
        // A null or empty label map gives an empty string rather than throwing from First on an
        // empty collection.
        if (column.Labels is null || column.Labels.Count == 0)
        {
            return string.Empty;
        }

        // The fallback also applies when the language is present but maps to null; it then takes
        // whichever value the map enumerates first.
        return column.Labels.GetValueOrDefault(language) ?? column.Labels.Values.First();
    }

    #endregion

    #region Summary

    /// <summary>The settings column of a summary, in declaration order.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> SummaryFacts(ExportSummary summary)
    {
        // These three rows and the files row appear on every summary. The statistics, style, paper
        // size and masthead rows are added only when a style is set.
        var facts = new List<KeyValuePair<string, string>>
        {
            new("Variables", summary.VariableCount.ToString("N0")),
            new("Value label sets", summary.ValueLabelSetCount.ToString("N0")),
            new("Languages", string.Join(", ", summary.Languages)),
        };

        if (summary.Style is not null)
        {
            // IncludesStatistics is checked first, so a summary that has statistics reports
            // "Included" even if StatisticsPending is also set.
            facts.Add(new("Statistics", summary.IncludesStatistics
                ? "Included"
                : summary.StatisticsPending ? "Still computing; not included" : "Not computed"));
            facts.Add(new("Style", summary.Style.ToString()!));
            facts.Add(new("Paper size", summary.PaperSize?.ToString() ?? string.Empty));
            // A blank organization name is shown as "Placeholder name", and the logo part depends
            // only on HasLogo. For example, a blank name with HasLogo set reads "Placeholder name,
            // your logo".
            facts.Add(new("Masthead", string.IsNullOrWhiteSpace(summary.OrganizationName)
                ? "Placeholder name" + (summary.HasLogo ? ", your logo" : ", placeholder logo")
                : summary.OrganizationName + (summary.HasLogo ? ", your logo" : ", placeholder logo")));
        }

        // Only the file names are listed, without their folders, joined in the order the summary
        // holds them.
        facts.Add(new("Files", string.Join(", ", summary.Files.Select(Path.GetFileName))));
        return facts;
    }

    #endregion
}
