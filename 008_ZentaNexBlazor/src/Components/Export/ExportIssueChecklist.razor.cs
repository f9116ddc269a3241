using System.Collections.Generic;
using System.Linq;
using Renbetra.Data.CommandContracts.Options;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// The checklist of what an export format requires, recommends and notes. An issue that points at a
/// metadata field gets a "fill in" action; it does nothing but jump, so it is styled as a link.
/// </summary>
/// <remarks>
/// A razor component and its .cs partial share the generated class name, so it lives in a file of
/// its own. The markup keeps its <c>dlg-csv-sec</c> / <c>dlg-sev</c> class names.
/// </remarks>
public partial class ExportIssueChecklist
{
    /// <summary>
    /// Required, so the filters below never see null; an empty list shows the "everything is filled
    /// in" row instead of the sections.
    /// </summary>
    [Parameter]
    public required IReadOnlyList<ExportIssue> Issues { get; set; }

    [Parameter]
    public string FormatLabel { get; set; } = string.Empty;

    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>Called with the metadata field a "fill in" link should jump to.</summary>
    [Parameter]
    public EventCallback<string> FillInRequested { get; set; }

    /// <summary>
    /// Each section filters afresh on every read. The markup reads a section twice per render, once
    /// for its count and once for its rows, so each filter runs twice.
    /// </summary>
    private IReadOnlyList<ExportIssue> Required =>
        Issues.Where(issue => issue.Level == ExportIssueLevel.Required).ToList();

    private IReadOnlyList<ExportIssue> Recommended =>
        Issues.Where(issue => issue.Level == ExportIssueLevel.Recommended).ToList();

    /// <summary>
    /// Only Info issues land here. An issue with any other level appears in no section, though it
    /// still keeps the empty message hidden.
    /// </summary>
    private IReadOnlyList<ExportIssue> Notes =>
        Issues.Where(issue => issue.Level == ExportIssueLevel.Note).ToList();
}
