namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Base options for a metadata export to a metadata format, carrying the target
/// file and the language.
/// </summary>
public class MetadataExportOptions
{
    /// <summary>Initializes a new instance with a target file name.</summary>
    public MetadataExportOptions(string targetFileName)
    {
        // No validation is done here. ReplaceExtension passes an empty or whitespace name through
        // unchanged.
        TargetFileName = targetFileName;
        // The language defaults to English until the caller sets it.
        Language = "en";
    }

    /// <summary>Gets or sets the path of the file the export writes.</summary>
    public string TargetFileName { get; set; }

    /// <summary>Gets or sets the language the metadata is written in.</summary>
    public string Language { get; set; }
}
