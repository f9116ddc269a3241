/*
 * Lists whether a quality statement item is hidden, disabled or visible.
 */
namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>Values that represent QualityStatementItemVisibilities.</summary>
    public enum QualityStatementItemVisibility
    {
        Hidden,
        Disabled,
        Visible
    }
}
