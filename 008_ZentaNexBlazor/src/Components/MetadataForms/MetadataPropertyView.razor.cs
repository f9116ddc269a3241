/*
 * Renders one metadata property value as read-only content, choosing the output from the
 * property's runtime type. BuildRenderTree writes nothing when the Metaproperty parameter is null
 * or reports IsEmpty. Otherwise a type switch writes plain text, comma-joined lists, links or list
 * elements. A collection whose Values is null renders as if it were empty rather than throwing.
 * Single and collection concepts both go through ConceptText, so they share one format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GeoJSON.Text.Feature;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.MetadataForms;

using Renbetra.Catalog.Domain.Entities;

public class MetadataPropertyView : ComponentBase
{
    [Parameter]
    public MetapropertyBase? Metaproperty { get; set; }

    /// <summary>
    /// Returns an empty string for a null or empty concept. Otherwise it returns the English text,
    /// adding the scheme title in parentheses only when the concept is controlled and has a title;
    /// for example, text "Income" with scheme title "Topics" gives "Income (Topics)".
    /// </summary>
    private static string ConceptText(ConceptValue? value)
    {
        if (value is null || value.IsEmpty)
        {
            return string.Empty;
        }

        var text = value.Text("en");
        return value.IsControlled && value.SchemeTitle is not null ? $"{text} ({value.SchemeTitle})" : text;
    }

    /// <summary>
    /// The sequence numbers passed to the builder identify each call site for Blazor's diffing.
    /// Each must stay a constant unique to its position in the code. Calls inside loops repeat the
    /// same number on every iteration, which is expected.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Metaproperty is null || Metaproperty.IsEmpty)
        {
            return;
        }

        // Each case returns after writing, so only the first matching type renders, and a type
        // with no case renders nothing.
        switch (Metaproperty)
        {
            case PropertyLangString value:
                __builder.AddContent(0, value.Value);
                // A non-empty language follows the value in parentheses, as in the collection form.
                __builder.AddContent(1, string.IsNullOrEmpty(value.Language) ? string.Empty : $" ({value.Language})");
                return;
            case PropertyLangStringCollection collection:
                // Each dictionary entry becomes its own div showing the value and then the key in
                // parentheses; for example, key "de" with value "Haus" renders "Haus (de)".
                foreach (var item in collection.Values ?? new Dictionary<string, string>())
                {
                    __builder.OpenElement(2, "div");
                    __builder.AddContent(3, item.Value);
                    __builder.AddContent(4, " (");
                    __builder.AddContent(5, item.Key);
                    __builder.AddContent(6, ")");
                    __builder.CloseElement();
                }
                return;
            case PropertyString value:
                __builder.AddContent(7, value.Value);
                return;
            case PropertyStringCollection collection:
                // For an empty list, string.Join gives an empty string; for ["a", "b"] it gives
                // "a, b".
                __builder.AddContent(8, string.Join(", ", collection.Values ?? new List<string>()));
                return;
            case PropertyUrl value:
                // The same URL string serves as both the link target and the visible link text.
                __builder.OpenElement(9, "a");
                __builder.AddAttribute(10, "href", value.Value);
                __builder.AddContent(11, value.Value);
                __builder.CloseElement();
                return;
            case PropertyUrlCollection collection:
                __builder.OpenElement(12, "ul");
                foreach (var item in collection.Values ?? new List<string>())
                {
                    __builder.OpenElement(13, "li");
                    __builder.OpenElement(14, "a");
                    __builder.AddAttribute(15, "href", item);
                    __builder.AddContent(16, item);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                return;
            case PropertyDateTimeOffset value:
                // Non-string values go to the object overload of AddContent, which shows their
                // string form.
                __builder.AddContent(17, value.Value);
                return;
            case PropertyInt32 value:
                __builder.AddContent(18, value.Value);
                return;
            case PropertyInt32Collection collection:
                __builder.AddContent(19, string.Join(", ", collection.Values ?? new List<int>()));
                return;
            case PropertyInt64 value:
                __builder.AddContent(20, value.Value);
                return;
            case PropertyInt64Collection collection:
                __builder.AddContent(21, string.Join(", ", collection.Values ?? new List<long>()));
                return;
            case PropertyBool value:
                __builder.AddContent(22, value.Value);
                return;
            case PropertyBoolCollection collection:
                __builder.AddContent(23, string.Join(", ", collection.Values ?? new List<bool>()));
                return;
            case PropertyGuid value:
                __builder.AddContent(24, value.Value);
                return;
            case PropertyGuidCollection collection:
                __builder.AddContent(25, string.Join(", ", collection.Values ?? new List<Guid>()));
                return;
            case PropertyGeo value when value is not null:
                __builder.AddContent(26, value.Value);
                return;
            case PropertyGeoCollection collection:
                __builder.OpenElement(27, "ul");
                // Each feature gets its own list item and is shown in its string form.
                foreach (var item in collection.Values ?? new List<Feature>())
                {
                    __builder.OpenElement(28, "li");
                    __builder.AddContent(29, item);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                return;
            case PropertyIso8601 value:
                __builder.AddContent(30, value.Value);
                return;
            case PropertyIso8601Collection collection:
                __builder.AddContent(31, string.Join(", ", collection.Values ?? new List<Iso8601TemporalExpression>()));
                return;
            case PropertyEntityReference value:
                __builder.AddContent(32, value.Value);
                return;
            case PropertyEntityReferenceCollection collection:
                __builder.OpenElement(33, "ul");
                foreach (var item in collection.Values ?? new List<EntityRef>())
                {
                    __builder.OpenElement(34, "li");
                    __builder.AddContent(35, item.Value);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                return;
            case PropertyConcept value:
                __builder.AddContent(36, ConceptText(value.Value));
                return;
            case PropertyConceptCollection collection:
                // Empty concepts are filtered out before joining, because ConceptText would turn
                // them into empty strings and leave gaps such as "a, , b".
                __builder.AddContent(37, string.Join(", ", (collection.Values ?? new List<ConceptValue>()).Where(value => !value.IsEmpty).Select(ConceptText)));
                return;
            // The remaining cases each write their Value directly as content.
            case PropertyDataType value:
                __builder.AddContent(38, value.Value);
                return;
            case PropertyLevelOfMeasurement value:
                __builder.AddContent(39, value.Value);
                return;
            case PropertyVariableRole value:
                __builder.AddContent(40, value.Value);
                return;
            case PropertyGeographicRole value:
                __builder.AddContent(41, value.Value);
                return;
        }
    }
}
