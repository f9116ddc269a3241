namespace Renbetra.Sasquatch;

/// <summary>Typed catalog format evidence, including count relationships and a default-label candidate.</summary>
public sealed class Sas7bcatFormatDescription
{
    /// <summary>
    /// The two count fields must not be negative, but they are not required to relate to each other
    /// or to the number of labels. That relationship is reported through CountRelationship instead.
    /// </summary>
    internal Sas7bcatFormatDescription(
        int sourceIndex,
        string shortName,
        string? longName,
        ushort rawFlags,
        bool countShiftApplied,
        bool longNameApplied,
        Sas7bcatFormatKind kind,
        uint? characterKeyOffsetDelta,
        Sas7bcatCharacterKeyLayout characterKeyLayout,
        long labelCapacity,
        long labelCountUsed,
        IReadOnlyList<Sas7bcatChainLinkDescription> links,
        IReadOnlyList<Sas7bcatValueDescription> values,
        IReadOnlyList<Sas7bcatLabelDescription> labels,
        IReadOnlyList<Sas7bcatValueLabelAssociation> associations,
        ulong defaultLabelPositionCandidate,
        Sas7bcatDefaultLabelStatus defaultLabelStatus,
        uint? defaultLabelOrdinal,
        Sas7bcatLabelDescription? defaultLabel)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(sourceIndex);
        ArgumentNullException.ThrowIfNull(shortName);
        ArgumentOutOfRangeException.ThrowIfNegative(labelCapacity);
        ArgumentOutOfRangeException.ThrowIfNegative(labelCountUsed);
        // The key layout is validated before any state is set, so an inconsistent kind cannot
        // produce an object.
        ValidateCharacterKeyLayout(kind, characterKeyOffsetDelta, characterKeyLayout);

        SourceIndex = sourceIndex;
        ShortName = shortName;
        LongName = longName;
        RawFlags = rawFlags;
        CountShiftApplied = countShiftApplied;
        LongNameApplied = longNameApplied;
        Kind = kind;
        CharacterKeyOffsetDelta = characterKeyOffsetDelta;
        CharacterKeyLayout = characterKeyLayout;
        LabelCapacity = labelCapacity;
        LabelCountUsed = labelCountUsed;
        Links = CatalogModelCollections.Copy(links, nameof(links));
        Values = CatalogModelCollections.Copy(values, nameof(values));
        Labels = CatalogModelCollections.Copy(labels, nameof(labels));
        Associations = CatalogModelCollections.Copy(associations, nameof(associations));
        DefaultLabelPositionCandidate = defaultLabelPositionCandidate;
        DefaultLabelStatus = defaultLabelStatus;
        DefaultLabelOrdinal = defaultLabelOrdinal;
        DefaultLabel = defaultLabel;
    }

    /// <summary>Zero-based cataloged format order.</summary>
    public int SourceIndex { get; }

    /// <summary>Mandatory short/name component.</summary>
    public string ShortName { get; }

    /// <summary>Optional long/name component, or null when absent or invalid.</summary>
    public string? LongName { get; }

    /// <summary>Always the short name when no long name exists.</summary>
    public string EffectiveName => string.IsNullOrEmpty(LongName) ? ShortName : LongName;

    /// <summary>Whether the emitted name denotes an informat.</summary>
    public bool IsInformat => EffectiveName.StartsWith('@');

    /// <summary>The payload’s raw 16-bit flags field.</summary>
    public ushort RawFlags { get; }

    /// <summary>Whether a zero-count shifted counter was accepted.</summary>
    public bool CountShiftApplied { get; }

    /// <summary>Whether the labels use the repeated sixteen-byte offset-zero long-name form.</summary>
    public bool LongNameApplied { get; }

    /// <summary>The structurally determined format kind.</summary>
    public Sas7bcatFormatKind Kind { get; }

    /// <summary>Raw offset delta from fixed 30/32-byte character-key slots.</summary>
    public uint? CharacterKeyOffsetDelta { get; }

    /// <summary>Explicit fixed-slot, extended, or unknown layout.</summary>
    public Sas7bcatCharacterKeyLayout CharacterKeyLayout { get; }

    /// <summary>Raw capacity field.</summary>
    public long LabelCapacity { get; }

    /// <summary>Raw used-count field.</summary>
    public long LabelCountUsed { get; }

    /// <summary>Exact relationship between used and declared counts.</summary>
    public Sas7bcatCountRelationship CountRelationship =>
        LabelCountUsed switch
        {
            var used when used < LabelCapacity => Sas7bcatCountRelationship.UsedLessThanCapacity,
            var used when used == LabelCapacity => Sas7bcatCountRelationship.Equal,
            var used when used == LabelCapacity + 1 => Sas7bcatCountRelationship.UsedOneGreaterThanCapacity,
            _ => Sas7bcatCountRelationship.Other,
        };

    /// <summary>Parsed chain-link descriptions in traversal order.</summary>
    public IReadOnlyList<Sas7bcatChainLinkDescription> Links { get; }

    /// <summary>Cataloged values in source order.</summary>
    public IReadOnlyList<Sas7bcatValueDescription> Values { get; }

    /// <summary>Cataloged labels in source order.</summary>
    public IReadOnlyList<Sas7bcatLabelDescription> Labels { get; }

    /// <summary>Ordinal value-label pairings retained from values.</summary>
    public IReadOnlyList<Sas7bcatValueLabelAssociation> Associations { get; }

    /// <summary>Packed position of an adjacent candidate, retained even without a decoded label.</summary>
    public ulong DefaultLabelPositionCandidate { get; }

    /// <summary>Default-label identification status.</summary>
    public Sas7bcatDefaultLabelStatus DefaultLabelStatus { get; }

    /// <summary>One-based ordinal of the default label, or null when unidentified.</summary>
    public uint? DefaultLabelOrdinal { get; }

    /// <summary>Decoded default label, or null.</summary>
    public Sas7bcatLabelDescription? DefaultLabel { get; }

    /// <summary>
    /// Numeric formats must carry no character-key data at all. Character formats need both a delta
    /// and a layout, and the layout must match the delta exactly.
    /// </summary>
    private static void ValidateCharacterKeyLayout(
        Sas7bcatFormatKind kind,
        uint? offsetDelta,
        Sas7bcatCharacterKeyLayout layout)
    {
        if (kind == Sas7bcatFormatKind.Numeric)
        {
            if (offsetDelta is not null || layout != Sas7bcatCharacterKeyLayout.NotApplicable)
            {
                throw new ArgumentException(
                    "Numeric catalog formats cannot declare character-key geometry.");
            }

            return;
        }

        if (offsetDelta is null || layout == Sas7bcatCharacterKeyLayout.NotApplicable)
        {
            throw new ArgumentException(
                "Character catalog formats require a raw offset delta and layout.");
        }

        // A delta of 0 means fixed slot, 1 means extended length, and any other delta must be
        // declared as Unknown.
        var expected = offsetDelta switch
        {
            0 => Sas7bcatCharacterKeyLayout.FixedSlot,
            1 => Sas7bcatCharacterKeyLayout.ExtendedLength,
            _ => Sas7bcatCharacterKeyLayout.Unknown,
        };
        if (layout != expected)
        {
            throw new ArgumentException(
                $"Character-key offset delta {offsetDelta} requires the {expected} layout.");
        }
    }
}
