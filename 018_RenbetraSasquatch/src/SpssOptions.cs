/*
 * Holds reader-level and per-read settings for SPSS sources, plus a password holder and records
 * for progress and diagnostics. `SpssPassword` owns a private copy of at most ten password bytes.
 * Text given to `FromText` is encoded into a temporary array that is zeroed once the copy is made.
 * `Dispose` detaches the array and zeroes it, and any later access to `Bytes` throws.
 */
using System.Security.Cryptography;
using System.Text;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>Reader configuration for SPSS .sav, .zsav, and .por sources.</summary>
public sealed class SpssReaderOptions
{
    public bool InferIntegerTypes { get; init; }
    public bool ScanRowCount { get; init; } = true;
    public bool ConvertTemporalValues { get; init; } = true;
    public CharacterOutput CharacterOutput { get; init; }
    /// <summary>Overrides the text encoding used for the source.</summary>
    public Encoding? TextEncoding { get; init; }
    public SpssFloatingPointFormat? FloatingPointFormat { get; init; }
    public SpssLongStringMissingLayout LongStringMissingLayout { get; init; }
    public SpssPassword? Password { get; init; }
    /// <summary>
    /// 512 × 1024 × 1024 = 536,870,912 bytes, the default metadata limit.
    /// </summary>
    public int MaximumMetadataBytes { get; init; } = 512 * 1024 * 1024;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes.
    /// </summary>
    public int MaximumRowBytes { get; init; } = 64 * 1024 * 1024;
    public IProgress<SpssDiagnostic>? Diagnostics { get; init; }
}

/// <summary>Options for a single read.</summary>
public sealed class SpssReadOptions
{
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;
    public bool IncludeMissingCompanions { get; init; } = true;
    public int BatchSize { get; init; } = 65536;
    public long TargetBatchBytes { get; init; } = 64 * 1024 * 1024;
    public IProgress<SpssDiagnostic>? Diagnostics { get; init; }
}

/// <summary>Mutable password bytes; disposal zeroes the copied material.</summary>
public sealed class SpssPassword : IDisposable
{
    private byte[]? _bytes;
    private SpssPassword(byte[] bytes) => _bytes = bytes;

    /// <summary>
    /// Keeps only the first ten bytes: a 14-byte input keeps 10, a 6-byte input keeps all 6.
    /// `ToArray` makes the copy this instance owns and later zeroes.
    /// </summary>
    public static SpssPassword FromBytes(ReadOnlySpan<byte> bytes) =>
        new(bytes[..Math.Min(10, bytes.Length)].ToArray());

    /// <summary>Encodes the text with the given encoding, UTF-8 by default.</summary>
    public static SpssPassword FromText(string text, Encoding? encoding = null)
    {
        ArgumentNullException.ThrowIfNull(text);
        byte[] bytes = (encoding ?? Encoding.UTF8).GetBytes(text);
        // `FromBytes` has already copied the prefix when the finally block runs, so zeroing the
        // encoded buffer leaves only the instance's copy.
        try { return FromBytes(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static SpssPassword FromEncodedPassword(string encoded) =>
        new(SpssEncryptedSource.DecodePassword(encoded));

    /// <summary>
    /// After `Dispose` the field is null, so this throws `ObjectDisposedException`.
    /// </summary>
    internal ReadOnlySpan<byte> Bytes => _bytes ?? throw new ObjectDisposedException(nameof(SpssPassword));
    /// <summary>
    /// `Interlocked.Exchange` gives the array to only one disposing caller, and that caller zeroes
    /// it in place.
    /// </summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(Interlocked.Exchange(ref _bytes, null));
    /// <summary>
    /// Returns the type name, so the password bytes never appear when the object is formatted as
    /// text.
    /// </summary>
    public override string ToString() => nameof(SpssPassword);
}

/// <summary>Progress of a read pass.</summary>
public readonly record struct SpssProgress(
    SpssProgressPhase Phase,
    int PassIndex,
    int PassCount,
    long RowsProcessed,
    long TotalRows,
    long BytesProcessed,
    long TotalBytes,
    bool IsCompleted = false);

/// <summary>A reported diagnostic; Occurrences counts identical reports.</summary>
public sealed record SpssDiagnostic(
    string Code,
    string Message,
    long? Offset = null,
    long Occurrences = 1);
