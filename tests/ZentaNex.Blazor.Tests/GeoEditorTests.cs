using Bunit;
using GeoJSON.Text.Feature;
using GeoJSON.Text.Geometry;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The spatial coverage field adding areas through its geographic editor dialog.</summary>
public class GeoEditorTests
{
    [Fact]
    public async Task A_box_typed_in_and_a_point_picked_on_the_map_become_features()
    {
        using var host = new BlazorHost();
        // The editor's map starts; its geometry goes to the map on every change.
        host.JSInterop.Setup<bool>("geoControl.init", invocation => invocation.Arguments[1] is true).SetResult(true);
        List<Feature>? features = null;
        var cut = host.Render(builder =>
        {
            builder.OpenComponent<FluentProviders>(0);
            builder.CloseComponent();
            builder.OpenComponent<GeoControl>(1);
            builder.AddComponentParameter(2, nameof(GeoControl.Multiple), true);
            builder.AddComponentParameter(3, nameof(GeoControl.Values), features);
            builder.AddComponentParameter(4, nameof(GeoControl.ValuesChanged),
                EventCallback.Factory.Create<List<Feature>?>(this, value => features = value));
            builder.CloseComponent();
        });

        async Task<IRenderedComponent<GeoEditorDialog>> OpenInModeAsync(string mode)
        {
            _ = cut.Find(".metaform-ref-add").ClickAsync(new());
            var dialog = cut.WaitForComponent<GeoEditorDialog>();
            await dialog.FindAll(".metaform-geoeditor-mode").Single(button => button.TextContent.Trim() == mode).ClickAsync(new());
            return dialog;
        }
        async Task SaveAsync(IRenderedComponent<GeoEditorDialog> dialog) =>
            await dialog.FindAll("fluent-button").Single(button => button.TextContent.Trim() == "Add area").ClickAsync(new());

        // North, south, west and east typed in give a closed rectangle with its bounding box.
        var box = await OpenInModeAsync("Box");
        var numbers = box.FindComponents<FluentNumberInput<double?>>();
        double[] edges = [47.8, 45.8, 5.9, 10.5];
        for (var i = 0; i < 4; i++)
            await cut.InvokeAsync(() => numbers[i].Instance.ValueChanged.InvokeAsync(edges[i]));
        await SaveAsync(box);
        var area = Assert.Single(features!);
        Assert.Equal([5.9, 45.8, 10.5, 47.8], area.BoundingBoxes);
        var ring = Assert.IsType<Polygon>(area.Geometry).Coordinates[0].Coordinates;
        Assert.Equal(5, ring.Count);
        Assert.Equal((ring[0].Latitude, ring[0].Longitude), (ring[4].Latitude, ring[4].Longitude));
        Assert.Contains(ring, corner => corner is { Latitude: 47.8, Longitude: 10.5 });

        // In point mode a click on the map sets the point, rounded, and draws it.
        var point = await OpenInModeAsync("Point");
        await cut.InvokeAsync(() => point.Instance.OnMapPick(46.9479731, 7.4474468));
        Assert.Contains(host.JSInterop.Invocations["geoControl.render"],
            invocation => invocation.Arguments[1] is JsGeometry { Point: { Lat: 46.94797, Lng: 7.44745 } });
        await SaveAsync(point);
        Assert.Equal(2, features!.Count);
        var position = Assert.IsType<Point>(features[1].Geometry).Coordinates;
        Assert.Equal((46.94797, 7.44745), (position.Latitude, position.Longitude));
    }

    [Fact]
    public async Task A_search_box_cleared_while_the_gazetteer_loads_keeps_the_recent_places()
    {
        using var host = new BlazorHost();
        var loaded = new TaskCompletionSource();
        host.Services.AddScoped<IGazetteerTsvSource>(_ => new SlowGazetteer(loaded.Task));
        var cut = host.Render(builder =>
        {
            builder.OpenComponent<FluentProviders>(0);
            builder.CloseComponent();
            builder.OpenComponent<GeoControl>(1);
            builder.AddComponentParameter(2, nameof(GeoControl.Multiple), true);
            builder.CloseComponent();
        });
        _ = cut.Find(".metaform-ref-add").ClickAsync(new());
        var dialog = cut.WaitForComponent<GeoEditorDialog>();
        await dialog.FindAll(".metaform-geoeditor-mode").Single(button => button.TextContent.Trim() == "Place").ClickAsync(new());
        var search = dialog.FindComponents<FluentTextInput>().Single(input => input.Instance.TextInputType == TextInputType.Search);

        // "Bern" waits for the gazetteer to load; the box is cleared meanwhile, and the late answer is dropped.
        var bern = cut.InvokeAsync(() => search.Instance.ValueChanged.InvokeAsync("Bern"));
        await cut.InvokeAsync(() => search.Instance.ValueChanged.InvokeAsync(""));
        loaded.SetResult();
        await bern;
        Assert.Contains("No recent places", dialog.Markup);
        Assert.Empty(dialog.FindAll(".metaform-geoeditor-result"));
    }

    /// <summary>The bundled gazetteer, handed over once the test lets it load.</summary>
    private sealed class SlowGazetteer(Task loaded) : IGazetteerTsvSource
    {
        public async Task<string> ReadTsvAsync()
        {
            await loaded;
            return await new EmbeddedGazetteerTsvSource().ReadTsvAsync();
        }
    }
}
