namespace ZentaNex.Blazor.Components;

/// <summary>
/// Companion class for _Imports.razor.
/// </summary>
public class _Imports
{
    /// <summary>
    /// Holds no behavior; nothing in this file calls it.
    /// </summary>
    protected void Execute()
    {
    }
}
