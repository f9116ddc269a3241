/*
 * Turns flat rows, each naming a conceptual variable and one or two group labels, into concepts
 * and a group tree at most two levels deep. For each row the variable is found by name, and the
 * first-level concept and group are found by label or created. An optional second-level concept
 * and group are nested under them, and the variable is added to the deepest group. The concepts
 * and topLevelGroups lists passed in are changed in place.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Builds a structure of conceptual variable groups based on a flat list of mappings.
    /// </summary>
    public class ConceptualVariableGroupBuilder
    {
        public void BuildGroups(IList<Concept> concepts,
            IList<ConceptualVariableGroup> topLevelGroups,
            IList<ConceptualVariable> allConceptualVariables,
            List<ConceptualVariableToGroupInformation> cvToGroupMap)
        {
            foreach (var map in cvToGroupMap)
            {
                // Rows whose variable name matches no ItemName.Best are skipped, and no concept or
                // group is created for them.
                var cvariable = allConceptualVariables.FirstOrDefault(x => x.ItemName.Best == map.ConceptualVariableName);
                if (cvariable != null)
                {
                    // Get or create Concept
                    var concept = EnsureAndGetConcept(concepts, map.Group1Label);

                    // Get or create ConceptualVariableGroup
                    var group = EnsureAndGetConceptualVariableGroup(topLevelGroups, map.Group1Label, concept);

                    // Check for a second group
                    if (string.IsNullOrWhiteSpace(map.Group2Label) == false)
                    {
                        // Example: the row {age, Demographics, Personal} yields a concept Personal
                        // that is a subclass of Demographics, and a child group Personal that
                        // holds age.
                        var concept2 = EnsureAndGetConcept(concepts, map.Group2Label, concept);
                        var group2 = EnsureAndGetConceptualVariableGroup(group.ChildGroups, map.Group2Label, concept2);
                        group2.Items.Add(cvariable);
                    }
                    else
                    {
                        // Just add this variable to the group
                        group.Items.Add(cvariable);
                    }
                }
            }
        }

        Concept EnsureAndGetConcept(IList<Concept> concepts, string label, Concept parentConcept = null)
        {
            // Concepts are matched by label across the whole list, so an existing concept with
            // this label is reused and parentConcept is then not applied.
            var result = concepts.FirstOrDefault(x => x.Label.Best == label);
            if (result == null)
            {
                result = new Concept();
                result.Label.Current = label;
                if (parentConcept != null)
                {
                    result.SubclassOf.Add(parentConcept);
                }
                concepts.Add(result);
            }

            return result;
        }

        ConceptualVariableGroup EnsureAndGetConceptualVariableGroup(IList<ConceptualVariableGroup> groups, string label, Concept concept)
        {
            var result = groups.FirstOrDefault(x => x.Label.Best == label);
            if (result == null)
            {
                result = new ConceptualVariableGroup();
                result.Label.Current = label;
                result.Concept = concept;
                groups.Add(result);
            }

            return result;
        }
    }
}
