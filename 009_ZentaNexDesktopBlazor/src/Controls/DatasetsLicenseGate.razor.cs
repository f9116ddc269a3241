/*
 * Holds back the child content until a datasets license check finishes. On init it subscribes to
 * license changes, runs the startup check and moves to Activating if no license is current,
 * otherwise to Open. A license that appears while Activating moves the gate to Welcoming and flags
 * the open button for focus on the next render. Dispose unsubscribes and cancels any check still
 * running.
 */
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.Blazor.Interaction;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.DesktopBlazor.Services.Licensing;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.Controls;

public partial class DatasetsLicenseGate : ComponentBase, IDisposable
{
    private enum Stage
    {
        Checking,
        Activating,
        Welcoming,
        Open
    }

    private const string StoreUrl = "https://store.example/software/datasets/";
    /// <summary>
    /// Cancels the startup check when the component is disposed.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private ElementReference openButton;
    private Stage stage = Stage.Checking;
    private string? reason;
    private bool focusWelcome;
    private bool busy;

    [Parameter, EditorRequired]
    public required RenderFragment ChildContent { get; set; }
    [Inject] private IInteractionService Interaction { get; set; } = default!;
    [Inject] private ShellMenuCoordinator MenuCoordinator { get; set; } = default!;
    [Inject] private DatasetsLicenseService Licenses { get; set; } = default!;

    /// <summary>
    /// With no license at Welcoming, this falls through to the two other headlines: a null reason
    /// gives two lines, and a set reason gives "Welcome back.".
    /// </summary>
    private string[] Headline => stage == Stage.Welcoming && Licenses.Current is { } license
        ? [$"Welcome to Datasets {license.Edition}."]
        : reason == null ? ["Open a data file.", "Understand every variable."] : ["Welcome back."];

    protected override async Task OnInitializedAsync()
    {
        Licenses.Changed += LicenseChanged;
        try
        {
            // If disposal cancels this, the exception is swallowed and the stage stays Checking.
            reason = await Licenses.CheckAtStartupAsync(lifetime.Token);
            stage = Licenses.Current == null ? Stage.Activating : Stage.Open;
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!focusWelcome)
        {
            return;
        }
        // Cleared before awaiting so later renders do not move focus again.
        focusWelcome = false;
        await openButton.FocusAsync();
    }

    /// <summary>
    /// InvokeAsync runs the update on the component's dispatcher.
    /// </summary>
    private Task LicenseChanged() => InvokeAsync(() =>
    {
        // Only the Activating stage moves on; any other stage just re-renders.
        if (stage == Stage.Activating && Licenses.Current != null)
        {
            stage = Stage.Welcoming;
            busy = false;
            focusWelcome = true;
        }
        StateHasChanged();
    });
    /// <summary>
    /// Busy reports arriving after activation are ignored.
    /// </summary>
    private void FormBusyChanged(bool value) => busy = value && stage == Stage.Activating;
    private void GoToStartPage() => stage = Stage.Open;

    private async Task OpenDataFileAsync()
    {
        stage = Stage.Open;
        // Yielding lets the Open stage render before the File Open command runs.
        await Task.Yield();
        await MenuCoordinator.ExecuteAsync(new MenuCommand(MenuCommandId.FileOpen));
    }

    public void Dispose()
    {
        Licenses.Changed -= LicenseChanged;
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
