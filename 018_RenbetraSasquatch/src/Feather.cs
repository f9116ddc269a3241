using System;
using System.Buffers;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.C;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch;

/// <summary>
/// Progress snapshot for Feather work. Total is zero when unknown.
/// </summary>
public readonly record struct FeatherProgress(FeatherProgressPhase Phase, long Completed, long Total, bool IsCompleted);

/// <summary>
/// Immutable options used to open an Arrow IPC file.
/// All byte counts are explicit.
/// </summary>
public sealed record FeatherReaderOptions
{
    /// <summary>Maximum bytes expanded from IPC message metadata. Defaults to 512 MiB.</summary>
    public long MaximumMetadataBytes { get; init; } = 536_870_912L;

    /// <summary>Maximum transient working bytes admitted while reading a requested batch or column. Defaults to 64 MiB.</summary>
    public int MaximumWorkingBytes { get; init; } = 67_108_864;

    /// <summary>Maximum nested IPC schema or field depth. Defaults to 64.</summary>
    public int MaximumNestingDepth { get; init; } = 64;
}

/// <summary>
/// Immutable selected reading/materialization options.
/// </summary>
public sealed record FeatherReadOptions
{
    /// <summary>Explicit columns to include. Defaults to all columns.</summary>
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;

    /// <summary>Maximum rows per IPC record batch when rewriting. Defaults to 65536 rows.</summary>
    public int BatchSize { get; init; } = 65_536;

    /// <summary>
    /// Soft target for Arrow buffer bytes per IPC record batch when rewriting a stream.
    /// Defaults to 64 MiB.
    /// </summary>
    public long TargetBatchBytes { get; init; } = 67_108_864L;

    /// <summary>Allocator used for new arrays.</summary>
    public MemoryAllocator? Allocator { get; init; }
}

/// <summary>
/// Immutable Arrow IPC writer configuration.
/// </summary>
public sealed record FeatherWriterOptions
{
    /// <summary>Compression applied to record batch buffers. Defaults to LZ4 frame.</summary>
    public FeatherCompression Compression { get; init; } = FeatherCompression.Lz4Frame;

    /// <summary>Whether an existing output may be replaced.</summary>
    public bool Overwrite { get; init; }

    /// <summary>Writer resource limits.</summary>
    public WriterResourceOptions? Resources { get; init; }
}

/// <summary>
/// Metadata for one Arrow record batch.  Offsets and sizes are byte quantities.
/// </summary>
public sealed record FeatherRecordBatchMetadata(
    long Offset,
    int MetadataLength,
    long BodyLength,
    long FirstRow,
    long RowCount,
    FeatherCompression Compression);

/// <summary>
/// Diagnostic emitted while classifying an IPC file or stream.
/// </summary>
public sealed record FeatherDiagnostic(string Code, long Offset, string Message);

/// <summary>
/// Schema and per-record-batch metadata without materializing record batches.
/// </summary>
public sealed class FeatherFileMetadata
{
    /// <summary>
    /// Internal so that only this assembly builds metadata, and callers get a read-only snapshot of
    /// a parsed file. A null diagnostics argument means the parse reported nothing.
    /// </summary>
    internal FeatherFileMetadata(Schema schema, long rows, FeatherRecordBatchMetadata[] batches, FeatherDiagnostic[]? diagnostics = null)
    {
        // The schema reference is stored as passed, with no null check here.
        Schema = schema;
        // The constructor stores the row count as given and does not check it against the batches.
        // With two batches of 100 and 50 rows, the caller is expected to pass 150 here.
        RowCount = rows;
        // Array.AsReadOnly wraps the array without copying it, so the caller must not change the
        // batches array after this call. A later write would show through RecordBatches.
        RecordBatches = Array.AsReadOnly(batches);
        // A null argument becomes an empty list, so Diagnostics is never null and callers can
        // enumerate it without a check. The wrapper is not a copy, so a passed array must stay
        // unchanged after this call.
        Diagnostics = Array.AsReadOnly(diagnostics ?? []);
    }

    /// <summary>Arrow schema carried by the IPC metadata header.</summary>
    public Schema Schema { get; }

    /// <summary>Total logical rows across record batches in file order.</summary>
    public long RowCount { get; }

    /// <summary>Immutable record-batch envelopes in file order.</summary>
    public IReadOnlyList<FeatherRecordBatchMetadata> RecordBatches { get; }

    /// <summary>Nonterminal diagnostics surfaced during metadata parsing.</summary>
    public IReadOnlyList<FeatherDiagnostic> Diagnostics { get; }
}
