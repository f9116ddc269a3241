/*
 * Sets up Serilog, then builds an ASP.NET Core host that serves interactive server-side Blazor
 * inside an Electron window, and registers the desktop services along with the Electron-backed
 * interaction, menu, update and shutdown services. The UseElectron callback creates a hidden
 * window, stores it in MainWindowProvider, installs the menu, starts the update check and shows
 * the window once it is ready to paint. That callback reads two locals that are only assigned
 * after Build, so it skips the menu and the update check when they are still null. Electron is
 * told to exit both when the process exits and when the host begins stopping.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Electron.Components;
using ZentaNex.Electron.Services;
using ElectronNET.API.Entities;
using ElectronNET.AspNet.Services;
using Microsoft.AspNetCore.Components.Server;
using Microsoft.AspNetCore.SignalR;
using Serilog;

namespace ZentaNex.Electron;

using ElectronNET.API;

public class Program
{
    public static void Main(string[] args)
    {
        // Because of RollingInterval.Day, Serilog adds the date after the trailing hyphen, so each
        // day writes its own file.
        var logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Renbetra", "Datasets", "logs", "ZentaNexElectron-.txt");

        // Each file is capped at 1024³ = 1,073,741,824 bytes, and 31 files are kept. Debug is the
        // general minimum, while Microsoft and System sources only log Warning and above. The more
        // specific Microsoft.Hosting.Lifetime override still lets Information lines through.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.Console(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                logPath,
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1024L * 1024L * 1024L,
                retainedFileCountLimit: 31)
            .MinimumLevel.Debug()
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", Serilog.Events.LogEventLevel.Information)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
            .CreateLogger();

        Log.Information("Application started");

        var builder = WebApplication.CreateBuilder(args);

        // Clearing the default providers sends all framework logging through Serilog alone.
        // dispose: false keeps the host from disposing the shared static logger.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog(Log.Logger, dispose: false);

        builder.Services.AddRazorComponents()
            .AddInteractiveServerComponents(options =>
            {
                options.DetailedErrors = builder.Environment.IsDevelopment();
                // Up to two disconnected circuits are kept for eight hours, so a reconnecting
                // window can resume its UI state.
                options.DisconnectedCircuitMaxRetained = 2;
                options.DisconnectedCircuitRetentionPeriod = TimeSpan.FromHours(8);
            });
        builder.Services.Configure<HubOptions>(options =>
        {
            // Null removes SignalR's incoming message size limit, so large payloads from the page
            // are not rejected.
            options.MaximumReceiveMessageSize = null;
        });
        builder.Services.AddElectron();
        // Used with the Electron authentication middleware registered further down.
        builder.Services.AddSingleton<IElectronAuthenticationService, ElectronAuthenticationService>();
        // Desktop core services.
        builder.Services.AddDatasetsDesktopServices();

        // Override the core's IInteractionService with the
        // Electron implementation (native dialogs / reveal selection via the shell).
        builder.Services.AddSingleton<IInteractionService, ElectronInteractionService>();
        builder.Services.AddSingleton<ElectronMenuService>();
        builder.Services.AddSingleton<QuitGuard>();

        builder.Services.AddSingleton<UpdateService>();

        // When the host stops, it cancels the running curation jobs.
        builder.Services.AddHostedService<CurationShutdownService>();

        // Initialize language service
        LanguageService.Initialize();

        // Resolved from the container after build (see below).
        ElectronMenuService? electronMenuService = null;
        UpdateService? updateService = null;

        builder.WebHost.UseElectron(args, async () =>
        {
            // The app quits once every window is closed, on every platform.
            Electron.App.WindowAllClosed += () => Electron.App.Quit();

            // The window starts hidden, and OnReadyToShow below reveals it.
            var options = new BrowserWindowOptions
            {
                Show = false,
                Width = 1600,
                Height = 1080,
                Title = "ZentaNex",
                IsRunningBlazor = true,
                WebPreferences = new ElectronNET.API.Entities.WebPreferences
                {
                    // Security: Node.js must never be reachable from the Blazor rendering
                    // process.
                    NodeIntegration = false,
                    ContextIsolation = true,
                    DevTools = builder.Environment.IsDevelopment()
                }
            };

            // Set window icon
            if (OperatingSystem.IsWindows())
            {
                // Sets the platform-specific icon from the output folder. On other platforms, such
                // as macOS, no icon is set here.
                options.AutoHideMenuBar = false;
                options.Icon = Path.Combine(AppContext.BaseDirectory, "renbetra.ico");
            }
            else if (OperatingSystem.IsLinux())
            {
                options.AutoHideMenuBar = false;

                // Use .png on Linux
                options.Icon = Path.Combine(AppContext.BaseDirectory, "renbetra.png");
            }

            var browserWindow = await Electron.WindowManager.CreateWindowAsync(
                options,
                "http://localhost"
            );

            // Publish the main window first, then install the initial menu.
            MainWindowProvider.MainWindow = browserWindow;
            // The window is published before the menu is installed. ElectronInteractionService's
            // dialogs return null or an empty result while MainWindow is unset.
            electronMenuService?.InstallInitialMenu();

            // Startup update check, fire-and-forget. The window is shown once ready,
            // unless running headless.
            if (updateService is not null)
                _ = updateService.RunStartupCheckAsync();
            // In headless mode, no handler is attached, so the window stays hidden.
            if (!ZentaNex.DesktopBlazor.Services.HeadlessMode.IsEnabled)
                browserWindow.OnReadyToShow += () => browserWindow.Show();
        });

        // Tells Electron to exit and pauses 500 ms so the request can go out before the process
        // ends. Errors are ignored because the process is ending anyway.
        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            try
            {
                Electron.App.Exit(0);
                Thread.Sleep(500);
            }
            catch { }
        };

        // Logs the crash, shows a native error box, flushes the log and waits two seconds before
        // the runtime terminates the process.
        AppDomain.CurrentDomain.UnhandledException += (sender, error) =>
        {
            Log.Fatal(error.ExceptionObject as Exception, "Unhandled exception");
            Electron.Dialog.ShowErrorBox("Fatal exception", error.ExceptionObject?.ToString() ?? "Unknown error");
            Log.CloseAndFlush();
            Thread.Sleep(2000);
        };

        // The services resolved after this line fill the locals that the UseElectron callback
        // reads.
        var app = builder.Build();

        // Set up application menu AFTER build so we can resolve ElectronMenuService from the container
        electronMenuService = app.Services.GetRequiredService<ElectronMenuService>();
        updateService = app.Services.GetRequiredService<UpdateService>();

        // Does the same Electron exit as the ProcessExit handler, but at the host's stopping
        // stage, so both may run.
        app.Lifetime.ApplicationStopping.Register(() =>
        {
            try
            {
                Electron.App.Exit(0);
                Thread.Sleep(500);
            }
            catch { }
        });

        // Placed before routing, so every request passes the Electron authentication check before
        // reaching an endpoint.
        app.UseMiddleware<ElectronNET.AspNet.Middleware.ElectronAuthenticationMiddleware>();
        app.UseRouting();
        app.UseAntiforgery();
        app.MapStaticAssets();

        // The additional assemblies let the router find routable components defined in those
        // libraries.
        app.MapRazorComponents<App>()
            .AddInteractiveServerRenderMode()
            .AddAdditionalAssemblies(
                typeof(ZentaNex.DesktopBlazor.Pages.LocalCatalogRecordView).Assembly,
                typeof(ZentaNex.Blazor.Interaction.IInteractionService).Assembly);

        // Blocks until the host shuts down.
        app.Run();
    }
}
