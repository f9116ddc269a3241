using System.Collections.Immutable;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Selects which appendix fields to emit in the data publication appendix.
/// Each field is independently opt-in.
/// </summary>
public sealed record PublicationFieldPlan(
    bool DatasetUrl,
    bool DownloadUrl,
    bool Doi,
    bool IncludeVariables,
    bool Catalog,
    bool DataPath,
    bool AgencyId,
    bool Document,
    bool DcatCatalog = false,
    bool DcatAp = false,
    bool DcatUs = false,
    bool Availability = false)
{
    /// <summary>
    /// True when at least one field is selected; all false means nothing goes into the appendix.
    /// The last four fields default to false, so callers that omit them get no DCAT or availability
    /// entries.
    /// </summary>
    public bool Any => DatasetUrl || DownloadUrl || Doi || IncludeVariables
                       || Catalog || DataPath || AgencyId || Document
                       || DcatCatalog || DcatAp || DcatUs || Availability;
}

/// <summary>
/// An output file and its description, shown in the review panel.
/// </summary>
public sealed record OutputFileRow(
    string FileName,
    string Description);
