namespace ZentaNex.Blazor.Edits;

/// <summary>
/// A reversible metadata edit; several implementations throw from Revert.
/// </summary>
public interface IEditCommand
{
    void Execute();
    void Revert();
}
