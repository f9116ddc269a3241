/*
 * Shows a value label set's metadata form beside a card listing the variables that use it. When
 * parameters arrive, the set is applied to the injected MetadataContext. The referencing variables
 * are then looked up in a cascaded map, keyed by value label set, and kept in a field that
 * rendering reads. Nothing renders until both Dataset and ValueLabelSet are set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.MetadataForms;

namespace ZentaNex.Blazor.Components.Controls;

public class ValueLabelSetEditor : ComponentBase
{
    [Inject] MetadataContext MetadataContext { get; set; } = null!;

    [Parameter] public EntityResponse? Dataset { get; set; }

    [Parameter] public EntityResponse? ValueLabelSet { get; set; }

    /// <summary>
    /// Starts as an empty list, so no badges and no "None" show until a lookup replaces it.
    /// </summary>
    List<EntityResponse> referencingVariables = [];

    [CascadingParameter]
    public Dictionary<EntityResponse, List<EntityResponse>>? VariablesByValueLabels { get; set; }

    protected override void OnParametersSet()
    {
        if (Dataset is null || ValueLabelSet is null)
            return;

        MetadataContext.Apply(ValueLabelSet);

        // If the cascaded map is missing, the call is skipped and the previous list stays. If the
        // set is not a key, TryGetValue sets the field to null, which renders the "None" badge.
        VariablesByValueLabels?.TryGetValue(ValueLabelSet, out referencingVariables);
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Matches OnParametersSet: with either parameter missing, the component renders nothing.
        if (Dataset is null || ValueLabelSet is null)
            return;

        builder.OpenComponent<FluentGrid>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<FluentGridItem>(2);
            // Each of the two grid items gets Xs 6, so on extra-small screens the form and the
            // card take half the width each.
            grid.AddComponentParameter(3, "Xs", (int?)6);
            grid.AddAttribute(4, "ChildContent", (RenderFragment)(formItem =>
            {
                formItem.OpenComponent<MetadataForm>(5);
                formItem.AddComponentParameter(6, "Entity", ValueLabelSet);
                // Falls back to English alone when the dataset reports no languages.
                formItem.AddComponentParameter(7, "ConfiguredLanguages",
                    Dataset.GetLanguages(MetadataContext) ?? new List<string> { "en" });
                formItem.CloseComponent();
            }));
            grid.CloseComponent();
            grid.AddMarkupContent(8, "\r\n    ");
            grid.OpenComponent<FluentGridItem>(9);
            grid.AddComponentParameter(10, "Xs", (int?)6);
            grid.AddAttribute(11, "ChildContent", (RenderFragment)(cardItem =>
            {
                cardItem.OpenComponent<FluentCard>(12);
                cardItem.AddAttribute(13, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<FluentText>(14);
                    card.AddAttribute(15, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(16, "Variables that use this value label set")));
                    card.CloseComponent();

                    // Null means the set was not in the map. An empty list from the map renders
                    // neither badges nor "None".
                    if (referencingVariables is not null)
                    {
                        foreach (var variable in referencingVariables)
                        {
                            card.OpenComponent<FluentBadge>(17);
                            card.AddAttribute(18, "ChildContent", (RenderFragment)(badge =>
                                badge.AddContent(19, variable.GetName(MetadataContext))));
                            card.CloseComponent();
                        }
                    }
                    else
                    {
                        card.OpenComponent<FluentBadge>(20);
                        card.AddAttribute(21, "ChildContent", (RenderFragment)(badge =>
                            badge.AddContent(22, "None")));
                        card.CloseComponent();
                    }
                }));
                cardItem.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
