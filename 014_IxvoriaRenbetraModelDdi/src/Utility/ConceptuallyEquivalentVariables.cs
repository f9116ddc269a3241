/*
 * Describes one group of variables that should share a conceptual variable, with the name, label
 * and optional initializer used to create that conceptual variable.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public class ConceptuallyEquivalentVariables
{
    public string ConceptualVariableName { get; set; }

    public string ConceptualVariableLabel { get; set; }

    public Action<ConceptualVariable> ConceptualVariableInitializer { get; set; }

    public List<Variable> VariablesToMap { get; set; } = new List<Variable>();
}
