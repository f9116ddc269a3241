using System.Net;
using System.Net.Sockets;
using Bunit;
using ElectronNET.API;
using ElectronNET.API.Entities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Electron;
using ZentaNex.Electron.Components;
using ZentaNex.Electron.Services;

namespace ZentaNex.Tests;

using Electron = ElectronNET.API.Electron;

/// <summary>
/// The program's start and its Electron connectors. The connectors sit behind the licence gate, so
/// those tests start behind it, with the services registered as Program registers them.
/// </summary>
public class ProgramTests
{
    static ProgramTests() => Environment.SetEnvironmentVariable(HeadlessMode.Variable, "1");

    private sealed class RecordingShell : IMenuCommandTarget
    {
        public readonly TaskCompletionSource<MenuCommand> Received = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public Task HandleMenuCommandAsync(MenuCommand command) { Received.TrySetResult(command); return Task.CompletedTask; }
        public Task<bool> ConfirmQuitAsync() => Task.FromResult(true);
    }

    private static BunitContext NewContext()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        context.Services.AddDatasetsDesktopServices();
        context.Services.AddSingleton<IInteractionService, ElectronInteractionService>();
        context.Services.AddSingleton<ElectronMenuService>();
        context.Services.AddSingleton<QuitGuard>();
        context.Services.AddSingleton<UpdateService>();
        return context;
    }

    private static async Task<MenuItem> ItemAsync(string menu, string label)
    {
        // The menu is rebuilt a moment after a change.
        for (var tries = 0; tries < 100; tries++, await Task.Delay(100))
            if (Electron.Menu.ApplicationMenu.FirstOrDefault(m => m.Label == menu)?.Submenu?.FirstOrDefault(i => i.Label == label) is { } item)
                return item;
        throw new InvalidOperationException($"No {menu} > {label} in the menu");
    }

    [Fact]
    public async Task AMenuItemReachesTheShellThroughTheConnectorAndTheCoordinator()
    {
        using var context = NewContext();
        var shell = new RecordingShell();
        context.Services.GetRequiredService<ShellMenuCoordinator>().RegisterCommandTarget(shell);

        context.Render<NativeMenuConnector>();
        (await ItemAsync("Help", "About ZentaNex")).Click!();

        var command = await shell.Received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(MenuCommandId.HelpAbout, command.Id);
    }

    [Fact]
    public async Task TheHeadlessHookIsInstalledAndDispatchesACommandByName()
    {
        using var context = NewContext();
        var shell = new RecordingShell();
        context.Services.GetRequiredService<ShellMenuCoordinator>().RegisterCommandTarget(shell);

        var connector = context.Render<HeadlessCommandConnector>();
        context.JSInterop.VerifyInvoke("renbetraShell.installHeadlessHook");
        await connector.Instance.MenuAsync("fileclose", null);

        Assert.Equal(MenuCommandId.FileClose, (await shell.Received.Task).Id);
        await Assert.ThrowsAsync<ArgumentException>(() => connector.Instance.MenuAsync("NoSuchCommand", null));
    }

    [Fact]
    public async Task WithoutAFeedTheUpdateCheckStaysDisabled()
    {
        using var context = NewContext();
        var updates = context.Services.GetRequiredService<UpdateService>();

        await updates.RunStartupCheckAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(UpdateStatus.Disabled, updates.State.Status);
    }

    [Fact]
    public async Task TheProgramStartsHeadlessServesItsPageAndFileExitEndsIt()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var url = $"http://127.0.0.1:{port}";

        var program = Task.Run(() => Program.Main(["--urls", url, "--applicationName", "ZentaNex"]));
        using var http = new HttpClient();
        string page = "";
        for (var tries = 0; tries < 120 && page.Length == 0 && !program.IsCompleted; tries++)
        {
            try { page = await http.GetStringAsync(url); }
            catch (HttpRequestException) { await Task.Delay(500); }
        }
        for (var tries = 0; tries < 100 && Electron.Menu.ApplicationMenu.Count == 0; tries++)
            await Task.Delay(100);

        Assert.False(program.IsFaulted, program.Exception?.ToString());
        Assert.Contains("_framework/blazor.web.js", page);
        Assert.Contains("renbetraShell", page);
        // Headless: the window is made hidden and stays so.
        Assert.False(MainWindowProvider.MainWindow!.IsVisible);

        var exit = Electron.Menu.ApplicationMenu.Single(m => m.Label == "File").Submenu!.Single(i => i.Role == MenuRole.quit);
        exit.Click!();
        await program.WaitAsync(TimeSpan.FromSeconds(30));
    }
}
