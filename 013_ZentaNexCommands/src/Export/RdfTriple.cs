namespace ZentaNex.Commands.Export;

/// <summary>An RDF triple of subject, predicate, and object.</summary>
public sealed record RdfTriple(RdfTerm Subject, string Predicate, RdfTerm Object);
