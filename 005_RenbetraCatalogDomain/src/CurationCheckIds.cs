/*
 * Defines fourteen curation check ids, numbered 100 through 113 with no gaps, plus an ordered list
 * of all of them and a map from each id to a human-readable name. GetCanonicalName reads that map
 * and throws for any id it lacks, so a new id needs a constant, an entry in All and an entry in
 * CanonicalNames before it can be named.
 */
namespace Renbetra.Catalog.Domain;

/// <summary>
/// Stable data-curation check identifiers. These values are part of the public
/// API; changing one is a breaking change.
/// </summary>
public static class CurationCheckIds
{
    public const int VariableLabelPresence = 100;
    public const int VariableLabelRedundancy = 101;
    public const int UniqueVariableLabels = 102;
    public const int ValueLabelPresence = 103;
    public const int ValueLabelRedundancy = 104;
    public const int IncompleteValueLabeling = 105;
    public const int MissingValueDefinition = 106;
    public const int SpellingCheck = 107;
    public const int TypographicalCharacterStandards = 108;
    public const int VariableSequenceOrder = 109;
    public const int KeyVariableDetection = 110;
    public const int CategoricalVariableDetection = 111;
    public const int NumericDataInTextVariables = 112;
    public const int DataPresence = 113;

    /// <summary>
    /// Holds the ids in ascending numeric order, one entry per constant above, so enumerating All
    /// yields the checks in that order.
    /// </summary>
    public static IReadOnlyList<int> All { get; } =
    [
        VariableLabelPresence,
        VariableLabelRedundancy,
        UniqueVariableLabels,
        ValueLabelPresence,
        ValueLabelRedundancy,
        IncompleteValueLabeling,
        MissingValueDefinition,
        SpellingCheck,
        TypographicalCharacterStandards,
        VariableSequenceOrder,
        KeyVariableDetection,
        CategoricalVariableDetection,
        NumericDataInTextVariables,
        DataPresence
    ];

    /// <summary>
    /// Display names do not always echo the constant names: SpellingCheck maps to "Spell check" and
    /// KeyVariableDetection to "Key/identifier variable detection".
    /// </summary>
    public static IReadOnlyDictionary<int, string> CanonicalNames { get; } = new Dictionary<int, string>
    {
        [VariableLabelPresence] = "Variable label presence",
        [VariableLabelRedundancy] = "Variable label redundancy",
        [UniqueVariableLabels] = "Unique variable labels",
        [ValueLabelPresence] = "Value label presence",
        [ValueLabelRedundancy] = "Value label redundancy",
        [IncompleteValueLabeling] = "Incomplete value labeling",
        [MissingValueDefinition] = "Missing value definition",
        [SpellingCheck] = "Spell check",
        [TypographicalCharacterStandards] = "Typographical character standards",
        [VariableSequenceOrder] = "Variable sequence order",
        [KeyVariableDetection] = "Key/identifier variable detection",
        [CategoricalVariableDetection] = "Categorical variable detection",
        [NumericDataInTextVariables] = "Numeric data in text variables",
        [DataPresence] = "Data presence"
    };

    /// <summary>
    /// An id outside the map, such as 99 or 114, raises KeyNotFoundException rather than returning
    /// null or an empty name.
    /// </summary>
    public static string GetCanonicalName(int checkId) =>
        CanonicalNames.TryGetValue(checkId, out var name)
            ? name
            : throw new KeyNotFoundException($"Curation check id {checkId} is not registered.");
}
