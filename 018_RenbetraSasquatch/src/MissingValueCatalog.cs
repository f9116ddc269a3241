using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>
/// A modeled missing code, including the exact source/native type and bits.
/// Floating-point values are always stored by their IEEE bit patterns.
/// Equality, hashing, and catalog order are exact-code operations.
/// </summary>
public readonly struct MissingValueCode : IEquatable<MissingValueCode>, IComparable<MissingValueCode>
{
    /// <summary>
    /// This is null for every numeric and Boolean code, and for default(MissingValueCode). Bytes
    /// turns null into an empty span, so equality and hashing never see a null.
    /// </summary>
    private readonly byte[]? _bytes;

    /// <summary>
    /// The array is stored without copying. The public factories always pass a newly allocated
    /// array, so no outside code shares it.
    /// </summary>
    internal MissingValueCode(MissingValueCodeKind kind, ulong bits, byte[]? bytes = null)
    {
        Kind = kind;
        Bits = bits;
        _bytes = bytes;
    }

    /// <summary>Source-native storage kind. Conversion never changes this implicitly.</summary>
    public MissingValueCodeKind Kind { get; }
    /// <summary>Unsigned bit pattern for an integer, Boolean, or floating-point code.</summary>
    public ulong Bits { get; }
    /// <summary>Original UTF-8 bytes for a character code, otherwise empty.</summary>
    public ReadOnlyMemory<byte> Bytes => _bytes ?? ReadOnlyMemory<byte>.Empty;
    /// <summary>True for textual and arbitrary-byte codes.</summary>
    public bool IsCharacter => Kind is MissingValueCodeKind.String or MissingValueCodeKind.Binary;
    /// <summary>UTF-8 text for an ordinary text code. Null for Binary and numeric codes.</summary>
    public string? Text => Kind == MissingValueCodeKind.String ? Encoding.UTF8.GetString(Bytes.Span) : null;

    /// <summary>Constructs an R-compatible logical missing code.</summary>
    public static MissingValueCode FromBoolean(bool value) =>
        new(MissingValueCodeKind.Boolean, value ? 1UL : 0UL);
    /// <summary>Constructs an exact signed 8-bit code.</summary>
    public static MissingValueCode FromInt8(sbyte value) => new(MissingValueCodeKind.Int8, unchecked((ulong)value));
    /// <summary>Constructs an exact unsigned 8-bit code.</summary>
    public static MissingValueCode FromUInt8(byte value) => new(MissingValueCodeKind.UInt8, value);
    /// <summary>Constructs an exact signed 16-bit code.</summary>
    public static MissingValueCode FromInt16(short value) => new(MissingValueCodeKind.Int16, unchecked((ulong)value));
    /// <summary>Constructs an exact unsigned 16-bit code.</summary>
    public static MissingValueCode FromUInt16(ushort value) => new(MissingValueCodeKind.UInt16, value);
    /// <summary>Constructs an exact signed 32-bit code.</summary>
    public static MissingValueCode FromInt32(int value) => new(MissingValueCodeKind.Int32, unchecked((ulong)value));
    /// <summary>Constructs an exact unsigned 32-bit code.</summary>
    public static MissingValueCode FromUInt32(uint value) => new(MissingValueCodeKind.UInt32, value);
    /// <summary>Constructs an exact signed 64-bit code.</summary>
    public static MissingValueCode FromInt64(long value) => new(MissingValueCodeKind.Int64, unchecked((ulong)value));
    /// <summary>Constructs an exact unsigned 64-bit code.</summary>
    public static MissingValueCode FromUInt64(ulong value) => new(MissingValueCodeKind.UInt64, value);
    /// <summary>Constructs a float by its exact IEEE-754 32-bit pattern. This intentionally does no numeric tolerance matching.</summary>
    public static MissingValueCode FromFloat32(float value) => FromFloat32Bits(BitConverter.SingleToUInt32Bits(value));
    /// <summary>Constructs an exact float32 IEEE pattern.</summary>
    public static MissingValueCode FromFloat32Bits(uint bits) => new(MissingValueCodeKind.Float32, bits);
    /// <summary>Constructs a float by its exact IEEE-754 64-bit pattern. This intentionally does no numeric tolerance matching.</summary>
    public static MissingValueCode FromFloat64(double value) => FromFloat64Bits(BitConverter.DoubleToUInt64Bits(value));
    /// <summary>Constructs an exact float64 IEEE pattern.</summary>
    public static MissingValueCode FromFloat64Bits(ulong bits) => new(MissingValueCodeKind.Float64, bits);
    /// <summary>Constructs text by strict UTF-8 bytes. Text is not padded, trimmed, case-folded, or inferred.</summary>
    public static MissingValueCode FromString(string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // The strict encoder throws on invalid UTF-16, such as a lone surrogate, instead of
        // swapping in a replacement character. It also writes no byte-order mark. Bits is 0 for
        // every character code, so equality between these codes rests only on Kind and the bytes.
        return new(MissingValueCodeKind.String, 0, new UTF8Encoding(false, true).GetBytes(value));
    }
    /// <summary>Constructs an arbitrary byte-valued code.</summary>
    public static MissingValueCode FromBytes(ReadOnlySpan<byte> value) =>
        new(MissingValueCodeKind.Binary, 0, value.ToArray());

    /// <inheritdoc />
    public bool Equals(MissingValueCode other) =>
        Kind == other.Kind && Bits == other.Bits && Bytes.Span.SequenceEqual(other.Bytes.Span);
    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is MissingValueCode code && Equals(code);
    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Kind, Bits, CharacterHash(Bytes.Span));
    /// <summary>
    /// The hash covers only the byte content, so equal byte sequences always hash the same, which
    /// keeps GetHashCode consistent with Equals. Numeric codes pass an empty span, and for them
    /// Kind and Bits alone decide the hash.
    /// </summary>
    internal static ulong CharacterHash(ReadOnlySpan<byte> bytes)
    {
        ulong hash = 14695981039346656037;
        // This relies on multiplication wrapping around on overflow. In a checked context, long
        // inputs would throw here instead.
        foreach (byte value in bytes) hash = (hash ^ value) * 1099511628211;
        return hash;
    }
    /// <inheritdoc />
    public int CompareTo(MissingValueCode other)
    {
        // Codes are ordered by Kind first, so codes of different kinds never interleave. Within a
        // kind, character codes compare by bytes in lexicographic order and all other codes
        // compare Bits as unsigned values. Signed order is therefore lost: FromInt32(-1) stores
        // Bits 0xFFFFFFFFFFFFFFFF and sorts after FromInt32(1). The same comparison keeps floats
        // 0.0 and -0.0 apart.
        int kind = Kind.CompareTo(other.Kind);
        return kind != 0 ? kind : IsCharacter ? Bytes.Span.SequenceCompareTo(other.Bytes.Span) : Bits.CompareTo(other.Bits);
    }
    /// <inheritdoc />
    public override string ToString() => Kind switch
    {
        MissingValueCodeKind.String => Text!,
        MissingValueCodeKind.Binary => Convert.ToHexString(Bytes.Span),
        MissingValueCodeKind.Float32 => BitConverter.UInt32BitsToSingle(unchecked((uint)Bits)).ToString("R", CultureInfo.InvariantCulture),
        MissingValueCodeKind.Float64 => BitConverter.UInt64BitsToDouble(Bits).ToString("R", CultureInfo.InvariantCulture),
        MissingValueCodeKind.Int8 or MissingValueCodeKind.Int16 or MissingValueCodeKind.Int32 or MissingValueCodeKind.Int64 => unchecked((long)Bits).ToString(CultureInfo.InvariantCulture),
        _ => Bits.ToString(CultureInfo.InvariantCulture)
    };

    /// <summary>Compares exact code kinds and payloads.</summary>
    public static bool operator ==(MissingValueCode left, MissingValueCode right) => left.Equals(right);
    /// <summary>Compares exact code kinds and payloads.</summary>
    public static bool operator !=(MissingValueCode left, MissingValueCode right) => !left.Equals(right);
}

/// <summary>An accessible complete set. Explicit numeric and character unions prevent implicit type matching.</summary>
public sealed class MissingValueCodeSet
{
    /// <summary>
    /// Creates one whole-file set. The caller declares whether this source variant supports
    /// system missing; a zero-code set is therefore accepted by the domain model and rejected
    /// only by a conversion that actually reaches a missing source value.
    /// </summary>
    public MissingValueCodeSet(IEnumerable<MissingValueCode> codes, bool containsSystemMissing = true)
    {
        // ToArray takes a snapshot, so later changes to the source sequence do not reach Codes.
        // Duplicate codes are kept as given, and an empty sequence is allowed.
        ArgumentNullException.ThrowIfNull(codes);
        Codes = Array.AsReadOnly(codes.ToArray());
        ContainsSystemMissing = containsSystemMissing;
    }

    /// <summary>Every modeled missing code. No codes means there are no typed missing values.</summary>
    public IReadOnlyList<MissingValueCode> Codes { get; }
    /// <summary>Whether this whole-file source variant supports ordinary system missing in the column.</summary>
    public bool ContainsSystemMissing { get; }
}

/// <summary>One complete, explicitly specified old-code to new-code rule. No row or membership is inferred.</summary>
/// <param name="Source">The exact old source code.</param>
/// <param name="Destination">The exact target code of the same kind.</param>
public sealed record MissingValueMapping(MissingValueCode Source, MissingValueCode Destination);

/// <summary>Conversion options. Full conversion requires a complete two-way map covering its column has no default or hash fallback.</summary>
public sealed class MissingValueConversionOptions
{
    /// <summary>Complete, exact replacement of every source missing code, or a deliberate clean-value-preserving repair.</summary>
    public MissingValueConversionMode Mode { get; init; }
    /// <summary>Whether an impossible exposed missing value makes a repair fail or is excluded and audited.</summary>
    public UnrepresentableMissingValuePolicy UnrepresentableValues { get; init; }
    /// <summary>Column to its authoritative own-to-own missing-status column. Required by the full conversion mode.</summary>
    public IReadOnlyDictionary<int, int>? MissingColumns { get; init; }
    /// <summary>Physical column to its authoritative accessible missing code set. Required by the full conversion mode.</summary>
    public IReadOnlyDictionary<int, MissingValueCodeSet>? CompleteCodeSets { get; init; }
    /// <summary>Optional physical column to exact one-to-one code rules retained in the report.</summary>
    public IReadOnlyDictionary<int, IReadOnlyList<MissingValueMapping>>? ExplicitMappings { get; init; }
    /// <summary>Format of the accepted input.</summary>
    public DataFrameSourceFormat? SourceFormat { get; init; }
    /// <summary>Source Stata business calendars by name.</summary>
    public IReadOnlyDictionary<string, StataBusinessCalendar>? SourceBusinessCalendars { get; init; }
    /// <summary>Source Stata leap-second table.</summary>
    public StataLeapSecondTable? SourceLeapSeconds { get; init; }
    /// <summary>
    /// This builds a copy that takes every option from this instance except MissingColumns. Any new
    /// init property must be added here too; otherwise the copy silently drops it.
    /// </summary>
    internal MissingValueConversionOptions WithMissingColumns(IReadOnlyDictionary<int, int> columns) =>
        new() { Mode = Mode, UnrepresentableValues = UnrepresentableValues, MissingColumns = columns, CompleteCodeSets = CompleteCodeSets, ExplicitMappings = ExplicitMappings, SourceFormat = SourceFormat, SourceBusinessCalendars = SourceBusinessCalendars, SourceLeapSeconds = SourceLeapSeconds };
}
