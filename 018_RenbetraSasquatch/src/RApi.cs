using System.Text;
using Apache.Arrow.Memory;

namespace Renbetra.Sasquatch;

/// <summary>Bounded work completed during an operation with a known total.</summary>
/// <param name="Phase">Work item currently represented by the counter.</param>
/// <param name="Completed">Work completed.</param>
/// <param name="Total">Total work units in the operation.</param>
public readonly record struct RProgress(RProgressPhase Phase, long Completed, long Total);

/// <summary>Reader transcoding, validation, and resource configuration.</summary>
/// <remarks>
/// Create a fresh configured instance for each read.
/// </remarks>
public sealed record RReaderOptions
{
    /// <summary>Character encoding for unmarked RData character text. Default is Latin-1.</summary>
    public Encoding UnmarkedTextEncoding { get; init; } = Encoding.Latin1;

    /// <summary>How retained character vectors are represented. Default is dictionary arrays.</summary>
    public CharacterOutput CharacterOutput { get; init; } = CharacterOutput.DictionaryEncoded;

    /// <summary>RData byte order, or RDS byte order when the format negotiates it.</summary>
    public RByteOrder? NativeByteOrder { get; init; }

    /// <summary>Reject retained temporal fractional seconds that binary numeric values cannot represent exactly.</summary>
    public bool RejectInexactTemporalValues { get; init; }

    /// <summary>Directory for temporary decoded source files. Null uses the process temporary directory.</summary>
    public string? TemporaryDirectory { get; init; }

    /// <summary>Hard limit for decoded source bytes or decompressed metadata. Default is 512 MiB.</summary>
    public long MaximumMetadataBytes { get; init; } = 512L << 20;

    /// <summary>Hard limit for transient reader work buffers. Default is 64 MiB.</summary>
    public int MaximumWorkingBytes { get; init; } = 64 << 20;

    /// <summary>Hard limit for temporary decoded source files. Default is 64 GiB.</summary>
    public long MaximumTemporaryBytes { get; init; } = 64L << 30;

    /// <summary>Hard limit for total bytes produced by compression filters. Default is 64 GiB.</summary>
    public long MaximumDecompressedBytes { get; init; } = 64L << 30;

    /// <summary>Maximum object nesting or attribute-list depth. Default is 1024.</summary>
    public int MaximumDepth { get; init; } = 1024;

    /// <summary>Maximum object records visited per parser pass. Default is 20 million.</summary>
    public long MaximumNodes { get; init; } = 20_000_000L;

    /// <summary>Maximum SEXP, integer, or character-string references per parser pass. Default is 20 million.</summary>
    public int MaximumReferences { get; init; } = 20_000_000;

    /// <summary>Maximum vector length accepted from source metadata. Default is 2^40 elements.</summary>
    public long MaximumVectorLength { get; init; } = 1L << 40;

    /// <summary>Maximum accounting size of one decoded value. Default is 64 MiB.</summary>
    public int MaximumValueBytes { get; init; } = 64 << 20;
}

/// <summary>Per-dataset read selection and batching configuration.</summary>
public sealed record RReadOptions
{
    /// <summary>Columns to materialize, by source position or exact name.</summary>
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;

    /// <summary>Requested rows per nonempty batch.</summary>
    public int BatchSize { get; init; } = 65_536;

    /// <summary>Soft accounting target used to reduce drained-record batches.</summary>
    public long TargetBatchBytes { get; init; } = 64L * 1024 * 1024;

    /// <summary>Allocator supplying returned Arrow buffers and arrays.</summary>
    public MemoryAllocator? Allocator { get; init; }
}
