/*
 * Hook contract: SupportsItem filters by item type GUID, and PostCommit receives a RepositoryItem.
 */
using System;

namespace Ixvoria.Renbetra.Model.Repository
{
    public interface IPostCommitHook
    {
        bool SupportsItem(Guid itemType);

        void PostCommit(RepositoryItem item);
    }
}
