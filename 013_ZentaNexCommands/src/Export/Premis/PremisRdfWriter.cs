/*
 * Turns a PremisModel into an RDF triple graph and renders it as Turtle. BuildGraph first mints an
 * IRI for every object, event, agent and rights statement into one dictionary keyed by PREMIS
 * identifier. Only then does it write triples, so a relationship, event link or rights link can
 * point at any node whatever order the model lists it in. AddObject, AddEvent, AddAgent and
 * AddRights each write one node's triples, with AddFile and AddIdentifiers as shared helpers.
 * Controlled terms go into the graph as their PremisTerm.Uri, either as type, predicate or object.
 */
using System.Globalization;

namespace ZentaNex.Commands.Export.Premis;

// Serialises the PREMIS model as RDF (Turtle), the structural twin of PremisXmlWriter: the
// PREMIS 3.0 RDF ontology's own property and value-class names, with the internal controlled
// terms as dereferenceable vocabulary URIs, in the PREMIS preferred prefixes.
public static class PremisRdfWriter
{
    /// <summary>The PREMIS 3.0 RDF ontology namespace.</summary>
    public const string Premis = "http://www.loc.gov/premis/rdf/v3/";

    private const string Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";
    private const string Rdfs = "http://www.w3.org/2000/01/rdf-schema#";
    private const string Xsd = "http://www.w3.org/2001/XMLSchema#";
    private const string Dct = "http://purl.org/dc/terms/";
    private const string Dce = "http://purl.org/dc/elements/1.1/";
    private const string Prov = "http://www.w3.org/ns/prov#";
    private const string Skos = "http://www.w3.org/2004/02/skos/core#";
    private const string Foaf = "http://xmlns.com/foaf/0.1/";

    /// <summary>The record count as a datadoc:recordCount, carried alongside the PREMIS policy
    /// link.</summary>
    public const string RecordCount = "https://datadocumentation.org/ns/datadoc#recordCount";

    /// <summary>Renders the PREMIS document as Turtle.</summary>
    public static string Build(PremisModel model) => BuildGraph(model).ToTurtle();

    /// <summary>Builds the PREMIS document as a triple graph: the structural twin of the XML
    /// rendering, in the PREMIS preferred prefixes.</summary>
    public static RdfGraph BuildGraph(PremisModel model)
    {
        RdfGraph graph = new RdfGraph();

        graph.Prefix("premis", Premis);
        graph.Prefix("rdf", Rdf);
        graph.Prefix("rdfs", Rdfs);
        graph.Prefix("xsd", Xsd);
        graph.Prefix("dct", Dct);
        graph.Prefix("dce", Dce);
        graph.Prefix("prov", Prov);
        graph.Prefix("skos", Skos);
        graph.Prefix("foaf", Foaf);
        graph.Prefix("datadoc", "https://datadocumentation.org/ns/datadoc#");
        // These vocabulary prefixes share the PremisVocabulary.Namespace base, so the term URIs
        // from PremisTerm.Uri fall under them.
        graph.Prefix("evType", "http://id.loc.gov/vocabulary/preservation/eventType/");
        graph.Prefix("evOutcome", "http://id.loc.gov/vocabulary/preservation/eventOutcome/");
        graph.Prefix("evRelAgRole", "http://id.loc.gov/vocabulary/preservation/eventRelatedAgentRole/");
        graph.Prefix("evRelObjRole", "http://id.loc.gov/vocabulary/preservation/eventRelatedObjectRole/");
        graph.Prefix("relSubType", "http://id.loc.gov/vocabulary/preservation/relationshipSubType/");
        graph.Prefix("crypHashFunc", "http://id.loc.gov/vocabulary/preservation/cryptographicHashFunctions/");
        graph.Prefix("contLocType", "http://id.loc.gov/vocabulary/preservation/contentLocationType/");
        graph.Prefix("rightsRelAgRole", "http://id.loc.gov/vocabulary/preservation/rightsRelatedAgentRole/");

        // The first object is taken as the dataset, so the model must hold at least one object;
        // with none, the index throws. For a first identifier "ds1" the prefix is "ds1/".
        string datasetPrefix = model.Objects[0].Identifier.Value + "/";

        // Mint drops the dataset prefix with a case-sensitive ordinal check, escapes the remainder
        // and attaches it to MintBase. "ds1/files/a.csv" is minted from "files/a.csv", while a
        // name without the prefix, such as an event identifier "ev1", is minted unchanged.
        string Mint(string name)
        {
            string local = name.StartsWith(datasetPrefix, StringComparison.Ordinal)
                ? name[datasetPrefix.Length..]
                : name;
            return ExportIdentifiers.Fragment(model.MintBase, ExportIdentifiers.EscapePath(local));
        }

        // All four identifier kinds share this map. Assignment by indexer means a repeated
        // identifier keeps the last IRI written, in the order objects, events, agents, rights.
        // Every later lookup throws KeyNotFoundException for an identifier no loop added.
        Dictionary<PremisIdentifier, RdfTerm> subjects = new Dictionary<PremisIdentifier, RdfTerm>();
        foreach (PremisObject premisObject in model.Objects)
        {
            // The intellectual entity is the dataset itself, so it takes the dataset IRI rather
            // than a minted one.
            subjects[premisObject.Identifier] = RdfTerm.Iri(
                premisObject.Category == PremisObjectCategory.IntellectualEntity
                    ? model.DatasetIri
                    : Mint(premisObject.Identifier.Value));
        }

        foreach (PremisEvent premisEvent in model.Events)
        {
            subjects[premisEvent.Identifier] = RdfTerm.Iri(Mint(premisEvent.Identifier.Value));
        }

        foreach (PremisAgent agent in model.Agents)
        {
            // An agent keeps its own Uri only when RdfGraph accepts it as an IRI. Otherwise agent
            // "tool" is minted from "agents/tool", which keeps agent IRIs apart from other minted
            // names.
            subjects[agent.Identifier] = RdfTerm.Iri(
                agent.Uri is not null && RdfGraph.IsValidIri(agent.Uri)
                    ? agent.Uri
                    : Mint("agents/" + agent.Identifier.Value));
        }

        foreach (PremisRightsStatement rights in model.Rights)
        {
            subjects[rights.Identifier] = RdfTerm.Iri(Mint(rights.Identifier.Value));
        }

        // Triples are written only after every subject exists in the map, because the Add methods
        // look up related nodes by identifier.
        foreach (PremisObject premisObject in model.Objects)
        {
            AddObject(graph, premisObject, subjects);
        }

        foreach (PremisEvent premisEvent in model.Events)
        {
            AddEvent(graph, premisEvent, subjects);
        }

        foreach (PremisAgent agent in model.Agents)
        {
            AddAgent(graph, agent, subjects[agent.Identifier]);
        }

        foreach (PremisRightsStatement rights in model.Rights)
        {
            AddRights(graph, rights, subjects);
        }

        return graph;
    }

    private static void AddObject(
        RdfGraph graph,
        PremisObject premisObject,
        Dictionary<PremisIdentifier, RdfTerm> subjects)
    {
        RdfTerm subject = subjects[premisObject.Identifier];

        // Any category other than IntellectualEntity or Representation is typed premis:File.
        graph.AddType(subject, Premis + premisObject.Category switch
        {
            PremisObjectCategory.IntellectualEntity => "IntellectualEntity",
            PremisObjectCategory.Representation => "Representation",
            _ => "File",
        });
        AddIdentifiers(graph, subject, premisObject.Identifiers);

        // Only non-file objects get an rdfs:label. Files carry their name as premis:originalName
        // inside AddFile instead.
        if (premisObject.Category != PremisObjectCategory.File)
        {
            graph.AddLiteral(subject, Rdfs + "label", premisObject.Label);
        }
        else
        {
            AddFile(graph, subject, premisObject);
        }

        foreach (PremisRelationship relationship in premisObject.Relationships)
        {
            // The relationship subtype's vocabulary URI is used directly as the predicate,
            // pointing at the related node's minted IRI.
            graph.Add(subject, relationship.SubType.Uri, subjects[relationship.RelatedObject]);
        }

        foreach (PremisIdentifier rightsId in premisObject.LinkingRights)
        {
            graph.Add(subject, Dct + "rights", subjects[rightsId]);
        }
    }

    private static void AddFile(RdfGraph graph, RdfTerm subject, PremisObject file)
    {
        graph.AddLiteral(subject, Premis + "originalName", file.OriginalName);
        // Files are always written at composition level 0.
        graph.AddTyped(subject, Premis + "compositionLevel", "0", Xsd + "nonNegativeInteger");

        if (file.Size is { } size)
        {
            // Invariant culture keeps the digits free of locale grouping. When Size is null, no
            // size triple is written.
            graph.AddTyped(subject, Premis + "size", size.ToString(CultureInfo.InvariantCulture), Xsd + "nonNegativeInteger");
        }

        foreach (PremisFixity fixity in file.Fixity)
        {
            // Each fixity entry gets its own blank node, typed both premis:Fixity and the hash
            // algorithm's vocabulary URI.
            RdfTerm node = graph.NewBlank("fixity");
            graph.Add(subject, Premis + "fixity", node);
            graph.AddType(node, Premis + "Fixity");
            graph.AddType(node, fixity.Algorithm.Uri);
            graph.AddLiteral(node, Rdf + "value", fixity.Digest);
            graph.AddLiteral(node, Dce + "creator", fixity.Originator);
        }

        if (file.Format is PremisFormat format)
        {
            RdfTerm node = graph.NewBlank("format");
            graph.Add(subject, Dct + "format", node);
            graph.AddType(node, Dct + "FileFormat");
            graph.AddLiteral(node, Rdfs + "label", format.Name);
            graph.AddLiteral(node, Premis + "version", format.Version);
            graph.AddIri(node, Skos + "exactMatch", format.RegistryUri);
        }

        if (file.RelativePath != null)
        {
            RdfTerm node = graph.NewBlank("location");
            graph.Add(subject, Premis + "storedAt", node);
            graph.AddType(node, Premis + "StorageLocation");
            graph.AddType(node, PremisVocabulary.ContentLocationType.UniformResourceIdentifier.Uri);
            // The stored path is escaped the same way minted names are.
            graph.AddLiteral(node, Rdf + "value", ExportIdentifiers.EscapePath(file.RelativePath));
        }

        // Only the first significant property whose type is exactly "record count" is used; any
        // others are not written.
        PremisSignificantProperty? recordCount = file.SignificantProperties.FirstOrDefault(
            property => property.Type == "record count");
        if (recordCount != null)
        {
            // The value string goes in unchanged as an xsd:long literal. The policy node then
            // names the RecordCount property IRI itself as the significant property.
            graph.AddTyped(subject, RecordCount, recordCount.Value, Xsd + "long");
            RdfTerm policy = graph.NewBlank("significant");
            graph.Add(subject, Premis + "policy", policy);
            graph.AddType(policy, Premis + "SignificantProperties");
            graph.Add(policy, Rdf + "value", RdfTerm.Iri(RecordCount));
        }
    }

    private static void AddEvent(
        RdfGraph graph,
        PremisEvent premisEvent,
        Dictionary<PremisIdentifier, RdfTerm> subjects)
    {
        RdfTerm subject = subjects[premisEvent.Identifier];

        graph.AddType(subject, Premis + "Event");
        graph.AddType(subject, premisEvent.Type.Uri);
        // The identifier is repeated as a literal because the node's IRI is a minted form of it.
        graph.AddLiteral(subject, Dct + "identifier", premisEvent.Identifier.Value);
        // The timestamp comes from the XML writer's formatter, so both renderings print the same
        // instant the same way.
        graph.AddTyped(subject, Prov + "endedAtTime", PremisXmlWriter.Timestamp(premisEvent.DateTime), Xsd + "dateTime");
        graph.AddLiteral(subject, Premis + "note", premisEvent.Detail);
        // Outcome is optional; with none, no premis:outcome triple is written.
        if (premisEvent.Outcome != null)
        {
            graph.Add(subject, Premis + "outcome", RdfTerm.Iri(premisEvent.Outcome.Uri));
        }

        foreach (PremisAgentLink link in premisEvent.Agents)
        {
            graph.Add(subject, link.Role.Uri, subjects[link.Agent]);
        }

        foreach (PremisObjectLink link in premisEvent.Objects)
        {
            RdfTerm obj = subjects[link.Object];
            // A link with no role falls back to prov:used. A role URI, like the agent role above,
            // becomes the predicate.
            graph.Add(subject, link.Role?.Uri ?? Prov + "used", obj);
            // PremisTerm is a record, so this compares scheme, code and label by value. An outcome
            // object also gets the inverse prov:wasGeneratedBy back to the event.
            if (link.Role == PremisVocabulary.EventObjectRole.Outcome)
            {
                graph.Add(obj, Prov + "wasGeneratedBy", subject);
            }
        }
    }

    private static void AddAgent(RdfGraph graph, PremisAgent agent, RdfTerm subject)
    {
        // Software maps to SoftwareAgent and Person to Person. Every other agent type,
        // Organization included, is typed Organization. Software is named by rdfs:label and the
        // rest by foaf:name.
        bool software = agent.Type == PremisVocabulary.AgentType.Software;

        graph.AddType(subject, Premis + (software
            ? "SoftwareAgent"
            : agent.Type == PremisVocabulary.AgentType.Person ? "Person" : "Organization"));
        // Passing the single identifier lets AddIdentifiers skip it when the agent's IRI is the
        // identifier value itself.
        AddIdentifiers(graph, subject, [agent.Identifier]);
        graph.AddLiteral(subject, software ? Rdfs + "label" : Foaf + "name", agent.Name);
        graph.AddLiteral(subject, Premis + "version", agent.Version);
    }

    private static void AddRights(
        RdfGraph graph,
        PremisRightsStatement rights,
        Dictionary<PremisIdentifier, RdfTerm> subjects)
    {
        RdfTerm subject = subjects[rights.Identifier];

        graph.AddLiteral(subject, Dct + "identifier", rights.Identifier.Value);
        if (rights.Basis == PremisVocabulary.RightsBasis.License)
        {
            graph.AddType(subject, Premis + "License");
            // When AddIri reports false, the licence URL is still kept, as a premis:note literal.
            if (!graph.AddIri(subject, Premis + "documentation", rights.LicenseUrl))
            {
                graph.AddLiteral(subject, Premis + "note", rights.LicenseUrl);
            }

            graph.AddLiteral(subject, Premis + "terms", rights.LicenseTerms);
            graph.AddLiteral(subject, Premis + "note", rights.LicenseNote);
        }
        else
        {
            // A non-licence basis is typed premis:RightsBasis and labelled with its free-text
            // basis, followed by each of its notes.
            graph.AddType(subject, Premis + "RightsBasis");
            graph.AddLiteral(subject, Rdfs + "label", rights.OtherBasis);
            foreach (string note in rights.OtherNotes)
            {
                graph.AddLiteral(subject, Premis + "note", note);
            }
        }

        foreach (PremisIdentifier governed in rights.Objects)
        {
            // Each governed object is linked by its mapped IRI, which for the intellectual entity
            // is the dataset IRI.
            graph.Add(subject, Premis + "governs", subjects[governed]);
        }

        foreach (PremisAgentLink link in rights.Agents)
        {
            graph.Add(subject, link.Role.Uri, subjects[link.Agent]);
        }
    }

    private static void AddIdentifiers(
        RdfGraph graph,
        RdfTerm subject,
        IEnumerable<PremisIdentifier> identifiers)
    {
        // The detailed identifier is the node itself, the rest are dcterms:identifier.
        foreach (PremisIdentifier identifier in identifiers.Where(identifier => identifier.Value != subject.Value))
        {
            // An identifier is skipped only when its value is literally the subject IRI text. For
            // an agent minted from "agents/tool", the identifier "tool" differs from the IRI and
            // so is written.
            graph.AddLiteral(subject, Dct + "identifier", identifier.Value);
        }
    }
}
