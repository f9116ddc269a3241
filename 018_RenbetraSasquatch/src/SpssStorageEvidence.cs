using System;

namespace Renbetra.Sasquatch;

/// <summary>
/// Numeric storage evidence from bounded inspection. This is data-witness only: no extensions,
/// SPSS annotations or writeback intent authorize changing an integer-looking numeric to Int64.
/// Inspection verifies every sampled finite/non-missing value is integral; IBM user-missing codes
/// may be non-integral and remain user-missing evidence. An inferred extreme is the maximum finite
/// value seen in the bounded N before the first system-missing outlier ends size inference.
/// </summary>
public sealed record SpssNumericTypeEvidence(
    long NonMissingValueCount,
    double? Minimum,
    double? Maximum,
    bool AllValuesWereIntegral,
    bool Inferred);

/// <summary>
/// One physical long-string segment. SPSS ordinarily declares 255 bytes per segment; the record
/// preserves the exact declared width while still allocating 256-byte storage slots, so the final
/// segment may legitimately contain trailing padding inside its allocated slots.
/// </summary>
public sealed record SpssStringSegment(int DictionarySlot, int DeclaredWidth, int StorageSlots)
{
    /// <summary>
    /// Defaults to a zero-based offset one below the dictionary slot, so slot 1 maps to offset 0
    /// and slot 4 to offset 3. Because it is an init property, a reader can override it when data
    /// placement does not follow the dictionary numbering.
    /// </summary>
    public int DataSlotOffset { get; init; } = DictionarySlot - 1;
    /// <summary>
    /// Starts equal to the declared StorageSlots but can be set separately, so physical allocation
    /// may differ from the constructor's slot count.
    /// </summary>
    public int PhysicalStorageSlots { get; init; } = StorageSlots;
}

/// <summary>
/// A segment whose width came from the historical convention rather than from a positive
/// subtype-14 declaration. The record offset is required provenance for touching/gap checks.
/// </summary>
public sealed record SpssContinuationInference(
    long RecordOffset,
    int DictionarySlot,
    int DataSlotOffset,
    int InferredSlots);
