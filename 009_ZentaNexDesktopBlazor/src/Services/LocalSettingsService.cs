/*
 * Adapts the interaction service to the preferences contract. Preferences are read and saved
 * synchronously through it, and the start-page configuration is read once, when the service is
 * built.
 */
using Microsoft.AspNetCore.Components;
using ZentaNex.Blazor.Interaction;
using Renbetra.Data.Metadata;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using Microsoft.AspNetCore.Components.Forms;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.Text.Json;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.Blazor.Services;

namespace ZentaNex.DesktopBlazor.Services;

public class LocalSettingsService(IInteractionService interactionService) : IPreferencesService
{
    public StartPageConfiguration StartPageModel { get; set; } = interactionService.GetStartPage();

    public async Task<UserPreferences> GetUserPreferences()
    {
        // Awaiting a completed task only lets the method be async; the read itself happens
        // synchronously.
        await Task.CompletedTask;
        return interactionService.GetSettings();
    }

    public async Task SaveUserPreferences(UserPreferences preferences)
    {
        await Task.CompletedTask;
        interactionService.SaveSettings(preferences);
    }
}
