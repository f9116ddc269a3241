/*
 * Renders one variable's value labels as a table of rows, each showing the code and label and,
 * where statistics exist for that code, a proportional bar and a record count. OnParametersSet
 * joins Row.ValueLabelsByNotation with the valid category statistics by notation and stores the
 * sorted result in Rows. BuildRenderTree then reads Rows and emits markup only when it is
 * non-empty. Width turns each row's fraction into the CSS width of its bar.
 */
#pragma warning disable 1591

namespace ZentaNex.Blazor.Components.Variables
{
    #line hidden
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Forms;
    using Microsoft.AspNetCore.Components.Rendering;
    using Microsoft.AspNetCore.Components.Routing;
    using Microsoft.AspNetCore.Components.Web;
    using Microsoft.JSInterop;
    using BlazorDatasheet.Core.Data;
    using BlazorDatasheet.DataStructures.Geometry;
    using BlazorDatasheet.Formula.Core;
    using Renbetra.Catalog.Domain.Entities;
    using ZentaNex.Blazor.Helpers;
    using ZentaNex.Blazor.Services;
    #line 1 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
using System.Globalization;

#line default
#line hidden
#nullable restore
    public partial class ValueLabelsTable : global::Microsoft.AspNetCore.Components.ComponentBase
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
#nullable restore
#line 29 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
 // Rows is empty when the variable has no value labels, so the whole table, including its header,
 // is then omitted.
 if (Rows.Count > 0)
{

#line default
#line hidden
#nullable restore
            // The integer first arguments are fixed per markup position so the renderer can match
            // elements between renders; they must stay unique and stable.
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "vv-vl");
            // Exposes Row.ColorVar as the custom property --measure-color on the container, where
            // nested styles can read it through var().
            __builder.AddAttribute(2, "style", "--measure-color: " + (
#nullable restore
#line 32 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
                                         Row.ColorVar

#line default
#line hidden
#nullable disable
            ) + ";");
            __builder.AddMarkupContent(3, "<div class=\"vv-vl-head\"><span class=\"vv-vl-code\">Value</span>\r\n            <span class=\"vv-vl-label\">Label</span>\r\n            <span class=\"vv-vl-records\">Records</span></div>");
#nullable restore
#line 37 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
 foreach (var row in Rows)
{

#line default
#line hidden
#nullable restore
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "vv-vl-row");
            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "class", "vv-vl-code vv-mono");
            __builder.AddContent(8, 
#nullable restore
#line 40 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
                                              row.Code

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(9, "\r\n                ");
            __builder.OpenElement(10, "span");
            __builder.AddAttribute(11, "class", "vv-vl-label");
            __builder.AddContent(12, 
#nullable restore
#line 41 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
                                                row.Label

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n                ");
            __builder.OpenElement(14, "span");
            __builder.AddAttribute(15, "class", "vv-vl-records");
#nullable restore
#line 43 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
 // Only labels whose notation matched a valid category carry a count; the rest leave the records
 // cell empty.
 if (row.Count is { } count)
{

#line default
#line hidden
#nullable restore
                __builder.OpenElement(16, "span");
                __builder.AddAttribute(17, "class", "vv-vl-bar");
                __builder.OpenElement(18, "span");
                __builder.AddAttribute(19, "style", "width: " + (
#nullable restore
#line 45 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
                                                           Width(row.Fraction)

#line default
#line hidden
#nullable disable
                ) + ";");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(20, "\r\n                        ");
                __builder.OpenElement(21, "span");
                __builder.AddAttribute(22, "class", "vv-vl-count");
                __builder.AddContent(23, 
#nullable restore
#line 46 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
                                              StatFormatting.Count(count)

#line default
#line hidden
#nullable disable
                );
                __builder.CloseElement();
}

#line default
#line hidden
#nullable restore
            // Closes the records span and then the row div, in the reverse order of opening.
            __builder.CloseElement();
            __builder.CloseElement();
}

#line default
#line hidden
#nullable restore
            __builder.CloseElement();
}

#line default
#line hidden
#nullable restore
        }
        #pragma warning restore 1998
#nullable restore
#line 10 "/Users/builder/Source/repos/ItemsAndComplexity/ZentaNex/Code/Libraries/ZentaNex.Blazor/Components/Variables/ValueLabelsTable.razor"
       
    /// <summary>
    /// Required, and read unchecked in OnParametersSet, so a null Row would throw there.
    /// </summary>
    [Parameter] public required VariableRowModel Row { get; set; }

    private List<LabelRow> Rows { get; set; } = new();

    /// <summary>
    /// Runs on every parameter change and rebuilds Rows from scratch.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A fresh list keeps rows from a previous Row from surviving when the new one has no
        // labels.
        Rows = new List<LabelRow>();
        if (Row.ValueLabelsByNotation is not { Count: > 0 })
        {
            return;
        }

        // Maps each valid category's notation to its frequency; a repeated notation keeps the last
        // frequency seen, and missing Stats yields an empty map.
        var validFrequencies = new Dictionary<string, double>();
        foreach (var category in Row.Stats?.ValidCategoryStatistics ?? [])
        {
            validFrequencies[category.Notation] = category.Frequency;
        }
        var validTotal = Row.ValidCategoryTotal;

        foreach (var label in Row.ValueLabelsByNotation)
        {
            var found = validFrequencies.TryGetValue(label.Key, out var frequency);
            // The cast truncates any fractional frequency, so 25.7 is counted as 25.
            var count = found ? (long?)frequency : null;
            // Example: frequency 25 with validTotal 200 gives 0.125; an unmatched label or a total
            // of zero gives 0.
            var fraction = found && validTotal > 0 ? frequency / validTotal : 0;
            Rows.Add(new LabelRow(label.Key, label.Value, count, fraction));
        }

        // Unmatched labels map to -1 and so sort after any non-negative count; ties are ordered by
        // code, ignoring case, e.g. "a", "B", "c".
        Rows = Rows
            .OrderByDescending(row => row.Count ?? -1)
            .ThenBy(row => row.Code, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Clamps to 0..1 before scaling, so 1.3 gives "100%" and 0.125 gives "12.5%". The invariant
    /// culture keeps the decimal point a dot in CSS regardless of the user's locale.
    /// </summary>
    private static string Width(double fraction) =>
        (Math.Clamp(fraction, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Count is null when the code had no matching valid category; Fraction is then 0.
    /// </summary>
    private readonly record struct LabelRow(string Code, string Label, long? Count, double Fraction);

#line default
#line hidden
#nullable disable
    }
}
#pragma warning restore 1591
