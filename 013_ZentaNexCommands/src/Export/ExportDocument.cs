using System.Text;
using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Commands.Export;

/// <summary>
/// One rendered metadata document: its text, the syntax its extension names (<c>xml</c>,
/// <c>json</c>, <c>turtle</c>) and the issues raised while it was built.
/// </summary>
public sealed class ExportDocument
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    public ExportDocument(string text, string extension, IReadOnlyList<ExportIssue> issues)
    {
        Text = text;
        Extension = extension;
        Issues = issues;
    }

    /// <summary>The document's text.</summary>
    public string Text { get; }

    /// <summary>The syntax of the text, as the preview names it.</summary>
    public string Extension { get; }

    /// <summary>What the document could not carry, or carries with a caveat.</summary>
    public IReadOnlyList<ExportIssue> Issues { get; }

    /// <summary>Writes the document to the target file and reports what was written.</summary>
    public ExportResult Export(string targetFileName) => new(WriteTo(targetFileName), Issues);

    /// <summary>Writes the text as UTF-8 without a byte order mark and gives the files written.</summary>
    public IReadOnlyList<DatasetExportFile> WriteTo(string path)
    {
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(path, Text, Utf8NoBom);
        return [new DatasetExportFile(path, new FileInfo(path).Length)];
    }

    /// <summary>The document as the preview panel shows it.</summary>
    public ExportPreview ToPreview() => new(Text, Extension, Issues, null);
}
