/*
 * Adds a value label with a given notation to a value label set's values list, creating the list
 * when absent and skipping the add when that notation is already present.
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Edits;

public class AddValueLabelToValueLabelSet : IEditCommand
{
    private readonly EntityResponse frame;
    private EntityResponse valueLabelSet;
    private string notation;

    public AddValueLabelToValueLabelSet(EntityResponse frame, EntityResponse valueLabelSet, string notation)
    {
        this.valueLabelSet = valueLabelSet;
        this.notation = notation;
        this.frame = frame;
    }

    public void Execute()
    {
        // The helper supplies the set's values property; the new label's notation type is read
        // from the same set.
        var valuesProperty = ValueLabelEditHelpers.GetOrCreateValuesProperty(valueLabelSet);

        valuesProperty.Values ??= [];

        // The duplicate check keeps Execute idempotent: running it twice with one notation leaves
        // a single entry.
        if (!valuesProperty.Values.Any(value => ValueLabelEditHelpers.GetNotation(value) == notation))
        {
            valuesProperty.Values.Add(ValueLabelEditHelpers.CreateValueLabel(notation, ValueLabelEditHelpers.GetNotationType(valueLabelSet)));
        }
    }

    /// <summary>
    /// This edit cannot be undone here; Revert throws NotSupportedException.
    /// </summary>
    public void Revert()
    {
        throw new NotSupportedException();
    }

    public override string ToString()
    {
        return $"AddValueLabelToValueLabelSet notation={notation}";
    }
}
