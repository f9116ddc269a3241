using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ZentaNex.Blazor.Components.DatasetViews;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZentaNex.DesktopBlazor.Tests;

/// <summary>
/// The desktop services as the program registers them, over a fresh application data folder; the
/// licence store's address points at this machine.
/// </summary>
public sealed class DesktopHost : BunitContext
{
    public DesktopHost(string? storeUrl = null)
    {
        AppData = Directory.CreateTempSubdirectory("zentanex-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        Interaction = new TestInteraction();
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The data grid measures its scroll box in the browser; here the box has no size, so the
        // grid loads no rows (a loose call would answer null).
        var metrics = typeof(DataFrameView).GetNestedType("ScrollMetrics", BindingFlags.NonPublic)!;
        var module = JSInterop.SetupModule("./_content/ZentaNex.Blazor/js/dataFrameView.js");
        var handler = typeof(BunitJSInteropSetupExtensions).GetMethod(nameof(BunitJSInteropSetupExtensions.Setup),
                [typeof(BunitJSInterop), typeof(string), typeof(InvocationMatcher)])!
            .MakeGenericMethod(metrics)
            .Invoke(null, [module, "getScrollMetrics", (InvocationMatcher)(_ => true)])!;
        handler.GetType().GetMethod("SetResult")!.Invoke(handler, [Activator.CreateInstance(metrics, nonPublic: true)]);
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["DatasetsStoreUrl"] = storeUrl ?? "http://127.0.0.1:9/" })
            .Build());
        Services.AddDatasetsDesktopServices();
        Services.AddSingleton<IInteractionService>(Interaction);
    }

    public string AppData { get; }

    public TestInteraction Interaction { get; }

    /// <summary>Renders the dialog host beside the component, as the program's layout does.</summary>
    public IRenderedComponent<ContainerFragment> RenderWithDialogs<T>() where T : IComponent =>
        Render(builder =>
        {
            builder.OpenComponent<Microsoft.FluentUI.AspNetCore.Components.FluentProviders>(0);
            builder.CloseComponent();
            builder.OpenComponent<T>(1);
            builder.CloseComponent();
        });
}

/// <summary>The window's prompts, answered from a queue instead of a person.</summary>
public sealed class TestInteraction : FileInteractionServiceBase
{
    public Queue<string?> OpenAnswers { get; } = new();
    public string Title { get; private set; } = "";

    public override void SetWindowTitle(string title) => Title = title;
    public override Task<string?> PromptForOpenFile(string defaultPath, (string Name, string[] Filter)[] filters) =>
        Task.FromResult(OpenAnswers.Count > 0 ? OpenAnswers.Dequeue() : null);
    public override Task<IReadOnlyList<string>> PromptForOpenFiles(string defaultPath, (string Name, string[] Filter)[] filters) =>
        Task.FromResult<IReadOnlyList<string>>([]);
    public override Task<string?> PromptForSaveFile(string defaultPath, string extension, (string Name, string[] Filter)[] filters) =>
        Task.FromResult<string?>(null);
    public override Task<string?> PromptForFolder(string defaultPath) => Task.FromResult<string?>(null);
    public override Task OpenFolderAndSelectFile(string targetFileName) => Task.CompletedTask;
    public override void OpenExternalUrl(string url) { }
}

/// <summary>A licence store on this machine that refuses every activation with one error token.</summary>
public sealed class RefusingStore : IDisposable
{
    private readonly HttpListener listener = new();
    private int requests;

    public RefusingStore(string errorToken)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                Interlocked.Increment(ref requests);
                var body = Encoding.UTF8.GetBytes("\"" + errorToken + "\"");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });
    }

    public string Url { get; }
    public int Requests => Volatile.Read(ref requests);

    public void Dispose() => listener.Close();
}
