using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>One item of a package: a folder, or a file naming the part that produced it.</summary>
public sealed record PackageEntry(
    string RelativePath,
    PackageEntryKind Kind,
    PackagePart? Part,
    string Description)
{
    /// <summary>The last component of the path.</summary>
    public string Name => RelativePath.Length == 0 ? string.Empty : RelativePath[(RelativePath.LastIndexOf('/') + 1)..];

    /// <summary>How many folders the path is below the package root.</summary>
    public int Depth => RelativePath.Length == 0 ? 0 : RelativePath.Count(character => character == '/') + 1;
}

/// <summary>What a package will contain, in the order it is built: the first entry is the package folder.</summary>
public sealed record PackagePlan(
    string PackageName,
    string PayloadRoot,
    IReadOnlyList<PackageEntry> Entries,
    string? ZipName)
{
    /// <summary>The entries that are files.</summary>
    public IEnumerable<PackageEntry> Files => Entries.Where(entry => entry.Kind is PackageEntryKind.File or PackageEntryKind.BagTag);

    /// <summary>How many files the package holds.</summary>
    public int FileCount => Files.Count();

    /// <summary>How many folders the package holds below its root.</summary>
    public int FolderCount => Entries.Count(entry => entry.Kind == PackageEntryKind.Folder && entry.RelativePath.Length > 0);

    /// <summary>The entry at a path, or null.</summary>
    public PackageEntry? Entry(string relativePath) => Entries.FirstOrDefault(entry => entry.RelativePath == relativePath);
}

/// <summary>Where each kind of part lives, and the file names it is written as.</summary>
public static class PackageLayout
{
    /// <summary>Every part, in the order the export writes them.</summary>
    public static readonly IReadOnlyList<PackagePart> All = Enum.GetValues<PackagePart>();

    /// <summary>The parts at the top of the package rather than in a subfolder.</summary>
    public static readonly IReadOnlyList<PackagePart> PayloadRootParts =
    [
        PackagePart.Frictionless,
        PackagePart.Readme,
        PackagePart.Mets,
        PackagePart.RoCrate,
    ];

    /// <summary>The folder holding data files.</summary>
    public const string DataFolder = "data";

    /// <summary>The folder holding data dictionaries.</summary>
    public const string DictionaryFolder = "data-dictionary";

    /// <summary>The folder holding structured metadata.</summary>
    public const string MetadataFolder = "structured-metadata";

    /// <summary>The folder holding the payload inside a BagIt bag.</summary>
    public const string PayloadFolder = "data";

    /// <summary>
    /// These fixed names are used as they are, not built from the stem, so each of these files has
    /// the same name in every package.
    /// </summary>
    public const string ReadmeFileName = "readme.txt";
    public const string FrictionlessFileName = "datapackage.json";
    public const string RoCrateFileName = "ro-crate-metadata.json";
    public const string MetsFileName = "mets.xml";
    public const string BagDeclarationFileName = "bagit.txt";
    public const string BagInfoFileName = "bag-info.txt";

    /// <summary>Whether a part is a data file.</summary>
    public static bool IsData(PackagePart part) => part is PackagePart.CsvData or PackagePart.SpssData or PackagePart.StataData
        or PackagePart.SasData or PackagePart.ExcelData or PackagePart.ParquetData;

    /// <summary>Whether a part is a data dictionary.</summary>
    public static bool IsDictionary(PackagePart part) => part is PackagePart.PdfDictionary or PackagePart.HtmlDictionary
        or PackagePart.ExcelDictionary or PackagePart.CsvDictionary;

    /// <summary>Whether a part is structured metadata.</summary>
    public static bool IsMetadata(PackagePart part) => part is PackagePart.DdiCodebook or PackagePart.DdiLifecycle
        or PackagePart.SchemaOrg or PackagePart.DataCite or PackagePart.DcatAp or PackagePart.Frictionless;

    /// <summary>Whether a part is preservation metadata.</summary>
    public static bool IsPreservation(PackagePart part) => part is PackagePart.Premis or PackagePart.PremisRdf or PackagePart.Mets;

    /// <summary>The data file a part depends on, if it depends on one.</summary>
    public static PackagePart? Requires(PackagePart part) => part == PackagePart.Csvw ? PackagePart.CsvData : null;

    /// <summary>The data part that supplies a part's target and language, the part itself otherwise.</summary>
    public static PackagePart SettingsPart(PackagePart part) => Requires(part) ?? part;

    /// <summary>The parts written, in export order, the dependency filter applied.</summary>
    public static IReadOnlyList<PackagePart> Included(PackageOptions options) =>
        All.Where(options.Parts.Contains)
            .Where(part =>
            {
                var requires = Requires(part);
                // A part that depends on a data part is dropped when that data part is not
                // selected. For example, Csvw without CsvData is never written.
                return requires is not { } needed || options.Parts.Contains(needed);
            })
            .ToList();

    /// <summary>Whether a part is written by the export session.</summary>
    public static bool HasTarget(PackagePart part) => part is PackagePart.CsvData or PackagePart.SpssData or PackagePart.StataData
        or PackagePart.SasData or PackagePart.ExcelData;

    /// <summary>The dataset target of a data part.</summary>
    public static DatasetExportTarget Target(PackagePart part) => part switch
    {
        PackagePart.CsvData => DatasetExportTarget.Csv,
        PackagePart.SpssData => DatasetExportTarget.Sav,
        PackagePart.StataData => DatasetExportTarget.Stata118,
        PackagePart.SasData => DatasetExportTarget.Sas7bdat,
        PackagePart.ExcelData => DatasetExportTarget.Excel,
        _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Only data parts written by the export session have a target."),
    };

    /// <summary>The settings a data part is run with when none are supplied.</summary>
    public static DatasetExportSettings DefaultSettings(PackagePart part, string stem, string language)
    {
        // Target throws for parts that are not data parts, so only parts for which HasTarget is
        // true can get default settings.
        var target = Target(part);
        return new DatasetExportSettings { Target = target,
            DatasetName = SasNames.Sanitize(stem, SasNames.MaxLength(target)), Language = language };
    }

    /// <summary>The format a dictionary part is written in.</summary>
    public static DataDictionaryFormat DictionaryFormat(PackagePart part) => part switch
    {
        PackagePart.PdfDictionary => DataDictionaryFormat.Pdf,
        PackagePart.HtmlDictionary => DataDictionaryFormat.Html,
        PackagePart.ExcelDictionary => DataDictionaryFormat.Excel,
        PackagePart.CsvDictionary => DataDictionaryFormat.Csv,
        _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Not a data dictionary part."),
    };

    /// <summary>The folder a part is written below, the data folder for the CSVW descriptor of the CSV.</summary>
    public static string Folder(PackagePart part)
    {
        // The order matters only for parts that match more than one rule.
        if (IsData(part)) return DataFolder;
        if (IsDictionary(part)) return DictionaryFolder;
        // The CSVW descriptor goes in the data folder next to its CSV file. This must be checked
        // before the final fallback, which would put it under structured metadata.
        if (part == PackagePart.Csvw) return DataFolder;
        // Frictionless counts as metadata, but here it is placed at the payload root instead of
        // the metadata folder.
        return PayloadRootParts.Contains(part) ? string.Empty : MetadataFolder;
    }

    /// <summary>The stem of a data dictionary, separate from the data file of the same name.</summary>
    public static string DictionaryStem(string stem) => $"{stem}-data-dictionary";

    /// <summary>The files a CSV data dictionary is written as.</summary>
    public static IReadOnlyList<string> CsvDictionaryFiles(string stem) =>
        [$"{stem}_variables.csv", $"{stem}_valuelabels.csv"];

    /// <summary>The algorithm of a bag checksum, in the name BagIt gives it.</summary>
    public static string AlgorithmName(PackageChecksum checksum) => checksum == PackageChecksum.Sha512 ? "sha512" : "sha256";

    /// <summary>The name of the payload manifest of a bag.</summary>
    public static string ManifestName(PackageChecksum checksum) => $"manifest-{AlgorithmName(checksum)}.txt";

    /// <summary>The name of the tag manifest of a bag.</summary>
    public static string TagManifestName(PackageChecksum checksum) => $"tag{ManifestName(checksum)}";

    /// <summary>The file names a part is written as, given the settings it is run with.</summary>
    public static IReadOnlyList<string> FileNames(PackagePart part, string stem, PackageOptions options,
        DatasetExportSettings? settings, bool hasValueLabels) => part switch
    {
        PackagePart.ParquetData => [$"{stem}.parquet"],
        PackagePart.SasData => (settings?.IncludeSasCatalog ?? true) && hasValueLabels
            ? [$"{stem}.sas7bdat", $"{stem}.sas7bcat"]
            : [$"{stem}.sas7bdat"],
        PackagePart.CsvData or PackagePart.SpssData or PackagePart.StataData or PackagePart.ExcelData =>
            [$"{stem}.{(settings ?? new DatasetExportSettings { Target = Target(part) }).Extension}"],
        PackagePart.Csvw => [CsvwFileNames.Descriptor($"{stem}.csv")],
        PackagePart.PdfDictionary or PackagePart.HtmlDictionary or PackagePart.ExcelDictionary =>
            [$"{DictionaryStem(stem)}.{MetadataExportFormats.Extension(DictionaryFormat(part))}"],
        PackagePart.CsvDictionary => CsvDictionaryFiles(DictionaryStem(stem)),
        PackagePart.DdiCodebook => [$"{stem}{(options.DdiCodebookVersion == DdiVersion.Ddi26 ? ".ddi26.xml" : ".ddi25.xml")}"],
        PackagePart.DdiLifecycle => [$"{stem}.ddi33.xml"],
        PackagePart.SchemaOrg => [$"{stem}.schemaorg.jsonld"],
        PackagePart.DataCite => [$"{stem}.datacite.xml"],
        PackagePart.DcatAp => [$"{stem}.dcat.ttl"],
        PackagePart.Premis => [$"{stem}.premis.xml"],
        PackagePart.PremisRdf => [$"{stem}.premis.ttl"],
        PackagePart.Frictionless => [FrictionlessFileName],
        PackagePart.Readme => [ReadmeFileName],
        PackagePart.Mets => [MetsFileName],
        PackagePart.RoCrate => [RoCrateFileName],
        _ => throw new ArgumentOutOfRangeException(nameof(part), part, "Unknown package part."),
    };

    /// <summary>What a file is, for the manifest and for the listing.</summary>
    public static string Describe(PackagePart part, string fileName, PackageOptions options) => part switch
    {
        PackagePart.ParquetData => "The data file in Apache Parquet format, the document as it was opened.",
        PackagePart.CsvData => "The data as comma-separated values with a header row.",
        PackagePart.Csvw => "CSV on the Web metadata describing the CSV file: its columns, value labels, and dialect.",
        PackagePart.SpssData => "The data as an SPSS system file with its dictionary and value labels.",
        PackagePart.StataData => "The data as a Stata dataset with its value labels.",
        PackagePart.SasData => fileName.EndsWith(".sas7bcat", StringComparison.OrdinalIgnoreCase)
            ? "The SAS formats catalog holding the value labels."
            : "The data as a SAS dataset; value labels are formats in the companion catalog.",
        PackagePart.ExcelData => "The data as an Excel workbook.",
        PackagePart.PdfDictionary => "A data dictionary describing the variables, codes, and summary statistics, as a PDF.",
        PackagePart.HtmlDictionary => "A data dictionary describing the variables, codes, and summary statistics, as an HTML page.",
        PackagePart.ExcelDictionary => "A data dictionary as an Excel workbook with a variables sheet and a value labels sheet.",
        PackagePart.CsvDictionary => fileName.EndsWith("_valuelabels.csv", StringComparison.OrdinalIgnoreCase)
            ? "The data dictionary's value labels, one row per code."
            : "The data dictionary's variables, one row each.",
        PackagePart.DdiCodebook => options.DdiCodebookVersion == DdiVersion.Ddi26
            ? "DDI Codebook 2.6 metadata."
            : "DDI Codebook 2.5 metadata.",
        PackagePart.DdiLifecycle => "DDI Lifecycle 3.3 metadata.",
        PackagePart.SchemaOrg => "Schema.org Dataset metadata (JSON-LD).",
        PackagePart.DataCite => "DataCite metadata.",
        PackagePart.DcatAp => "DCAT-AP metadata (Turtle).",
        PackagePart.Premis => "PREMIS 3.0 preservation metadata: the fixity, format, and derivation of every content file.",
        PackagePart.PremisRdf => "PREMIS preservation metadata as RDF (the PREMIS 3 OWL ontology, Turtle).",
        PackagePart.Frictionless => "Frictionless Data Package descriptor with the table schema.",
        PackagePart.Readme => "A readme describing the package.",
        PackagePart.Mets => "METS document listing every content file, with the PREMIS preservation metadata embedded.",
        PackagePart.RoCrate => "RO-Crate manifest listing every file with its size and SHA-256 checksum.",
        _ => string.Empty,
    };

    /// <summary>Every folder and file a package will contain, in order, the package folder first.</summary>
    public static PackagePlan Plan(PackageOptions options, string packageName, string stem,
        IReadOnlyDictionary<PackagePart, DatasetExportSettings> dataSettings, bool hasValueLabels)
    {
        var bag = options.Container == PackageContainer.BagIt;
        // The payload root is empty for a plain folder and "data" inside a bag, so every payload
        // path below is built from this value.
        var payload = bag ? PayloadFolder : string.Empty;

        // The root entry has an empty path, so its Depth is 0. FolderCount leaves it out.
        var entries = new List<PackageEntry>
        {
            new(string.Empty, PackageEntryKind.Folder, null, bag ? "BagIt bag" : "Package folder"),
        };
        if (bag)
        {
            // Join drops empty segments, so this folder's path is just "data", which is the
            // payload root inside the bag.
            entries.Add(new PackageEntry(Join("data"), PackageEntryKind.Folder, null, "BagIt payload"));
        }

        var included = Included(options);

        // Groups come out in this fixed order, data first and metadata last, whatever order the
        // parts were selected in.
        foreach (var group in new[] { DataFolder, DictionaryFolder, MetadataFolder })
        {
            var parts = included.Where(part => Folder(part) == group).ToList();
            // A group with no included parts gets no folder entry, so a package is never planned
            // with an empty subfolder.
            if (parts.Count == 0)
            {
                continue;
            }
            // Subfolders sit below the payload root: "data/data" in a bag, and plain "data"
            // otherwise.
            entries.Add(new PackageEntry(Join(payload, group), PackageEntryKind.Folder, null, string.Empty));
            foreach (var part in parts)
            {
                // Csvw looks up the CSV part's settings, since its descriptor file name and
                // content follow the CSV file. If no settings are found, settings stays null and
                // FileNames falls back to defaults.
                dataSettings.TryGetValue(SettingsPart(part), out var settings);
                foreach (var file in FileNames(part, stem, options, settings, hasValueLabels))
                {
                    entries.Add(new PackageEntry(Join(payload, group, file), PackageEntryKind.File, part, Describe(part, file, options)));
                }
            }
        }
        foreach (var part in PayloadRootParts)
        {
            if (!included.Contains(part))
            {
                continue;
            }
            // Payload root parts always produce exactly one file and take no data settings, so
            // only the first name is used.
            var file = FileNames(part, stem, options, null, hasValueLabels)[0];
            entries.Add(new PackageEntry(Join(payload, file), PackageEntryKind.File, part, Describe(part, file, options)));
        }

        if (bag)
        {
            // This turns the BagIt algorithm name into a display label, so "sha512" becomes
            // "SHA-512".
            var algorithm = AlgorithmName(options.BagChecksum).ToUpperInvariant().Replace("SHA", "SHA-");
            // Tag files sit at the bag root, outside the data payload folder. They are added after
            // all payload entries.
            entries.Add(new PackageEntry(BagDeclarationFileName, PackageEntryKind.BagTag, null, "BagIt declaration."));
            entries.Add(new PackageEntry(BagInfoFileName, PackageEntryKind.BagTag, null, "Bag metadata: bagging date, payload size, identifier, description."));
            entries.Add(new PackageEntry(ManifestName(options.BagChecksum), PackageEntryKind.BagTag, null, $"{algorithm} checksums of the payload files."));
            entries.Add(new PackageEntry(TagManifestName(options.BagChecksum), PackageEntryKind.BagTag, null, $"{algorithm} checksums of the tag files."));
        }

        // The zip sits beside the package folder, not inside it. Its entry is a Zip kind, so it is
        // counted neither as a file nor as a folder.
        var zip = options.Zip ? $"{packageName}.zip" : null;
        if (zip is not null)
        {
            entries.Add(new PackageEntry(zip, PackageEntryKind.Zip, null, "The package, zipped."));
        }

        return new PackagePlan(packageName, payload, entries, zip);
    }

    /// <summary>
    /// Empty segments are skipped, so an empty payload root adds no leading slash. For example,
    /// ("", "data", "x.csv") becomes "data/x.csv".
    /// </summary>
    private static string Join(params string[] segments) => string.Join('/', segments.Where(segment => segment.Length > 0));
}

/// <summary>The identity of a part's run within a package session, the settings that key the cache.</summary>
public static class PackageFingerprints
{
    /// <summary>The value a part's session caches its result under, empty for a part that is not one.</summary>
    public static string For(PackagePart part, PackageOptions options, string language, DatasetExportSettings? dataSettings)
    {
        if (PackageLayout.HasTarget(part))
        {
            // Missing settings are keyed as the defaults for the part's target, so a part run
            // without settings matches one run with explicit default settings.
            var settings = (dataSettings ?? new DatasetExportSettings { Target = PackageLayout.Target(part) }).Snapshot();
            settings.Overwrite = false;
            // Overwrite is cleared so that a run that may replace an existing file and one that
            // may not get the same key, and can share one cached result.
            return JsonSerializer.Serialize(settings);
        }
        if (part == PackagePart.Csvw)
        {
            // The CSVW descriptor is keyed on the CSV run it describes, so changing any CSV
            // setting also changes the descriptor's key.
            return JsonSerializer.Serialize(new { Part = part.ToString(), language, Base = For(PackagePart.CsvData, options, language, dataSettings) });
        }
        if (PackageLayout.IsMetadata(part))
        {
            var ddi = part is PackagePart.DdiCodebook or PackagePart.DdiLifecycle;
            return JsonSerializer.Serialize(new
            {
                Part = part.ToString(),
                language,
                Parquet = options.Parts.Contains(PackagePart.ParquetData),
                Agency = ddi ? options.DdiAgencyId : null,
                CodebookVersion = part == PackagePart.DdiCodebook ? options.DdiCodebookVersion.ToString() : null,
                options.IncludeVariables,
            });
        }
        // Dictionary and RO-Crate results are keyed only on the part and the language, so no
        // option change sets them apart.
        if (PackageLayout.IsDictionary(part) || part == PackagePart.RoCrate)
        {
            return JsonSerializer.Serialize(new { Part = part.ToString(), language });
        }
        // Parts that reach here, such as Parquet, the readme, PREMIS and METS, get an empty key.
        return string.Empty;
    }
}
