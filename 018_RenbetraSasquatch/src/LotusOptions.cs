/*
 * Immutable option records for reading Lotus data. The reader-level record holds text encodings,
 * password bytes and a default worksheet setting, plus optional per-worksheet overrides keyed by
 * integer, optional companion inputs and numeric size limits. A separate per-read record holds
 * column selection, batch sizing and an optional Arrow allocator. Every property is init-only, so
 * a configuration is fixed once it is built, and variants come from with-expressions.
 */
using System.Text;

namespace Renbetra.Sasquatch;

public readonly record struct LotusRange(int FirstRow, int FirstColumn, int LastRow, int LastColumn);

/// <summary>
/// Per-worksheet applied semantic settings.
/// </summary>
public sealed record LotusWorksheetOptions
{
    public LotusRange? Range { get; init; }

    public int? HeaderRowIndex { get; init; }

    public bool ConvertTemporalValues { get; init; }

    public CharacterOutput CharacterOutput { get; init; }

    public bool RejectInexactNumbers { get; init; }
}

public sealed record LotusCompanionInput
{
    public string? Path { get; init; }

    public Stream? SeekableStream { get; init; }
}

public sealed record LotusReaderOptions
{
    public Encoding LegacyEncoding { get; init; } = Encoding.Latin1;

    public Encoding? TextEncodingOverride { get; init; }

    public ReadOnlyMemory<byte> PasswordBytes { get; init; } = ReadOnlyMemory<byte>.Empty;

    public LotusWorksheetOptions DefaultWorksheet { get; init; } = new();

    public IReadOnlyDictionary<int, LotusWorksheetOptions>? Worksheets { get; init; }

    public IReadOnlyList<LotusCompanionInput>? Companions { get; init; }

    /// <summary>
    /// Default is 512 × 1024 × 1024 = 536,870,912 bytes, computed in long arithmetic.
    /// </summary>
    public long MaximumMetadataBytes { get; init; } = 512L * 1024L * 1024L;

    /// <summary>
    /// Default is 64 × 1,048,576 = 67,108,864 bytes.
    /// </summary>
    public int MaximumWorkingBytes { get; init; } = 64 * 1_048_576;

    public int MaximumValueBytes { get; init; } = 65535;

    public long MaximumStyleTraversalNodes { get; init; } = 1_048_576;
}

/// <summary>
/// Column selection, batch-size policy, and optional Apache Arrow memory allocator for one read execution.
/// </summary>
public sealed record LotusReadOptions
{
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;

    public int BatchSize { get; init; } = 65_536;

    /// <summary>
    /// Default is also 64 MiB (67,108,864 bytes), a byte-size target kept alongside the row-count
    /// BatchSize.
    /// </summary>
    public long TargetBatchBytes { get; init; } = 64L * 1_048_576L;

    public Apache.Arrow.Memory.MemoryAllocator? Allocator { get; init; }
}
