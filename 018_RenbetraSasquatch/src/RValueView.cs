namespace Renbetra.Sasquatch;

/// <summary>Immutable interpretation view selected at value-access time.</summary>
public sealed class RValueView
{
    /// <summary>
    /// Indexed by the RInterpretation value, so this order must match that enum's numbering.
    /// </summary>
    private static readonly RValueView[] Views =
    [
        new(RInterpretation.Semantic),
        new(RInterpretation.Native),
        new(RInterpretation.Raw),
        new(RInterpretation.TemporalOnly),
        new(RInterpretation.FactorsOnly),
    ];

    private RValueView(RInterpretation mode) => Mode = mode;
    internal RInterpretation Mode { get; }

    /// <summary>Gets whether no logical interpretation is applied.</summary>
    public bool IsRaw => Mode == RInterpretation.Raw;

    /// <summary>Gets whether temporal columns are converted.</summary>
    public bool ConvertTemporalValues => Mode is RInterpretation.Semantic or RInterpretation.TemporalOnly;

    /// <summary>Gets whether factor columns are decoded.</summary>
    public bool DecodeFactors => Mode is RInterpretation.Semantic or RInterpretation.FactorsOnly;

    /// <summary>Gets the raw-file view.</summary>
    public static RValueView Raw => Views[2];

    /// <summary>Creates a decoded/native view with independent feature control.</summary>
    public static RValueView Decoded(bool convertTemporalValues = true, bool decodeFactors = true) =>
        FromMode(convertTemporalValues ?
            (decodeFactors ? RInterpretation.Semantic : RInterpretation.TemporalOnly) :
            (decodeFactors ? RInterpretation.FactorsOnly : RInterpretation.Native));

    /// <summary>Gets the stable singleton for the corresponding public enum.</summary>
    internal static RValueView FromMode(RInterpretation mode) => Views[(int)mode];
}
