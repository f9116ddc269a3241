namespace Renbetra.Sasquatch;

/// <summary>
/// The six numeric fields packed into an XPORT header tail. Their meanings
/// depend on the header role, so this value deliberately does not assign
/// SAS-specific names.
/// </summary>
public readonly record struct SasXportHeaderNumericFields(
    long? Field1,
    long? Field2,
    long? Field3,
    long? Field4,
    long? Field5,
    long? Field6);

/// <summary>
/// A validated 80-byte XPORT header plus its complete unstructured tail.
/// </summary>
public sealed class SasXportHeaderDescription {
    internal SasXportHeaderDescription(
        long offset,
        string name,
        SasXportHeaderNumericFields numericFields,
        long? tailDecimal,
        IReadOnlyList<byte> tailBytes,
        bool hasCanonicalSuffix) {
        // Offsets are absolute stream positions, so a negative one is rejected; the name must be
        // non-empty because it identifies the header role.
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentException.ThrowIfNullOrEmpty(name);
        ArgumentNullException.ThrowIfNull(tailBytes);

        // Numeric fields and the decimal are stored as given; a missing field is null rather than
        // zero, so absence stays distinguishable.
        Offset = offset;
        Name = name;
        NumericFields = numericFields;
        TailDecimal = tailDecimal;
        // The tail is copied into a private array, so later changes to the caller's list never
        // reach this description.
        TailBytes = Array.AsReadOnly(tailBytes.ToArray());
        HasCanonicalSuffix = hasCanonicalSuffix;
    }

    public long Offset { get; }

    public string Name { get; }

    /// <summary>
    /// The six numeric fields packed into the header tail.
    /// </summary>
    public SasXportHeaderNumericFields NumericFields { get; }

    /// <summary>
    /// The rarely used trailing decimal point value, if present.
    /// </summary>
    public long? TailDecimal { get; }

    /// <summary>
    /// The raw tail bytes of the header. Iteration order is file order.
    /// </summary>
    public IReadOnlyList<byte> TailBytes { get; }

    /// <summary>
    /// Whether the header ends with the standard suffix.
    /// </summary>
    public bool HasCanonicalSuffix { get; }
}
