/*
 * Shows the Content string, such as formatted JSON, inside a 700px-wide panel capped at 600px high
 * that scrolls on overflow. Line breaks are kept and long unbroken text wraps. A null Content
 * leaves the pre block empty.
 */
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Modals;

public class JsonViewDialog : ComponentBase
{
    [Parameter] public string? Content { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "style", "width: 700px; max-height: 600px; overflow: auto;");
        __builder.OpenElement(2, "pre");
        __builder.AddAttribute(3, "style", "white-space: pre-wrap; word-break: break-all; font-size: 0.85em; font-family: monospace;");
        __builder.AddContent(4, Content);
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
