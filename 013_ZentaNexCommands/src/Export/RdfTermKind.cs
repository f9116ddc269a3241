namespace ZentaNex.Commands.Export;

/// <summary>
/// The kind of an RDF term.
/// </summary>
public enum RdfTermKind
{
    /// <summary>An absolute IRI.</summary>
    Iri,

    /// <summary>An anonymous (blank) node.</summary>
    Blank,

    /// <summary>A literal value.</summary>
    Literal,
}
