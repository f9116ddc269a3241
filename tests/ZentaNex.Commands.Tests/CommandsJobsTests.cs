using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Commands;
using ZentaNex.Commands.DataDictionary;
using ZentaNex.Commands.Export;

namespace ZentaNex.Commands.Tests;

/// <summary>
/// The jobs of ZentaNex.Commands on a small survey imported from CSV the way the program opens a
/// file: metadata documents, CSVW, data dictionaries, packages, column statistics and import sessions.
/// </summary>
public sealed class CommandsJobsTests : IDisposable
{
    private const string Title = "Household Survey 2024";
    private const string SexLabel = "Sex of respondent";
    private readonly string folder = Directory.CreateTempSubdirectory("zentanex-commands-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string PathOf(string name) => Path.Combine(folder, name);

    private sealed record Survey(string Parquet, DataFrameEntity Frame, DataFrameContext Context);

    /// <summary>
    /// Imports a CSV through ConvertDatasetCommand into Parquet, titles it and labels a variable,
    /// and builds the context the program hands to the exports (as 009's DataFrameEntityConverter does).
    /// </summary>
    private async Task<Survey> SurveyAsync()
    {
        string csv = PathOf("survey.csv");
        File.WriteAllText(csv, "id,sex,age\n1,1,34\n2,2,51\n3,1,29\n4,2,62\n");
        string parquet = PathOf("survey.parquet");
        DatasetEntity dataset;
        using (IDatasetImportSession session = ConvertDatasetCommand.CreateImportSession(csv, "en"))
        {
            DatasetImportInspection inspection = await session.InspectAsync();
            dataset = await session.WriteParquetAsync(inspection.Frames[0], new ParquetOutputOptions(parquet));
        }

        dataset.Label = new() { ["en"] = Title };
        DataFrameEntity frame = dataset.DataFrames[0];
        frame.Columns.Single(column => column.Name == "sex").Label = new() { ["en"] = SexLabel };

        var metadata = new MetadataContext();
        metadata.LoadEmbedded();
        DateTime now = DateTime.UtcNow;
        Dictionary<Guid, EntityResponse> responses = MetadataDocumentSerializer.CollectEntities(dataset).ToDictionary(
            entity => entity.Uuid,
            entity => new EntityResponse
            {
                Id = entity.Uuid,
                ShapeUri = MetadataShapeUris.GetShapeUri(entity),
                CreatedAt = now,
                UpdatedAt = now,
                Version = 1,
                Properties = entity.Properties.Select(property => new EntityProperty
                {
                    CreatedAt = now, UpdatedAt = now, Etag = string.Empty, UserEditable = true,
                    Value = MetapropertySerialization.Clone(property)
                }).ToList()
            });
        var context = new DataFrameContext(responses[frame.Uuid], frame.Columns.Select(column => responses[column.Uuid]).ToList(),
            frame.ValueLabels.Select(set => responses[set.Uuid]).ToList(), metadata)
        {
            Dataset = responses[dataset.Uuid],
            EntitiesById = responses
        };
        return new Survey(parquet, frame, context);
    }

    public static TheoryData<string, bool> Formats => new()
    {
        { "ddi-lifecycle", true }, { "ddi-codebook", true }, { "schema.org", true }, { "croissant", true }, { "cdif", true },
        { "frictionless", true }, { "datacite-xml", false }, { "datacite-json", false }, { "dcat-ap", false },
        { "dcat-us", false }, { "healthdcat-ap", false }, { "oai-dc", false }, { "premis", false }, { "premis-mets", false },
        { "premis-rdf", false },
    };

    private static MetadataExportOptions OptionsFor(string format) => format switch
    {
        "ddi-lifecycle" => new DdiExportOptions(string.Empty, DdiVersion.Ddi33, "int.example"),
        "ddi-codebook" => new DdiExportOptions(string.Empty, DdiVersion.Ddi25, "int.example"),
        "schema.org" => new JsonLdExportOptions(string.Empty, JsonLdFlavor.SchemaOrg),
        "croissant" => new JsonLdExportOptions(string.Empty, JsonLdFlavor.Croissant),
        "cdif" => new JsonLdExportOptions(string.Empty, JsonLdFlavor.Cdif),
        "frictionless" => new FrictionlessExportOptions(string.Empty) { DataPath = "survey.parquet" },
        "datacite-xml" => new DataCiteExportOptions(string.Empty, DataCiteFormat.Xml),
        "datacite-json" => new DataCiteExportOptions(string.Empty, DataCiteFormat.Json),
        "dcat-ap" => new DcatExportOptions(string.Empty, DcatProfile.DcatAp, RdfFormat.JsonLd),
        "dcat-us" => new DcatExportOptions(string.Empty, DcatProfile.DcatUs, RdfFormat.JsonLd),
        "healthdcat-ap" => new DcatExportOptions(string.Empty, DcatProfile.HealthDcatAp, RdfFormat.Turtle),
        "oai-dc" => new OaiDcExportOptions(string.Empty),
        "premis" => new PremisExportOptions(string.Empty, PremisSerialization.Xml),
        "premis-mets" => new PremisExportOptions(string.Empty, PremisSerialization.Mets),
        _ => new PremisExportOptions(string.Empty, PremisSerialization.Turtle),
    };

    [Theory]
    [MemberData(nameof(Formats))]
    public async Task EachMetadataFormatCarriesTheDatasetAndNamesWhatIsMissing(string format, bool listsVariables)
    {
        Survey survey = await SurveyAsync();
        MetadataExportOptions options = OptionsFor(format);
        options.Language = "en";
        if (options is StandardMetadataExportOptions standard) standard.DataFilePath = survey.Parquet;

        ExportDocument document = MetadataExporters.Create(options, survey.Context, new ExportFileFactsCache()).Build();

        // PREMIS XML holds no descriptive metadata: the dataset stands there by its identifier.
        Assert.Contains(format == "premis" ? survey.Context.Dataset!.Id.ToString("D") : Title, document.Text);
        if (listsVariables)
        {
            Assert.Contains("age", document.Text);
            Assert.Contains(SexLabel, document.Text);
        }
        // Nothing names a licence, a creator or a publisher, so every format reports something missing.
        Assert.Contains(document.Issues, issue => issue.Level is ExportIssueLevel.Required or ExportIssueLevel.Recommended);
        switch (document.Extension)
        {
            case "xml": XDocument.Parse(document.Text); break;
            case "json": Assert.NotNull(JsonNode.Parse(document.Text)); break;
            default: Assert.Equal("turtle", document.Extension); break;
        }

        // What the dialog writes is the text of the preview, and the file holds it byte for byte.
        string target = PathOf("metadata." + document.Extension);
        DatasetExportFile written = Assert.Single(new ExportDocument(document.ToPreview().Text, document.Extension, document.Issues).WriteTo(target));
        Assert.Equal(document.Text, File.ReadAllText(target));
        Assert.Equal(new FileInfo(target).Length, written.Length);
    }

    [Fact]
    public async Task CsvwDescribesTheCsvThatWasWritten()
    {
        Survey survey = await SurveyAsync();
        var settings = new DatasetExportSettings { Target = DatasetExportTarget.Csv, Overwrite = true };
        using SasquatchExportSession session = await SasquatchExportSession.PrepareAsync(survey.Parquet, survey.Frame, settings, null, CancellationToken.None);
        await session.WriteAsync(PathOf("survey out.csv"), true, null, CancellationToken.None);

        ExportDocument document = new CsvwExporter(new CsvwExportRequest("survey out.csv", session.CsvLayout!, "en"), survey.Context).Build();

        JsonNode table = JsonNode.Parse(document.Text)!;
        Assert.Equal("survey%20out.csv", (string?)table["url"]);
        JsonArray columns = table["tableSchema"]!["columns"]!.AsArray();
        Assert.Equal(["id", "sex", "age"], columns.Select(column => (string?)column!["name"]).Where(name => name is not null));
        Assert.Contains(SexLabel, document.Text);
    }

    [Fact]
    public void HealthDcatDeclaresADateTimeVariableAsADateTimeAndATimeSpanAsADuration() =>
        Assert.Equal(["dateTime", "duration"], new[] { DataType.DateTime, DataType.TimeSpan }.Select(type => CsvwDatatypes.For(type)));

    [Fact]
    public async Task DataDictionaryIsWrittenAsExcelAndAsCsv()
    {
        Survey survey = await SurveyAsync();
        var exporter = new ExportDataDictionaryAsTabular();

        DatasetExportFile workbook = Assert.Single(await exporter.ExportDataDictionaryAsync(survey.Context,
            new MetadataExportOptions(PathOf("dictionary.xlsx")) { Language = "en" }, TabularFormat.Excel));
        using (SpreadsheetDocument excel = SpreadsheetDocument.Open(workbook.FileName, false))
        {
            var sheets = excel.WorkbookPart!.Workbook.Sheets!.Elements<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Select(sheet => sheet.Name?.Value).ToList();
            Assert.Equal(2, sheets.Count);
            string cells = string.Join("|", excel.WorkbookPart.WorksheetParts.Select(part => part.Worksheet.InnerText)
                .Concat(excel.WorkbookPart.SharedStringTablePart?.SharedStringTable.InnerText is { } shared ? [shared] : []));
            Assert.Contains("age", cells);
            Assert.Contains(SexLabel, cells);
        }

        IReadOnlyList<DatasetExportFile> csv = await exporter.ExportDataDictionaryAsync(survey.Context,
            new MetadataExportOptions(PathOf("dictionary.csv")) { Language = "en" }, TabularFormat.Csv);
        string variables = File.ReadAllText(Assert.Single(csv, file => file.FileName.EndsWith("_variables.csv")).FileName);
        Assert.StartsWith("ID,Language,Name,Label,Type", variables);
        Assert.Contains(",en,sex," + SexLabel + ",", variables);
        Assert.Equal(2, csv.Count);
        Assert.Equal(csv.Select(file => file.FileName), DataDictionarySummary.Describe(survey.Context,
            DataDictionaryFormat.Csv, PathOf("dictionary.csv"), null, false, false).Files);
        Assert.Equal([workbook.FileName], DataDictionarySummary.Describe(survey.Context,
            DataDictionaryFormat.Excel, PathOf("dictionary.xlsx"), null, false, false).Files);
    }

    [Theory]
    [InlineData(PackageContainer.Folder, true)]
    [InlineData(PackageContainer.BagIt, false)]
    public async Task PackageHoldsTheDataItsMetadataAndItsChecksums(PackageContainer container, bool zip)
    {
        Survey survey = await SurveyAsync();
        var options = new PackageOptions
        {
            Container = container,
            Zip = zip,
            Parts = [PackagePart.ParquetData, PackagePart.CsvData, PackagePart.Csvw, PackagePart.CsvDictionary, PackagePart.DdiCodebook,
                PackagePart.SchemaOrg, PackagePart.Readme, PackagePart.Premis, PackagePart.RoCrate],
        };
        var dataSettings = new Dictionary<PackagePart, DatasetExportSettings>();
        PackagePlan plan = PackageLayout.Plan(options, "survey-package", "survey", dataSettings, false);
        using var session = new PackageSession(survey.Context, survey.Frame, survey.Parquet,
            new PdfExportOptions(string.Empty, PaperSize.A4), new ConcurrentDictionary<string, SummaryStatistics>(),
            new ExportFileFactsCache(), () => false);

        PackageResult result = await session.BuildAsync(plan, options, dataSettings, "en", PathOf("survey-package"), null, CancellationToken.None);

        Assert.Empty(result.LeftOut);
        string payload = container == PackageContainer.BagIt ? PathOf("survey-package/data") : PathOf("survey-package");
        foreach (PackageEntry entry in plan.Files)
            Assert.True(File.Exists(Path.Combine(PathOf("survey-package"), entry.RelativePath)), entry.RelativePath);
        Assert.Contains(Title, File.ReadAllText(Path.Combine(payload, PackageLayout.ReadmeFileName)));

        // The RO-Crate lists every payload file but itself with the SHA-256 of what is on disk.
        JsonArray graph = JsonNode.Parse(File.ReadAllText(Path.Combine(payload, PackageLayout.RoCrateFileName)))!["@graph"]!.AsArray();
        JsonNode parquet = graph.Single(node => (string?)node!["@id"] == "data/survey.parquet")!;
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(payload, "data/survey.parquet")))), (string?)parquet["sha256"]);

        if (zip)
        {
            using ZipArchive archive = ZipFile.OpenRead(Assert.IsType<DatasetExportFile>(result.ZipFile).FileName);
            Assert.Contains(archive.Entries, entry => entry.FullName.Replace('\\', '/') == "survey-package/data/survey.csv");
        }
        else
        {
            Assert.Null(result.ZipFile);
            string root = PathOf("survey-package");
            Assert.Equal("BagIt-Version: 1.0\nTag-File-Character-Encoding: UTF-8\n", File.ReadAllText(Path.Combine(root, "bagit.txt")));
            string[] manifest = File.ReadAllLines(Path.Combine(root, "manifest-sha512.txt"));
            Assert.Equal(Directory.GetFiles(payload, "*", SearchOption.AllDirectories).Length, manifest.Length);
            foreach (string line in manifest)
            {
                string[] parts = line.Split("  ", 2);
                Assert.Equal(Convert.ToHexStringLower(SHA512.HashData(File.ReadAllBytes(Path.Combine(root, parts[1])))), parts[0]);
            }
            Assert.True(File.Exists(Path.Combine(root, "tagmanifest-sha512.txt")));
        }
    }

    [Fact]
    public async Task APackageFolderGivenWithATrailingSeparatorIsWrittenAndZippedBesideIt()
    {
        Survey survey = await SurveyAsync();
        var options = new PackageOptions { Container = PackageContainer.Folder, Zip = true, Parts = [PackagePart.CsvData, PackagePart.Readme] };
        var dataSettings = new Dictionary<PackagePart, DatasetExportSettings>();
        PackagePlan plan = PackageLayout.Plan(options, "survey-package", "survey", dataSettings, false);
        using var session = new PackageSession(survey.Context, survey.Frame, survey.Parquet,
            new PdfExportOptions(string.Empty, PaperSize.A4), new ConcurrentDictionary<string, SummaryStatistics>(),
            new ExportFileFactsCache(), () => false);

        PackageResult result = await session.BuildAsync(plan, options, dataSettings, "en",
            PathOf("survey-package") + Path.DirectorySeparatorChar, null, CancellationToken.None);

        Assert.True(File.Exists(PathOf("survey-package/data/survey.csv")));
        Assert.Equal(folder, Path.GetDirectoryName(Assert.IsType<DatasetExportFile>(result.ZipFile).FileName));
    }

    [Fact]
    public async Task StatisticsAreComputedForTheColumnsOfAParquetFile()
    {
        Survey survey = await SurveyAsync();
        var statistics = new ConcurrentDictionary<string, SummaryStatistics>();
        var computer = new StatisticsComputer(survey.Parquet, survey.Frame.Columns, statistics, (_, _, _, _, _) => Task.CompletedTask);

        StatisticsComputationResult result = await computer.Compute();

        Assert.Empty(result.Failures);
        SummaryStatistics age = statistics["age"];
        Assert.Equal(29, age.Minimum);
        Assert.Equal(62, age.Maximum);
        Assert.Equal(44, age.Mean!.Value, 6);
        Assert.Equal(4, age.ValidCount);
    }

    [Fact]
    public async Task StatisticsCoverTheNarrowIntegersOfAnSpssFile()
    {
        Survey survey = await SurveyAsync();
        string sav = PathOf("survey.sav");
        using (SasquatchExportSession export = await SasquatchExportSession.PrepareAsync(survey.Parquet, survey.Frame,
                   new DatasetExportSettings { Target = DatasetExportTarget.Sav }))
            await export.WriteAsync(sav);
        string parquet = PathOf("read.parquet");
        DataFrameEntity frame;
        using (IDatasetImportSession session = ConvertDatasetCommand.CreateImportSession(sav, "en")!)
        {
            DatasetImportInspection inspection = await session.InspectAsync();
            frame = (await session.WriteParquetAsync(inspection.Frames[0], new ParquetOutputOptions(parquet))).DataFrames[0];
        }
        var statistics = new ConcurrentDictionary<string, SummaryStatistics>();

        await new StatisticsComputer(parquet, frame.Columns, statistics, (_, _, _, _, _) => Task.CompletedTask).Compute();

        Assert.Equal(DataType.Int8, frame.Columns.Single(column => column.Name == "age").DataType);
        Assert.Equal(62, statistics["age"].Maximum);
        Assert.Equal(44, statistics["age"].Mean!.Value, 6);
    }

    [Fact]
    public async Task StataMissingCodesOfADoubleAreCountedUnderTheirLabelsNotation()
    {
        // age holds .a (one above Stata's largest double), labelled "Refused".
        string dta = PathOf("miss.dta"), parquet = PathOf("miss.parquet");
        double refused = BitConverter.UInt64BitsToDouble(0x7fe0_0100_0000_0000);
        var age = Renbetra.Sasquatch.DataFrameColumnDescription.Create(0, "age", Apache.Arrow.Types.DoubleType.Default);
        await Renbetra.Sasquatch.StataWriter.WriteAsync(dta, Renbetra.Sasquatch.DataFrameDescription.Create("M", null, 2, [age]),
            new Apache.Arrow.RecordBatch.Builder().Append("age", false, column => column.Double(values => values.AppendRange([34, refused]))).Build(),
            new Renbetra.Sasquatch.StataWriterOptions { InputMode = Renbetra.Sasquatch.StataInputMode.Raw, Definition = new() { Columns = [new() { ValueLabelName = "why" }],
                ValueLabels = [Renbetra.Sasquatch.StataValueLabelTable.Create("why", [new Renbetra.Sasquatch.StataValueLabel(2_147_483_622, "Refused")])] } });
        DataFrameEntity frame;
        using (IDatasetImportSession session = ConvertDatasetCommand.CreateImportSession(dta, "en")!)
        {
            DatasetImportInspection inspection = await session.InspectAsync();
            frame = (await session.WriteParquetAsync(inspection.Frames[0], new ParquetOutputOptions(parquet))).DataFrames[0];
        }
        var statistics = new ConcurrentDictionary<string, SummaryStatistics>();

        await new StatisticsComputer(parquet, frame.Columns, statistics, (_, _, _, _, _) => Task.CompletedTask).Compute();

        string notation = frame.ValueLabels.SelectMany(set => set.Values).Single().Notation!;
        Assert.Equal(notation, Assert.Single(statistics["age"].InvalidCategoryStatistics!).Notation);
    }

    [Theory]
    [InlineData("survey.csv", typeof(CsvDatasetImporter))]
    [InlineData("survey.tsv", typeof(CsvDatasetImporter))]
    [InlineData("survey.parquet", typeof(ParquetDatasetImporter))]
    [InlineData("survey.sav", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.dta", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.sas7bdat", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.xpt", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.rds", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.wk1", typeof(SasquatchDatasetImporter))]
    [InlineData("survey.pdf", null)]
    public void AnImportSessionIsMadeForEachSourceKind(string fileName, Type? importer)
    {
        using IDatasetImportSession? session = ConvertDatasetCommand.CreateImportSession(PathOf(fileName), "fr");

        Assert.Equal(importer, session?.GetType());
        if (session is not null)
        {
            Assert.Equal(PathOf(fileName), session.Options.SourceFileName);
            Assert.Equal("fr", session.Options.DefaultSourceLanguage);
        }
    }

    [Fact]
    public void FeatherOpensOnTheDesktopOnlyAndASasCatalogComesAlong()
    {
        Assert.Null(ConvertDatasetCommand.CreateImportSession(PathOf("survey.feather"), "en"));
        using (IDatasetImportSession? desktop = ConvertDatasetCommand.CreateDesktopImportSession(PathOf("survey.feather"), "en"))
            Assert.IsType<SasquatchDatasetImporter>(desktop);

        var sas = new SasImportOptions(PathOf("survey.sas7bdat")) { SourceCatalogFileName = PathOf("formats.sas7bcat") };
        using IDatasetImportSession session = ConvertDatasetCommand.CreateImportSession(sas);
        Assert.Contains(PathOf("formats.sas7bcat"), Assert.IsType<SasquatchImportOptions>(session.Options).CompanionFiles);
    }
}
