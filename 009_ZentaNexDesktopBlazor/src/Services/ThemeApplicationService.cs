/*
 * Applies the user's theme at startup and whenever it changes. The stored mode is mapped to the
 * Fluent UI mode and set, the document body is marked dark or light for page styles, and then the
 * menu coordinator and ThemeChanged listeners are told. Startup first polls a page script until
 * the Fluent theme is ready and swallows any failure. SetThemeAsync saves the choice before
 * applying it and lets errors reach the caller.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using System;
using System.Linq;
using System.Threading.Tasks;
using ThemeMode = Renbetra.Data.CommandContracts.Options.ThemeMode;

namespace ZentaNex.DesktopBlazor.Services;

public sealed class ThemeApplicationService
{
    private readonly IJSRuntime jsRuntime;
    private readonly IThemeService themeService;
    private readonly IPreferencesService preferencesService;
    private readonly ShellMenuCoordinator? menuCoordinator;

    public ThemeApplicationService(
        IJSRuntime jsRuntime,
        IThemeService themeService,
        IPreferencesService preferencesService,
        IServiceProvider serviceProvider)
    {
        this.jsRuntime = jsRuntime;
        this.themeService = themeService;
        this.preferencesService = preferencesService;
        // Optional: the coordinator may not be registered.
        menuCoordinator = serviceProvider.GetService(typeof(ShellMenuCoordinator))
            as ShellMenuCoordinator;
    }

    /// <summary>
    /// Holds the last applied theme; it stays System until ApplyAsync completes.
    /// </summary>
    public ThemeMode CurrentTheme { get; private set; } = ThemeMode.System;

    public event Action? ThemeChanged;

    public async Task ApplyStartupThemeAsync()
    {
        try
        {
            // Wait, for up to two seconds, until the Fluent UI components report
            // that the theme can be set; the theme is applied after the wait
            // either way.
            var themeReady = false;
            // 40 tries with a 50 ms pause give the two-second limit.
            for (var attempt = 0; attempt < 40 && !themeReady; attempt++)
            {
                themeReady = await jsRuntime.InvokeAsync<bool>("renbetraShell.isFluentThemeReady");
                if (!themeReady) await Task.Delay(50);
            }

            var preferences = await preferencesService.GetUserPreferences();
            await ApplyAsync(preferences.Theme);
        }
        catch (Exception exception)
        {
            // A failure here should not prevent Blazor from starting.
            Serilog.Log.Warning(exception, "Applying the startup theme failed");
        }
    }

    public async Task SetThemeAsync(ThemeMode theme)
    {
        var preferences = await preferencesService.GetUserPreferences();
        preferences.Theme = theme;
        await preferencesService.SaveUserPreferences(preferences);
        await ApplyAsync(theme);
    }

    private async Task ApplyAsync(ThemeMode theme)
    {
        // Any value other than Light or Dark follows the system.
        var fluentMode = theme switch
        {
            ThemeMode.Light => Microsoft.FluentUI.AspNetCore.Components.ThemeMode.Light,
            ThemeMode.Dark => Microsoft.FluentUI.AspNetCore.Components.ThemeMode.Dark,
            _ => Microsoft.FluentUI.AspNetCore.Components.ThemeMode.System,
        };

        await themeService.SetThemeAsync(fluentMode);
        // For System, the body attribute follows the operating-system preference as it is at apply
        // time.
        var darkMode = theme == ThemeMode.Dark
            || (theme == ThemeMode.System && await themeService.IsSystemDarkAsync());
        await jsRuntime.InvokeVoidAsync("document.body.setAttribute",
            "data-theme", darkMode ? "dark" : "light");
        // Set only after every step succeeded, so a failure leaves the previous value and raises
        // no event.
        CurrentTheme = theme;
        menuCoordinator?.SetTheme(theme);
        ThemeChanged?.Invoke();
    }
}
