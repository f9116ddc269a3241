using System.IO;

using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Interaction;


namespace ZentaNex.Blazor.Components.Package;



// ----------------------------------------------------------------------------------------------------
// PackageDisplay is the dialog's small, stateless helpers: the part groups for its checkbox lists, the
// plain-language names, the container choices, and the package's file tree.
// ----------------------------------------------------------------------------------------------------
// The part groups and plain-language names.
// ----------------------------------------------------------------------------------------------------
public static class PackageDisplay {

    // Two columns: the data in the left, the documentation in the right.
    public static IReadOnlyList<PackageGroup> LeftGroups { get; } = [
        new ("Data", "data",
        [
            PackagePart.ParquetData,
            PackagePart.CsvData,
            PackagePart.Csvw
        ]),
        new ("Third-party statistical packages", "data",
        [
            PackagePart.SpssData,
            PackagePart.StataData,
            PackagePart.SasData
        ])
    ];

    public static IReadOnlyList<PackageGroup> RightGroups { get; } = [
        new ("Viewing", "view",
        [
            PackagePart.ExcelData,
            PackagePart.PdfDictionary,
            PackagePart.HtmlDictionary
        ]),
        new ("Machine readable metadata", "metadata",
        [
            PackagePart.DdiCodebook,
            PackagePart.DdiLifecycle,
            PackagePart.SchemaOrg,
            PackagePart.DataCite,
            PackagePart.DcatAp,
            PackagePart.Premis,
            PackagePart.PremisRdf
        ]),
        new ("Containers", "wrapper",
        [
            PackagePart.Frictionless,
            PackagePart.Readme,
            PackagePart.Mets,
            PackagePart.RoCrate
        ])
    ];

    /// <summary>
    /// Labels are the enum member names as they stand, in declaration order.
    /// </summary>
    public static IReadOnlyList<(PackagePurpose Purpose, string Label)> Purposes { get; } =
        Enum.GetValues<PackagePurpose> ().Select (purpose => (purpose, purpose.ToString ())).ToArray ();

    public static IReadOnlyList<(string Key, string Label)> Containers { get; } = [
        ("folder", "Folder"),
        ("folder-zip", "Zipped folder"),
        ("bagit", "BagIt"),
        ("bagit-zip", "Zipped BagIt")
    ];

    // ------------------------------------------------------------------------------------------------
    // Naming: the plain name of each kind of file.
    // ------------------------------------------------------------------------------------------------
    public static string Name(PackagePart part, PackageOptions options) => part switch {
        PackagePart.ParquetData => "Parquet",
        PackagePart.CsvData => "CSV",
        PackagePart.Csvw => "CSV on the Web metadata",
        PackagePart.SpssData => "SPSS",
        PackagePart.StataData => "Stata",
        PackagePart.SasData => "SAS",
        PackagePart.ExcelData => "Excel",
        PackagePart.PdfDictionary => "PDF",
        PackagePart.HtmlDictionary => "HTML",
        PackagePart.ExcelDictionary => "Excel",
        PackagePart.CsvDictionary => "CSV",
        PackagePart.DdiCodebook => options.DdiCodebookVersion == DdiVersion.Ddi26 ? "DDI Codebook 2.6" : "DDI Codebook 2.5",
        PackagePart.DdiLifecycle => "DDI Lifecycle 3.3",
        PackagePart.SchemaOrg => "Schema.org Dataset",
        PackagePart.DataCite => "DataCite 4.6",
        PackagePart.DcatAp => "DCAT-AP",
        PackagePart.Premis => "PREMIS 3.0 (XML)",
        PackagePart.PremisRdf => "PREMIS 3.0 (RDF, Turtle)",
        PackagePart.Frictionless => "Frictionless Data Package",
        PackagePart.Readme => "Readme",
        PackagePart.Mets => "METS with PREMIS",
        _ => "RO-Crate manifest"
    };


    // What each kind is: one line, for the tooltip.
    public static string Description (PackagePart part, PackageOptions options) =>
        PackageLayout.Describe (part, string.Empty, options);


    /// <summary>
    /// Every enum value is in Purposes, so this finds a label for any defined purpose; an undefined
    /// cast value throws.
    /// </summary>
    public static string PurposeLabel (PackagePurpose purpose) => Purposes.First (entry => entry.Purpose == purpose).Label;


    // The container as the dropdown chooses between them: the folder that holds everything, or a BagIt
    // archive, plain or zipped. A key of two parts, so the dropdown has one value per choice
    // rather than one control each.
    public static string ContainerKey (PackageContainer container, bool zip) =>
        (container == PackageContainer.BagIt ? "bagit" : "folder") + (zip ? "-zip" : string.Empty);


    /// <summary>
    /// Any key not listed, including null or empty, falls back to a plain unzipped folder. The
    /// pairs round-trip with ContainerKey, so "bagit-zip" parses to BagIt with zip and builds back
    /// to "bagit-zip".
    /// </summary>
    public static (PackageContainer Container, bool Zip) ParseContainer (string key) => key switch {
        "bagit-zip" => (PackageContainer.BagIt, true),
        "bagit" => (PackageContainer.BagIt, false),
        "folder-zip" => (PackageContainer.Folder, true),
        _ => (PackageContainer.Folder, false)
    };


    public static string ContainerLabel (PackageContainer container, bool zip) => ContainerLabel (ContainerKey (container, zip));

    /// <summary>
    /// Throws if the key is not one of the four in Containers; ContainerKey only ever builds keys
    /// that are.
    /// </summary>
    public static string ContainerLabel (string key) => Containers.First (entry => entry.Key == key).Label;


    public static IReadOnlyList<PackagePurpose> PurposeChoices { get; } = Purposes.Select (entry => entry.Purpose).ToArray ();

    public static IReadOnlyList<string> ContainerKeys { get; } = Containers.Select (entry => entry.Key).ToArray ();


    // ------------------------------------------------------------------------------------------------
    // Which parts have a section of options of their own, and the id of that section.
    // ------------------------------------------------------------------------------------------------
    public static bool HasOptions (PackagePart part) => PackageLayout.HasTarget (PackageLayout.SettingsPart (part)) ||
        part is PackagePart.DdiCodebook or PackagePart.DdiLifecycle or PackagePart.SchemaOrg or PackagePart.Frictionless or PackagePart.Readme;


    /// <summary>
    /// Parts with a settings target share that target's section, so the id follows the settings
    /// part, lower-cased: two parts mapped to one settings part open the same section. The named
    /// parts otherwise group into shared DDI and web sections.
    /// </summary>
    public static string SectionId (PackagePart part) => PackageLayout.HasTarget (PackageLayout.SettingsPart (part))
        ? "pkg-opt-" + PackageLayout.SettingsPart (part).ToString ().ToLowerInvariant ()
        : part switch {
            PackagePart.DdiCodebook or PackagePart.DdiLifecycle => "pkg-opt-ddi",
            PackagePart.SchemaOrg or PackagePart.Frictionless => "pkg-opt-web",
            PackagePart.Readme => "pkg-opt-readme",
            _ => "pkg-opt-package"
        };


    /// <summary>
    /// Counts above 999 get group separators in the current culture, for example 1,204 files.
    /// </summary>
    public static string FilesLabel (int count) => count == 1 ? "1 file" : $"{count:N0} files";


    // ------------------------------------------------------------------------------------------------
    // The folder as it would be, or as it has been written so far. `written` is the files that exist, by
    // their relative path: on build it holds the ones last written for the options that built, which is
    // how every folder after the first shows what already exists.
    // ------------------------------------------------------------------------------------------------
    public static IReadOnlyList<PackageTreeRow> TreeRows (PackagePlan plan, PackageContent content,
        PackageResult result, string? writingPath, IReadOnlyDictionary<string, long> written, bool building)
    {
        // A copy with ordinal keys, so results can be added without touching the caller's
        // dictionary, and path case is never folded.
        Dictionary<string, long> found = new (written, StringComparer.Ordinal);

        if (result is not null) {
            foreach (var file in result.Files) {
                // Paths are made relative to the root and given forward slashes so they match plan
                // entries whatever separator the platform uses. A later build of the same path
                // overwrites the length carried over from `written`.
                found[Path.GetRelativePath (result.RootPath, file.FileName).Replace ('\\', '/')] = file.Length;
            }

            // The zip sits beside the root rather than inside it, so it is keyed by the plan's zip
            // name and is only shown when the plan has one.
            if (result.ZipFile is { } zip && plan.ZipName is not null) {
                found[plan.ZipName] = zip.Length;
            }
        }


        List<PackageTreeRow> rows = new ();

        // The checks below run in order of certainty: a file found on disk shows its real size
        // before anything marks it writing, queued or estimated.
        foreach (var entry in plan.Entries) {
            if (entry.Kind == PackageEntryKind.Folder) {
                // The root is the container itself, so it is labelled for what it is. BagIt's payload
                // folder says what goes in it there.
                string note = entry.RelativePath.Length == 0
                    ? (content.Options.Container == PackageContainer.BagIt ? "BagIt 1.0" : string.Empty)
                    : (entry.RelativePath == plan.PayloadRoot ? "payload" : string.Empty);

                rows.Add (new (entry, note, false, false));
            }
            else if (found.TryGetValue (entry.RelativePath, out long length)) {
                rows.Add (new (entry, ExportDisplay.FileSize (length), true, false));
            }
            else if (writingPath is not null && entry.RelativePath == writingPath) {
                rows.Add (new (entry, "writing…", false, true));
            }
            else if (building) {
                rows.Add (new (entry, "queued", false, false));
            }
            else if (entry.Part is PackagePart.ParquetData) {
                rows.Add (new (entry, ExportDisplay.FileSize (content.ParquetLength), false, false));
            }
            else {
                rows.Add (new (entry, "on build", false, false));
            }
        }

        return rows;
    }


    /// <summary>
    /// `seconds` shows one decimal place, so 2.46 reads as 2.5 s.
    /// </summary>
    public static string SuccessText (PackageResult result, double seconds)
    {
        string files = result.Files.Count == 1
            ? "1 file was"
            : $"{result.Files.Count:N0} files were";

        // Only mentioned when a zip was made, so an unzipped package says nothing of it.
        string zipped = result.ZipFile is null ? string.Empty : ", and zipped beside it";

        return $"Package complete. {files} written to {result.RootPath} in {seconds:0.0} s{zipped}.";
    }
}



// A part's state, and what it says about it.
public sealed record PackagePartStatus (PackagePart Part, PackagePartState State, string Text);

// Why a package will not build.
public sealed record PackageBlocker (PackagePart Part, ExportBlocker Blocker);

/// <summary>
/// Folder names the group's kind: data, view, metadata or wrapper.
/// </summary>
public sealed record PackageGroup (string Title, string Folder, IReadOnlyList<PackagePart> Parts);

// One row of a package's file tree: the entry, and what it says about itself.
public sealed record PackageTreeRow (PackageEntry Entry, string Status, bool Written, bool Writing);
