/*
 * Builds DDI controlled-vocabulary code values and resolves display names for vocabulary terms.
 * Each public factory passes a fixed vocabulary id and version to Code, which adds the agency, the
 * display name from ProfileNames and a URN built from id and version. VocabularyName uses the same
 * table first, then falls back to the term's scheme title.
 */
using Ixvoria.Renbetra.Model;
using ZentaNex.Commands.Export;

namespace ZentaNex.Commands.DataDictionary;

public static class DdiVocabularies
{
    public const string AgencyName = "DDI Alliance";
    public const string SummaryStatisticTypeVersion = "2.1.2";
    public const string ContributorRoleVersion = "1.0.3";
    public const string NumericTypeVersion = "1.1.0";
    public const string DateTypeVersion = "1.1.2";
    public const string DataTypeVersion = "1.1.2";

    public static CodeValue SummaryStatisticType(string code)
        => Code("SummaryStatisticType", SummaryStatisticTypeVersion, code);

    public static CodeValue ContributorRole(string code)
        => Code("ContributorRole", ContributorRoleVersion, code);

    public static CodeValue NumericType(string code)
        => Code("NumericType", NumericTypeVersion, code);

    public static CodeValue DateType(string code)
        => Code("DateType", DateTypeVersion, code);

    public static CodeValue DataType(string code)
        => Code("DataType", DataTypeVersion, code);

    /// <summary>
    /// For example, DataType("x") gets the URN "urn:ddi:int.ddi.cv:DataType:1.1.2". The indexer
    /// throws for an unknown id, but the five callers pass only ids that are in ProfileNames.
    /// </summary>
    private static CodeValue Code(string vocabulary, string version, string code) => new(code)
    {
        CodeListId = vocabulary,
        CodeListName = ProfileNames[vocabulary],
        CodeListAgency = AgencyName,
        CodeListVersion = version,
        CodeListUrn = $"urn:ddi:int.ddi.cv:{vocabulary}:{version}"
    };

    /// <summary>
    /// Lookups are case-sensitive. The entries that no factory uses serve only VocabularyName.
    /// </summary>
    private static readonly Dictionary<string, string> ProfileNames = new(StringComparer.Ordinal)
    {
        ["AnalysisUnit"] = "DDI Analysis Unit",
        ["TimeMethod"] = "DDI Time Method",
        ["SamplingProcedure"] = "DDI Sampling Procedure",
        ["ModeOfCollection"] = "DDI Mode of Collection",
        ["SummaryStatisticType"] = "DDI Summary Statistic Type",
        ["ContributorRole"] = "DDI Contributor Role",
        ["NumericType"] = "DDI Numeric Type",
        ["DateType"] = "DDI Date Type",
        ["DataType"] = "DDI Data Type",
        ["TopicClassification"] = "CESSDA Topic Classification"
    };

    /// <summary>
    /// Returns null when the scheme notation is not in the table and the scheme title is blank.
    /// </summary>
    public static string? VocabularyName(TermRecord term)
    {
        if (term.SchemeNotation is not null && ProfileNames.TryGetValue(term.SchemeNotation, out var known))
        {
            return known;
        }
        if (string.IsNullOrWhiteSpace(term.SchemeTitle)) return null;
        // A scheme counts as DDI when its publisher, URI or URN matches, with case ignored.
        var isDdi = string.Equals(term.SchemePublisher, AgencyName, StringComparison.OrdinalIgnoreCase)
            || term.SchemeUri?.Contains("ddialliance.org/cv/", StringComparison.OrdinalIgnoreCase) == true
            || term.SchemeUrn?.StartsWith("urn:ddi:int.ddi.cv:", StringComparison.OrdinalIgnoreCase) == true;
        // For example, a DDI scheme titled "Time Method" gives "DDI Time Method". A title that
        // already starts with "DDI " is returned unchanged, and this check is case-sensitive.
        return isDdi && !term.SchemeTitle.StartsWith("DDI ", StringComparison.Ordinal)
            ? $"DDI {term.SchemeTitle}"
            : term.SchemeTitle;
    }
}
