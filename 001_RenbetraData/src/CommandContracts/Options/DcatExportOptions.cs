namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The controlled vocabularies the catalog record offers as its form's choices.</summary>
public static class DcatAvailability
{
    /// <summary>The vocabulary's scheme.</summary>
    public const string Namespace = "http://publications.europa.eu/resource/authority/planned-availability/";

    /// <summary>The scheme's concepts the form offers, code first.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Choices =
    [
        new(Namespace + "AVAILABLE", "Available"),
        new(Namespace + "EXPERIMENTAL", "Experimental"),
        new(Namespace + "STABLE", "Stable"),
        new(Namespace + "TEMPORARY", "Temporary"),
    ];
}

/// <summary>The controlled vocabularies the catalog record offers as its form's choices.</summary>
public static class DcatPublisherType
{
    /// <summary>The vocabulary's scheme.</summary>
    public const string Namespace = "http://purl.org/adms/publishertype/";

    /// <summary>The scheme's concepts the form offers, code first.</summary>
    public static readonly IReadOnlyList<KeyValuePair<string, string>> Choices =
    [
        new(Namespace + "Academia-ScientificOrganisation", "Academia or scientific organisation"),
        new(Namespace + "Company", "Company"),
        new(Namespace + "IndustryConsortium", "Industry consortium"),
        new(Namespace + "LocalAuthority", "Local authority"),
        new(Namespace + "NationalAuthority", "National authority"),
        new(Namespace + "NonGovernmentalOrganisation", "Non-governmental organisation"),
        new(Namespace + "NonProfitOrganisation", "Non-profit organisation"),
        new(Namespace + "PrivateIndividual(s)", "Private individual(s)"),
        new(Namespace + "RegionalAuthority", "Regional authority"),
        new(Namespace + "StandardisationBody", "Standardisation body"),
        new(Namespace + "SupraNationalAuthority", "Supranational authority"),
    ];
}

/// <summary>
/// Represents options for exporting metadata in DCAT format.
/// </summary>
public class DcatExportOptions(string targetFileName, DcatProfile profile, RdfFormat format) : StandardMetadataExportOptions(targetFileName)
{
    /// <summary>Gets or sets the DCAT profile to use for the exported metadata.</summary>
    public DcatProfile Profile { get; set; } = profile;

    /// <summary>Gets or sets the format of the exported metadata.</summary>
    public RdfFormat Format { get; set; } = format;

    /// <summary>
    /// Gets or sets the organization that publishes the catalog record
    /// itself.
    /// </summary>
    public string? CatalogPublisher { get; set; }

    /// <summary>
    /// Gets or sets the publisher's type as a controlled vocabulary concept.
    /// </summary>
    public string? PublisherType { get; set; }

    /// <summary>
    /// Gets or sets the distribution's availability as a controlled
    /// vocabulary concept.
    /// </summary>
    public string? DistributionAvailability { get; set; }

    /// <summary>
    /// Gets or sets the catalog's home page.
    /// </summary>
    public string? CatalogHomepage { get; set; }

    /// <summary>Gets or sets the license the catalog record is offered under.</summary>
    public string? CatalogLicense { get; set; }

    /// <summary>
    /// Gets or sets the catalog record's own description.
    /// </summary>
    public string? CatalogDescription { get; set; }

    /// <summary>
    /// Gets or sets the date the file was inventoried.
    /// </summary>
    public DateOnly? InventoriedDate { get; set; }

    /// <summary>
    /// Gets or sets the location of the data dictionary for the file.
    /// </summary>
    public string? DataDictionaryUrl { get; set; }
}
