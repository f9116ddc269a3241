/*
 * Renders a read-only block of labelled facts: a title row followed by one row per key/value pair,
 * each row holding a label span and a value span.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ZentaNex.Blazor.Components.Dialogs;

public class DialogFacts : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = "Details";

    [Parameter]
    public IEnumerable<KeyValuePair<string, string>> Facts { get; set; } =
        Array.Empty<KeyValuePair<string, string>>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dlg-facts");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dlg-facts-title");
        builder.AddContent(4, Title);
        builder.CloseElement();

        // The sequence numbers 5 to 14 repeat on every pass because Blazor ties them to code
        // position rather than to a running count, so each row diffs against the same template.
        foreach (KeyValuePair<string, string> fact in Facts)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "dlg-fact");

            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "dlg-fact-label");
            builder.AddContent(9, fact.Key);
            builder.CloseElement();

            // This whitespace text keeps the two inline spans apart when rendered.
            builder.AddMarkupContent(10, "\r\n            ");

            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "dlg-fact-value");
            // The value is repeated as a title so hovering shows it in full.
            builder.AddAttribute(13, "title", fact.Value);
            builder.AddContent(14, fact.Value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
