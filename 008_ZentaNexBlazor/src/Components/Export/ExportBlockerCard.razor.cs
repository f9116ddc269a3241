/*
 * Renders a status card for export blockers: an error icon, a title that counts the affected
 * variables, up to six blocker rows, an overflow note and, if any blocker has a fix, a note about
 * options. Each row shows the blocker's name (as a button or as plain text), its message, and a
 * button for its fix if it has one. Clicks never change state here. They only raise FixRequested
 * with the fix or VariableRequested with the column, and the host acts on them and passes back new
 * Blockers.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using ErrorCircle = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20.ErrorCircle;

namespace ZentaNex.Blazor.Components.Export;

/// <summary>
/// Lists why the dataset cannot be written to the chosen format as configured,
/// with a button for each blocker that carries a fix.
/// </summary>
public class ExportBlockerCard : ComponentBase
{
    /// <summary>
    /// This is the most rows the card renders. With 9 blockers, 6 rows appear and the note reports
    /// "and 3 more".
    /// </summary>
    private const int Limit = 6;

    /// <summary>
    /// Blockers the dataset cannot be exported past.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ExportBlocker> Blockers { get; set; } = [];

    /// <summary>
    /// Disables the buttons that apply a blocker's <see cref="ExportBlocker.Fix"/>.
    /// </summary>
    [Parameter]
    public bool Disabled { get; set; }

    /// <summary>
    /// Raised with the fix whose button was clicked, so the caller applies it; the card
    /// never edits its host's settings directly.
    /// </summary>
    [Parameter]
    public EventCallback<ExportFix> FixRequested { get; set; }

    /// <summary>
    /// Raised when the name of a blocker's variable is clicked, with that blocker's
    /// column. Blockers that name no variable never raise this.
    /// </summary>
    [Parameter]
    public EventCallback<int?> VariableRequested { get; set; }

    /// <summary>
    /// Name of the export format, shown in the title.
    /// </summary>
    [Parameter]
    public string FormatLabel { get; set; } = string.Empty;

    private string Title
    {
        get
        {
            // Counts distinct variables, not blockers. Blockers with columns 3, 3, 5 and null give
            // 2, because the repeated 3 collapses and the null is dropped.
            var count = Blockers.Select(blocker => blocker.Column).Where(column => column.HasValue).Distinct().Count();
            // A count of 0 covers both an empty list and blockers that all lack a column, so the
            // title then speaks of the whole export.
            return count switch
            {
                0 => $"This export cannot be written to {FormatLabel} as configured",
                1 => $"1 variable cannot be written to {FormatLabel} as configured",
                _ => $"{count} variables cannot be written to {FormatLabel} as configured",
            };
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-decision exp-blocker");
        // The ARIA status role makes the card a polite live region.
        builder.AddAttribute(2, "role", "status");

        builder.OpenComponent<FluentIcon<ErrorCircle>>(3);
        builder.AddComponentParameter(4, "Value", new ErrorCircle());
        // Color.Custom with "currentColor" makes the icon take the text colour from the card's CSS
        // classes.
        builder.AddComponentParameter(5, "Color", (Color?)Color.Custom);
        builder.AddComponentParameter(6, "CustomColor", "currentColor");
        builder.AddComponentParameter(7, "Class", "dlg-decision-icon");
        builder.CloseComponent();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "dlg-decision-text");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "dlg-decision-title");
        builder.AddContent(13, Title);
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "exp-blocker-rows");
        foreach (var blocker in Blockers.Take(Limit))
        {
            // A local copy, so each name button's lambda captures its own row's column.
            var column = blocker.Column;
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "exp-blocker-row");

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "exp-blocker-text");
            // The name becomes a button only when there is a column to report and the host
            // listens. Otherwise a named blocker falls back to the span below, and an unnamed one
            // shows only its message.
            if (blocker.Name is not null && column.HasValue && VariableRequested.HasDelegate)
            {
                builder.OpenElement(21, "button");
                builder.AddAttribute(22, "type", "button");
                builder.AddAttribute(23, "class", "exp-blocker-name");
                builder.AddAttribute(24, "title", "Show this variable");
                // column.Value cannot throw here, because the condition above checked HasValue.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VariableRequested.InvokeAsync(column.Value)));
                builder.AddContent(26, blocker.Name);
                builder.CloseElement();
            }
            else if (blocker.Name is not null)
            {
                builder.OpenElement(27, "span");
                builder.AddAttribute(28, "class", "exp-blocker-name");
                builder.AddContent(29, blocker.Name);
                builder.CloseElement();
            }

            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "exp-blocker-message");
            builder.AddContent(32, blocker.Message);
            builder.CloseElement();
            builder.CloseElement();

            // Blockers without a Fix get no button. The pattern variable captures this row's fix
            // for the click lambda.
            if (blocker.Fix is { } fix)
            {
                builder.OpenComponent<FluentButton>(33);
                // Disabled applies to every fix button at once; name buttons stay clickable.
                builder.AddComponentParameter(34, "Disabled", Disabled);
                builder.AddComponentParameter(35, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => FixRequested.InvokeAsync(fix)));
                builder.AddComponentParameter(36, "ChildContent", (RenderFragment)(content => content.AddContent(37, fix.Label)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // The note sits inside the rows container after the last shown row. With 8 blockers it
        // reads "and 2 more, marked in the list below."
        if (Blockers.Count > Limit)
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "dlg-csv-muted");
            builder.AddContent(40, "and ");
            builder.AddContent(41, Blockers.Count - Limit);
            builder.AddContent(42, " more, marked in the list below.");
            builder.CloseElement();
        }

        builder.CloseElement();

        // Checks every blocker, not only the six shown, so the note also appears when the only
        // fixable blocker is in the overflow.
        if (Blockers.Any(blocker => blocker.Fix is not null))
        {
            builder.AddMarkupContent(43, "<div class=\"dlg-csv-muted\">Each fix changes an option. Options shows what changed.</div>");
        }

        // Closes the text column and then the outer card.
        builder.CloseElement();
        builder.CloseElement();
    }
}
