using Bunit;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.CommandContracts.Curation;
using ZentaNex.Blazor.Components.Import;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Components.DatasetViews;
using ZentaNex.Blazor.Components.Variables;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.DesktopBlazor.DatasetViews;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.DesktopBlazor.Tests;

/// <summary>The shell as the licence gate opens it: open, edit, save, reopen and close a data file.</summary>
public class ShellTests
{
    private const string LabelUri = "https://datadocumentation.org/ns/datadoc#label";

    internal static (IRenderedComponent<ContainerFragment> Cut, Shell Shell) RenderShell(DesktopHost host)
    {
        var cut = host.RenderWithDialogs<Shell>();
        return (cut, cut.FindComponent<Shell>().Instance);
    }

    /// <summary>Opens a file that needs the import dialog, and presses its Import button.</summary>
    internal static async Task OpenThroughImportDialogAsync(IRenderedComponent<ContainerFragment> cut, Shell shell, string path)
    {
        var opening = cut.InvokeAsync(() => shell.OpenFile(path));
        cut.WaitForAssertion(() => Assert.Contains(cut.FindAll("fluent-button"), button => button.TextContent.Trim() == "Import"),
            TimeSpan.FromSeconds(60));
        cut.WaitForAssertion(() => Assert.Null(cut.FindAll("fluent-button").First(button => button.TextContent.Trim() == "Import")
            .GetAttribute("disabled")), TimeSpan.FromSeconds(60));
        await cut.FindAll("fluent-button").First(button => button.TextContent.Trim() == "Import").ClickAsync(new());
        await opening.WaitAsync(TimeSpan.FromSeconds(120));
    }

    internal static string WriteCsv(DesktopHost host)
    {
        var csv = Path.Combine(host.AppData, "survey.csv");
        File.WriteAllText(csv, "id,age,sex\n1,34,1\n2,51,2\n3,29,1\n");
        return csv;
    }

    [Fact]
    public async Task A_csv_opens_through_the_import_dialog_and_is_listed_as_recent()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);

        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));

        var data = host.Services.GetRequiredService<DataFileService>();
        Assert.True(shell.HasOpenFile);
        Assert.Equal(Path.Combine(host.AppData, "survey.parquet"), data.ParquetFileName);
        Assert.Equal(["id", "age", "sex"], data.DataFrameContext!.Columns.Select(column => column.GetName(data.MetadataContext)));
        Assert.Contains("survey.parquet", host.Interaction.Title);
        var settings = (LocalSettingsService)host.Services.GetRequiredService<Renbetra.Data.CommandContracts.Services.IPreferencesService>();
        Assert.Contains(settings.StartPageModel.FileEntries, entry => entry.FileName == data.ParquetFileName);

        await cut.InvokeAsync(shell.TogglePin);
        Assert.Contains(settings.StartPageModel.FileEntries,
            entry => entry.FileName == data.ParquetFileName && entry.Type == StartPageFileEntryType.Pinned);
    }

    [Fact]
    public async Task A_parquet_file_from_another_tool_opens_without_the_dialog_and_saves_in_place()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        var parquet = Path.Combine(host.AppData, "plain.parquet");
        using (var writer = new ParquetSharp.ParquetFileWriter(parquet, [new ParquetSharp.Column<int>("id"), new ParquetSharp.Column<string>("region")]))
        {
            using var group = writer.AppendRowGroup();
            using (var ids = group.NextColumn().LogicalWriter<int>()) ids.WriteBatch([1, 2]);
            using (var regions = group.NextColumn().LogicalWriter<string>()) regions.WriteBatch(["North", "South"]);
            writer.Close();
        }

        await cut.InvokeAsync(() => shell.OpenFile(parquet)).WaitAsync(TimeSpan.FromSeconds(120));

        var data = host.Services.GetRequiredService<DataFileService>();
        Assert.Equal(parquet, data.ParquetFileName);
        Assert.Equal(["id", "region"], data.DataFrameContext!.Columns.Select(column => column.GetName(data.MetadataContext)));
        var settings = (LocalSettingsService)host.Services.GetRequiredService<Renbetra.Data.CommandContracts.Services.IPreferencesService>();
        Assert.Contains(settings.StartPageModel.FileEntries, entry => entry.FileName == parquet);
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        Assert.Equal(DocumentSaveOutcome.Saved, await cut.InvokeAsync(shell.Save).WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.True(await cut.InvokeAsync(shell.Close).WaitAsync(TimeSpan.FromSeconds(60)));

        await cut.InvokeAsync(() => shell.OpenFile(parquet)).WaitAsync(TimeSpan.FromSeconds(120));
        Assert.Equal(2, data.DataFrameContext!.Columns.Count);
    }

    [Fact]
    public async Task Saved_edits_and_figures_come_back_when_the_file_is_reopened()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        var parquet = data.ParquetFileName!;

        await cut.InvokeAsync(() =>
        {
            var age = data.DataFrameContext!.Columns.Single(column => column.GetName(data.MetadataContext) == "age");
            var label = age.Properties.Select(property => property.Value).OfType<PropertyLangStringCollection>().Single(property => property.Uri == LabelUri);
            var edits = host.Services.GetRequiredService<IEditMetadataPropertyService>();
            host.Services.GetRequiredService<EditService>().Execute(
                edits.EditPropertyLangStringCollection(age, label, new Dictionary<string, string> { ["en"] = "Age in years" }));
            host.Services.GetRequiredService<AnalysisStateStore>().AddFigure(null, "Ages");
        });
        // Saving waits for the summary statistics that opening started.
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        Assert.Equal(DocumentSaveOutcome.Saved, await cut.InvokeAsync(shell.Save).WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.True(await cut.InvokeAsync(shell.Close).WaitAsync(TimeSpan.FromSeconds(60)));

        await cut.InvokeAsync(() => shell.OpenFile(parquet)).WaitAsync(TimeSpan.FromSeconds(120));

        Assert.Equal(parquet, data.ParquetFileName);
        var reopened = data.DataFrameContext!.Columns.Single(column => column.GetName(data.MetadataContext) == "age");
        Assert.Equal("Age in years", reopened.GetFirstLabel(data.MetadataContext));
        Assert.Equal("Ages", Assert.Single(host.Services.GetRequiredService<AnalysisStateStore>().State.Items).Entity.GetFirstLabel(data.MetadataContext));
    }

    [Fact]
    public async Task Closing_with_unsaved_changes_asks_and_cancel_keeps_the_file_while_discard_closes_it()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        await cut.InvokeAsync(() => host.Services.GetRequiredService<EditService>().Execute(new GenericEditCommand(() => { })));

        async Task<bool> CloseChoosing(string choice)
        {
            var closing = cut.InvokeAsync(shell.Close);
            cut.WaitForAssertion(() => cut.FindComponent<UnsavedChangesDialog>());
            await cut.FindAll("fluent-button").First(button => button.TextContent.Trim() == choice).ClickAsync(new());
            return await closing.WaitAsync(TimeSpan.FromSeconds(30));
        }

        Assert.False(await CloseChoosing("Cancel"));
        Assert.True(shell.HasOpenFile);
        Assert.True(await CloseChoosing("Discard"));
        Assert.False(shell.HasOpenFile);
        Assert.Null(host.Services.GetRequiredService<DataFileService>().DataFrameContext);
    }

    [Fact]
    public async Task Curation_checks_run_and_a_fix_is_applied_undone_and_a_finding_dismissed()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        var curation = host.Services.GetRequiredService<CurationViewService>();
        var data = host.Services.GetRequiredService<DataFileService>();
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("curation"));

        await cut.InvokeAsync(() => curation.RunAsync(action => cut.InvokeAsync(action)));

        var labels = curation.Tests.Single(test => test.Check.Id == 100);
        Assert.Equal(3, labels.ActiveFindings.Count);
        var finding = labels.ActiveFindings[0];
        var result = await cut.InvokeAsync(() => curation.ApplyFixAsync(finding.Id, finding.Fixes[0], "Respondent number"));
        Assert.Equal(CurationFixOutcome.Applied, result.Outcome);
        Assert.Contains(data.DataFrameContext!.Columns, column => column.GetFirstLabel(data.MetadataContext) == "Respondent number");
        Assert.Equal(2, labels.ActiveFindings.Count);
        // The variables list shows the fixed label without its editor being opened.
        cut.WaitForAssertion(() => Assert.Contains("Respondent number", cut.FindComponent<VariablesView>().Markup));

        Assert.Equal(CurationFixOutcome.Applied, (await cut.InvokeAsync(() => curation.UndoAsync(curation.SessionFixes.Single()))).Outcome);
        Assert.DoesNotContain(data.DataFrameContext!.Columns, column => column.GetFirstLabel(data.MetadataContext) == "Respondent number");
        Assert.Equal(3, labels.ActiveFindings.Count);

        await cut.InvokeAsync(() => curation.Dismiss(labels.ActiveFindings[0].Id, "Kept as is"));
        Assert.Equal(2, labels.ActiveFindings.Count);
        Assert.Equal("Kept as is", Assert.Single(labels.DismissedFindings).Note);
    }

    /// <summary>Opens the CSV with sex labelled Primary and Secundary, saved and reopened so its frequencies are counted.</summary>
    private static async Task<EntityResponse> OpenWithLabelledSexAsync(DesktopHost host, IRenderedComponent<ContainerFragment> cut, Shell shell)
    {
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        var progress = host.Services.GetRequiredService<ProgressService>();
        var parquet = data.ParquetFileName!;
        var set = ValueLabelSets.Create("Sex", "en", DataType.Int64, ["1", "2"]);
        foreach (var (item, text) in ValueLabelSets.GetItems(set)!.Values!.Zip(["Primary", "Secundary"]))
            item.Properties.Select(property => property.Value).OfType<PropertyLangStringCollection>().Single(property => property.Uri == LabelUri).Values!["en"] = text;
        await cut.InvokeAsync(async () =>
        {
            await host.Services.GetRequiredService<IValueLabelSetHost>().AddSetAsync(Guid.Empty, Guid.Empty, data.DataFrameContext!, set);
            var sex = data.DataFrameContext!.Columns.Single(column => column.GetName(data.MetadataContext) == "sex");
            sex.Properties.Add(new EntityProperty { Etag = "", UserEditable = true, Value = new PropertyEntityReference(
                "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier") { Value = set.Id } });
        });
        // A labelled variable's frequencies are counted as its file opens, so the file is saved and reopened.
        cut.WaitForState(() => !progress.IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        Assert.Equal(DocumentSaveOutcome.Saved, await cut.InvokeAsync(shell.Save).WaitAsync(TimeSpan.FromSeconds(60)));
        await cut.InvokeAsync(() => shell.OpenFile(parquet)).WaitAsync(TimeSpan.FromSeconds(120));
        cut.WaitForState(() => !progress.IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        return set;
    }

    [Fact]
    public async Task A_value_label_fixed_in_curation_shows_at_once_in_the_variables_list()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenWithLabelledSexAsync(host, cut, shell);
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("curation"));
        cut.WaitForAssertion(() => Assert.Contains("Secundary", cut.FindComponent<VariablesView>().Markup), TimeSpan.FromSeconds(30));

        var curation = host.Services.GetRequiredService<CurationViewService>();
        await cut.InvokeAsync(() => curation.RunAsync(action => cut.InvokeAsync(action)));
        var finding = curation.Tests.Single(test => test.Check.Id == 107).ActiveFindings.Single(found => found.Summary.Contains("Secundary"));
        var fix = finding.Fixes.First(candidate => candidate.ActionLabel == "Replace with \"Secondary\"");
        Assert.Equal(CurationFixOutcome.Applied, (await cut.InvokeAsync(() => curation.ApplyFixAsync(finding.Id, fix, ""))).Outcome);

        // The list shows the fixed label, not the one the window's label cache held.
        cut.WaitForAssertion(() => Assert.Contains("Secondary", cut.FindComponent<VariablesView>().Markup));
        Assert.DoesNotContain("Secundary", cut.FindComponent<VariablesView>().Markup);
    }

    [Fact]
    public async Task A_value_label_edited_in_the_library_over_the_variables_view_shows_at_once_in_its_list()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        var set = await OpenWithLabelledSexAsync(host, cut, shell);
        Assert.Equal("variables", shell.ActiveViewKey);
        cut.WaitForAssertion(() => Assert.Contains("Secundary", cut.FindComponent<VariablesView>().Markup), TimeSpan.FromSeconds(30));

        _ = cut.InvokeAsync(() => shell.OpenLibraryAsync("valueLabelSets", set.Id));
        cut.WaitForAssertion(() => cut.FindComponent<LibraryView>().FindAll("input").Single(input => input.GetAttribute("value") == "Secundary"));
        await cut.FindComponent<LibraryView>().FindAll("input").Single(input => input.GetAttribute("value") == "Secundary").ChangeAsync(new() { Value = "Woman" });

        cut.WaitForAssertion(() => Assert.Contains("Woman", cut.FindComponent<VariablesView>().Markup));
        Assert.DoesNotContain("Secundary", cut.FindComponent<VariablesView>().Markup);
    }

    [Fact]
    public async Task A_variable_label_edit_shows_at_once_in_the_data_view_headings()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        async Task<string?> AgeHeading() => (await cut.FindComponent<DataFrameView>().Instance.Source!.GetColumnHeadersAsync())
            .Single(header => header.Name == "age").Label;
        Assert.Equal("", await AgeHeading());

        await cut.InvokeAsync(() =>
        {
            var age = data.DataFrameContext!.Columns.Single(column => column.GetName(data.MetadataContext) == "age");
            var label = age.Properties.Select(property => property.Value).OfType<PropertyLangStringCollection>().Single(property => property.Uri == LabelUri);
            host.Services.GetRequiredService<EditService>().Execute(host.Services.GetRequiredService<IEditMetadataPropertyService>()
                .EditPropertyLangStringCollection(age, label, new Dictionary<string, string> { ["en"] = "Age in years" }));
        });

        Assert.Equal("Age in years", await AgeHeading());
    }

    [Fact]
    public async Task The_metadata_view_lists_the_fields_of_its_topic()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));

        await cut.InvokeAsync(() => shell.SetActiveViewAsync("metadata"));

        var editor = cut.FindComponent<LocalCatalogRecordMetadataEditor>().Instance;
        var form = cut.FindComponent<MetadataForm>();
        Assert.Equal(editor.SelectedTopic, form.Instance.SelectedTopic);
        Assert.DoesNotContain("0 of 0 fields", form.Markup);
        Assert.Contains("Title", form.Markup);
    }

    [Fact]
    public async Task The_required_fields_view_stays_open_when_the_file_settings_change()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        await cut.InvokeAsync(() => shell.SetActiveViewAsync("metadata"));

        await cut.Find(".metaform-progress-select").ClickAsync(new());
        await cut.InvokeAsync(() => host.Services.GetRequiredService<DataFileService>().ReapplyMetadataProfiles());

        Assert.Equal(MetadataForm.RequiredFieldsTopic, cut.FindComponent<LocalCatalogRecordMetadataEditor>().Instance.SelectedTopic);
    }

    [Fact]
    public async Task File_settings_languages_and_profiles_are_saved_with_the_file()
    {
        using var host = new DesktopHost();
        var (cut, shell) = RenderShell(host);
        await OpenThroughImportDialogAsync(cut, shell, WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        var settings = host.Services.GetRequiredService<FileSettingsStore>();
        var parquet = data.ParquetFileName!;

        await cut.InvokeAsync(() =>
        {
            data.SetLanguages(["en", "fr"]);
            settings.SetActiveMetadataProfiles([MetadataContext.StructuralProfileSlug]);
        });
        cut.WaitForState(() => !host.Services.GetRequiredService<ProgressService>().IsWorkingBackgroundJob, TimeSpan.FromSeconds(60));
        Assert.Equal(DocumentSaveOutcome.Saved, await cut.InvokeAsync(shell.Save).WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.True(await cut.InvokeAsync(shell.Close).WaitAsync(TimeSpan.FromSeconds(60)));
        Assert.Null(settings.ActiveMetadataProfiles);

        await cut.InvokeAsync(() => shell.OpenFile(parquet)).WaitAsync(TimeSpan.FromSeconds(120));

        Assert.Equal(["en", "fr"], data.GetLanguages());
        Assert.Equal([MetadataContext.StructuralProfileSlug], settings.ActiveMetadataProfiles!);
        Assert.Equal([MetadataContext.StructuralProfileSlug], data.CatalogRecord!.ActiveMetadataProfiles);
    }
}
