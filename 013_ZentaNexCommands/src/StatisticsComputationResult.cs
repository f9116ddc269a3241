/*
 * Summarises a statistics run: job progress, valid and invalid column counts, batch failures and
 * completed columns, plus the source file's path, size and modification time.
 */
namespace ZentaNex.Commands;

public sealed record StatisticsComputationResult(
    int TotalColumnJobs,
    int ProcessedColumnJobs,
    int ValidColumnCount,
    int InvalidColumnCount,
    IReadOnlyList<StatisticsBatchFailure> Failures)
{
    public string? SourcePath { get; init; }
    public long SourceLength { get; init; }
    public DateTime SourceModifiedUtc { get; init; }
    public IReadOnlyList<ComputedColumnStatistics> CompletedColumns { get; init; } = Array.Empty<ComputedColumnStatistics>();
}
