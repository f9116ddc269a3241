using System.Reflection;
using Bunit;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Data;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.DatasetViews;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Components.Variables;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The data grid and the variables view of a file opened in the shell that shows them.</summary>
public class ShellViewTests
{
    private const string LabelUri = "https://datadocumentation.org/ns/datadoc#label";

    /// <summary>Writes a survey as the CSV importer does and opens it in the shell, whose data grid
    /// always renders.</summary>
    internal static async Task<(IRenderedComponent<ContainerFragment> Cut, Shell Shell)> OpenSurveyAsync(BlazorHost host)
    {
        var csv = Path.Combine(host.TempFolder, "survey.csv");
        await File.WriteAllTextAsync(csv, "id,age,town\n1,34,Bern\n2,51,Chur\n3,29,Sion\n");
        var parquet = Path.Combine(host.TempFolder, "survey.parquet");
        using (var importer = new CsvDatasetImporter(new CsvImportOptions(csv) { DefaultSourceLanguage = "en" }))
        {
            await importer.WriteParquetAsync((await importer.InspectAsync()).Frames[0], new ParquetOutputOptions(parquet));
        }

        // The browser's answer to the grid's size query: a 1200 by 800 pixel view at the top left.
        var metricsType = typeof(DataFrameView).GetNestedType("ScrollMetrics", BindingFlags.NonPublic)!;
        var metrics = Activator.CreateInstance(metricsType, nonPublic: true)!;
        metricsType.GetProperty("ClientWidth")!.SetValue(metrics, 1200d);
        metricsType.GetProperty("ClientHeight")!.SetValue(metrics, 800d);
        var module = host.JSInterop.SetupModule("./_content/ZentaNex.Blazor/js/dataFrameView.js");
        var handler = typeof(BunitJSInteropSetupExtensions).GetMethods()
            .Single(method => method.Name == "Setup" && method.GetParameters() is [_, { ParameterType.Name: "String" }, { ParameterType.Name: "InvocationMatcher" }])
            .MakeGenericMethod(metricsType)
            .Invoke(null, [module, "getScrollMetrics", (InvocationMatcher)(_ => true)])!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [metrics]);


        var cut = host.RenderWithDialogs<Shell>();
        var shell = cut.FindComponent<Shell>().Instance;
        await cut.InvokeAsync(() => shell.OpenFile(parquet));
        return (cut, shell);
    }

    [Fact]
    public async Task An_opened_file_shows_its_columns_and_values_in_the_data_grid()
    {
        using var host = new BlazorHost();
        var (cut, shell) = await OpenSurveyAsync(host);
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("data"));

        cut.WaitForAssertion(() =>
        {
            var grid = cut.FindComponent<DataFrameView>();
            Assert.Equal(["id", "age", "town"], grid.FindAll(".sheet-col-heading").Select(cell => cell.TextContent.Trim()).Take(3));
            Assert.Equal(["2", "51", "Chur"], grid.FindAll("tbody tr")
                .Single(row => row.QuerySelector(".sheet-row-heading")?.TextContent == "2")
                .QuerySelectorAll(".sheet-cell").Select(cell => cell.TextContent.Trim()));
        }, TimeSpan.FromSeconds(60));
    }

    [Fact]
    public async Task A_variable_is_labelled_and_given_value_labels_in_its_editor()
    {
        using var host = new BlazorHost();
        var (cut, shell) = await OpenSurveyAsync(host);
        var data = host.Services.GetRequiredService<DataFileService>();
        var town = data.DataFrameContext!.Columns.Single(column => column.GetName(data.MetadataContext) == "town");
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("variables"));
        var variables = cut.FindComponent<VariablesView>();
        await cut.InvokeAsync(() => variables.Instance.ShowSubViewAsync(new VariablesView.SubViewTarget(town.Id, Editing: true)));

        // The label typed into the variable's form lands on the column, as an edit to save.
        var editor = cut.WaitForComponent<VariableMetadataEditor>();
        var form = editor.FindComponent<MetadataForm>();
        var labelBox = form.Find($"[data-row-anchor='{LabelUri}'] fluent-text-input");
        var input = form.FindComponents<FluentTextInput>().Single(box => box.Instance.Id == labelBox.Id);
        await cut.InvokeAsync(() => input.Instance.ValueChanged.InvokeAsync("Town of residence"));
        Assert.Equal("Town of residence", town.GetFirstLabel(data.MetadataContext));
        Assert.True(host.Services.GetRequiredService<EditService>().HasAnyChanges);

        // A value label set is made for the variable and assigned to it.
        var add = editor.FindAll("button, fluent-button").First(button =>
            button.TextContent.Trim() is "Add value labels" or "Start with an empty set" || button.TextContent.Contains("Label these"));
        await add.ClickAsync(new());
        cut.WaitForAssertion(() => Assert.NotNull(town.GetValueLabelsIdentifier(data.MetadataContext)), TimeSpan.FromSeconds(30));
        var set = data.DataFrameContext!.ValueLabels.Single(candidate => candidate.Id == town.GetValueLabelsIdentifier(data.MetadataContext));
        Assert.Equal("Town of residence", set.GetFirstLabel(data.MetadataContext));
    }
}
