using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// One titled section of radio-style picker rows. Each section is passed already
/// filtered/flattened; this component just renders the rows, and one pick wins.
/// </summary>
public class ProfileTermList : ComponentBase
{
    /// <summary>Heading shown above this group's rows (e.g. "From ontology", "Related properties").</summary>
    [Parameter, EditorRequired] public string Heading { get; set; } = string.Empty;

    /// <summary>The rows to render, in order. Rows whose Term.AlreadyInShape is true are rendered disabled.</summary>
    [Parameter, EditorRequired] public IReadOnlyList<ProfileTermRow> Rows { get; set; } = [];

    /// <summary>Currently highlighted row's term; set by the parent in response to <see cref="ChosenChanged"/>.</summary>
    [Parameter] public ProfileTerm? Chosen { get; set; }

    /// <summary>Two-way binding partner for <see cref="Chosen"/>.</summary>
    [Parameter] public EventCallback<ProfileTerm> ChosenChanged { get; set; }

    // Cache of last-rendered inputs: ShouldRender suppresses redundant renders. Rows is compared
    // by reference, so the parent must allocate a fresh rows list whenever the rows change.
    private IReadOnlyList<ProfileTermRow>? _renderedRows;
    private ProfileTerm? _renderedChosen;
    private string? _renderedHeading;

    protected override bool ShouldRender()
    {
        // Any one changed input re-renders the whole group. Rows and Chosen are compared by
        // reference, so mutating the same list or term in place is not picked up. Heading is
        // compared ordinally.
        var shouldRender = !ReferenceEquals(Rows, _renderedRows)
            || !ReferenceEquals(Chosen, _renderedChosen)
            || !string.Equals(Heading, _renderedHeading, StringComparison.Ordinal);
        // The cache is updated even when the render is skipped, so the next comparison is always
        // against the latest parameters.
        _renderedRows = Rows;
        _renderedChosen = Chosen;
        _renderedHeading = Heading;
        return shouldRender;
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "pe-group-label");
        __builder.AddContent(2, Heading);
        __builder.CloseElement();
        foreach (var row in Rows)
        {
            __builder.OpenElement(3, "button");
            __builder.AddAttribute(4, "type", "button");
            // Only the row whose Term is the same instance as Chosen gets "active". An equal but
            // distinct term object leaves every row unhighlighted.
            __builder.AddAttribute(5, "class", "pe-pick-row pe-pick-row-wide " + (ReferenceEquals(row.Term, Chosen) ? "active" : ""));
            // Passing a bool lets Blazor add or drop the disabled attribute, so terms already in
            // the shape cannot be clicked.
            __builder.AddAttribute(6, "disabled", row.Term.AlreadyInShape);
            // The lambda captures this iteration's row, so each button reports its own term. The
            // parent must feed the result back through Chosen for the highlight to move.
            __builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChosenChanged.InvokeAsync(row.Term)));

            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "pe-pick-text");
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "pe-pick-title");
            __builder.AddContent(12, row.Label);
            __builder.AddMarkupContent(13, "\r\n                ");
            __builder.OpenElement(14, "span");
            __builder.AddAttribute(15, "class", "pe-mono pe-muted pe-inline-iri");
            __builder.AddContent(16, row.Compact);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n            ");
            __builder.OpenElement(18, "span");
            __builder.AddAttribute(19, "class", "pe-pick-meta");
            __builder.AddContent(20, row.Meta);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(21, "\r\n        ");
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "pe-badge pe-badge-neutral");
            // Disabled rows show the reason in the badge instead of their source.
            __builder.AddContent(24, row.Term.AlreadyInShape ? "Already in this shape" : row.Source);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The hint only appears when the list is empty; the heading is still rendered above it.
        if (Rows.Count == 0)
            __builder.AddMarkupContent(25, "<div class=\"pe-empty\">No term matches. Enter the property's IRI below.</div>");
    }

    /// <summary>
    /// One picker row: the term plus the label, compact IRI, meta text and source it is rendered with.
    /// </summary>
    public sealed record ProfileTermRow(ProfileTerm Term, string Label, string Compact, string Meta, string Source);
}
