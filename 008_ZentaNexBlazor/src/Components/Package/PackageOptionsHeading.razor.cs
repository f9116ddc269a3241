using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Package;

/// <summary>
/// The section heading of the package writer's options column: a programmatically focusable
/// <c>h4</c>. The caller passes <see cref="Focus"/> — this component focuses itself once
/// when it becomes true, then stops.
/// </summary>
public class PackageOptionsHeading : ComponentBase
{
    private ElementReference element;
    private bool focused;

    /// <summary>Heading text.</summary>
    [Parameter] public string Text { get; set; } = string.Empty;

    /// <summary>Move focus to the heading (once, on the first render that sees it true).</summary>
    [Parameter] public bool Focus { get; set; }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag makes focusing one-shot: later renders with Focus still true do nothing, so the
        // user can move focus away without it being pulled back.
        if (Focus && !focused)
        {
            // Set before awaiting so a render that runs while FocusAsync is pending does not focus
            // a second time.
            focused = true;
            await element.FocusAsync();
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "h4");
        builder.AddAttribute(1, "class", "dlg-opt-heading");
        // A tabindex of -1 lets script focus the heading while keeping it out of the Tab order.
        builder.AddAttribute(2, "tabindex", "-1");
        builder.AddElementReferenceCapture(3, reference => element = reference);
        builder.AddContent(4, Text);
        builder.CloseElement();
    }
}
