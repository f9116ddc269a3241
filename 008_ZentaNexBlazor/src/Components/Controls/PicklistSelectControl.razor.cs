/*
 * A single-choice select over a list of strings, with a read-only mode set by the cascaded
 * MetadataReadOnly value. In read-only mode it shows the value as plain text, or "Not set" when it
 * is empty. Otherwise it renders a FluentSelect whose changes update Value and are passed back to
 * the parent through ValueChanged.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

public class PicklistSelectControl : ComponentBase
{
    [Parameter]
    public string? Value { get; set; }

    [Parameter]
    public EventCallback<string> ValueChanged { get; set; }

    [Parameter]
    public bool Required { get; set; }

    [Parameter]
    public IReadOnlyList<string> Options { get; set; } = [];

    [Parameter]
    public string? Placeholder { get; set; }

    [CascadingParameter(Name = "MetadataReadOnly")]
    public bool MetadataReadOnly { get; set; }

    /// <summary>
    /// A working copy of Options, rebuilt every time parameters are set, so any value inserted into
    /// it never reaches the caller's list.
    /// </summary>
    private List<string> _options = [];

    protected override void OnParametersSet()
    {
        _options = Options.ToList();
        // Keeps a value that is not among the options selectable by putting it first: with Options
        // ["A","B"] and Value "C", the list becomes ["C","A","B"].
        if (!string.IsNullOrEmpty(Value) && !_options.Contains(Value))
        {
            _options.Insert(0, Value);
        }
    }

    private Task OnValueChangedAsync(string? newValue)
    {
        // Skips the callback when the value has not changed; otherwise sets Value locally before
        // notifying the parent.
        if (newValue == Value) return Task.CompletedTask;
        Value = newValue;
        return ValueChanged.InvokeAsync(newValue);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Read-only mode renders no select at all, only the stored text.
        if (MetadataReadOnly)
        {
            if (string.IsNullOrEmpty(Value))
            {
                builder.AddMarkupContent(0, "<div class=\"metaform-readonly-empty\">Not set</div>");
                return;
            }

            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "metaform-readonly");
            builder.AddContent(3, Value);
            builder.CloseElement();
            return;
        }

        builder.OpenComponent<FluentSelect<string, string>>(4);
        builder.AddComponentParameter(5, "Items", (IEnumerable<string>)_options);
        builder.AddComponentParameter(6, "OptionText", (Func<string, string>)(option => option));
        builder.AddComponentParameter(7, "OptionValue", (Func<string, string>)(option => option));
        builder.AddComponentParameter(8, "Required", (bool?)Required);
        builder.AddComponentParameter(9, "Placeholder", Placeholder);
        builder.AddComponentParameter(10, "Style", "width: 100%;");
        builder.AddComponentParameter(11, "Value", Value);
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, OnValueChangedAsync));
        builder.CloseComponent();
    }
}
