using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Settings for exporting structure and metadata to DDI.
/// </summary>
public class DdiExportOptions : StandardMetadataExportOptions
{
    /// <summary>
    /// Ctor.
    /// </summary>
    /// <param name="targetFileName">
    /// The filename into which a filesystem implementation
    /// will write the generated resource (such as data).
    /// </param>
    /// <param name="ddiVersion">
    /// The DDI version of the generated XML.
    /// </param>
    /// <param name="agencyId">
    /// The agency ID to use for top-level items.
    /// </param>
    public DdiExportOptions(string targetFileName, DdiVersion ddiVersion, string agencyId) : base(targetFileName)
    {
        // The constructor takes a non-null agency ID, but AgencyId stays nullable because its
        // setter can clear it after construction. Both values stay settable so callers can adjust
        // them after building the options object.
        DdiVersion = ddiVersion;
        AgencyId = agencyId;
    }

    /// <summary>
    /// The version of DDI to use.
    /// </summary>
    public DdiVersion DdiVersion { get; set; }

    /// <summary>
    /// The agency ID to use for top-level items.
    /// </summary>
    public string? AgencyId { get; set; }
}
