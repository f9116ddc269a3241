/*
 * Declares an asynchronous read of the cell at a given column and row.
 */
namespace Renbetra.Sasquatch.Internal;


internal abstract class StataAliasResolver
{
    internal abstract ValueTask<StataCell> ReadAsync(int column, long row, CancellationToken token);
}
