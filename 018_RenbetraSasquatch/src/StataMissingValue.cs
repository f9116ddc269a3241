/*
 * Classifies raw Stata numeric bit patterns as system missing, tagged missing (with a letter from
 * a to z) or noncanonical, using the per-release, per-storage system-missing codes from
 * SystemBits. It also declares the reader and read option bags, and the progress and diagnostic
 * value types.
 */
#nullable enable
using System;
using System.Text;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>An observed Stata missing-value kind.</summary>
public readonly record struct StataMissingValue
{
    /// <summary>Initializes a missing-value classification.</summary>
    public StataMissingValue(StataMissingKind Kind, char? Tag = null)
    {
        this.Kind = Kind;
        this.Tag = Tag;
    }

    /// <summary>How observed Stata missingness is represented.</summary>
    public StataMissingKind Kind { get; init; }

    /// <summary>The tag for a tagged missing value.</summary>
    public char? Tag { get; init; }

    public void Deconstruct(out StataMissingKind Kind, out char? Tag)
    {
        Kind = this.Kind;
        Tag = this.Tag;
    }

    /// <summary>
    /// Tagged letters exist only from release 113 on. In earlier releases, any integer pattern
    /// other than the system code gives the default value.
    /// </summary>
    public static StataMissingValue Classify(
        int release,
        StataStorageType storage,
        ulong bits)
    {
        var tagged = release >= 113;
        var systemBits = SystemBits(release, storage);
        // An exact match to the system code returns before any range checks, so the code itself
        // never becomes a tag.
        if (bits == systemBits)
        {
            return new StataMissingValue(StataMissingKind.System);
        }

        if (storage is StataStorageType.Byte or
            StataStorageType.Int or StataStorageType.Long)
        {
            // Reading the low bits as a signed value of the storage width makes negative data
            // values fall below the system code.
            var value = storage switch
            {
                StataStorageType.Byte => unchecked((sbyte)bits),
                StataStorageType.Int => unchecked((short)bits),
                _ => unchecked((int)bits),
            };
            // For release 113 bytes the system code is 101, so 102 maps to 'a' and 127 maps to
            // 'z'.
            if (tagged && value > unchecked((int)systemBits))
            {
                return new StataMissingValue(
                    StataMissingKind.Tagged,
                    (char)('a' + (value - unchecked((int)systemBits)) - 1));
            }
            // This is the default value: the default Kind with no tag.
            return default;
        }

        // The limit is the positive-infinity pattern for the width. Patterns at or above it
        // (infinity, NaN) or below the system code return the default value.
        var floatingLimit = storage == StataStorageType.Float
            ? 0x7F800000UL
            : 0x7FF0000000000000UL;
        if (bits >= floatingLimit || bits < systemBits)
        {
            return default;
        }

        // Tags are spaced 2048 apart for float and 2^40 apart for double. For example, float
        // 0x7F000800 gives delta 2048, which is tag 1, or 'a'.
        var step = storage == StataStorageType.Float ? 2048UL : 1UL << 40;
        var delta = bits - systemBits;
        if (tagged && delta % step == 0)
        {
            var tag = delta / step;
            // Exact steps beyond 26 fall through to Noncanonical.
            if (tag is >= 1 and <= 26)
            {
                return new StataMissingValue(
                    StataMissingKind.Tagged,
                    (char)('a' + (int)tag - 1));
            }
        }
        // Any other pattern in the missing range that is not an exact tag step lands here.
        return new StataMissingValue(StataMissingKind.Noncanonical);
    }

    /// <summary>
    /// The double code changes at release 108 and the integer codes at 113, while float is the same
    /// for every release. Non-numeric storage throws here, so Classify throws for it too.
    /// </summary>
    public static ulong SystemBits(int release, StataStorageType storage) =>
        storage switch
        {
            StataStorageType.Byte => release >= 113 ? 101UL : 127UL,
            StataStorageType.Int => release >= 113 ? 32_741UL : 32_767UL,
            StataStorageType.Long => release >= 113 ? 2_147_483_621UL : 2_147_483_647UL,
            StataStorageType.Float => 0x7F000000UL,
            StataStorageType.Double => release >= 108 ? 0x7FE0000000000000UL : 0x54C0000000000000UL,
            _ => throw new ArgumentException("Missing codes require numeric storage.", nameof(storage)),
        };
}

public sealed class StataReaderOptions
{
    /// <summary>
    /// Caller-supplied text encoding override, e.g.
    /// <c>Encoding.GetEncoding("latin2")</c> under .NET.
    /// </summary>
    public System.Text.Encoding? TextEncoding { get; init; }
    public CharacterOutput CharacterOutput { get; init; }
    /// <summary>
    /// The default limits are 512 MiB for metadata, 64 MiB for a row or a value, and 16 MiB for the
    /// cache.
    /// </summary>
    public int MaximumMetadataBytes { get; init; } = 512 * 1024 * 1024;
    public int MaximumRowBytes { get; init; } = 64 * 1024 * 1024;
    public int MaximumValueBytes { get; init; } = 64 * 1024 * 1024;
    public int MaximumCacheBytes { get; init; } = 16 * 1024 * 1024;
    public System.Collections.Generic.IReadOnlyDictionary<string, StataBusinessCalendar>? BusinessCalendars { get; init; }
    public StataLeapSecondTable LeapSeconds { get; init; } = StataLeapSecondTable.Bundled;
}

public sealed class StataReadOptions
{
    /// <summary>
    /// Without options, a read selects every column, uses SplitMissingTemporal mode and a batch
    /// size of 65,536, and targets about 64 MiB per batch.
    /// </summary>
    public StataValueMode Mode { get; init; } = StataValueMode.SplitMissingTemporal;
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;
    public int BatchSize { get; init; } = 65_536;
    public long TargetBatchBytes { get; init; } = 64L * 1024 * 1024;
    public Apache.Arrow.Memory.MemoryAllocator? Allocator { get; init; }
    public System.IProgress<StataDiagnostic>? Diagnostics { get; init; }
}

public readonly record struct StataProgress(
    StataProgressPhase Phase,
    long Completed,
    long Total);

public sealed record StataDiagnostic
{
    /// <summary>
    /// The explicit constructor and Deconstruct give positional-record usage while keeping init
    /// properties. Offset and Column default to null.
    /// </summary>
    public StataDiagnostic(
        string Code,
        string Message,
        long? Offset = null,
        int? Column = null)
    {
        this.Code = Code;
        this.Message = Message;
        this.Offset = Offset;
        this.Column = Column;
    }

    public string Code { get; init; }
    public string Message { get; init; }
    public long? Offset { get; init; }
    public int? Column { get; init; }

    public void Deconstruct(
        out string Code,
        out string Message,
        out long? Offset,
        out int? Column)
    {
        Code = this.Code;
        Message = this.Message;
        Offset = this.Offset;
        Column = this.Column;
    }
}
