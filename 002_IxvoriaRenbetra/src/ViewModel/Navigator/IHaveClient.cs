/*
 * Exposes a repository client through one read-only property.
 */
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    public interface IHaveClient
    {
        RepositoryClientBase Client { get; }
    }
}
