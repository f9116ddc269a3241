namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Represents options for exporting an OAI-DC format data dictionary, which is
/// simply Dublin Core metadata serialized as XML.
/// </summary>
public class OaiDcExportOptions(string targetFileName) 
    : StandardMetadataExportOptions(targetFileName);
