using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The export formats this product can write, the parts of the export they read, and how each one is done.</summary>
/// <remarks>
/// Every format the product can write, whether it can describe a series and what it takes as input.
/// The files are written by other components; this only says what this product can ask of them.
/// </remarks>
public static class CatalogExportFormats
{
    /// <summary>HealthDCAT-AP is offered with no library of its own; the DCAT library's profile list carries it, so the form names the choice here.</summary>
    public const string HealthDcatApKey = "healthdcat-ap";

    /// <summary>CSVW is offered with no library of its own; it is written as a sidecar of the data file, named after it.</summary>
    public const string CsvwKey = "csvw";

    /// <summary>DataDoc is offered with no library of its own.</summary>
    public const string DataDocKey = "datadoc";

    /// <summary>The export levels whose options this view knows how to build a form for.</summary>
    public const ExportLevels ImplementedLevels = ExportLevels.All;

    /// <summary>The export had nothing to export for the object it was asked of as part of a series.</summary>
    public const string NotForSeriesCode = "export-format-not-for-series";

    /// <summary>
    /// Data formats read only the structure and the data. They never read description, profiles or
    /// document settings.
    /// </summary>
    private const ExportInputs DataInputs = ExportInputs.Structure | ExportInputs.Data;
    /// <summary>
    /// Metadata formats add the description and profiles to what data formats read, but not
    /// document settings.
    /// </summary>
    private const ExportInputs MetadataInputs = ExportInputs.Description | ExportInputs.Structure | ExportInputs.Data | ExportInputs.Profiles;
    /// <summary>
    /// Document-producing formats (PDF and HTML dictionaries, packages) read everything metadata
    /// formats do, plus document settings.
    /// </summary>
    private const ExportInputs DocumentInputs = ExportInputs.Description | ExportInputs.Structure | ExportInputs.Data | ExportInputs.Profiles | ExportInputs.DocumentSettings;
    private const ExportLevels AboveFiles = ExportLevels.Dataset | ExportLevels.Record;

    /// <summary>The form's default agency until the administrator says otherwise.</summary>
    private const string DefaultAgencyId = "int.example";

    /// <summary>
    /// Each key must be unique. ByKey is built from this list with ToDictionary, which throws on a
    /// duplicate key when the type is first used. The list order is also the order For returns
    /// formats in.
    /// </summary>
    public static IReadOnlyList<ExportFormatDescriptor> All { get; } =
    [
        new("sas", ExportFormatKind.Data, "SAS dataset", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("sas-xport", ExportFormatKind.Data, "SAS transport", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("spss", ExportFormatKind.Data, "SPSS", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("stata", ExportFormatKind.Data, "Stata", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("excel", ExportFormatKind.Data, "Excel workbook", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("delimited", ExportFormatKind.Data, "Delimited text", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new("dictionary-pdf", ExportFormatKind.DataDictionary, "PDF data dictionary", ExportLevels.All, DocumentInputs, null, ExportSeriesMode.Nested),
        new("dictionary-html", ExportFormatKind.DataDictionary, "HTML data dictionary", ExportLevels.All, DocumentInputs, null, ExportSeriesMode.Nested),
        new("dictionary-xlsx", ExportFormatKind.DataDictionary, "Excel data dictionary", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.Nested),
        new("dictionary-csv", ExportFormatKind.DataDictionary, "CSV data dictionary", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.Nested),
        new("ddi-lifecycle", ExportFormatKind.Metadata, "DDI Lifecycle", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.Nested),
        new("ddi-codebook", ExportFormatKind.Metadata, "DDI Codebook", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.NotOffered),
        new("schemaorg", ExportFormatKind.Metadata, "Schema.org Dataset", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.Nested),
        new("dcat", ExportFormatKind.Metadata, "DCAT", ExportLevels.Dataset | ExportLevels.Record, MetadataInputs, null, ExportSeriesMode.Nested),
        new("healthdcat-ap", ExportFormatKind.Metadata, "HealthDCAT-AP", ExportLevels.Dataset | ExportLevels.Record, MetadataInputs, "HealthDcatAp", ExportSeriesMode.NotOffered),
        new("cdif", ExportFormatKind.Metadata, "CDIF Discovery", ExportLevels.Dataset | ExportLevels.Record, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new("oai-dc", ExportFormatKind.Metadata, "Dublin Core", ExportLevels.Dataset | ExportLevels.Record, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new("datacite", ExportFormatKind.Metadata, "DataCite", ExportLevels.Dataset | ExportLevels.Record, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new("premis", ExportFormatKind.Metadata, "PREMIS", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new("croissant", ExportFormatKind.Metadata, "Croissant", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new("frictionless", ExportFormatKind.Metadata, "Frictionless Data Package", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.AsAWhole),
        new(CsvwKey, ExportFormatKind.Metadata, "CSV on the Web", ExportLevels.DataFile, DataInputs, null, ExportSeriesMode.AsAWhole),
        new(DataDocKey, ExportFormatKind.Metadata, "DataDoc", ExportLevels.All, MetadataInputs, null, ExportSeriesMode.Nested),
        new("package-archive", ExportFormatKind.Package, "Archive deposit package", ExportLevels.Record, DocumentInputs, null, ExportSeriesMode.AsAWhole),
        new("package-publication", ExportFormatKind.Package, "Publication package", ExportLevels.Record, DocumentInputs, null, ExportSeriesMode.AsAWhole),
        new("package-sharing", ExportFormatKind.Package, "Sharing package", ExportLevels.Record, DocumentInputs, null, ExportSeriesMode.AsAWhole),
        new("package-custom", ExportFormatKind.Package, "Custom package", ExportLevels.Record, DocumentInputs, null, ExportSeriesMode.AsAWhole),
    ];

    /// <summary>
    /// Lookup is ordinal and case-sensitive, so "SAS" finds nothing where "sas" does.
    /// </summary>
    private static readonly Dictionary<string, ExportFormatDescriptor> ByKey = All.ToDictionary(static format => format.Key, StringComparer.Ordinal);

    /// <summary>The format descriptor for its key, or <see langword="null"/> when there is none.</summary>
    public static ExportFormatDescriptor? Find(string key) => key is not null && ByKey.TryGetValue(key, out ExportFormatDescriptor? format) ? format : null;

    /// <summary>The formats that describe an object at this level, since a format's level is where it is offered.</summary>
    public static IReadOnlyList<ExportFormatDescriptor> For(ExportLevels level)
    {
        // Bits outside All are dropped, so a level of None or an unknown flag offers no formats.
        ExportLevels offered = level & ExportLevels.All;
        // A format is offered if any of its levels overlaps the requested one. Asking for Dataset
        // | Record therefore also returns formats offered at only one of them.
        return [.. All.Where(format => (format.Levels & offered) != 0)];
    }

    /// <summary>Whether its object is a container of objects rather than one object.</summary>
    public static bool IsContainer(string shapeUri) =>
        shapeUri == "http://www.w3.org/ns/dcat#DatasetSeries" || shapeUri == "https://datadocumentation.org/ns/datadoc#Package";

    /// <summary>The export level an object's shape makes it, or <see cref="ExportLevels.None"/> when its shape is not one of the object types exports read at.</summary>
    /// <remarks>
    /// A converter signals its own objects through <paramref name="isRecordRoot"/>. A Distribution counts as a file only when it describes one.
    /// </remarks>
    public static ExportLevels LevelOf(string shapeUri, bool isRecordRoot, bool hasDataFrame) =>
        shapeUri == "https://datadocumentation.org/ns/datadoc#DataFrame" ? ExportLevels.DataFile :
        shapeUri == "http://www.w3.org/ns/dcat#Distribution" ? (hasDataFrame ? ExportLevels.DataFile : ExportLevels.None) :
        isRecordRoot ? ExportLevels.Record :
        shapeUri is "http://www.w3.org/ns/dcat#Dataset" or "http://www.w3.org/ns/dcat#DatasetSeries" or "https://datadocumentation.org/ns/datadoc#Package" ? ExportLevels.Dataset :
        ExportLevels.None;

    /// <summary>Bind a format's options from its saved JSON, or its defaults when there is none.</summary>
    public static object CreateOptions(ExportFormatDescriptor format, JsonElement? json, string language)
    {
        // Only JSON binding failures are reworded below; any other exception, including
        // ExportOptionsException from the helpers, passes through unchanged.
        try
        {
            // CSVW is a Metadata kind but binds DatasetExportSettings like a data format, because
            // it is written as a sidecar of a CSV data file.
            return format.Kind switch
            {
                ExportFormatKind.Data => DataOptions(format.Key, json, language),
                ExportFormatKind.DataDictionary => DictionaryOptions(json, language),
                ExportFormatKind.Package => PackageOptionsFor(format.Key, json),
                _ => format.Key == CsvwKey ? DataOptions(format.Key, json, language) : MetadataOptions(format.Key, json, language),
            };
        }
        catch (JsonException ex)
        {
            // The format's display name is put in front so the administrator can tell which
            // format's saved options failed.
            throw new ExportOptionsException($"The options for {format.DisplayName} could not be read: {ex.Message}");
        }
        catch (NotSupportedException ex)
        {
            // The serializer throws NotSupportedException for types it cannot bind, which is
            // reported here the same way as malformed JSON.
            throw new ExportOptionsException($"The options for {format.DisplayName} could not be read: {ex.Message}");
        }
    }

    /// <summary>The JSON form of a format's options, as saved against a definition.</summary>
    public static string Serialize(object options) => JsonSerializer.Serialize(options, options.GetType(), Json);

    /// <summary>The options a format is run with, bound from the JSON saved against a definition.</summary>
    public static object Deserialize(ExportFormatDescriptor format, string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        // The root element is cloned because the JsonDocument is disposed when this method
        // returns, and the options are read from it after that. Saved definitions bind with "en"
        // as the fallback language.
        return CreateOptions(format, document.RootElement.Clone(), "en");
    }

    /// <summary>What an export of this format is called, and what its reports cite it as.</summary>
    /// <remarks>
    /// Data and metadata formats are named "<paramref name="format"/> export"; the other kinds keep their display name.
    /// </remarks>
    public static string ExportName(ExportFormatDescriptor format) => format.Kind switch
    {
        ExportFormatKind.Data or ExportFormatKind.Metadata => format.DisplayName + " export",
        _ => format.DisplayName,
    };

    /// <summary>What an export of this format produced for its object.</summary>
    public static string Describe(ExportFormatDescriptor format, string entityLabel) => $"{ExportName(format)} of {entityLabel}";

    /// <summary>The file an export of this format produces from <paramref name="stem"/>, which names it.</summary>
    public static string FileName(ExportFormatDescriptor format, object options, string stem) => options switch
    {
        DatasetExportSettings when format.Key == CsvwKey => CsvwFileNames.Descriptor($"{stem}.csv"),
        DatasetExportSettings settings => $"{stem}.{settings.Extension}",
        DataDictionaryExportOptions => format.Key == "dictionary-csv"
            ? $"{stem}-data-dictionary-csv.zip"
            : $"{stem}-data-dictionary.{MetadataExportFormats.Extension(DictionaryFormat(format.Key))}",
        MetadataExportOptions metadata => $"{stem}.{MetadataExportFormats.Extension(metadata)}",
        PackageOptions => format.Key.StartsWith("package-", StringComparison.Ordinal)
            ? $"{stem}-{format.Key["package-".Length..]}-package.zip" : $"{stem}.zip",
        _ => $"{stem}.zip",
    };

    /// <summary>The content type a downloaded file of this name is served with.</summary>
    public static string ContentType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".csv" => "text/csv",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".pdf" => "application/pdf",
        ".html" => "text/html",
        ".xml" => "application/xml",
        ".jsonld" => "application/ld+json",
        ".json" => "application/json",
        ".ttl" => "text/turtle",
        ".zip" => "application/zip",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Property names are matched case-insensitively, and enums are read and written as their
    /// names. Options saved with Serialize therefore round-trip through Deserialize.
    /// </summary>
    public static JsonSerializerOptions Json { get; } = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The data dictionary format the library writes for a format's key.</summary>
    public static DataDictionaryFormat DictionaryFormat(string key) => key switch
    {
        "dictionary-pdf" => DataDictionaryFormat.Pdf,
        "dictionary-html" => DataDictionaryFormat.Html,
        "dictionary-xlsx" => DataDictionaryFormat.Excel,
        "dictionary-csv" => DataDictionaryFormat.Csv,
        _ => throw new ExportOptionsException($"{key} is not a data dictionary format."),
    };

    /// <summary>
    /// The first target listed is the default variant whenever the saved options do not name one,
    /// as DataOptions relies on.
    /// </summary>
    public static IReadOnlyList<DatasetExportTarget> Targets(string key) => key switch
    {
        "sas" => [DatasetExportTarget.Sas7bdat],
        "sas-xport" => [DatasetExportTarget.Xport8, DatasetExportTarget.Xport5],
        "spss" => [DatasetExportTarget.Sav, DatasetExportTarget.Zsav],
        "stata" => [DatasetExportTarget.Stata118, DatasetExportTarget.Stata119],
        "excel" => [DatasetExportTarget.Excel],
        "delimited" or CsvwKey => [DatasetExportTarget.Csv],
        _ => throw new ExportOptionsException($"{key} is not a data format."),
    };

    private static DatasetExportSettings DataOptions(string key, JsonElement? json, string language)
    {
        // With no saved options, the defaults take the caller's language. Saved options keep their
        // own language unless it is blank.
        DatasetExportSettings options = Read<DatasetExportSettings>(json) ?? new DatasetExportSettings { Language = language };
        var targets = Targets(key);
        // An absent Target binds to the enum's default value, which may not be a variant of this
        // format.
        if (!targets.Contains(options.Target))
        {
            // A saved target that belongs to another format is refused rather than silently
            // replaced. Only a missing target falls back to the first variant.
            if (Has(json, nameof(DatasetExportSettings.Target))) throw new ExportOptionsException($"{options.Target} is not a variant of this format.");
            options.Target = targets[0];
        }
        // A definition saved before the form carried a language must not take on the machine's culture at export time:
        // a date written in someone's reading order would be wrong wherever else it is read.
        if (string.IsNullOrWhiteSpace(options.Language)) options.Language = language;

        // Overwriting is always off and the size limits are the defaults, whatever was saved; the columns are kept in index order.
        DatasetExportSettings chosen = new();
        // These lines run after binding, so saved values for overwriting and the byte limits are
        // always discarded.
        options.Overwrite = false;
        options.MaximumMetadataBytes = chosen.MaximumMetadataBytes;
        options.MaximumWorkingBytes = chosen.MaximumWorkingBytes;
        options.MaximumRowBytes = chosen.MaximumRowBytes;
        options.MaximumTemporaryBytes = chosen.MaximumTemporaryBytes;
        // The columns are rebuilt with their keys inserted in ascending order. For example, saved
        // keys 3, 0, 1 come out as 0, 1, 3.
        options.Columns = new Dictionary<int, DatasetExportColumn>(options.Columns.OrderBy(static column => column.Key));
        return options;
    }

    private static DataDictionaryExportOptions DictionaryOptions(JsonElement? json, string language)
    {
        // Missing or null JSON gives a fresh options object with default values.
        DataDictionaryExportOptions options = Read<DataDictionaryExportOptions>(json) ?? new DataDictionaryExportOptions();
        // With nothing saved, the caller's language always wins. With saved options, it is used
        // only when the saved language is blank.
        if (json is null || string.IsNullOrWhiteSpace(options.Language)) options.Language = language;
        return options;
    }

    /// <summary>A package format runs with its preset's contents unless the administrator chose a list of their own.</summary>
    private static PackageOptions PackageOptionsFor(string key, JsonElement? json)
    {
        // Any key not matched here, including "package-custom", gets the custom purpose.
        PackagePurpose purpose = key switch
        {
            "package-archive" => PackagePurpose.ArchiveDeposit,
            "package-publication" => PackagePurpose.Publication,
            "package-sharing" => PackagePurpose.Sharing,
            _ => PackagePurpose.Custom,
        };
        // Container and Parts are captured from the saved JSON before PackagePresets.Apply can
        // overwrite them.
        PackageOptions options = Read<PackageOptions>(json) ?? new PackageOptions();
        // Container counts as saved only if the JSON names it. Otherwise the enum default from
        // binding would hide the preset's container.
        PackageContainer? saved = Has(json, nameof(PackageOptions.Container)) ? options.Container : null;
        // The parts list is captured before Apply runs, so a custom list survives.
        HashSet<PackagePart> parts = options.Parts;
        options.Purpose = purpose;
        // Only the custom format keeps the administrator's list of parts. The presets always
        // impose their own list.
        if (purpose == PackagePurpose.Custom)
        {
            // A custom format with nothing saved falls back to the publication preset's contents.
            options.Parts = Has(json, nameof(PackageOptions.Parts)) ? parts : [.. PackagePresets.Parts(PackagePurpose.Publication)];
            // A custom format without a saved container uses the enum's default value.
            options.Container = saved ?? default;
        }
        else
        {
            // The preset sets the purpose's contents and container. A saved container then
            // overrides only the container.
            PackagePresets.Apply(options, purpose);
            options.Container = saved ?? options.Container;
        }
        // Packages are always zipped and always leave blocked parts out, whatever was saved. This
        // matches the .zip names FileName gives them.
        options.Zip = true;
        options.LeaveOutBlockedParts = true;
        return options;
    }

    private static MetadataExportOptions MetadataOptions(string key, JsonElement? json, string language)
    {
        // Each key maps to its own options type. An unknown key throws, so CreateOptions never
        // returns null here.
        MetadataExportOptions options = key switch
        {
            "ddi-lifecycle" => Ddi(json, DdiVersion.Ddi33),
            "ddi-codebook" => Ddi(json, DdiVersion.Ddi25, DdiVersion.Ddi26),
            "schemaorg" => JsonLd(json, JsonLdFlavor.SchemaOrg),
            "croissant" => JsonLd(json, JsonLdFlavor.Croissant),
            "cdif" => JsonLd(json, JsonLdFlavor.Cdif),
            // DataCite's serialization is carried in its own options, so the same object runs as XML or as JSON.
            "datacite" => Read<DataCiteExportOptions>(json) ?? new DataCiteExportOptions(string.Empty, DataCiteFormat.Xml),
            "dcat" => Dcat(json, DcatProfile.DcatAp, DcatProfile.Dcat3, DcatProfile.DcatUs),
            HealthDcatApKey => Dcat(json, DcatProfile.HealthDcatAp),
            "frictionless" => Read<FrictionlessExportOptions>(json) ?? new FrictionlessExportOptions(string.Empty),
            "oai-dc" => Read<OaiDcExportOptions>(json) ?? new OaiDcExportOptions(string.Empty),
            // PREMIS serializes in one form at a time, carried in its own options as DataCite's is.
            "premis" => Read<PremisExportOptions>(json) ?? new PremisExportOptions(string.Empty, PremisSerialization.Xml),
            DataDocKey => Read<DataDocExportOptions>(json) ?? new DataDocExportOptions(string.Empty),
            _ => throw new ExportOptionsException($"{key} is not a metadata format."),
        };
        // The output name is cleared because FileName derives it from the stem at export time.
        options.TargetFileName = string.Empty;
        // The language rule is the same as for data dictionaries: the caller's language applies
        // when nothing is saved or the saved language is blank.
        if (json is null || string.IsNullOrWhiteSpace(options.Language)) options.Language = language;

        // The data file path is not the saved options' to carry.
        if (options is StandardMetadataExportOptions standard) standard.DataFilePath = null;
        return options;
    }

    /// <summary>The DDI options, kept to a version the form can build a definition for (defaulting to the first).</summary>
    private static DdiExportOptions Ddi(JsonElement? json, params DdiVersion[] versions)
    {
        // The versions list must be non-empty. Its first entry is both the default when nothing is
        // saved and the fallback when the version is absent.
        DdiExportOptions options = Read<DdiExportOptions>(json) ?? new DdiExportOptions(string.Empty, versions[0], DefaultAgencyId);
        if (!versions.Contains(options.DdiVersion))
        {
            // As with data targets, an explicitly saved version outside the list is refused, and
            // only an absent one is defaulted.
            if (Has(json, nameof(DdiExportOptions.DdiVersion))) throw new ExportOptionsException($"{options.DdiVersion} is not a variant of this format.");
            options.DdiVersion = versions[0];
        }
        // A blank agency falls back to the form's default agency.
        if (string.IsNullOrWhiteSpace(options.AgencyId)) options.AgencyId = DefaultAgencyId;
        return options;
    }

    private static JsonLdExportOptions JsonLd(JsonElement? json, JsonLdFlavor flavor)
    {
        // The flavor always comes from the format key. A flavor saved under another JSON-LD format
        // cannot leak in.
        JsonLdExportOptions options = Read<JsonLdExportOptions>(json) ?? new JsonLdExportOptions(string.Empty, flavor);
        options.Flavor = flavor;
        return options;
    }

    /// <summary>The DCAT options, kept to one of the given profiles (defaulting to the first).</summary>
    private static DcatExportOptions Dcat(JsonElement? json, params DcatProfile[] profiles)
    {
        // Profiles must be non-empty, and the first one is the default. HealthDCAT-AP passes only
        // its own profile.
        DcatExportOptions options = Read<DcatExportOptions>(json) ?? new DcatExportOptions(string.Empty, profiles[0], RdfFormat.Turtle);
        if (!profiles.Contains(options.Profile))
        {
            if (Has(json, nameof(DcatExportOptions.Profile))) throw new ExportOptionsException($"{options.Profile} is not a variant of this format.");
            options.Profile = profiles[0];
        }
        // A missing Format is always set to Turtle, even when saved options exist, so a bound enum
        // default is never used.
        if (!Has(json, nameof(DcatExportOptions.Format))) options.Format = RdfFormat.Turtle;
        return options;
    }

    private static T? Read<T>(JsonElement? json) where T : class
    {
        // An absent or JSON null value means nothing is saved, and each caller then builds its own
        // defaults.
        if (json is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null }) return null;
        // Arrays, strings and numbers are refused outright rather than bound to an empty object.
        if (json.Value.ValueKind != JsonValueKind.Object) throw new ExportOptionsException("Export options must be an object.");
        return json.Value.Deserialize<T>(Json);
    }

    /// <summary>
    /// The match ignores case, to agree with PropertyNameCaseInsensitive, so "target" counts as
    /// saving Target.
    /// </summary>
    private static bool Has(JsonElement? json, string property) =>
        json is { ValueKind: JsonValueKind.Object } value &&
        value.EnumerateObject().Any(item => string.Equals(item.Name, property, StringComparison.OrdinalIgnoreCase));
}
