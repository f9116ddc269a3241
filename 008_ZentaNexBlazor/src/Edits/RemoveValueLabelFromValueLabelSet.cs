/*
 * Removes every value label with a given notation from a value label set, and removes the matching
 * notation key from the set's label dictionary.
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Edits;

public class RemoveValueLabelFromValueLabelSet : IEditCommand
{
    private readonly EntityResponse frame;
    private EntityResponse valueLabelSet;
    private string notation;

    public RemoveValueLabelFromValueLabelSet(EntityResponse frame, EntityResponse valueLabelSet, string notation)
    {
        this.valueLabelSet = valueLabelSet;
        this.notation = notation;
        this.frame = frame;
    }

    public void Execute()
    {
        // Picks the first inline entity collection whose Uri matches the values URI; if there is
        // none, or its list is null, the null-conditional call below skips the removal.
        var valuesProperty = valueLabelSet.Properties.Select(p => p.Value).OfType<PropertyInlineEntityCollection>().FirstOrDefault(p => p.Uri == "https://datadocumentation.org/ns/datadoc#values");
        // RemoveAll deletes every match, so duplicates of the notation are removed too.
        valuesProperty?.Values?.RemoveAll(value => ValueLabelEditHelpers.GetNotation(value) == notation);

        // The label dictionary is found the same way and is keyed here by notation; a missing key
        // is ignored by Remove.
        var labelsProperty = valueLabelSet.Properties.Select(p => p.Value).OfType<PropertyLangStringCollection>().FirstOrDefault(p => p.Uri == "https://datadocumentation.org/ns/datadoc#label");
        labelsProperty?.Values?.Remove(notation);
    }

    public void Revert()
    {
        // Removal cannot be undone here; Revert throws NotSupportedException.
        throw new NotSupportedException();
    }

    public override string ToString()
    {
        return $"RemoveValueLabelFromValueLabelSet notation={notation}";
    }
}
