using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    /// <summary>
    /// A provider of a versionable that can cache or lazy evaluate
    /// versionables.
    /// </summary>
    public interface IVersionableProvider
    {
        /// <summary>
        /// May load lazily or use a cache, so a call can hit the repository while Metadata is
        /// already at hand.
        /// </summary>
        IVersionable GetVersionable();
        RepositoryItemMetadata Metadata { get; }
    }
}
