namespace Renbetra.Sasquatch;

/// <summary>
/// An observation count plus the member size it requires, together with the
/// evidence it was selected from.
/// </summary>
public sealed class SasXportRowCountEvidence {
    internal SasXportRowCountEvidence(
        long? explicitObservationCount,
        bool explicitCountCorroborated,
        IReadOnlyList<SasXportRowCountCandidate> compatibleCandidates,
        long selectedRowCount,
        int selectedPaddingByteCount,
        SasXportRowCountSource source,
        SasXportAmbiguousRowCountPolicy ambiguityPolicy) {
        // Null means the header stated no count; only a stated negative count is rejected.
        if (explicitObservationCount is < 0) {
            throw new ArgumentOutOfRangeException(
                nameof(explicitObservationCount));
        }
        ArgumentNullException.ThrowIfNull(compatibleCandidates);
        // At least one candidate is required, which keeps the minimum and maximum properties below
        // from throwing on an empty sequence.
        if (compatibleCandidates.Count == 0) {
            throw new ArgumentException(
                "At least one compatible row-count candidate is required.",
                nameof(compatibleCandidates));
        }

        // Candidates are copied in caller order while checking that the selected pair is among
        // them, so the stored list cannot change later and the selection always matches a listed
        // candidate.
        var candidates = new SasXportRowCountCandidate[compatibleCandidates.Count];
        var selectedCandidateFound = false;
        for (var index = 0; index < candidates.Length; index++) {
            candidates[index] = compatibleCandidates[index];
            // Both row count and padding must match the same candidate; a row count that appears
            // only with different padding is rejected.
            selectedCandidateFound |=
                candidates[index].RowCount == selectedRowCount &&
                candidates[index].PaddingByteCount == selectedPaddingByteCount;
        }

        if (!selectedCandidateFound) {
            throw new ArgumentException(
                "The selected row count and padding must be one of the compatible candidates.",
                nameof(selectedRowCount));
        }
        // Enum.IsDefined rejects integer values cast to the enum that name no member, so later
        // switches over Source and AmbiguityPolicy see only defined values.
        if (!Enum.IsDefined(source)) {
            throw new ArgumentOutOfRangeException(nameof(source));
        }
        if (!Enum.IsDefined(ambiguityPolicy)) {
            throw new ArgumentOutOfRangeException(nameof(ambiguityPolicy));
        }

        ExplicitObservationCount = explicitObservationCount;
        ExplicitCountCorroborated = explicitCountCorroborated;
        CompatibleCandidates = Array.AsReadOnly(candidates);
        SelectedRowCount = selectedRowCount;
        SelectedPaddingByteCount = selectedPaddingByteCount;
        Source = source;
        AmbiguityPolicy = ambiguityPolicy;
    }

    /// <summary>
    /// The non-negative observation count stated in the header tail, when
    /// present.
    /// </summary>
    public long? ExplicitObservationCount { get; }

    /// <summary>
    /// Whether the physical observation-region length agrees with the
    /// explicit count.
    /// </summary>
    public bool ExplicitCountCorroborated { get; }

    /// <summary>
    /// Every row count compatible with the member size, each with its
    /// required zero-byte padding.
    /// </summary>
    public IReadOnlyList<SasXportRowCountCandidate> CompatibleCandidates { get; }

    /// <summary>
    /// The row count that decoding will expose after applying
    /// <see cref="AmbiguityPolicy"/>.
    /// </summary>
    public long SelectedRowCount { get; }

    /// <summary>
    /// The physical zero-byte padding required by the selected row count.
    /// </summary>
    public int SelectedPaddingByteCount { get; }

    public SasXportRowCountSource Source { get; }

    public SasXportAmbiguousRowCountPolicy AmbiguityPolicy { get; }

    /// <summary>
    /// Exactness depends only on the source: any selection not made by the ambiguity policy counts
    /// as exact, even when several candidates exist.
    /// </summary>
    public bool IsExact {
        get => Source != SasXportRowCountSource.AmbiguousByPolicy;
    }

    public bool IsAmbiguous {
        get => !IsExact;
    }

    /// <summary>
    /// Computed on each access over the stored candidates, for example candidates 10 and 11 give a
    /// minimum of 10 and a maximum of 11.
    /// </summary>
    public long MinimumCompatibleRowCount {
        get => CompatibleCandidates.Min(candidate => candidate.RowCount);
    }

    public long MaximumCompatibleRowCount {
        get => CompatibleCandidates.Max(candidate => candidate.RowCount);
    }
}
