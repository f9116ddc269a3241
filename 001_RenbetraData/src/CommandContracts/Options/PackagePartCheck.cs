using Renbetra.Data.CommandContracts;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// One part and how it checked out: the report and the issues that came from checking it.
/// </summary>
public sealed record PackagePartCheck(
    PackagePart Part,
    DatasetExportReport? Report,
    IReadOnlyList<ExportIssue> Issues,
    ExportSummary? Summary)
{
    /// <summary>
    /// True only when the report refused to write, such as for a blocking issue.
    /// </summary>
    public bool Blocked => Report is not null && !Report.CanWrite;

    /// <summary>
    /// The part as if checking it had found nothing, for a part that was not checked.
    /// </summary>
    public static PackagePartCheck Empty(PackagePart part) =>
        new(part, null, Array.Empty<ExportIssue>(), null);
}
