/*
 * Renders a nullable boolean as Yes and No toggle buttons plus a Clear button, or as plain text
 * when the cascaded MetadataReadOnly flag is set. Each button goes through SetValue, which stores
 * the new value locally and then raises ValueChanged, so the control suits two-way binding on
 * Value. The not-set state is null and can be reached from the editor only through Clear.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Three-state value control for a boolean metadata field - Yes / No /
/// not-set - rendered as two toggle buttons with a Clear control.
/// </summary>
public class BooleanSegmentedControl : ComponentBase
{
    /// <summary>
    /// Null means not set; true or false adds the "on" class and the accent icon colour to the
    /// matching button.
    /// </summary>
    [Parameter]
    public bool? Value { get; set; }

    [Parameter]
    public EventCallback<bool?> ValueChanged { get; set; }

    [Parameter]
    public bool Required { get; set; }

    /// <summary>
    /// Label or caption content rendered above the control - the boolean
    /// equivalent of a FluentTextField's Label attribute.
    /// </summary>
    [Parameter]
    public RenderFragment LabelTemplate { get; set; }

    /// <summary>
    /// Bound by cascade name, so only an ancestor cascading a value named "MetadataReadOnly"
    /// switches to text display; without one it stays false and the control is editable.
    /// </summary>
    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    /// <summary>
    /// Clicking the option that is already selected hits the equality guard and does nothing, so a
    /// choice is never toggled off this way. Value is assigned before the callback so the next
    /// render shows the choice even if the parent does not pass a new value back.
    /// </summary>
    private async Task SetValue(bool? newValue)
    {
        if (Value == newValue) return;
        Value = newValue;
        await ValueChanged.InvokeAsync(newValue);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (LabelTemplate != null)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "style", "margin-bottom: 9px;");
            __builder.AddContent(2, LabelTemplate);
            __builder.CloseElement();
        }

        // Returns before any editing markup is built, so neither the option buttons nor Clear
        // appear; the label above is still rendered.
        if (MetadataReadOnly)
        {
            if (Value != null)
            {
                __builder.OpenElement(3, "div");
                __builder.AddAttribute(4, "class", "metaform-readonly");
                __builder.AddContent(5, Value.Value ? "Yes" : "No");
                __builder.CloseElement();
            }
            else
            {
                // Each branch uses its own sequence numbers so Blazor's diffing can tell the set
                // and not-set outputs apart.
                __builder.AddMarkupContent(6, "<div class=\"metaform-readonly-empty\">Not set</div>");
            }
            return;
        }

        __builder.OpenElement(7, "div");
        __builder.AddAttribute(8, "class", "metaform-bool");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "metaform-bool-group");
        __builder.AddAttribute(11, "role", "group");

        __builder.OpenElement(12, "button");
        __builder.AddAttribute(13, "type", "button");
        // When the option is not selected the class string keeps a trailing space, e.g.
        // "metaform-bool-opt first ", which has no effect on matching.
        __builder.AddAttribute(14, "class", "metaform-bool-opt first " + (Value == true ? "on" : ""));
        __builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(true)));
        __builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Checkmark>>(16);
        __builder.AddComponentParameter(17, "Value", new Icons.Regular.Size16.Checkmark());
        __builder.AddComponentParameter(18, "Color", (Color?)Color.Custom);
        __builder.AddComponentParameter(19, "Style", Value == true ? "color: var(--accent-fill-rest);" : "color: var(--neutral-foreground-hint);");
        __builder.CloseComponent();
        __builder.AddMarkupContent(20, " Yes ");
        __builder.CloseElement();

        __builder.AddMarkupContent(21, " ");

        __builder.OpenElement(22, "button");
        __builder.AddAttribute(23, "type", "button");
        __builder.AddAttribute(24, "class", "metaform-bool-opt last " + (Value == false ? "on" : ""));
        __builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(false)));
        __builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Dismiss>>(26);
        __builder.AddComponentParameter(27, "Value", new Icons.Regular.Size16.Dismiss());
        __builder.AddComponentParameter(28, "Color", (Color?)Color.Custom);
        __builder.AddComponentParameter(29, "Style", Value == false ? "color: var(--accent-fill-rest);" : "color: var(--neutral-foreground-hint);");
        __builder.CloseComponent();
        __builder.AddMarkupContent(30, " No ");
        __builder.CloseElement();

        __builder.CloseElement();

        // Clear is shown only while a value is set, since SetValue(null) on a null value would
        // return without raising anything.
        if (Value != null)
        {
            __builder.OpenElement(31, "button");
            __builder.AddAttribute(32, "type", "button");
            __builder.AddAttribute(33, "class", "metaform-bool-clear");
            __builder.AddAttribute(34, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(null)));
            __builder.AddContent(35, "Clear");
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }
}
