using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Package;

/// <summary>
/// Lists the package's groups in two columns, each with an include checkbox, a state badge and an
/// Options link. It changes nothing itself and only raises PartToggled and OptionsRequested.
/// </summary>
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
    /// This is recounted from Content.Options on every render, so it follows toggles once the
    /// parent passes new options back in.
    /// </summary>
    private int Picked => PackageLayout.Included(Content.Options).Count;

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
        // The count reads as, for example, "3 of 12": 3 parts included out of all 12 in the
        // layout.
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
        foreach (var group in PackageDisplay.LeftGroups)
        {
            // Every group in a column shares one sequence number, so rows are matched by position
            // when the column re-renders.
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

    /// <summary>How one group's row is rendered.</summary>
    private RenderFragment<PackageGroup> Group => group => builder =>
    {
        // ── The part checkbox ────────────────────────────────────────────
        var current = group.Part;
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "class", "pkg-part-toggle");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "checked", Content.Options.Includes(current));
        // Disabled only greys out the checkboxes. The Options links stay usable.
        builder.AddAttribute(5, "disabled", Disabled);
        // The handler closes over current, so each row reports its own part. A change value that
        // is not boolean true counts as exclude.
        builder.AddAttribute(6, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
            this, args => PartToggled.InvokeAsync((current, args.Value is true))));
        builder.CloseElement();
        builder.AddContent(7, PackageLayout.Label(group.Part));
        builder.CloseElement();

        // The state's wording, where there is any.
        if (group.Status is { } state and not PackagePartState.Included)
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", $"pkg-status {StatusClass(state)}");
            builder.AddContent(10, state.Label());
            builder.CloseElement();
        }

        // The group's settings are one settings page, reached on its section.
        if (group.Part is PackagePart part)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            // This marks the link of the part the settings pane is showing, so at most one row is
            // highlighted.
            builder.AddAttribute(13, "class", $"dlg-action-link{(SelectedPart == part ? " is-selected" : "")}");
            builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => OptionsRequested.InvokeAsync(current)));
            builder.AddContent(15, "Options");
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Any state without its own class falls to an empty string, which leaves just the base
    /// pkg-status class.
    /// </summary>
    private static string StatusClass(PackagePartState state) => state switch
    {
        PackagePartState.Warn => "pkg-status-warn",
        PackagePartState.Blocked => "pkg-status-blocked",
        PackagePartState.Failed => "pkg-status-failed",
        _ => string.Empty,
    };
}
