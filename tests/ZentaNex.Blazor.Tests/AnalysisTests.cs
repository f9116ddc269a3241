using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Figures;
using ZentaNex.Blazor.Components.Controls;
using ZentaNex.Blazor.Components.Workbook;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The figure builder and the workbook editor over a small Parquet file, opened in the shell's
/// analysis view.</summary>
public class AnalysisTests
{
    [Fact]
    public async Task A_figure_built_from_chosen_columns_is_computed_and_drawn()
    {
        using var host = new BlazorHost();
        var (cut, builder, done) = await PickScatterAsync(host);
        await done;

        // The scatter is computed from the file's three rows and drawn with its axes.
        cut.WaitForAssertion(() =>
        {
            var svg = builder.Find(".fb-paper svg");
            var texts = svg.QuerySelectorAll("text").Select(text => text.TextContent).ToList();
            Assert.Contains("n = 3 rows used, 0 excluded", texts);
            Assert.Contains("id", texts);
            Assert.Contains("age", texts);
        }, TimeSpan.FromSeconds(30));
        Assert.True(host.Services.GetRequiredService<EditService>().HasAnyChanges);
    }

    [Fact]
    public async Task A_figure_tile_is_added_to_a_dashboard_and_resized_by_a_drag()
    {
        using var host = new BlazorHost();
        var dashboard = host.JSInterop.SetupModule("./_content/ZentaNex.Blazor/js/workbookEditor.js?v=2");
        var (cut, shell) = await ShellViewTests.OpenSurveyAsync(host);
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("analysis"));
        await cut.Find(".ana-empty-actions .ana-btn-outline").ClickAsync(new());
        var editor = cut.WaitForComponent<WorkbookEditor>();
        await editor.FindAll(".wb-seg-btn").Single(button => button.TextContent.Contains("Dashboard")).ClickAsync(new());

        // Adding a figure tile makes the tile's figure and opens it in the builder.
        await editor.Find(".wb-add-btn").ClickAsync(new());
        await editor.FindAll(".wb-menu-row").Single(button => button.TextContent.Contains("Figure")).ClickAsync(new());
        editor.WaitForComponent<FigureBuilder>();
        var workbook = editor.Instance.Entity.Properties.Select(property => property.Value).OfType<PropertyWorkbookDefinition>().Single().Value!;
        var tile = Assert.Single(workbook.Tiles, tile => tile.Type == WorkbookTileType.Figure);
        Assert.Equal(Assert.Single(editor.Instance.ChildFigures).Id, tile.FigureId);

        // Back on the dashboard its script is started, and a resize it reports is laid out and shown.
        await editor.Find(".wb-back-btn").ClickAsync(new());
        Assert.NotEmpty(dashboard.Invocations["initDashboard"]);
        var (x, y) = (tile.X, tile.Y);
        await cut.InvokeAsync(() => editor.Instance.OnTileGeometryChanged(tile.Id.ToString(), x, y, 8, 5, true));
        Assert.Equal((8, 5), (tile.W, tile.H));
        Assert.Contains($"grid-column: {tile.X + 1} / span 8; grid-row: {tile.Y + 1} / span 5;",
            editor.Find($"[data-wb-tile='{tile.Id}']").GetAttribute("style"));
    }

    [Fact]
    public async Task A_workbook_switches_between_document_and_dashboard_both_ways()
    {
        using var host = new BlazorHost();
        var dashboard = host.JSInterop.SetupModule("./_content/ZentaNex.Blazor/js/workbookEditor.js?v=2");
        var (cut, shell) = await ShellViewTests.OpenSurveyAsync(host);
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("analysis"));
        await cut.Find(".ana-empty-actions .ana-btn-outline").ClickAsync(new());
        var editor = cut.WaitForComponent<WorkbookEditor>();
        Task SwitchAsync(string layout) =>
            editor.FindAll(".wb-seg-btn").Single(button => button.TextContent.Contains(layout)).ClickAsync(new());

        await SwitchAsync("Dashboard");
        await SwitchAsync("Document");
        Assert.Equal(2, editor.FindAll(".wb-block").Count);
        await SwitchAsync("Dashboard");

        // The dashboard script is handed the grid element that is on the page.
        var grid = (ElementReference)dashboard.Invocations["initDashboard"].Last().Arguments[0]!;
        Assert.Equal(editor.Find(".wb-grid").GetAttribute("blazor:elementReference"), grid.Id);
    }

    [Fact]
    public async Task The_spinner_stops_when_a_running_figure_loses_a_variable_it_needs()
    {
        using var host = new BlazorHost();
        var computed = new TaskCompletionSource();
        host.Services.AddScoped<IFigureDataService>(services =>
            new HeldFigureData(ActivatorUtilities.CreateInstance<LocalFigureDataService>(services), computed.Task));
        var (cut, builder, _) = await PickScatterAsync(host);

        // While the scatter computes, one of its two variables is taken away; the late result is dropped.
        cut.WaitForAssertion(() => Assert.NotEmpty(builder.FindAll(".fb-preview-toolbar fluent-spinner")));
        await cut.InvokeAsync(() => builder.Find(".fb-chip-x").ClickAsync(new()));
        computed.SetResult();
        cut.WaitForAssertion(() => Assert.Contains("Pick variables to build this figure.", builder.Find(".fb-paper").TextContent));
        Assert.Empty(builder.FindAll(".fb-preview-toolbar fluent-spinner"));
    }

    /// <summary>Opens the survey's figure builder and picks a scatter of the file's two numeric columns; the
    /// returned click on Done ends once the figure is computed.</summary>
    private static async Task<(IRenderedComponent<ContainerFragment> Cut, IRenderedComponent<FigureBuilder> Builder, Task Done)> PickScatterAsync(BlazorHost host)
    {
        var (cut, shell) = await ShellViewTests.OpenSurveyAsync(host);
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("analysis"));
        await cut.Find(".ana-empty-actions .ana-btn-primary").ClickAsync(new());
        var builder = cut.WaitForComponent<FigureBuilder>();
        cut.WaitForAssertion(() => Assert.NotEmpty(builder.FindAll(".fb-add-btn")));
        // The builder re-renders as it computes, so each button is found and clicked in one step.
        Task ClickAsync(string selector, string text) =>
            cut.InvokeAsync(() => builder.FindAll(selector).First(element => element.TextContent.Contains(text)).ClickAsync(new()));
        await ClickAsync(".fb-mode-trigger", "");
        await ClickAsync(".fb-mode-row", "Relationship");
        await ClickAsync(".fb-tile", "Points");
        _ = cut.InvokeAsync(() => builder.Find(".fb-add-btn").ClickAsync(new()));
        var picker = cut.WaitForComponent<EntityReferencePickerDialog>();
        picker.WaitForAssertion(() => Assert.Equal(2, picker.FindAll(".metaform-refpicker-row").Count));
        await picker.FindAll(".metaform-refpicker-row")[0].ClickAsync(new());
        await picker.FindAll(".metaform-refpicker-row")[1].ClickAsync(new());
        return (cut, builder, picker.FindAll("fluent-button").First(button => button.TextContent.Contains("Done")).ClickAsync(new()));
    }

    /// <summary>The program's figure data, whose computations finish once the test lets them.</summary>
    private sealed class HeldFigureData(IFigureDataService data, Task computed) : IFigureDataService
    {
        public Task<FigureDataSourceInfo> LoadDataSourceAsync(Guid orgId, Guid recordId, Guid fileEntityId, CancellationToken cancellationToken = default) =>
            data.LoadDataSourceAsync(orgId, recordId, fileEntityId, cancellationToken);

        public async Task<FigureComputeResult> ComputeAsync(Guid orgId, Guid recordId, Guid fileId, FigureComputeRequest request, CancellationToken cancellationToken = default)
        {
            await computed;
            return await data.ComputeAsync(orgId, recordId, fileId, request, cancellationToken);
        }

        public Task<string> LoadGeoJsonTextAsync(Guid orgId, Guid recordId, Guid fileEntityId, CancellationToken cancellationToken = default) =>
            data.LoadGeoJsonTextAsync(orgId, recordId, fileEntityId, cancellationToken);
    }
}
