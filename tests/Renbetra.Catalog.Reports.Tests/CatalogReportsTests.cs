using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports;
using Renbetra.Catalog.Reports.DocumentGeneration;
using Renbetra.Catalog.Reports.Themes;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Catalog.Reports.Tests;

/// <summary>
/// Compiles through the `typst` command that stubs/typst/install.sh puts on PATH, and reads PDFs
/// with pdftotext (poppler-utils).
/// </summary>
public sealed class CatalogReportsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("catalog-reports-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    [Theory]
    [InlineData("pdf", DocumentStyle.Monograph)]
    [InlineData("html", DocumentStyle.Registry)]
    public async Task DataDictionaryHoldsTheVariablesLabelsAndFrequencies(string format, DocumentStyle style)
    {
        var (context, statistics) = SmallDataset();
        // An absolute logo path must resolve although the Typst source comes from stdin.
        var logo = Path.Combine(folder, "logo.png");
        File.WriteAllBytes(logo, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var options = new PdfExportOptions(Path.Combine(folder, "dictionary." + format), PaperSize.A4)
        {
            Style = style,
            LogoPath = logo,
            OrganizationName = "Survey Unit",
        };

        if (format == "pdf")
            await CatalogDocumentRenderer.GeneratePdfAsync(context, options, CancellationToken.None, statistics);
        else
            await CatalogDocumentRenderer.GenerateHtmlAsync(context, options, CancellationToken.None, statistics);

        var text = Normalize(format == "pdf"
            ? PdfText(options.TargetFileName)
            : Regex.Replace(File.ReadAllText(options.TargetFileName), "<[^>]+>", " "));
        Assert.Contains("Household survey", text);
        Assert.Contains("Survey Unit", text);
        Assert.Contains("sex", text);
        Assert.Contains("Sex of respondent", text);
        Assert.Contains("age", text);
        Assert.Contains("Age in years", text);
        // The frequency table: labels, counts and shares of 55 cases, the refusals among them.
        Assert.Matches(@"Male\s+30\s+54\.55%", text);
        Assert.Matches(@"Female\s+20\s+36\.36%", text);
        Assert.Matches(@"Refused\s+5\s+9\.09%", text);
        Assert.Contains("41.5", text);
    }

    [Fact]
    public async Task DataDictionaryTakesTheValueLabelsOfItsLanguage()
    {
        var (context, statistics) = SmallDataset();
        var options = new PdfExportOptions(Path.Combine(folder, "dictionary.html"), PaperSize.A4) { Language = "de" };

        await CatalogDocumentRenderer.GenerateHtmlAsync(context, options, CancellationToken.None, statistics);

        Assert.Matches(@"Mann\s+30", Normalize(Regex.Replace(File.ReadAllText(options.TargetFileName), "<[^>]+>", " ")));
    }

    [Fact]
    public async Task MetadataRecordReportHoldsTheRecordAndItsFiles()
    {
        var context = new MetadataContext();
        var dataset = Entity("http://www.w3.org/ns/dcat#Dataset",
            LangString("http://purl.org/dc/terms/title", "Household survey 2024"),
            LangString("http://purl.org/dc/terms/description", "Households interviewed in spring."),
            new PropertyString("http://purl.org/dc/terms/creator") { Value = "Survey Unit" },
            new PropertyString("http://purl.org/dc/terms/accessRights") { Value = "Open" });
        var distribution = Entity("http://www.w3.org/ns/dcat#Distribution",
            new PropertyString("https://datadocumentation.org/ns/datadoc#fileName") { Value = "household.csv" },
            new PropertyString("https://datadocumentation.org/ns/datadoc#contentType") { Value = "text/csv" });
        var options = new PdfExportOptions(Path.Combine(folder, "record.pdf"), PaperSize.Letter);

        var source = MetadataRecordRenderer.Build(dataset, [distribution], context, DocumentTheme.Monograph, options);
        await TypstRunner.RunTypstAsync(source, options.TargetFileName);

        var text = Normalize(PdfText(options.TargetFileName));
        Assert.Contains("Household survey 2024", text);
        Assert.Contains("Households interviewed in spring.", text);
        Assert.Contains("Survey Unit", text);
        Assert.Contains("OPEN", text);
        Assert.Matches(@"household\.csv\s+text.csv", text);

        // Without a target file the PDF comes back as the returned string.
        var returned = Path.Combine(folder, "returned.pdf");
        await File.WriteAllBytesAsync(returned, System.Text.Encoding.Latin1.GetBytes(await TypstRunner.RunTypstAsync(source)));
        Assert.Equal(PdfText(options.TargetFileName), PdfText(returned));
    }

    [Fact]
    public async Task CompileErrorSurfacesAsTheRunnersError()
    {
        var target = Path.Combine(folder, "broken.pdf");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => TypstRunner.RunTypstAsync("#let broken = ", target));

        Assert.Contains("Typst compilation failed", error.Message);
        Assert.Contains("expected expression", error.Message);
        Assert.False(File.Exists(target));
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public async Task CancelledCompileEndsItsProcess()
    {
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        var compilerId = 0;

        // Some hundred million loop steps: far longer than the two seconds before cancellation.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => TypstRunner.RunTypstAsync(
            "#for i in range(20000) { for j in range(20000) { } }", Path.Combine(folder, "slow.pdf"), false, null,
            cancellation.Token, new ProcessStartInfo(TypstRunner.ExecutablePath), TimeSpan.FromSeconds(5),
            process => { compilerId = process.Id; process.Kill(); }));

        Assert.NotEqual(0, compilerId);
        Assert.Throws<ArgumentException>(() => Process.GetProcessById(compilerId));
        Assert.Equal(0, TypstProcessSupervisor.Shared.ActiveCount);
        Assert.Empty(Directory.GetFiles(folder));
    }

    private static (DataFrameContext, ConcurrentDictionary<string, SummaryStatistics>) SmallDataset()
    {
        var labels = new ValueLabels(DataType.Int32)
        {
            Name = "sex",
            Values = [ValueLabel("1", "Male"), ValueLabel("2", "Female"), ValueLabel("9", "Refused")],
        };
        labels.Values[0].Label["de"] = "Mann";
        var sex = new DataColumn("sex") { Label = English("Sex of respondent"), DataType = DataType.Int32, ValueLabelsIdentifier = labels.Uuid };
        var age = new DataColumn("age") { Label = English("Age in years"), DataType = DataType.Double };
        var frame = new DataFrameEntity { Label = English("Household survey"), RecordCount = 55, Columns = [sex, age], ValueLabels = [labels] };
        var dataset = new DatasetEntity { DataFrames = [frame] };

        // As the program converts a dataset for its exports: one response per entity of the graph.
        var responses = MetadataDocumentSerializer.CollectEntities(dataset).ToDictionary(entity => entity.Uuid,
            entity => Entity(MetadataShapeUris.GetShapeUri(entity), entity.Uuid,
                entity.Properties.Select(MetapropertySerialization.Clone).ToArray()));
        var context = new DataFrameContext(responses[frame.Uuid], [responses[sex.Uuid], responses[age.Uuid]],
            [responses[labels.Uuid]], new MetadataContext())
        {
            Dataset = responses[dataset.Uuid],
            EntitiesById = responses,
        };

        var statistics = new ConcurrentDictionary<string, SummaryStatistics>
        {
            ["sex"] = new()
            {
                ValidCount = 50, InvalidCount = 5,
                ValidCategoryStatistics = [new() { Notation = "1", Frequency = 30 }, new() { Notation = "2", Frequency = 20 }],
                InvalidCategoryStatistics = [new() { Notation = "9", Frequency = 5 }],
            },
            ["age"] = new() { ValidCount = 55, InvalidCount = 0, Minimum = 18, Maximum = 90, Mean = 41.5, Histogram = [4, 9, 12, 3] },
        };
        return (context, statistics);
    }

    private static ValueLabel ValueLabel(string notation, string label) =>
        new(DataType.Int32) { Notation = notation, Label = English(label) };

    private static Dictionary<string, string> English(string text) => new() { ["en"] = text };

    private static PropertyLangStringCollection LangString(string uri, string text) => new(uri) { Values = English(text) };

    private static EntityResponse Entity(string shapeUri, params MetapropertyBase[] properties) =>
        Entity(shapeUri, Guid.NewGuid(), properties);

    private static EntityResponse Entity(string shapeUri, Guid id, MetapropertyBase[] properties) => new()
    {
        Id = id,
        ShapeUri = shapeUri,
        Properties = properties.Select(value => new EntityProperty { Etag = "", Value = value }).ToList(),
    };

    private static string PdfText(string pdf)
    {
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        var text = pdftotext.StandardOutput.ReadToEnd();
        pdftotext.WaitForExit();
        return text;
    }

    /// <summary>Drops the zero-width breaks the renderer puts into names and folds whitespace.</summary>
    private static string Normalize(string text) =>
        Regex.Replace(System.Net.WebUtility.HtmlDecode(text).Replace("\u200B", ""), @"\s+", " ");
}
