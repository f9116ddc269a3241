namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting a custom data dictionary file
/// in a legacy format.
/// </summary>
public class DataDocExportOptions(string targetFileName) 
    : MetadataExportOptions(targetFileName);
