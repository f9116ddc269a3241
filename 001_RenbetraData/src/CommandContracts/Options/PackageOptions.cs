using System.Text.Json;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The options of a dataset package: the parts, purpose, container, bag
/// algorithm, and readme and DDI settings.
/// </summary>
public sealed class PackageOptions
{
    /// <summary>Gets or sets the purpose preset.</summary>
    public PackagePurpose Purpose { get; set; } = PackagePurpose.Publication;

    /// <summary>Gets or sets the container.</summary>
    public PackageContainer Container { get; set; }

    /// <summary>Gets or sets whether the container is zipped.</summary>
    public bool Zip { get; set; } = true;

    /// <summary>Gets or sets the included parts.</summary>
    public HashSet<PackagePart> Parts { get; set; } = new(PackagePresets.Parts(PackagePurpose.Publication));

    /// <summary>Gets or sets whether privacy-blocked parts are left out.</summary>
    public bool LeaveOutBlockedParts { get; set; }

    /// <summary>Gets or sets the BagIt payload manifest algorithm.</summary>
    public PackageChecksum BagChecksum { get; set; } = PackageChecksum.Sha512;

    /// <summary>Gets or sets whether the readme records dataset information.</summary>
    public bool ReadmeDatasetInformation { get; set; } = true;

    /// <summary>Gets or sets whether the readme lists the complete file list.</summary>
    public bool ReadmeFileList { get; set; } = true;

    /// <summary>Gets or sets the DDI agency identifier.</summary>
    public string DdiAgencyId { get; set; } = "int.example";

    /// <summary>Gets or sets the DDI codebook schema version.</summary>
    public DdiVersion DdiCodebookVersion { get; set; } = DdiVersion.Ddi25;

    /// <summary>Gets or sets whether to include variable, category, and concept details.</summary>
    public bool IncludeVariables { get; set; } = true;

    /// <summary>Gets or sets whether to document citation.</summary>
    public bool DocumentCitation { get; set; } = true;

    /// <summary>Gets or sets the name of the organization that supplied the data.</summary>
    public string? SourceOrganization { get; set; }

    /// <summary>
    /// Gets or sets a short text about the dataset the package does not carry in
    /// its catalog record.
    /// </summary>
    public string? ExternalDescription { get; set; }

    /// <summary>Returns an independent copy of these options.</summary>
    public PackageOptions Snapshot() =>
        JsonSerializer.Deserialize<PackageOptions>(JsonSerializer.Serialize(this))!;
}
