/*
 * Keeps an in-memory list of toast notifications and raises OnChange after every add, update or
 * actual removal, so a view can re-render from Messages. The Show methods build a ToastMessage
 * with a default timeout for each level (4000 for success and info, 5000 for warning, 6000 for
 * error) unless the caller passes one.
 */
namespace ZentaNex.Blazor.Services;

public sealed class ToastService : IToastService
{
    private readonly List<ToastMessage> _messages = new();

    public event Action? OnChange;

    public IReadOnlyList<ToastMessage> Messages => _messages;

    public void ShowSuccess(string message, int? timeout = null)
        => Add(message, ToastLevel.Success, timeout ?? 4000);

    public void ShowSuccess(string message, string detail, int? timeout = null)
        => Add(message, ToastLevel.Success, timeout ?? 4000, detail);

    public void ShowError(string message, int? timeout = null)
        => Add(message, ToastLevel.Error, timeout ?? 6000);

    public void ShowInfo(string message, int? timeout = null)
        => Add(message, ToastLevel.Info, timeout ?? 4000);

    public void ShowWarning(string message, int? timeout = null)
        => Add(message, ToastLevel.Warning, timeout ?? 5000);

    /// <summary>
    /// Progress and action toasts use Timeout 0 and are returned so the caller can later update or
    /// remove that same instance. Progress toasts are also marked not dismissable.
    /// </summary>
    public ToastMessage ShowProgress(string message, string? detail = null)
    {
        var toast = new ToastMessage
        {
            Message = message,
            Detail = detail,
            Level = ToastLevel.Info,
            Timeout = 0,
            ProgressPercent = 0,
            Dismissable = false
        };
        _messages.Add(toast);
        OnChange?.Invoke();
        return toast;
    }

    public void UpdateProgress(ToastMessage toast, int percent, string? detail = null)
    {
        // Updates for a toast that was already removed are ignored. Percent is clamped, so 140
        // becomes 100 and -5 becomes 0.
        if (!_messages.Contains(toast)) return;
        toast.ProgressPercent = Math.Clamp(percent, 0, 100);
        if (detail is not null) toast.Detail = detail;
        OnChange?.Invoke();
    }

    public ToastMessage ShowActions(string message, string? detail, ToastLevel level, params ToastAction[] actions)
    {
        var toast = new ToastMessage
        {
            Message = message,
            Detail = detail,
            Level = level,
            Timeout = 0,
            Actions = actions
        };
        _messages.Add(toast);
        OnChange?.Invoke();
        return toast;
    }

    public void Remove(ToastMessage message)
    {
        // OnChange fires only when the toast was actually in the list.
        if (_messages.Remove(message))
            OnChange?.Invoke();
    }

    private void Add(string message, ToastLevel level, int timeout, string? detail = null)
    {
        var toast = new ToastMessage { Message = message, Detail = detail, Level = level, Timeout = timeout };
        _messages.Add(toast);
        OnChange?.Invoke();
    }
}
