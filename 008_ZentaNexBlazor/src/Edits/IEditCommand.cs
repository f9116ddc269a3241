namespace ZentaNex.Blazor.Edits;

/// <summary>
///     A command that changes metadata and can be reverted.
/// </summary>
public interface IEditCommand
{
    /// <summary>
    ///     Applies the change.
    /// </summary>
    void Execute();

    /// <summary>
    ///     Undoes a prior <see cref="Execute"/>.
    /// </summary>
    void Revert();
}

/// <summary>
///     A command whose saves can be awaited.
/// </summary>
public interface ISavableEditCommand
{
    /// <summary>
    ///     The saves this command has started, as one task.
    /// </summary>
    Task SaveCompletion { get; }
}
