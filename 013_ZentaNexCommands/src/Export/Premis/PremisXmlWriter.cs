/*
 * Serializes an in-memory PREMIS model into a PREMIS 3.0 XML document using LINQ to XML. Build
 * creates the root element with its namespace, schema-location and version attributes, then
 * appends objects, events, agents and a single rights container. The public Object, Event, Agent
 * and Rights builders can also be called on their own. Their standalone flag decides whether an
 * element carries its own version attribute, which Build leaves off because the root already
 * declares it. The shared helpers Identifier and Term produce the repeated Type/Value pairs and
 * the authority-tagged vocabulary elements.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace ZentaNex.Commands.Export.Premis;

public static class PremisXmlWriter
{
	public const string Namespace = "http://www.loc.gov/premis/v3";

	public const string SchemaLocation =
		"http://www.loc.gov/premis/v3 https://www.loc.gov/standards/premis/v3/premis-v3-0.xsd";

	public const string Version = "3.0";

	public const string Prefix = "premis";

	/// <summary>
	/// Adding a local name to this namespace puts each built element in the PREMIS namespace rather
	/// than in no namespace.
	/// </summary>
	public static readonly XNamespace Premis = Namespace;

	public static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

	public static XDocument Build(PremisModel model)
	{
		// The explicit xmlns attributes bind the "premis" and "xsi" prefixes, so the writer emits
		// those prefixes. The xsi:type strings such as "premis:file" are plain text that name a
		// prefix, so they need "premis" declared in scope.
		var root = new XElement(Premis + Prefix,
			new XAttribute(XNamespace.Xmlns + Prefix, Namespace),
			new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
			new XAttribute(Xsi + "schemaLocation", SchemaLocation),
			new XAttribute("version", Version));
		// Children are grouped by kind in a fixed order: all objects, then all events, then all
		// agents, then rights.
		foreach (var premisObject in model.Objects) root.Add(Object(premisObject, standalone: false));
		foreach (var premisEvent in model.Events) root.Add(Event(premisEvent, standalone: false));
		foreach (var agent in model.Agents) root.Add(Agent(agent, standalone: false));
		// All statements share one rights element, and that element is skipped entirely when the
		// model has no rights.
		if (model.Rights.Count > 0) root.Add(Rights(model.Rights, standalone: false));
		return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
	}

	public static XElement Object(PremisObject premisObject, bool standalone)
	{
		// Any category other than IntellectualEntity or Representation, including File, maps to
		// the "file" type.
		var kind = premisObject.Category switch
		{
			PremisObjectCategory.IntellectualEntity => "intellectualEntity",
			PremisObjectCategory.Representation => "representation",
			_ => "file",
		};
		var element = new XElement(Premis + "object", new XAttribute(Xsi + "type", "premis:" + kind));
		AddVersion(element, standalone);
		foreach (var identifier in premisObject.Identifiers) element.Add(Identifier("objectIdentifier", identifier));
		foreach (var significant in premisObject.SignificantProperties)
		{
			element.Add(new XElement(Premis + "significantProperties",
				new XElement(Premis + "significantPropertiesType", significant.Type),
				new XElement(Premis + "significantPropertiesValue", significant.Value)));
		}

		// Only File objects get objectCharacteristics, originalName and storage. The last two are
		// added only when their values are non-null.
		if (premisObject.Category == PremisObjectCategory.File)
		{
			element.Add(Characteristics(premisObject));
			if (premisObject.OriginalName != null)
				element.Add(new XElement(Premis + "originalName", premisObject.OriginalName));
			if (premisObject.RelativePath != null)
			{
				// The relative path is written as a URI-type content location after passing
				// through ExportIdentifiers.EscapePath.
				element.Add(new XElement(Premis + "storage", new XElement(Premis + "contentLocation",
					Term("contentLocationType",
						PremisVocabulary.ContentLocationType.UniformResourceIdentifier),
					new XElement(Premis + "contentLocationValue", ExportIdentifiers.EscapePath(premisObject.RelativePath)))));
			}
		}

		foreach (var relationship in premisObject.Relationships)
		{
			var node = new XElement(Premis + "relationship",
				Term("relationshipType", relationship.Type),
				Term("relationshipSubType", relationship.SubType),
				Identifier("relatedObjectIdentifier", relationship.RelatedObject));
			// The related event identifier is optional and, when present, follows the related
			// object identifier.
			if (relationship.RelatedEvent != null) node.Add(Identifier("relatedEventIdentifier", relationship.RelatedEvent));
			element.Add(node);
		}
		foreach (var eventLink in premisObject.LinkingEvents)
			element.Add(Identifier("linkingEventIdentifier", eventLink));
		foreach (var rightsLink in premisObject.LinkingRights)
			element.Add(Identifier("linkingRightsStatementIdentifier", rightsLink));
		return element;
	}

	private static XElement Characteristics(PremisObject file)
	{
		// The composition level is fixed at "0", so each file is described as a single unwrapped
		// bitstream.
		var characteristics = new XElement(Premis + "objectCharacteristics",
			new XElement(Premis + "compositionLevel", "0"));
		foreach (var fixity in file.Fixity)
		{
			characteristics.Add(new XElement(Premis + "fixity",
				Term("messageDigestAlgorithm", fixity.Algorithm),
				new XElement(Premis + "messageDigest", fixity.Digest),
				new XElement(Premis + "messageDigestOriginator", fixity.Originator)));
		}
		// Size is nullable; when present it is formatted with the invariant culture, so 1048576
		// stays "1048576" with no group separators.
		if (file.Size is { } size)
			characteristics.Add(new XElement(Premis + "size", size.ToString(CultureInfo.InvariantCulture)));
		// A missing format falls back to the name "Unknown" with no version or registry key, so
		// formatDesignation is always written.
		var format = file.Format ?? new PremisFormat("Unknown", null, null);
		var designation = new XElement(Premis + "formatDesignation", new XElement(Premis + "formatName", format.Name));
		if (format.Version != null)
			designation.Add(new XElement(Premis + "formatVersion", format.Version));
		var formatElement = new XElement(Premis + "format", designation);
		// The registry block is added only when a registry key exists; the registry name and the
		// specification role are fixed.
		if (format.RegistryKey != null)
		{
			formatElement.Add(new XElement(Premis + "formatRegistry",
				new XElement(Premis + "formatRegistryName", "PRONOM"),
				new XElement(Premis + "formatRegistryKey", format.RegistryKey),
				Term("formatRegistryRole", PremisVocabulary.FormatRegistryRole.Specification)));
		}
		characteristics.Add(formatElement);
		return characteristics;
	}

	public static XElement Event(PremisEvent premisEvent, bool standalone)
	{
		var element = new XElement(Premis + "event");
		AddVersion(element, standalone);
		element.Add(Identifier("eventIdentifier", premisEvent.Identifier));
		element.Add(Term("eventType", premisEvent.Type));
		element.Add(new XElement(Premis + "eventDateTime", Timestamp(premisEvent.DateTime)));
		// A null, empty or whitespace-only detail produces no eventDetailInformation element. A
		// null outcome likewise produces no eventOutcomeInformation element.
		if (!string.IsNullOrWhiteSpace(premisEvent.Detail))
			element.Add(new XElement(Premis + "eventDetailInformation",
				new XElement(Premis + "eventDetail", premisEvent.Detail)));
		if (premisEvent.Outcome != null)
			element.Add(new XElement(Premis + "eventOutcomeInformation",
				Term("eventOutcome", premisEvent.Outcome)));
		foreach (var agent in premisEvent.Agents) element.Add(AgentLink(agent));
		foreach (var target in premisEvent.Objects)
		{
			var link = Identifier("linkingObjectIdentifier", target.Object);
			// The optional role is appended inside the link element, after its Type and Value
			// children.
			if (target.Role != null) link.Add(Term("linkingObjectRole", target.Role));
			element.Add(link);
		}
		return element;
	}

	public static XElement Agent(PremisAgent agent, bool standalone)
	{
		var element = new XElement(Premis + "agent");
		AddVersion(element, standalone);
		element.Add(Identifier("agentIdentifier", agent.Identifier));
		element.Add(new XElement(Premis + "agentName", agent.Name));
		element.Add(Term("agentType", agent.Type));
		if (agent.Version != null) element.Add(new XElement(Premis + "agentVersion", agent.Version));
		return element;
	}

	public static XElement Rights(IEnumerable<PremisRightsStatement> statements, bool standalone)
	{
		var element = new XElement(Premis + "rights");
		AddVersion(element, standalone);
		foreach (var statement in statements)
		{
			var node = new XElement(Premis + "rightsStatement",
				Identifier("rightsStatementIdentifier", statement.Identifier),
				Term("rightsBasis", statement.Basis));
			// A license basis gets licenseInformation. Every other basis gets
			// otherRightsInformation, whose basis text falls back to "other" when OtherBasis is
			// null.
			if (statement.Basis == PremisVocabulary.RightsBasis.License)
			{
				node.Add(License(statement));
			}
			else
			{
				var other = new XElement(Premis + "otherRightsInformation",
					new XElement(Premis + "otherRightsBasis", statement.OtherBasis ?? "other"));
				foreach (var note in statement.OtherNotes)
					other.Add(new XElement(Premis + "otherRightsNote", note));
				node.Add(other);
			}
			foreach (var target in statement.Objects) node.Add(Identifier("linkingObjectIdentifier", target));
			foreach (var agent in statement.Agents) node.Add(AgentLink(agent));
			element.Add(node);
		}
		return element;
	}

	/// <summary>
	/// Each of the three license parts is optional; if all are null, the result is an empty
	/// licenseInformation element.
	/// </summary>
	private static XElement License(PremisRightsStatement statement)
	{
		var license = new XElement(Premis + "licenseInformation");
		if (statement.LicenseUrl != null)
		{
			license.Add(new XElement(Premis + "licenseDocumentationIdentifier",
				new XElement(Premis + "licenseDocumentationIdentifierType", "URI"),
				new XElement(Premis + "licenseDocumentationIdentifierValue", statement.LicenseUrl)));
		}
		if (statement.LicenseTerms != null)
			license.Add(new XElement(Premis + "licenseTerms", statement.LicenseTerms));
		if (statement.LicenseNote != null)
			license.Add(new XElement(Premis + "licenseNote", statement.LicenseNote));
		return license;
	}

	private static XElement AgentLink(PremisAgentLink agent)
	{
		// The role follows the identifier pair, and it is always emitted because Term takes no
		// null check.
		var link = Identifier("linkingAgentIdentifier", agent.Agent);
		link.Add(Term("linkingAgentRole", agent.Role));
		return link;
	}

	/// <summary>
	/// The element name doubles as the child prefix: "eventIdentifier" yields eventIdentifierType
	/// and eventIdentifierValue children.
	/// </summary>
	private static XElement Identifier(string name, PremisIdentifier identifier)
	{
		return new XElement(Premis + name,
			new XElement(Premis + name + "Type", identifier.Type),
			new XElement(Premis + name + "Value", identifier.Value));
	}

	private static XElement Term(string name, PremisTerm term)
	{
		// Scheme, SchemeUri and Uri are never null: every term comes from PremisVocabulary with a
		// constant scheme. The label becomes the element text.
		return new XElement(Premis + name,
			new XAttribute("authority", term.Scheme),
			new XAttribute("authorityURI", term.SchemeUri),
			new XAttribute("valueURI", term.Uri),
			term.Label);
	}

	private static void AddVersion(XElement element, bool standalone)
	{
		// The version attribute is added only for standalone elements, because inside Build it
		// would duplicate the root's version.
		if (standalone) element.Add(new XAttribute("version", Version));
	}

	public static string Timestamp(DateTimeOffset value)
	{
		// Converts to UTC before formatting, so 14:30:05 at offset +02:00 becomes "…T12:30:05Z";
		// fractional seconds are dropped.
		return value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
	}
}
