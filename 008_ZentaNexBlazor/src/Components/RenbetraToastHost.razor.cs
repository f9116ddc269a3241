using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Icon = Microsoft.FluentUI.AspNetCore.Components.Icon;
using static Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size20;

namespace ZentaNex.Blazor.Components;

/// <summary>
/// Renders the active toasts (see <see cref="IToastService"/>).
/// Place once in the shell.
/// </summary>
public partial class RenbetraToastHost : IDisposable
{
    [Inject]
    private IToastService ToastService { get; set; } = default!;

    /// <summary>
    /// Timer-expiry tasks already scheduled, so a toast is only queued once.
    /// </summary>
    private readonly HashSet<Guid> _scheduled = [];

    protected override void OnInitialized()
    {
        ToastService.OnChange += OnToastsChanged;
    }

    private void OnToastsChanged()
    {
        // Schedule an expiry for any new timed toast.
        foreach (var toast in ToastService.Messages)
        {
            // HashSet.Add returns false for an id already scheduled, so every OnChange does not
            // start another timer.
            if (toast.Timeout > 0 && _scheduled.Add(toast.Id))
            {
                // A zero or negative Timeout means the toast stays until it is dismissed or an
                // action runs.
                var expiring = toast;
                _ = DismissAfterDelayAsync(expiring);
            }
        }

        // OnChange can fire off the render thread — marshal before re-rendering.
        _ = InvokeAsync(StateHasChanged);
    }

    private async Task DismissAfterDelayAsync(ToastMessage toast)
    {
        // Timeout is taken as milliseconds. A toast that was dismissed earlier is still passed to
        // Remove when the delay ends.
        await Task.Delay(toast.Timeout);
        ToastService.Remove(toast);
        // Clearing the id lets a later toast with the same id be scheduled again.
        _scheduled.Remove(toast.Id);
    }

    private Task RunActionAsync(ToastMessage toast, ToastAction action)
    {
        // The toast is removed before the callback runs, so it disappears even if the callback
        // fails or takes a long time.
        ToastService.Remove(toast);
        return action.Callback();
    }

    private static Icon GetIcon(ToastLevel level) => level switch
    {
        ToastLevel.Success => new CheckmarkCircle(),
        ToastLevel.Error => new ErrorCircle(),
        ToastLevel.Warning => new Warning(),
        _ => new Info(),
    };

    /// <summary>
    /// Unsubscribing stops the service from keeping a disposed host alive or re-rendering it.
    /// </summary>
    public void Dispose()
    {
        ToastService.OnChange -= OnToastsChanged;
    }
}
