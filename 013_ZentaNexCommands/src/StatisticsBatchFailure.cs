/*
 * Describes one failed batch: the columns it covered, a failure kind and its message.
 */
namespace ZentaNex.Commands;

public sealed record StatisticsBatchFailure(IReadOnlyList<string> Columns, string Kind, string Message);
