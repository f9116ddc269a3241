/*
 * Turns an RDF/XML document into a ConceptScheme in three stages. Visit flattens every element
 * that carries rdf:about into an RdfNode keyed by that IRI, merging repeated descriptions and
 * recording first-seen order. ResolveSchemeUri then picks the scheme, and Read builds a Concept
 * for each node that belongs to it. Read rebuilds the hierarchy from skos:broader and
 * skos:narrower, and Place walks it depth-first so that scheme.Concepts lists a parent before its
 * descendants. The nodes dictionary and the order list are shared by all helpers, and order
 * decides both fallbacks and output order.
 */
using System.Xml;
using System.Xml.Linq;

namespace Renbetra.Data.Metadata.Vocabularies;

/// <summary>
/// Reads SKOS concept schemes from RDF/XML: the serialization Eurostat and most agencies deliver.
/// It is a reader, not a general RDF engine: classes, references, labels and language shine through,
/// blank nodes and obscure constructs do not.
/// </summary>
public static class SkosRdfXmlReader
{
    /// <summary>
    /// A property of a node: a resource reference or a literal with its language.
    /// </summary>
    private sealed record RdfProperty(XName Name, string? Resource, string? Literal, string? Language);

    /// <summary>
    /// A node of the document graph: its RDF types and its properties.
    /// </summary>
    private sealed class RdfNode
    {
        /// <summary>
        /// Holds the names of typed node elements plus rdf:type resources converted by ToName, so
        /// both RDF forms compare equal to e.g. Skos + "Concept".
        /// </summary>
        public HashSet<XName> Types { get; } = new();

        public List<RdfProperty> Properties { get; } = new();

        /// <summary>
        /// Only resource-valued properties count; a literal with the same name is skipped, and
        /// references keep the order in which Visit added them.
        /// </summary>
        public IEnumerable<string> References(XName name) =>
            Properties.Where(property => property.Name == name && property.Resource != null).Select(property => property.Resource!);

        public string? FirstReference(XName name) => References(name).FirstOrDefault();

        /// <summary>
        /// Names are tried in priority order: the first non-blank literal of the first name that
        /// has one wins, trimmed, whatever its language; null when none has any.
        /// </summary>
        public string? FirstLiteral(params XName[] names)
        {
            foreach (var name in names)
            {
                var literal = Properties
                    .Where(property => property.Name == name && !string.IsNullOrWhiteSpace(property.Literal))
                    .Select(property => property.Literal!.Trim())
                    .FirstOrDefault();

                if (literal != null)
                {
                    return literal;
                }
            }

            return null;
        }

        public Dictionary<string, string> Literals(params XName[] names)
        {
            foreach (var name in names)
            {
                var texts = new Dictionary<string, string>();

                foreach (var property in Properties)
                {
                    if (property.Name != name || string.IsNullOrWhiteSpace(property.Literal))
                    {
                        continue;
                    }

                    // An untagged literal is filed under "en".
                    var language = string.IsNullOrWhiteSpace(property.Language) ? "en" : property.Language!;
                    // TryAdd keeps the first text per language; later literals in the same
                    // language are dropped.
                    texts.TryAdd(language, property.Literal!.Trim());
                }

                if (texts.Count > 0)
                {
                    return texts;
                }
            }

            // Callers always get a dictionary, never null.
            return new Dictionary<string, string>();
        }
    }

    private static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private static readonly XNamespace Rdfs = "http://www.w3.org/2000/01/rdf-schema#";
    private static readonly XNamespace Skos = "http://www.w3.org/2004/02/skos/core#";
    private static readonly XNamespace Owl = "http://www.w3.org/2002/07/owl#";
    private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";
    private static readonly XNamespace DcElements = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace EuVoc = "http://publications.europa.eu/ontology/euvoc#";
    /// <summary>
    /// Used both to read xml:lang and to skip xml: attributes in Visit.
    /// </summary>
    private static readonly XNamespace Xml = XNamespace.Xml;

    /// <summary>
    /// Reads a concept scheme from the stream.
    /// </summary>
    /// <param name="stream">An RDF/XML document, e.g. as downloaded from a vocabulary registry.</param>
    /// <param name="schemeUri">The scheme to import; null picks the single scheme or the most referenced one.</param>
    public static ConceptScheme Read(Stream stream, string? schemeUri = null) =>
        Read(XDocument.Load(stream, LoadOptions.None), schemeUri);

    /// <summary>
    /// Reads a concept scheme from the document.
    /// </summary>
    public static ConceptScheme Read(XDocument document, string? schemeUri = null)
    {
        // A document built in memory without a root element is rejected before any walking.
        if (document.Root == null)
        {
            throw new InvalidDataException("The RDF/XML document is empty.");
        }

        // Keyed by rdf:about with ordinal comparison; order records each IRI once, at its first
        // appearance, and drives every later tie-break and the concept output order.
        var nodes = new Dictionary<string, RdfNode>(StringComparer.Ordinal);
        var order = new List<string>();

        // Walking starts at the root's children, so the root element itself (normally rdf:RDF)
        // never becomes a node.
        foreach (var element in document.Root.Elements())
        {
            Visit(element, nodes, order);
        }

        var actualSchemeUri = ResolveSchemeUri(nodes, order, schemeUri);
        // The scheme node can be absent when the resolved IRI is only referenced or only
        // requested; then every metadata field below stays null or empty, and IsConceptOf falls
        // back to a type-only test.
        nodes.TryGetValue(actualSchemeUri, out var schemeNode);

        // Uri keeps the caller's requested spelling even when resolution matched a different form.
        var scheme = new ConceptScheme
        {
            Uri = schemeUri ?? actualSchemeUri,
            Notation = schemeNode?.FirstLiteral(Skos + "notation"),
            Version = schemeNode?.FirstLiteral(Owl + "versionInfo"),
            Title = schemeNode?.Literals(DcTerms + "title", Skos + "prefLabel", Rdfs + "label", DcElements + "title") ?? new(),
            Description = schemeNode?.Literals(DcTerms + "description", Skos + "definition", Rdfs + "comment", DcElements + "description") ?? new(),
            LicenseUrl = schemeNode?.FirstReference(DcTerms + "license"),
            Attribution = schemeNode?.FirstLiteral(DcTerms + "rights"),
            Publisher = schemeNode?.FirstLiteral(DcTerms + "publisher", DcElements + "publisher", DcTerms + "creator"),
        };

        // E.g. a request for ".../nace" that resolved to ".../nace/" records ".../nace/" as the
        // VersionUri.
        if (schemeUri != null && !string.Equals(schemeUri, actualSchemeUri, StringComparison.Ordinal))
        {
            scheme.VersionUri = actualSchemeUri;
        }
        else
        {
            // For a scheme ".../nace2.1" with dcterms:isVersionOf ".../nace/", Uri becomes
            // ".../nace" and VersionUri becomes ".../nace2.1".
            var versionOf = schemeNode?.FirstReference(DcTerms + "isVersionOf");
            if (versionOf != null && !string.Equals(versionOf, actualSchemeUri, StringComparison.Ordinal))
            {
                scheme.Uri = versionOf.TrimEnd('/', '#');
                scheme.VersionUri = actualSchemeUri;
            }
        }

        var concepts = new Dictionary<string, Concept>(StringComparer.Ordinal);
        var conceptOrder = new List<string>();

        foreach (var uri in order)
        {
            var node = nodes[uri];

            // The scheme node is skipped even if it is also typed skos:Concept.
            if (string.Equals(uri, actualSchemeUri, StringComparison.Ordinal) || !IsConceptOf(node, actualSchemeUri, schemeNode != null))
            {
                continue;
            }

            // Only the first skos:broader is kept; any further parents are ignored.
            var concept = new Concept
            {
                Uri = uri,
                Notation = node.FirstLiteral(Skos + "notation", DcElements + "identifier", DcTerms + "identifier"),
                Label = node.Literals(Skos + "prefLabel", Rdfs + "label", DcTerms + "title"),
                Definition = node.Literals(Skos + "definition", Skos + "scopeNote", Rdfs + "comment"),
                Broader = node.FirstReference(Skos + "broader"),
                Deprecated = IsDeprecated(node),
            };

            concepts[uri] = concept;
            conceptOrder.Add(uri);
        }

        // skos:narrower is the mirror of skos:broader: concepts that only state it are hung over there
        foreach (var uri in conceptOrder)
        {
            // An explicit skos:broader wins over a parent's skos:narrower, and narrower targets
            // that are not concepts of this scheme are ignored.
            foreach (var narrowerUri in nodes[uri].References(Skos + "narrower"))
            {
                if (concepts.TryGetValue(narrowerUri, out var narrower) && narrower.Broader == null)
                {
                    narrower.Broader = uri;
                }
            }
        }

        // Declared top concepts come first, in their stated order; IRIs that are not concepts are
        // skipped later by Place.
        var topLevel = schemeNode?.References(Skos + "hasTopConcept").ToList() ?? new List<string>();

        // ...and a vocabulary that states neither relation still gets roots, in document order
        foreach (var uri in conceptOrder)
        {
            // A concept whose Broader names an IRI outside the scheme is not a root here; it is
            // reached only by the trailing loop.
            if (concepts[uri].Broader == null && !topLevel.Contains(uri))
            {
                topLevel.Add(uri);
            }
        }

        // Shared by all Place calls and the trailing loop, so each concept lands in
        // scheme.Concepts at most once.
        var placed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var uri in topLevel)
        {
            // The hierarchy is flattened: every level goes straight into scheme.Concepts, in
            // pre-order.
            Place(uri, concepts, conceptOrder, nodes, placed, scheme.Concepts, 0);
        }

        // cyclic or dangling parts of the hierarchy: keep them, filed at the end
        foreach (var uri in conceptOrder)
        {
            // True only for concepts that no root reached, such as a cycle A→B→A with no root, or
            // a Broader pointing outside the scheme.
            if (placed.Add(uri))
            {
                scheme.Concepts.Add(concepts[uri]);
            }
        }

        if (scheme.Concepts.Count == 0)
        {
            throw new InvalidDataException("The RDF/XML document holds no skos:Concept in the scheme.");
        }

        scheme.Prepare();
        return scheme;
    }

    /// <summary>
    /// Children are the node's skos:narrower references in stated order, followed by concepts whose
    /// Broader is this IRI, in document order; each child is placed at depth + 1.
    /// </summary>
    private static void Place(string uri, Dictionary<string, Concept> concepts, List<string> conceptOrder,
        Dictionary<string, RdfNode> nodes, HashSet<string> placed, List<Concept> target, int depth)
    {
        // placed.Add runs before the depth test, so a repeat returns here, which breaks cycles;
        // depth stops recursion below 33 levels (0 to 32).
        if (!concepts.TryGetValue(uri, out var concept) || !placed.Add(uri) || depth > 32)
        {
            return; // unknown, placed already, or a runaway hierarchy
        }

        target.Add(concept);

        // May list IRIs that are not concepts; the TryGetValue check in the recursive call drops
        // them.
        var children = nodes[uri].References(Skos + "narrower").ToList();

        foreach (var candidate in conceptOrder)
        {
            if (!children.Contains(candidate) && string.Equals(concepts[candidate].Broader, uri, StringComparison.Ordinal))
            {
                children.Add(candidate);
            }
        }

        foreach (var childUri in children)
        {
            Place(childUri, concepts, conceptOrder, nodes, placed, target, depth + 1);
        }
    }

    /// <summary>
    /// Without a declared scheme node, any skos:Concept counts. Otherwise, inScheme or topConceptOf
    /// pointing at the scheme admits a node even without the Concept type. A typed Concept with
    /// inScheme pointing elsewhere is excluded.
    /// </summary>
    private static bool IsConceptOf(RdfNode node, string schemeUri, bool schemeDeclared)
    {
        var isConcept = node.Types.Contains(Skos + "Concept");
        var isMember = node.References(Skos + "inScheme").Contains(schemeUri) || node.References(Skos + "topConceptOf").Contains(schemeUri);

        if (!schemeDeclared)
        {
            return isConcept;
        }

        if (isMember)
        {
            return true;
        }

        // a concept that declares no scheme at all cannot belong to another vocabulary
        return isConcept && !node.References(Skos + "inScheme").Any();
    }

    /// <summary>
    /// Only the literal form of owl:deprecated is read, and a true value means "true" in any case
    /// or "1"; otherwise the last segment of the euvoc:status IRI decides.
    /// </summary>
    private static bool IsDeprecated(RdfNode node)
    {
        var owlDeprecated = node.FirstLiteral(Owl + "deprecated");
        if (owlDeprecated != null && (owlDeprecated.Equals("true", StringComparison.OrdinalIgnoreCase) || owlDeprecated == "1"))
        {
            return true;
        }

        var status = node.FirstReference(EuVoc + "status");
        return status != null && status.EndsWith("DEPRECATED", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Resolution order: the exact requested IRI if any node has it, then a declared scheme equal
    /// to it after trimming trailing '/' or '#', then the only declared scheme, then the most
    /// referenced inScheme/topConceptOf target, then the first declared scheme, then the request as
    /// given.
    /// </summary>
    private static string ResolveSchemeUri(Dictionary<string, RdfNode> nodes, List<string> order, string? requested)
    {
        var schemes = order.Where(uri => nodes[uri].Types.Contains(Skos + "ConceptScheme")).ToList();

        if (requested != null)
        {
            // Any node with that IRI qualifies, not only a skos:ConceptScheme.
            if (nodes.ContainsKey(requested))
            {
                return requested;
            }

            var relaxed = schemes.FirstOrDefault(uri => uri.TrimEnd('/', '#').Equals(requested.TrimEnd('/', '#'), StringComparison.Ordinal));
            if (relaxed != null)
            {
                return relaxed;
            }
        }

        // A single declared scheme is returned even when a request named something else; Read then
        // records it as VersionUri.
        if (schemes.Count == 1)
        {
            return schemes[0];
        }

        // no scheme declaration, or several: follow the references and take the scheme most concepts point at
        var references = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var uri in order)
        {
            foreach (var target in nodes[uri].References(Skos + "inScheme").Concat(nodes[uri].References(Skos + "topConceptOf")))
            {
                // A concept stating both inScheme and topConceptOf for the same scheme counts
                // twice.
                references[target] = references.GetValueOrDefault(target) + 1;
            }
        }

        // The highest count wins, and the winner need not be described anywhere in the document.
        var referenced = references.OrderByDescending(pair => pair.Value).Select(pair => pair.Key).FirstOrDefault();
        if (referenced != null)
        {
            return referenced;
        }

        if (schemes.Count > 1)
        {
            return schemes[0];
        }

        if (requested != null)
        {
            return requested; // a vocabulary of concepts without any declared scheme
        }

        throw new InvalidDataException("The RDF/XML document declares no skos:ConceptScheme; name the scheme IRI to import it.");
    }

    /// <summary>
    /// Elements with rdf:about become or extend a node. Elements without it are treated as
    /// containers and searched for nodes deeper down.
    /// </summary>
    private static void Visit(XElement element, Dictionary<string, RdfNode> nodes, List<string> order)
    {
        var about = element.Attribute(Rdf + "about")?.Value;

        if (about == null)
        {
            // e.g. rdf:RDF wrapping or vendor elements: walk on
            foreach (var child in element.Elements())
            {
                Visit(child, nodes, order);
            }

            return;
        }

        // A second description of the same IRI extends the existing node and keeps its first
        // position in order.
        if (!nodes.TryGetValue(about, out var node))
        {
            node = new RdfNode();
            nodes[about] = node;
            order.Add(about);
        }

        // A typed node element such as skos:Concept records its own name as a type.
        if (element.Name != Rdf + "Description")
        {
            node.Types.Add(element.Name);
        }

        foreach (var attribute in element.Attributes())
        {
            // Skips namespace declarations, rdf:about and other rdf: attributes, and xml:lang,
            // which are syntax rather than properties.
            if (attribute.IsNamespaceDeclaration || attribute.Name.Namespace == Rdf || attribute.Name.Namespace == Xml)
            {
                continue;
            }

            // property attributes: plain literals only
            node.Properties.Add(new RdfProperty(attribute.Name, null, attribute.Value, null));
        }

        foreach (var property in element.Elements())
        {
            // An rdf:type without rdf:resource adds nothing.
            if (property.Name == Rdf + "type")
            {
                var type = property.Attribute(Rdf + "resource")?.Value;
                if (type != null)
                {
                    node.Types.Add(ToName(type));
                }

                continue;
            }

            var resource = property.Attribute(Rdf + "resource")?.Value;
            if (resource != null)
            {
                node.Properties.Add(new RdfProperty(property.Name, resource, null, null));
                continue;
            }

            // Each nested description adds a reference to its IRI and is visited as a node in its
            // own right; nested elements without rdf:about are dropped.
            var nestedNodes = property.Elements().Where(child => child.Attribute(Rdf + "about") != null).ToList();
            if (nestedNodes.Count > 0)
            {
                foreach (var nested in nestedNodes)
                {
                    node.Properties.Add(new RdfProperty(property.Name, nested.Attribute(Rdf + "about")!.Value, null, null));
                    Visit(nested, nodes, order);
                }

                continue;
            }

            // Only leaf elements become literals; the language comes from the property or its node
            // element, not from any element further up.
            if (!property.HasElements)
            {
                var language = property.Attribute(Xml + "lang")?.Value ?? element.Attribute(Xml + "lang")?.Value;
                node.Properties.Add(new RdfProperty(property.Name, null, property.Value, language));
            }
        }
    }

    /// <summary>
    /// E.g. ".../skos/core#Concept" splits into the namespace ".../skos/core#" and the local name
    /// "Concept", which makes it equal to Skos + "Concept"; an IRI without '#' or '/' becomes an
    /// unqualified name.
    /// </summary>
    private static XName ToName(string iri)
    {
        var slash = Math.Max(iri.LastIndexOf('#'), iri.LastIndexOf('/'));
        return slash >= 0 ? XName.Get(iri[(slash + 1)..], iri[..(slash + 1)]) : XName.Get(iri);
    }
}
