/*
 * An edit command that changes nothing when executed or reverted.
 */
namespace ZentaNex.Blazor.Edits;

public sealed class NoOpEditCommand : IEditCommand
{
    public void Execute()
    {
    }

    public void Revert()
    {
    }
}
