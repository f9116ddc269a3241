/*
 * Compares variables by running the generic comparison, then replacing its "Representation type"
 * entry with a comparison of each side's active representation. Items that are not both variables
 * keep only the generic result.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    public class VariableFieldComparer : IFieldComparer
    {
        public void Compare(Renbetra.Comparison.ChangeNode node, Ixvoria.Renbetra.Model.IVersionable oldItem, Ixvoria.Renbetra.Model.IVersionable newItem)
        {
            GenericFieldComparer.Instance.Compare(node, oldItem, newItem);

            if (oldItem is not Variable oldVariable || newItem is not Variable newVariable)
            {
                return;
            }

            // The generic "Representation type" row is dropped here and the representation is
            // compared below instead. Non-Variable items return earlier and keep that row.
            node.FieldChanges.RemoveAll(x => x.FieldName == "Representation type");

            ResponseDomain? oldRepresentation = oldVariable.ActiveRepresentation;
            ResponseDomain? newRepresentation = newVariable.ActiveRepresentation;

            if (oldRepresentation is null && newRepresentation is null)
            {
                return;
            }

            // When only one side has a representation, only the domain type labels are compared,
            // not the full domain details.
            if (oldRepresentation is null || newRepresentation is null)
            {
                ComparisonValues.CompareValue("Representation", ComparisonValues.GetDomainTypeLabel(oldRepresentation), ComparisonValues.GetDomainTypeLabel(newRepresentation), node.FieldChanges);
                return;
            }

            // With both representations present, the domain details are compared in full, passing
            // an empty string as the label argument.
            ComparisonValues.CompareResponseDomains(string.Empty, oldRepresentation, newRepresentation, node.FieldChanges);
        }
    }
}
