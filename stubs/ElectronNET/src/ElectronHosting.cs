// Stand-in for ElectronNET's hosting extensions. The web host runs on the address it is given
// (--urls); once it has started, the startup callback runs, as it would once Electron is ready.
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElectronNET.API;

public static class ElectronHostingExtensions
{
    public static IServiceCollection AddElectron(this IServiceCollection services)
    {
        services.TryAddEnumerable(ServiceDescriptor.Singleton<IHostedService, ElectronHostService>());
        return services;
    }

    /// <summary>Runs <paramref name="onReady"/> once the web host has started.</summary>
    public static IWebHostBuilder UseElectron(this IWebHostBuilder builder, string[] args, Func<Task> onReady)
    {
        builder.ConfigureServices(services =>
        {
            services.AddSingleton(new ElectronReadyCallback(onReady));
            services.AddElectron();
        });
        return builder;
    }
}

internal sealed record ElectronReadyCallback(Func<Task> OnReady);

internal sealed class ElectronHostService(
    IHostApplicationLifetime lifetime,
    ILoggerFactory loggerFactory,
    IServiceProvider services,
    IEnumerable<ElectronReadyCallback> callbacks) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        ElectronRuntime.Logger = loggerFactory.CreateLogger("ElectronNET");
        ElectronRuntime.Lifetime = lifetime;
        lifetime.ApplicationStarted.Register(() => _ = RunReadyAsync());
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task RunReadyAsync()
    {
        ElectronRuntime.HostUrl = services.GetService<IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        ElectronRuntime.Log(LogLevel.Information, "No Electron host here: the window is the page served at {0}",
            ElectronRuntime.HostUrl ?? "(no address)");
        foreach (var callback in callbacks)
        {
            try
            {
                await callback.OnReady();
            }
            catch (Exception ex)
            {
                ElectronRuntime.Log(LogLevel.Error, "The Electron startup callback failed: {0}", ex);
            }
        }
    }
}
