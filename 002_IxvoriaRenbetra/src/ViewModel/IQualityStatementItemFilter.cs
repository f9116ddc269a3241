using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for quality statement item filter.</summary>
    public interface IQualityStatementItemFilter
    {
        /// <summary>A name for the current filter.</summary>
        /// <value>The name.</value>
        string Name { get; }

        /// <summary>Gets the weight.</summary>
        /// <value>The weight.</value>
        int Weight { get; }

        /// <summary>Gets a value indicating whether this object is enabled.</summary>
        /// <value>true if this object is enabled, false if not.</value>
        bool IsEnabled { get; }

        /// <summary>
        /// Determine if the given state is valid for the current filter.
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        QualityStatementItemState GetItemState(QualityStatementItem item);
    }
}
