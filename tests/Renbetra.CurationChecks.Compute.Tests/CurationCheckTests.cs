using DuckDB.NET.Data;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.CurationChecks.Compute.Tests;

/// <summary>
/// A small study, as metadata entities plus a Parquet file written by DuckDB: one version holds a
/// fault for each of the 14 checks, the other none.
/// </summary>
public sealed class Study : IDisposable
{
    private const string Uri = "https://datadocumentation.org/ns/datadoc#";
    private readonly string parquetPath;

    public Study(bool faulty)
    {
        parquetPath = Path.Combine(Path.GetTempPath(), "curation-" + Guid.NewGuid().ToString("N") + ".parquet");
        using var connection = new DuckDBConnection("Data Source=:memory:");
        connection.Open();
        using var command = connection.CreateCommand();
        // Twelve rows, so that no column with a label set or a repeated value looks like a key, and
        // a column needs more than ten distinct values not to look categorical.
        var columns = faulty
            ? """
              i + 1 AS id, CASE WHEN i = 0 THEN NULL ELSE 1 + i % 3 END AS sex, NULL::INTEGER AS sex_m,
              ['North', 'South', 'East'][i % 3 + 1] AS region, CAST(i * 10 AS VARCHAR) AS code,
              NULL::VARCHAR AS empty, 1 + i % 2 AS q1, 1 + i % 2 AS q2, 1 + i % 2 AS q3
              """
            : """
              i + 1 AS id, CASE WHEN i = 0 THEN NULL ELSE 1 + i % 2 END AS sex,
              CASE WHEN i = 0 THEN -9 END AS missing, CASE WHEN i > 0 THEN 'note ' || chr(CAST(97 + i AS INTEGER)) END AS comment,
              1 + i % 2 AS q1, 1 + i % 2 AS q2, 1 + i % 2 AS q3
              """;
        command.CommandText = $"COPY (SELECT {columns} FROM range(12) t(i)) TO '{parquetPath}' (FORMAT PARQUET)";
        command.ExecuteNonQuery();

        var agreement = faulty
            ? Set("Agreement", ("1", "1 = Agree"), ("2", "Disagree"))
            : Set("Agreement", ("1", "Agree"), ("2", "Disagree"));
        var gender = faulty
            ? Set("Gender", ("1", "Male"), ("2", "Female"), ("9", ""))
            : Set("Gender", ("1", "Male"), ("2", "Female"));
        var refusals = Set("Refusals", ("-9", "Refused"));
        ValueLabels = [agreement, gender, refusals];
        Columns = faulty
            ?
            [
                Column("id", 0, DataType.Int32, "ID - Respondent identifier"),
                Column("sex", 1, DataType.Int32, "Sex", gender, missingColumn: "sex_m"),
                Column("sex_m", 2, DataType.Int32, "Sex missing", refusals, flaggedMissing: true),
                Column("region", 3, DataType.String, null),
                Column("code", 4, DataType.String, "Houshold code"),
                Column("empty", 5, DataType.String, "“Notes”"),
                Column("q1", 6, DataType.Int32, "Satisfaction", agreement),
                Column("q2", 8, DataType.Int32, "Satisfaction", agreement),
                Column("q3", 7, DataType.Int32, "Satisfaction", agreement),
            ]
            :
            [
                Column("id", 0, DataType.Int32, "Respondent", role: VariableRole.Identifier),
                Column("sex", 1, DataType.Int32, "Sex of respondent", gender, missingColumn: "missing"),
                Column("missing", 2, DataType.Int32, "Missing codes", refusals, flaggedMissing: true),
                Column("comment", 3, DataType.String, "Open answer"),
                Column("q1", 4, DataType.Int32, "First question", agreement),
                Column("q2", 5, DataType.Int32, "Second question", agreement),
                Column("q3", 6, DataType.Int32, "Third question", agreement),
            ];
    }

    public EntityResponse Frame { get; } = Entity(EntityShapeUris.DataFrameShapeUri);

    public IReadOnlyList<EntityResponse> Columns { get; init; }

    public IReadOnlyList<EntityResponse> ValueLabels { get; }

    /// <summary>Runs a check the way the program's CurationRunner does, with its two requests.</summary>
    public async Task<CurationCheckOutcome> RunAsync(ICurationCheck check, params string[] projectWords)
    {
        var metadataContext = new MetadataContext();
        var dictionary = new HashSet<string>(projectWords, StringComparer.OrdinalIgnoreCase);
        var entityRequest = new EntityCheckRequest([Frame, .. Columns, .. ValueLabels], metadataContext, dictionary, "en");
        var dataRequest = new DataCheckRequest(
            new DataFrameContext(Frame, Columns, ValueLabels, metadataContext), parquetPath, dictionary, "en");
        return check switch
        {
            IEntityCurationCheck entityCheck => await entityCheck.PerformCheckAsync(entityRequest, (_, _) => { }, CancellationToken.None),
            IDataCurationCheck dataCheck => await dataCheck.PerformCheckAsync(dataRequest, (_, _) => { }, CancellationToken.None),
            _ => throw new InvalidOperationException(),
        };
    }

    public void Dispose() => File.Delete(parquetPath);

    private static EntityResponse Column(string name, int index, DataType type, string? label, EntityResponse? valueLabels = null,
        string? missingColumn = null, bool flaggedMissing = false, VariableRole? role = null)
    {
        var column = Entity(EntityShapeUris.DataColumnShapeUri,
            new PropertyString(Uri + "name") { Value = name },
            new PropertyInt32(Uri + "index") { Value = index },
            new PropertyDataType(Uri + "dataType") { Value = type },
            new PropertyBool(Uri + "isFlaggedMissingValues") { Value = flaggedMissing });
        Add(column.Properties, label is null ? null : new PropertyLangStringCollection(Uri + "label") { Values = new() { ["en"] = label } });
        Add(column.Properties, valueLabels is null ? null : new PropertyEntityReference(Uri + "valueLabelsIdentifier") { Value = valueLabels.Id });
        Add(column.Properties, missingColumn is null ? null : new PropertyStringCollection(Uri + "missingValuesColumnNames") { Values = [missingColumn] });
        Add(column.Properties, role is null ? null : new PropertyVariableRole(Uri + "variableRole") { Value = role });
        return column;
    }

    private static EntityResponse Set(string name, params (string Notation, string Label)[] values)
    {
        var items = values.Select(value => new InlineEntity
        {
            ShapeUri = EntityShapeUris.ValueLabelShapeUri,
            Properties =
            [
                new EntityProperty { Etag = "", Value = new PropertyString(Uri + "notation") { Value = value.Notation } },
                new EntityProperty { Etag = "", Value = new PropertyLangStringCollection(Uri + "label") { Values = new() { ["en"] = value.Label } } },
            ],
        }).ToList();
        return Entity(EntityShapeUris.ValueLabelsShapeUri,
            new PropertyString(Uri + "name") { Value = name },
            new PropertyInlineEntityCollection(Uri + "values") { Values = items });
    }

    private static EntityResponse Entity(string shapeUri, params MetapropertyBase[] properties)
    {
        var entity = new EntityResponse { Id = Guid.NewGuid(), ShapeUri = shapeUri, Properties = [] };
        foreach (var property in properties)
        {
            Add(entity.Properties, property);
        }

        return entity;
    }

    private static void Add(List<EntityProperty> properties, MetapropertyBase? property)
    {
        if (property is not null)
        {
            properties.Add(new EntityProperty { Etag = "", Value = property });
        }
    }
}

public sealed class CurationCheckTests
{
    private static readonly ICurationCheck[] Checks =
    [
        new VariableLabelPresence(), new VariableLabelRedundancy(), new UniqueVariableLabels(), new ValueLabelPresence(),
        new ValueLabelRedundancy(), new IncompleteValueLabeling(), new MissingValueDefinition(), new SpellingCheck(),
        new TypographicalCharacterStandards(), new VariableSequenceOrder(), new KeyVariableDetection(),
        new CategoricalVariableDetection(), new NumericDataInTextVariables(), new DataPresence(),
    ];

    [Theory]
    [InlineData(100, "region", "SetVariableLabelFix")]
    [InlineData(101, "id: label", "SetVariableLabelFix")]
    [InlineData(102, "q2: label", "")]
    [InlineData(103, "Gender: value 9", "AddValueLabelFix")]
    [InlineData(104, "Agreement: value 1", "ReplaceFieldTextFix")]
    [InlineData(105, "sex: value 3", "AddValueLabelFix,MarkValueAsMissingFix")]
    [InlineData(106, "sex", "")]
    [InlineData(107, "code: label", "AddToDictionaryFix,ReplaceFieldTextFix,ReplaceWordFix")]
    [InlineData(108, "empty: label", "ReplaceFieldTextFix")]
    [InlineData(109, "q*", "")]
    [InlineData(110, "id", "MarkIdentifierVariableFix")]
    [InlineData(111, "region", "")]
    [InlineData(112, "code", "")]
    [InlineData(113, "empty", "")]
    public async Task CheckFindsItsFaultOffersItsFixesAndStaysQuietOnCleanData(int checkId, string location, string fixTypes)
    {
        var check = Checks.Single(candidate => candidate.Id == checkId);
        using (var faulty = new Study(faulty: true))
        {
            var outcome = await faulty.RunAsync(check);
            var finding = Assert.Single(outcome.Findings, candidate => candidate.Location == location);
            Assert.Equal(checkId, finding.CheckId);
            Assert.Equal(fixTypes, string.Join(",", finding.Fixes.Select(fix => fix.GetType().Name).Distinct().Order()));
            Assert.DoesNotContain(outcome.Findings, candidate => candidate.Location == "Data file");
        }

        using var clean = new Study(faulty: false);
        var cleanOutcome = await clean.RunAsync(check);
        Assert.Empty(cleanOutcome.Findings);
        Assert.True(cleanOutcome.ItemsExamined > 0);
    }

    [Fact]
    public async Task SpellingFlagsAMisspeltLabelAndLearnsAProjectWord()
    {
        using var study = new Study(faulty: true);
        var check = new SpellingCheck();

        var finding = Assert.Single((await study.RunAsync(check)).Findings, candidate => candidate.BodyHighlight == "Houshold");
        var primary = Assert.IsType<ReplaceFieldTextFix>(finding.Fixes.Single(fix => fix.IsPrimary));
        Assert.Equal("Household code", primary.NewText);
        Assert.Equal(CurationFieldKind.VariableLabel, primary.Field.Kind);

        var learned = await study.RunAsync(check, "houshold");
        Assert.DoesNotContain(learned.Findings, candidate => candidate.BodyHighlight == "Houshold");
    }

    [Fact]
    public async Task DataCheckFailsWhenNoVariableCanBeQueried()
    {
        var unknown = new EntityResponse
        {
            Id = Guid.NewGuid(), ShapeUri = EntityShapeUris.DataColumnShapeUri,
            Properties = [new EntityProperty { Etag = "", Value = new PropertyString(PropertyUris.NameUri) { Value = "absent" } }],
        };
        using var study = new Study(faulty: false) { Columns = [unknown] };
        await Assert.ThrowsAsync<InvalidOperationException>(() => study.RunAsync(new DataPresence()));
    }
}
