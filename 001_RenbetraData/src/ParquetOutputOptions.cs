namespace Renbetra.Data;

public sealed class ParquetOutputOptions
{
    /// <summary>
    /// Default of 16,384 rows sits inside the 1 to 65,536 range enforced by the setter.
    /// </summary>
    private int maximumArrowBatchRowCount = 16384;
    /// <summary>
    /// Default of 64 MiB sits inside the 1 MiB to 1 GiB range enforced by the setter.
    /// </summary>
    private long maximumArrowBatchByteCount = 64L * 1024 * 1024;

    public bool Overwrite { get; set; } = true;

    public ParquetOutputOptions(string targetFileName) =>
        TargetFileName = targetFileName;

    public string? TargetFileName { get; set; }

    /// <summary>
    /// When true, suppresses embedding of the Parquet-temp format metadata highway
    /// (renbetra.dataset.v1) into the output file's Arrow schema KeyValueMetadata.
    /// Defaults to false (embedding enabled). Set to true only for deliberately "clean"
    /// Parquet without the custom metadata highway.
    /// </summary>
    public bool SkipMetadataEmbedding { get; set; }

    public int MaximumArrowBatchRowCount
    {
        get => maximumArrowBatchRowCount;
        set
        {
            // Rejects zero and negatives and caps a batch at 65,536 rows; an invalid value throws
            // and leaves the previous value in place.
            if (value < 1 || value > 65536)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "Arrow batch row count must be between 1 and 65,536.");
            maximumArrowBatchRowCount = value;
        }
    }

    public long MaximumArrowBatchByteCount
    {
        get => maximumArrowBatchByteCount;
        set
        {
            // Bounds are 1,048,576 to 1,073,741,824 bytes; the upper bound is computed as long so
            // the product cannot overflow int.
            if (value < 1024 * 1024 || value > 1024L * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    "Arrow batch byte count must be between 1 MiB and 1 GiB.");
            maximumArrowBatchByteCount = value;
        }
    }
}
