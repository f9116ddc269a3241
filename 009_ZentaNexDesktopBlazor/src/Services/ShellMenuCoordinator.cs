
/*
 * Holds an immutable snapshot of menu-related shell state and a single command target. Each setter
 * derives a new snapshot through Mutate, which swaps it under the lock and raises StateChanged
 * only when the value changed. Menu commands and the quit check go to whichever target registered
 * last.
 */
namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Menu-facing shell state and dispatch.
/// </summary>
public sealed class ShellMenuCoordinator
{
    private readonly object gate = new();
    private MenuStateSnapshot state = MenuStateSnapshot.Empty;
    private IMenuCommandTarget? commandTarget;

    public event Action<MenuStateSnapshot>? StateChanged;

    public MenuStateSnapshot GetSnapshot()
    {
        lock (gate) return state;
    }

    public void SetFileState(bool hasOpenFile, bool isPinned) =>
        Mutate(s => s with { HasOpenFile = hasOpenFile, IsOpenFilePinned = isPinned });

    public void SetBusy(bool isBusy) =>
        Mutate(s => s with { IsBusy = isBusy });

    public void SetActiveView(string viewToken) =>
        Mutate(s => s with { ActiveView = viewToken });

    public void SetTheme(Renbetra.Data.CommandContracts.Options.ThemeMode theme) =>
        Mutate(s => s with { Theme = theme });

    /// <summary>
    /// Notify that the recent-files list changed.
    /// </summary>
    public void NotifyRecentFilesChanged() =>
        Mutate(s => s with { RecentFilesVersion = s.RecentFilesVersion + 1 });

    public void RegisterCommandTarget(IMenuCommandTarget target)
    {
        // Replaces any earlier target, because only one is held.
        lock (gate) commandTarget = target;
    }

    /// <summary>The registered target's quit check, or <c>true</c> when none is registered.</summary>
    public Task<bool> ConfirmQuitAsync()
    {
        IMenuCommandTarget? target;
        lock (gate) target = commandTarget;
        return target?.ConfirmQuitAsync() ?? Task.FromResult(true);
    }

    public void UnregisterCommandTarget(IMenuCommandTarget target)
    {
        lock (gate)
        {
            // Only the current target can clear itself, so a late unregister leaves a newer target
            // in place.
            if (ReferenceEquals(commandTarget, target)) commandTarget = null;
        }
    }

    /// <summary>
    /// Route a Blazor menu activation to the registered page/shell target.
    /// </summary>
    public async Task ExecuteAsync(MenuCommand command)
    {
        IMenuCommandTarget? target;
        // The target is read under the lock but called outside it, so a slow handler does not
        // block state updates.
        lock (gate) target = commandTarget;
        if (target is null)
        {
            Serilog.Log.Debug("Menu command {Command} arrived with no registered target", command.Id);
            return;
        }
        await target.HandleMenuCommandAsync(command);
    }

    private void Mutate(Func<MenuStateSnapshot, MenuStateSnapshot> update)
    {
        MenuStateSnapshot snapshot;
        lock (gate)
        {
            snapshot = update(state);
            // Equal snapshots end here, so a setter given unchanged values raises no event.
            if (snapshot == state) return;
            state = snapshot;
        }
        // Raised outside the lock, so handlers can call back into the coordinator.
        StateChanged?.Invoke(snapshot);
    }
}
