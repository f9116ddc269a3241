// Example: writes the documentation of a DDI file as a PDF (or HTML) through the `typst` program.
// Usage: dotnet run --project 012_RenbetraReportingTypst/example -- [ddi-file] [output.pdf|output.html]
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst;
using Renbetra.Reporting.Typst.DocumentGeneration;

string ddiFile = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "health.xml");
string outputPath = Path.GetFullPath(args.Length > 1 ? args[1] : "health.pdf");
MultilingualString.CurrentCulture = "en";

using var reader = DdiReader.Create(ddiFile);
if (!reader.Read(out FragmentInstance fragments, out var messages))
{
    foreach (var message in messages)
        Console.Error.WriteLine(message.Text);
    return 1;
}

// The study, when the file holds one, else its first top-level item.
IVersionable item = fragments.Items.OfType<StudyUnit>().FirstOrDefault()
    ?? fragments.TopLevelItems.FirstOrDefault()
    ?? fragments.Items.First();
var options = new TypstExportOptions
{
    Target = outputPath.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? TypstOutputFormat.Html : TypstOutputFormat.Pdf,
};
var request = new DocumentRequest
{
    Item = item,
    Options = options,
    RelatedItems = new(fragments.Items),
};
await new TypstDocumentGenerator().CreateDocumentAsync(request, outputPath);
Console.WriteLine($"Wrote {outputPath}");
return 0;
