using System.Text.RegularExpressions;
using Renbetra.Reporting.Typst.DocumentGeneration;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// a format of document that can be produced by a builder extension.
/// </summary>
/// <remarks>
/// The compiler-facing identifier is deliberately not the whole contract. PDF maps to the compiler's PDF target and
/// HTML to its HTML target, while the media type and extension remain free to describe any document a builder
/// produces.
/// </remarks>
public sealed class OutputFormat : IEquatable<OutputFormat>
{
    /// <summary>
    /// Lowercase only, so that Ordinal equality and hashing agree with ids written in any form. It
    /// stands first, as static fields are set in order and the formats below are checked against it.
    /// </summary>
    private static readonly Regex IdPattern = new("^[a-z0-9._-]+$", RegexOptions.CultureInvariant);

    /// <summary>The host program's own pdf format.</summary>
    public static OutputFormat Pdf { get; } = new("pdf", "PDF", "application/pdf", ".pdf");

    /// <summary>The host program's own html format.</summary>
    public static OutputFormat Html { get; } = new("html", "HTML", "text/html", ".html");

    /// <summary>The host program's own comma-separated values format, for tables of many rows.</summary>
    public static OutputFormat Csv { get; } = new("csv", "CSV", "text/csv", ".csv");

    /// <summary>The host program's own json format.</summary>
    public static OutputFormat Json { get; } = new("json", "JSON", "application/json", ".json");

    /// <summary>The host program's own xml format.</summary>
    public static OutputFormat Xml { get; } = new("xml", "XML", "application/xml", ".xml");

    /// <summary>The host program's own plain text format.</summary>
    public static OutputFormat Text { get; } = new("txt", "Text", "text/plain", ".txt");

    /// <summary>The host program's own excel format.</summary>
    public static OutputFormat Xlsx { get; } = new(
        "xlsx",
        "Excel",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".xlsx");

    /// <summary>Creates a format.</summary>
    /// <param name="id">
    /// The id, the compiler-facing format's identifier: '<c>pdf</c>' for the compiler's PDF target, '<c>html</c>'
    /// for its HTML target. Lowercase letters, digits, '<c>.</c>', '<c>_</c>' and '<c>-</c>'.
    /// </param>
    /// <param name="name">The name an interface shows.</param>
    /// <param name="mediaType">The media type of the document produced; for example '<c>application/pdf</c>'.</param>
    /// <param name="fileExtension">
    /// Its file extension; with or without the leading dot, which is added where absent.
    /// </param>
    public OutputFormat(string id, string name, string mediaType, string fileExtension)
    {
        // A format id is lowercase only, unlike a builder id, since equality on it is ordinal.
        if (string.IsNullOrWhiteSpace(id) || !IdPattern.IsMatch(id))
        {
            throw new ArgumentException(
                "A format id uses lowercase letters, digits, '.', '_', and '-'.", nameof(id));
        }

        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("A format name is required.", nameof(name));

        // The slash must come after at least one character, so "/csv" is refused.
        if (string.IsNullOrWhiteSpace(mediaType) || mediaType.IndexOf('/') <= 0)
            throw new ArgumentException("A media type such as 'text/csv' is required.", nameof(mediaType));

        // " .csv " and "csv" both become ".csv"; only the leading dots are removed.
        string extension = (fileExtension ?? string.Empty).Trim().TrimStart('.');
        // A dot inside, as in "tar.gz", is refused, so the extension is always a single segment.
        if (extension.Length == 0 || extension.IndexOfAny(new[] { '/', '\\', '.', ' ' }) >= 0)
            throw new ArgumentException("A file extension such as '.csv' is required.", nameof(fileExtension));

        Id = id;
        Name = name;
        MediaType = mediaType;
        FileExtension = "." + extension;
    }

    /// <summary>The id; unique among a builder's formats.</summary>
    public string Id { get; }

    /// <summary>The name an interface shows.</summary>
    public string Name { get; }

    /// <summary>The media type of the document produced; for examples 'text/csv' or 'application/json'.</summary>
    /// <remarks>
    /// Unlike <see cref="Id" />, this does not affect compilation.
    /// </remarks>
    public string MediaType { get; }

    /// <summary>Its file extension, with the leading dot: the output file is '<c>{output}{extension}</c>'.</summary>
    public string FileExtension { get; }

    /// <summary>The format for a compiler target: HTML for the HTML target, otherwise PDF.</summary>
    internal static OutputFormat ForCompileTarget(TypstOutputFormat target) =>
        target == TypstOutputFormat.Html ? Html : Pdf;

    /// <summary>Whether this names the compiler's PDF or HTML target.</summary>
    /// <param name="target">The corresponding compiler target; PDF where there is none.</param>
    /// <returns><see langword="true" /> only when the id is one of '<c>pdf</c>' or '<c>html</c>'.</returns>
    internal bool TryGetCompileTarget(out TypstOutputFormat target)
    {
        // Equality is by id, so any format with id "pdf" or "html" maps to a compiler target, not
        // only these instances.
        if (Equals(Pdf))
        {
            target = TypstOutputFormat.Pdf;
            return true;
        }
        if (Equals(Html))
        {
            target = TypstOutputFormat.Html;
            return true;
        }
        // Other formats report Pdf, but a false return says there is no real target.
        target = TypstOutputFormat.Pdf;
        return false;
    }

    /// <summary>Whether another names the same id.</summary>
    /// <param name="other">The other format; or <see langword="null" />.</param>
    public bool Equals(OutputFormat? other) => other is not null && string.Equals(Id, other.Id, StringComparison.Ordinal);

    /// <summary>Whether another names the same id.</summary>
    public override bool Equals(object? obj) => Equals(obj as OutputFormat);

    /// <summary>The hash of the id.</summary>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Id);

    /// <summary>The name, for the interfaces that show it.</summary>
    public override string ToString() => Name;

}
