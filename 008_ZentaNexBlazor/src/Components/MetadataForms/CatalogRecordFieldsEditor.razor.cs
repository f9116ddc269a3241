/*
 * Shows a catalog record's identifier, creation time and type as three read-only text inputs
 * stacked inside a FluentStack. Every value is read from the CatalogRecord parameter on each
 * render, and nothing is written back because each input is ReadOnly and has no change callback.
 * The creation time is converted to local time and formatted before display. The type shown is
 * TypeLabel when one is supplied, and the record's ShapeUri otherwise.
 */
using Renbetra.Data.Metadata.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

/// <summary>
/// Shows the identifier, created date, and type of the catalog record being edited as read-only fields.
/// </summary>
public class CatalogRecordFieldsEditor : ComponentBase
{
    /// <summary>Gets or sets the catalog record being edited.</summary>
    [Parameter] public required CatalogRecord CatalogRecord { get; set; }

    /// <summary>Gets or sets a display label overriding the raw shape URI.</summary>
    [Parameter] public string? TypeLabel { get; set; }

    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The stack arranges its children vertically, stretches them across its width and puts a
        // gap of 16 between them.
        __builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentStack>(0);
        __builder.AddComponentParameter(1, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.FluentUI.AspNetCore.Components.Orientation>(Microsoft.FluentUI.AspNetCore.Components.Orientation.Vertical));
        __builder.AddComponentParameter(2, "HorizontalAlignment", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.FluentUI.AspNetCore.Components.HorizontalAlignment>(Microsoft.FluentUI.AspNetCore.Components.HorizontalAlignment.Stretch));
        __builder.AddComponentParameter(3, "VerticalGap", (object)"16");
        // The child content is a lambda that writes into its own builder. It uses the sequence
        // numbers that follow the outer ones, so every position in this component's tree keeps a
        // distinct number.
        __builder.AddAttribute(4, "ChildContent", (RenderFragment)((Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2) =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentTextInput>(6);
            __builder2.AddComponentParameter(7, "AutoComplete", (object)"off");
            __builder2.AddComponentParameter(8, "Style", (object)"width: 100%;");
            __builder2.AddComponentParameter(9, "Label", (object)"Identifier");
            // The text comes from the Id's own ToString, so its format depends on the Id's type.
            __builder2.AddComponentParameter(10, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(CatalogRecord.Id.ToString()));
            __builder2.AddComponentParameter(11, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(12, "\r\n    ");
            __builder2.OpenElement(13, "div");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentTextInput>(14);
            __builder2.AddComponentParameter(15, "AutoComplete", (object)"off");
            __builder2.AddComponentParameter(16, "Style", (object)"width: 100%;");
            __builder2.AddComponentParameter(17, "Label", (object)"Created");
            // ToLocalTime uses the time zone of the process that renders the component. The format
            // string gives an abbreviated month, the day without a leading zero, a four-digit
            // year, and a 12-hour clock with an AM/PM designator, with month and designator names
            // taken from the current culture.
            __builder2.AddComponentParameter(18, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(CatalogRecord.CreatedAt.ToLocalTime().ToString("MMM d, yyyy h:mm tt")));
            __builder2.AddComponentParameter(19, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(20, "\r\n    ");
            __builder2.OpenElement(21, "div");
            __builder2.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentTextInput>(22);
            __builder2.AddComponentParameter(23, "AutoComplete", (object)"off");
            __builder2.AddComponentParameter(24, "Style", (object)"width: 100%;");
            __builder2.AddComponentParameter(25, "Label", (object)"Type");
            // The ?? operator tests only for null, so an empty TypeLabel shows an empty box and
            // does not fall back to ShapeUri.
            __builder2.AddComponentParameter(26, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(TypeLabel ?? CatalogRecord.ShapeUri));
            __builder2.AddComponentParameter(27, "ReadOnly", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
