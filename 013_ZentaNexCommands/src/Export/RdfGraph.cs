/*
 * Collects RDF triples in insertion order, along with a map from prefix to namespace, and writes
 * them out as Turtle text or as a JSON-LD object. The add helpers filter their input: the literal
 * helpers drop blank values, and AddIri drops values that fail a syntactic scheme-and-character
 * check. Both serializers group triples by subject and sort prefixes by key. They shorten IRIs by
 * trying the longest matching namespace first. Compaction reads the prefix map at write time, so
 * prefixes registered after the triples still apply.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZentaNex.Commands.Export;

/// <summary>An in-memory set of RDF triples with Turtle and JSON-LD serialization.</summary>
public sealed class RdfGraph
{
    public const string RdfType = "http://www.w3.org/1999/02/22-rdf-syntax-ns#type";
    private readonly List<RdfTriple> triples = new();
    /// <summary>
    /// Keys are compared ordinally, and registering the same prefix again replaces its namespace.
    /// </summary>
    private readonly Dictionary<string, string> prefixes = new(StringComparer.Ordinal);
    /// <summary>
    /// This counter is incremented before use, so the first label is b1_&lt;hint&gt;; for example,
    /// two calls with hint "x" give b1_x and then b2_x.
    /// </summary>
    private int blankCounter;

    public IReadOnlyList<RdfTriple> Triples => triples;
    public IReadOnlyDictionary<string, string> Prefixes => prefixes;

    public void Prefix(string prefix, string ns) => prefixes[prefix] = ns;

    public RdfTerm NewBlank(string hint) => RdfTerm.Blank($"b{++blankCounter}_{hint}");

    public void Add(RdfTerm subject, string predicate, RdfTerm obj) =>
        triples.Add(new RdfTriple(subject, predicate, obj));

    public void AddType(RdfTerm subject, string typeIri) => Add(subject, RdfType, RdfTerm.Iri(typeIri));

    /// <summary>Plain or language-tagged literal; empty values are skipped.</summary>
    public void AddLiteral(RdfTerm subject, string predicate, string value, string? language = null)
    {
        // Whitespace-only strings count as empty; a kept value is stored untrimmed.
        if (!string.IsNullOrWhiteSpace(value))
            Add(subject, predicate, RdfTerm.Literal(value, language));
    }

    /// <summary>Typed literal; empty values are skipped.</summary>
    public void AddTyped(RdfTerm subject, string predicate, string value, string datatype)
    {
        if (!string.IsNullOrWhiteSpace(value))
            Add(subject, predicate, RdfTerm.Typed(value, datatype));
    }

    /// <summary>An IRI-valued object. Returns false (skipping) when the value is not a valid IRI —
    /// so author-supplied URLs can never produce malformed RDF.</summary>
    public bool AddIri(RdfTerm subject, string predicate, string? iri)
    {
        if (!IsValidIri(iri)) return false;
        // Validation trims the value, so the stored IRI is the trimmed form.
        Add(subject, predicate, RdfTerm.Iri(iri!.Trim()));
        return true;
    }

    public static bool IsValidIri(string? iri)
    {
        if (string.IsNullOrWhiteSpace(iri)) return false;
        var value = iri.Trim();
        var colon = value.IndexOf(':');
        if (colon <= 0 || !char.IsLetter(value[0])) return false;
        // The characters between the first letter and the colon may only be letters, digits, '+',
        // '-' or '.'.
        for (var i = 1; i < colon; i++)
        {
            var character = value[i];
            if (!char.IsLetterOrDigit(character) && character is not ('+' or '-' or '.'))
                return false;
        }
        // The whole trimmed value is checked, so an inner space such as in "a: b" rejects it.
        return !value.Any(character =>
            char.IsWhiteSpace(character) || char.IsControl(character) ||
            character is '"' or '<' or '>' or '\\' or '^' or '`' or '{' or '|' or '}');
    }

    public IEnumerable<RdfTriple> About(RdfTerm subject) => triples.Where(triple => triple.Subject == subject);

    /// <summary>Turtle serialization of the graph.</summary>
    public string ToTurtle()
    {
        var builder = new StringBuilder();
        // Sorting ordinally keeps the output independent of the order in which prefixes were
        // registered.
        foreach (var (prefix, ns) in prefixes.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            builder.Append("@prefix ").Append(prefix).Append(": <").Append(ns).Append("> .\n");
        builder.Append('\n');
        // GroupBy yields subjects in order of first appearance and keeps each subject's triples in
        // insertion order.
        foreach (var group in triples.GroupBy(triple => triple.Subject))
        {
            builder.Append(TurtleTerm(group.Key));
            // OrderBy is stable, so type triples move to the front while the others keep their
            // insertion order.
            var ordered = group.OrderBy(triple => triple.Predicate == RdfType ? 0 : 1).ToList();
            for (var i = 0; i < ordered.Count; i++)
            {
                // The first predicate stays on the subject's line, and later ones follow " ;" on
                // an indented line. A repeated predicate is written again instead of being joined
                // with commas.
                builder.Append(i == 0 ? " " : " ;\n    ");
                builder.Append(ordered[i].Predicate == RdfType ? "a" : Compact(ordered[i].Predicate));
                builder.Append(' ').Append(TurtleTerm(ordered[i].Object));
            }
            builder.Append(" .\n\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// For literals, a language tag takes precedence over a datatype when both are set.
    /// </summary>
    private string TurtleTerm(RdfTerm term) => term.Kind switch
    {
        RdfTermKind.Iri => Compact(term.Value),
        RdfTermKind.Blank => "_:" + term.Value,
        _ => "\"" + Escape(term.Value) + "\"" +
             (term.Language != null ? "@" + term.Language
                 : term.Datatype != null ? "^^" + Compact(term.Datatype)
                 : string.Empty)
    };

    private string Compact(string iri)
    {
        foreach (var (prefix, ns) in prefixes.OrderByDescending(pair => pair.Value.Length))
        {
            if (iri.StartsWith(ns, StringComparison.Ordinal))
            {
                var local = iri[ns.Length..];
                // The local part must be non-empty, use only letters, digits, '-', '.' or '_', and
                // not end with '.'. Otherwise the next prefix is tried, and finally the bracketed
                // full form.
                if (local.Length > 0 && local.All(character =>
                        char.IsLetterOrDigit(character) || character is '-' or '.' or '_')
                    && !local.EndsWith('.'))
                    return prefix + ":" + local;
            }
        }
        // Only '>' is percent-encoded in the bracketed form.
        return "<" + iri.Replace(">", "%3E") + ">";
    }

    /// <summary>
    /// Backslashes are replaced first, so the backslashes added by the later replacements are not
    /// doubled.
    /// </summary>
    private static string Escape(string value) => value
        .Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters as they are in the indented
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions WriterOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>JSON-LD serialization (direct; no network dependency).</summary>
    public string ToJsonLd() => ToJsonLdNode().ToJsonString(WriterOptions);

    /// <summary>The JSON-LD document as an in-memory node.</summary>
    public JsonObject ToJsonLdNode()
    {
        var context = new JsonObject();
        foreach (var (prefix, ns) in prefixes.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            context[prefix] = ns;
        var graph = new JsonArray();
        foreach (var group in triples.GroupBy(triple => triple.Subject))
        {
            // Subject IRIs are written in full, not compacted, and blank nodes get the "_:"
            // prefix.
            var node = new JsonObject { ["@id"] = group.Key.Kind == RdfTermKind.Blank ? "_:" + group.Key.Value : group.Key.Value };
            // All values of one predicate collapse into one key: a single value stays scalar, and
            // several become an array.
            foreach (var predicate in group.GroupBy(triple => triple.Predicate))
            {
                var values = predicate.Select(triple => JsonLdValue(triple)).ToList();
                var key = predicate.Key == RdfType ? "@type" : CompactKey(predicate.Key);
                if (predicate.Key == RdfType)
                {
                    // Type objects are compacted with CompactKey, while IRI objects of other
                    // predicates keep their full IRI in "@id".
                    var types = predicate.Select(triple => JsonValue.Create(CompactKey(triple.Object.Value)) as JsonNode).ToList();
                    node["@type"] = types.Count == 1 ? types[0] : new JsonArray(types.ToArray());
                }
                else node[key] = values.Count == 1 ? values[0] : new JsonArray(values.ToArray());
            }
            graph.Add(node);
        }
        return new JsonObject { ["@context"] = context, ["@graph"] = graph };
    }

    private JsonNode JsonLdValue(RdfTriple triple)
    {
        var obj = triple.Object;
        return obj.Kind switch
        {
            RdfTermKind.Iri => new JsonObject { ["@id"] = obj.Value },
            RdfTermKind.Blank => new JsonObject { ["@id"] = "_:" + obj.Value },
            _ => obj.Language != null
                ? new JsonObject { ["@value"] = obj.Value, ["@language"] = obj.Language }
                : obj.Datatype != null
                    ? new JsonObject { ["@value"] = obj.Value, ["@type"] = CompactKey(obj.Datatype) }
                    : JsonValue.Create(obj.Value)
        };
    }

    /// <summary>
    /// Unlike Compact, this checks only that some text follows the namespace, not which characters
    /// it contains.
    /// </summary>
    private string CompactKey(string iri)
    {
        foreach (var (prefix, ns) in prefixes.OrderByDescending(pair => pair.Value.Length))
            if (iri.StartsWith(ns, StringComparison.Ordinal) && iri.Length > ns.Length)
                return prefix + ":" + iri[ns.Length..];
        return iri;
    }

    /// <summary>
    /// Invariant culture keeps the output free of culture-specific signs or separators.
    /// </summary>
    public static string FormatInteger(long value) => value.ToString(CultureInfo.InvariantCulture);
}
