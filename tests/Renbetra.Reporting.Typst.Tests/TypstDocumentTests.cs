using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Comparison;
using Renbetra.Reporting.Typst.Addins;
using Renbetra.Reporting.Typst.DocumentGeneration;

namespace Renbetra.Reporting.Typst.Tests;

/// <summary>
/// Documents of a small study built here (a data file with a coded and a numeric variable, and an
/// instrument asking for both), compiled by the `typst` program and read back with pdftotext.
/// </summary>
public class TypstDocumentTests : IDisposable
{
    private readonly string directory = Directory.CreateTempSubdirectory("typst-tests").FullName;
    private readonly Variable sex;
    private readonly Variable age;
    private readonly PhysicalInstance dataFile;
    private readonly Instrument instrument;

    public TypstDocumentTests()
    {
        MultilingualString.CurrentCulture = "en";
        IdentifiableBase.DefaultAgencyId = "int.example";
        var sexCodes = new CodeList();
        sexCodes.Label["en"] = "Sex";
        foreach (var (value, label) in new[] { ("1", "Male"), ("2", "Female") })
        {
            var category = new Category();
            category.Label["en"] = label;
            sexCodes.Codes.Add(new Code { Value = value, Category = category });
        }

        sex = new Variable();
        sex.ItemName["en"] = "sex";
        sex.Label["en"] = "Sex of respondent";
        sex.CodeRepresentation = new CodeDomain { Codes = sexCodes };
        age = new Variable();
        age.ItemName["en"] = "age";
        age.Label["en"] = "Age in years";
        age.NumericRepresentation = new NumericDomain();

        dataFile = new PhysicalInstance();
        dataFile.DublinCoreMetadata.Title["en"] = "health.csv";
        var record = new LogicalRecord();
        record.VariablesInRecord.Add(sex);
        record.VariablesInRecord.Add(age);
        var relationship = new DataRelationship();
        relationship.LogicalRecords.Add(record);
        dataFile.DataRelationships.Add(relationship);

        instrument = new Instrument();
        instrument.ItemName["en"] = "Health questionnaire";
        instrument.Sequence = new CustomSequenceActivity();
        instrument.Sequence.Activities.Add(Ask("Q_AGE", "How old are you?", new NumericDomain()));
        instrument.Sequence.Activities.Add(Ask("Q_SEX", "What is your sex?", new CodeDomain { Codes = sexCodes }));
    }

    public void Dispose() => Directory.Delete(directory, true);

    private static QuestionActivity Ask(string name, string text, ResponseDomain domain)
    {
        var question = new Question();
        question.ItemName["en"] = name;
        question.QuestionText["en"] = text;
        question.ResponseDomains.Add(domain);
        return new QuestionActivity { Question = question };
    }

    // The stand-in typst refuses --pdf-standard for now (see the report); the documents are
    // otherwise those of the default options.
    private static TypstExportOptions Options(TypstOutputFormat target = TypstOutputFormat.Pdf) =>
        new() { Target = target, AccessiblePdf = false };

    /// <summary>
    /// The text of a PDF (pdftotext) or of an HTML page (its tags dropped), its spaces folded and the
    /// zero-width breaks that long names get dropped.
    /// </summary>
    private static string TextOf(string path)
    {
        if (path.EndsWith(".html", StringComparison.Ordinal))
            return Regex.Replace(System.Net.WebUtility.HtmlDecode(Regex.Replace(File.ReadAllText(path), "<[^>]+>", " ")), @"\s+", " ").Replace("\u200B", "");
        using var process = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", path, "-"])
        {
            RedirectStandardOutput = true,
        })!;
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return Regex.Replace(text, @"\s+", " ").Replace("\u200B", "");
    }

    private string Save(byte[] pdf)
    {
        string path = Path.Combine(directory, Guid.NewGuid() + ".pdf");
        File.WriteAllBytes(path, pdf);
        return path;
    }

    [Theory]
    [InlineData(TypstDocumentKind.ItemRecord, TypstOutputFormat.Pdf)]
    [InlineData(TypstDocumentKind.ItemRecord, TypstOutputFormat.Html)]
    [InlineData(TypstDocumentKind.Specification, TypstOutputFormat.Pdf)]
    [InlineData(TypstDocumentKind.Specification, TypstOutputFormat.Html)]
    [InlineData(TypstDocumentKind.PaperForm, TypstOutputFormat.Pdf)]
    [InlineData(TypstDocumentKind.DataDictionary, TypstOutputFormat.Pdf)]
    [InlineData(TypstDocumentKind.DataDictionary, TypstOutputFormat.Html)]
    public async Task EachDocumentKindHoldsTheItemsNamesAndLabels(TypstDocumentKind kind, TypstOutputFormat target)
    {
        (IVersionable item, string[] expected) = kind switch
        {
            TypstDocumentKind.ItemRecord => ((IVersionable)sex, new[] { "sex", "Sex of respondent", "Male", "Female" }),
            TypstDocumentKind.DataDictionary => (dataFile, new[] { "health.csv", "sex", "Sex of respondent", "age", "Age in years" }),
            TypstDocumentKind.Specification => (instrument, new[] { "Health questionnaire", "Q_AGE", "How old are you?", "Q_SEX", "What is your sex?", "Male", "Female" }),
            _ => (instrument, new[] { "Health questionnaire", "How old are you?", "What is your sex?", "Male", "Female" }),
        };
        var options = Options(target);
        options.Kind = kind;
        string path = Path.Combine(directory, "document" + (target == TypstOutputFormat.Html ? ".html" : ".pdf"));

        await new TypstDocumentGenerator().CreateDocumentAsync(new DocumentRequest { Item = item, Options = options }, path);

        string text = TextOf(path);
        foreach (string name in expected)
            Assert.Contains(name, text);
    }

    [Fact]
    public async Task AKindThatDoesNotFitTheItemDocumentsTheItemItself()
    {
        var options = Options();
        options.Kind = TypstDocumentKind.Specification;
        string path = Path.Combine(directory, "document.pdf");

        await new TypstDocumentGenerator().CreateDocumentAsync(new DocumentRequest { Item = sex, Options = options }, path);

        Assert.Contains("Sex of respondent", TextOf(path));
    }

    [Theory]
    [InlineData("codebook")]
    [InlineData("validation")]
    [InlineData("comparison")]
    public async Task ReportsOfSeveralItemsHoldTheirNamesAndLabels(string report)
    {
        var generator = new TypstDocumentGenerator();
        byte[] pdf;
        string[] expected;
        switch (report)
        {
            case "codebook":
                var list = new ItemList();
                list.DublinCoreMetadata.Title["en"] = "Health codebook";
                list.Items.Add(dataFile);
                list.Items.Add(instrument);
                pdf = await generator.CreateCodebookPdfAsync(list, null!, Options());
                expected = ["Health codebook", "health.csv", "sex", "Sex of respondent", "age", "Age in years", "Health questionnaire"];
                break;
            case "validation":
                var results = new List<MetadataValidationResult>
                {
                    new() { ValidationCheckName = "Variables have a concept", IsApplicable = true, IsValid = false, Message = "No concept", RelatedItem = sex.GetMetadata() },
                    new() { ValidationCheckName = "Variables have a concept", IsApplicable = true, IsValid = true, RelatedItem = age.GetMetadata() },
                };
                pdf = await generator.CreateValidationReportPdfAsync(results, "Health checks", Options());
                expected = ["Health checks", "VARIABLES HAVE A CONCEPT", "1 of 2", "sex - Sex of respondent", "No concept"];
                break;
            default:
                var older = new Variable { Identifier = sex.Identifier, Version = 1 };
                older.ItemName["en"] = "sex";
                older.Label["en"] = "Gender";
                sex.Version = 2;
                ComparisonResult result = new ItemComparer().Compare(older, sex);
                pdf = await generator.CreateComparisonReportPdfAsync(result,
                    new ComparisonReportSide { Label = "sex", Version = 1 }, new ComparisonReportSide { Label = "sex", Version = 2 }, 0, Options());
                expected = ["sex", "Gender", "Sex of respondent"];
                break;
        }

        string text = TextOf(Save(pdf));
        foreach (string name in expected)
            Assert.Contains(name, text);
    }

    /// <summary>An add-in report builder, as the program that loads add-ins hands it in.</summary>
    private sealed class VariableListReport : ReportBuilderBase
    {
        public override string Id => "variable-list";
        public override string Name => "Variable list";
        public override bool SupportsItem(IVersionable item) => item is PhysicalInstance;
        public override IReadOnlyList<OutputFormat> GetFormats(IVersionable item) => [OutputFormat.Csv];

        public override async Task WriteAsync(ReportContext context, CancellationToken cancellationToken)
        {
            TextWriter output = context.OpenText();
            foreach (Variable variable in ((PhysicalInstance)context.Item).DataRelationships
                         .SelectMany(r => r.LogicalRecords).SelectMany(r => r.VariablesInRecord))
                await output.WriteLineAsync($"{context.Best(variable.ItemName)},{context.Best(variable.Label)}");
        }
    }

    [Fact]
    public async Task AddinReportBuilderFoundByTheCatalogWritesTheReport()
    {
        var catalog = OutputBuilderCatalog.Create(null, [new VariableListReport()]);
        IReportBuilder builder = Assert.Single(catalog.FindReportBuilders(dataFile));
        Assert.Empty(catalog.FindReportBuilders(sex));
        string path = Path.Combine(directory, "variables.csv");

        await new ReportGenerator().CreateReportAsync(
            new ReportRequest { Item = dataFile, Builder = builder, RelatedItems = new Collection<IVersionable>() }, path);

        Assert.Equal(["sex,Sex of respondent", "age,Age in years"], File.ReadAllLines(path));
        Assert.Equal([Path.GetFileName(path)], Directory.GetFiles(directory).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CompileErrorSurfacesAndLeavesNoOutput()
    {
        using TypstWorkspace workspace = TypstWorkspace.Create();
        using (TextWriter document = workspace.OpenDocument())
            await document.WriteAsync("#let x = (\n");
        string path = Path.Combine(directory, "broken.pdf");

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => workspace.CompileToFileAsync(path, TypstOutputFormat.Pdf, false, CancellationToken.None));

        Assert.Contains("error", error.Message);
        Assert.False(File.Exists(path));
    }
}
