/*
 * Links groups of equivalent variables to shared conceptual and represented variables. For each
 * group, a conceptual variable is found by name in the shared list or created and appended to it.
 * Each variable in the group then gets a represented variable: an existing one from the group
 * whose value representation compares equal, or a new one copied from the conceptual variable.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility;

public class VariableConcordanceBuilder
{
    public void BuildConcordance(IList<ConceptualVariable> allConceptualVariables, IList<ConceptuallyEquivalentVariables> concordanceMap)
    {
        foreach (var concordance in concordanceMap)
        {
            // This query is deferred, so each later lookup re-reads VariablesToMap. If v1 and v2
            // have equal code domains and neither has a represented variable, v1 gets a new one,
            // and v2 then finds v1's and reuses it.
            var allRepVars = concordance.VariablesToMap.Where(x => x.RepresentedVariable != null).Select(x => x.RepresentedVariable);
            foreach (var variable in concordance.VariablesToMap)
            {
                var conceptualVariable = EnsureAndGetConceptualVariable(variable, concordance.ConceptualVariableName, concordance.ConceptualVariableLabel, concordance.ConceptualVariableInitializer, allConceptualVariables);
                // A blank conceptual name yields null, and the variable is left untouched.
                if(conceptualVariable != null)
                {
                    var representedVariable = EnsureAndGetRepresentedVariable(variable, conceptualVariable, allConceptualVariables, allRepVars);
                    variable.RepresentedVariable = representedVariable;
                }            
            }
        }
    }

    /// <summary>
    /// Matches on the best item name. A new conceptual variable takes the agency and best culture
    /// of the first variable processed. The initializer runs only on creation, and appending to the
    /// shared list lets later groups with the same name reuse it.
    /// </summary>
    private ConceptualVariable EnsureAndGetConceptualVariable(Variable variable, string conceptualVariableName, string conceptualVariableLabel, 
        Action<ConceptualVariable> initializer, IList<ConceptualVariable> allConceptualVariables)
    {
        if (String.IsNullOrWhiteSpace(conceptualVariableName))
        {
            return null;
        }

        var conceptualVariable = allConceptualVariables.FirstOrDefault(x => x.ItemName.Best == conceptualVariableName);
        if (conceptualVariable == null)
        {
            conceptualVariable = new ConceptualVariable
            {
                AgencyId = variable.AgencyId,
            };

            conceptualVariable.ItemName[variable.ItemName.BestCulture] = conceptualVariableName;
            conceptualVariable.Label[variable.ItemName.BestCulture] = conceptualVariableLabel;

            if (initializer != null)
            {
                initializer(conceptualVariable);
            }

            allConceptualVariables.Add(conceptualVariable);
        }

        return conceptualVariable;
    }

    /// <summary>
    /// Equality is ResponseDomainComparer returning 0 against each candidate's value
    /// representation. A new represented variable copies the conceptual variable's name and label
    /// and takes this variable's active representation. It is not added to any list here, only
    /// assigned by the caller.
    /// </summary>
    private RepresentedVariable EnsureAndGetRepresentedVariable(Variable variable, ConceptualVariable conceptualVariable, IList<ConceptualVariable> allConceptualVariables, IEnumerable<RepresentedVariable> allRepresentedVariables)
    {
        var comparer = new ResponseDomainComparer();
        var representedVariable = allRepresentedVariables.FirstOrDefault(x => comparer.Compare(variable.ActiveRepresentation, x.ValueRepresentation) == 0);
        if (representedVariable == null)
        {
            representedVariable = new RepresentedVariable
            {
                AgencyId = variable.AgencyId
            };

            representedVariable.ItemName.Copy(conceptualVariable.ItemName);
            representedVariable.Label.Copy(conceptualVariable.Label);
            representedVariable.ConceptualVariable = conceptualVariable;
            representedVariable.ValueRepresentation = variable.ActiveRepresentation;
        }

        return representedVariable;
    }
}
