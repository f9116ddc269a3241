namespace ZentaNex.Blazor.Services;

/// <summary>
///     Persists whatever value a form is holding.
/// </summary>
public interface IActiveEditor
{
    /// <summary>
    /// Writes the form's pending value before the caller goes on.
    /// </summary>
    Task FlushAsync();
}
