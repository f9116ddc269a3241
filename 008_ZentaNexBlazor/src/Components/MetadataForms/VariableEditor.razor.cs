/*
 * Shows a variable's name, data type and logical type as three read-only text inputs, laid out
 * inside a card inside a vertical stack. Nothing renders until both the Dataset and Variable
 * parameters are set, and Dataset is used only in that check. Each value comes from a Get call on
 * Variable that receives the injected MetadataContext, and these calls run again on every render.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

public class VariableEditor : ComponentBase
{
    [Parameter]
    public EntityResponse? Dataset { get; set; }

    [Parameter]
    public EntityResponse? Variable { get; set; }

    [Inject]
    private MetadataContext MetadataContext { get; set; } = default!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // If either parameter is missing, the component renders as empty instead of showing a
        // partial form.
        if (Dataset is null || Variable is null)
        {
            return;
        }

        __builder.OpenComponent<FluentStack>(0);
        __builder.AddComponentParameter(1, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical);
        __builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.Stretch);
        // The child content is passed as a RenderFragment lambda, and each nested builder renders
        // one level of nesting. Variable is read when the fragment runs, not when it is created.
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenComponent<FluentCard>(4);
            // Passed as a bool so it matches the component's parameter type.
            __builder2.AddComponentParameter(5, "AreaRestricted", false);
            __builder2.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder3) =>
            {
                __builder3.OpenComponent<FluentStack>(7);
                __builder3.AddComponentParameter(8, "Orientation", Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical);
                // The gap is passed as the string "20", not as a number.
                __builder3.AddComponentParameter(9, "VerticalGap", "20");
                __builder3.AddAttribute(10, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder4) =>
                {
                    __builder4.OpenElement(11, "div");
                    __builder4.OpenComponent<FluentTextInput>(12);
                    __builder4.AddComponentParameter(13, "Label", "Name");
                    // Each input is read-only and no value-changed callback is bound, so the form
                    // only displays values and never writes them back.
                    __builder4.AddComponentParameter(14, "Value", Variable.GetName(MetadataContext));
                    __builder4.AddComponentParameter(15, "ReadOnly", true);
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                    // Adds whitespace markup between the field divs, with no effect on the values
                    // shown.
                    __builder4.AddMarkupContent(16, "\r\n\r\n            ");
                    __builder4.OpenElement(17, "div");
                    __builder4.OpenComponent<FluentTextInput>(18);
                    __builder4.AddComponentParameter(19, "Label", "Data Type");
                    // The data type result is converted with ToString so the input receives text.
                    __builder4.AddComponentParameter(20, "Value", Variable.GetDataType(MetadataContext).ToString());
                    __builder4.AddComponentParameter(21, "ReadOnly", true);
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                    __builder4.AddMarkupContent(22, "\r\n\r\n            ");
                    __builder4.OpenElement(23, "div");
                    __builder4.OpenComponent<FluentTextInput>(24);
                    __builder4.AddComponentParameter(25, "Label", "Logical Type");
                    __builder4.AddComponentParameter(26, "Value", Variable.GetLogicalType(MetadataContext).ToString());
                    __builder4.AddComponentParameter(27, "ReadOnly", true);
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }
}
