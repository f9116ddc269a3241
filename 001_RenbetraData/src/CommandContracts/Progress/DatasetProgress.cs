namespace Renbetra.Data.CommandContracts.Progress;

/// <summary>
/// A progress report for work on a dataset.
/// </summary>
public sealed record DatasetProgress
{
    /// <summary>
    /// Defaults to an empty string, so a report built without a label never carries null.
    /// </summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// Nothing here ties Total and Completed together: Total may be zero, and Completed is not
    /// checked against it.
    /// </summary>
    public long Total { get; init; }

    public long Completed { get; init; }

    public DatasetProgressPhase Phase { get; init; }
}
