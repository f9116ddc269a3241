/*
 * Runs edit commands, keeps each executed command on a history stack and notifies listeners
 * whenever the history changes.
 */
namespace ZentaNex.Blazor.Edits;

public class EditService
{
    internal Stack<IEditCommand> EditHistory { get; } = [];

    public bool HasAnyChanges => EditHistory.Any();

    public event EventHandler? HistoryChanged;

    /// <summary>
    /// Execute an edit.
    /// </summary>
    public void Execute(IEditCommand command)
    {
        // The command is pushed only after Execute returns, so a throwing command never enters the
        // history and raises no event.
        command.Execute();
        EditHistory.Push(command);

        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ClearHistory()
    {
        EditHistory.Clear();
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }
}
