namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting DataCite metadata in JSON or XML format.
/// </summary>
public class DataCiteExportOptions(string targetFileName, DataCiteFormat format) 
    : StandardMetadataExportOptions(targetFileName)
{
    /// <summary>Gets or sets the format of the DataCite metadata to be exported.</summary>
    public DataCiteFormat Format
    {
        // An assignment made through an object initializer replaces the format passed to the
        // constructor.
        get;
        set;
    } = format;
}
