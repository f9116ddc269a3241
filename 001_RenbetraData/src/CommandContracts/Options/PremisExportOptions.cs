namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting metadata according to the PREMIS preservation metadata specification.
/// </summary>
public class PremisExportOptions(string targetFileName, PremisSerialization serialization) : StandardMetadataExportOptions(targetFileName)
{
    /// <summary>Gets or sets the serialization format of the PREMIS metadata.</summary>
    public PremisSerialization Serialization
    {
        // An assignment made through an object initializer replaces the serialization passed to
        // the constructor.
        get;
        set;
    } = serialization;
}
