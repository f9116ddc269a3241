namespace Renbetra.Sasquatch;

/// <summary>Exposes the raw one-based label ordinal while withholding pairing claims from this evidence boundary.</summary>
public sealed class Sas7bcatValueLabelAssociation
{
    /// <summary>
    /// Ordinal and label are stored without checking that they agree or that the ordinal matches
    /// value.LabelOrdinal.
    /// </summary>
    internal Sas7bcatValueLabelAssociation(
        Sas7bcatValueDescription value,
        Sas7bcatLabelDescription label,
        uint labelOrdinal)
    {
        Value = value ?? throw new ArgumentNullException(nameof(value));
        Label = label ?? throw new ArgumentNullException(nameof(label));
        LabelOrdinal = labelOrdinal;
    }

    /// <summary>The cataloged key whose local label ordinal produced this association.</summary>
    public Sas7bcatValueDescription Value { get; }

    /// <summary>The cataloged label at the local one-based ordinal.</summary>
    public Sas7bcatLabelDescription Label { get; }

    /// <summary>One-based local ordinal retained from the value entry.</summary>
    public uint LabelOrdinal { get; }

    /// <summary>Ordinal value matching is not length, type, range, duplicate, or default semantics.</summary>
    public Sas7bcatMatchSemantics MatchSemantics => Sas7bcatMatchSemantics.Unresolved;
}
