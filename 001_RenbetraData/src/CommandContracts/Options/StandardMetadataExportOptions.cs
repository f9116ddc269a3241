namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting standard data dictionaries such as
/// CSVW, CSV, HTML, and Excel.
/// </summary>
public class StandardMetadataExportOptions : MetadataExportOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether to include variables in the
    /// exported dictionary.
    /// </summary>
    public bool IncludeVariables { get; set; } = true;

    /// <summary>Returns a new <see cref="StandardMetadataExportOptions" /> instance.</summary>
    public StandardMetadataExportOptions(string targetFileName)
         : base(targetFileName) { }

    /// <summary>Gets or sets the location from which this dataset can be downloaded or retrieved.</summary>
    public string? DatasetUrl { get; set; }

    /// <summary>Gets or sets the location from which this file can be downloaded.</summary>
    public string? DownloadUrl { get; set; }

    /// <summary>Gets or sets the persistent global identifier(DOI) for this dataset.</summary>
    public string? Doi { get; set; }

    /// <summary>Gets or sets the title of the catalog containing this file.</summary>
    public string? CatalogTitle { get; set; }

    /// <summary>Gets or sets the location from which the catalog containing this file can be retrieved.</summary>
    public string? CatalogUrl { get; set; }

    /// <summary>Gets or sets the owning package's data file this member describes, as a relative path.</summary>
    public string? DataFilePath { get; set; }
}
