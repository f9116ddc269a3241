using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Edits;

namespace ZentaNex.Blazor.Tests;

/// <summary>The metadata form over a dataset's fields, editing through the registered edit service.</summary>
public class MetadataFormTests
{
    private const string TitleUri = "http://purl.org/dc/terms/title";
    private const string VersionUri = "https://schema.org/version";
    private const string RowCountUri = "https://datadocumentation.org/ns/datadoc#rowCount";

    private static EntityResponse Dataset() => new()
    {
        Id = Guid.NewGuid(),
        ShapeUri = "http://www.w3.org/ns/dcat#Dataset",
        Properties =
        [
            new EntityProperty { Value = new PropertyLangStringCollection(TitleUri) { Values = new() { ["en"] = "Survey" } }, Etag = "a", UserEditable = true },
            new EntityProperty { Value = new PropertyString(VersionUri) { Value = "1" }, Etag = "a", UserEditable = true },
            new EntityProperty { Value = new PropertyInt64(RowCountUri) { Value = 3 }, Etag = "a", UserEditable = true },
        ]
    };

    [Fact]
    public async Task Editing_a_field_changes_the_dataset_and_records_the_edit_for_saving()
    {
        using var host = new BlazorHost();
        var dataset = Dataset();
        var edited = 0;
        var cut = host.Render<MetadataForm>(parameters => parameters
            .Add(form => form.Entity, dataset)
            .Add(form => form.ConfiguredLanguages, ["en", "de"])
            .Add(form => form.PropertyEdited, () => edited++));

        // Every field shows, the multilingual title with one box a language.
        Assert.Contains("3 of 3 fields completed", cut.Find(".metaform-subtitle").TextContent);
        var inputs = cut.FindComponents<FluentTextInput>();
        Assert.Equal("Survey", inputs[0].Instance.Value);

        // The German title, the version and the row count are typed in.
        await cut.InvokeAsync(() => inputs[1].Instance.ValueChanged.InvokeAsync("Umfrage"));
        await cut.InvokeAsync(() => inputs[2].Instance.ValueChanged.InvokeAsync("2"));
        await cut.InvokeAsync(() => cut.FindComponent<FluentNumberInput<long?>>().Instance.ValueChanged.InvokeAsync(4L));

        var title = (PropertyLangStringCollection)dataset.Properties[0].Value;
        Assert.Equal(new Dictionary<string, string> { ["en"] = "Survey", ["de"] = "Umfrage" }, title.Values);
        Assert.Equal("2", ((PropertyString)dataset.Properties[1].Value).Value);
        Assert.Equal(4L, ((PropertyInt64)dataset.Properties[2].Value).Value);
        // Each edit went through the edit history, which is what marks the file as needing a save.
        Assert.True(host.Services.GetRequiredService<EditService>().HasAnyChanges);
        Assert.Equal(3, edited);
    }

    [Fact]
    public async Task A_read_only_form_and_a_conflicting_remote_change_keep_the_local_value()
    {
        using var host = new BlazorHost();
        var dataset = Dataset();
        var cut = host.Render<MetadataForm>(parameters => parameters
            .Add(form => form.Entity, dataset)
            .Add(form => form.ConfiguredLanguages, ["en"])
            .Add(form => form.ReadOnly, true));

        await cut.InvokeAsync(() => cut.FindComponents<FluentTextInput>()[1].Instance.ValueChanged.InvokeAsync("9"));
        Assert.Equal("1", ((PropertyString)dataset.Properties[1].Value).Value);
        Assert.False(host.Services.GetRequiredService<EditService>().HasAnyChanges);

        // Editable again: a remote change arriving while the field is being typed in is held as a
        // conflict. "Keep mine" keeps the local value and saves it over their revision; "Use
        // theirs" takes the next one.
        cut.Render(parameters => parameters.Add(form => form.ReadOnly, false));
        async Task ConflictAsync(string etag, string value)
        {
            var row = cut.Find($"[data-row-anchor='{VersionUri}']");
            await row.FocusInAsync(new());
            await row.InputAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = "3" });
            var theirs = new EntityProperty { Value = new PropertyString(VersionUri) { Value = value }, Etag = etag, UserEditable = true };
            await cut.InvokeAsync(() => cut.Instance.ApplyRemoteChangeAsync(theirs, Guid.NewGuid(), "Ana"));
            Assert.Contains("Ana changed this field", cut.Find(".metaform-conflict").TextContent);
        }

        await ConflictAsync("b", "5");
        await cut.FindAll(".metaform-conflict-actions fluent-button")[0].ClickAsync(new());
        Assert.Empty(cut.FindAll(".metaform-conflict"));
        var version = dataset.Properties.Single(p => p.Value.Uri == VersionUri);
        Assert.Equal(("1", "b"), (((PropertyString)version.Value).Value, version.Etag));
        Assert.True(host.Services.GetRequiredService<EditService>().HasAnyChanges);

        await ConflictAsync("c", "6");
        await cut.FindAll(".metaform-conflict-actions fluent-button")[1].ClickAsync(new());
        Assert.Empty(cut.FindAll(".metaform-conflict"));
        Assert.Equal("6", ((PropertyString)dataset.Properties.Single(p => p.Value.Uri == VersionUri).Value).Value);
    }
}
