namespace ZentaNex.Blazor.Services;

/// <summary>
/// Tracks the editor components that currently hold uncommitted work, so a save can fold
/// whatever they have in their inputs into the staged behavior before it runs.
///
/// Editors expose an async flush for this, and the registry lets a save invoke it
/// regardless of where the caller lives.
/// </summary>
public sealed class ActiveEditorRegistry
{
    /// <summary>
    /// Backed by a set, so registering the same editor twice has no effect.
    /// </summary>
    private readonly HashSet<IActiveEditor> editors = new();

    /// <summary>
    /// Flushes every registered editor. Individual editors are free to
    /// be no-ops when they have nothing staged.
    /// </summary>
    public async Task FlushAsync()
    {
        // Copied to an array first, so an editor can register or unregister during a flush without
        // breaking the loop.
        foreach (var editor in editors.ToArray())
        {
            // Editors flush one after another; if one throws, the ones after it are not flushed.
            await editor.FlushAsync();
        }
    }

    public void Register(IActiveEditor editor) => editors.Add(editor);

    public void Unregister(IActiveEditor editor) => editors.Remove(editor);
}
