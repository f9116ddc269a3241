using Bunit;
using Renbetra.Data;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using ZentaNex.Blazor.Components.Export;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Tests;

/// <summary>The export dialog writing a data file, prepared and written by the export session as the program wires it.</summary>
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
}
