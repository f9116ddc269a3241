/*
 * Renders the package contents as two columns of part groups. Each part gets a checkbox, a status
 * label when it is not ready, and an Options link when it has settings. The component keeps no
 * state of its own: inclusion comes from Content.Options, check outcomes from Checks and Errors,
 * and each click is raised through PartToggled or OptionsRequested for the parent to apply.
 * BuildRenderTree walks the left and right group lists, Group turns each group into a titled
 * block, and Row renders each part from the status PackageReadiness.Status builds for it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Package;

public class PackageContentsPane : ComponentBase
{
    // ── State in ─────────────────────────────────────────────────────────

    /// <summary>The contents this dialog packages.</summary>
    [Parameter] public required PackageContent Content { get; set; }

    /// <summary>True while the part checks are running.</summary>
    [Parameter] public bool Checking { get; set; }

    /// <summary>True locks out every part toggle (the Inspect tier on the dialog).</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>The per-part check results.</summary>
    [Parameter] public IReadOnlyDictionary<PackagePart, PackagePartCheck> Checks { get; set; }
        = new Dictionary<PackagePart, PackagePartCheck>();

    /// <summary>The check error per failed part.</summary>
    [Parameter] public IReadOnlyDictionary<PackagePart, Exception> Errors { get; set; }
        = new Dictionary<PackagePart, Exception>();

    /// <summary>The part whose settings the pane above shows.</summary>
    [Parameter] public PackagePart? SelectedPart { get; set; }

    // ── Events out ───────────────────────────────────────────────────────

    /// <summary>A part's checkbox — the part and its new include value.</summary>
    [Parameter] public EventCallback<(PackagePart Part, bool Include)> PartToggled { get; set; }

    /// <summary>A row's settings link — selects that part so the pane above shows it.</summary>
    [Parameter] public EventCallback<PackagePart> OptionsRequested { get; set; }

    // ── View-only ────────────────────────────────────────────────────────

    private int Total => PackageLayout.All.Count;

    /// <summary>
    /// Counts the parts PackageLayout.Included returns for the current options, so with 3 of 8
    /// parts included the title reads "3 of 8".
    /// </summary>
    private int Picked => PackageLayout.Included(Content.Options).Count;

    /// <summary>
    /// Sequence numbers are literal per call site, which the renderer's diffing relies on; inside
    /// the Group and Row fragments they start again at 0 because each fragment renders as its own
    /// region.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-pane pkg-contents-pane");

        // ── The title row with the picked count ─────────────────────────
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-pane-title dlg-columns-head");
        builder.AddMarkupContent(4, "<span>Contents</span>\r\n        ");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "dlg-csv-fact");
        // Picked and Total are recomputed on every render, so the count follows Content.Options
        // without any caching here.
        builder.AddContent(7, Picked);
        builder.AddContent(8, " of ");
        builder.AddContent(9, Total);
        builder.CloseElement();
        builder.AddMarkupContent(10, "\r\n        <span class=\"dlg-csv-spacer\"></span>\r\n        ");
        builder.AddMarkupContent(11, "<span class=\"dlg-csv-muted\">Each part's settings are in Options.</span>");
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");

        // ── The two columns of groups ───────────────────────────────────
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "pkg-contents-cols dlg-pane-scroll");
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "pkg-col");
        // Each group reuses sequence 17, so without keys the groups are matched by position from
        // one render to the next.
        foreach (var group in PackageDisplay.LeftGroups)
        {
            builder.AddContent(17, Group(group));
        }
        builder.CloseElement();
        builder.AddMarkupContent(18, "\r\n        ");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "pkg-col");
        foreach (var group in PackageDisplay.RightGroups)
        {
            builder.AddContent(21, Group(group));
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>How one group is rendered: its title, then a row for each of its parts.</summary>
    private RenderFragment<PackageGroup> Group => group => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", $"pkg-group pkg-group-{group.Folder}");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "pkg-group-title");
        builder.AddContent(4, group.Title);
        builder.CloseElement();
        foreach (var current in group.Parts)
        {
            // A part missing from Checks or Errors gets the default value, so Status has to handle
            // a part with no check result yet and no error.
            builder.AddContent(5, Row(PackageReadiness.Status(current, Content.Options.Parts.Contains(current),
                Checks.GetValueOrDefault(current), Errors.GetValueOrDefault(current), Checking)));
        }
        builder.CloseElement();
    };

    /// <summary>How one part's row is rendered.</summary>
    private RenderFragment<PackagePartStatus> Row => group => builder =>
    {
        // ── The part checkbox ────────────────────────────────────────────
        var current = group.Part;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "pkg-part-row");
        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "pkg-part-toggle");
        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "type", "checkbox");
        // The checked value always comes from Content.Options rather than the input itself, so the
        // box shows whatever the parent's options say after the next render.
        builder.AddAttribute(6, "checked", Content.Options.Parts.Contains(current));
        builder.AddAttribute(7, "disabled", Disabled);
        builder.AddAttribute(8, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this, args => PartToggled.InvokeAsync((current, args.Value is true))));
        builder.CloseElement();
        builder.AddContent(9, PackageDisplay.Name(group.Part, Content.Options));
        builder.CloseElement();

        // The state's wording, where there is any.
        if (group.State is var state and not PackagePartState.Ready && group.Text.Length > 0)
        {
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", $"pkg-status {StatusClass(state)}");
            builder.AddContent(12, group.Text);
            builder.CloseElement();
        }

        // The group's settings are one settings page, reached on its section.
        if (PackageDisplay.HasOptions(group.Part))
        {
            var part = group.Part;
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            // Adds is-selected to the link of the part the pane above is currently showing.
            builder.AddAttribute(15, "class", $"dlg-action-link{(SelectedPart == part ? " is-selected" : "")}");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OptionsRequested.InvokeAsync(current)));
            builder.AddContent(17, "Options");
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Warn, Blocked and Failed get their own classes; any other state yields an empty string,
    /// leaving just "pkg-status ".
    /// </summary>
    private static string StatusClass(PackagePartState state) => state switch
    {
        PackagePartState.Warn => "pkg-status-warn",
        PackagePartState.Blocked => "pkg-status-blocked",
        PackagePartState.Failed => "pkg-status-failed",
        _ => string.Empty,
    };
}
