using AngleSharp.Dom;
using Bunit;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Pages;

namespace ZentaNex.DesktopBlazor.Tests;

/// <summary>Exports through the menu's export commands and their dialog, as ExportService runs them.</summary>
public class ExportTests
{
    private static IElement Button(IRenderedComponent<ContainerFragment> cut, string text) =>
        cut.FindAll("fluent-button").Last(button => button.TextContent.Trim() == text);

    /// <summary>Runs one export command: presses Export once the checks allow it, then Close.</summary>
    private static async Task ExportAsync(IRenderedComponent<ContainerFragment> cut, Shell shell, string token)
    {
        var exporting = cut.InvokeAsync(() => shell.LaunchExportAsync(token));
        cut.WaitForAssertion(() => Assert.Null(Button(cut, "Export").GetAttribute("disabled")), TimeSpan.FromSeconds(60));
        await Button(cut, "Export").ClickAsync(new());
        cut.WaitForAssertion(() => Button(cut, "Close"), TimeSpan.FromSeconds(60));
        await Button(cut, "Close").ClickAsync(new());
        await exporting.WaitAsync(TimeSpan.FromSeconds(60));
    }

    [Theory]
    [InlineData("data-sav", ".sav")]
    [InlineData("data-dta", ".dta")]
    [InlineData("data-sas7bdat", ".sas7bdat")]
    [InlineData("data-xport", ".xpt")]
    [InlineData("data-feather", ".feather")]
    public async Task Data_exported_in_each_format_opens_again_through_the_import_dialog(string token, string extension)
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));

        await ExportAsync(cut, shell, token);
        var exported = Path.Combine(host.AppData, "survey" + extension);
        Assert.True(File.Exists(exported));

        await ShellTests.OpenThroughImportDialogAsync(cut, shell, exported);
        var data = host.Services.GetRequiredService<DataFileService>();
        // Formats with their own missing values get a companion flag column for each variable.
        Assert.Equal(["id", "age", "sex"], data.DataFrameContext!.Columns
            .Where(column => !column.GetIsFlaggedMissingValues(data.MetadataContext))
            .Select(column => column.GetName(data.MetadataContext)));
        Assert.Equal(3, data.DataFrameContext.Frame!.GetRecordCount(data.MetadataContext));
        // The variables list and the figure builder's pickers find the variables without their flags.
        var found = await host.Services.GetRequiredService<ICatalogClient>().SearchDataColumnsAsync(Guid.Empty,
            data.CatalogRecord!.Id, data.DataFrameContext.Frame.Id, new SearchDataColumnsRequest { DataFrameId = data.DataFrameContext.Frame.Id });
        Assert.Equal(["id", "age", "sex"], found.Hits.Select(hit => hit.Name));
        // The spelling check leaves the companions out, as every other check does.
        var curation = host.Services.GetRequiredService<ZentaNex.DesktopBlazor.Services.CurationViewService>();
        await cut.InvokeAsync(() => curation.RunAsync(action => cut.InvokeAsync(action)));
        Assert.DoesNotContain(curation.Tests.Single(test => test.Check.Id == 107).ActiveFindings,
            finding => finding.Location.Contains("__missing", StringComparison.Ordinal));
    }

    [Theory]
    [InlineData("data-xlsx")]
    [InlineData("dict-xlsx")]
    [InlineData("dict-csv")]
    [InlineData("ddi-33")]
    [InlineData("ddi-25")]
    [InlineData("jsonld-schemaorg")]
    [InlineData("jsonld-croissant")]
    [InlineData("jsonld-cdif")]
    [InlineData("datacite")]
    [InlineData("dcat")]
    [InlineData("frictionless")]
    [InlineData("csvw")]
    [InlineData("oai-dc")]
    [InlineData("datadoc")]
    [InlineData("premis")]
    public async Task Each_export_command_writes_its_file(string token)
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        // The source is imported; exports to .csv go where it was.
        File.Delete(Path.Combine(host.AppData, "survey.csv"));
        var before = Directory.GetFiles(host.AppData).ToHashSet();

        await ExportAsync(cut, shell, token);

        var written = Directory.GetFiles(host.AppData).Where(file => !before.Contains(file)).ToList();
        Assert.NotEmpty(written);
        Assert.All(written, file => Assert.True(new FileInfo(file).Length > 0));
    }

    [Fact]
    public async Task The_csvw_export_writes_the_csv_and_its_csv_on_the_web_metadata_beside_it()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        File.Delete(Path.Combine(host.AppData, "survey.csv"));

        // The CSVW command opens the CSV export with "Write CSV on the Web metadata" ticked.
        await ExportAsync(cut, shell, "csvw");

        Assert.True(File.Exists(Path.Combine(host.AppData, "survey.csv")));
        Assert.Contains("\"tableSchema\"", File.ReadAllText(Path.Combine(host.AppData, "survey.csv-metadata.json")));
    }

    [Fact]
    public async Task A_bagit_package_is_built_through_the_package_dialog_and_needs_a_folder()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));

        var packaging = cut.InvokeAsync(() => shell.LaunchExportAsync("package"));
        cut.WaitForAssertion(() => Assert.Null(Button(cut, "Package").GetAttribute("disabled")), TimeSpan.FromSeconds(60));
        var folder = cut.Find(".dlg-field-wide input").GetAttribute("value")!;
        await cut.Find(".dlg-field-wide input").ChangeAsync(new() { Value = "" });
        Assert.Equal("Choose where to save the package.", cut.Find(".dlg-status").TextContent);
        await cut.Find(".dlg-field-wide input").ChangeAsync(new() { Value = folder });
        await cut.FindAll(".dlg-field select")[1].ChangeAsync(new() { Value = "bagit" });
        await Button(cut, "Package").ClickAsync(new());
        cut.WaitForAssertion(() => Button(cut, "Close"), TimeSpan.FromSeconds(60));
        await Button(cut, "Close").ClickAsync(new());
        await packaging.WaitAsync(TimeSpan.FromSeconds(60));

        Assert.False(File.Exists(folder + ".zip"));
        Assert.True(File.Exists(Path.Combine(folder, "bagit.txt")));
        Assert.Contains("Payload-Oxum", File.ReadAllText(Path.Combine(folder, "bag-info.txt")));
        Assert.Contains("data/survey.csv", File.ReadAllText(Path.Combine(folder, "manifest-sha512.txt")));
        var saved = await host.Services.GetRequiredService<Renbetra.Data.CommandContracts.Services.IPreferencesService>().GetUserPreferences();
        Assert.Equal(host.AppData, saved.LastSaveDirectory);
    }
}
