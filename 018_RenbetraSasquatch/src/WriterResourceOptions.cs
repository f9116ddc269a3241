namespace Renbetra.Sasquatch;

/// <param name="MaximumMetadataBytes">Largest supporting footer, manifest, dictionary, sidecar, or container envelope before it is treated as malformed or hostile input. Negative values are invalid.</param>
public sealed record WriterResourceOptions
{
    /// <summary>
    /// Shared instance holding the built-in limits; a record with init-only members, so callers
    /// derive variants with a with-expression instead of mutating it.
    /// </summary>
    public static WriterResourceOptions Default { get; } = new();

    /// <param name="MaximumWorkingBytes">Largest library-owned scratch buffer. Negative values are invalid.</param>
    /// <param name="MaximumRowBytes">Largest estimated conservative encoded row materialized at once. Negative values are invalid.</param>
    /// <param name="MaximumTemporaryBytes">Largest single disk-backed scratch volume where disposition functionally requires it. Negative values are invalid.</param>
    /// <param name="TemporaryDirectory">Directory for required disk-backed scratch files. An empty string is rejected rather than resolved against the process working directory.</param>
    public long MaximumMetadataBytes { get; init; } = 512L * 1024 * 1024;
    public int MaximumWorkingBytes { get; init; } = 64 * 1024 * 1024;
    public int MaximumRowBytes { get; init; } = 64 * 1024 * 1024;
    public long MaximumTemporaryBytes { get; init; } = 64L * 1024 * 1024 * 1024;
    public string? TemporaryDirectory { get; init; }

    /// <summary>
    /// Rejects zero as well as negative limits and fixes a relative temporary directory against the
    /// current directory at call time, so later working-directory changes cannot move it.
    /// </summary>
    internal WriterResourceOptions Snapshot()
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumWorkingBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumRowBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(MaximumTemporaryBytes);
        return this with
        {
            TemporaryDirectory = TemporaryDirectory is null ? null : Path.GetFullPath(TemporaryDirectory)
        };
    }

    internal void RequireWorking(long bytes)
    {
        // A request equal to the limit passes; only a strictly larger one throws.
        if (checked(bytes) > checked(MaximumWorkingBytes))
            throw new InvalidDataException("Writer scratch buffers exceed MaximumWorkingBytes.");
    }

    /// <summary>
    /// Estimates pooled rental size: length is raised to at least 16 and rounded up to a power of
    /// two before scaling, so 100 four-byte elements count as 128 * 4 = 512 bytes.
    /// </summary>
    internal static long PooledBytes(int length, int elementBytes = 1)
        => checked((long)System.Numerics.BitOperations.RoundUpToPowerOf2(checked((uint)Math.Max(16, length))) * elementBytes);

    internal static WriterResourceOptions ForPrepared(
        WriterResourceOptions? requested,
        PreparedWriterInput input)
    {
        // Record equality compares the snapshotted request with the prepared input's options, so
        // only an identical configuration is accepted.
        if (requested is not null && requested.Snapshot() != input.Resources)
            throw new ArgumentException($"Prepared input owns its resource configuration; target writer resources must match it.", nameof(requested));
        return input.Resources;
    }
}
