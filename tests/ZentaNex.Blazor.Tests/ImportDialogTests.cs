using System.Text;
using Bunit;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Data;
using ZentaNex.Blazor.Components.Import;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Tests;

/// <summary>The import dialog over a CSV file, read again by the CSV importer as the shell does.</summary>
public class ImportDialogTests
{
    /// <summary>The dialog's content as the shell builds it: a first inspection, and a re-read on each option change.</summary>
    private static async Task<DataImportOptions> InspectAsync(CsvImportOptions options, string target)
    {
        var inspection = await new CsvDatasetImporter(options).InspectAsync();
        var content = new DataImportOptions(options, new ParquetOutputOptions(target), inspection.Dataset)
        {
            CsvProfile = inspection.SourceProfile,
            Sources = inspection.Sources,
        };
        content.RedetectAsync = async token =>
        {
            var again = await new CsvDatasetImporter(options).InspectAsync(null, token);
            content.ReplaceSource(again.Dataset, again.SourceProfile, again.Sources);
        };
        return content;
    }

    [Fact]
    public async Task Csv_options_choose_the_delimiter_and_encoding_and_the_file_is_read_again()
    {
        using var host = new BlazorHost();
        var csv = Path.Combine(host.TempFolder, "places.csv");
        await File.WriteAllBytesAsync(csv, Encoding.Latin1.GetBytes("id;city\n1;Z\u00fcrich\n2;Gen\u00e8ve\n3;Z\u00fcrich\n"));
        var options = new CsvImportOptions(csv) { DefaultSourceLanguage = "en" };
        var content = await InspectAsync(options, Path.Combine(host.TempFolder, "places.parquet"));
        Assert.Equal(2, content.CsvProfile!.ColumnCount);

        var cut = host.Render<ImportDialog>(parameters => parameters.Add(dialog => dialog.Content, content));
        Assert.Contains("places.csv", cut.Find(".dlg-header-sub").TextContent);
        Assert.Contains(cut.FindAll("fluent-button"), button => button.TextContent.Trim() == "Import");

        // The CSV options open from the header, with the encodings to choose from.
        await cut.Find(".dlg-options-btn").ClickAsync(new());
        Assert.Equal(["auto", "utf-8", "windows-1252", "latin1", "utf-16"],
            cut.FindAll("fluent-field:has(label:contains('Encoding')) fluent-option").Select(option => option.GetAttribute("value")));

        // Read as Latin-1 with the pipe as delimiter, the file has one column; back on the
        // semicolon it has two again, with its accented values read right.
        await ChooseAsync(cut, "Encoding", "latin1");
        await ChooseAsync(cut, "Delimiter", "pipe");
        Assert.Equal("latin1", options.EncodingName);
        cut.WaitForAssertion(() => Assert.Equal(1, content.CsvProfile!.ColumnCount), TimeSpan.FromSeconds(10));
        Assert.Equal("2", cut.Find(".dlg-options-count").TextContent);

        await ChooseAsync(cut, "Delimiter", "semicolon");
        cut.WaitForAssertion(() => Assert.Equal(2, content.CsvProfile!.ColumnCount), TimeSpan.FromSeconds(10));
        Assert.Contains("Z\u00fcrich", content.CsvProfile!.Columns[1].SampleValues);
        cut.WaitForAssertion(() => Assert.Contains("Gen\u00e8ve", cut.Markup));
    }

    /// <summary>Picks an option of a labelled dropdown, as the browser reports it.</summary>
    private static Task ChooseAsync(IRenderedComponent<ImportDialog> cut, string label, string value)
    {
        var dropdown = cut.Find($"fluent-field:has(label:contains('{label}')) fluent-dropdown");
        var option = dropdown.QuerySelector($"fluent-option[value='{value}']")!;
        return dropdown.TriggerEventAsync("ondropdownchange", new DropdownEventArgs { Id = dropdown.Id!, SelectedOptions = option.Id! });
    }
}
