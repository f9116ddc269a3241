/*
 * Collects study-level and variable-level DDI descriptions for one data frame context into plain
 * objects. Read builds full property URIs from two namespace prefixes. From the descriptive entity
 * it pulls multi-language strings, concepts, a response rate and data-collector agents. It keeps
 * per-variable fields only for columns that carry at least one of them. Concepts and agents are
 * turned into records using the requested language, while the string dictionaries are stored as
 * GetAllLangStrings returns them.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Commands.Export;
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Commands.DataDictionary;

/// <summary>
/// The dictionaries default to empty rather than null, so an absent field reads as Count 0.
/// </summary>
public sealed class DdiVariableFields
{
    public Dictionary<string, string> Universe { get; init; } = new();
    public Dictionary<string, string> Concept { get; init; } = new();
    public Dictionary<string, string> QuestionText { get; init; } = new();
    public string? MeasurementUnit { get; init; }
}

/// <summary>
/// Filled by Read. Variables is keyed by column Id and holds only columns that have at least one
/// field set.
/// </summary>
public sealed class DdiStudyFields
{
    public Dictionary<string, string> Purpose { get; init; } = new();
    public Dictionary<string, string> Universe { get; init; } = new();
    public TermRecord? AnalysisUnit { get; init; }
    public Dictionary<string, string> AnalysisUnitsCovered { get; init; } = new();
    public TermRecord? TimeMethod { get; init; }
    public List<TermRecord> ModesOfCollection { get; init; } = new();
    public TermRecord? SamplingProcedureType { get; init; }
    public Dictionary<string, string> SamplingProcedure { get; init; } = new();
    public Dictionary<string, string> DeviationFromSampleDesign { get; init; } = new();
    public Dictionary<string, string> CollectionSituation { get; init; } = new();
    public double? ResponseRate { get; init; }
    public Dictionary<string, string> Weighting { get; init; } = new();
    public Dictionary<string, string> SeriesName { get; init; } = new();
    public List<AgentRecord> DataCollectors { get; init; } = new();
    public Dictionary<Guid, DdiVariableFields> Variables { get; init; } = new();

    /// <summary>
    /// language affects only how concepts and agents become term and agent records. It defaults to
    /// en.
    /// </summary>
    public static DdiStudyFields Read(DataFrameContext context, string language = "en")
    {
        static string Ddi(string name) => "http://rdf-vocabulary.ddialliance.org/lifecycle#" + name;
        static string DataDoc(string name) => "https://datadocumentation.org/ns/datadoc#" + name;
        var metadata = context.MetadataContext;
        var study = context.DescriptiveEntity;
        // A response rate is accepted under any property the metadata treats as equivalent to
        // specificResponseRate. The first double-valued study property whose URI is among them
        // wins. ResponseRate stays null when nothing matches or the matching value is not a
        // double.
        var responseRates = metadata.GetEquivalentProperties(Ddi("specificResponseRate"));
        var responseRate = study.Properties.Select(property => property.Value)
            .OfType<Renbetra.Catalog.Domain.Entities.PropertyDouble>()
            .FirstOrDefault(property => responseRates.Contains(property.Uri))?.Value;
        var variables = new Dictionary<Guid, DdiVariableFields>();
        // Columns come from context.DataFiles. If two files share a column Id, the later column
        // overwrites the earlier entry.
        foreach (var column in context.DataFiles.SelectMany(file => file.Columns))
        {
            var fields = new DdiVariableFields
            {
                Universe = column.GetAllLangStrings(metadata, DataDoc("universe")),
                Concept = column.GetAllLangStrings(metadata, DataDoc("concept")),
                QuestionText = column.GetAllLangStrings(metadata, DataDoc("questionText")),
                MeasurementUnit = column.GetString(metadata, Ddi("measurementUnit")),
            };
            // A column with all three dictionaries empty and no measurement unit is skipped.
            if (fields.Universe.Count > 0 || fields.Concept.Count > 0 || fields.QuestionText.Count > 0 || fields.MeasurementUnit is not null)
                variables[column.Id] = fields;
        }
        return new DdiStudyFields
        {
            Purpose = study.GetAllLangStrings(metadata, Ddi("purpose")),
            Universe = study.GetAllLangStrings(metadata, DataDoc("universe")),
            AnalysisUnit = ExportRecordBuilder.BuildTerm(study.GetConcept(metadata, Ddi("analysisUnit")), context.Vocabularies, language),
            AnalysisUnitsCovered = study.GetAllLangStrings(metadata, Ddi("analysisUnitsCovered")),
            TimeMethod = ExportRecordBuilder.BuildTerm(study.GetConcept(metadata, Ddi("timeMethod")), context.Vocabularies, language),
            ModesOfCollection = ExportRecordBuilder.BuildTerms(study.GetAllConcepts(metadata, Ddi("modeOfCollection")), context.Vocabularies, language),
            SamplingProcedureType = ExportRecordBuilder.BuildTerm(study.GetConcept(metadata, Ddi("typeOfSamplingProcedure")), context.Vocabularies, language),
            SamplingProcedure = study.GetAllLangStrings(metadata, Ddi("samplingProcedure")),
            DeviationFromSampleDesign = study.GetAllLangStrings(metadata, Ddi("deviationFromSampleDesign")),
            CollectionSituation = study.GetAllLangStrings(metadata, Ddi("collectionSituation")),
            ResponseRate = responseRate,
            Weighting = study.GetAllLangStrings(metadata, Ddi("weighting")),
            SeriesName = study.GetAllLangStrings(metadata, Ddi("seriesName")),
            DataCollectors = study.GetAllEntityReferences(metadata, Ddi("dataCollectorOrganizationReference"))
                .Select(id => context.GetEntityById(id)).Where(entity => entity is not null)
                .Select(entity => ExportRecordBuilder.BuildAgent(context, entity!.Id, language))
                .Where(agent => agent is not null).Select(agent => agent!).ToList(),
            Variables = variables,
        };
    }
}
