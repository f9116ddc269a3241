/*
 * Workflow rule with a multilingual name that, for a target state token, says whether it applies
 * to an item and validates that item.
 */
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Model.Workflow
{
    public interface IWorkflowValidationRule
    {
        MultilingualString Name { get; }

        bool SupportsItem(Ixvoria.Renbetra.Model.IVersionable item, string targetStateToken);

        WorkflowValidationResult Validate(IVersionable item, string targetStateToken);
    }
}
