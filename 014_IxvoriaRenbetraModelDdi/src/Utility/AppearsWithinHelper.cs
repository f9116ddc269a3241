/*
 * Picks, for a given item type, the default set of item types that can contain it. Conceptual
 * variables get a single answer. Every other type starts from Group, SubGroup and StudyUnit, then
 * adds its own containers or, if it has no branch of its own, whatever DdiItemType.GetParentTypes
 * returns. Results are gathered in a HashSet, so a type added twice appears once in the returned
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public static class AppearsWithinHelper
    {
        public static List<Guid> GetDefaultAppearsWithin(Guid itemType)
        {
            // The set removes duplicates: if GetParentTypes also yields StudyUnit, StudyUnit is
            // still listed once.
            HashSet<Guid> resultSet = new HashSet<Guid>();

            // Returns early with only ConceptualVariableGroup and skips the three common
            // containers added below.
            if (itemType == DdiItemType.ConceptualVariable)
            {
                resultSet.Add(DdiItemType.ConceptualVariableGroup);
                return resultSet.ToList();
            }

            resultSet.Add(DdiItemType.Group);
            resultSet.Add(DdiItemType.SubGroup);
            resultSet.Add(DdiItemType.StudyUnit);
        
            // Example: CodeList yields five types, which are Group, SubGroup, StudyUnit,
            // QuestionItem and Variable.
            if (itemType == DdiItemType.CodeList)
            {
                resultSet.Add(DdiItemType.QuestionItem);
                resultSet.Add(DdiItemType.Variable);
            }
            else if (itemType == DdiItemType.QuestionItem || itemType == DdiItemType.QuestionScheme || itemType == DdiItemType.QuestionGroup)
            {
                resultSet.Add(DdiItemType.Instrument);
            }
            else if (itemType == DdiItemType.Concept)
            {
                resultSet.Add(DdiItemType.Variable);
                resultSet.Add(DdiItemType.VariableGroup);
                resultSet.Add(DdiItemType.QuestionItem);
                resultSet.Add(DdiItemType.Concept);
                resultSet.Add(DdiItemType.ConceptScheme);
                resultSet.Add(DdiItemType.ConceptGroup);
            }
            else if (itemType == DdiItemType.Universe)
            {
                resultSet.Add(DdiItemType.Variable);
                resultSet.Add(DdiItemType.VariableGroup);
                resultSet.Add(DdiItemType.QuestionItem);
                resultSet.Add(DdiItemType.QuestionConstruct);
            }
            else if (itemType == DdiItemType.Variable)
            {
                resultSet.Add(DdiItemType.PhysicalInstance);
            }
            else if (itemType == DdiItemType.Category)
            {
                resultSet.Add(DdiItemType.CodeList);
            }
            else if (itemType == DdiItemType.CategoryScheme)
            {
                resultSet.Add(DdiItemType.CodeList);
            }
            else if (itemType == DdiItemType.Instrument)
            {
                resultSet.Add(DdiItemType.DataCollection);
            }
            else if (itemType == DdiItemType.StatisticalClassification)
            {
                resultSet.Add(DdiItemType.ClassificationFamily);
                resultSet.Add(DdiItemType.ClassificationSeries);
            }
            else if (itemType == DdiItemType.ClassificationItem)
            {
                resultSet.Add(DdiItemType.ClassificationFamily);
                resultSet.Add(DdiItemType.ClassificationSeries);
                resultSet.Add(DdiItemType.StatisticalClassification);
            }
            else
            {
                // Any type without its own branch gets the common three plus its parent types.
                foreach (var type in DdiItemType.GetParentTypes(itemType))
                {
                    resultSet.Add(type);
                }
            }

            return resultSet.ToList();
        }
    }
}
