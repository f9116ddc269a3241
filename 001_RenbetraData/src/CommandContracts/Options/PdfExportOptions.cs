namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting a data dictionary as a PDF document.
/// </summary>
/// <param name="targetFileName">The path of the file to write.</param>
/// <param name="format">The paper size of the exported document.</param>
public class PdfExportOptions(string targetFileName, PaperSize format) 
    : MetadataExportOptions(targetFileName)
{
    /// <summary>Gets or sets the format for the exported document, either Letter or A4.</summary>
    public PaperSize PaperSize { get; set; } = format;

    /// <summary>Gets or sets the style of the exported document, either DocumentOfVariables or Codebook.</summary>
    public DocumentStyle Style { get; set; }

    /// <summary>Gets or sets the organization name to show in the document, if any.</summary>
    public string? OrganizationName { get; set; }

    /// <summary>Gets or sets the logo image to place beside the organization name, if any.</summary>
    public string? LogoPath { get; set; }

    /// <summary>
    /// Gets or sets a formatted citation to show before the document, or
    /// null when there is none.
    /// </summary>
    public string? Citation { get; set; }
}
