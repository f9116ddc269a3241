namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting Frictionless Tabular Data Dictionaries
/// in JSON format.
/// </summary>
public class FrictionlessExportOptions(string targetFileName) 
    : StandardMetadataExportOptions(targetFileName)
{
    /// <summary>
    /// The sibling data resource's name, relative to the descriptor's folder; null for a
    /// descriptor exported alone.
    /// </summary>
    public string? DataPath { get; set; }

    /// <summary>The package's folder in the archive, where the data, the dictionaries, and this descriptor sit together; null for a descriptor exported alone.</summary>
    public string? DataFolder { get; set; }
}
