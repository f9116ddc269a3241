namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The names an export-preview declares for its own text, and that the Preview viewer
/// reads to decide how to draw it - none of these is a MIME type (Turtle's real one
/// is <c>text/turtle</c>). The file's own extension is no use here: a DDI lifecycle
/// fragment is an <c>.xml</c> file whose structure is not XML's, and a CDIF RDF fragment
/// is a <c>.jsonld</c> file that is not necessarily one.
/// </summary>
/// <remarks>
/// These are the same values the TypeScript side names its own declared syntaxes with -
/// <c>XML_LIKE_SYNTAXES</c> and <c>JSON_LIKE_SYNTAXES</c> in
/// <c>Renbetra.Data.Browser/TypeScript/datasets/code-mirror.ts</c>.
/// </remarks>
public static class ExportPreviewSyntax {
  /// <summary>An XML document.</summary>
  public const string Xml = "xml";
  /// <summary>A JSON document.</summary>
  public const string Json = "json";
  /// <summary>A Turtle document.</summary>
  public const string Turtle = "turtle";
  /// <summary>Plain text, with no markup tinting - what every format that does not declare one has always been shown as.</summary>
  public const string None = "";
}
