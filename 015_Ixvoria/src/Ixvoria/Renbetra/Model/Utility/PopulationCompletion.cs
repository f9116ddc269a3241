/*
 * Complete or Partial; IncompleteLocalDatabaseMissingChildren is an alias equal to Partial.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public enum PopulationCompletion
    {
        Complete,
        Partial,
        IncompleteLocalDatabaseMissingChildren = Partial
    }
}
