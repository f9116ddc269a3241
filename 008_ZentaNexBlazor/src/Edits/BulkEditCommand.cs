/*
 * Groups several edit commands so they are executed or reverted together as one command.
 */
namespace ZentaNex.Blazor.Edits;

public class BulkEditCommand : IEditCommand
{
    private readonly List<IEditCommand> commands;

    public BulkEditCommand(List<IEditCommand> commands)
    {
        this.commands = commands;
    }

    /// <summary>
    /// Commands run in list order; if one throws, the commands after it are not run.
    /// </summary>
    public void Execute()
    {
        foreach (var command in commands)
        {
            command.Execute();
        }
    }

    public void Revert()
    {
        foreach (var command in commands)
        {
            command.Revert();
        }
    }
}
