using ZentaNex.Blazor.Interaction;
using Microsoft.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
/// Renders import notes as a list: an optional severity bar, the message, and an optional Fill in action.
/// </summary>
public partial class ImportNotesList : ComponentBase
{
    /// <summary>
    /// The notes to render. Defaults to none.
    /// </summary>
    [Parameter]
    public IReadOnlyList<ImportNote> Notes { get; set; } = Array.Empty<ImportNote>();

    /// <summary>
    /// Raised with the affected field URI when the Fill in action is clicked.
    /// </summary>
    [Parameter]
    public EventCallback<string> FillInRequested { get; set; }
}
