namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting Schema.org Dataset data dictionaries in JSON-LD format.
/// </summary>
public class JsonLdExportOptions(string targetFileName, JsonLdFlavor flavor) 
    : StandardMetadataExportOptions(targetFileName)
{
    /// <summary>Gets or sets the flavor of JSON-LD format to use for the exported data dictionary.</summary>
    public JsonLdFlavor Flavor
    {
        // An assignment made through an object initializer replaces the flavor passed to the
        // constructor.
        get;
        set;
    } = flavor;
}
