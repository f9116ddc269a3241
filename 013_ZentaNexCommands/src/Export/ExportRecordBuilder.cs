/*
 * Turns one DataFrameContext's metadata entities into an ExportRecord tree that the per-format
 * exporters share. Build fixes the export language and builds the structural record for the main
 * frame. It then builds each member context recursively and builds the descriptive record. Last,
 * it adds a hasPart relation for each member identifier that is not already listed.
 * BuildDescriptive reads Dublin Core, DCAT, schema.org, DDI and health properties from the
 * descriptive entity, passing concepts to BuildTerm and BuildTerms and agent references to
 * BuildAgent. BuildStructural turns value label sets and columns into code lists and variables,
 * and list-valued strings go through Distinct.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Vocabularies;

namespace ZentaNex.Commands.Export;

/// <summary>Shared mapper for per-format exporters.</summary>
public static class ExportRecordBuilder
{
    /// <summary>
    /// Property URIs that BuildTypedRelations scans, in this order, so the resulting relations are
    /// grouped property by property in this sequence.
    /// </summary>
    private static readonly string[] TypedRelationProperties =
    [
        "http://purl.org/dc/terms/references", "http://purl.org/dc/terms/isReferencedBy", "http://purl.org/dc/terms/isPartOf", "http://purl.org/dc/terms/hasPart",
        "http://purl.org/dc/terms/isVersionOf", "http://purl.org/dc/terms/hasVersion", "http://purl.org/dc/terms/replaces", "http://purl.org/dc/terms/isReplacedBy",
        "http://purl.org/dc/terms/requires", "http://purl.org/dc/terms/isRequiredBy", "http://purl.org/dc/terms/source", "http://purl.org/dc/terms/isFormatOf", "http://purl.org/dc/terms/hasFormat",
    ];

    /// <summary>
    /// An explicit non-blank language wins; otherwise the frame's first non-blank language is used,
    /// then "en". For example, frame languages ["de","en"] with a null language give exportLanguage
    /// "de" and fileLanguages ["de","en"]. No frame languages with language "fr" give fileLanguages
    /// ["fr"].
    /// </summary>
    public static ExportRecord Build(DataFrameContext context, string? language = null)
    {
        MetadataContext metadata = context.MetadataContext;
        // A null result from GetLanguages becomes an empty list, and blank entries are dropped;
        // duplicates are not removed here.
        List<string> allLanguages = context.Frame.GetLanguages(metadata)?.Where(value => !string.IsNullOrWhiteSpace(value)).ToList() ?? [];
        string exportLanguage = string.IsNullOrWhiteSpace(language) ? allLanguages.FirstOrDefault() ?? "en" : language!;
        List<string> fileLanguages = allLanguages.Count > 0 ? allLanguages : [exportLanguage];
        StructuralRecord structural = BuildStructural(context, fileLanguages);
        // Members are built first so their identifiers can be appended to the parent's relations
        // below. Each member receives the parent's non-null export language, so members never fall
        // back to their own frame languages.
        List<ExportRecord> members = context.Members.Select(member => Build(member, exportLanguage)).ToList();
        DescriptiveRecord descriptive = BuildDescriptive(context, exportLanguage, fileLanguages);
        foreach (ExportRecord member in members)
        {
            // A member's DOI URL is preferred over its landing page; a member with neither adds no
            // relation.
            string? identifier = member.Descriptive.DoiUrl ?? member.Descriptive.LandingPage;
            // The duplicate check compares against every relation already present, whatever its
            // property. A member the dataset already lists under another relation property, such
            // as references, therefore gets no extra hasPart entry.
            if (identifier != null && !descriptive.TypedRelations.Any(relation => relation.Identifier == identifier))
                descriptive.TypedRelations.Add(new TypedRelation(identifier, "http://purl.org/dc/terms/hasPart"));
        }
        // Structural is always set. DataFiles is empty when the context has no data file;
        // otherwise it lists the main frame first, then each additional frame, all built with the
        // same fileLanguages. IsSeries is true for either of the two shape URIs.
        return new ExportRecord
        {
            Descriptive = descriptive,
            Structural = structural,
            DataFiles = context.HasDataFile ? [structural, .. context.AdditionalFrames.Select(frame => BuildStructural(frame, fileLanguages))] : [],
            Members = members,
            IsSeries = context.DescriptiveEntity.ShapeUri == "http://www.w3.org/ns/dcat#DatasetSeries" || context.DescriptiveEntity.ShapeUri == "https://datadocumentation.org/ns/datadoc#Package",
            Language = exportLanguage,
        };
    }

    /// <summary>
    /// Builds the citation-level record from the descriptive entity, with the frame used only as a
    /// fallback for title and description. The language drives label selection for concepts and
    /// organisation names.
    /// </summary>
    private static DescriptiveRecord BuildDescriptive(DataFrameContext context, string language, List<string> fileLanguages)
    {
        // Local helpers that prefix a vocabulary namespace to a term name to form a full property
        // URI.
        string Dct(string name) => "http://purl.org/dc/terms/" + name;
        string Dcat(string name) => "http://www.w3.org/ns/dcat#" + name;
        string Schema(string name) => "https://schema.org/" + name;
        string DataDoc(string name) => "https://datadocumentation.org/ns/datadoc#" + name;
        string Ddi(string name) => "http://rdf-vocabulary.ddialliance.org/lifecycle#" + name;

        MetadataContext metadata = context.MetadataContext;
        EntityResponse dataset = context.DescriptiveEntity;
        EntityResponse frame = context.Frame;

        // Resolves each referenced entity id through BuildAgent and keeps reference order. Ids
        // with no entity in the context are dropped, so single-valued fields below take the first
        // resolvable agent.
        List<AgentRecord> Agents(string uri) => dataset.GetAllEntityReferences(metadata, uri)
            .Select(id => BuildAgent(context, id, language))
            .Where(agent => agent != null)
            .Select(agent => agent!)
            .ToList();

        // The fallback is all-or-nothing: if the dataset has any title in any language, none of
        // the frame's titles are merged in. Description works the same way.
        Dictionary<string, string> title = dataset.GetAllLangStrings(metadata, Dct("title"));
        if (title.Count == 0)
            title = frame.GetAllLangStrings(metadata, Dct("title"));
        Dictionary<string, string> description = dataset.GetAllLangStrings(metadata, Dct("description"));
        if (description.Count == 0)
            description = frame.GetAllLangStrings(metadata, Dct("description"));
        List<Iso8601TemporalExpression> issued = dataset.GetAllIso8601(metadata, Dct("issued"));
        List<Iso8601TemporalExpression> collectionPeriods = dataset.GetAllIso8601(metadata, Ddi("dataCollectionDate"));
        DescriptiveRecord descriptive = new()
        {
            DatasetId = dataset.Id,
            Title = title,
            AlternativeTitle = dataset.GetAllLangStrings(metadata, Dct("alternative")),
            Description = description,
            Keywords = Distinct(dataset.GetAllStrings(metadata, Dcat("keyword"))),
            Subjects = BuildTerms(dataset.GetAllConcepts(metadata, Dct("subject")), context.Vocabularies, language),
            Themes = BuildTerms(dataset.GetAllConcepts(metadata, Dcat("theme")), context.Vocabularies, language),
            KindOfData = BuildTerm(dataset.GetConcept(metadata, Dct("type")), context.Vocabularies, language),
            ResourceTypeGeneral = BuildTerm(dataset.GetConcept(metadata, DataDoc("resourceTypeGeneral")), context.Vocabularies, language),
        };
        List<string> datasetLanguages = Distinct(dataset.GetAllStrings(metadata, Dct("language")));
        // When the dataset declares no languages, a new list copied from fileLanguages is used, so
        // the descriptive and structural records do not share one list instance.
        descriptive.Languages = datasetLanguages is { Count: > 0 } ? datasetLanguages : [.. fileLanguages];
        descriptive.TemporalCoverage = dataset.GetAllIso8601(metadata, Dct("temporal"));
        descriptive.GeographicCoverage = dataset.GetAllLangStrings(metadata, DataDoc("geographicCoverage"));
        descriptive.SpatialExtent = dataset.GetAllGeo(metadata, Dct("spatial"));
        descriptive.Universe = dataset.GetAllLangStrings(metadata, DataDoc("universe"));
        descriptive.Creators = Agents(Dct("creator"));
        descriptive.Contributors = Agents(Dct("contributor"));
        descriptive.Publisher = Agents(Dct("publisher")).FirstOrDefault();
        descriptive.Contact = Agents(Dcat("contactPoint")).FirstOrDefault();
        descriptive.Funders = Agents(Schema("funder"));
        descriptive.GrantNumbers = Distinct(dataset.GetAllStrings(metadata, Ddi("grantNumber")));
        descriptive.Issued = issued.FirstOrDefault();
        descriptive.Modified = dataset.GetAllIso8601(metadata, Dct("modified")).FirstOrDefault();
        descriptive.Created = dataset.GetAllIso8601(metadata, Dct("created")).FirstOrDefault();
        descriptive.CollectionPeriod = collectionPeriods.FirstOrDefault();
        descriptive.PublicationYear = dataset.GetInt32(metadata, DataDoc("publicationYear"));
        descriptive.Identifiers = Distinct(dataset.GetAllStrings(metadata, Dct("identifier")));
        descriptive.AlternateIdentifiers = Distinct(dataset.GetAllStrings(metadata, DataDoc("alternateIdentifier")));
        descriptive.Version = dataset.GetString(metadata, Dcat("version"));
        descriptive.LandingPage = dataset.GetAllUrls(metadata, Dcat("landingPage")).FirstOrDefault();
        descriptive.SameAs = Distinct(dataset.GetAllUrls(metadata, Schema("sameAs")));
        descriptive.BibliographicCitation = dataset.GetAllLangStrings(metadata, Dct("bibliographicCitation"));
        descriptive.Citation = dataset.GetAllLangStrings(metadata, Schema("citation"));
        descriptive.ConformsTo = Distinct(dataset.GetAllUrls(metadata, Dct("conformsTo")));
        // A license given as a URL is preferred; a plain string value is used only when no URL is
        // present.
        descriptive.License = dataset.GetAllUrls(metadata, Dct("license")).FirstOrDefault() ?? dataset.GetString(metadata, Dct("license"));
        descriptive.RightsHolders = Agents(Dct("rightsHolder"));
        descriptive.AccessRights = BuildTerm(dataset.GetConcept(metadata, Dct("accessRights")), context.Vocabularies, language);
        descriptive.Rights = dataset.GetAllLangStrings(metadata, Dct("rights"));
        descriptive.IsAccessibleForFree = dataset.GetBool(metadata, Schema("isAccessibleForFree"));
        descriptive.ConditionsOfAccess = dataset.GetAllLangStrings(metadata, Schema("conditionsOfAccess"));
        descriptive.RelatedResources = Distinct(dataset.GetAllStrings(metadata, Dct("relation")));
        // Build later appends hasPart relations to this list, so it must stay a mutable list owned
        // by this record.
        descriptive.TypedRelations = BuildTypedRelations(dataset, metadata);
        // Series references are resolved through the context; ids with no matching entity are
        // skipped rather than yielding empty series.
        descriptive.Series = dataset.GetAllEntityReferences(metadata, Dcat("inSeries"))
            .Select(context.GetEntityById)
            .Where(series => series != null)
            .Select(series => BuildSeries(series!, metadata))
            .ToList();
        descriptive.Formats = Distinct(dataset.GetAllStrings(metadata, Dct("format")));
        descriptive.Extent = dataset.GetAllLangStrings(metadata, Dct("extent"));
        descriptive.MeasurementTechnique = dataset.GetAllLangStrings(metadata, Schema("measurementTechnique"));
        descriptive.Provenance = dataset.GetAllLangStrings(metadata, Dct("provenance"));
        descriptive.Frequency = BuildTerm(dataset.GetConcept(metadata, Dct("accrualPeriodicity")), context.Vocabularies, language);
        // The health record is always created, even when every health property is absent, so
        // consumers get empty collections and nulls rather than a missing object.
        descriptive.Health = new HealthRecord
        {
            ApplicableLegislation = Distinct(dataset.GetAllUrls(metadata, "http://data.europa.eu/r5r/applicableLegislation")),
            HealthCategories = BuildTerms(dataset.GetAllConcepts(metadata, "http://healthdataportal.eu/ns/health#healthCategory"), context.Vocabularies, language),
            HealthThemes = BuildTerms(dataset.GetAllConcepts(metadata, "http://healthdataportal.eu/ns/health#healthTheme"), context.Vocabularies, language),
            AccessBody = Agents("http://healthdataportal.eu/ns/health#hdab").FirstOrDefault(),
            Custodian = Agents("http://data.europa.eu/930/custodian").FirstOrDefault(),
            PersonalData = BuildTerms(dataset.GetAllConcepts(metadata, "https://w3id.org/dpv#hasPersonalData"), context.Vocabularies, language),
            Purpose = dataset.GetAllLangStrings(metadata, "https://w3id.org/dpv#hasPurpose"),
            LegalBasis = dataset.GetAllLangStrings(metadata, "https://w3id.org/dpv#hasLegalBasis"),
            MinTypicalAge = dataset.GetInt32(metadata, "http://healthdataportal.eu/ns/health#minTypicalAge"),
            MaxTypicalAge = dataset.GetInt32(metadata, "http://healthdataportal.eu/ns/health#maxTypicalAge"),
            UniqueIndividuals = dataset.GetInt64(metadata, "http://healthdataportal.eu/ns/health#numberOfUniqueIndividuals"),
            RetentionPeriod = dataset.GetAllIso8601(metadata, "http://healthdataportal.eu/ns/health#retentionPeriod").FirstOrDefault(),
            CodingSystems = BuildTerms(dataset.GetAllConcepts(metadata, "http://healthdataportal.eu/ns/health#hasCodingSystem"), context.Vocabularies, language),
            CodeValues = Distinct(dataset.GetAllStrings(metadata, "http://healthdataportal.eu/ns/health#hasCodeValues")),
            QualityCertificates = Distinct(dataset.GetAllUrls(metadata, "http://www.w3.org/ns/dqv#hasQualityAnnotation")),
            Samples = Distinct(dataset.GetAllUrls(metadata, "http://www.w3.org/ns/adms#sample")),
            Analytics = Distinct(dataset.GetAllUrls(metadata, "http://healthdataportal.eu/ns/health#analytics")),
            Documentation = Distinct(dataset.GetAllUrls(metadata, "http://xmlns.com/foaf/0.1/page")),
            TemporalResolution = dataset.GetString(metadata, "http://www.w3.org/ns/dcat#temporalResolution").NullIfEmpty(),
        };
        return descriptive;
    }

    /// <summary>
    /// For each relation property, string and URL values are combined, trimmed and deduplicated
    /// within that property only. The same identifier under two properties yields two relations.
    /// </summary>
    private static List<TypedRelation> BuildTypedRelations(EntityResponse dataset, MetadataContext metadata)
    {
        List<TypedRelation> relations = [];
        foreach (string property in TypedRelationProperties)
        {
            foreach (string value in Distinct(dataset.GetAllStrings(metadata, property).Concat(dataset.GetAllUrls(metadata, property))))
                relations.Add(new TypedRelation(value, property));
        }
        return relations;
    }

    /// <summary>
    /// Only title, description, the first landing page URL and the first non-blank identifier are
    /// taken. That identifier is passed as doi without checking its form.
    /// </summary>
    private static SeriesRecord BuildSeries(EntityResponse series, MetadataContext metadata)
    {
        string Dct(string name) => "http://purl.org/dc/terms/" + name;
        string? landingPage = series.GetAllUrls(metadata, "http://www.w3.org/ns/dcat#landingPage").FirstOrDefault();
        string? doi = Distinct(series.GetAllStrings(metadata, Dct("identifier"))).FirstOrDefault();
        return new SeriesRecord(series.Id, series.GetAllLangStrings(metadata, Dct("title")), series.GetAllLangStrings(metadata, Dct("description")), landingPage, doi);
    }

    /// <summary>
    /// The value's own labels are copied first, then the vocabulary concept fills only the
    /// languages still missing, so explicit labels win. Uri and Notation likewise prefer the value
    /// over the concept, and the scheme title prefers the value's own title.
    /// </summary>
    internal static TermRecord? BuildTerm(ConceptValue? value, VocabularyRegistry vocabularies, string language)
    {
        // Null or empty concepts return null, which BuildTerms skips and single-valued fields
        // store as null.
        if (value is null || value.IsEmpty)
            return null;
        ConceptScheme? scheme = vocabularies.Get(value.SchemeUri);
        Concept? concept = scheme?.Find(value.Uri, value.Notation);
        // A new dictionary is built so that adding concept labels does not change the
        // ConceptValue's own label map.
        Dictionary<string, string> labels = new(value.Label ?? []);
        if (concept is not null)
            foreach (KeyValuePair<string, string> entry in concept.Label)
                labels.TryAdd(entry.Key, entry.Value);
        string label = value.Label is { Count: > 0 } ? value.Text(language) : concept?.DisplayLabel(language) ?? value.Text(language);
        // An exact match for the requested language in the merged labels overrides the fallback
        // choice. For example, value labels {en:"Survey"}, concept labels {en:"Survey data",
        // de:"Umfrage"} and language "de" give labels {en:"Survey", de:"Umfrage"} and label
        // "Umfrage".
        if (labels.TryGetValue(language, out string? matchingLabel) && !string.IsNullOrWhiteSpace(matchingLabel))
            label = matchingLabel;
        return new TermRecord
        {
            Label = label,
            Labels = labels,
            Uri = value.Uri ?? concept?.Uri,
            Notation = value.Notation ?? concept?.Notation,
            SchemeUri = value.SchemeUri,
            SchemeVersionUri = scheme?.VersionUri,
            SchemeTitle = value.SchemeTitle ?? scheme?.DisplayTitle(language),
            SchemeNotation = scheme?.Notation,
            SchemeVersion = scheme?.Version,
            SchemeUrn = scheme?.Urn,
            SchemePublisher = scheme?.Publisher,
        };
    }

    /// <summary>
    /// Builds terms in input order and keeps only the first term for each combination of label, URI
    /// and scheme URI; concepts that produce no term are skipped.
    /// </summary>
    internal static List<TermRecord> BuildTerms(IEnumerable<ConceptValue> values, VocabularyRegistry vocabularies, string language)
    {
        List<TermRecord> terms = [];
        foreach (ConceptValue value in values)
        {
            TermRecord? term = BuildTerm(value, vocabularies, language);
            if (term is not null && !terms.Any(existing => existing.Label == term.Label && existing.Uri == term.Uri && existing.SchemeUri == term.SchemeUri))
                terms.Add(term);
        }
        return terms;
    }

    /// <summary>
    /// Returns null when the id has no entity in the context. Otherwise it maps the entity to a
    /// person record when IsPerson holds, or to an organisation record when it does not.
    /// </summary>
    internal static AgentRecord? BuildAgent(DataFrameContext context, Guid id, string language)
    {
        EntityResponse? entity = context.GetEntityById(id);
        if (entity is null)
            return null;
        MetadataContext metadata = context.MetadataContext;
        if (entity.IsPerson())
        {
            string? name = entity.GetPersonName(metadata);
            string given = entity.GetGivenName(metadata);
            string family = entity.GetFamilyName(metadata);
            // A stored full name wins; otherwise given and family names are joined and trimmed.
            // For example, given "Ada" with an empty family name gives "Ada", and both empty give
            // "".
            string resolvedName = !string.IsNullOrWhiteSpace(name) ? name : (given + " " + family).Trim();
            return new AgentRecord
            {
                Id = entity.Id,
                IsPerson = true,
                Name = resolvedName,
                GivenName = given,
                FamilyName = family,
                HonorificPrefix = entity.GetHonorificPrefix(metadata),
                Email = entity.GetEmail(metadata),
                Orcid = entity.GetOrcid(metadata),
            };
        }
        // A null organisation name becomes an empty map, so SelectLanguage runs on an empty map
        // and Name falls back to an empty string.
        Dictionary<string, string> orgName = entity.GetOrgName(metadata) ?? [];
        return new AgentRecord
        {
            Id = entity.Id,
            IsPerson = false,
            Name = orgName.SelectLanguage(language) ?? string.Empty,
            MultilingualName = orgName,
            Ror = entity.GetRorId(metadata),
            Url = entity.GetOrgUrl(metadata),
            Email = entity.GetString(metadata, "https://schema.org/email").NullIfEmpty(),
            ContactPage = entity.GetUrl(metadata, "http://data.europa.eu/m8g/contactPage").NullIfEmpty(),
            Telephone = entity.GetString(metadata, "https://schema.org/telephone").NullIfEmpty(),
            Type = BuildTerm(entity.GetConcept(metadata, "http://purl.org/dc/terms/type"), context.Vocabularies, language),
            Description = entity.GetAllLangStrings(metadata, "http://purl.org/dc/terms/description"),
        };
    }

    /// <summary>
    /// Builds the file-level record for one frame context: code lists from its value label sets,
    /// variables from its columns, and file details from a distribution entity.
    /// </summary>
    private static StructuralRecord BuildStructural(DataFrameContext context, List<string> languages)
    {
        MetadataContext metadata = context.MetadataContext;
        EntityResponse frame = context.Frame;
        // Each value label set becomes a code list. A code is marked missing when its notation
        // appears in the set's missing-value notations.
        List<CodeListRecord> codeLists = context.ValueLabels.Select(@set =>
        {
            IReadOnlySet<string> missingNotations = @set.GetMissingValueLabelNotations(metadata);
            return new CodeListRecord
            {
                Id = @set.Id,
                Name = @set.GetName(metadata),
                Label = @set.GetLabel(metadata) ?? [],
                NotationType = @set.GetDataTypeProperty(metadata, "https://datadocumentation.org/ns/datadoc#notationType").GetValueOrDefault(),
                Codes = @set.GetValueLabelTranslations(metadata)
                    .Select(pair => new CodeRecord(pair.Key, new Dictionary<string, string>(pair.Value)) { IsMissing = missingNotations.Contains(pair.Key), })
                    .ToList(),
            };
        }).ToList();
        List<VariableRecord> variables = [];
        List<VariableRecord> missingReasonColumns = [];
        // Columns flagged as holding missing values go to MissingReasonColumns; every other column
        // goes to Variables.
        foreach (EntityResponse column in context.Columns)
        {
            // Only the first linked missing-values column name is used. Its value label set id
            // becomes MissingValuesCodeListId, which is null when there is no name or no column
            // with that name.
            string? missingValuesColumnName = column.GetMissingValuesColumnNames(metadata)?.FirstOrDefault();
            Guid? missingValuesLabelsetId = missingValuesColumnName != null ? context.GetColumnByName(missingValuesColumnName)?.GetValueLabelsIdentifier(metadata) : null;
            (column.GetIsFlaggedMissingValues(metadata) ? missingReasonColumns : variables).Add(new VariableRecord
            {
                Id = column.Id,
                Name = column.GetName(metadata),
                Index = column.GetIndex(metadata),
                Label = column.GetLabel(metadata) ?? [],
                Description = column.GetDescription(metadata) ?? [],
                DataType = column.GetDataType(metadata),
                Nullable = column.GetBool(metadata, "https://datadocumentation.org/ns/datadoc#nullable"),
                LevelOfMeasurement = column.GetLevelOfMeasurement(metadata),
                Role = column.GetVariableRole(metadata),
                GeographicRole = column.GetGeographicRole(metadata),
                Unit = column.GetString(metadata, "http://rdf-vocabulary.ddialliance.org/lifecycle#measurementUnit").NullIfEmpty(),
                Concept = column.GetAllLangStrings(metadata, "https://datadocumentation.org/ns/datadoc#concept"),
                CodeListId = column.GetValueLabelsIdentifier(metadata),
                MissingValuesCodeListId = missingValuesLabelsetId,
                Statistics = column.GetSummaryStatistics(metadata),
            });
        }
        // An explicit distribution on the context wins. Otherwise, when there is a data file, the
        // first distribution entity that the entity map yields is used. With neither, the file
        // name, type and size stay null.
        EntityResponse? distribution = context.Distribution ?? (context.HasDataFile ? context.EntitiesById.Values.FirstOrDefault(entity => entity.IsDistribution()) : null);
        // Variables and missing-reason columns are sorted by Index. OrderBy is stable, so columns
        // with equal indexes keep their original column order.
        return new StructuralRecord
        {
            FrameId = frame.Id,
            FrameLabel = frame.GetLabel(metadata) ?? [],
            FrameDescription = frame.GetDescription(metadata) ?? [],
            RecordCount = frame.GetRecordCount(metadata),
            Languages = languages,
            FileName = distribution?.GetFileName(metadata),
            FileType = distribution?.GetString(metadata, "https://datadocumentation.org/ns/datadoc#fileType"),
            FileSize = distribution?.GetInt64(metadata, "https://datadocumentation.org/ns/datadoc#fileSize"),
            Variables = variables.OrderBy(variable => variable.Index).ToList(),
            MissingReasonColumns = missingReasonColumns.OrderBy(column => column.Index).ToList(),
            CodeLists = codeLists,
        };
    }

    /// <summary>
    /// Trims each value, drops empty results and removes exact ordinal duplicates, keeping first
    /// occurrences in order. For example, [" a", "a", "A", ""] becomes ["a", "A"].
    /// </summary>
    private static List<string> Distinct(IEnumerable<string> values)
        => values.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.Ordinal).ToList();
}
