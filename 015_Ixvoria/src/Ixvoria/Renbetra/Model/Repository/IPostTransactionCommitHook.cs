/*
 * Hook contract: SupportsTransaction checks the commit options, and PostCommit receives the
 * transaction result.
 */
namespace Ixvoria.Renbetra.Model.Repository
{
    public interface IPostTransactionCommitHook
    {
        bool SupportsTransaction(RepositoryTransactionCommitOptions commitOptions);

        void PostCommit(RepositoryTransactionResult result);
    }
}
