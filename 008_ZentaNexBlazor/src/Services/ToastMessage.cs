namespace ZentaNex.Blazor.Services;

/// <summary>One toast notification.</summary>
public sealed class ToastMessage
{
    /// <summary>
    /// A fresh id per instance, so two toasts with the same text stay distinct.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();
    public string Message { get; init; } = string.Empty;
    public string? Detail { get; set; }
    public ToastLevel Level { get; init; }
    /// <summary>
    /// The unit and meaning of zero are left to whatever renders the toast.
    /// </summary>
    public int Timeout { get; init; }
    public IReadOnlyList<ToastAction> Actions { get; init; } = Array.Empty<ToastAction>();
    public bool Dismissable { get; init; } = true;

    /// <summary>
    /// Progress from 0 to 100 while an operation runs; settable so the bar can move.
    /// </summary>
    public int? ProgressPercent { get; set; }
}

/// <summary>A button the toast shows.</summary>
public sealed record ToastAction(string Label, Func<Task> Callback, bool Primary = false);
