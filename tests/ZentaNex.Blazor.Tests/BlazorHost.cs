using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Blazor.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaNex.Blazor.Tests;

/// <summary>
/// The component library's services as the program registers them (009's AddDatasetsDesktopServices),
/// over a fresh application data folder; the licence store's address points at this machine and the
/// browser's script calls answer loosely.
/// </summary>
public sealed class BlazorHost : BunitContext
{
    public BlazorHost()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TempFolder);
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DatasetsStoreUrl"] = "http://127.0.0.1:9/" })
            .Build());
        Services.AddDatasetsDesktopServices();
        Services.AddSingleton<IInteractionService>(Interaction);
    }

    public TestInteraction Interaction { get; } = new();

    public string TempFolder { get; } = Directory.CreateTempSubdirectory("zentanex-blazor-").FullName;

    /// <summary>Renders the dialog host beside the component, as the program's layout does.</summary>
    public IRenderedComponent<ContainerFragment> RenderWithDialogs<T>() where T : IComponent =>
        Render(builder =>
        {
            builder.OpenComponent<FluentProviders>(0);
            builder.CloseComponent();
            builder.OpenComponent<T>(1);
            builder.CloseComponent();
        });
}

/// <summary>The window's prompts, answered from a queue instead of a person; settings kept in memory.</summary>
public sealed class TestInteraction : IInteractionService
{
    public Queue<string?> SaveAnswers { get; } = new();
    public UserPreferences Settings { get; set; } = new();

    public void SetWindowTitle(string title) { }
    public StartPageConfiguration GetStartPage() => new();
    public void SaveStartPage(StartPageConfiguration model) { }
    public UserPreferences GetSettings() => Settings;
    public void SaveSettings(UserPreferences settings) => Settings = settings;
    public List<EntityResponse> GetLibrary() => [];
    public void SaveLibrary(List<EntityResponse> entities) { }
    public Task<string?> PromptForOpenFile(string defaultPath, (string Name, string[] Filter)[] filters) => Task.FromResult<string?>(null);
    public Task<IReadOnlyList<string>> PromptForOpenFiles(string defaultPath, (string Name, string[] Filter)[] filters) =>
        Task.FromResult<IReadOnlyList<string>>([]);
    public Task<string?> PromptForSaveFile(string defaultPath, string extension, (string Name, string[] Filter)[] filters) =>
        Task.FromResult(SaveAnswers.Count > 0 ? SaveAnswers.Dequeue() : null);
    public Task<string?> PromptForFolder(string defaultPath) => Task.FromResult(SaveAnswers.Count > 0 ? SaveAnswers.Dequeue() : null);
    public Task OpenFolderAndSelectFile(string targetFileName) => Task.CompletedTask;
    public void OpenExternalUrl(string url) { }
}
