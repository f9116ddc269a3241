namespace ZentaNex.Blazor.Services;

/// <summary>
/// Shows and removes toast notifications.
/// </summary>
public interface IToastService
{
    /// <summary>
    /// Raised after anything this service shows or removes, so the UI can re-render the host.
    /// </summary>
    event Action? OnChange;

    /// <summary>
    /// The toasts currently showing.
    /// </summary>
    IReadOnlyList<ToastMessage> Messages { get; }

    /// <summary>
    /// A timeout of null leaves the service to pick its own duration.
    /// </summary>
    void ShowSuccess(string message, int? timeout = null);
    void ShowError(string message, int? timeout = null);
    void ShowInfo(string message, int? timeout = null);
    void ShowWarning(string message, int? timeout = null);

    /// <summary>
    /// A success toast with a <paramref name="detail"/> line.
    /// </summary>
    void ShowSuccess(string message, string detail, int? timeout = null);

    /// <summary>
    /// A progress toast for a long call. Remove it with <see cref="Remove"/> when the call returns;
    /// <see cref="UpdateProgress"/> reports progress on it.
    /// </summary>
    ToastMessage ShowProgress(string message, string? detail = null);

    /// <summary>
    /// Reports progress -- <paramref name="percent"/> of 100 -- on a <see cref="ShowProgress"/>
    /// toast, and restates the detail line.
    /// </summary>
    void UpdateProgress(ToastMessage toast, int percent, string? detail = null);

    /// <summary>
    /// A toast whose <paramref name="detail"/> is followed by a row of <paramref name="actions"/>.
    /// </summary>
    ToastMessage ShowActions(string message, string detail, ToastLevel level, params ToastAction[] actions);

    /// <summary>
    /// Raises OnChange, so the host re-renders without the toast.
    /// </summary>
    void Remove(ToastMessage message);
}

/// <summary>
/// How a toast is styled, largest severity last.
/// </summary>
public enum ToastLevel { Info, Success, Warning, Error }
