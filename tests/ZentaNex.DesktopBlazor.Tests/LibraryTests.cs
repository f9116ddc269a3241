using AngleSharp.Dom;
using Bunit;
using Bunit.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.DatasetViews;
using ZentaNex.DesktopBlazor.Pages;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.DesktopBlazor.Tests;

/// <summary>The library's value-label sets, vocabularies and profiles, the app settings and About.</summary>
public class LibraryTests
{
    /// <summary>The licence a licensed program runs under, given by the test itself.</summary>
    private sealed class EditionLicense(DatasetsEdition edition) : IDatasetsLicenseContext
    {
        public DatasetsLicense Current { get; } = new("Renbetra Datasets", edition, null);
        public event Func<Task>? Changed { add { } remove { } }
    }

    private static IElement Button(IRenderedComponent<ContainerFragment> cut, string text) =>
        cut.FindAll("button").Last(button => button.TextContent.Trim() == text);

    private static IRenderedComponent<LibraryView> OpenLibrary(IRenderedComponent<ContainerFragment> cut, Shell shell, string section)
    {
        _ = cut.InvokeAsync(() => shell.OpenLibraryAsync(section));
        cut.WaitForAssertion(() => cut.FindComponent<LibraryView>());
        return cut.FindComponent<LibraryView>();
    }

    private static string LibraryFolder(DesktopHost host, string name) => Path.Combine(host.AppData, "Renbetra", "Datasets", name);

    [Fact]
    public async Task A_file_value_label_set_saved_to_the_library_is_listed_beside_the_file_set_and_kept()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        var sets = host.Services.GetRequiredService<IValueLabelSetHost>();
        var set = ValueLabelSets.Create("Sex", "en", DataType.Int64, ["1", "2"]);

        await cut.InvokeAsync(async () =>
        {
            await sets.AddSetAsync(Guid.Empty, Guid.Empty, data.DataFrameContext!, set);
            await sets.SaveToLibraryAsync(set);
        });
        _ = cut.InvokeAsync(() => sets.OpenInLibraryAsync(set.Id));

        cut.WaitForAssertion(() => Assert.Equal("Sex", cut.FindComponent<LibraryView>().Find(".lib-detail-title").TextContent.Trim()));
        var library = cut.FindComponent<LibraryView>();
        Assert.Same(set, library.Instance.ActiveValueLabelSet);
        Assert.Equal("This file", library.Find(".lib-pill.origin").TextContent.Trim());
        var copy = Assert.Single(library.Instance.LibraryValueLabelSets);
        Assert.NotEqual(set.Id, copy.Id);
        Assert.Equal(2, ValueLabelSets.Count(copy, data.MetadataContext));
        Assert.Contains(copy.Id.ToString(), File.ReadAllText(Path.Combine(LibraryFolder(host, ""), "library.json")));
    }

    [Fact]
    public async Task A_vocabulary_imported_in_the_library_is_shown_and_kept_for_the_next_session()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        var path = Path.Combine(host.AppData, "colours.json");
        File.WriteAllText(path, """
            {"uri": "https://example.org/colours", "title": {"en": "Colours"},
             "concepts": [{"uri": "https://example.org/colours/red", "notation": "R", "label": {"en": "Red"}}]}
            """);
        host.Interaction.OpenAnswers.Enqueue(path);
        var library = OpenLibrary(cut, shell, "vocabularies");
        Assert.Contains("Frequency", library.Find(".lib-list").TextContent);

        await Button(cut, "Import…").ClickAsync(new());

        cut.WaitForAssertion(() => Assert.Equal("Colours", library.Find(".lib-detail-title").TextContent.Trim()));
        Assert.Contains("Red", library.Find(".lib-vocab-terms").TextContent);
        var next = new VocabularyLibraryService(LibraryFolder(host, "vocabularies"));
        Assert.Equal("https://example.org/colours", Assert.Single(next.Registry.Imported).Uri);
    }

    [Fact]
    public async Task A_new_profile_is_saved_in_the_library_and_offered_to_the_open_file()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        var library = OpenLibrary(cut, shell, "profiles");

        await Button(cut, "New profile").ClickAsync(new());

        cut.WaitForAssertion(() => Assert.Equal("Custom", library.Find(".lib-pill.origin").TextContent.Trim()));
        var created = Assert.Single(library.Instance.CustomProfiles);
        Assert.Contains(host.Services.GetRequiredService<DataFileService>().MetadataContext.Profiles, profile => profile.Slug == created.Slug);
        Assert.Equal(created.Slug, Assert.Single(new ProfileLibraryService(LibraryFolder(host, "profiles")).Custom).Slug);
    }

    [Theory]
    [InlineData(DatasetsEdition.Personal, false, false)]
    [InlineData(DatasetsEdition.Professional, true, false)]
    [InlineData(DatasetsEdition.Enterprise, true, true)]
    public async Task The_edition_decides_whether_a_file_chooses_its_profiles_and_the_library_changes_them(
        DatasetsEdition edition, bool chooses, bool customizes)
    {
        using var host = new DesktopHost();
        host.Services.AddSingleton<IDatasetsLicenseContext>(new EditionLicense(edition));
        var (cut, shell) = ShellTests.RenderShell(host);
        await ShellTests.OpenThroughImportDialogAsync(cut, shell, ShellTests.WriteCsv(host));
        var data = host.Services.GetRequiredService<DataFileService>();
        var dublinCore = data.MetadataContext.Profiles.Single(profile => profile.Slug == "DublinCore");

        await cut.InvokeAsync(() => data.SetMetadataProfileActive(dublinCore, true));

        Assert.Equal(chooses, data.MetadataContext.ActiveProfiles.Contains(dublinCore));
        var library = OpenLibrary(cut, shell, "profiles");
        Assert.Equal(customizes, library.FindAll("button").Any(button => button.TextContent.Trim() == "New profile"));
        Assert.Equal(customizes, host.Services.GetRequiredService<VocabularyLibraryService>().CanCustomize);
    }

    [Fact]
    public async Task A_setting_changed_in_the_app_settings_dialog_is_saved_and_read_back()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        _ = cut.InvokeAsync(shell.ShowAppSettingsAsync);
        cut.WaitForAssertion(() => Button(cut, "Snapshot"));

        await Button(cut, "Snapshot").ClickAsync(new());

        cut.WaitForAssertion(() => Assert.Equal("true", Button(cut, "Snapshot").GetAttribute("aria-pressed")));
        var saved = await new LocalSettingsService(new TestInteraction()).GetUserPreferences();
        Assert.Equal(UpdateChannel.Snapshot, saved.UpdateChannel);
    }

    [Fact]
    public void About_shows_the_program_version()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);

        _ = cut.InvokeAsync(shell.About);

        var version = typeof(Shell).Assembly.GetName().Version!.ToString(3);
        cut.WaitForAssertion(() => Assert.Contains($"Renbetra Datasets {version}", cut.Markup));
    }
}
