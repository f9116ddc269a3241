using Renbetra.Data.CommandContracts.Curation;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// One reversible field edit made by a fix, captured as closures so the same code path
/// serves any object type: <paramref name="Read"/> and <paramref name="Write"/> read and write
/// the edited field wherever the edited metadata lives.
/// </summary>
/// <remarks>
/// <paramref name="Target"/> and <paramref name="Slot"/> together identify the edited field, so
/// several changes to the same field are undone as one history.
/// </remarks>
/// <param name="Target">Identity of the item being edited.</param>
/// <param name="Slot">Field slot within the target, refining it when one call edits several.</param>
/// <param name="Before">The value before the fix was applied.</param>
/// <param name="After">The value the fix set.</param>
/// <param name="IsCurrent">True while the edited item is still current.</param>
/// <param name="Read">Reads the item's current value for this slot.</param>
/// <param name="Write">Writes a value for this slot.</param>
public sealed record CurationUndoChange(
    object Target,
    string Slot,
    string Before,
    string After,
    Func<bool> IsCurrent,
    Func<string> Read,
    Action<string> Write)
{
    /// <summary>
    /// Reverts <paramref name="changes"/>, grouped per field and in reverse order. When
    /// <paramref name="changes"/> are one fix's full per-target history (oldest first), this
    /// restores each field to its value before the fix. If any field is no longer current or its
    /// value changed since the fix, nothing is written and a conflict is returned.
    /// </summary>
    public static CurationFixResult Apply(IReadOnlyList<CurationUndoChange> changes)
    {
        // Changes to the same target and slot are grouped, and within a group they keep their
        // input order, oldest first.
        var histories = changes.GroupBy(change => (change.Target, change.Slot)).ToList();
        // Every field is checked before any write is made, so undo is all or nothing. Each field
        // must still be current, and its value must equal the last value a fix set. For example,
        // if a label was changed from "A" to "B" and then to "C", undo proceeds only while it
        // still reads "C".
        if (histories.Any(field =>
                !field.Last().IsCurrent() || field.Last().Read() != field.Last().After))
        {
            return new CurationFixResult(
                CurationFixOutcome.StaleValue,
                "The affected metadata changed after this fix. Undo was not applied; run checks again.");
        }

        // Fields are restored in the reverse order of their first appearance, and each takes the
        // Before value of its oldest change, which is the value from before the whole fix.
        foreach (var field in histories.AsEnumerable().Reverse())
        {
            var change = field.First();
            change.Write(change.Before);
        }

        return new CurationFixResult(CurationFixOutcome.Applied, null);
    }
}
