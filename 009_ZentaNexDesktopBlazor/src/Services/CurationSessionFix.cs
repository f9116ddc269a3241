using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// One undoable use of a fix, held for the session.
/// </summary>
public sealed class CurationSessionFix
{
    /// <summary>The test the fix ran under.</summary>
    public required int TestId { get; init; }

    /// <summary>Where the change was made, as the check reported it.</summary>
    public required string Location { get; init; }

    /// <summary>What the fix did.</summary>
    public required string Description { get; init; }

    /// <summary>When the fix ran.</summary>
    public required DateTimeOffset AppliedAt { get; init; }

    /// <summary>
    /// Restores the fields the fix changed. May be null.
    /// </summary>
    internal Func<Task<CurationFixResult>>? Undo { get; init; }

    /// <summary>
    /// The findings the fix resolved, together with the position each of them held
    /// in the prior result's <c>ActiveFindings</c> list.
    /// </summary>
    internal List<(CurationFinding Finding, int Index)> RestoredFindings { get; init; } = new();

    /// <summary>
    /// Per-record undo changes for the fix. Empty by default.
    /// </summary>
    internal IReadOnlyList<CurationUndoChange> UndoChanges { get; init; } = Array.Empty<CurationUndoChange>();
}
