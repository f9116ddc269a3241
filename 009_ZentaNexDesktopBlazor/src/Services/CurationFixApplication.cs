using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Records a completed curation fix paired with the data needed to reverse it.
/// </summary>
/// <param name="Result">The result of the completed fix.</param>
/// <param name="Description">Readable description of the fix.</param>
/// <param name="Undo">Target to restore when this application is undone.</param>
public sealed record CurationFixApplication(
    CurationFixResult Result,
    string Description,
    CurationUndoChange Undo);
