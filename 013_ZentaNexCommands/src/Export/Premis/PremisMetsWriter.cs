/*
 * Builds a METS XML document that carries PREMIS metadata for one dataset model. Build first gives
 * every non-entity object, event and agent a one-based section ID, then writes the header, the
 * entity's description section, one administrative section, the file section and a physical
 * structural map. Each of these refers back to those IDs through ADMID, DMDID and FILEID
 * attributes. The dictionaries filled at the start are the state that FileSection and StructMap
 * share, so any identifier they look up that is missing from the model throws
 * KeyNotFoundException.
 */
using System.Globalization;
using System.Xml.Linq;

namespace ZentaNex.Commands.Export.Premis;

/// <summary>Writes a PREMIS-in-METS document for a dataset.</summary>
/// <remarks>The METS document binds an intellectual entity to representations, files, and
/// agents, each element's <c>ADMID</c> pointing at the <c>techMD</c>, <c>rightsMD</c>, or
/// <c>digiprovMD</c> section that describes it.</remarks>
public static class PremisMetsWriter
{
    /// <summary>The METS namespace.</summary>
    public const string Namespace = "http://www.loc.gov/METS/";

    /// <summary>
    /// Mets qualifies every METS element name, while XLink qualifies the href and type attributes
    /// on FLocat.
    /// </summary>
    private static readonly XNamespace Mets = "http://www.loc.gov/METS/";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

    /// <summary>The <c>schemaLocation</c> pairs for the METS and PREMIS schemas.</summary>
    public const string SchemaLocation =
        "http://www.loc.gov/METS/ http://www.loc.gov/standards/mets/mets.xsd "
        + "http://www.loc.gov/premis/v3 https://www.loc.gov/standards/premis/v3/premis-v3-0.xsd";

    /// <summary>The intellectual entity's description section.</summary>
    private const string EntitySection = "dmd-1";

    /// <summary>The rights statements' section, referenced from the dataset's structural division.</summary>
    private const string RightsSection = "rights-1";

    /// <summary>Serializes the model as a METS document.</summary>
    public static XDocument Build(PremisModel model)
    {
        // First throws InvalidOperationException when the model has no intellectual entity. Only
        // the first entity goes into the description section, and every other object,
        // representations included, becomes a component.
        var entity = model.Objects.First(premisObject => premisObject.Category == PremisObjectCategory.IntellectualEntity);
        var components = model.Objects.Where(premisObject => premisObject.Category != PremisObjectCategory.IntellectualEntity).ToList();

        var techSection = new Dictionary<PremisIdentifier, string>();
        for (var i = 0; i < components.Count; i++)
        {
            // IDs follow list order, so three components get tech-1, tech-2 and tech-3. A repeated
            // identifier overwrites its earlier entry and keeps the later number.
            techSection[components[i].Identifier] = "tech-" + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        var eventSection = new Dictionary<PremisIdentifier, string>();
        for (var i = 0; i < model.Events.Count; i++)
        {
            eventSection[model.Events[i].Identifier] = "event-" + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // Agents linked from any event become digiprovMD sections with the prefix agent-, and all
        // other agents become rightsMD sections with the prefix rights-agent-. N is the agent's
        // position in model.Agents, so the numbering is shared across both prefixes: agents A
        // (event), B, C (event) yield agent-1, rights-agent-2, agent-3.
        var eventAgents = model.Events.SelectMany(premisEvent => premisEvent.Agents).Select(link => link.Agent).ToHashSet();
        var agentSection = new Dictionary<PremisIdentifier, string>();
        for (var i = 0; i < model.Agents.Count; i++)
        {
            var prefix = eventAgents.Contains(model.Agents[i].Identifier) ? "agent-" : "rights-agent-";
            agentSection[model.Agents[i].Identifier] = prefix + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        var mets = new XElement(
            Mets + "mets",
            new XAttribute(XNamespace.Xmlns + "mets", Namespace),
            new XAttribute(XNamespace.Xmlns + "xlink", XLink.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "premis", "http://www.loc.gov/premis/v3"),
            new XAttribute(XNamespace.Xmlns + "xsi", PremisXmlWriter.Xsi.NamespaceName),
            new XAttribute(PremisXmlWriter.Xsi + "schemaLocation", SchemaLocation),
            new XAttribute("OBJID", model.DatasetIdentifier));
        // LABEL is written only when the title has non-whitespace text, and StructMap applies the
        // same test.
        if (!string.IsNullOrWhiteSpace(model.Title))
        {
            mets.Add(new XAttribute("LABEL", model.Title));
        }

        mets.Add(new XAttribute("TYPE", "Dataset"));
        mets.Add(Header(model));
        // The ID dmd-1 is what the root division's DMDID points at in StructMap.
        mets.Add(new XElement(Mets + "dmdSec", new XAttribute("ID", EntitySection), Wrap("PREMIS:OBJECT", PremisXmlWriter.Object(entity, standalone: true))));

        var amd = new XElement(Mets + "amdSec", new XAttribute("ID", "amd-1"));
        foreach (var premisObject in components)
        {
            amd.Add(new XElement(Mets + "techMD", new XAttribute("ID", techSection[premisObject.Identifier]), Wrap("PREMIS:OBJECT", PremisXmlWriter.Object(premisObject, standalone: true))));
        }

        // All rights statements share one rightsMD section. Its ADMID lists every agent that any
        // statement names, with duplicates removed by AddReferences. StructMap references this
        // section under the same Count > 0 condition.
        if (model.Rights.Count > 0)
        {
            var rightsMd = new XElement(Mets + "rightsMD", new XAttribute("ID", RightsSection));
            AddReferences(rightsMd, "ADMID", model.Rights.SelectMany(statement => statement.Agents).Select(link => agentSection[link.Agent]));
            rightsMd.Add(Wrap("PREMIS:RIGHTS", PremisXmlWriter.Rights(model.Rights, standalone: true)));
            amd.Add(rightsMd);
        }

        // Within amdSec the order is techMD for each component, the shared rights section,
        // non-event agents, events, and then event agents.
        foreach (var agent in model.Agents.Where(agent => !eventAgents.Contains(agent.Identifier)))
        {
            amd.Add(new XElement(Mets + "rightsMD", new XAttribute("ID", agentSection[agent.Identifier]), Wrap("PREMIS:AGENT", PremisXmlWriter.Agent(agent, standalone: true))));
        }

        foreach (var premisEvent in model.Events)
        {
            var digiprov = new XElement(Mets + "digiprovMD", new XAttribute("ID", eventSection[premisEvent.Identifier]));
            // An event agent that is absent from model.Agents has no entry in agentSection and
            // throws here.
            AddReferences(digiprov, "ADMID", premisEvent.Agents.Select(link => agentSection[link.Agent]));
            digiprov.Add(Wrap("PREMIS:EVENT", PremisXmlWriter.Event(premisEvent, standalone: true)));
            amd.Add(digiprov);
        }

        foreach (var agent in model.Agents.Where(agent => eventAgents.Contains(agent.Identifier)))
        {
            amd.Add(new XElement(Mets + "digiprovMD", new XAttribute("ID", agentSection[agent.Identifier]), Wrap("PREMIS:AGENT", PremisXmlWriter.Agent(agent, standalone: true))));
        }

        mets.Add(amd);

        // Files filters Objects by the File category. Materializing the result keeps the indexes
        // used for file-N stable for both FileSection and StructMap.
        var files = model.Files.ToList();
        var fileIds = new Dictionary<PremisIdentifier, string>();

        for (var i = 0; i < files.Count; i++)
        {
            fileIds[files[i].Identifier] = "file-" + (i + 1).ToString(CultureInfo.InvariantCulture);
        }

        // With no files, fileSec is left out and the structural map holds only the root division.
        if (files.Count > 0)
        {
            mets.Add(FileSection(files, fileIds, objectSections: techSection, eventSections: eventSection));
        }

        mets.Add(StructMap(model, entity, files, fileIds, objectSections: techSection, eventSections: eventSection));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), mets);
    }

    private static XElement Header(PremisModel model)
    {
        var header = new XElement(Mets + "metsHdr");
        // CREATEDATE is written only when the model has a creation time.
        if (model.Created is { } created)
        {
            header.Add(new XAttribute("CREATEDATE", PremisXmlWriter.Timestamp(created)));
        }

        var agent = new XElement(
            Mets + "agent",
            new XAttribute("ROLE", "CREATOR"),
            new XAttribute("TYPE", "OTHER"),
            new XAttribute("OTHERTYPE", "SOFTWARE"),
            new XElement(Mets + "name", "Renbetra Datasets"));
        // The note element is added only when a version is available.
        if (ExportSoftware.Version is { } version)
        {
            agent.Add(new XElement(Mets + "note", version));
        }

        header.Add(agent);
        return header;
    }

    /// <summary>
    /// Puts a PREMIS fragment inside mdWrap/xmlData and tags it with the given MDTYPE.
    /// </summary>
    private static XElement Wrap(string metadataType, XElement content)
        => new(Mets + "mdWrap", new XAttribute("MDTYPE", metadataType), new XElement(Mets + "xmlData", content));

    private static XElement FileSection(List<PremisObject> files, Dictionary<PremisIdentifier, string> fileIds, Dictionary<PremisIdentifier, string> objectSections, Dictionary<PremisIdentifier, string> eventSections)
    {
        var fileSec = new XElement(Mets + "fileSec");
        // A null Role counts as Data, the enum's zero value. Groups are sorted by enum value
        // (Data, Documentation, Metadata), and USE holds the member name.
        foreach (var group in files.GroupBy(file => file.Role.GetValueOrDefault()).OrderBy(group => group.Key))
        {
            var fileGrp = new XElement(Mets + "fileGrp", new XAttribute("USE", group.Key.ToString()));
            foreach (var file in group)
            {
                var fileElement = new XElement(Mets + "file", new XAttribute("ID", fileIds[file.Identifier]));
                if (file.Format?.MediaType is not null)
                {
                    fileElement.Add(new XAttribute("MIMETYPE", file.Format.MediaType));
                }

                if (file.Size is { } size)
                {
                    fileElement.Add(new XAttribute("SIZE", size.ToString(CultureInfo.InvariantCulture)));
                }

                if (file.Written is { } written)
                {
                    fileElement.Add(new XAttribute("CREATED", PremisXmlWriter.Timestamp(written)));
                }

                // Only the first SHA-256 fixity is exported, so digests from other algorithms do
                // not reach CHECKSUM.
                var fixity = file.Fixity.FirstOrDefault(fixity => fixity.Algorithm == PremisVocabulary.HashFunction.Sha256);
                if (fixity is not null)
                {
                    fileElement.Add(new XAttribute("CHECKSUM", fixity.Digest));
                    fileElement.Add(new XAttribute("CHECKSUMTYPE", "SHA-256"));
                }

                // The file's own techMD comes first, followed by the events it links to. A
                // component missing from techSection or an unknown event throws.
                AddReferences(fileElement, "ADMID", [objectSections[file.Identifier], .. file.LinkingEvents.Select(eventId => eventSections[eventId])]);
                // The href is the escaped relative path, or the label when the path is null.
                fileElement.Add(new XElement(
                    Mets + "FLocat",
                    new XAttribute("LOCTYPE", "URL"),
                    new XAttribute(XLink + "type", "simple"),
                    new XAttribute(XLink + "href", ExportIdentifiers.EscapePath(file.RelativePath ?? file.Label))));
                fileGrp.Add(fileElement);
            }

            fileSec.Add(fileGrp);
        }

        return fileSec;
    }

    private static XElement StructMap(PremisModel model, PremisObject entity, List<PremisObject> files, Dictionary<PremisIdentifier, string> fileIds, Dictionary<PremisIdentifier, string> objectSections, Dictionary<PremisIdentifier, string> eventSections)
    {
        var structMap = new XElement(
            Mets + "structMap",
            new XAttribute("ID", "structmap-1"),
            new XAttribute("TYPE", "physical"));
        var root = new XElement(Mets + "div", new XAttribute("TYPE", "Dataset"));
        if (!string.IsNullOrWhiteSpace(model.Title))
        {
            root.Add(new XAttribute("LABEL", model.Title));
        }

        root.Add(new XAttribute("DMDID", EntitySection));
        // This sequence is lazy, so the event lookups run inside AddReferences. Prepending keeps
        // rights-1 ahead of the events.
        var linkedEvents = entity.LinkingEvents.Select(eventId => eventSections[eventId]);
        AddReferences(root, "ADMID", model.Rights.Count > 0 ? linkedEvents.Prepend(RightsSection) : linkedEvents);

        // Maps each object that a representation includes to that representation. If two
        // representations include the same file, the later one wins.
        var representationOf = new Dictionary<PremisIdentifier, PremisObject>();
        foreach (var representation in model.Objects.Where(premisObject => premisObject.Category == PremisObjectCategory.Representation))
        {
            foreach (var relationship in representation.Relationships.Where(relationship => relationship.SubType == PremisVocabulary.RelationshipSubType.Includes))
            {
                representationOf[relationship.RelatedObject] = representation;
            }
        }

        // Groups files by the text before the last slash, so data/raw/a.csv goes to data/raw,
        // while a.csv or a null path goes to the empty key. Root files are sorted first, and the
        // stable OrderBy keeps every other directory in first-appearance order.
        foreach (var directory in files.GroupBy(file =>
        {
            var path = file.RelativePath ?? string.Empty;
            var slash = path.LastIndexOf('/');
            return slash < 0 ? string.Empty : path[..slash];
        }).OrderBy(group => group.Key.Length == 0 ? 0 : 1))
        {
            var parent = root;
            if (directory.Key.Length > 0)
            {
                // Directory divisions sit directly under the root and are labelled with the full
                // path, so nested folders are not nested divisions.
                parent = new XElement(Mets + "div", new XAttribute("TYPE", "Directory"), new XAttribute("LABEL", directory.Key));
                root.Add(parent);
            }

            // Files without a representation come first and attach to the directory itself. A
            // representation with files in several directories gets a separate division in each
            // one, all pointing at its techMD.
            foreach (var variable in directory.GroupBy(file => representationOf.GetValueOrDefault(file.Identifier)).OrderBy(group => group.Key is null ? 0 : 1))
            {
                var var = parent;
                if (variable.Key is not null)
                {
                    var = new XElement(
                        Mets + "div",
                        new XAttribute("TYPE", "Representation"),
                        new XAttribute("LABEL", variable.Key.Label),
                        new XAttribute("ADMID", objectSections[variable.Key.Identifier]));
                    parent.Add(var);
                }

                // Writes one fptr per file, in model order, to the representation division or else
                // to the directory.
                var.Add(variable.Select(file => new XElement(Mets + "fptr", new XAttribute("FILEID", fileIds[file.Identifier]))));
            }
        }

        structMap.Add(root);
        return structMap;
    }

    /// <summary>Adds a whitespace-separated identifier attribute, omitting it when empty.</summary>
    private static void AddReferences(XElement element, string attribute, IEnumerable<string> identifiers)
    {
        // Distinct keeps the first occurrence of each ID in order, and an empty result adds no
        // attribute at all.
        var distinct = identifiers.Distinct(StringComparer.Ordinal).ToList();
        if (distinct.Count > 0)
        {
            element.Add(new XAttribute(attribute, string.Join(' ', distinct)));
        }
    }
}
