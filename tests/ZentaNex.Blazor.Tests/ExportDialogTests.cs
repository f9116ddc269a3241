using Bunit;
using Renbetra.Data;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Components.Package;
using ZentaNex.Blazor.Interaction;
using Microsoft.Extensions.DependencyInjection;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.Blazor.Tests;

/// <summary>The export dialog writing a data file, prepared and written by the export session as the program wires it,
/// and a data dictionary and a metadata document, shown by the program's export service.</summary>
public class ExportDialogTests
{
    [Fact]
    public async Task Data_is_checked_then_exported_to_the_chosen_file()
    {
        using var host = new BlazorHost();
        var csv = Path.Combine(host.TempFolder, "survey.csv");
        await File.WriteAllTextAsync(csv, "id,age\n1,34\n2,51\n3,29\n");
        var parquet = Path.Combine(host.TempFolder, "survey.parquet");
        using var importer = new CsvDatasetImporter(new CsvImportOptions(csv) { DefaultSourceLanguage = "en" });
        var inspection = await importer.InspectAsync();
        var frame = (await importer.WriteParquetAsync(inspection.Frames[0], new ParquetOutputOptions(parquet))).DataFrames.Single();

        SasquatchExportSession? prepared = null;
        DataExportContent content = null!;
        content = new DataExportContent
        {
            SourceFileName = parquet,
            TargetFileName = Path.Combine(host.TempFolder, "out", "survey.csv"),
            Settings = new DatasetExportSettings { Target = DatasetExportTarget.Csv, DatasetName = "survey", Language = "en" },
            Columns = frame.Columns.Select(column => new ExportColumnInfo(column.Index, column.Name, column.Label, column.DataType, 0, false)).ToList(),
            RowCount = frame.RecordCount,
            Prepare = async (options, token) =>
            {
                var effective = options.Snapshot();
                effective.Overwrite = true;
                prepared?.Dispose();
                prepared = await SasquatchExportSession.PrepareAsync(parquet, frame, effective, null, token);
                return prepared.Report;
            },
            Write = (path, progress, token) => prepared!.WriteAsync(path, content.Overwrite, progress, token)
        };
        Directory.CreateDirectory(Path.GetDirectoryName(content.TargetFileName)!);

        var cut = host.Render<ExportDialog>(parameters => parameters.Add(dialog => dialog.Content, content));
        await cut.InvokeAsync(cut.Instance.CheckNowAsync);
        cut.WaitForAssertion(() => Assert.True(cut.Instance.Status.CanExport, cut.Instance.Status.Text), TimeSpan.FromSeconds(30));
        Assert.Contains("id", cut.Markup);

        await cut.InvokeAsync(cut.Instance.ExportAsync);
        Assert.Null(cut.Instance.WriteError);
        Assert.Equal(content.TargetFileName, Assert.Single(cut.Instance.Outcome!.Files).FileName);
        Assert.Equal(["id,age", "1,34", "2,51", "3,29"], File.ReadAllLines(content.TargetFileName));

        // A second dialog on the same target refuses until replacing it is allowed.
        var again = host.Render<ExportDialog>(parameters => parameters.Add(dialog => dialog.Content, content));
        await again.InvokeAsync(again.Instance.CheckNowAsync);
        Assert.False(again.Instance.Status.CanExport);
    }

    /// <summary>Shows the export dialog as the program's export menu does for the opened survey, checks
    /// and writes it into the save folder, and returns the written files.</summary>
    private static async Task<string[]> ExportThroughDialogAsync(BlazorHost host, Func<ExportService, Task> show)
    {
        var (cut, _) = await ShellViewTests.OpenSurveyAsync(host);
        host.Interaction.Settings.LastSaveDirectory = Directory.CreateDirectory(Path.Combine(host.TempFolder, "out")).FullName;
        _ = cut.InvokeAsync(() => show(host.Services.GetRequiredService<ExportService>()));
        var dialog = cut.WaitForComponent<ExportDialog>().Instance;
        await cut.InvokeAsync(dialog.CheckNowAsync);
        cut.WaitForAssertion(() => Assert.True(dialog.Status.CanExport, dialog.Status.Text), TimeSpan.FromSeconds(30));
        await cut.InvokeAsync(dialog.ExportAsync);
        Assert.Null(dialog.WriteError);
        Assert.All(dialog.Outcome!.Files, file => Assert.Equal(Path.Combine(host.TempFolder, "out"), Path.GetDirectoryName(file.FileName)));
        return dialog.Outcome.Files.Select(file => file.FileName).ToArray();
    }

    [Fact]
    public async Task A_data_dictionary_lists_the_variables()
    {
        using var host = new BlazorHost();
        var written = await ExportThroughDialogAsync(host, export => export.ExportDataDictionaryAsCsvAsync());
        Assert.Equal(["survey_variables.csv", "survey_valuelabels.csv"], written.Select(Path.GetFileName));
        // One row a variable, with its name and type.
        var rows = (await File.ReadAllLinesAsync(written[0])).Skip(1).Select(line => line.Split(',')).ToList();
        Assert.Equal(["id:Int32", "age:Int32", "town:String"], rows.Select(row => $"{row[2]}:{row[4]}"));
    }

    [Fact]
    public async Task A_metadata_document_describes_the_dataset_in_its_format()
    {
        using var host = new BlazorHost();
        var written = await ExportThroughDialogAsync(host, export => export.ExportMetadataAsFrictionlessAsync());
        using var document = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(Assert.Single(written)));
        var fields = document.RootElement.GetProperty("resources")[0].GetProperty("schema").GetProperty("fields");
        Assert.Equal(["id", "age", "town"], fields.EnumerateArray().Select(field => field.GetProperty("name").GetString()));
    }

    [Fact]
    public void A_package_note_blocks_for_an_error_and_asks_a_change_for_an_empty_field()
    {
        var content = new PackageContent
        {
            SourceFileName = "survey.parquet", Stem = "survey", OutputFolder = "out", Language = "en",
            Options = new PackageOptions { Parts = [PackagePart.DataCite] }, Columns = [], RowCount = 3, ParquetLength = 0,
            HasValueLabels = false, Check = null!, Build = null!
        };
        var check = new PackagePartCheck(PackagePart.DataCite, null,
            [new ExportIssue(ExportIssueLevel.Required, "A title is required."), new ExportIssue(ExportIssueLevel.Recommended, "A licence is recommended.")], null);

        var notes = PackageReadiness.Notes(new Dictionary<PackagePart, PackagePartCheck> { [PackagePart.DataCite] = check }, content, null);

        Assert.Equal([NoteSeverity.Block, NoteSeverity.Change], notes.Select(note => note.Severity));
    }
}
