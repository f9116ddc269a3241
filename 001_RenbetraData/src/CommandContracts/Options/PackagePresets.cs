using System.Linq;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The part and container presets for each purpose of
/// <see cref="PackagePurpose"/>, and the application and matching of a purpose.
/// </summary>
public static class PackagePresets
{
    /// <summary>
    /// The order matters here, because Parts returns these arrays as the ordered defaults. Matches
    /// compares them as sets, so order never affects a match.
    /// </summary>
    private static readonly PackagePart[] ArchiveDepositParts =
    {
        PackagePart.ParquetData, PackagePart.CsvData, PackagePart.Csvw, PackagePart.PdfDictionary,
        PackagePart.DdiCodebook, PackagePart.DdiLifecycle, PackagePart.DataCite, PackagePart.Premis,
        PackagePart.Readme, PackagePart.RoCrate,
    };

    private static readonly PackagePart[] PublicationParts =
    {
        PackagePart.ParquetData, PackagePart.CsvData, PackagePart.Csvw, PackagePart.PdfDictionary,
        PackagePart.SchemaOrg, PackagePart.DataCite, PackagePart.DcatAp, PackagePart.Frictionless,
        PackagePart.Readme, PackagePart.RoCrate,
    };

    private static readonly PackagePart[] SharingParts =
    {
        PackagePart.ParquetData, PackagePart.CsvData, PackagePart.Csvw, PackagePart.SpssData,
        PackagePart.StataData, PackagePart.SasData, PackagePart.ExcelData, PackagePart.PdfDictionary,
        PackagePart.ExcelDictionary, PackagePart.Readme,
    };

    /// <summary>Returns the ordered parts a non-Custom purpose includes by default.</summary>
    public static IReadOnlyList<PackagePart> Parts(PackagePurpose purpose) => purpose switch
    {
        PackagePurpose.ArchiveDeposit => ArchiveDepositParts,
        PackagePurpose.Publication => PublicationParts,
        PackagePurpose.Sharing => SharingParts,
        _ => Array.Empty<PackagePart>(),
    };

    /// <summary>
    /// Returns the container and the zip flag a purpose uses: BagIt for archive
    /// deposit, folder otherwise, zipped in both cases.
    /// </summary>
    public static (PackageContainer Container, bool Zip) Container(PackagePurpose purpose) =>
        purpose == PackagePurpose.ArchiveDeposit ? (PackageContainer.BagIt, true) : (PackageContainer.Folder, true);

    /// <summary>
    /// Applies a non-Custom purpose's presets to <paramref name="options"/>,
    /// replacing its parts and its container and zip flag. A Custom purpose
    /// leaves the options unchanged.
    /// </summary>
    public static void Apply(PackageOptions options, PackagePurpose purpose)
    {
        // The purpose is recorded even for Custom. The existing parts, container and zip flag then
        // stay as the user's own selection.
        options.Purpose = purpose;
        if (purpose == PackagePurpose.Custom)
        {
            return;
        }

        // This makes a fresh set, so later edits to options.Parts never alter the shared preset
        // arrays.
        options.Parts = new HashSet<PackagePart>(Parts(purpose));
        (options.Container, options.Zip) = Container(purpose);
    }

    /// <summary>
    /// True when the chosen parts, container, and zip flag correspond to a
    /// non-Custom purpose's presets. A Custom purpose always matches.
    /// </summary>
    public static bool Matches(PackageOptions options)
    {
        if (options.Purpose == PackagePurpose.Custom)
        {
            // Custom has no preset to drift from, so it never reports a mismatch.
            return true;
        }

        // Container and zip must both equal the preset, as well as the parts. Unzipping a
        // Publication package, for example, makes it stop matching.
        var (container, zip) = Container(options.Purpose);
        // Parts must be exactly the preset set. Adding or removing even one part means the purpose
        // no longer matches.
        return options.Container == container && options.Zip == zip && options.Parts.SetEquals(Parts(options.Purpose));
    }
}
