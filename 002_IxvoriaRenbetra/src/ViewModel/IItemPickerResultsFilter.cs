using Ixvoria.Renbetra.Navigator.NodeTypes;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for item picker results filter.</summary>
    public interface IItemPickerResultsFilter
    {
        /// <summary>Should item be listed.</summary>
        /// <param name="node">The node to act on.</param>
        /// <returns>true if it succeeds, false if it fails.</returns>
        bool ShouldItemBeListed(RepositoryItemNode node);
    }
}
