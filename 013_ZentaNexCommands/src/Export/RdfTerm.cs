namespace ZentaNex.Commands.Export;

/// <summary>An RDF term: an IRI, a blank node, or a literal.</summary>
public sealed record RdfTerm(string Value, RdfTermKind Kind, string? Language = null, string? Datatype = null)
{
    /// <summary>An IRI node.</summary>
    public static RdfTerm Iri(string iri) => new(iri, RdfTermKind.Iri);

    /// <summary>A blank node, by label.</summary>
    public static RdfTerm Blank(string label) => new(label, RdfTermKind.Blank);

    /// <summary>A plain literal, optionally language-tagged.</summary>
    public static RdfTerm Literal(string value, string? language = null) => new(value, RdfTermKind.Literal, Language: language);

    /// <summary>A datatype-tagged literal.</summary>
    public static RdfTerm Typed(string value, string datatype) => new(value, RdfTermKind.Literal, Datatype: datatype);
}
