/*
 * Wraps a delegate as an edit command, so that any action can be run through the edit history.
 */
namespace ZentaNex.Blazor.Edits;

public sealed class GenericEditCommand : IEditCommand
{
    private readonly Action apply;

    public GenericEditCommand(Action apply)
    {
        this.apply = apply;
    }

    public void Execute()
    {
        apply();
    }

    public void Revert()
    {
    }
}
