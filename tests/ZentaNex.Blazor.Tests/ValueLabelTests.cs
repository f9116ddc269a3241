using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Edits;

namespace ZentaNex.Blazor.Tests;

/// <summary>A value label set edited in its metadata form, as the variables view shows it.</summary>
public class ValueLabelTests
{
    private const string ValuesUri = "https://datadocumentation.org/ns/datadoc#values";

    [Fact]
    public async Task Value_labels_are_added_labelled_and_removed_through_the_edit_history()
    {
        using var host = new BlazorHost();
        host.Services.GetRequiredService<MetadataContext>().LoadEmbedded();
        var values = new PropertyInlineEntityCollection(ValuesUri) { Values = [] };
        var set = new EntityResponse
        {
            Id = Guid.NewGuid(),
            ShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabels",
            Properties = [new EntityProperty { Value = values, Etag = "a", UserEditable = true }]
        };
        var dataset = new EntityResponse { Id = Guid.NewGuid(), ShapeUri = "http://www.w3.org/ns/dcat#Dataset", Properties = [] };
        var cut = host.Render<ValueLabelSetEditor>(parameters => parameters
            .Add(editor => editor.Dataset, dataset)
            .Add(editor => editor.ValueLabelSet, set));

        await cut.Find(".metaform-ref-add").ClickAsync(new());
        await cut.Find(".metaform-ref-add").ClickAsync(new());
        Assert.Equal(2, values.Values!.Count);
        Assert.Equal(["1", "2"], cut.FindAll(".metaform-vl-notation").Select(input => input.GetAttribute("value")));

        await cut.FindAll(".metaform-vl-labels input")[1].ChangeAsync(new() { Value = "Female" });
        await cut.FindAll(".metaform-vl-labels input")[0].ChangeAsync(new() { Value = "Male" });
        Assert.Contains("Female", cut.FindAll(".metaform-vl-labels input")[1].GetAttribute("value"));
        Assert.True(host.Services.GetRequiredService<EditService>().HasAnyChanges);

        await cut.FindAll(".metaform-vl-delete")[0].ClickAsync(new());
        Assert.Equal(["2"], cut.FindAll(".metaform-vl-notation").Select(input => input.GetAttribute("value")));
        Assert.Single(values.Values!);
    }
}
