/*
 * Wraps a multi-select autocomplete for choosing a dataset's variables, with options searched from
 * the Dataset's columns. Each search filters out columns flagged as missing values; when
 * OnlyCategorical is set, only columns with value labels remain. The selection is kept locally and
 * passed to the parent through SelectedVariablesChanged, so it supports two-way binding.
 */
using System.Linq.Expressions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

public class VariablePicker : ComponentBase
{
    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public DataFrameContext? Dataset { get; set; }

    [Parameter]
    public bool OnlyCategorical { get; set; }

    [Parameter]
    public IEnumerable<EntityResponse>? SelectedVariables { get; set; }

    [Parameter]
    public EventCallback<IEnumerable<EntityResponse>> SelectedVariablesChanged { get; set; }

    [Parameter]
    public int MaximumSelectedOptions { get; set; } = 5;

    private async Task OnDimensionSearchAsync(OptionsSearchEventArgs<EntityResponse> e)
    {
        if (Dataset is null)
        {
            return;
        }

        // Both branches drop columns flagged as missing values. The categorical branch also needs
        // a value labels identifier.
        var columnsFiltered = OnlyCategorical
            ? Dataset.Columns.Where(x => !x.GetIsFlaggedMissingValues(Dataset.MetadataContext) && x.GetValueLabelsIdentifier(Dataset.MetadataContext).HasValue)
            : Dataset.Columns.Where(x => !x.GetIsFlaggedMissingValues(Dataset.MetadataContext));

        // A column matches if its name starts with the typed text, or any of its label values
        // contains it, ignoring case. Typing "ag" finds "Age" by name, and "Wage" only through a
        // label such as "Average wage". The result is a deferred query, run when the autocomplete
        // enumerates it.
        e.Items = columnsFiltered.Where(column
            => column.GetName(Dataset.MetadataContext).StartsWith(e.Text, StringComparison.OrdinalIgnoreCase) ||
            (column.GetLabel(Dataset.MetadataContext)?.Values.Any(x => x?.Contains(e.Text, StringComparison.OrdinalIgnoreCase) == true) ?? false));

        await Task.CompletedTask;
    }

    private async Task OnSelectedVariablesChangedAsync(IEnumerable<EntityResponse> value)
    {
        // Stores the new selection before notifying, so the next render shows it even if the
        // parent does not bind the value back.
        SelectedVariables = value;
        await SelectedVariablesChanged.InvokeAsync(value);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FluentAutocomplete<EntityResponse, EntityResponse>>(0);
        builder.AddComponentParameter(1, "AutoComplete", "off");
        builder.AddComponentParameter(2, "Autofocus", true);
        builder.AddComponentParameter(3, "Label", Label);
        builder.AddComponentParameter(4, "Placeholder", "Select variables");
        builder.AddComponentParameter(5, "OnOptionsSearch",
            EventCallback.Factory.Create<OptionsSearchEventArgs<EntityResponse>>(this, OnDimensionSearchAsync));
        builder.AddComponentParameter(6, "MaximumSelectedOptions", (int?)MaximumSelectedOptions);
        builder.AddComponentParameter(7, "MaxAutoHeight", "200px");
        // Shows each option as "name - first label", for example "Age - Age in years". Without a
        // Dataset it shows the column id and an empty label.
        builder.AddComponentParameter(8, "OptionText", (Func<EntityResponse, string>)(column =>
            (Dataset is not null ? column.GetName(Dataset.MetadataContext) : column.Id.ToString())
            + " - "
            + (Dataset is not null ? column.GetFirstLabel(Dataset.MetadataContext, "") : string.Empty)));
        builder.AddComponentParameter(9, "SelectedItems", SelectedVariables);
        builder.AddComponentParameter(10, "SelectedItemsChanged",
            EventCallback.Factory.Create<IEnumerable<EntityResponse>>(this, OnSelectedVariablesChangedAsync));
        builder.AddComponentParameter(11, "SelectedItemsExpression",
            (Expression<Func<IEnumerable<EntityResponse>?>>)(() => SelectedVariables));
        builder.CloseComponent();
    }
}
