using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;

namespace ZentaNex.DesktopBlazor.Tests;

/// <summary>The menu commands, the library and the gazetteer as the program registers them.</summary>
public class DesktopServicesTests
{
    [Fact]
    public async Task Menu_commands_switch_views_and_the_theme_and_both_are_kept_in_the_settings()
    {
        using var host = new DesktopHost();
        var (cut, shell) = ShellTests.RenderShell(host);
        var preferences = host.Services.GetRequiredService<IPreferencesService>();

        await cut.InvokeAsync(() => shell.HandleMenuCommandAsync(new MenuCommand(MenuCommandId.ViewSelect, "curation")));
        await cut.InvokeAsync(() => shell.HandleMenuCommandAsync(new MenuCommand(MenuCommandId.ThemeSet, "dark")));

        Assert.Equal("curation", shell.ActiveViewKey);
        var saved = await preferences.GetUserPreferences();
        Assert.Equal("curation", saved.SelectedAppBarSection);
        Assert.Equal(ThemeMode.Dark, saved.Theme);
        Assert.Equal("curation", host.Services.GetRequiredService<ShellMenuCoordinator>().GetSnapshot().ActiveView);
    }

    [Fact]
    public async Task A_person_created_in_the_catalog_goes_into_the_library_and_is_found_again()
    {
        using var host = new DesktopHost();
        var catalog = host.Services.GetRequiredService<ICatalogClient>();
        var person = new EntityResponse { ShapeUri = "https://datadocumentation.org/ns/datadoc#Person", Properties = [] };
        host.Services.GetRequiredService<Renbetra.Data.Metadata.MetadataContext>().Apply(person);

        var created = await catalog.CreateOrgEntityAsync(Guid.Empty, new CreateEntityRequest
        {
            ShapeUri = person.ShapeUri,
            Properties = person.Properties.Select(property => new EntityPropertyUpdate { Value = property.Value }).ToList()
        });

        var listed = await catalog.ListEntitiesAsync(Guid.Empty, [person.ShapeUri]);
        Assert.Equal(created.Id, Assert.Single(listed).Id);
        Assert.Equal(created.Id, Assert.Single(await catalog.GetEntitiesByIdsAsync(Guid.Empty, Guid.Empty, [created.Id, Guid.NewGuid()])).Id);
        Assert.Empty(await catalog.ListEntitiesAsync(Guid.Empty, ["https://datadocumentation.org/ns/datadoc#Organization"]));
        // The library is saved beside settings.json, so the person is there in the next session.
        Assert.Contains(created.Id.ToString(), File.ReadAllText(Path.Combine(host.AppData, "Renbetra", "Datasets", "library.json")));
    }

    [Fact]
    public async Task The_bundled_gazetteer_is_read_and_searched()
    {
        using var host = new DesktopHost();
        var gazetteer = host.Services.GetRequiredService<IGazetteerService>();

        var places = await gazetteer.SearchAsync("brazil");

        Assert.Equal("Brazil", places[0].Name);
    }
}
