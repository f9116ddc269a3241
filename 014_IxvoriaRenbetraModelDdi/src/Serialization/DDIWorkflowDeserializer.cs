/*
 * Reads DDI 3.1 XML into the in-memory model in two stages: it first rewrites the XML in place so
 * that every identifier, reference and version has one GUID-based form, and then builds model
 * items from that XML. HarmonizeIdentifiers is the rewrite stage and must run before
 * GetDdiInstance, because the builder turns an id that is not a GUID into a fresh identifier on
 * every read. Building also has two passes. PopulateObjects collects every note and fills the
 * reusable items found anywhere in the document, and then the instance tree is walked from its
 * root. Each item type has three parts: a triple-keyed getter that caches an unpopulated shell
 * before any child is read, a node-based getter that returns the cached item once it is populated,
 * and a Populate method that fills the item and sets IsPopulated, so repeated references and
 * cycles resolve to one instance. Control constructs are also kept in a private activities map,
 * which lets branch, loop and sequence references find them.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Ixvoria.Renbetra.Model;
using System.Linq;
using System.Xml.Linq;
using Serilog;
using Ixvoria.Renbetra.Model.Repository;
using System.Globalization;
using Ixvoria.Renbetra.Model.Ddi.Compat;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Backing store for the ItemCache property. It stays null until the constructor sets it or
        /// the property getter first creates an empty cache under itemCacheLock.
        /// </summary>
        private ItemCache itemCache;

        /// <summary>
        /// Holds every control-construct activity made by the triple-based activity getters, keyed
        /// by identifier triple. While, until, loop, if-else, sequence and instrument population
        /// look referenced constructs up here, so targets must be registered before their referrers
        /// are populated; InstantiatePopulateControlConstructs registers all of them before it
        /// populates any.
        /// </summary>
        private Dictionary<IdentifierTriple, ActivityBase> activities = new Dictionary<IdentifierTriple, ActivityBase>();
       
        /// <summary>
        /// Notes from the whole document, filled first by PopulateObjects. Getter overloads that
        /// take no notes argument pass this collection on, so items reached through them see
        /// document notes only after PopulateObjects has run.
        /// </summary>
        private Collection<Note> notes = new Collection<Note>();

        /// <summary>
        /// Guards the one-time creation of a private cache in the ItemCache getter.
        /// </summary>
        private object itemCacheLock = new object();
        
        /// <summary>
        /// Separator for the space-delimited missingValue attribute read in
        /// PopulateCommonResponseDomain.
        /// </summary>
        private readonly string[] splitSpace = new string[] { " " };

        private Ddi32Deserializer ddi32Deserializer = new Ddi32Deserializer();

        #region Constructor

        /// <summary>
        /// Leaves the cache unset; the ItemCache property creates a private one on first use.
        /// </summary>
        public DDIWorkflowDeserializer() : base()
        {

        }

        /// <summary>
        /// Uses a cache supplied by the caller. Items already in it are returned instead of rebuilt
        /// whenever they are marked populated, and items built here become visible to every other
        /// user of the same cache.
        /// </summary>
        public DDIWorkflowDeserializer(ItemCache itemCache) : this()
        {
            if (itemCache == null)
            {
                throw new ArgumentNullException("itemCache");
            }

            this.itemCache = itemCache;
        }

        #endregion

        #region Populate and Instantiate Methods

        /// <summary>
        /// Builds and fills the reusable items of the whole document before the instance tree is
        /// walked. Apart from notes, each Instantiate method searches with a '//' path, which
        /// starts at the document root whatever node is passed. Every getter caches a shell before
        /// it reads children, so a reference met before its target element only creates a shell,
        /// and that shell is filled when the target element's own pass reaches it.
        /// </summary>
        private void PopulateObjects(XmlNode node)
        {
            // Notes must be first for Base.Load and Base.Save.
            InstantiatePopulateNotes(node, notes);
            // Organizations are filled before the concept, universe and later passes, so
            // references to them met in those passes find populated objects.
            InstantiatePopulateOrganizations(node);
            InstantiatePopulateConcepts(node);
            InstantiatePopulateUniverses(node);
            InstantiatePopulateInterviewerInstructions(node);
            // Categories are filled before code schemes, so the codes of each scheme link to
            // categories that are already populated.
            InstantiatePopulateCategories(node);
            InstantiatePopulateCodeSchemes(node);
            // Questions are filled before control constructs and variables, which both reference
            // questions by triple through the cache.
            InstantiatePopulateQuestions(node);
            // Control constructs use their own two-pass scheme: every construct is registered
            // first and then populated from a parked XML node.
            InstantiatePopulateControlConstructs(node);
            // Variables come before variable groups, so the members of a group are already
            // populated when the group resolves them by triple.
            InstantiatePopulateVariables(node);
            InstantiatePopulateVariableGroups(node);
 

        }


        #endregion

        #region DDI Harmonization Methods




        /// <summary>
        /// Rewrites a DDI 3.1 document in place so that every maintainable, versionable and
        /// identifiable ends up with a GUID id, maintainables and versionables have a version, and
        /// maintainables an agency. Every reference is rewritten as ID, IdentifyingAgency and
        /// Version children that point at those GUIDs. Problems are recorded in the returned result
        /// and are not thrown. The steps run in a fixed order: URN references are expanded, then
        /// scheme context is copied into references, then missing attributes are filled, then
        /// identifiables and versionables are renamed, then maintainables are renamed, and last of
        /// all plain references are rewritten.
        /// </summary>
        public HarmonizationResult HarmonizeIdentifiers(XmlElement element, XmlDocument doc)
        {
            HarmonizationResult result = new HarmonizationResult();

            // Only the namespace URI of the given element is checked. A URI without "3_1" returns
            // at once with one error, before anything in the document changes and without the
            // summary error that is added at the end.
            if (!element.NamespaceURI.Contains("3_1"))
            {
                result.AddError("The XML Document does not use DDI version 3.1.", element);
                return result;
            }
            // Convert URN IDs.
            DDIWorkflowSerializer s = new DDIWorkflowSerializer();
            // Each r:URN child of an element flagged isReference is replaced by ID,
            // IdentifyingAgency and Version children. Because the path begins with '//', the whole
            // document is searched, not just the subtree of element.
            foreach (XmlNode referenceNode in element.SelectNodes("//*[@isReference]/r:URN", NsManager))
            {
                // ParseUrn records its own error for a malformed URN. This adds an "Unknown URN
                // reference" error as well, and the reference is left unchanged.
                Tuple<string, string, string, string, string> parsed = ParseUrn(referenceNode.InnerText, result, referenceNode);
                if (parsed == null)
                {
                    result.AddError("Unknown URN reference: " + referenceNode.InnerText, referenceNode);
                    continue;
                }

                string agencyId = parsed.Item1;
                string id = parsed.Item2;
                string version = parsed.Item3;

                string childId = parsed.Item4;
                string childVersion = parsed.Item5;

                // The element that owns the URN is the reference itself, and it receives the
                // rewritten children.
                XmlNode parent = referenceNode.ParentNode;

                if (parent == null)
                {
                    result.AddError("Unknown URN reference: " + referenceNode.InnerText, referenceNode);
                    continue;
                }

                // Not a Reusable structure
                if (childId == null)
                {
                    // A four-part URN names a maintainable directly, so its id, agency and version
                    // become the reference's own children. ClearReferenceNode first removes the
                    // URN and any old ID, IdentifyingAgency or Version children.
                    ClearReferenceNode(parent);
                    parent.AppendChild(s.GetSimpleElement("r", "ID", id, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "Version", version, doc));
                }
                else
                {
                    // A five-part URN names a child item inside a scheme. The scheme's id and
                    // version go into a fresh r:Scheme element, which replaces any existing one,
                    // and the child's id and version become the reference's own children; both use
                    // the single agency taken from the URN. For example,
                    // "a:b:X:p.S.1.q.r:p.C.2.q.r" gives a Scheme with ID S and version 1, and a
                    // reference with ID C and version 2, both with agency X.
                    ClearReferenceNode(parent);

                    XmlNode scheme = parent["Scheme", NamespaceReusable];
                    if (scheme != null)
                    {
                        parent.RemoveChild(scheme);
                    }
                    scheme = doc.CreateElement("r", "Scheme", NamespaceReusable);
                    scheme.AppendChild(s.GetSimpleElement("r", "ID", id, doc));
                    scheme.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
                    scheme.AppendChild(s.GetSimpleElement("r", "Version", version, doc));

                    parent.AppendChild(scheme);
                    parent.AppendChild(s.GetSimpleElement("r", "ID", childId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "Version", childVersion, doc));
                }
            }

            // A code scheme names its category scheme once. This copies that scheme as an r:Scheme
            // child into every CategoryReference in the code scheme that has neither Scheme nor
            // Module, so the later reference step can resolve category ids that are not GUIDs
            // inside the right scheme.
            foreach (XmlNode categorySchemeReferenceNode in element.SelectNodes("//l:CodeScheme/l:CategorySchemeReference", NsManager))
            {
                // GetBasicReference fills in a missing agency or version with warnings. Only a
                // missing ID, which leaves Item1 null, skips the copy.
                Tuple<string, string, string> cscTuple = GetBasicReference(categorySchemeReferenceNode, result);

                if (cscTuple.Item1 != null)
                {
                    XmlNode codeSchemeNode = categorySchemeReferenceNode.ParentNode;

                    if (codeSchemeNode != null)
                    {
                        foreach (XmlNode categoryReferenceNode in codeSchemeNode.SelectNodes(".//l:CategoryReference", NsManager))
                        {
                            // A reference that already says which scheme or module it belongs to
                            // keeps what it has.
                            if (categoryReferenceNode["Scheme", NamespaceReusable] == null && categoryReferenceNode["Module", NamespaceReusable] == null)
                            {
                                XmlNode schemeNode = doc.CreateElement("Scheme", NamespaceReusable);
                                schemeNode.AppendChild(s.GetSimpleElement("r", "ID", cscTuple.Item1, doc));

                                if (cscTuple.Item2 != null)
                                {
                                    schemeNode.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", cscTuple.Item2, doc));
                                }

                                if (cscTuple.Item3 != null)
                                {
                                    schemeNode.AppendChild(s.GetSimpleElement("r", "Version", cscTuple.Item3, doc));
                                }

                                // The Scheme element goes in front of the reference's existing
                                // children, or becomes the only child when there are none.
                                if (categoryReferenceNode.HasChildNodes)
                                {
                                    categoryReferenceNode.InsertBefore(schemeNode, categoryReferenceNode.FirstChild);
                                }
                                else
                                {
                                    categoryReferenceNode.AppendChild(schemeNode);
                                }
                            }
                        }
                    }
                }
            }


            // Record layouts get the same treatment: their default variable scheme is copied into
            // each VariableReference that has no Scheme or Module.
            foreach (XmlNode representationNode in element.SelectNodes("//p:RecordLayout/p:DefaultVariableSchemeReference", NsManager))
            {
                Tuple<string, string, string> representationTuple = GetBasicReference(representationNode, result);

                if (representationTuple.Item1 != null)
                {
                    XmlNode representationNodeParent = representationNode.ParentNode;

                    if (representationNodeParent != null)
                    {
                        foreach (XmlNode variableReferenceNode in representationNodeParent.SelectNodes(".//p:VariableReference", NsManager))
                        {
                            if (variableReferenceNode["Scheme", NamespaceReusable] == null && variableReferenceNode["Module", NamespaceReusable] == null)
                            {
                                XmlNode schemeNode = doc.CreateElement("Scheme", NamespaceReusable);
                                schemeNode.AppendChild(s.GetSimpleElement("r", "ID", representationTuple.Item1, doc));

                                if (representationTuple.Item2 != null)
                                {
                                    schemeNode.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", representationTuple.Item2, doc));
                                }

                                if (representationTuple.Item3 != null)
                                {
                                    schemeNode.AppendChild(s.GetSimpleElement("r", "Version", representationTuple.Item3, doc));
                                }

                                if (variableReferenceNode.HasChildNodes)
                                {
                                    variableReferenceNode.InsertBefore(schemeNode, variableReferenceNode.FirstChild);
                                }
                                else
                                {
                                    variableReferenceNode.AppendChild(schemeNode);
                                }
                            }
                        }
                    }
                }
            }



            // Collected once here and reused by the attribute checks, the mapping passes and the
            // maintainable rename below.
            XmlNodeList versionableNodes = element.SelectNodes("//*[@isVersionable]", NsManager);
            XmlNodeList maintainableNodes = element.SelectNodes("//*[@isMaintainable]", NsManager);
            XmlNodeList identifiableNodes = element.SelectNodes("//*[@isIdentifiable]", NsManager);

            // The (id, agency, version) keys seen so far, used only to warn about duplicates; a
            // duplicate is still processed like any other maintainable.
            HashSet<Tuple<string, string, string>> maintainableTuples = new HashSet<Tuple<string, string, string>>();
            foreach (XmlNode maintainableNode in maintainableNodes)
            {
                string agencyId = null;
                string version = null;

                // A urn attribute can supply the agency and version when those attributes are
                // missing. Explicit version and agency attributes always take precedence over the
                // URN.
                XmlAttribute urnAttribute = maintainableNode.Attributes["urn"];
                if (urnAttribute != null)
                {
                    Tuple<string, string, string, string, string> parsed = ParseUrn(urnAttribute.InnerText, result, maintainableNode);
                    if (parsed == null)
                    {
                        result.AddError("Unknown URN reference: " + urnAttribute.InnerText, urnAttribute);
                        continue;
                    }
                    else
                    {
                        agencyId = parsed.Item1;
                        version = parsed.Item3;
                    }
                }

                XmlAttribute versionAttribute = maintainableNode.Attributes["version"];
                // When the version attribute is missing, the URN version is used, or else "1.0.0".
                // The result is written back as an attribute, so later passes and
                // GetVersionAttribute read it.
                if (versionAttribute == null)
                {
                    if (version == null)
                    {
                        result.AddMessage("Maintainable found without a version number. Defaulting to 1.0.0: " + maintainableNode.Name, maintainableNode);
                        version = "1.0.0";
                    }
                    else
                    {
                        version = version;
                    }

                    XmlAttribute attribute = doc.CreateAttribute("version");
                    attribute.Value = version;
                    maintainableNode.Attributes.Append(attribute);
                }
                else
                {
                    version = versionAttribute.Value;
                }

                XmlAttribute agencyAttribute = maintainableNode.Attributes["agency"];
                // A missing agency falls back in order to the URN agency, then the nearest
                // enclosing maintainable's agency, then IdentifiableBase.DefaultAgencyId, and
                // finally the literal "int.example". Only the last two fallbacks add a warning;
                // inheriting the agency from a parent adds a message. The chosen value is written
                // back as an attribute.
                if (agencyAttribute == null)
                {
                    if (agencyId == null)
                    {
                        agencyId = GetMaintainableParentAttributeValue(maintainableNode, "agency");

                        if (string.IsNullOrEmpty(agencyId))
                        {
                            if (string.IsNullOrEmpty(IdentifiableBase.DefaultAgencyId))
                            {
                                agencyId = "int.example";
                            }
                            else
                            {
                                agencyId = IdentifiableBase.DefaultAgencyId;
                            }

                            result.AddWarning("Maintainable found without an agency. Defaulting to: " + agencyId + " : " + maintainableNode.Name, maintainableNode);
                        }
                        else
                        {
                            result.AddMessage("Maintainable found without an agency. Defaulting to: " + agencyId + " : " + maintainableNode.Name, maintainableNode);
                        }
                    }
                    else
                    {
                        agencyId = agencyId;
                    }

                    XmlAttribute attribute = doc.CreateAttribute("agency");
                    attribute.Value = agencyId;
                    maintainableNode.Attributes.Append(attribute);
                }
                else
                {
                    agencyId = agencyAttribute.Value;
                }

                // The id checks here only report problems; the actual renaming happens in a later
                // pass.
                if (maintainableNode.Attributes["id"] == null)
                {
                    result.AddError("Maintainable found without an id: " + maintainableNode.Name, maintainableNode);
                }
                else
                {
                    string id = maintainableNode.Attributes["id"].InnerText;
                    if (string.IsNullOrEmpty(id))
                    {
                        result.AddError("Maintainable found with an empty id: " + maintainableNode.Name, maintainableNode);
                    }
                    else
                    {
                        // Check for Uniqueness
                        Tuple<string, string, string> tuple = new Tuple<string, string, string>(id, agencyId, version);

                        // Duplicate keys add a warning but do not make harmonization fail.
                        if (maintainableTuples.Contains(tuple))
                        {
                            result.AddWarning(string.Format("Multiple maintainables found with the same id: {0}:{1}:{2}", id, agencyId, version), maintainableNode);
                        }
                        else
                        {
                            maintainableTuples.Add(tuple);
                        }
                    }
                }

            }




            // Versionables must be unique only within their enclosing maintainable, so the key is
            // (parent id, parent agency, parent version, id, version), with the parent values read
            // from the nearest ancestor flagged isMaintainable.
            HashSet<Tuple<string, string, string, string, string>> versionableTuples = new HashSet<Tuple<string, string, string, string, string>>();
            foreach (XmlNode versionableNode in versionableNodes)
            {
                string agencyId = null;

                XmlAttribute urnAttribute = versionableNode.Attributes["urn"];
                if (urnAttribute != null)
                {
                    Tuple<string, string, string, string, string> parsed = ParseUrn(urnAttribute.InnerText, result, versionableNode);
                    if (parsed == null)
                    {
                        result.AddError("Unknown URN reference: " + urnAttribute.InnerText, urnAttribute);
                        continue;
                    }

                    string agency = parsed.Item1;
                    string id = parsed.Item2;
                    string parentVersion = parsed.Item3;
                    string childAgency = parsed.Item4;
                    agencyId = parsed.Item5;
                }

                XmlAttribute versionAttribute = versionableNode.Attributes["version"];

                string version = null;
                if (versionAttribute == null)
                {
                    if (agencyId == null)
                    {
                        result.AddMessage("Versionable found without a version number. Defaulting to 1.0.0: " + versionableNode.Name, versionableNode);
                        version = "1.0.0";
                    }
                    else
                    {
                        version = agencyId;
                    }

                    XmlAttribute attribute = doc.CreateAttribute("version");
                    attribute.Value = version;
                    versionableNode.Attributes.Append(attribute);
                }
                else
                {
                    version = versionAttribute.Value;
                }



                // As with maintainables, a missing or empty id is reported here as an error.
                if (versionableNode.Attributes["id"] == null)
                {
                    result.AddError("Versionable found without an id: " + versionableNode.Name, versionableNode);
                }
                else
                {
                    string id = versionableNode.Attributes["id"].InnerText;
                    if (string.IsNullOrEmpty(id))
                    {
                        result.AddError("Versionable found with an empty id: " + versionableNode.Name, versionableNode);
                    }
                    else
                    {
                        // Check for Uniqueness
                        string parentId = GetMaintainableParentAttributeValue(versionableNode, "id");
                        string parentAgency = GetMaintainableParentAttributeValue(versionableNode, "agency");
                        string parentVersion = GetMaintainableParentAttributeValue(versionableNode, "version");

                        Tuple<string, string, string, string, string> tuple = new Tuple<string, string, string, string, string>(parentId, parentAgency, parentVersion, id, version);

                        if (versionableTuples.Contains(tuple))
                        {
                            result.AddWarning(string.Format("Multiple versionables found with the same id: {0}:{1}:{2}-{3}:{4}", parentId, parentAgency, parentVersion, id, version), versionableNode);
                        }
                        else
                        {
                            versionableTuples.Add(tuple);
                        }
                    }
                }
            }

            // Maps (enclosing maintainable id as written in the source, source id) to the GUID
            // chosen for a renamed identifiable or versionable. MapIdentifiables fills it and the
            // reference pass below reads it. Keying on the parent gives the same short id
            // different GUIDs when it appears in different schemes.
            Dictionary<Tuple<string, string>, Guid> newIdMapping = new Dictionary<Tuple<string, string>, Guid>();

            // Identifiables and versionables are mapped before maintainable ids are replaced, so
            // the parent ids used as keys are still the original strings, the same strings that
            // references carry in their Scheme or Module children. Both passes share one mapping.
            MapIdentifiables(identifiableNodes, doc, DdiSeparatedIdentificationType.Identifiable, newIdMapping, result);
            MapIdentifiables(versionableNodes, doc, DdiSeparatedIdentificationType.Versionable, newIdMapping, result);

            // Add Extra Versionable ISO IDs in UserID
            foreach (XmlNode node in element.SelectNodes("//*[(@isVersionable) and not(r:UserID[@type='11179-IRDI']) ]", NsManager))
            {
                // Each versionable without an 11179-IRDI UserID gets one, built from its id, its
                // version and the nearest maintainable agency. Nodes renamed in MapIdentifiables
                // already received one and are excluded by the XPath filter.
                string agencyId = GetMaintainableParentAttributeValue(node, "agency");

                Guid id = GetIdAttribute(node, null);
                // GetVersionAttribute keeps the number before the first dot, so the version
                // "1.0.0" written above becomes 1.
                long version = GetVersionAttribute(node);

                string isoIdentifier = DDIWorkflowSerializer.CreateIsoIdentifier(id, version, agencyId);

                XmlElement userId = doc.CreateElement("r", "UserID", NamespaceReusable);

                XmlAttribute typeAttribute = doc.CreateAttribute("type");
                typeAttribute.Value = "11179-IRDI";
                userId.Attributes.Append(typeAttribute);

                XmlText userIdValue = doc.CreateTextNode(isoIdentifier);
                userId.AppendChild(userIdValue);

                // Appended as the last child, unlike the sourceId and IRDI UserIDs that
                // MapIdentifiables inserts at the front.
                node.AppendChild(userId);
            }

            // maintainables maps each maintainable's source id string to the GUID it now has, for
            // the reference pass below.
            Dictionary<string, Guid> maintainables = new Dictionary<string, Guid>();
            Dictionary<Guid, string> insertedMaintainables = new Dictionary<Guid, string>();

            // The maintainable rename pass. Unlike versionables, maintainables are keyed by their
            // id string alone, with no parent, so two maintainables that share an id that is not a
            // GUID get the same GUID.
            foreach (XmlNode maintainableNode in maintainableNodes)
            {
                XmlAttribute urnAttribute = maintainableNode.Attributes["id"];
                if (urnAttribute == null)
                {
                    result.AddError("Maintainable found without an id: " + maintainableNode.Name, maintainableNode);
                    continue;
                }

                string sourceId = maintainableNode.Attributes["id"].InnerText;
                if (string.IsNullOrEmpty(sourceId))
                {
                    result.AddError("Maintainable found with an empty id: " + maintainableNode.Name, maintainableNode);
                    continue;
                }

                Guid newId = new Guid();
                // An id that is already a GUID stays as it is but is still recorded, so references
                // that give that GUID as a string also resolve through maintainables.
                if (Guid.TryParse(sourceId, out newId))
                {
                    maintainables[sourceId] = newId;
                    insertedMaintainables[newId] = sourceId;
                }
                else
                {
                    newId = IdentifierService.GetNewIdentifier();

                    // A repeated source id reuses the GUID generated for its first occurrence, and
                    // the GUID just generated is discarded.
                    if (maintainables.ContainsKey(sourceId))
                    {
                        newId = maintainables[sourceId];
                    }
                    else
                    {
                        maintainables[sourceId] = newId;
                        insertedMaintainables[newId] = sourceId;
                    }

                    // The original string id is kept as a "renbetra:sourceId" UserID, placed as
                    // the first child, so the source name is not lost once the id attribute
                    // becomes a Guid.
                    XmlElement userId = s.GetUserIDType(sourceId, "renbetra:sourceId", doc);
                    if (maintainableNode.HasChildNodes)
                    {
                        maintainableNode.InsertBefore(userId, maintainableNode.FirstChild);
                    }
                    else
                    {
                        maintainableNode.AppendChild(userId);
                    }
                    // urnAttribute holds the id attribute here, so the maintainable's id becomes
                    // the new GUID string.
                    urnAttribute.Value = newId.ToString();

                    // Counts every maintainable or mapped node whose id was replaced.
                    result.ItemsRenamed++;
                }

            }

            // Rewrites every reference that still holds an ID that is not a GUID. Scheme and
            // Module children are flagged isReference themselves but are only read as context for
            // their parent reference, so they are skipped.
            foreach (XmlNode referenceNode in element.SelectNodes("//*[@isReference]", NsManager))
            {
                if (referenceNode.LocalName == "Scheme" || referenceNode.LocalName == "Module")
                {
                    continue;
                }


                string sourceId = null;
                string sourceAgency = null;
                string sourceVersion = null;
                string parentId = null;

                if (referenceNode["URN", NamespaceReusable] != null)
                {
                    // DDI full URN references have already been converted.
                    continue;
                }

                // Retrieve Non-Attribute Information

                Tuple<string, string, string> info = GetBasicReference(referenceNode, result);

                sourceId = info.Item1;
                sourceAgency = info.Item2;
                sourceVersion = info.Item3;

                // A reference without an ID is reported and left as it is.
                if (string.IsNullOrEmpty(sourceId))
                {
                    result.AddError("No ID specified in reference:" + referenceNode.Name, referenceNode);
                    continue;
                }

                Guid newId = new Guid();
                // A reference whose ID is already a GUID is left untouched, including its agency
                // and version.
                if (!Guid.TryParse(sourceId, out newId))
                {
                    // The placeholder id "DUMMY", in any letter case, becomes a reference to the
                    // empty GUID with the default agency and the version "1.0.0".
                    if (string.Compare(sourceId, "DUMMY", true) == 0)
                    {
                        sourceId = Guid.Empty.ToString();
                        ClearReferenceNode(referenceNode);
                        referenceNode.AppendChild(s.GetSimpleElement("r", "ID", sourceId, doc));
                        referenceNode.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", IdentifiableBase.DefaultAgencyId, doc));
                        referenceNode.AppendChild(s.GetSimpleElement("r", "Version", "1.0.0", doc));
                        continue;
                    }

                    // For a reference inside a scheme or module, the container's id as written
                    // becomes the parent key, and the container's agency is used when the
                    // reference's own agency resolved to null. A Scheme child takes precedence
                    // over a Module child.
                    if (referenceNode["Scheme", NamespaceReusable] != null)
                    {
                        info = GetBasicReference(referenceNode["Scheme", NamespaceReusable], result);
                        parentId = info.Item1;

                        if (sourceAgency == null)
                        {
                            sourceAgency = info.Item2;
                        }

                        string schemeVersion = info.Item3;
                    }
                    else if (referenceNode["Module", NamespaceReusable] != null)
                    {
                        info = GetBasicReference(referenceNode["Module", NamespaceReusable], result);
                        parentId = info.Item1;

                        if (sourceAgency == null)
                        {
                            sourceAgency = info.Item2;
                        }

                        string schemeVersion = info.Item3;
                    }

                    // When there's a scheme, we need to look it up without using strings, as we don't know the version.
                    if (parentId != null)
                    {
                        // Looks up the GUID that MapIdentifiables assigned to this id under this
                        // container. An id that is not in the map is an error, and the reference
                        // is left unchanged.
                        Tuple<string, string> tup = new Tuple<string, string>(parentId, sourceId);
                        if (newIdMapping.ContainsKey(tup))
                        {
                            sourceId = newIdMapping[tup].ToString();
                        }
                        else
                        {
                            result.AddError(string.Format("Reference to an unknown non-maintainable object: {0}:{1}", parentId, sourceId), referenceNode);
                            continue;
                        }
                    }
                    else
                    {
                        // Lookup object using UniqueID String.
                        if (maintainables.ContainsKey(sourceId))
                        {
                            // Without a container, the id is first tried as a maintainable's
                            // source id.
                            sourceId = maintainables[sourceId].ToString();
                        }
                        else
                        {
                            // Otherwise every mapped identifiable or versionable with this id,
                            // under any parent, is counted. Exactly one match is accepted, with a
                            // warning; no match or several matches is an error. For example, two
                            // code schemes that each hold an item "Q1" make a bare reference to
                            // "Q1" ambiguous. A warning is added for every match, even when the
                            // reference is then rejected as ambiguous.
                            int found = 0;
                            string matchedId = null;
                            foreach (KeyValuePair<Tuple<string, string>, Guid> kv in newIdMapping)
                            {
                                if (kv.Key.Item2 == sourceId)
                                {
                                    found++;
                                    matchedId = kv.Value.ToString();
                                    result.AddWarning("Reference to an unknown object, or ambiguous parent maintainable. Making an assumption based on items in Document. Use Scheme, Module, or URN elements in the reference: " + matchedId, referenceNode);
                                }
                            }

                            if (found == 0 || found > 1)
                            {
                                result.AddError("Reference to an unknown object, or ambiguous parent maintainable. Use Scheme, Module, or URN elements in the reference: " + sourceId, referenceNode);
                                continue;
                            }

                            sourceId = matchedId;
                        }
                    }

                    // The reference gets the resolved GUID with the agency and version found
                    // above. Any Scheme or Module child stays in place, because ClearReferenceNode
                    // removes only ID, agency, version and URN children.
                    ClearReferenceNode(referenceNode);
                    referenceNode.AppendChild(s.GetSimpleElement("r", "ID", sourceId, doc));
                    referenceNode.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", sourceAgency, doc));
                    referenceNode.AppendChild(s.GetSimpleElement("r", "Version", sourceVersion, doc));
                }
            }

            // Rewrites older RecordRelationship notes into the "renbetra:" form. It then re-points
            // each note's Content at the current 11179-IRDI of the item it names.
            foreach (XmlNode relationshipNode in element.SelectNodes("//r:Note/r:Relationship/r:RelationshipDescription", NsManager))
            {
                if (relationshipNode.InnerText != null)
                {
                    // Only convert if it's old
                    if (!relationshipNode.InnerText.StartsWith("renbetra", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Older descriptions carry some other prefix but end in one of two known
                        // suffixes; only those are renamed and have their Content re-pointed.
                        // Descriptions that already start with "renbetra", in any letter case, are
                        // skipped, and unrecognised ones are left as they are.
                        bool convert = false;
                        if (relationshipNode.InnerText.Contains(":RecordRelationship:Source:LogicalRecordReference"))
                        {
                            relationshipNode.InnerText = "renbetra:RecordRelationship:Source:LogicalRecordReference";
                            convert = true;
                        }
                        else if (relationshipNode.InnerText.Contains(":RecordRelationship:Target:VariableReference"))
                        {
                            relationshipNode.InnerText = "renbetra:RecordRelationship:Target:VariableReference";
                            convert = true;
                        }

                        if (convert == true)
                        {
                            XmlNode relationshipNodeParent = relationshipNode.ParentNode;
                            if (relationshipNodeParent == null)
                            {
                                result.AddWarning("Could not find parent Relationship in RecordRelationship note", relationshipNode);
                                continue;
                            }

                            XmlNode noteNode = relationshipNodeParent.ParentNode;
                            if (noteNode == null)
                            {
                                result.AddWarning("Could not find parent Note in RecordRelationship note", noteNode);
                                continue;
                            }

                            // The Content element is expected to be the Note's last child. Any
                            // other last child makes the code skip the note with a warning.
                            XmlNode contentNode = noteNode.LastChild; // Hack to get Content
                            if ( contentNode == null || contentNode.LocalName != "Content")
                            {
                                result.AddWarning("Could not find Content in RecordRelationship note", noteNode);
                                continue;
                            }

                            string content = contentNode.InnerText;
                            if (string.IsNullOrEmpty(content))
                            {
                                result.AddWarning("Empty Content in RecordRelationship note", contentNode);
                                continue;
                            }

                            // Convert from URN to 11179-IRDI
                            int count = 0;
                            // The Content must be an IRDI of the form agency:guid:version, so
                            // exactly two colons are required. A URN with more parts fails this
                            // check and the note keeps its old Content.
                            foreach (char c in content)
                            {
                                if (c == ':')
                                {
                                    count++;
                                }
                            }

                            if (count != 2)
                            {
                                result.AddWarning("Three parts are required in a 11179-IRDI userid", contentNode);
                                continue;
                            }

                            XmlNode userIdNode = null;
                            // A linear search over every 11179-IRDI UserID in the document for one
                            // with the same text; the first match wins.
                            foreach (XmlNode candidateNode in element.SelectNodes("//r:UserID[@type='11179-IRDI']", NsManager))
                            {
                                if (candidateNode.InnerText == content)
                                {
                                    userIdNode = candidateNode;
                                    break;
                                }
                            }

                            if (userIdNode == null)
                            {
                                result.AddWarning("11179-IRDI in a RecordRelationship Note does not exist in this Document: " + content, contentNode);
                                continue;
                            }

                            // The Content is rebuilt from the version info of the element that
                            // owns the matched UserID. GetVersionInfo itself prefers that
                            // element's IRDI UserID when one parses.
                            IdentifierTriple info = GetVersionInfo(userIdNode.ParentNode);
                            contentNode.InnerText = DDIWorkflowSerializer.CreateIsoIdentifier(info);
                        }

                    }
                }
            }

            // Success depends only on errors; warnings and messages gathered above have no effect
            // on it.
            if (result.Errors.Count == 0)
            {
                result.Success = true;
            }
            else
            {
                HarmonizationError newError = new HarmonizationError
                {
                    Message = "The DDI file failed second level validation. Please fix these errors before proceeding.",
                    Type = MessageType.Error
                };

                // The summary error is inserted first, so callers that list errors show it before
                // the details.
                result.Errors.Insert(0, newError);
            }

            return result;
        }

        /// <summary>
        /// Splits on ':' and accepts only four or five parts. Part 2 is the agency, and part 3, plus
        /// part 4 when there are five parts, must each split on '.' into exactly five pieces.
        /// Pieces 1 and 2 are read from each of those. For example, "a:b:X:p.q.r.s.t" gives agency X,
        /// id q and version r, with no child values.
        /// </summary>
        private Tuple<string, string, string, string, string> ParseUrn(string urn, HarmonizationResult result, XmlNode node)
        {
            string childId = null;
            string childVersion = null;

            string agencyId = null;
            string id = null;
            string version = null;

            // The first two colon parts are not read, and within each dotted part only pieces 1
            // and 2 are used. For example, "a:b:X:p.q.r.s.t:p.c.v.s.t" gives agency X, id q,
            // version r, child id c and child version v.
            string[] urnParts = urn.Split(':');
            if (urnParts.Length == 4 || urnParts.Length == 5)
            {
                agencyId = urnParts[2];

                string[] versioningParts = urnParts[3].Split('.');
                if (versioningParts.Length != 5)
                {
                    // Every failure records an error and returns null; callers then add their own
                    // error and skip the node.
                    result.AddError("Invalid URN specified in reference: " + urn, node);
                    return null;
                }
                else
                {
                    id = versioningParts[1];
                    version = versioningParts[2];

                    if (urnParts.Length == 5)
                    {
                        versioningParts = urnParts[4].Split('.');
                        if (versioningParts.Length != 5)
                        {
                            result.AddError("Invalid URN specified in reference: " + urn, node);
                            return null;
                        }

                        childId = versioningParts[1];
                        childVersion = versioningParts[2];
                    }
                }
            }
            else
            {
                result.AddError("Invalid URN specified in reference: " + urn, node);
                return null;
            }

            return new Tuple<string, string, string, string, string>(agencyId, id, version, childId, childVersion);
        }

        /// <summary>
        ///  Delete all Children nodes of a Reference Node
        /// </summary>
        /// <param name="node">Node to clear</param>
        private void ClearReferenceNode(XmlNode node)
        {
            // Only the first URN, ID, IdentifyingAgency and Version children in the reusable
            // namespace are removed. Scheme, Module and any other children stay in place.
            if (node["URN", NamespaceReusable] != null)
            {
                node.RemoveChild(node["URN", NamespaceReusable]);
            }
            if (node["ID", NamespaceReusable] != null)
            {
                node.RemoveChild(node["ID", NamespaceReusable]);
            }
            if (node["IdentifyingAgency", NamespaceReusable] != null)
            {
                node.RemoveChild(node["IdentifyingAgency", NamespaceReusable]);
            }
            if (node["Version", NamespaceReusable] != null)
            {
                node.RemoveChild(node["Version", NamespaceReusable]);
            }
        }

        /// <summary>
        /// Reads the ID, IdentifyingAgency and Version children of a reference into (id, agency,
        /// version), and never throws for missing parts. A missing ID is an error and gives a null
        /// id. A missing agency takes the nearest maintainable ancestor's agency with a warning. A
        /// missing version becomes "1.0.0" with a warning.
        /// </summary>
        private Tuple<string, string, string> GetBasicReference(XmlNode reference, HarmonizationResult result)
        {
            string id = null;
            string agencyId = null;
            string version = null;

            XmlNode child = reference["ID", NamespaceReusable];
            if (child != null)
            {
                id = child.InnerText;
            }
            else
            {
                result.AddError(string.Format("Reference does not contain an id: {0}", reference.LocalName));
            }

            child = reference["IdentifyingAgency", NamespaceReusable];
            if (child != null)
            {
                agencyId = child.InnerText;
            }
            else
            {
                // This can still be null when no enclosing maintainable carries an agency
                // attribute.
                agencyId = GetMaintainableParentAttributeValue(reference, "agency");
                result.AddWarning(string.Format("Reference does not contain an agency id: {0} : {1}", reference.LocalName, id));
            }

            child = reference["Version", NamespaceReusable];
            if (child != null)
            {
                version = child.InnerText;
            }
            else
            {
                version = "1.0.0";
                result.AddWarning(string.Format("Reference does not contain a version number for: {0} : {1}", reference.LocalName, id));
            }
            return new Tuple<string, string, string>(id, agencyId, version);

        }

        /// <summary>
        /// Gives each node in the list whose id is not a GUID a new GUID, and records it in mapping
        /// under (enclosing maintainable id, source id) so that references can find it. A renamed
        /// node keeps its old id in a "renbetra:sourceId" UserID and gains an 11179-IRDI UserID;
        /// both are inserted at the front, with the IRDI first. Nodes whose id is already a GUID
        /// are left unchanged and are not recorded.
        /// </summary>
        private void MapIdentifiables(XmlNodeList nodes, XmlDocument doc, DdiSeparatedIdentificationType idType, Dictionary<Tuple<string, string>, Guid> mapping, HarmonizationResult result)
        {
            // The enum name, "Identifiable" or "Versionable", is used only to label the messages.
            string elementName = Enum.GetName(typeof(DdiSeparatedIdentificationType), idType);

            DDIWorkflowSerializer s = new DDIWorkflowSerializer();
            foreach (XmlNode node in nodes)
            {
                XmlAttribute identifierAttribute = node.Attributes["id"];
                if (identifierAttribute == null)
                {
                    result.AddError(string.Format("{0} found without an ID: {1}", elementName, node.Name), node);
                    continue;
                }

                string sourceId = node.Attributes["id"].InnerText;

                if (string.IsNullOrEmpty(sourceId))
                {
                    // An empty id on a versionable becomes the empty GUID string, which parses as
                    // a GUID and so is not renamed. On an identifiable, an empty id is an error.
                    if (idType == DdiSeparatedIdentificationType.Versionable)
                    {
                        sourceId = Guid.Empty.ToString();
                        node.Attributes["id"].Value = sourceId;
                    }
                    else
                    {
                        result.AddError(string.Format("{0} found with an empty ID: {1}", elementName, node.Name), node);
                        continue;
                    }
                }

                Guid newId = new Guid();
                if (!Guid.TryParse(sourceId, out newId))
                {
                    // The parent is the nearest ancestor flagged isMaintainable that has each
                    // attribute. A missing parent id, agency or version is an error, and the node
                    // is left without a new name.
                    string parentId = GetMaintainableParentAttributeValue(node, "id");
                    string parentAgencyId = GetMaintainableParentAttributeValue(node, "agency");
                    string parentVersion = GetMaintainableParentAttributeValue(node, "version");

                    if (parentId == null)
                    {
                        result.AddError(string.Format("Could not find ID for parent maintainable for {0}: {1}", elementName, sourceId));
                        continue;
                    }

                    if (parentAgencyId == null)
                    {
                        result.AddError(string.Format("Could not find agency ID for parent maintainable for {0}: {1}", elementName, sourceId));
                        continue;
                    }

                    if (parentVersion == null)
                    {
                        result.AddError(string.Format("Could not find version for parent maintainable for {0}: {1}", elementName, sourceId));
                        continue;
                    }

                    newId = IdentifierService.GetNewIdentifier();

                    Tuple<string, string> tup = new Tuple<string, string>(parentId, sourceId);
                    // The same (parent, id) pair seen again, in this pass or the other one, reuses
                    // the first GUID, so both nodes end up with one identifier.
                    if (mapping.ContainsKey(tup))
                    {
                        newId = mapping[tup];
                    }
                    else
                    {
                        mapping.Add(tup, newId);

                    }

                    XmlElement userId = s.GetUserIDType(sourceId, "renbetra:sourceId", doc);
                    if (node.HasChildNodes)
                    {
                        node.InsertBefore(userId, node.FirstChild);
                    }
                    else
                    {
                        node.AppendChild(userId);
                    }

                    // Add Extra ISO ID in UserID
                    long version = GetVersionAttribute(node);
                    // A version of 0, from a missing or unparseable attribute, falls back to the
                    // parent's version; for example "2.1.0" gives 2.
                    if (version == 0)
                    {
                        // Fall back to the Identifiable Attribute or Maintainable Parent Attribute
                        version = ParseVersionString(parentVersion);
                    }

                    // The agency comes from the node's own agency attribute, or else from the
                    // parent's.
                    string agencyId = GetAgencyAttribute(node);
                    if (String.IsNullOrEmpty(agencyId))
                    {
                        agencyId = parentAgencyId;
                    }

                    string isoIdentifier = DDIWorkflowSerializer.CreateIsoIdentifier(newId, version, agencyId);
                    XmlElement userIdIso = s.GetUserIDType(isoIdentifier, "11179-IRDI", doc);
                    
                    // Inserted in front of the sourceId UserID just added, so the IRDI becomes the
                    // node's first child.
                    node.InsertBefore(userIdIso, node.FirstChild);

                    // identifierAttribute is the same id attribute that was read above, so the
                    // node's id now holds the GUID string.
                    identifierAttribute.Value = newId.ToString();

                    result.ItemsRenamed++;
                }
            }
        }

        /// <summary>
        /// Walks up from the node's parent, not from the node itself, to the nearest element
        /// flagged isMaintainable that also has the named attribute, and returns that attribute's
        /// text. An ancestor flagged isMaintainable but lacking the attribute is passed over. It
        /// returns null on reaching the document. For a maintainable node, this gives the enclosing
        /// maintainable's value, not the node's own.
        /// </summary>
        private string GetMaintainableParentAttributeValue(XmlNode node, string attribute)
        {
            if (node.ParentNode == null || node.ParentNode is XmlDocument)
            {
                return null;
            }

            if (node.ParentNode.Attributes["isMaintainable"] != null && node.ParentNode.Attributes[attribute] != null)
            {
                return node.ParentNode.Attributes[attribute].InnerText;
            }

            return GetMaintainableParentAttributeValue(node.ParentNode, attribute);
        }

        #endregion

        #region Fragment Methods

        /// <summary>
        /// Loads a FragmentInstance file from disk and builds its items through LoadFragments. A
        /// null, empty or nonexistent path throws FileNotFoundException before any reading. Any
        /// failure while reading or building is logged and rethrown as InvalidOperationException,
        /// without the inner exception.
        /// </summary>
        public FragmentInstance LoadFragmentFile(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                throw new FileNotFoundException("Fragment file not found", filename);
            }
            try
            {
                // Default reader settings, so the file is read without schema validation.
                XmlReaderSettings settings = new XmlReaderSettings();
                XmlDocument document = new XmlDocument();
                using (XmlReader reader = XmlReader.Create(filename, settings))
                {
                    document.Load(reader);
                }

                return LoadFragments(document);
            }
            catch (Exception e)

            {
                Logger.Instance.Log.Warn("Could not load the file or XML fragments for DDI validation.", e);
                throw new InvalidOperationException("Fragment file could not be loaded correctly.");
            }

        }

        #endregion


    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {

        /// <summary>
        /// Builds one model item for every child of the FragmentInstance root except
        /// TopLevelReference children, which only mark which of the built items are top-level. An
        /// item is top-level when its CompositeId equals one of those references' triples. Any
        /// failure, including a root element with the wrong name, is logged and rethrown as
        /// InvalidOperationException.
        /// </summary>
        public FragmentInstance LoadFragments(System.Xml.XmlDocument doc)
        {
            FragmentInstance fragmentInstance = new FragmentInstance();

            try
            {
                if (doc.DocumentElement.LocalName != "FragmentInstance")
                {
                    throw new InvalidOperationException("Fragment file must begin with a FragmentInstance.");
                }

                DdiItemFormatter formatter = new DdiItemFormatter();

                List<IdentifierTriple> topLevelIdentifiers = new List<IdentifierTriple>();

                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.LocalName == "TopLevelReference")
                    {
                        // GetReferenceType keeps only the integer before the first dot of the
                        // version, so "3.0.0" becomes 3, and the item's own version must be that
                        // same integer for the match to succeed.
                        IdentifierTriple triple = GetReferenceType(node);
                        topLevelIdentifiers.Add(triple);
                    }
                    else
                    {
                        // Each item is built by DdiItemFormatter, which is given this
                        // deserializer.
                        IVersionable ddiItem = formatter.GetItem(node, this);

                        fragmentInstance.Items.Add(ddiItem);
                    }

                }

                // Determine if any of the items are top-level.
                foreach (IVersionable ddiItem in fragmentInstance.Items)
                {
                    // List.Contains compares triples with their Equals method.
                    if (topLevelIdentifiers.Contains(ddiItem.CompositeId))
                    {
                        fragmentInstance.TopLevelItems.Add(ddiItem);
                    }
                }

                return fragmentInstance;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log.Warn("Could not load the file or XML fragments for DDI validation.", ex);
                throw new InvalidOperationException("Fragment file could not be loaded correctly.");
            }

        }

        /// <summary>
        /// Loads and fully builds a DDI file: schema validation through DdiValidator, then
        /// HarmonizeIdentifiers, then GetDdiInstance on the document root. A failure at any stage
        /// throws InvalidOperationException; the harmonization details are not returned, only a
        /// generic message.
        /// </summary>
        public DdiInstance LoadDdiFile(string filename)
        {
            DdiValidator validator = new DdiValidator(filename, DdiFileFormat.Unknown);

            if (!validator.Validate())
            {
                throw new InvalidOperationException("FileFormat validation failed");
            }

            // The validator hands back its parsed document, and all later stages work on that
            // document.
            System.Xml.XmlDocument doc = validator.ValidatedXml;

            if (doc == null)
            {
                throw new InvalidOperationException("FileFormat validation failed");
            }

            // A fresh deserializer with its own cache does the harmonizing and the building, so
            // the items end up in that deserializer's cache.
            DDIWorkflowDeserializer deserializer = new DDIWorkflowDeserializer();

            if (!deserializer.HarmonizeIdentifiers(doc.DocumentElement, doc).Success)
            {
                throw new InvalidOperationException("Second level validation failed");
            }

            DdiInstance instance = null;

            try
            {

                // Any exception from building is wrapped, with the original kept as the inner
                // exception.
                instance = deserializer.GetDdiInstance(doc.DocumentElement);

            }
            catch (Exception e)
            {
                throw new InvalidOperationException("Could not load DDIInstance", e);
            }

            if (instance == null)
            {
                throw new InvalidOperationException("Could not load DDIInstance");
            }

            return instance;
        }

        /// <summary>
        /// Builds the DdiInstance for a harmonized root element. PopulateObjects runs first, so
        /// document-wide notes and reusable items exist before the instance tree is walked.
        /// </summary>
        public DdiInstance GetDdiInstance(XmlNode instanceElement)
        {
            if (instanceElement == null)
            {
                throw new ArgumentNullException("instance");
            }

            // The instance triple is taken from the root's attributes, or from its IRDI UserID
            // when one parses.
            IdentifierTriple triple = GetVersionInfo(instanceElement);

            // Populate the object first.
            // If there are circular dependencies, then recursive calls will get the object,
            // but it will be incomplete
            PopulateObjects(instanceElement);

            // Instantiate the objects.
            DdiInstance ddiInstance = GetDdiInstance(triple);

            // A cache shared with an earlier load may already hold this instance in populated
            // form; it is then returned without the XML being read again.
            if (ddiInstance.IsPopulated)
            {
                return ddiInstance;
            }

            PopulateDdiInstance(instanceElement, ddiInstance);

            return ddiInstance;
        }

        // Instantiate or retrieve.
        private DdiInstance GetDdiInstance(IdentifierTriple triple)
        {
            DdiInstance retval = null;
            // This is the instantiate-or-retrieve pattern that every item type below follows. It
            // returns the cached item for the triple, or else creates an unpopulated shell and
            // stores it in the cache before anything nested is read, so nested references back to
            // the item get this same object.
            if (ItemCache.TryGetItem<DdiInstance>(triple, out retval))
            {
                return retval;
            }

            retval = new DdiInstance()
            {
                CompositeId = triple,
                IsPopulated = false

            };

            this.ItemCache[triple] = retval;

            return retval;
        }

        /// <summary>
        /// Adds a Note for every r:Note under rootNode, including notes inside nested items,
        /// because './/' searches all descendants. Notes that cannot be read are skipped. Callers
        /// then filter by ObjectId to find the notes about a particular item.
        /// </summary>
        private void InstantiatePopulateNotes(XmlNode rootNode, Collection<Note> itemNotes)
        {
            foreach (XmlNode noteNode in rootNode.SelectNodes(".//r:Note", NsManager))
            {
                Note note = GetNoteType(noteNode);
                if (note != null)
                {
                    itemNotes.Add(note);
                }
            }
        }

        /// <summary>
        /// Returns a Note object.
        /// </summary>
        public Note GetNoteType(XmlNode node)
        {
            try
            {

                // Needs the children Relationship/RelatedToReference,
                // Relationship/RelationshipDescription and Content. If any is missing, or the
                // reference does not parse, the exception is logged and null is returned.
                IdentifierTriple relatedClass = GetReferenceType(node["Relationship", NamespaceReusable]
                    ["RelatedToReference", NamespaceReusable]
                    );

                string type = node["Relationship", NamespaceReusable]
                    ["RelationshipDescription", NamespaceReusable].InnerText;

                string val = node["Content", NamespaceReusable].InnerText;

                return new Note(relatedClass, type, val);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log.Warn("Unknown note type found" + ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Reads the ID, IdentifyingAgency and Version children of a reference element into an
        /// IdentifierTriple. A missing or non-GUID ID, or a missing or non-integer version, throws
        /// InvalidOperationException wrapping the parse error. A missing agency gives a null
        /// agency.
        /// </summary>
        public IdentifierTriple GetReferenceType(XmlNode parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            string id = null;

            if (parent["ID", NamespaceReusable] != null)
            {
                id = parent["ID", NamespaceReusable].InnerText;
            }
            string agency = null;
            string version = null;

            XmlNode node = parent["IdentifyingAgency", NamespaceReusable];
            if (node != null)
            {
                agency = node.InnerText;
            }
            node = parent["Version", NamespaceReusable];
            if (node != null)
            {
                version = node.InnerText;
                int dotIndex = version.IndexOf('.');
                // Only the text before the first dot is kept, so "2.0.0" becomes 2 and "7" stays
                // 7. A version that starts with a dot is passed whole and fails to parse.
                if (dotIndex > 0)
                {
                    version = version.Substring(0, dotIndex);
                }
            }


            try
            {
                Guid uuid = new Guid(id);
                long verl = XmlConvert.ToInt64(version);
                return new IdentifierTriple(uuid, verl, agency);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Unsupported reference type", ex);
            }
        }

        // Instantiate or retrieve.
        private Archive GetArchive(IdentifierTriple triple)
        {
            Archive archive = null;
            // Another Archive already cached under this triple is returned, whether or not it is
            // populated.
            if (ItemCache.TryGetItem<Archive>(triple, out archive))
            {
                return archive;
            }

            archive = new Archive()
            {
                CompositeId = triple,
                IsPopulated = false
            };


            this.ItemCache[triple] = archive;

            return archive;
        }

        /// <summary>
        /// Returns the cached Archive for the node's triple, and fills it from the node only the
        /// first time.
        /// </summary>
        public Archive GetArchive(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            Archive archive = GetArchive(triple);

            if (archive.IsPopulated)
            {
                return archive;
            }

            PopulateArchive(node, archive, itemNotes);

            return archive;
        }

        /// <summary>
        /// Sets identity from the node, then links the organization schemes named by
        /// renbetra:OrganizationSchemeReference anywhere below it. These resolve through the cache,
        /// so they stay shells unless their own elements are read elsewhere.
        /// </summary>
        public void PopulateArchive(XmlNode node, Archive item, Collection<Note> itemNotes)
        {
            AddVersionInfo(item, node);

            foreach (XmlNode n in node.SelectNodes(".//renbetra:OrganizationSchemeReference", NsManager))
            {
                IdentifierTriple id = GetReferenceType(n);
                OrganizationScheme scheme = GetOrganizationScheme(id);
                item.OrganizationSchemes.Add(scheme);
            }

            // Other materials are appended to whatever the archive already holds.
            PopulateOtherMaterial(node, item.OtherMaterials, NamespaceReusable, "OtherMaterial");

            // Set only after all the children are read.
            item.IsPopulated = true;

        }


        // Instantiate or retrieve.
        private Group GetGroup(IdentifierTriple triple)
        {
            Group group = null;
            if (ItemCache.TryGetItem<Group>(triple, out group))
            {
                return group;
            }

            group = new Group()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = group;

            return group;
        }

        /// <summary>
        /// Returns the cached group for the node's triple, or populates it on first sight.
        /// </summary>
        public Group GetGroup(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            Group group = GetGroup(triple);

            if (group.IsPopulated)
            {
                return group;
            }

            PopulateGroup(node, group);

            return group;
        }

        /// <summary>
        /// Reads an enum from an attribute whose first character is a prefix and whose rest is the
        /// numeric value; for example "T2" gives enum value 2. A missing attribute, a single
        /// character, or a rest that is not numeric gives value 0. The prefix itself is not
        /// checked.
        /// </summary>
        private T GetSillyGroupRelationshipFromAttribute<T>(XmlNode node, string attributeName)
        {
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute != null)
            {
                int value = 0;
                if (attribute.Value.Length > 1 && Int32.TryParse(attribute.Value.Substring(1), out value))
                {
                    return (T)Enum.ToObject(typeof(T), value);
                }
            }
            return (T)Enum.ToObject(typeof(T), 0);
        }

        /// <summary>
        /// Fills a group from its element in this order: relationship attributes, citation,
        /// descriptive texts, coverage, universe, notes, and then nested or referenced conceptual
        /// components, data collections, logical and physical products and study units. Nested
        /// elements are built and populated; references only resolve to cached items or shells.
        /// </summary>
        public void PopulateGroup(XmlNode node, Group group)
        {

            AddVersionInfo(group, node);

            group.TimeRelationship = GetSillyGroupRelationshipFromAttribute<TimeGroupRelationship>(node, "time");
            group.InstrumentRelationship = GetSillyGroupRelationshipFromAttribute<InstrumentGroupRelationship>(node, "instrument");
            group.PanelRelationship = GetSillyGroupRelationshipFromAttribute<PanelGroupRelationship>(node, "panel");
            group.GeographyRelationship = GetSillyGroupRelationshipFromAttribute<GeographyGroupRelationship>(node, "geography");
            group.DataSetRelationship = GetSillyGroupRelationshipFromAttribute<DataSetGroupRelationship>(node, "dataSet");
            group.LanguageRelationship = GetSillyGroupRelationshipFromAttribute<LanguageGroupRelationship>(node, "language");

            XmlElement citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                // A Citation child becomes the group's Dublin Core metadata.
                group.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            PopulateIdentifiableString(node, "Abstract", group.StudyAbstract);

            PopulateIdentifiableString(node, "Purpose", group.Purpose);

            XmlElement seriesStatementNode = node["SeriesStatement", NamespaceReusable];
            if (seriesStatementNode != null)
            {
                PopulateSeriesStatement(seriesStatementNode, group.SeriesStatement);
            }

            PopulateFundingInformation(node, group.FundingSources);

            PopulateCoverage(node, group.Coverage);

            // Study Universe
            XmlElement universeReference = node["UniverseReference", NamespaceReusable];
            // A reference to the empty GUID counts as no universe.
            if (universeReference != null)
            {
                IdentifierTriple universeId = GetReferenceType(universeReference);

                if (universeId.Identifier != Guid.Empty)
                {
                    group.StudyUniverse = GetUniverse(universeId);
                }
            }

            PopulateOtherMaterial(node, group.OtherMaterials, NamespaceReusable, "OtherMaterial");

            // This collects notes under the group, including those of nested items, since the
            // search covers all descendants.
            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            // Custom fields are added after other materials, so notes aimed at an other material
            // can find it.
            AddCustomFields(group, itemNotes);

            foreach (Note note in itemNotes)
            {
                try
                {
                    // RequiredPackage values are IRDIs of the form agency:guid:version, parsed by
                    // ParseIrdi.
                    if (note.Predicate.Equals("renbetra:RequiredPackage") && note.ObjectId.Equals(group.CompositeId))
                    {
                        IdentifierTriple packageId = ParseIrdi(note.Value);
                        ResourcePackage package = GetResourcePackage(packageId);
                        group.ResourcePackages.Add(package);
                    }

                    // Unlike the other two predicates, this check does not filter QualityStatement
                    // notes by ObjectId, so any such note under the group adds a statement.
                    if (note.Predicate == "renbetra:QualityStatement")
                    {
                        IdentifierTriple statementId = ParseIrdi(note.Value);
                        QualityStatement statement = this.GetQualityStatement(statementId);
                        group.QualityStatements.Add(statement);
                    }

                    if (note.Predicate.Equals("renbetra:RelatedGroupTypes") && note.ObjectId.Equals(group.CompositeId))
                    {
                        // The value is XML whose root holds RelatedItem elements, each with IRDI
                        // and ItemType attributes and with MultilingualString and Annotation
                        // children. A missing part throws, and the catch below logs it, dropping
                        // the remaining items of that note.
                        foreach (var groupTypeElem in System.Xml.Linq.XDocument.Parse(note.Value).Root.Elements("RelatedItem"))
                        {
                            RelatedItemAnnotation relatedItem = new RelatedItemAnnotation();
                            var irdiAttr = groupTypeElem.Attribute("IRDI").Value;
                            relatedItem.CompositeId = ParseIrdi(irdiAttr);
                            Guid itemType;
                            // An ItemType that is not a GUID leaves Guid.Empty.
                            Guid.TryParse(groupTypeElem.Attribute("ItemType").Value, out itemType);
                            relatedItem.ItemType = itemType;
                            relatedItem.Label = new MultilingualString();
                            relatedItem.Label.FromString31Serialization(groupTypeElem.Element("MultilingualString").ToString());
                            relatedItem.Annotation = groupTypeElem.Element("Annotation").Value;

                            group.RelatedGroupTypes.Add(relatedItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log.Warn("Unable to read group note." + ex.Message);
                }
            }


            // Concepts
            foreach (XmlNode conceptNode in node.SelectNodes(".//g:Concepts/c:ConceptualComponent", NsManager))
            {
                // The paths start with './/', so component elements under a Concepts wrapper at
                // any depth below the group are collected, not only those in direct children.
                ConceptualComponent cc = GetConceptualComponent(conceptNode);
                group.ConceptualComponents.Add(cc);
            }

            // Concept References
            foreach (XmlNode conceptNode in node.SelectNodes(".//g:Concepts/g:Reference", NsManager))
            {
                // Referenced components are cached shells until their own element is read.
                IdentifierTriple triple = GetReferenceType(conceptNode);
                ConceptualComponent cc = GetConceptualComponent(triple);
                group.ConceptualComponents.Add(cc);
            }

            // Data Collection
            foreach (XmlNode dcNode in node.SelectNodes(".//g:DataCollection/d:DataCollection", NsManager))
            {
                DataCollection dc = GetDataCollection(dcNode);
                group.DataCollections.Add(dc);
            }

            // Data Collection References
            foreach (XmlNode dcNode in node.SelectNodes(".//g:DataCollection/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(dcNode);
                DataCollection dc = GetDataCollection(triple);
                group.DataCollections.Add(dc);
            }

            // Logical Product
            foreach (XmlNode productNode in node.SelectNodes(".//g:LogicalProduct/l:LogicalProduct", NsManager))
            {
                LogicalProduct logicalProduct = GetLogicalProduct(productNode);
                group.LogicalProducts.Add(logicalProduct);
            }

            // Logical Product References
            foreach (XmlNode productNode in node.SelectNodes(".//g:LogicalProduct/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                LogicalProduct logicalProduct = GetLogicalProduct(triple);
                group.LogicalProducts.Add(logicalProduct);
            }

            // Physical Data Product
            foreach (XmlNode productNode in node.SelectNodes(".//g:PhysicalDataProduct/p:PhysicalDataProduct", NsManager))
            {
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(productNode);
                group.PhysicalProducts.Add(physicalProduct);
            }

            // Physical Data Product References
            foreach (XmlNode productNode in node.SelectNodes(".//g:PhysicalDataProduct/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(triple);
                group.PhysicalProducts.Add(physicalProduct);
            }

            // Study Units
            foreach (XmlNode unitNode in node.SelectNodes(".//g:StudyUnit/s:StudyUnit", NsManager))
            {
                StudyUnit su = GetStudyUnit(unitNode);
                group.StudyUnits.Add(su);
            }

            // Study Unit References
            foreach (XmlNode unitNode in node.SelectNodes(".//g:StudyUnit/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(unitNode);
                StudyUnit su = GetStudyUnit(triple);
                group.StudyUnits.Add(su);
            }

            // Until this line, a call to GetGroup with the same node would populate the group
            // again; after it, the cached group is returned.
            group.IsPopulated = true;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null node; the callers here check for a missing
        /// element first.
        /// </summary>
        void PopulateSeriesStatement(XmlNode node, SeriesStatement ss)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node", "Series Statement Node is missing");
            }

            XmlElement repositoryNode = node["SeriesRepositoryLocation", NamespaceReusable];
            if (repositoryNode != null)
            {
                try
                {
                    Uri relativeLocation;
                    // Any relative or absolute URI text is accepted; text that is not a URI leaves
                    // the location unset.
                    if (Uri.TryCreate(repositoryNode.InnerText, UriKind.RelativeOrAbsolute, out relativeLocation))
                    {
                        ss.SeriesRepositoryLocation = relativeLocation;
                    }
                }
                catch (Exception)
                {
                }
            }

            PopulateMultilingualString(node, "SeriesName", ss.SeriesName);

            foreach (XmlNode abbrNode in GetNodes(node, "Abbreviation", NamespaceReusable))
            {
                // Each Abbreviation child adds one string, in document order.
                ss.Abbreviations.Add(abbrNode.InnerText);
            }

            PopulateMultilingualString(node, "SeriesDescription", ss.Description);
        }


        // Instantiate or retrieve.
        private StudyUnit GetStudyUnit(IdentifierTriple triple)
        {
            StudyUnit su = null;
            if (ItemCache.TryGetItem<StudyUnit>(triple, out su))
            {
                return su;
            }

            su = new StudyUnit()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = su;

            return su;
        }

        /// <summary>
        /// Returns the cached study unit for the node's triple, or populates it on first sight.
        /// </summary>
        public StudyUnit GetStudyUnit(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            StudyUnit studyUnit = GetStudyUnit(triple);

            if (studyUnit.IsPopulated)
            {
                return studyUnit;
            }

            PopulateStudyUnit(node, studyUnit);

            return studyUnit;
        }

        /// <summary>
        /// Follows the same pattern as PopulateGroup. It also reads analysis units, kinds of data,
        /// embargoes and physical instances, and finds nested items through GetNodes by element
        /// name and namespace.
        /// </summary>
        public void PopulateStudyUnit(XmlNode node, StudyUnit studyUnit)
        {
            AddVersionInfo(studyUnit, node);
            XmlNode dublinCore = node["Citation", NamespaceReusable];
            if (dublinCore != null)
            {
                studyUnit.DublinCoreMetadata = this.GetDublinCore(dublinCore);
            }

            PopulateIdentifiableString(node, "Abstract", studyUnit.StudyAbstract);

            // Study Universe
            XmlElement universeReference = node["UniverseReference", NamespaceReusable];
            if (universeReference != null)
            {
                IdentifierTriple universeId = GetReferenceType(universeReference);

                // A reference to the empty GUID counts as no universe.
                if (universeId.Identifier != Guid.Empty)
                {
                    studyUnit.StudyUniverse = GetUniverse(universeId);
                }
            }

            XmlElement seriesStatementNode = node["SeriesStatement", NamespaceReusable];
            if (seriesStatementNode != null)
            {
                PopulateSeriesStatement(seriesStatementNode, studyUnit.SeriesStatement);
            }

            PopulateFundingInformation(node, studyUnit.FundingSources);

            PopulateIdentifiableString(node, "Purpose", studyUnit.Purpose);

            PopulateCoverage(node, studyUnit.Coverage);

            // AnalysisUnit
            foreach (XmlNode analysisNode in GetNodes(node, "AnalysisUnit", NamespaceReusable))
            {
                if (analysisNode != null)
                {
                    // Each AnalysisUnit child adds its text as one analysis unit.
                    studyUnit.AnalysisUnits.Add(analysisNode.InnerText);
                }
            }

            PopulateMultilingualString(node, "AnalysisUnitsCovered", studyUnit.AnalysisUnitsCovered);

            // KindOfData
            foreach (XmlElement dataNode in GetNodes(node, "KindOfData", NamespaceStudyUnit))
            {
                if (dataNode != null)
                {
                    // Kinds of data are read from the study unit namespace.
                    studyUnit.KindsOfData.Add(dataNode.InnerText);
                }
            }

            PopulateOtherMaterial(node, studyUnit.OtherMaterials, NamespaceReusable, "OtherMaterial");

            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            // Custom fields come from the notes gathered just above, after other materials are in
            // place.
            AddCustomFields(studyUnit, itemNotes);

            foreach (Note note in itemNotes)
            {
                try
                {
                    // Only RequiredPackage notes about this study unit count; notes of nested
                    // items share the collection.
                    if (note.Predicate.Equals("renbetra:RequiredPackage") && note.ObjectId.Equals(studyUnit.CompositeId))
                    {
                        IdentifierTriple packageId = ParseIrdi(note.Value);
                        ResourcePackage package = GetResourcePackage(packageId);
                        studyUnit.ResourcePackages.Add(package);
                    }

                    // QualityStatement notes are not filtered by ObjectId here.
                    if (note.Predicate == "renbetra:QualityStatement")
                    {
                        IdentifierTriple statementId = ParseIrdi(note.Value);
                        QualityStatement statement = this.GetQualityStatement(statementId);
                        studyUnit.QualityStatements.Add(statement);
                    }

                    if (note.Predicate.Equals("renbetra:PhysicalInstanceType") && note.ObjectId.Equals(studyUnit.CompositeId))
                    {
                        // The value is XML whose root holds Item elements with an IRDI attribute.
                        // Each item's text becomes the type recorded for that IRDI and overwrites
                        // an earlier entry for the same IRDI.
                        foreach (var instanceTypeElem in System.Xml.Linq.XDocument.Parse(note.Value).Root.Elements("Item"))
                        {
                            var irdiAttr = instanceTypeElem.Attribute("IRDI").Value;
                            var id = ParseIrdi(irdiAttr);
                            studyUnit.PhysicalInstanceTypes[id] = instanceTypeElem.Value;
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Log.Warn("Unable to read study unit note." + ex.Message);
                }
            }


            // Embargo
            foreach (XmlNode embargoNode in GetNodes(node, "Embargo", NamespaceReusable))
            {
                // Embargoes are plain values built in place, not cached items.
                Embargo embargo = GetEmbargo(embargoNode);
                studyUnit.Embargos.Add(embargo);
            }

            // Conceptual Component
            foreach (XmlNode ccNode in GetNodes(node, "ConceptualComponent", NamespaceConcept))
            {
                ConceptualComponent cc = GetConceptualComponent(ccNode);
                studyUnit.ConceptualComponents.Add(cc);
            }

            // Conceptual Component Reference
            foreach (XmlNode ccNode in GetNodes(node, "ConceptualComponentReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(ccNode);
                ConceptualComponent cc = GetConceptualComponent(triple);
                studyUnit.ConceptualComponents.Add(cc);
            }

            // Data Collection
            foreach (XmlNode dcNode in GetNodes(node, "DataCollection", NamespaceDataCollection))
            {
                DataCollection dc = GetDataCollection(dcNode);
                studyUnit.DataCollections.Add(dc);
            }

            // Data Collection Reference
            foreach (XmlNode dcNode in GetNodes(node, "DataCollectionReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(dcNode);
                DataCollection dc = GetDataCollection(triple);
                studyUnit.DataCollections.Add(dc);
            }

            // Logical Product
            foreach (XmlNode productNode in GetNodes(node, "LogicalProduct", NamespaceLogical))
            {
                LogicalProduct logicalProduct = GetLogicalProduct(productNode);
                studyUnit.LogicalProducts.Add(logicalProduct);
            }

            // Logical Product Reference
            foreach (XmlNode productNode in GetNodes(node, "LogicalProductReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                LogicalProduct logicalProduct = GetLogicalProduct(triple);
                studyUnit.LogicalProducts.Add(logicalProduct);
            }

            // Physical Data Product
            foreach (XmlNode productNode in GetNodes(node, "PhysicalDataProduct", NamespacePhysicalDataProduct))
            {
                PhysicalProduct physicalProductNode = GetPhysicalDataProduct(productNode);
                studyUnit.PhysicalProducts.Add(physicalProductNode);
            }

            // Physical Data Product Reference
            foreach (XmlNode productNode in GetNodes(node, "PhysicalDataProductReference", NamespacePhysicalDataProduct))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(triple);
                studyUnit.PhysicalProducts.Add(physicalProduct);
            }

            // Physical Instance
            foreach (XmlNode instanceNode in GetNodes(node, "PhysicalInstance", NamespacePhysicalInstance))
            {
                PhysicalInstance physicalInstance = GetPhysicalInstance(instanceNode);
                studyUnit.PhysicalInstances.Add(physicalInstance);
            }

            // Physical Instance Reference
            foreach (XmlNode instanceNode in GetNodes(node, "PhysicalInstanceReference", NamespacePhysicalInstance))
            {
                IdentifierTriple triple = GetReferenceType(instanceNode);
                PhysicalInstance physicalInstance = GetPhysicalInstance(triple);
                studyUnit.PhysicalInstances.Add(physicalInstance);
            }

            // Set last, after every nested and referenced item has been added.
            studyUnit.IsPopulated = true;

        }

        /// <summary>
        /// An embargo is an uncached value. An id that is not a GUID is kept as a sourceId UserID
        /// through GetIdAttribute.
        /// </summary>
        Embargo GetEmbargo(XmlNode node)
        {
            Embargo embargo = new Embargo();

            embargo.Identifier = GetIdAttribute(node, embargo);

            PopulateMultilingualString(node, "EmbargoName", embargo.ItemName);

            PopulateMultilingualString(node, "Label", embargo.Label);

            PopulateMultilingualString(node, "Description", embargo.Description);

            XmlNode dateNode = node["Date", NamespaceReusable];
            if (dateNode != null)
            {
                embargo.Date = GetDateSpecification(dateNode);
            }

            PopulateMultilingualString(node, "Rationale", embargo.Rationale);

            XmlElement agencyRef = node["AgencyOrganizationReference", NamespaceReusable];
            if (agencyRef != null)
            {
                IdentifierTriple agencyId = GetReferenceType(agencyRef);

                // An agency reference to the empty GUID is skipped, while the enforcement agency
                // below is taken whatever its id is.
                if (agencyId.Identifier != Guid.Empty)
                {
                    embargo.Agency = GetOrganization(agencyId);
                }
            }

            agencyRef = node["EnforcementAgencyOrganizationReference", NamespaceReusable];
            if (agencyRef != null)
            {
                IdentifierTriple agencyId = GetReferenceType(agencyRef);

                embargo.EnforcementAgency = GetOrganization(agencyId);
            }

            return embargo;
        }

        // Instantiate or retrieve.
        private ConceptualComponent GetConceptualComponent(IdentifierTriple triple)
        {
            ConceptualComponent cc = null;
            if (ItemCache.TryGetItem<ConceptualComponent>(triple, out cc))
            {
                return cc;
            }

            cc = new ConceptualComponent()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = cc;

            return cc;
        }

        /// <summary>
        /// Returns the cached conceptual component for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public ConceptualComponent GetConceptualComponent(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            ConceptualComponent conceptualComponent = GetConceptualComponent(triple);

            if (conceptualComponent.IsPopulated)
            {
                return conceptualComponent;
            }

            PopulateConceptualComponent(node, conceptualComponent);

            return conceptualComponent;
        }

        /// <summary>
        /// Fills a conceptual component with names, coverage, other materials, notes, and its
        /// concept and universe schemes.
        /// </summary>
        public void PopulateConceptualComponent(XmlNode node, ConceptualComponent conceptualComponent)
        {
            AddVersionInfo(conceptualComponent, node);

            PopulateMultilingualString(node, "ConceptualComponentModuleName", conceptualComponent.ItemName);

            PopulateMultilingualString(node, "Label", conceptualComponent.Label);

            PopulateMultilingualString(node, "Description", conceptualComponent.Description);

            PopulateCoverage(node, conceptualComponent.Coverage);

            // Other Material
            foreach (XmlNode otherMaterialNode in GetNodes(node, "OtherMaterial"))
            {
                conceptualComponent.OtherMaterials.Add(GetOtherMaterial(otherMaterialNode));
            }

            // Notes are read from this component's element and its descendants and are used for
            // custom fields.
            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            AddCustomFields(conceptualComponent, itemNotes);

            // Concept Systems
            PopulateConceptSchemes(node, conceptualComponent.ConceptSchemes);

            // Universe Systems
            PopulateUniverseSchemes(node, conceptualComponent.UniverseSchemes);

            // Set after both scheme lists are filled.
            conceptualComponent.IsPopulated = true;
        }

        // Instantiate or retrieve.
        private DataCollection GetDataCollection(IdentifierTriple triple)
        {
            DataCollection dc = null;
            if (ItemCache.TryGetItem<DataCollection>(triple, out dc))
            {
                return dc;
            }

            dc = new DataCollection()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = dc;

            return dc;
        }

        /// <summary>
        /// Returns the cached data collection for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public DataCollection GetDataCollection(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            DataCollection dataCollection = GetDataCollection(triple);

            if (dataCollection.IsPopulated)
            {
                return dataCollection;
            }

            PopulateDataCollection(node, dataCollection);

            return dataCollection;
        }



        /// <summary>
        /// Reads the Concepts wrappers of a resource package. Each wrapper may hold inline
        /// conceptual components, which are built through the cache, and g:Reference elements,
        /// which resolve to cached items or shells.
        /// </summary>
        void PopulateConceptualComponentGroups(XmlNode parent, ObservableCollection<ConceptualComponent> ccList)
        {
            foreach (XmlNode conceptsNode in GetNodes(parent, "Concepts", NamespaceGroup))
            {
                // Conceptual Component
                foreach (XmlNode ccNode in GetNodes(conceptsNode, "ConceptualComponent", NamespaceConcept))
                {
                    ConceptualComponent cc = GetConceptualComponent(ccNode);
                    ccList.Add(cc);
                }

                // Conceptual Component References
                foreach (XmlNode referenceNode in GetNodes(conceptsNode, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = GetReferenceType(referenceNode);
                    ConceptualComponent cc = GetConceptualComponent(triple);
                    ccList.Add(cc);
                }
            }
        }

        /// <summary>
        /// Reads the DataCollection wrappers of a resource package in the group namespace. Inline
        /// data collections are built, and g:Reference children resolve through the cache.
        /// </summary>
        void PopulateDataCollectionGroups(XmlNode parent, Collection<DataCollection> schemes)
        {
            foreach (XmlNode dcNode in GetNodes(parent, "DataCollection", NamespaceGroup))
            {
                // Data Collection
                foreach (XmlNode schemeNode in GetNodes(dcNode, "DataCollection", NamespaceDataCollection))
                {
                    DataCollection scheme = GetDataCollection(schemeNode);
                    schemes.Add(scheme);
                }

                // Data Collection Reference
                foreach (XmlNode referenceNode in GetNodes(dcNode, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = GetReferenceType(referenceNode);
                    DataCollection scheme = GetDataCollection(triple);
                    schemes.Add(scheme);
                }
            }
        }

        /// <summary>
        /// Builds an uncached Software value from its element; each missing child leaves its
        /// property unset.
        /// </summary>
        public Software GetSoftware(XmlNode node)
        {
            Software soft = new Software();

            // A non-GUID id is kept as a sourceId UserID on the software.
            soft.Identifier = GetIdAttribute(node, soft);

            PopulateMultilingualString(node, "Name", soft.Name);

            XmlNode softNode = node["SoftwarePackage", NamespaceReusable];
            if (softNode != null)
            {
                soft.SoftwarePackage = softNode.InnerText;
            }

            XmlNode versionNode = node["Version", NamespaceReusable];
            if (versionNode != null)
            {
                soft.Version = versionNode.InnerText;
            }

            PopulateMultilingualString(node, "Description", soft.Description);

            XmlNode dateNode = node["Date", NamespaceReusable];
            if (dateNode != null)
            {
                soft.Date = GetDateSpecification(dateNode);
            }

            return soft;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Each of the four methodology texts becomes a MethodologyItem only when some language has
        /// a value. The item's identifier is the one PopulateIdentifiableString returns, or a new
        /// one when that is Guid.Empty.
        /// </summary>
        public void PopulateMethodology(XmlNode node, DataCollectionMethodology methodology)
        {
            AddVersionInfo(methodology, node);

            MultilingualString elementDescription;
            Guid identifier;

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "DataCollectionMethodology", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                // The text is merged into the item's own description, which starts out empty.
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.Methodology.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "TimeMethod", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.TimeMethod.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "SamplingProcedure", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.SamplingProcedure.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "DeviationFromSampleDesign", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.DeviationFromSampleDesign.Add(elementValue);
            }

            // Software elements are read after the texts and appended in document order.
            var softwares = GetNodes(node, "Software");
            foreach (XmlNode softwareNode in softwares)
            {
                var software = GetSoftware(softwareNode);
                methodology.Software.Add(software);
            }
        }

        /// <summary>
        /// Builds an uncached collection event. Data sources are built in place from
        /// SourceDescription, SourceType, the Origin citation and OriginLocation; a location that
        /// is not a URI is dropped.
        /// </summary>
        public CollectionEvent GetCollectionEvent(XmlNode node)
        {
            CollectionEvent collectionEvent = new CollectionEvent();
            collectionEvent.Identifier = GetIdAttribute(node, collectionEvent);

            foreach (XmlNode organizationNode in GetNodes(node, "DataCollectorOrganizationReference"))
            {
                IdentifierTriple dataCollectorReference = GetReferenceType(organizationNode);
                // Each collector organization resolves through the cache and may still be a shell.
                collectionEvent.DataCollectorOrganizations.Add(GetOrganization(dataCollectorReference));
            }

            foreach (XmlNode dataSourceNode in GetNodes(node, "DataSource"))
            {
                DataSource dataSource = new DataSource();
                PopulateMultilingualString(dataSourceNode, "SourceDescription", dataSource.Description);

                var sourceTypeNode = dataSourceNode["SourceType", NamespaceDataCollection];
                if (sourceTypeNode != null)
                {
                    dataSource.SourceType = sourceTypeNode.InnerText;
                }

                var originNode = dataSourceNode["Origin", NamespaceDataCollection];
                if (originNode != null)
                {
                    var citationNode = originNode["Citation", NamespaceReusable];
                    if (citationNode != null)
                    {
                        dataSource.Citation = GetDublinCore(citationNode);
                    }

                    var originLocationNode = originNode["OriginLocation", NamespaceDataCollection];
                    if (originLocationNode != null)
                    {
                        var url = originLocationNode.InnerText;
                        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                        {
                            dataSource.Location = uri;
                        }
                    }
                }

                PopulateMultilingualString(dataSourceNode, "Characteristic", dataSource.Characteristic);
                collectionEvent.DataSources.Add(dataSource);
            }

            var potentialDateNode = node["DataCollectionDate", NamespaceDataCollection];
            if (potentialDateNode != null)
            {
                // The DataCollectionDate, when present, goes through GetDateSpecification.
                collectionEvent.DataCollectionDate = GetDateSpecification(potentialDateNode);
            }

            var potentialFrequencyNode = node["DataCollectionFrequency", NamespaceDataCollection];
            if (potentialFrequencyNode != null)
            {
                collectionEvent.DataCollectionFrequency = GetDataCollectionFrequency(potentialFrequencyNode);
            }

            // These three texts are added to the event's lists through PopulateIdentifiableString.
            PopulateIdentifiableString(node, "ModeOfCollection", collectionEvent.ModesOfCollection);
            PopulateIdentifiableString(node, "CollectionSituation", collectionEvent.CollectionSituations);
            PopulateIdentifiableString(node, "ActionToMinimizeLosses", collectionEvent.ActionsToMinimizeLosses);

            return collectionEvent;
        }

        /// <summary>
        /// Fills a data collection with names, coverage, other materials, notes, methodology,
        /// events, question and control construct schemes, instruments and processing events, in
        /// that order.
        /// </summary>
        public void PopulateDataCollection(XmlNode node, DataCollection dataCollection)
        {
            AddVersionInfo(dataCollection, node);
            PopulateMultilingualString(node, "DataCollectionModuleName", dataCollection.ItemName);
            PopulateMultilingualString(node, "Label", dataCollection.Label);
            PopulateMultilingualString(node, "Description", dataCollection.Description);
            PopulateCoverage(node, dataCollection.Coverage);

            foreach (XmlNode materialNode in GetNodes(node, "OtherMaterial"))
            {
                dataCollection.OtherMaterials.Add(GetOtherMaterial(materialNode));
            }

            // This local notes collection hides the document-wide field. Control construct schemes
            // and instruments built in place below receive it, while question schemes fall back to
            // the field through the one-argument getter.
            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            AddCustomFields(dataCollection, notes);

            var methodologyNode = node["Methodology", NamespaceDataCollection];
            if (methodologyNode != null)
            {
                // A methodology object is created only when the element is present and none exists
                // yet.
                if (dataCollection.Methodology == null)
                {
                    dataCollection.Methodology = new DataCollectionMethodology();
                }
                PopulateMethodology(methodologyNode, dataCollection.Methodology);
            }

            foreach (XmlNode collectionEventNode in GetNodes(node, "CollectionEvent"))
            {
                CollectionEvent collectionEvent = GetCollectionEvent(collectionEventNode);
                dataCollection.CollectionEvents.Add(collectionEvent);
            }

            foreach (XmlNode questionSchemeNode in GetNodes(node, "QuestionScheme"))
            {
                QuestionScheme questionScheme = GetQuestionScheme(questionSchemeNode);
                dataCollection.QuestionSchemes.Add(questionScheme);
            }

            // Reference elements are looked up in the NamespaceRenbetra namespace, unlike the
            // inline elements above.
            foreach (XmlNode questionSchemeNode in GetNodes(node, "QuestionSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(questionSchemeNode);
                QuestionScheme questionScheme = GetQuestionScheme(referenceFamily);
                dataCollection.QuestionSchemes.Add(questionScheme);
            }

            foreach (XmlNode controlConstructSchemeNode in GetNodes(node, "ControlConstructScheme"))
            {
                // The collection's own notes reach this scheme's statement items.
                ControlConstructScheme controlConstructScheme = GetControlConstructScheme(controlConstructSchemeNode, notes);
                dataCollection.ControlConstructSchemes.Add(controlConstructScheme);
            }

            foreach (XmlNode controlConstructSchemeNode in GetNodes(node, "ControlConstructSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(controlConstructSchemeNode);
                ControlConstructScheme controlConstructScheme = GetControlConstructScheme(referenceFamily);
                dataCollection.ControlConstructSchemes.Add(controlConstructScheme);
            }

            foreach (XmlNode instrumentNode in GetNodes(node, "Instrument"))
            {
                Instrument instrument = GetInstrument(instrumentNode, notes);
                dataCollection.Instruments.Add(instrument);
            }

            foreach (XmlNode instrumentNode in GetNodes(node, "InstrumentReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(instrumentNode);
                Instrument instrument = GetInstrument(referenceFamily);
                dataCollection.Instruments.Add(instrument);
            }

            foreach (XmlNode processingNode in GetNodes(node, "ProcessingEvent"))
            {
                // Processing events take the data collection's agency and version, which
                // AddVersionInfo set above.
                ProcessingEvent processingEvent = GetProcessing(processingNode, dataCollection.AgencyId, dataCollection.Version);
                dataCollection.ProcessingEvents.Add(processingEvent);
            }

            dataCollection.IsPopulated = true;
        }

        /// <summary>
        /// Processing events are not cached. Each is built fresh and marked populated straight
        /// away.
        /// </summary>
        private ProcessingEvent GetProcessing(XmlNode node, string agencyId, long version)
        {
            ProcessingEvent processingEvent = new ProcessingEvent();
            processingEvent.Identifier = GetIdAttribute(node, processingEvent);
            processingEvent.AgencyId = agencyId;
            processingEvent.Version = version;

            var controlOperationNode = node["ControlOperation", NamespaceDataCollection];
            if (controlOperationNode != null)
            {
                processingEvent.ControlOperation = GetOperation(controlOperationNode);
            }

            var cleaningOperationNode = node["CleaningOperation", NamespaceDataCollection];
            if (cleaningOperationNode != null)
            {
                processingEvent.CleaningOperation = GetOperation(cleaningOperationNode);
            }

            PopulateIdentifiableString(node, "Weighting", processingEvent.Weighting);

            var appraisalNode = node["DataAppraisalInformation", NamespaceDataCollection];
            if (appraisalNode != null)
            {
                var responseRateNode = appraisalNode["ResponseRate", NamespaceDataCollection];
                if (responseRateNode != null)
                {
                    // The response rate text goes into the current language only.
                    processingEvent.ResponseRateDescription.Current = responseRateNode.InnerText;
                }

                PopulateMultilingualString(appraisalNode, "SamplingError", processingEvent.SamplingError);
                PopulateMultilingualString(appraisalNode, "OtherAppraisalProcess", processingEvent.OtherAppraisalProcess);
            }

            processingEvent.IsPopulated = true;
            return processingEvent;
        }

        /// <summary>
        /// Builds an uncached operation from its description and agency organization references.
        /// </summary>
        private Operation GetOperation(XmlNode node)
        {
            Operation operation = new Operation();
            PopulateMultilingualString(node, "Description", operation.Description);

            foreach (XmlNode organizationNode in GetNodes(node, "AgencyOrganizationReference"))
            {
                IdentifierTriple controlReference = GetReferenceType(organizationNode);
                Organization controlgency = GetOrganization(controlReference);
                operation.Organizations.Add(controlgency);
            }

            return operation;
        }

        /// <summary>
        /// Returns the cached logical product for the triple, or a new shell stored in the cache.
        /// </summary>
        private LogicalProduct GetLogicalProduct(IdentifierTriple triple)
        {
            LogicalProduct logicalProduct = null;
            if (ItemCache.TryGetItem(triple, out logicalProduct))
            {
                return logicalProduct;
            }

            logicalProduct = new LogicalProduct();
            logicalProduct.CompositeId = triple;
            logicalProduct.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = logicalProduct;
            return logicalProduct;
        }

        /// <summary>
        /// Returns the cached logical product for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public LogicalProduct GetLogicalProduct(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            LogicalProduct logicalProduct = GetLogicalProduct(identifierTriple);
            if (logicalProduct.IsPopulated)
            {
                return logicalProduct;
            }

            PopulateLogicalProduct(node, logicalProduct);

            return logicalProduct;
        }

        /// <summary>
        /// Fills a logical product with names, coverage, other materials, data relationships, and
        /// category, code and variable schemes, each found either inline or by reference.
        /// </summary>
        public void PopulateLogicalProduct(XmlNode node, LogicalProduct logicalProduct)
        {
            AddVersionInfo(logicalProduct, node);

            PopulateMultilingualString(node, "LogicalProductName", logicalProduct.ItemName);
            PopulateMultilingualString(node, "Label", logicalProduct.Label);
            PopulateMultilingualString(node, "Description", logicalProduct.Description);
            PopulateCoverage(node, logicalProduct.Coverage);

            foreach (XmlNode materialNode in GetNodes(node, "OtherMaterial"))
            {
                logicalProduct.OtherMaterials.Add(GetOtherMaterial(materialNode));
            }

            foreach (XmlNode dataRelationshipNode in GetNodes(node, "DataRelationship"))
            {
                // Inline data relationships receive the document-wide notes field, since no notes
                // are collected for the product itself.
                var dataRelationship = GetDataRelationship(dataRelationshipNode, notes);
                logicalProduct.DataRelationships.Add(dataRelationship);
            }

            foreach (XmlNode dataRelationshipNode in GetNodes(node, "DataRelationshipReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(dataRelationshipNode);
                DataRelationship dataRelationship = GetDataRelationship(referenceFamily);
                logicalProduct.DataRelationships.Add(dataRelationship);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(node, "CategoryScheme"))
            {
                CategoryScheme categoryScheme = GetCategoryScheme(categorySchemeNode);
                logicalProduct.CategorySchemes.Add(categoryScheme);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(node, "CategorySchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categorySchemeNode);
                var categorySchemeReference = GetCategoryScheme(referenceFamily);
                logicalProduct.CategorySchemes.Add(categorySchemeReference);
            }

            foreach (XmlNode codeSchemeNode in GetNodes(node, "CodeScheme"))
            {
                CodeList codeScheme = GetCodeScheme(codeSchemeNode);
                logicalProduct.CodeLists.Add(codeScheme);
            }

            foreach (XmlNode codeSchemeNode in GetNodes(node, "CodeSchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(codeSchemeNode);
                var codeScheme = GetCodeScheme(referenceFamily);
                logicalProduct.CodeLists.Add(codeScheme);
            }

            foreach (XmlNode variableSchemeNode in GetNodes(node, "VariableScheme"))
            {
                VariableScheme variableScheme = GetVariableScheme(variableSchemeNode);
                logicalProduct.VariableSchemes.Add(variableScheme);
            }

            foreach (XmlNode variableSchemeNode in GetNodes(node, "VariableSchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(variableSchemeNode);
                var variableScheme = GetVariableScheme(referenceFamily);
                logicalProduct.VariableSchemes.Add(variableScheme);
            }

            // Set last, after every scheme list is filled.
            logicalProduct.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached instrument for the triple, or a new shell stored in the cache.
        /// </summary>
        private Instrument GetInstrument(IdentifierTriple triple)
        {
            Instrument instrument = null;
            if (ItemCache.TryGetItem(triple, out instrument))
            {
                return instrument;
            }

            instrument = new Instrument();
            instrument.CompositeId = triple;
            instrument.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = instrument;

            return instrument;
        }

        /// <summary>
        /// Returns the cached instrument for the node's triple, or populates it with the given
        /// notes on first sight.
        /// </summary>
        public Instrument GetInstrument(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            Instrument instrument = GetInstrument(identifierTriple);
            if (instrument.IsPopulated)
            {
                return instrument;
            }

            PopulateInstrument(node, instrument, itemNotes);

            return instrument;
        }

        /// <summary>
        /// Fills an instrument with identity, custom fields, texts, type, external locations, and
        /// the sequence it runs.
        /// </summary>
        public void PopulateInstrument(System.Xml.XmlNode node, Instrument instrument, Collection<Note> itemNotes)
        {
            AddVersionInfo(instrument, node);
            // Custom fields come from the notes the caller passes; for an inline instrument under
            // a data collection, those are that collection's notes.
            AddCustomFields(instrument, itemNotes);

            PopulateMultilingualString(node, "Description", instrument.Description);
            PopulateMultilingualString(node, "InstrumentName", instrument.ItemName);
            PopulateMultilingualString(node, "Label", instrument.Label);

            // Type
            XmlNode typeNode = node["Type", NamespaceDataCollection];
            if (typeNode != null)
            {
                instrument.Type = typeNode.InnerText;
            }

            // Source URLs
            foreach (XmlNode innerNode in GetNodes(node, "ExternalInstrumentLocation"))
            {
                var url = innerNode.InnerText;
                // Locations that are not URIs are skipped.
                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                {
                    instrument.ExternalInstrumentLocations.Add(uri);
                }
            }

            // Sequence
            var sequenceNode = node["ControlConstructReference", NamespaceDataCollection];
            if (sequenceNode != null)
            {
                var triple = GetReferenceType(sequenceNode);
                // The main sequence is looked up among the registered activities, which
                // InstantiatePopulateControlConstructs filled when it ran.
                if (activities.ContainsKey(triple))
                {
                    ActivityBase activity = activities[triple];
                    if (activity is CustomSequenceActivity seq)
                    {
                        instrument.Sequence = seq;
                    }
                    else
                    {
                        // This is an error in DDI, but seen in the wild.
                        // It should be a CustomSequenceActivity.
                        Logger.Instance.Log.Warn("Could not find instrument sequence:" + node.Name);
                        // The wrapper sequence takes the reference's agency and is stored neither
                        // in the cache nor in activities.
                        CustomSequenceActivity seqActivity = new CustomSequenceActivity();
                        seqActivity.AgencyId = triple.AgencyId;
                        seqActivity.Activities.Add(activity);

                        instrument.Sequence = seqActivity;
                    }
                }
                else
                {
                    // A construct that is not yet registered gets a cached, unpopulated sequence
                    // shell under that triple, which is also registered.
                    instrument.Sequence = GetCustomSequenceActivity(triple);
                }
            }

            instrument.IsPopulated = true;
        }

        /// <summary>
        /// Does the same as GetDdiInstance(XmlNode) but without the PopulateObjects pre-pass, so
        /// document-wide notes and reusable items are not collected first.
        /// </summary>
        public DdiInstance PopulateDdiInstance(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            DdiInstance instance = GetDdiInstance(identifierTriple);
            if (instance.IsPopulated)
            {
                return instance;
            }

            PopulateDdiInstance(node, instance);
            return instance;
        }

        /// <summary>
        /// Fills an instance with its citation, then its groups, resource packages and study units,
        /// each inline or referenced, then other materials and custom fields.
        /// </summary>
        public void PopulateDdiInstance(XmlNode node, DdiInstance instance)
        {
            AddVersionInfo(instance, node);

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                instance.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            foreach (XmlNode innerNode in GetNodes(node, "Group", NamespaceGroup))
            {
                // Inline groups are built through GetGroup, which populates them on first sight.
                Group group = GetGroup(innerNode);
                instance.Groups.Add(group);
            }

            foreach (XmlNode innerNode in GetNodes(node, "GroupReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                // Referenced groups are cached shells until their own element is read.
                Group group = GetGroup(referenceFamily);
                instance.Groups.Add(group);
            }

            foreach (XmlNode innerNode in GetNodes(node, "ResourcePackage", NamespaceGroup))
            {
                var resourcePackage = GetResourcePackage(innerNode);
                instance.ResourcePackages.Add(resourcePackage);
            }

            foreach (XmlNode innerNode in GetNodes(node, "ResourcePackageReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                ResourcePackage resourcePackage = GetResourcePackage(referenceFamily);
                instance.ResourcePackages.Add(resourcePackage);
            }

            foreach (XmlNode innerNode in GetNodes(node, "StudyUnit", NamespaceStudyUnit))
            {
                StudyUnit studyUnit = GetStudyUnit(innerNode);
                instance.StudyUnits.Add(studyUnit);
            }

            foreach (XmlNode innerNode in GetNodes(node, "StudyUnitReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                StudyUnit studyUnit = GetStudyUnit(referenceFamily);
                instance.StudyUnits.Add(studyUnit);
            }

            PopulateOtherMaterial(node, instance.OtherMaterials, NamespaceReusable);
            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            // Custom fields are applied after other materials are read, so notes aimed at an other
            // material can find it.
            AddCustomFields(instance, notes);
            instance.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached resource package for the triple, or a new shell stored in the cache.
        /// </summary>
        private ResourcePackage GetResourcePackage(IdentifierTriple triple)
        {
            ResourcePackage resourcePackage = null;
            if (ItemCache.TryGetItem(triple, out resourcePackage))
            {
                return resourcePackage;
            }

            resourcePackage = new ResourcePackage();
            resourcePackage.CompositeId = triple;
            resourcePackage.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = resourcePackage;

            return resourcePackage;
        }

        /// <summary>
        /// Returns the cached resource package for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public ResourcePackage GetResourcePackage(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            ResourcePackage resourcePackage = GetResourcePackage(identifierTriple);
            if (resourcePackage.IsPopulated)
            {
                return resourcePackage;
            }


            PopulateResourcePackage(node, resourcePackage);
            return resourcePackage;
        }

        /// <summary>
        /// Resource packages hold both group-style wrappers (Concepts, DataCollection,
        /// LogicalProduct, PhysicalDataProduct) and scheme lists of every kind. Quality statement
        /// schemes come from notes about this package whose value is an IRDI.
        /// </summary>
        public void PopulateResourcePackage(XmlNode node, ResourcePackage library)
        {
            AddVersionInfo(library, node);

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                library.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            // Abstract
            PopulateIdentifiableString(node, "Abstract", library.Abstract);

            // Purpose
            PopulateIdentifiableString(node, "Purpose", library.Purpose);

            // Funding
            PopulateFundingInformation(node, library.FundingInformations);

            // Other Materials
            PopulateOtherMaterial(node, library.OtherMaterials, NamespaceReusable);

            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            AddCustomFields(library, notes);
            foreach (Note note in notes)
            {
                // Only notes whose ObjectId equals this package's CompositeId count; the notes of
                // nested items share the collection.
                if (note.ObjectId != null && ((IdentifierTriple)note.ObjectId).Equals(library.CompositeId))
                {
                    if (note.Predicate == "renbetra:QualityStatementScheme")
                    {
                        IdentifierTriple triple = ParseIrdi(note.Value);
                        QualityStatementScheme scheme = GetQualityStatementScheme(triple);
                        library.QualityStatementSchemes.Add(scheme);
                    }
                }
            }

            // Organizations
            var archiveNode = node["Archive", NamespaceArchive];
            // Organization schemes are read both from an a:Archive child and directly from the
            // package, and both append to the same list.
            if (archiveNode != null)
            {
                PopulateOrganizationSchemes(archiveNode, library.OrganizationSchemes);
            }

            // Conceptual 
            PopulateConceptualComponentGroups(node, library.ConceptualComponents);

            // Data Collections
            PopulateDataCollectionGroups(node, library.DataCollections);

            // Logical Products
            PopulateLogicalProductGroups(node, library.LogicalProducts);

            // Data Products (Physical)
            PopulatePhysicalDataProductGroups(node, library.PhysicalProducts);

            // Instances (Physical)
            PopulatePhysicalInstances(node, library.PhysicalInstances);

            // The scheme lists are each filled from inline schemes and then from references, in
            // this order.
            PopulateOrganizationSchemes(node, library.OrganizationSchemes);
            PopulateConceptSchemes(node, library.ConceptSchemes);
            PopulateUniverseSchemes(node, library.UniverseSchemes);
            PopulateInterviewerInstructionSchemes(node, library.InterviewerInstructionSchemes);
            PopulateControlConstructSchemes(node, library.ControlConstructSchemes);
            PopulateQuestionSchemes(node, library.QuestionSchemes);
            PopulateCategorySchemes(node, library.CategorySchemes);
            PopulateCodeSchemes(node, library.CodeSchemes);
            PopulateVariableSchemes(node, library.VariableSchemes);
            PopulatePhysicalStructureSchemes(node, library.PhysicalStructureSchemes);
            PopulateRecordLayoutSchemes(node, library.RecordLayoutSchemes);

            library.IsPopulated = true;
        }

        /// <summary>
        /// * Coverage
        /// ** Spatial
        /// ** Subject
        /// ** Keyword
        /// ** Temporal
        /// </summary>
        private void PopulateCoverage(XmlNode node, Coverage coverage)
        {
            // Only the three sub-coverages found under r:Coverage are filled; the coverage object
            // itself belongs to the item and is never replaced.
            var coverageNode = node["Coverage", NamespaceReusable];
            if (coverageNode != null)
            {
                var topicalCoverageNode = coverageNode["TopicalCoverage", NamespaceReusable];
                if (topicalCoverageNode != null)
                {
                    PopulateTopicalCoverage(topicalCoverageNode, coverage.TopicalCoverage);
                }

                var spatialCoverageNode = coverageNode["SpatialCoverage", NamespaceReusable];
                if (spatialCoverageNode != null)
                {
                    PopulateSpatialCoverage(spatialCoverageNode, coverage.SpatialCoverage);
                }

                var temporalCoverageNode = coverageNode["TemporalCoverage", NamespaceReusable];
                if (temporalCoverageNode != null)
                {
                    PopulateTemporalCoverage(temporalCoverageNode, coverage.TemporalCoverage);
                }
            }
        }

        /// <summary>
        /// Populate Topic coverage.
        /// </summary>
        private void PopulateTopicalCoverage(XmlElement node, TopicalCoverage topicalCoverage)
        {
            // A non-GUID id is kept as a sourceId UserID on the topical coverage.
            topicalCoverage.Identifier = GetIdAttribute(node, topicalCoverage);

            foreach (XmlNode innerNode in GetNodes(node, "Subject", NamespaceReusable))
            {
                // Subjects and keywords are kept as plain strings, in document order.
                topicalCoverage.Subjects.Add(innerNode.InnerText);
            }

            foreach (XmlNode innerNode in GetNodes(node, "Keyword", NamespaceReusable))
            {
                topicalCoverage.Keywords.Add(innerNode.InnerText);
            }
        }

        /// <summary>
        /// Populate spatial coverage: geography.
        /// </summary>
        private void PopulateSpatialCoverage(XmlElement node, SpatialCoverage spatialCoverage)
        {
            // Identifier
            spatialCoverage.Identifier = GetIdAttribute(node, spatialCoverage);

            // Bounding Box
            var boundingExtentNode = node["BoundingBox", NamespaceReusable];
            if (boundingExtentNode != null)
            {
                // A bounding box is created only when the element exists; each side missing from
                // it keeps its default.
                spatialCoverage.BoundingBox = new GeographicBoundingBox();

                var valueNode = boundingExtentNode["WestLongitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.WestLongitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["EastLongitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.EastLongitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["SouthLatitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.SouthLatitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["NorthLatitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.NorthLatitude = XmlConvert.ToDouble(valueNode.InnerText);
                }
            }

            // Description
            PopulateMultilingualString(node, "Description", spatialCoverage.Description);

            // Highest Level
            var potentialTopLevelNode = node["TopLevelReference", NamespaceReusable];
            if (potentialTopLevelNode != null)
            {
                // HighestLevel is the LevelName text inside TopLevelReference, not a resolved
                // reference.
                potentialTopLevelNode = potentialTopLevelNode["LevelName", NamespaceReusable];
                if (potentialTopLevelNode != null)
                {
                    spatialCoverage.HighestLevel = potentialTopLevelNode.InnerText;
                }
            }

            // Lowest Level
            var potentialLowestLevelNode = node["LowestLevelReference", NamespaceReusable];
            if (potentialLowestLevelNode != null)
            {
                potentialLowestLevelNode = potentialLowestLevelNode["LevelName", NamespaceReusable];
                if (potentialLowestLevelNode != null)
                {
                    spatialCoverage.LowestLevel = potentialLowestLevelNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Populate temporal coverage. (When)
        /// </summary>
        private void PopulateTemporalCoverage(XmlElement node, TemporalCoverage temporalCoverage)
        {
            temporalCoverage.Identifier = GetIdAttribute(node, temporalCoverage);

            foreach (XmlNode innerNode in GetNodes(node, "ReferenceDate", NamespaceReusable))
            {
                var spec = GetDateSpecification(innerNode);
                // A null specification from GetDateSpecification is not added.
                if (spec != null)
                {
                    temporalCoverage.Dates.Add(spec);
                }
            }
        }

        /// <summary>
        /// Appends one OtherMaterial per matching child element. The element name and namespace
        /// vary; for example, questions read ExternalAid elements in the data collection namespace.
        /// </summary>
        private void PopulateOtherMaterial(XmlNode parent, ObservableCollection<OtherMaterial> others, string ns, string elementName = "OtherMaterial")
        {
            foreach (XmlNode innerNode in GetNodes(parent, elementName, ns))
            {
                OtherMaterial other = GetOtherMaterial(innerNode);
                others.Add(other);
            }
        }

        /// <summary>
        /// Appends one FundingInformation per r:FundingInformation child.
        /// </summary>
        private void PopulateFundingInformation(XmlNode parent, ObservableCollection<FundingInformation> fundings)
        {
            foreach (XmlNode innerNode in GetNodes(parent, "FundingInformation", NamespaceReusable))
            {
                FundingInformation funding = GetFundingInformation(innerNode);
                fundings.Add(funding);
            }
        }

        /// <summary>
        /// Builds an uncached OtherMaterial from its element; a non-GUID id is kept as a sourceId
        /// UserID.
        /// </summary>
        public OtherMaterial GetOtherMaterial(XmlNode node)
        {
            OtherMaterial other = new OtherMaterial();
            other.Identifier = GetIdAttribute(node, other);

            // This is the case where the item appears embedded in the complex type
            other.PopulatedEmbededFromParent = true;

            if (node.Attributes["type"] != null)
            {
                other.MaterialType = node.Attributes["type"].InnerText;
            }

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                other.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            var externalUrlNode = node["ExternalURLReference", NamespaceReusable];
            if (externalUrlNode != null)
            {
                // A URL or URN text that is not a URI logs a warning through GetUri and leaves the
                // property null.
                other.UrlReference = GetUri(externalUrlNode);
            }

            var externalUrnNode = node["ExternalURNReference", NamespaceReusable];
            if (externalUrnNode != null)
            {
                other.UrnReference = GetUri(externalUrnNode);
            }

            var mimeTypeNode = node["MIMEType", NamespaceReusable];
            if (mimeTypeNode != null)
            {
                other.MimeType = mimeTypeNode.InnerText;
            }

            return other;
        }

        /// <summary>
        /// Builds an uncached funding entry from its role, funders, grant number and description.
        /// </summary>
        private FundingInformation GetFundingInformation(XmlNode node)
        {
            FundingInformation funding = new FundingInformation();

            if (node.Attributes["role"] != null)
            {
                funding.Role = node.Attributes["role"].InnerText;
            }

            foreach (XmlNode innerNode in GetNodes(node, "AgencyOrganizationReference", NamespaceReusable))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                // Funders that reference the empty GUID are dropped.
                if (referenceFamily.Identifier != Guid.Empty)
                {
                    funding.Funders.Add(GetOrganization(referenceFamily));
                }
            }

            var potentialGrantNode = node["GrantNumber", NamespaceReusable];
            if (potentialGrantNode != null)
            {
                funding.GrantNumber = potentialGrantNode.InnerText;
            }

            PopulateMultilingualString(node, "Description", funding.Description);

            return funding;
        }

        /// <summary>
        /// Inline schemes come from NamespaceLogical and references from NamespaceRenbetra. Both
        /// resolve through the cache, so a scheme given both ways is added twice as the same
        /// instance.
        /// </summary>
        private void PopulateCategorySchemes(XmlNode parent, Collection<CategoryScheme> schemes)
        {
            // Inline schemes are built and populated through the cache before references are
            // resolved.
            foreach (XmlNode categorySchemeNode in GetNodes(parent, "CategoryScheme", NamespaceLogical))
            {
                CategoryScheme categoryScheme = GetCategoryScheme(categorySchemeNode);
                schemes.Add(categoryScheme);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(parent, "CategorySchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categorySchemeNode);
                CategoryScheme categoryScheme = GetCategoryScheme(referenceFamily);
                schemes.Add(categoryScheme);
            }
        }

        /// <summary>
        /// Returns the cached category scheme for the triple, or a new shell stored in the cache.
        /// </summary>
        private CategoryScheme GetCategoryScheme(IdentifierTriple triple)
        {
            CategoryScheme categoryScheme = null;
            if (ItemCache.TryGetItem(triple, out categoryScheme))
            {
                return categoryScheme;
            }

            categoryScheme = new CategoryScheme();
            categoryScheme.CompositeId = triple;
            categoryScheme.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = categoryScheme;

            return categoryScheme;
        }

        /// <summary>
        /// Returns the cached category scheme for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public CategoryScheme GetCategoryScheme(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            CategoryScheme categoryScheme = GetCategoryScheme(identifierTriple);
            if (categoryScheme.IsPopulated)
            {
                return categoryScheme;
            }

            PopulateCategoryScheme(node, categoryScheme);
            return categoryScheme;
        }

        /// <summary>
        /// Fills a category scheme with names and its categories, whether inline or referenced, in
        /// that order.
        /// </summary>
        public void PopulateCategoryScheme(XmlNode node, CategoryScheme scheme)
        {
            AddVersionInfo(scheme, node);

            PopulateMultilingualString(node, "CategorySchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);

            foreach (XmlNode categoryNode in GetNodes(node, "Category", NamespaceLogical))
            {
                var category = GetCategory(categoryNode);
                scheme.Categories.Add(category);
            }

            foreach (XmlNode categoryNode in GetNodes(node, "CategoryReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categoryNode);
                Category category = GetCategory(referenceFamily);
                scheme.Categories.Add(category);
            }

            scheme.IsPopulated = true;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
	public partial class DDIWorkflowDeserializer : DDIWorkflowBase
	{
		/// <summary>
		/// Creates a private cache on first read with double-checked locking: the unlocked null
		/// check keeps later reads cheap, and the second check inside the lock stops two threads
		/// from each creating a cache.
		/// </summary>
		public Ixvoria.Renbetra.Model.Utility.ItemCache ItemCache
		{
			get
			{
				if (null == this.itemCache)
				{
					lock (itemCacheLock)
					{
						if (null == this.itemCache)
						{
							this.itemCache = new ItemCache();
							System.Threading.Thread.MemoryBarrier();
						}
					}
				}
				return this.itemCache;
			}
			set
			{
				// The setter rejects null and replaces the cache; items built earlier stay only in
				// the old cache.
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}

				this.itemCache = value;
			}
		}

		/// <summary>
		/// Inline code schemes come from the logical namespace and references from the Renbetra
		/// namespace; both resolve through the cache.
		/// </summary>
		private void PopulateCodeSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<Ddi.CodeList> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "CodeScheme", this.NamespaceLogical))
			{
				Ddi.CodeList scheme = this.GetCodeScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "CodeSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				Ddi.CodeList scheme = this.GetCodeScheme(triple);
				schemes.Add(scheme);
			}
		}

		/// <summary>
		/// Returns the cached category for the triple, or a new shell stored in the cache.
		/// </summary>
		private Category GetCategory(IdentifierTriple triple)
		{
			Category category = null;
			if (this.ItemCache.TryGetItem<Category>(triple, out category))
			{
				return category;
			}
			else
			{
				category = new Category { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = category;
			}

			return category;
		}

		/// <summary>
		/// Returns the cached category for the node's triple, or populates it on first sight.
		/// </summary>
		public Category GetCategory(XmlNode node)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			Category category = this.GetCategory(cscheme);

			if (category.IsPopulated)
			{
				return category;
			}

			this.PopulateCategory(node, category);
			return category;
		}

		public void PopulateCategory(XmlNode node, Category category)
		{
			this.AddVersionInfo(category, node);

			//// missing
			XmlAttribute a = node.Attributes["missing"];
			if (a != null)
			{
				// The missing attribute uses XML boolean text ("true", "false", "1" or "0");
				// anything else throws.
				category.IsMissing = System.Xml.XmlConvert.ToBoolean(a.InnerText);
			}

			this.PopulateMultilingualString(node, "CategoryName", category.ItemName, false);
			this.PopulateMultilingualString(node, "Label", category.Label, false);
			this.PopulateMultilingualString(node, "Description", category.Description, false);

			category.IsPopulated = true;
		}

		/// <summary>
		/// Inline question schemes are populated with the document-wide notes; references resolve
		/// to cached schemes or shells.
		/// </summary>
		private void PopulateQuestionSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<QuestionScheme> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "QuestionScheme", this.NamespaceDataCollection))
			{
				QuestionScheme scheme = this.GetQuestionScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "QuestionSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				QuestionScheme scheme = this.GetQuestionScheme(triple);
				schemes.Add(scheme);
			}
		}

		/// <summary>
		/// Returns the cached question scheme for the triple, or a new shell stored in the cache.
		/// </summary>
		private QuestionScheme GetQuestionScheme(IdentifierTriple triple)
		{
			QuestionScheme scheme = null;
			if (this.ItemCache.TryGetItem<QuestionScheme>(triple, out scheme))
			{
				return scheme;
			}
			else
			{
				scheme = new QuestionScheme { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = scheme;
			}

			return scheme;
		}

		private QuestionScheme GetQuestionScheme(XmlNode node)
		{
			// Private overloads without a notes argument pass on the document-wide notes field.
			return this.GetQuestionScheme(node, this.notes);
		}

		/// <summary>
		/// Returns the cached question scheme for the node's triple, or populates it with the given
		/// notes on first sight.
		/// </summary>
		public QuestionScheme GetQuestionScheme(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			QuestionScheme scheme = this.GetQuestionScheme(cscheme);

			if (scheme.IsPopulated)
			{
				return scheme;
			}

			this.PopulateQuestionScheme(node, scheme, itemNotes);
			return scheme;
		}

		/// <summary>
		/// Fills a question scheme with names, then inline questions, then referenced questions,
		/// each appended in document order.
		/// </summary>
		public void PopulateQuestionScheme(XmlNode node, QuestionScheme scheme, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(scheme, node);

			this.PopulateMultilingualString(node, "QuestionSchemeName", scheme.ItemName, false);
			this.PopulateMultilingualString(node, "Description", scheme.Description, false);
			this.PopulateMultilingualString(node, "Label", scheme.Label, false);

			foreach (XmlNode questionNode in this.GetNodes(node, "QuestionItem", this.NamespaceDataCollection))
			{
				// Inline questions receive the same notes the scheme was given.
				Question q = this.GetQuestion(questionNode, itemNotes);
				scheme.Questions.Add(q);
			}

			// Referenced subitems
			foreach (XmlNode questionNode in this.GetNodes(node, "QuestionReference", this.NamespaceRenbetra))
			{
				IdentifierTriple questionTriple = this.GetReferenceType(questionNode);
				Question q = this.GetQuestion(questionTriple);
				scheme.Questions.Add(q);
			}

			scheme.IsPopulated = true;
		}

		private Question GetQuestion(IdentifierTriple triple)
		{
			Question result = null;
			if (this.ItemCache.TryGetItem<Question>(triple, out result))
			{
				return result;
			}
			else
			{
				result = new Question { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = result;
			}

			return result;
		}

		private Question GetQuestion(XmlNode node)
		{
			return this.GetQuestion(node, this.notes);
		}

		public Question GetQuestion(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple question = this.GetVersionInfo(node);
			Question q = this.GetQuestion(question);

			if (q.IsPopulated)
			{
				return q;
			}

			this.PopulateQuestion(node, q, itemNotes);
			return q;
		}

		/// <summary>
		/// Fills a question from its QuestionItem element and from the notes about it. Only one
		/// simple response domain is taken, tried in the order code, date-time, numeric and text.
		/// When none of these is present, the children of a StructuredMixedResponseDomain are read
		/// in document order instead.
		/// </summary>
		public void PopulateQuestion(XmlNode node, Question q, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(q, node);
			// Custom fields are added before other materials (ExternalAids) are read below, so
			// OtherMaterialCustomField notes about this question find no material at that point.
			this.AddCustomFields(q, itemNotes);

			this.PopulateMultilingualString(node, "QuestionItemName", q.ItemName, false);
			this.PopulateMultilingualString(node, "Label", q.Label, false);
			this.PopulateMultilingualString(node, "QuestionText", q.QuestionText, true);
			this.PopulateMultilingualString(node, "QuestionIntent", q.QuestionIntent, false);

			//// Remaining
			if (node["CodeDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetCodeDomain(node["CodeDomain", this.NamespaceDataCollection]));
			}
			else if (node["DateTimeDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetDateTimeDomain(node["DateTimeDomain", this.NamespaceDataCollection]));
			}
			else if (node["NumericDomain", this.NamespaceDataCollection] != null)
			{
				q.ResponseDomains.Add(this.GetNumericDomain(node["NumericDomain", this.NamespaceDataCollection]));
			}
			else if (node["TextDomain", this.NamespaceDataCollection] != null)
			{
				TextDomain td = this.GetTextDomain(node["TextDomain", this.NamespaceDataCollection]);
				// A text domain whose regExp is exactly "DeleteMe" is left out of the response
				// domains.
				if ("DeleteMe" != td.Regex)
				{
					q.ResponseDomains.Add(td);
				}
			}
			else
			{
				System.Xml.XmlNode smrd = node["StructuredMixedResponseDomain", this.NamespaceDataCollection];
				if (smrd != null)
				{
					foreach (System.Xml.XmlNode b in smrd.ChildNodes)
					{
						// Child names are matched with Contains on the qualified name, so any
						// prefix works. CodeDomain is tested first, and unrecognised children are
						// skipped.
						if (b.Name.Contains("CodeDomain"))
						{
							q.ResponseDomains.Add(this.GetCodeDomain(b));
						}
						else if (b.Name.Contains("DateTimeDomain"))
						{
							q.ResponseDomains.Add(this.GetDateTimeDomain(b));
						}
						else if (b.Name.Contains("NumericDomain"))
						{
							q.ResponseDomains.Add(this.GetNumericDomain(b));
						}
						else if (b.Name.Contains("TextDomain"))
						{
							TextDomain td = this.GetTextDomain(b);
							if ("DeleteMe" != td.Regex)
							{
								q.ResponseDomains.Add(td);
							}
						}
						else if (b.Name.Contains("ResponseText"))
						{
							q.ResponseDomains.Add(this.GetResponseText(b));
						}
					}
				}
			}

			//// Concept Reference
			foreach (System.Xml.XmlNode conceptReferenceNode in this.GetNodes(node, "ConceptReference"))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple conceptReferenceTriple = this.GetReferenceType(conceptReferenceNode);
				// Each concept reference adds a cached concept, which may be a shell.
				q.Concepts.Add(this.GetConcept(conceptReferenceTriple));
			}

			this.PopulateOtherMaterial(node, q.ExternalAids, this.NamespaceDataCollection, "ExternalAid");

			foreach (Ixvoria.Renbetra.Model.Utility.Note note in itemNotes)
			{
				// Notes without an ObjectId are skipped; every branch below also requires the
				// ObjectId to equal this question's CompositeId.
				if (note.ObjectId == null)
				{
					continue;
				}

				if (note.ObjectId.Equals(q.CompositeId) && note.Predicate == "renbetra:QuestionEstimatedTime")
				{
					//// QuestionEstimatedTime
					try
					{
						double seconds;
						// The note holds a number of seconds; for example "90" gives a TimeSpan of
						// 1 minute 30 seconds. A value that does not parse is ignored.
						if (double.TryParse(note.Value, out seconds))
						{
							q.EstimatedTime = TimeSpan.FromSeconds(seconds);
						}
					}
					catch
					{
						Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("Could not parse estimated time note");
					}
				}

				//// Format "{Text}:{Language}:{Audiences}:{Label}" for text
				//// Text = the text of the instruction
				//// Language = if a culture has not been set
				//// Audiences = multiple, shown space seperated, (delimted in other cases using a |), gender=male:role=coder
				//// Label = if the instruction has a label this will be set here.
				if (note.ObjectId.Equals(q.CompositeId) && note.Predicate == "extension:QuestionInstruction")
				{
					q.InterviewerInstructions.FromString31Serialization(note.Value);
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:QuestionInstructionReference" == note.Predicate)
				{
					// The value is the instruction's IRDI. The instruction resolves through the
					// cache, and a later note of this kind replaces an earlier one.
					IdentifierTriple iDatabase = ParseIrdi(note.Value);
					InterviewerInstruction ii = this.GetInterviewerInstruction(iDatabase);
					q.OtherInterviewerInstruction = ii;
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:MultipleResponseDomainHandling" == note.Predicate)
				{
					try
					{
						// A value that does not name an enum member is ignored.
						q.MultipleResponseDomainType = note.Value.ToEnum<Ddi.MultipleResponseDomainType>();
					}
					catch
					{
					}
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:MultipleChoiceType" == note.Predicate)
				{
					// The value is "<code list GUID>:<type name>". Only code domains whose code
					// list identifier, as a string, equals the first part are changed. This works
					// here because the response domains were read earlier in this method.
					string[] splitNoteValue = note.Value.Split(new char[] { ':' });
					if (splitNoteValue.Length == 2)
					{
						// code lis
						string cl = splitNoteValue[0];
						// type
						string mct = splitNoteValue[1];

						try
						{
							Ddi.MultipleChoiceType mctVal = mct.ToEnum<Ddi.MultipleChoiceType>();

							foreach (ResponseDomain rd in q.ResponseDomains)
							{
								Ddi.CodeDomain cd = rd as Ddi.CodeDomain;
								if (cd != null && cd.Codes != null)
								{
									if (cd.Codes.Identifier.ToString() == cl)
									{
										cd.MultipleChoiceType = mctVal;
									}
								}
							}
						}
						catch
						{
						}
					}
				}
				else if (note.ObjectId.Equals(q.CompositeId) && "renbetra:SelectUpTo" == note.Predicate)
				{
					string[] splitNoteValue = note.Value.Split(new char[] { ':' });
					if (splitNoteValue.Length == 2)
					{
						// code lis
						string cl = splitNoteValue[0];
						// type
						string su = splitNoteValue[1];

						try
						{
							// Same "<code list GUID>:<number>" form; a number that int.Parse
							// rejects is ignored through the catch.
							int suVal = int.Parse(su);

							foreach (ResponseDomain rd in q.ResponseDomains)
							{
								Ddi.CodeDomain cd = rd as Ddi.CodeDomain;
								if (cd != null && cd.Codes != null)
								{
									if (cd.Codes.Identifier.ToString() == cl)
									{
										cd.SelectUpTo = suVal;
									}
								}
							}
						}
						catch
						{
						}
					}
				}
			}

			q.IsPopulated = true;
		}

		/// <summary>
		/// Returns the cached question block for the triple, or a new shell stored in the cache.
		/// </summary>
		private QuestionBlock GetMultipleQuestion(IdentifierTriple triple)
		{
			QuestionBlock qb = null;
			if (this.ItemCache.TryGetItem<QuestionBlock>(triple, out qb))
			{
				return qb;
			}
			else
			{
				qb = new QuestionBlock { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = qb;
			}

			return qb;
		}

		private QuestionBlock GetMultipleQuestion(XmlNode node)
		{
			return this.GetMultipleQuestion(node, this.notes);
		}

		/// <summary>
		/// Returns the cached question block for the node's triple, or populates it on first sight.
		/// </summary>
		public QuestionBlock GetMultipleQuestion(XmlNode node, Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple question = this.GetVersionInfo(node);
			QuestionBlock q = this.GetMultipleQuestion(question);

			if (q.IsPopulated)
			{
				return q;
			}

			this.PopulateMultipleQuestion(node, q, itemNotes);
			return q;
		}

		/// <summary>
		/// Fills a question block. Its QuestionText goes into the block's Description, and each
		/// SubQuestions element is read as a question with the document-wide notes and wrapped in a
		/// QuestionBlockMember.
		/// </summary>
		public void PopulateMultipleQuestion(XmlNode node, QuestionBlock q, System.Collections.ObjectModel.Collection<Ixvoria.Renbetra.Model.Utility.Note> itemNotes)
		{
			this.AddVersionInfo(q, node);
			this.AddCustomFields(q, itemNotes);

			this.PopulateMultilingualString(node, "QuestionItemName", q.ItemName, false);
			this.PopulateMultilingualString(node, "Label", q.Label, false);
			this.PopulateMultilingualString(node, "QuestionText", q.Description, true);
			this.PopulateMultilingualString(node, "QuestionIntent", q.QuestionIntent, false);

			foreach (System.Xml.XmlNode questionNode in this.GetNodes(node, "SubQuestions"))
			{
				Question qi = this.GetQuestion(questionNode);
				QuestionBlockMember member = new QuestionBlockMember();
				member.Question = qi;
				q.Items.Add(member);
			}

			q.IsPopulated = true;
		}

		/// <summary>
		/// Returns the cached code list for the triple, or a new shell stored in the cache.
		/// </summary>
		private CodeList GetCodeScheme(IdentifierTriple triple)
		{
			CodeList result = null;
			if (this.ItemCache.TryGetItem<CodeList>(triple, out result))
			{
				return result;
			}
			else
			{
				result = new CodeList { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = result;
			}

			return result;
		}

		/// <summary>
		/// Returns the cached code list for the node's triple, or populates it on first sight.
		/// </summary>
		public CodeList GetCodeScheme(XmlNode node)
		{
			Ixvoria.Renbetra.Model.Utility.IdentifierTriple cscheme = this.GetVersionInfo(node);
			CodeList scheme = this.GetCodeScheme(cscheme);

			if (scheme.IsPopulated)
			{
				return scheme;
			}

			this.PopulateCodeScheme(node, scheme);
			return scheme;
		}

		/// <summary>
		/// Fills a code list with names, its category scheme, and its top-level codes, each with
		/// nested child codes.
		/// </summary>
		public void PopulateCodeScheme(XmlNode node, CodeList scheme)
		{
			this.AddVersionInfo(scheme, node);

			this.PopulateMultilingualString(node, "CodeSchemeName", scheme.ItemName, false);
			this.PopulateMultilingualString(node, "Description", scheme.Description, false);
			this.PopulateMultilingualString(node, "Label", scheme.Label, false);

			XmlNode csr = node["CategorySchemeReference", this.NamespaceLogical];

			if (null != csr)
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(csr);
				// The category scheme resolves through the cache and may be a shell.
				scheme.CategoryScheme = this.GetCategoryScheme(triple);
			}

			//// Logical Subitems
			foreach (XmlNode codeNode in this.GetNodes(node, "Code"))
			{
				Code c = this.GetLogicalCode(codeNode, scheme);
				scheme.Codes.Add(c);
			}

			scheme.IsPopulated = true;
		}

		/// <summary>
		/// Codes are not cached; each gets a fresh identifier and the code list's agency. Every
		/// Code element must have a l:Value child. Nested Code elements become child codes
		/// recursively, each linked back through ParentCode.
		/// </summary>
		private Code GetLogicalCode(XmlNode node, CodeList codeList)
		{
			Code result = new Code();
			result.Value = node["Value", this.NamespaceLogical].InnerText;

			System.Xml.XmlElement categoryRef = node["CategoryReference", this.NamespaceLogical];
			if (categoryRef != null)
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple categoryTriple = this.GetReferenceType(categoryRef);
				// A category reference resolves through the cache, so the code points at the same
				// Category object as its scheme.
				result.Category = this.GetCategory(categoryTriple);
			}

			result.AgencyId = codeList.AgencyId;
			result.Identifier = IdentifierService.GetNewIdentifier();
			foreach (XmlNode codeNode in this.GetNodes(node, "Code"))
			{
				Code c = this.GetLogicalCode(codeNode, codeList);
				c.ParentCode = result;

				result.ChildCodes.Add(c);
			}

			return result;
		}

		private void PopulateCommonResponseDomain(XmlNode node, ResponseDomain subclass)
		{
			//// MissingValue
			if (node.Attributes["missingValue"] != null)
			{
				// missingValue is split on spaces with empty entries dropped; for example "-9  -8"
				// gives two values.
				foreach (string missingValue in node.Attributes["missingValue"].Value.Split(this.splitSpace, StringSplitOptions.RemoveEmptyEntries))
				{
					subclass.MissingValues.Add(missingValue);
				}
			}

			//// BlankIsMissingValue
			if (node.Attributes["blankIsMissingValue"] != null)
			{
				// Expects XML boolean text.
				subclass.BlankIsMissingValue = System.Xml.XmlConvert.ToBoolean(node.Attributes["blankIsMissingValue"].Value);
			}

			//// ClassificationLevel
			if (node.Attributes["classificationLevel"] != null)
			{
				string classificationLevelString = node.Attributes["classificationLevel"].Value;
				// The classification level text must name a CategoryRelation member.
				subclass.ClassificationLevel = classificationLevelString.ToEnum<CategoryRelation>();
			}

			//// OK, now handle those common attributes.
			this.PopulateMultilingualString(node, "Label", subclass.Label, false);
			this.PopulateMultilingualString(node, "Description", subclass.Description, false);
		}

		/// <summary>
		/// Builds a response text from each LiteralText/Text. A Text without xml:lang is stored
		/// under MultilingualString.CurrentCulture. A repeated language logs a warning, and the
		/// later text is written over the earlier one through PopulateCultureAndAudiences.
		/// </summary>
		private ResponseText GetResponseText(XmlNode node)
		{
			ResponseText frag = new ResponseText();
			foreach (XmlNode textNode in node.SelectNodes(@"./d:LiteralText/d:Text", this.NsManager))
			{
				string culture = null;
				XmlAttribute xmlAtt = textNode.Attributes["xml:lang"];
				if (xmlAtt != null)
				{
					culture = xmlAtt.InnerText;
				}

				if (culture == null)
				{
					culture = MultilingualString.CurrentCulture;
				}

				//// See if there are any languages that will be overwritted.
				if (frag.Text.ContainsKey(culture))
				{
					Logger.Instance.Log.Warn("Multiple identical languages found:" + textNode.Name);
				}

				PopulateCultureAndAudiences(textNode, frag.Text, culture);
			}

			return frag;
		}

		/// <summary>
		/// Requires an r:CodeSchemeReference child; GetReferenceType throws ArgumentNullException
		/// without one. The code list comes from the cache, so it may still be an unpopulated
		/// shell.
		/// </summary>
		private CodeDomain GetCodeDomain(XmlNode node)
		{
			CodeDomain cd = new CodeDomain();
			IdentifierTriple t = this.GetReferenceType(node["CodeSchemeReference", this.NamespaceReusable]);
			cd.Codes = this.GetCodeScheme(t);
			this.PopulateCommonResponseDomain(node, cd);
			return cd;
		}

		private DateTimeDomain GetDateTimeDomain(XmlNode node)
		{
			DateTimeDomain dtd = new DateTimeDomain();

			if (node.Attributes["type"] != null)
			{
				string s = node.Attributes["type"].Value;
				// A blank type attribute leaves DateTimeType unset.
				if (!string.IsNullOrWhiteSpace(s))
				{
					CodeValue cv = new CodeValue();
					cv.Value = s;
					dtd.DateTimeType = cv;
				}
			}

			if (node.Attributes["format"] != null)
			{
				dtd.DateFormat = node.Attributes["format"].Value;
			}

			this.PopulateCommonResponseDomain(node, dtd);
			return dtd;
		}

		/// <summary>
		/// Reads the range first and the attributes after it, so startValue and endValue override a
		/// Low and High read from NumberRange.
		/// </summary>
		private NumericDomain GetNumericDomain(XmlNode node)
		{
			NumericDomain nd = new NumericDomain();

			XmlNode rangeNode = node["NumberRange", this.NamespaceReusable];
			if (rangeNode != null)
			{
				XmlNode low = rangeNode["Low", this.NamespaceReusable];
				if (low != null)
				{
					if (low.Attributes["included"] != null)
					{
						nd.InclusiveLow = System.Xml.XmlConvert.ToBoolean(low.Attributes["included"].Value);
					}

					// XmlConvert.ToDecimal expects invariant XML number text.
					nd.Low = System.Xml.XmlConvert.ToDecimal(low.InnerText);
				}

				XmlNode high = rangeNode["High", this.NamespaceReusable];
				if (high != null)
				{
					if (high.Attributes["included"] != null)
					{
						nd.InclusiveHigh = System.Xml.XmlConvert.ToBoolean(high.Attributes["included"].Value);
					}

					nd.High = System.Xml.XmlConvert.ToDecimal(high.InnerText);
				}
			}

			foreach (System.Xml.XmlAttribute a in node.Attributes)
			{
				if (a.Name == "type")
				{
					nd.NumericType = a.Value;
				}
				else if (a.Name == "scale")
				{
					nd.Scale = System.Xml.XmlConvert.ToInt32(a.Value);
				}
				else if (a.Name == "decimalPositions")
				{
					nd.DecimalPositions = System.Xml.XmlConvert.ToInt32(a.Value);
				}
				else if (a.Name == "startValue")
				{
					nd.Low = System.Xml.XmlConvert.ToDecimal(a.Value);
				}
				else if (a.Name == "endValue")
				{
					nd.High = System.Xml.XmlConvert.ToDecimal(a.Value);
				}
				else if (a.Name == "interval")
				{
					nd.Interval = System.Xml.XmlConvert.ToDouble(a.Value);
				}
			}

			this.PopulateCommonResponseDomain(node, nd);
			return nd;
		}

		private TextDomain GetTextDomain(XmlNode node)
		{
			TextDomain td = new TextDomain();

			if (node.Attributes["maxLength"] != null)
			{
				// Length limits must be XML integers.
				td.MaxLength = System.Xml.XmlConvert.ToInt32(node.Attributes["maxLength"].Value);
			}

			if (node.Attributes["minLength"] != null)
			{
				td.MinLength = System.Xml.XmlConvert.ToInt32(node.Attributes["minLength"].Value);
			}

			if (node.Attributes["regExp"] != null)
			{
				td.Regex = node.Attributes["regExp"].Value;
			}

			this.PopulateCommonResponseDomain(node, td);
			return td;
		}

		/// <summary>
		/// Makes two passes over every ControlConstructScheme in the document. The first creates or
		/// fetches a shell for each construct by triple, registers it in activities, and parks its
		/// XML node in UserData. The second populates each unpopulated activity from its parked
		/// node, so references to constructs defined later in the document already find them
		/// registered.
		/// </summary>
		private void InstantiatePopulateControlConstructs(XmlNode rootNode)
		{
			// The '//' path searches the whole document, whatever node is passed.
			foreach (System.Xml.XmlNode controlConstructScheme in rootNode.SelectNodes("//d:ControlConstructScheme", this.NsManager))
			{
				// ComputationItem
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:ComputationItem", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					ActionActivity a = null;
					if (null == a)
					{
						a = this.GetActionActivity(activityVersionInfo);
					}

					// The parked node is read and removed again in the second pass.
					a.UserData["XmlNode"] = item;
				}

				// IfThenElse
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:IfThenElse", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetIfElseActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// Loop
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:Loop", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomLoopActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// QuestionConstruct
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:QuestionConstruct", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetQuestionActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// RepeatUntil
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:RepeatUntil", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomUntilActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// RepeatWhile
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:RepeatWhile", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomWhileActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// Sequence
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:Sequence", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetCustomSequenceActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}

				// StatementItem
				foreach (System.Xml.XmlNode item in controlConstructScheme.SelectNodes("./d:StatementItem", this.NsManager))
				{
					Ixvoria.Renbetra.Model.Utility.IdentifierTriple activityVersionInfo = this.GetVersionInfo(item);
					this.GetStatementActivity(activityVersionInfo).UserData["XmlNode"] = item;
				}
			}

			// Only shells that are still unpopulated are filled in this pass.
			foreach (var activityPair in activities)
			{
				ActivityBase activity = activityPair.Value;
				if (!activity.IsPopulated)
				{
					XmlNode node = null;

					if (activity.UserData.ContainsKey("XmlNode"))
					{
						node = (XmlNode)activity.UserData["XmlNode"];
					}

					if (node != null)
					{
						// Action
						if (activity is ActionActivity)
						{
							// The node-based getter works out the triple from the node again and
							// returns the same cached activity before populating it, using the
							// document-wide notes.
							this.GetActionActivity(node);
						}
						else if (activity is CustomIfElseActivity)
						{
							this.GetIfElseActivity(node);
						}
						else if (activity is QuestionActivity)
						{
							this.GetQuestionActivity(node);
						}
						else if (activity is CustomWhileActivity)
						{
							this.GetCustomWhileActivity(node);
						}
						else if (activity is CustomLoopActivity)
						{
							this.GetCustomLoopActivity(node);
						}
						else if (activity is CustomUntilActivity)
						{
							this.GetCustomUntilActivity(node);
						}
						else if (activity is CustomSequenceActivity)
						{
							// Sequences go through GetSequenceActivity, which populates the
							// registered sequence under the node's triple.
							this.GetSequenceActivity(node);
						}
						else if (activity is StatementActivity)
						{
							this.GetStatementActivity(node);
						}
						else
						{
							// A registered activity of any type outside this list stops the whole
							// load.
							throw new InvalidOperationException("Unknown activity type: " + activity.GetType().Name);
						}

						//// Remove node after it has been processed and populated
						activity.UserData.Remove("XmlNode");
					}
				}
			}
		}

		/// <summary>
		/// Populates every organization in every organization scheme of the document. The '//' path
		/// starts at the document root, so rootNode only supplies the document.
		/// </summary>
		public void InstantiatePopulateOrganizations(XmlNode rootNode)
		{
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//a:OrganizationScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode organizationNode in item.SelectNodes("./a:Organization", this.NsManager))
				{
					this.GetOrganization(organizationNode);
				}
			}
		}

		private void InstantiatePopulateCodeSchemes(XmlNode rootNode)
		{
			// Builds every code scheme in the document, and with it its codes and its category
			// scheme reference.
			foreach (System.Xml.XmlNode csn in rootNode.SelectNodes("//l:CodeScheme", this.NsManager))
			{
				this.GetCodeScheme(csn);
			}
		}

		private void InstantiatePopulateCategories(XmlNode rootNode)
		{
			// Populates every category in every category scheme of the document.
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//l:CategoryScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode categoryNode in item.SelectNodes("./l:Category", this.NsManager))
				{
					this.GetCategory(categoryNode);
				}
			}
		}

		private void InstantiatePopulateVariables(XmlNode rootNode)
		{
			// Populates every variable in every variable scheme of the document, using the
			// document-wide notes.
			foreach (System.Xml.XmlNode nd in rootNode.SelectNodes("//l:VariableScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode n in nd.SelectNodes("./l:Variable", this.NsManager))
				{
					this.GetVariable(n);
				}
			}
		}

		private void InstantiatePopulateVariableGroups(XmlNode rootNode)
		{
			// Populates every variable group in every variable scheme of the document.
			foreach (System.Xml.XmlNode nd in rootNode.SelectNodes("//l:VariableScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode n in nd.SelectNodes("./l:VariableGroup", this.NsManager))
				{
					this.GetVariableGroup(n);
				}
			}
		}

		private void InstantiatePopulateConcepts(XmlNode rootNode)
		{
			// Populates every concept in every concept scheme of the document.
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//c:ConceptScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode conceptNode in item.SelectNodes("./c:Concept", this.NsManager))
				{
					this.GetConcept(conceptNode);
				}
			}
		}

		private void InstantiatePopulateInterviewerInstructions(XmlNode rootNode)
		{
			// Populates every instruction in every interviewer instruction scheme of the document.
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//d:InterviewerInstructionScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode instructionNode in item.SelectNodes("./d:Instruction", this.NsManager))
				{
					this.GetInterviewerInstruction(instructionNode);
				}
			}
		}

		private void InstantiatePopulateQuestions(XmlNode rootNode)
		{
			// Populates every question in every question scheme of the document, using the
			// document-wide notes.
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//d:QuestionScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode questionNode in item.SelectNodes("./d:QuestionItem", this.NsManager))
				{
					this.GetQuestion(questionNode);
				}
			}
		}

		private void InstantiatePopulateUniverses(XmlNode rootNode)
		{
			// Populates every universe in every universe scheme of the document.
			foreach (System.Xml.XmlNode item in rootNode.SelectNodes("//c:UniverseScheme", this.NsManager))
			{
				foreach (System.Xml.XmlNode universeNode in item.SelectNodes("./c:Universe", this.NsManager))
				{
					this.GetUniverse(universeNode);
				}
			}
		}

		/// <summary>
		/// Inline control construct schemes use the document-wide notes; references resolve to
		/// cached schemes or shells.
		/// </summary>
		private void PopulateControlConstructSchemes(System.Xml.XmlNode parent, System.Collections.ObjectModel.Collection<ControlConstructScheme> schemes)
		{
			foreach (XmlNode node in this.GetNodes(parent, "ControlConstructScheme", this.NamespaceDataCollection))
			{
				ControlConstructScheme scheme = this.GetControlConstructScheme(node);
				schemes.Add(scheme);
			}

			// Process References
			foreach (XmlNode node in this.GetNodes(parent, "ControlConstructSchemeReference", this.NamespaceRenbetra))
			{
				Ixvoria.Renbetra.Model.Utility.IdentifierTriple triple = this.GetReferenceType(node);
				ControlConstructScheme scheme = this.GetControlConstructScheme(triple);
				schemes.Add(scheme);
			}
		}

		/// <summary>
		/// Returns the cached control construct scheme for the triple, or a new shell stored in the
		/// cache.
		/// </summary>
		private ControlConstructScheme GetControlConstructScheme(IdentifierTriple triple)
		{
			ControlConstructScheme scheme = null;
			if (this.ItemCache.TryGetItem<ControlConstructScheme>(triple, out scheme))
			{
				return scheme;
			}
			else
			{
				scheme = new ControlConstructScheme { CompositeId = triple, IsPopulated = false };
				//// Add the item, before its nested items.					
				this.ItemCache[triple] = scheme;
			}

			return scheme;
		}

		private ControlConstructScheme GetControlConstructScheme(XmlNode node)
		{
			return this.GetControlConstructScheme(node, this.notes);
		}
	}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Returns the cached control construct scheme for the node's triple, or populates it with
        /// the given notes on first sight.
        /// </summary>
        public ControlConstructScheme GetControlConstructScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            ControlConstructScheme scheme = GetControlConstructScheme(triple);
            if (scheme.IsPopulated)
            {
                return scheme;
            }
            PopulateControlConstructScheme(node, scheme, itemNotes);
            return scheme;
        }
        /// <summary>
        /// Walks the scheme's child nodes in document order, so ControlConstructs keeps that order.
        /// Inline constructs are built and populated through their node getters, and Reference
        /// children resolve to the registered or cached activity or to a new shell. Other children,
        /// such as names and labels, are ignored in this loop.
        /// </summary>
        public void PopulateControlConstructScheme(XmlNode node, ControlConstructScheme scheme, Collection<Note> itemNotes)
        {
            // node is a ddi:ControlConstructScheme
            AddVersionInfo(scheme, node);
            PopulateMultilingualString(node, "ControlConstructSchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);
            foreach (XmlNode childNode in node)
            {
                if (childNode.LocalName == "ComputationItem")
                {
                    ActionActivity activity = GetActionActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "ComputationItemReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    ActionActivity activity = GetActionActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "IfThenElse")
                {
                    CustomIfElseActivity activity = GetIfElseActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "IfThenElseReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomIfElseActivity activity = GetIfElseActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "Loop")
                {
                    CustomLoopActivity activity = GetCustomLoopActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "LoopReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomLoopActivity activity = GetCustomLoopActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "QuestionConstruct")
                {
                    QuestionActivity activity = GetQuestionActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "QuestionConstructReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    QuestionActivity activity = GetQuestionActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatUntil")
                {
                    CustomUntilActivity activity = GetCustomUntilActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatUntilReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomUntilActivity activity = GetCustomUntilActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatWhile")
                {
                    CustomWhileActivity activity = GetCustomWhileActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "RepeatWhileReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomWhileActivity activity = GetCustomWhileActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "Sequence")
                {
                    CustomSequenceActivity activity = GetSequenceActivity(childNode);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "SequenceReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    CustomSequenceActivity activity = GetCustomSequenceActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "StatementItem")
                {
                    // Statement items receive the caller's notes, so that instruction notes are
                    // found; the other node getters use the document-wide notes.
                    StatementActivity activity = GetStatementActivity(childNode, itemNotes);
                    scheme.ControlConstructs.Add(activity);
                }
                else if (childNode.LocalName == "StatementItemReference")
                {
                    IdentifierTriple referenceTriple = GetReferenceType(childNode);
                    StatementActivity activity = GetStatementActivity(referenceTriple);
                    scheme.ControlConstructs.Add(activity);
                }
            }
            scheme.IsPopulated = true;
        }
        /// <summary>
        /// Activity shells are stored both in the item cache and in activities so that construct
        /// references can find them. A cache hit returns without touching activities.
        /// </summary>
        private StatementActivity GetStatementActivity(IdentifierTriple triple)
        {
            StatementActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new StatementActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private StatementActivity GetStatementActivity(XmlNode node)
        {
            return GetStatementActivity(node, this.notes);
        }
        /// <summary>
        /// Returns the cached statement for the node's triple, or populates it with the given notes
        /// on first sight.
        /// </summary>
        public StatementActivity GetStatementActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            StatementActivity activity = GetStatementActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }

            PopulateStatementActivity(node, activity, itemNotes);
            return activity;
        }
        public void PopulateStatementActivity(XmlNode node, StatementActivity activity, Collection<Note> itemNotes)
        {
            AddVersionInfo(activity, node);
            // ddi:StatementItem

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            PopulateMultilingualString(node, "DisplayText", activity.StatementText, true);

            foreach (var note in itemNotes)
            {
                // Instruction notes use the "{Text}:{Language}:{Audiences}:{Label}" form read by
                // FromString31Serialization; each matching note is passed in turn.
                if (note.ObjectId != null && note.ObjectId.Equals(activity.CompositeId) &&
                    note.Predicate == "extension:StatementInstruction")
                {
                    activity.InterviewerInstructions.FromString31Serialization(note.Value);
                }
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached while activity for the node's triple, or populates it on first sight.
        /// </summary>
        public CustomWhileActivity GetCustomWhileActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            CustomWhileActivity activity = GetCustomWhileActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomWhileActivity(node, activity);
            return activity;
        }
        /// <summary>
        /// The body of the loop is a single construct reference. A registered sequence becomes the
        /// child sequence directly, and any other registered construct is wrapped in a new sequence
        /// carrying the while activity's agency. When the target is not yet registered, an existing
        /// child sequence is given that triple and registered; otherwise a new empty sequence with
        /// that triple is made and not registered.
        /// </summary>
        public void PopulateCustomWhileActivity(XmlNode node, CustomWhileActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:RepeatWhile
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            XmlNode conditionNode = node["WhileCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlNode whileReferenceNode = node["WhileConstructReference", NamespaceDataCollection];
            // A RepeatWhile without a WhileConstructReference throws InvalidOperationException
            // with no message, which stops the load.
            if (whileReferenceNode == null)
            {
                throw new InvalidOperationException();
            }
            IdentifierTriple triple = GetReferenceType(whileReferenceNode);
            // The raw reference triple is kept, whether or not it resolves.
            activity.ItemReference = triple;
            if (activities.ContainsKey(triple))
            {
                var activityObject = activities[triple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = activity.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else if (activity.ChildSequence != null)
            {
                activity.ChildSequence.CompositeId = triple;
                activities[triple] = activity.ChildSequence;
            }
            else
            {
                var sequence = new CustomSequenceActivity();
                sequence.CompositeId = triple;
                activity.ChildSequence = sequence;
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached while activity for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private CustomWhileActivity GetCustomWhileActivity(IdentifierTriple triple)
        {
            CustomWhileActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomWhileActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        /// <summary>
        /// Returns the cached until activity for the node's triple, or populates it on first sight.
        /// </summary>
        public CustomUntilActivity GetCustomUntilActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetCustomUntilActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomUntilActivity(node, activity);
            return activity;
        }
        /// <summary>
        /// Works like the while case, except that an unregistered target sets ChildrenDereferenced
        /// to false and no new sequence is made.
        /// </summary>
        public void PopulateCustomUntilActivity(XmlNode node, CustomUntilActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:RepeatUntil
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            XmlNode conditionNode = node["UntilCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlNode whileReferenceNode = node["UntilConstructReference", NamespaceDataCollection];
            if (whileReferenceNode == null)
            {
                // A RepeatUntil without an UntilConstructReference throws and stops the load.
                throw new InvalidOperationException();
            }
            IdentifierTriple triple = GetReferenceType(whileReferenceNode);
            activity.ItemReference = triple;
            if (activities.ContainsKey(triple))
            {
                var activityObject = activities[triple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = activity.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else
            {
                activity.ChildrenDereferenced = false;
                if (activity.ChildSequence != null)
                {
                    activity.ChildSequence.CompositeId = triple;
                    activities[triple] = activity.ChildSequence;
                }
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached until activity for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private CustomUntilActivity GetCustomUntilActivity(IdentifierTriple triple)
        {
            CustomUntilActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomUntilActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        /// <summary>
        /// Returns the cached loop for the node's triple, or populates it on first sight.
        /// </summary>
        public CustomLoopActivity GetCustomLoopActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetCustomLoopActivity(triple);
            if(activity.IsPopulated)
            {
                return activity;
            }
            PopulateCustomLoopActivity(node, activity);
            return activity;
        }
        /// <summary>
        /// Fills a loop with its initial value, loop-while condition and step expressions, and then
        /// its body taken from the ControlConstructReference children.
        /// </summary>
        public void PopulateCustomLoopActivity(XmlNode node, CustomLoopActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:Loop

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            XmlNode childNode = node["InitialValue", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.InitialValue.SourceCodeExpressions = code;
            }

            childNode = node["LoopWhile", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.Condition.SourceCodeExpressions = code;
            }

            childNode = node["StepValue", NamespaceDataCollection];
            if (childNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(childNode);
                activity.StepValue.SourceCodeExpressions = code;
            }

            var loopChildren = GetNodes(node, "ControlConstructReference");
            // A single reference is handled like a while or until body.
            if (loopChildren.Count == 1)
            {
                XmlNode loopChildNode = loopChildren[0];
                IdentifierTriple ctlRef = GetReferenceType(loopChildNode);
                activity.ItemReference = ctlRef;

                if (activities.ContainsKey(ctlRef))
                {
                    var activityObject = activities[ctlRef];
                    if (activityObject is CustomSequenceActivity)
                    {
                        activity.ChildSequence = (CustomSequenceActivity)activityObject;
                    }
                    else
                    {
                        var sequence = new CustomSequenceActivity()
                        {
                            AgencyId = activity.AgencyId
                        };
                        sequence.Activities.Add(activityObject);
                        activity.ChildSequence = sequence;
                    }
                }
                else
                {
                    activity.ChildrenDereferenced = false;
                    if (activity.ChildSequence != null)
                    {
                        activity.ChildSequence.CompositeId = ctlRef;
                        activities[ctlRef] = activity.ChildSequence;
                    }
                }
            }
            else if (loopChildren.Count > 1)
            {
                // Handle sequences of length longer than 1.
                var sequence = new CustomSequenceActivity()
                {
                    AgencyId = activity.AgencyId
                };
                // With several references, a new sequence collects every registered target in
                // document order; unregistered ones are skipped and set ChildrenDereferenced to
                // false. ItemReference takes whatever CompositeId the new sequence was created
                // with. With no references the loop gets no body.
                activity.ItemReference = sequence.CompositeId;
                activity.ChildSequence = sequence;
                foreach (XmlNode seqChild in loopChildren)
                {
                    IdentifierTriple ctlRef = GetReferenceType(seqChild);
                    if (activities.ContainsKey(ctlRef))
                    {
                        sequence.Activities.Add(activities[ctlRef]);
                    }
                    else
                    {
                        activity.ChildrenDereferenced = false;
                    }
                }
            }


            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached loop for the triple, or a new shell that is cached and registered.
        /// </summary>
        private CustomLoopActivity GetCustomLoopActivity(IdentifierTriple triple)
        {
            CustomLoopActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomLoopActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private CustomSequenceActivity GetSequenceActivity(XmlNode node)
        {
            return GetSequenceActivity(node, this.notes);
        }
        /// <summary>
        /// Returns the cached sequence for the node's triple, or populates it with the given notes
        /// on first sight.
        /// </summary>
        public CustomSequenceActivity GetSequenceActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            CustomSequenceActivity activity = GetCustomSequenceActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateSequenceActivity(node, itemNotes, activity);
            return activity;
        }
        public void PopulateSequenceActivity(XmlNode node, Collection<Note> itemNotes, CustomSequenceActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:Sequence

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            // Marked populated before the children are read, so a reference cycle that reaches
            // this sequence again through GetSequenceActivity returns it instead of populating it
            // a second time.
            activity.IsPopulated = true;

            var childNodes = GetNodes(node, "ControlConstructReference");
            foreach (XmlNode childNode in childNodes)
            {
                IdentifierTriple triple = GetReferenceType(childNode);
                // Every child reference triple is recorded in ItemReferences, whether or not it
                // resolves.
                activity.ItemReferences.Add(triple);
                if (activities.ContainsKey(triple))
                {
                    var activityObject = activities[triple];
                    activity.Activities.Add(activityObject);
                }
                else if (childNode["URN", NamespaceReusable] != null)
                {
                    // The activity may not be present in the scheme (despite the requirements
                    // of the DDI standard), but still has an appropriate URN.
                    string[] uriParts = childNode["URN", NamespaceReusable].InnerText.Split(':');
                    // A six-part URN gives the item type in its fourth part. A type that maps to
                    // an ActivityBase subclass is created bare with the reference triple, and is
                    // neither cached nor registered.
                    if (uriParts.Length == 6)
                    {
                        Guid ddiTypeId;
                        if (DdiItemType.TryGetDdiNameOfType(uriParts[3], out ddiTypeId))
                        {
                            var instanceType = Activator.CreateInstance(DdiItemType.GetTypeForItemType(ddiTypeId)) as ActivityBase;

                            if (instanceType != null)
                            {
                                instanceType.CompositeId = triple;
                                activity.Activities.Add(instanceType);
                            }
                        }
                    }
                }
                else
                {
                    // A child that is neither registered nor carries a URN is dropped, and the
                    // sequence is marked as not fully dereferenced.
                    activity.ChildrenDereferenced = false;
                }
            }
            foreach (var note in itemNotes)
            {
                if (note.ObjectId != null && note.ObjectId.Equals(activity.CompositeId) &&
                    note.Predicate == "renbetra:SequenceOrder")
                {
                    try
                    {
                        // An unknown order name is logged, and the existing ExecutionOrder is
                        // kept.
                        var executionOrder = note.Value.ToEnum<SequenceExecutionOrder>();
                        activity.ExecutionOrder = executionOrder;
                    }
                    catch (Exception)
                    {
                        // Invalid value for order
                        Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("Unknown execution order in " + activity.CompositeId);
                    }
                }

            }
        }
        /// <summary>
        /// Returns the cached sequence for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private CustomSequenceActivity GetCustomSequenceActivity(IdentifierTriple triple)
        {
            CustomSequenceActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomSequenceActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        /// <summary>
        /// Returns the cached question construct for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private QuestionActivity GetQuestionActivity(IdentifierTriple triple)
        {
            QuestionActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new QuestionActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        /// <summary>
        /// Returns the cached question construct for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public QuestionActivity GetQuestionActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetQuestionActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }
            PopulateQuestionActivity(node, activity);
            return activity;
        }
        public void PopulateQuestionActivity(XmlNode node, QuestionActivity activity)
        {
            AddVersionInfo(activity, node);
            // ddi:QuestionConstruct
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);
            if (node["QuestionReference", NamespaceDataCollection] != null)
            {
                IdentifierTriple questionTriple = GetReferenceType(node["QuestionReference", NamespaceDataCollection]);
                // The question resolves through the cache, so it may be a shell until the
                // question's own element is read.
                activity.Question = GetQuestion(questionTriple);
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached if-else activity for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private CustomIfElseActivity GetIfElseActivity(IdentifierTriple triple)
        {
            CustomIfElseActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new CustomIfElseActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        /// <summary>
        /// Returns the cached if-else activity for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public CustomIfElseActivity GetIfElseActivity(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var activity = GetIfElseActivity(triple);
            if(activity.IsPopulated)
            {
                return activity;
            }
            PopulateIfElseActivity(node, activity);
            return activity;
        }
        /// <summary>
        /// Branches are added in the order If, each ElseIf, then Else. The IfThenElse element
        /// itself supplies the first condition and its ThenConstructReference.
        /// </summary>
        public void PopulateIfElseActivity(XmlNode node, CustomIfElseActivity activity)
        {
            AddVersionInfo(activity, node);

            // ddi:IfThenElse
            CustomIfElseBranchActivity ifThenActivity = GetCustomIfElseBranchActivity(node);
            if (ifThenActivity != null)
            {
                activity.Branches.Add(ifThenActivity);
            }

            // ddi:ElseIf
            foreach (XmlNode elseIfNode in node.SelectNodes("./d:ElseIf", NsManager))
            {
                CustomIfElseBranchActivity elseIfActivity = GetCustomIfElseBranchActivity(elseIfNode);
                if (elseIfActivity != null)
                {
                    activity.Branches.Add(elseIfActivity);
                }
            }
            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            // The Else branch has no condition; its body resolves the same way as a Then body.
            if (node["ElseConstructReference", NamespaceDataCollection] != null)
            {
                // Else
                CustomIfElseBranchActivity elseActivity = new CustomIfElseBranchActivity();
                IdentifierTriple elseThenTriple = GetReferenceType(node["ElseConstructReference", NamespaceDataCollection]);
                elseActivity.ItemReference = elseThenTriple;

                if (activities.ContainsKey(elseThenTriple))
                {
                    var activityObject = activities[elseThenTriple];
                    if (activityObject is CustomSequenceActivity)
                    {
                        elseActivity.ChildSequence = (CustomSequenceActivity)activityObject;
                    }
                    else
                    {
                        var sequence = new CustomSequenceActivity()
                        {
                            AgencyId = activity.AgencyId
                        };
                        sequence.Activities.Add(activityObject);
                        elseActivity.ChildSequence = sequence;
                    }
                }
                else if (elseActivity.ChildSequence != null)
                {
                    activities[elseThenTriple] = elseActivity.ChildSequence;
                }
                activity.Branches.Add(elseActivity);
            }
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Returns null when there is no ThenConstructReference, or when that reference is the
        /// placeholder with the empty GUID and agency "EmptyReference"; callers drop null branches.
        /// A registered target that is not a sequence is wrapped in a new sequence that uses the
        /// reference's agency.
        /// </summary>
        private CustomIfElseBranchActivity GetCustomIfElseBranchActivity(XmlNode parent)
        {
            CustomIfElseBranchActivity activity = new CustomIfElseBranchActivity();
            XmlNode conditionNode = parent["IfCondition", NamespaceDataCollection];
            if (conditionNode != null)
            {
                SourceCodeCollection code = GetSourceCodeCollection(conditionNode);
                activity.Condition.SourceCodeExpressions = code;
            }
            XmlElement thenConstructReferenceNode = parent["ThenConstructReference", NamespaceDataCollection];
            if (thenConstructReferenceNode == null)
            {
                return null;
            }
            IdentifierTriple thenTriple = GetReferenceType(thenConstructReferenceNode);
            if (thenTriple.Identifier == Guid.Empty && thenTriple.AgencyId == "EmptyReference")
            {
                // Empty reference, so null activity.
                return null;
            }
            activity.ItemReference = thenTriple;

            if (activities.ContainsKey(thenTriple))
            {
                var activityObject = activities[thenTriple];
                if (activityObject is CustomSequenceActivity)
                {
                    activity.ChildSequence = (CustomSequenceActivity)activityObject;
                }
                else
                {
                    var sequence = new CustomSequenceActivity()
                    {
                        AgencyId = thenTriple.AgencyId
                    };
                    sequence.Activities.Add(activityObject);
                    activity.ChildSequence = sequence;
                }
            }
            else if (activity.ChildSequence != null)
            {
                activity.ChildSequence.CompositeId = thenTriple;
                activities[thenTriple] = activity.ChildSequence;
            }
            return activity;
        }
        /// <summary>
        /// Returns the cached computation item for the triple, or a new shell that is cached and
        /// registered.
        /// </summary>
        private ActionActivity GetActionActivity(IdentifierTriple triple)
        {
            ActionActivity activity = null;
            if (ItemCache.TryGetItem(triple, out activity))
            {
                return activity;
            }
            activity = new ActionActivity()
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = activity;
            activities[triple] = activity;
            return activity;
        }
        private ActionActivity GetActionActivity(XmlNode node)
        {
            return GetActionActivity(node, this.notes);
        }
        /// <summary>
        /// Returns the cached computation item for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public ActionActivity GetActionActivity(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            ActionActivity activity = GetActionActivity(triple);
            if (activity.IsPopulated)
            {
                return activity;
            }

            PopulateActionActivity(node, itemNotes, activity);
            return activity;
        }
        public void PopulateActionActivity(XmlNode node, Collection<Note> itemNotes, ActionActivity activity)
        {
            AddVersionInfo(activity, node);

            PopulateMultilingualString(node, "ConstructName", activity.ItemName);
            PopulateMultilingualString(node, "Label", activity.Label);
            PopulateMultilingualString(node, "Description", activity.Description);

            // The source code is read from the d:Code child, which is expected to be present.
            activity.ActionSourceCode = GetSourceCodeCollection(node["Code", NamespaceDataCollection]);
            activity.IsPopulated = true;
        }
        /// <summary>
        /// Collects every r:Code at any depth below parent, in document order, with its optional
        /// programmingLanguage attribute and its text.
        /// </summary>
        private SourceCodeCollection GetSourceCodeCollection(XmlNode parent)
        {
            var codes = new SourceCodeCollection();
            foreach (XmlNode node in parent.SelectNodes(".//r:Code", NsManager))
            {
                SourceCode code = new SourceCode();
                if (node.Attributes.Count > 0 && node.Attributes["programmingLanguage"] != null)
                {
                    code.Language = node.Attributes["programmingLanguage"].Value;
                }
                code.Code = node.InnerText;
                codes.Add(code);
            }

            return codes;
        }
        /// <summary>
        /// Inline instruction schemes come from the data collection namespace and references from
        /// the Renbetra namespace.
        /// </summary>
        private void PopulateInterviewerInstructionSchemes(XmlNode parent, Collection<InterviewerInstructionScheme> schemes)
        {
            var nodes = GetNodes(parent, "InterviewerInstructionScheme", NamespaceDataCollection);
            foreach (XmlNode node in nodes)
            {
                var scheme = GetInterviewerInstructionScheme(node);
                schemes.Add(scheme);
            }

            var nodesNested = GetNodes(parent, "InterviewerInstructionSchemeReference", NamespaceRenbetra);
            foreach (XmlNode node in nodesNested)
            {
                var reference = GetReferenceType(node);
                var schemeNested = GetInterviewerInstructionScheme(reference);
                schemes.Add(schemeNested);
            }
        }
        /// <summary>
        /// Returns the cached instruction scheme for the triple, or a new shell stored in the
        /// cache.
        /// </summary>
        private InterviewerInstructionScheme GetInterviewerInstructionScheme(IdentifierTriple triple)
        {
            InterviewerInstructionScheme scheme = null;
            if (ItemCache.TryGetItem(triple, out scheme))
            {
                return scheme;
            }
            scheme = new InterviewerInstructionScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = scheme;
            return scheme;
        }
        /// <summary>
        /// Returns the cached instruction scheme for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public InterviewerInstructionScheme GetInterviewerInstructionScheme(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            var scheme = GetInterviewerInstructionScheme(triple);
            if (scheme.IsPopulated)
            {
                return scheme;
            }
            PopulateInterviewerInstructionScheme(node, scheme);
            return scheme;
        }
        /// <summary>
        /// Fills an instruction scheme with names, then inline instructions, then referenced ones.
        /// </summary>
        public void PopulateInterviewerInstructionScheme(XmlNode node, InterviewerInstructionScheme scheme)
        {

            AddVersionInfo(scheme, node);

            PopulateMultilingualString(node, "InterviewerInstructionSchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);

            var instructionNodes = GetNodes(node, "Instruction", NamespaceDataCollection);
            foreach (XmlNode instructionNode in instructionNodes)
            {
                var instruction = GetInterviewerInstruction(instructionNode);
                scheme.InterviewerInstructions.Add(instruction);
            }

            var instructionNodesNested = GetNodes(node, "InstructionReference", NamespaceRenbetra);
            foreach (XmlNode instructionNode in instructionNodesNested)
            {
                var reference = GetReferenceType(instructionNode);
                var instructionNested = GetInterviewerInstruction(reference);
                scheme.InterviewerInstructions.Add(instructionNested);
            }
            scheme.IsPopulated = true;
        }
        /// <summary>
        /// Returns the cached instruction for the triple, or a new shell stored in the cache.
        /// </summary>
        private InterviewerInstruction GetInterviewerInstruction(IdentifierTriple triple)
        {
            InterviewerInstruction instruction = null;
            if (ItemCache.TryGetItem(triple, out instruction))
            {
                return instruction;
            }
            instruction = new InterviewerInstruction
            {
                CompositeId = triple,
                IsPopulated = false
            };
            this.ItemCache[triple] = instruction;
            return instruction;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Returns the cached instruction for the node's triple, or populates it on first sight.
        /// </summary>
        public InterviewerInstruction GetInterviewerInstruction(XmlNode node)
        {
            IdentifierTriple versionInfo = this.GetVersionInfo(node);
            InterviewerInstruction instruction = this.GetInterviewerInstruction(versionInfo);
            if (instruction.IsPopulated)
                return instruction;

            this.PopulateInterviewerInstruction(node, instruction);
            return instruction;
        }

        public void PopulateInterviewerInstruction(XmlNode node, InterviewerInstruction instruction)
        {
            AddVersionInfo(instruction, node);
            this.PopulateMultilingualString(node, "InstructionName", instruction.ItemName, false);
            this.PopulateMultilingualString(node, "Label", instruction.Label, false);
            this.PopulateMultilingualString(node, "Description", instruction.Description, false);
            // The instruction text takes the extra true flag that PopulateQuestion also passes for
            // question text.
            this.PopulateMultilingualString(node, "InstructionText", instruction.Instructions, true);

            instruction.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached universe for the triple, or a new shell stored in the cache.
        /// </summary>
        private Universe GetUniverse(IdentifierTriple triple)
        {
            Universe universe = null;
            if (this.ItemCache.TryGetItem<Universe>(triple, out universe))
            {
                return universe;
            }

            universe = new Universe() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = universe;
            return universe;
        }

        private Universe GetUniverse(XmlNode node)
        {
            return this.GetUniverse(node, this.notes);
        }

        /// <summary>
        /// Returns the cached universe for the node's triple, or populates it with the given notes
        /// on first sight.
        /// </summary>
        public Universe GetUniverse(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple versionInfo = this.GetVersionInfo(node);
            Universe universe = this.GetUniverse(versionInfo);
            if (universe.IsPopulated)
                return universe;

            this.PopulateUniverse(node, universe, itemNotes);
            return universe;
        }

        /// <summary>
        /// isInclusive must be XML boolean text when present. Sub-universes may be nested in place
        /// or referenced; nested ones are read with the document-wide notes.
        /// </summary>
        public void PopulateUniverse(XmlNode node, Universe universe, Collection<Note> itemNotes)
        {
            AddVersionInfo(universe, node);
            XmlAttribute isInclusiveAtt = node.Attributes["isInclusive"];
            if (isInclusiveAtt != null)
                universe.IsInclusive = XmlConvert.ToBoolean(isInclusiveAtt.Value);

            this.AddCustomFields(universe, itemNotes);

            this.PopulateMultilingualString(node, "UniverseName", universe.ItemName, false);
            this.PopulateMultilingualString(node, "Label", universe.Label, false);
            // The HumanReadable element fills the universe's Description.
            this.PopulateMultilingualString(node, "HumanReadable", universe.Description, false);
            foreach (XmlNode childNode in this.GetNodes(node, "SubUniverse", NamespaceConcept))
            {
                Universe subUniverse = this.GetUniverse(childNode);
                universe.SubUniverses.Add(subUniverse);
            }

            foreach (XmlNode childNode in this.GetNodes(node, "SubUniverseReference", NamespaceRenbetra))
            {
                IdentifierTriple childTriple = this.GetReferenceType(childNode);
                Universe subUniverse = this.GetUniverse(childTriple);
                universe.SubUniverses.Add(subUniverse);
            }

            universe.IsPopulated = true;
        }

        private void PopulateUniverseSchemes(XmlNode parent, Collection<UniverseScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "UniverseScheme", NamespaceConcept))
            {
                UniverseScheme scheme = this.GetUniverseScheme(node);
                schemes.Add(scheme);
            }

            // Scheme references are accepted in both the concept namespace and the Renbetra
            // namespace. A reference that appears in both is added twice, because the collection
            // does not deduplicate.
            foreach (XmlNode node in this.GetNodes(parent, "UniverseSchemeReference", NamespaceConcept))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                UniverseScheme scheme = this.GetUniverseScheme(triple);
                schemes.Add(scheme);
            }

            foreach (XmlNode node in this.GetNodes(parent, "UniverseSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                UniverseScheme scheme = this.GetUniverseScheme(triple);
                schemes.Add(scheme);
            }
        }

        /// <summary>
        /// Returns the cached universe scheme for the triple, or a new shell stored in the cache.
        /// </summary>
        private UniverseScheme GetUniverseScheme(IdentifierTriple triple)
        {
            UniverseScheme universeScheme = null;
            if (this.ItemCache.TryGetItem<UniverseScheme>(triple, out universeScheme))
            {
                return universeScheme;
            }

            universeScheme = new UniverseScheme() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = universeScheme;
            return universeScheme;
        }

        private UniverseScheme GetUniverseScheme(XmlNode node)
        {
            return this.GetUniverseScheme(node, this.notes);
        }

        /// <summary>
        /// Returns the cached universe scheme for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public UniverseScheme GetUniverseScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple versionInfo = this.GetVersionInfo(node);
            UniverseScheme universeScheme = this.GetUniverseScheme(versionInfo);
            if (universeScheme.IsPopulated)
                return universeScheme;

            this.PopulateUniverseScheme(node, universeScheme, itemNotes);
            return universeScheme;
        }

        /// <summary>
        /// Fills a universe scheme with names, then inline universes, then referenced ones.
        /// </summary>
        public void PopulateUniverseScheme(XmlNode node, UniverseScheme scheme, Collection<Note> itemNotes)
        {
            AddVersionInfo(scheme, node);
            this.PopulateMultilingualString(node, "UniverseSchemeName", scheme.ItemName, false);
            this.PopulateMultilingualString(node, "Description", scheme.Description, false);
            this.PopulateMultilingualString(node, "Label", scheme.Label, false);
            foreach (XmlNode childNode in this.GetNodes(node, "Universe", NamespaceConcept))
            {
                Universe universe = this.GetUniverse(childNode);
                scheme.Universes.Add(universe);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "UniverseReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Universe universe = this.GetUniverse(triple);
                scheme.Universes.Add(universe);
            }

            scheme.IsPopulated = true;
        }

        /// <summary>
        /// Scheme references are accepted in both the concept and the Renbetra namespaces, as with
        /// universe schemes.
        /// </summary>
        private void PopulateConceptSchemes(XmlNode parent, Collection<ConceptScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "ConceptScheme", NamespaceConcept))
            {
                ConceptScheme scheme = this.GetConceptScheme(node);
                schemes.Add(scheme);
            }

            foreach (XmlNode node in this.GetNodes(parent, "ConceptSchemeReference", NamespaceConcept))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                ConceptScheme scheme = this.GetConceptScheme(triple);
                schemes.Add(scheme);
            }

            foreach (XmlNode node in this.GetNodes(parent, "ConceptSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                ConceptScheme scheme = this.GetConceptScheme(triple);
                schemes.Add(scheme);
            }
        }

        /// <summary>
        /// Returns the cached concept scheme for the triple, or a new shell stored in the cache.
        /// </summary>
        private ConceptScheme GetConceptScheme(IdentifierTriple triple)
        {
            ConceptScheme conceptScheme = null;
            if (this.ItemCache.TryGetItem<ConceptScheme>(triple, out conceptScheme))
            {
                return conceptScheme;
            }

            conceptScheme = new ConceptScheme() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = conceptScheme;
            return conceptScheme;
        }

        private ConceptScheme GetConceptScheme(XmlNode node)
        {
            return this.GetConceptScheme(node, this.notes);
        }

        /// <summary>
        /// Returns the cached concept scheme for the node's triple, or populates it with the given
        /// notes on first sight.
        /// </summary>
        public ConceptScheme GetConceptScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            ConceptScheme scheme = this.GetConceptScheme(triple);
            if (scheme.IsPopulated)
                return scheme;

            this.PopulateConceptScheme(node, scheme, itemNotes);
            return scheme;
        }

        public void PopulateConceptScheme(XmlNode node, ConceptScheme scheme, Collection<Note> itemNotes)
        {
            AddVersionInfo(scheme, node);
            this.PopulateMultilingualString(node, "ConceptSchemeName", scheme.ItemName, false);
            this.PopulateMultilingualString(node, "Description", scheme.Description, false);
            this.PopulateMultilingualString(node, "Label", scheme.Label, false);
            foreach (XmlNode concepNode in this.GetNodes(node, "Concept", NamespaceConcept))
            {
                // Inline concepts receive the scheme's notes, so their custom fields are found.
                Concept concept = this.GetConcept(concepNode, itemNotes);
                scheme.Concepts.Add(concept);
            }
            foreach (XmlNode conceptNode in this.GetNodes(node, "ConceptReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(conceptNode);
                Concept concept= this.GetConcept(triple);
                scheme.Concepts.Add(concept);
            }

            scheme.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached concept for the triple, or a new shell stored in the cache.
        /// </summary>
        private Concept GetConcept(IdentifierTriple triple)
        {
            Concept concept = null;
            if (this.ItemCache.TryGetItem<Concept>(triple, out concept))
            {
                return concept;
            }

            concept = new Concept() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = concept;
            return concept;
        }

        /// <summary>
        /// Maps the type attribute of each direct r:UserID child to its text. UserIDs without a
        /// type are ignored, and for a repeated type the first wins; for example, two 11179-IRDI
        /// UserIDs give only the first.
        /// </summary>
        private Dictionary<string, string> GetUserIds(XmlNode node)
        {
            Dictionary<string, string> userIds = new Dictionary<string, string>();

            XmlNodeList list = node.SelectNodes("./r:UserID", this.NsManager);
            
            foreach (XmlNode child in list)
            {
                if (child.Attributes["type"] != null)
                {
                    string type = child.Attributes["type"].InnerText;
                    string id = child.InnerText;

                    if (!userIds.ContainsKey(type))
                    {
                        userIds[type] = id;
                    }
                }
            }

            return userIds;
        }

        private Concept GetConcept(XmlNode node)
        {
            return this.GetConcept(node, this.notes);
        }

        /// <summary>
        /// Returns the cached concept for the node's triple, or populates it with the given notes
        /// on first sight.
        /// </summary>
        public Concept GetConcept(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);
            Concept concept = this.GetConcept(triple);
            if (concept.IsPopulated)
                return concept;

            this.PopulateConcept(node, concept, itemNotes);
            return concept;
        }

        public void PopulateConcept(XmlNode node, Concept concept, Collection<Note> itemNotes)
        {
            AddVersionInfo(concept, node);

            this.AddCustomFields(concept, itemNotes);

            this.PopulateMultilingualString(node, "ConceptName", concept.ItemName, false);
            this.PopulateMultilingualString(node, "Description", concept.Description, false);

            // Labels are grouped by a key. Keys starting with "synonym" become synonyms, and
            // "label" or the empty key is copied into the concept's Label; other keys are ignored.
            Dictionary<string, MultilingualString> Labels = this.GetMultilingualStringsFromLabel(node);
            foreach (string key in Labels.Keys)
            {
                if (key.StartsWith("synonym"))
                {
                    MultilingualString synonym = Labels[key];
                    concept.Synonyms.Add(synonym);
                }
                else if (key.Equals("label")
                       || key.Equals(""))
                {
                    // This means that the concept did have a human-readable label after all, and we can copy it.
                    concept.Label.Copy(Labels[key]);
                }
            }

            // SimilarConcept entries whose Difference is "rdfs:subClassOf" or "rdf:type" link to
            // other concepts through the cache. Other differences, or none, are ignored, and a
            // missing reference only logs a warning.
            foreach (XmlNode simlarConcept in this.GetNodes(node, "SimilarConcept") )
            {
                XmlNode reference = simlarConcept["SimilarConceptReference", NamespaceConcept];
                if (reference == null)
                {
                    Logger.Instance.Log.Warn("No concept reference in similar concept: " + concept.CompositeId.ToString());
                }
                else
                {
                    IdentifierTriple target = this.GetReferenceType(reference);
                    XmlNode difference = simlarConcept["Difference", NamespaceConcept];
                    if (difference != null)
                    {
                        if (difference.InnerText == "rdfs:subClassOf")
                        {
                            Concept other = this.GetConcept(target);
                            concept.SubclassOf.Add(other);
                        }
                        else if (difference.InnerText == "rdf:type")
                        {
                            Concept other = this.GetConcept(target);
                            concept.TypeOf.Add(other);
                        }
                    }
                }
            }

            concept.IsPopulated = true;
        }

        /// <summary>
        /// Reads the LogicalProduct wrappers of a resource package: inline logical products are
        /// built, and g:Reference children resolve through the cache.
        /// </summary>
        private void PopulateLogicalProductGroups(XmlNode parent, Collection<LogicalProduct> logicalProducts)
        {
            foreach (XmlNode childNode in this.GetNodes(parent, "LogicalProduct", NamespaceGroup))
            {
                foreach (XmlNode node in this.GetNodes(childNode, "LogicalProduct", NamespaceLogical))
                {
                    LogicalProduct product = this.GetLogicalProduct(node);
                    logicalProducts.Add(product);
                }
                foreach (XmlNode node in this.GetNodes(childNode, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = this.GetReferenceType(node);
                    LogicalProduct product = this.GetLogicalProduct(triple);
                    logicalProducts.Add(product);
                }
            }
        }

        /// <summary>
        /// Inline schemes come from the archive namespace; references go through GetNodes without a
        /// namespace argument.
        /// </summary>
        private void PopulateOrganizationSchemes(XmlNode parent, Collection<OrganizationScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "OrganizationScheme", NamespaceArchive))
            {
                OrganizationScheme scheme = this.GetOrganizationScheme(node);
                schemes.Add(scheme);
            }

            foreach (XmlNode node in this.GetNodes(parent, "OrganizationSchemeReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                OrganizationScheme scheme = this.GetOrganizationScheme(triple);
                schemes.Add(scheme);
            }
        }

        /// <summary>
        /// Returns the cached organization scheme for the triple, or a new shell stored in the
        /// cache.
        /// </summary>
        private OrganizationScheme GetOrganizationScheme(IdentifierTriple triple)
        {
            OrganizationScheme organizationScheme = null;
            if (this.ItemCache.TryGetItem<OrganizationScheme>(triple, out organizationScheme))
            {
                return organizationScheme;
            }

            organizationScheme = new OrganizationScheme() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = organizationScheme;
            return organizationScheme;
        }

        private OrganizationScheme GetOrganizationScheme(XmlNode node)
        {
            return this.GetOrganizationScheme(node, this.notes);
        }

        /// <summary>
        /// Returns the cached organization scheme for the node's triple, or populates it with the
        /// given notes on first sight.
        /// </summary>
        public OrganizationScheme GetOrganizationScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            OrganizationScheme scheme = this.GetOrganizationScheme(triple);
            if (scheme.IsPopulated)
                return scheme;

            this.PopulateOrganizationScheme(node, scheme, itemNotes);
            return scheme;
        }

        public void PopulateOrganizationScheme(XmlNode node, OrganizationScheme scheme, Collection<Note> itemNotes)
        {
            AddVersionInfo(scheme, node);
            this.PopulateMultilingualString(node, "OrganizationSchemeName", scheme.ItemName, false);
            this.PopulateMultilingualString(node, "Description", scheme.Description, false);
            this.PopulateMultilingualString(node, "Label", scheme.Label, false);
            foreach (XmlNode childNode in this.GetNodes(node, "Organization", NamespaceArchive))
            {
                // Inline organizations receive the scheme's notes.
                Organization organization = this.GetOrganization(childNode, itemNotes);
                scheme.Organizations.Add(organization);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "OrganizationReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Organization organization = this.GetOrganization(triple);
                scheme.Organizations.Add(organization);
            }


            scheme.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached variable scheme for the triple, or a new shell stored in the cache.
        /// </summary>
        private VariableScheme GetVariableScheme(IdentifierTriple triple)
        {
            VariableScheme variableScheme = null;
            if (this.ItemCache.TryGetItem<VariableScheme>(triple, out variableScheme))
            {
                return variableScheme;
            }

            variableScheme = new VariableScheme() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = variableScheme;
            return variableScheme;
        }

        private VariableScheme GetVariableScheme(XmlNode node)
        {
            return this.GetVariableScheme(node, this.notes);
        }

        /// <summary>
        /// Returns the cached variable scheme for the node's triple, or populates it on first
        /// sight.
        /// </summary>
        public VariableScheme GetVariableScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            VariableScheme scheme = this.GetVariableScheme(triple);
            if (scheme.IsPopulated)
                return scheme;

            this.PopulateVariableScheme(node, scheme, itemNotes);
            return scheme;
        }

        /// <summary>
        /// Inline variable schemes come from the logical namespace and references from the Renbetra
        /// namespace.
        /// </summary>
        private void PopulateVariableSchemes(XmlNode parent, Collection<VariableScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "VariableScheme", NamespaceLogical))
            {
                VariableScheme scheme = this.GetVariableScheme(node);
                schemes.Add(scheme);
            }

            foreach (XmlNode node in this.GetNodes(parent, "VariableSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                VariableScheme scheme = this.GetVariableScheme(triple);
                schemes.Add(scheme);
            }
        }

        public void PopulateVariableScheme(XmlNode node, VariableScheme scheme, Collection<Note> itemNotes)
        {
            AddVersionInfo(scheme, node);
            this.PopulateMultilingualString(node, "VariableSchemeName", scheme.ItemName, false);
            this.PopulateMultilingualString(node, "Description", scheme.Description, false);
            this.PopulateMultilingualString(node, "Label", scheme.Label, false);
            foreach (XmlNode childNode in this.GetNodes(node, "Variable", NamespaceLogical))
            {
                // Inline variables read the document-wide notes field rather than the itemNotes
                // argument.
                Variable variable = this.GetVariable(childNode, notes);
                scheme.Variables.Add(variable);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "VariableReference", NamespaceLogical))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Variable variable = this.GetVariable(triple);
                scheme.Variables.Add(variable);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "VariableGroup", NamespaceLogical))
            {
                VariableGroup group = this.GetVariableGroup(childNode);
                scheme.VariableGroups.Add(group);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "VariableGroupReference", NamespaceLogical))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                VariableGroup group = this.GetVariableGroup(triple);
                scheme.VariableGroups.Add(group);
            }

            scheme.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached variable group for the triple, or a new shell stored in the cache.
        /// </summary>
        private VariableGroup GetVariableGroup(IdentifierTriple triple)
        {
            VariableGroup variableGroup = null;
            if (this.ItemCache.TryGetItem<VariableGroup>(triple, out variableGroup))
            {
                return variableGroup;
            }

            variableGroup = new VariableGroup() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = variableGroup;
            return variableGroup;
        }

        /// <summary>
        /// Returns the cached variable group for the node's triple, or populates it on first sight.
        /// </summary>
        public VariableGroup GetVariableGroup(XmlNode node)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            VariableGroup variableGroup = this.GetVariableGroup(triple);
            if (variableGroup.IsPopulated)
                return variableGroup;

            this.PopulateVariableGroup(node, variableGroup);
            return variableGroup;
        }

        /// <summary>
        /// Universes, the concept, member variables and child groups all resolve through the cache,
        /// so members may still be shells.
        /// </summary>
        public void PopulateVariableGroup(XmlNode node, VariableGroup group)
        {
            AddVersionInfo(group, node);
            XmlElement type = node["GroupType", NamespaceLogical];
            if (type != null) group.TypeOfGroup = type.InnerText;

            this.PopulateMultilingualString(node, "VariableGroupName", group.ItemName, false);
            this.PopulateMultilingualString(node, "Label", group.Label, false);
            this.PopulateMultilingualString(node, "Description", group.Description, false);

            foreach (XmlNode childNode in this.GetNodes(node, "UniverseReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Universe universe = this.GetUniverse(triple);
                group.Universes.Add(universe);
            }

            XmlNode conceptNode = node["ConceptReference", NamespaceLogical];
            if (conceptNode != null)
            {
                IdentifierTriple triple = this.GetReferenceType(conceptNode);
                group.Concept = this.GetConcept(triple);
            }

            foreach (XmlNode childNode in this.GetNodes(node, "VariableReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Variable variable = this.GetVariable(triple);
                group.Items.Add(variable);
            }

            foreach (XmlNode childNode in this.GetNodes(node, "VariableGroupReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                VariableGroup variableGroup = this.GetVariableGroup(triple);
                group.ChildGroups.Add(variableGroup);
            }

            group.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached variable for the triple, or a new shell stored in the cache.
        /// </summary>
        private Variable GetVariable(IdentifierTriple triple)
        {
            Variable variable = null;
            if (this.ItemCache.TryGetItem<Variable>(triple, out variable))
            {
                return variable;
            }

            variable = new Variable() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = variable;
            return variable;
        }

        private Variable GetVariable(XmlNode node)
        {
            return this.GetVariable(node, this.notes);
        }

        /// <summary>
        /// Returns the cached variable for the node's triple, or populates it with the given notes
        /// on first sight.
        /// </summary>
        public Variable GetVariable(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            Variable variable = this.GetVariable(triple);
            if (variable.IsPopulated)
                return variable;

            this.PopulateVariable(node, variable, itemNotes);
            return variable;
        }

        public void PopulateVariable(XmlNode node, Variable variable, Collection<Note> itemNotes)
        {
            AddVersionInfo(variable, node);
            this.AddCustomFields(variable, itemNotes);

            this.PopulateMultilingualString(node, "VariableName", variable.ItemName, false);
            this.PopulateMultilingualString(node, "Label", variable.Label, false);
            this.PopulateMultilingualString(node, "Description", variable.Description, false);

            foreach (XmlNode childNode in this.GetNodes(node, "UniverseReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                Universe universe = this.GetUniverse(triple);
                variable.Universes.Add(universe);
            }

            XmlNode conceptNode = node["ConceptReference", NamespaceLogical];
            if (conceptNode != null)
            {
                IdentifierTriple triple = this.GetReferenceType(conceptNode);
                variable.Concept = this.GetConcept(triple);
            }

            foreach (XmlNode childNode in this.GetNodes(node, "QuestionReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(childNode);
                // Source questions resolve through the cache; PopulateObjects fills questions
                // before variables.
                Question question = this.GetQuestion(triple);
                variable.SourceQuestions.Add(question);
            }

            XmlNode resUnit = node["ResponseUnit", NamespaceLogical];
            if (resUnit != null) variable.ResponseUnit = resUnit.InnerText;

            XmlNode anaUnit = node["AnalysisUnit", NamespaceReusable];
            if (anaUnit != null) variable.AnalysisUnit = anaUnit.InnerText;

            // Measurement unit, aggregation, role and additivity are read first, and then only one
            // representation kind, tried in the order code, date-time, numeric, text.
            XmlNode representation = node["Representation", NamespaceLogical];
            if (representation != null)
            {
                XmlAttribute measurementUnit = representation.Attributes["measurementUnit"];
                if (measurementUnit != null)
                    variable.MeasurementUnit = measurementUnit.Value;

                XmlAttribute aggregationMethod = representation.Attributes["aggregationMethod"];
                if (aggregationMethod != null)
                {
                    AggregationMethodType result;
                    // Enum.TryParse is case-sensitive here and leaves the property unchanged on
                    // failure.
                    if (Enum.TryParse(aggregationMethod.Value, out result))
                    {
                        variable.AggregationMethod = result;
                    }
                }

                if (representation["Role", NamespaceLogical] != null)
                    variable.Role = representation["Role", NamespaceLogical].InnerText;

                XmlAttribute additivity = representation.Attributes["additivity"];
                if (additivity != null)
                {
                    AdditivityType result = AdditivityType.Stock;
                    if (Enum.TryParse(additivity.Value, out result))
                    {
                        variable.Additivity = result;
                    }
                }

                if (representation["CodeRepresentation", NamespaceLogical] != null)
                    variable.CodeRepresentation = this.GetCodeDomain(representation["CodeRepresentation", NamespaceLogical]);
                else if (representation["DateTimeRepresentation", NamespaceLogical] != null)
                    variable.DateTimeRepresentation = this.GetDateTimeDomain(representation["DateTimeRepresentation", NamespaceLogical]);
                else if (representation["NumericRepresentation", NamespaceLogical] != null)
                {
                    variable.NumericRepresentation = this.GetNumericDomain(representation["NumericRepresentation", NamespaceLogical]);

                    // isWeight is read from the variable element, not from the representation, and
                    // only for numeric representations.
                    XmlAttribute isWeightAtt = node.Attributes["isWeight"];
                    if (isWeightAtt != null)
                    {
                        variable.NumericRepresentation.IsWeight = XmlConvert.ToBoolean(isWeightAtt.InnerText);
                    }
                }
                else if (representation["TextRepresentation", NamespaceLogical] != null)
                    variable.TextRepresentation = this.GetTextDomain(representation["TextRepresentation", NamespaceLogical]);
            }

            foreach (Note note in itemNotes)
            {
                if (note.ObjectId != null && note.ObjectId.Equals(variable.CompositeId))
                {
                    if (note.Predicate == "renbetra:SourceVariable")
                    {
                        // SourceVariable notes hold the source variable's IRDI, and each one adds
                        // a cached variable.
                        IdentifierTriple targetTriple = ParseIrdi(note.Value);
                        Variable targetVariable = this.GetVariable(targetTriple);
                        variable.SourceVariables.Add(targetVariable);
                    }
                }
            }

            variable.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached organization for the triple, or a new shell stored in the cache.
        /// </summary>
        private Organization GetOrganization(IdentifierTriple triple)
        {
            Organization organization = null;
            if (this.ItemCache.TryGetItem<Organization>(triple, out organization))
            {
                return organization;
            }

            organization = new Organization() { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = organization;
            return organization;
        }

        private Organization GetOrganization(XmlNode node)
        {
            return this.GetOrganization(node, this.notes);
        }

        /// <summary>
        /// Returns the cached organization for the node's triple, or populates it with the given
        /// notes on first sight.
        /// </summary>
        public Organization GetOrganization(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            Organization organization = this.GetOrganization(triple);
            if (organization.IsPopulated)
                return organization;

            this.PopulateOrganization(node, organization, itemNotes);
            return organization;
        }

        public void PopulateOrganization(XmlNode node, Organization org, Collection<Note> itemNotes)
        {
            AddVersionInfo(org, node);
            this.AddCustomFields(org, itemNotes);

            this.PopulateMultilingualString(node, "OrganizationName", org.ItemName, false);
            this.PopulateMultilingualString(node, "Nickname", org.Nickname, false);
            // The maintenance agency id and its optional registryID attribute are stored on the
            // organization.
            XmlNode agencyNode = node["DDIMaintenanceAgencyID", NamespaceArchive];
            if (agencyNode != null)
            {
                org.OrganizationId = agencyNode.InnerText;
                if (agencyNode.Attributes.Count != 0)
                {
                    XmlAttribute attribute = agencyNode.Attributes["registryID"];
                    if (attribute != null) org.OrganizationIDRegistryId = attribute.Value;
                }
            }

            this.PopulateMultilingualString(node, "Description", org.Description, false);

            foreach (XmlNode childNode in this.GetNodes(node, "Keyword"))
            {
                CodeValue keywordCode = new CodeValue();
                keywordCode.Value = childNode.InnerText;
                org.Keywords.Add(keywordCode);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "Location"))
            {
                Location location = this.GetLocation(childNode);
                org.Locations.Add(location);
            }
            foreach (XmlNode childNode in this.GetNodes(node, "Image"))
            {
                // With several Image elements, the last valid URI is kept.
                Uri uri = this.GetUri(childNode);
                if (uri != null)
                    org.OrganizationImageUri = uri;
            }

            org.IsPopulated = true;
        }

        /// <summary>
        /// Builds an uncached relationship to an organization, with its description, keyword and
        /// period.
        /// </summary>
        public OrganizationRelationship GetOrganizationRelationship(XmlNode node)
        {
            OrganizationRelationship relationship = new OrganizationRelationship();
            XmlElement reference = node["OrganizationReference", NamespaceArchive];
            if (reference != null)
            {
                IdentifierTriple triple = this.GetReferenceType(reference);
                relationship.Organization = this.GetOrganization(triple);
            }

            this.PopulateMultilingualString(node, "Description", relationship.Description, false);
            this.PopulateMultilingualString(node, "Keyword", relationship.Keyword, false);

            XmlElement period = node["Period", NamespaceArchive];
            if (period != null)
            {
                this.PopulateDateSpecification(period, relationship.Period);
            }

            return relationship;
        }

        /// <summary>
        /// Builds an uncached location through PopulateLocation.
        /// </summary>
        private Location GetLocation(XmlNode node)
        {
            Location location = new Location();
            this.PopulateLocation(node, location);

            return location;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
	public partial class DDIWorkflowDeserializer : DDIWorkflowBase
	{
		/// <summary>
		/// Fills a location with names, addresses, country, telephones, URLs, emails and instant
		/// messaging. The country's code attribute becomes the ISO two-letter code, and URLs that
		/// are not URIs are dropped.
		/// </summary>
		private void PopulateLocation(XmlNode node, Location location)
		{
			this.PopulateMultilingualString(node, "LocationName", location.Name, false);
			this.PopulateMultilingualString(node, "Nickname", location.Nickame, false);
			foreach (XmlNode xmlNode in node.SelectNodes("./a:Address", this.NsManager))
			{
				Address address = this.GetAddress(xmlNode);
				location.Addresses.Add(address);
			}
			XmlNode xmlNode2 = node["Country", this.NamespaceArchive];
			if (xmlNode2 != null)
			{
				Country country = new Country();
				country.CountryName = xmlNode2.InnerText;
				if (xmlNode2.Attributes.Count != 0)
				{
					XmlAttribute xmlAttribute = xmlNode2.Attributes["code"];
					if (xmlAttribute != null)
					{
						country.Iso2LetterCountryCode = xmlAttribute.Value;
					}
				}
				location.Country = country;
			}
			foreach (XmlNode xmlNode3 in node.SelectNodes("./a:Telephone", this.NsManager))
			{
				Telephone telephone = this.GetTelephone(xmlNode3);
				location.TelephoneNumbers.Add(telephone);
			}
			foreach (XmlNode xmlNode5 in node.SelectNodes("./a:URL", this.NsManager))
			{
				Uri uri;
				if (Uri.TryCreate(xmlNode5.InnerText, UriKind.RelativeOrAbsolute, out uri))
				{
					location.Urls.Add(uri);
				}
			}
			foreach (XmlNode xmlNode6 in node.SelectNodes("./a:Email", this.NsManager))
			{
				location.Emails.Add(xmlNode6.InnerText);
			}
			foreach (XmlNode xmlNode4 in node.SelectNodes("./a:InstantMessaging", this.NsManager))
			{
				InstantMessaging instantMessaging = this.GetInstantMessaging(xmlNode4);
				location.IMs.Add(instantMessaging);
			}
		}

		/// <summary>
		/// The type attribute is turned into a CodeValue through its conversion from string.
		/// </summary>
		private InstantMessaging GetInstantMessaging(XmlNode node)
		{
			InstantMessaging instantMessaging = new InstantMessaging();
			instantMessaging.Address = node.InnerText;
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					string text = xmlAttribute.InnerText;
					instantMessaging.Type = (CodeValue)text;
				}
			}
			return instantMessaging;
		}

		/// <summary>
		/// Builds a telephone from its text and optional type attribute.
		/// </summary>
		private Telephone GetTelephone(XmlNode node)
		{
			Telephone telephone = new Telephone();
			telephone.TelephoneNumber = node.InnerText;
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					string text = xmlAttribute.InnerText;
					telephone.Type = (CodeValue)text;
				}
			}
			return telephone;
		}

		/// <summary>
		/// Builds an address from its type attribute and its Line, City, State and Postal children;
		/// any missing part stays unset.
		/// </summary>
		private Address GetAddress(XmlNode node)
		{
			Address address = new Address();
			if (node.Attributes.Count != 0)
			{
				XmlAttribute xmlAttribute = node.Attributes["type"];
				if (xmlAttribute != null)
				{
					address.AddressType = (CodeValue)xmlAttribute.InnerText;
				}
			}
			if (node["Line", this.NamespaceArchive] != null)
			{
				address.Line = node["Line", this.NamespaceArchive].InnerText;
			}
			if (node["City", this.NamespaceArchive] != null)
			{
				address.City = node["City", this.NamespaceArchive].InnerText;
			}
			if (node["State", this.NamespaceArchive] != null)
			{
				address.State = node["State", this.NamespaceArchive].InnerText;
			}
			if (node["Postal", this.NamespaceArchive] != null)
			{
				address.Postal = node["Postal", this.NamespaceArchive].InnerText;
			}
			return address;
		}

		/// <summary>
		/// Returns null, with a warning, for text that is neither a relative nor an absolute URI.
		/// </summary>
		private Uri GetUri(XmlNode node)
		{
			Uri uri = null;
			if (Uri.TryCreate(node.InnerText, UriKind.RelativeOrAbsolute, out uri))
			{
				return uri;
			}
			Logger.Instance.Log.Warn("Not a valid URI: " + node.InnerText);
			return null;
		}

		/// <summary>
		/// Inline physical instances come from their own namespace and references from the Renbetra
		/// namespace.
		/// </summary>
		private void PopulatePhysicalInstances(XmlNode parent, Collection<PhysicalInstance> schemes)
		{
			foreach (XmlNode xmlNode in this.GetNodes(parent, "PhysicalInstance", this.NamespacePhysicalInstance))
			{
				PhysicalInstance physicalInstance = this.GetPhysicalInstance(xmlNode);
				schemes.Add(physicalInstance);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "PhysicalInstanceReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalInstance physicalInstance2 = this.GetPhysicalInstance(referenceType);
				schemes.Add(physicalInstance2);
			}
		}

		/// <summary>
		/// Returns the cached physical instance for the triple, or a new shell stored in the cache.
		/// </summary>
		private PhysicalInstance GetPhysicalInstance(IdentifierTriple triple)
		{
			PhysicalInstance physicalInstance;
			if (this.ItemCache.TryGetItem<PhysicalInstance>(triple, out physicalInstance))
			{
				return physicalInstance;
			}
			physicalInstance = new PhysicalInstance
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = physicalInstance;
			return physicalInstance;
		}

		/// <summary>
		/// Finds the first r:ProprietaryProperty at any depth whose name attribute equals key, and
		/// returns its text, or null. The key is placed inside single quotes in the XPath, so it
		/// must not contain one; the callers here pass fixed names.
		/// </summary>
		private string GetProprietaryInfo(XmlNode node, string key)
		{
			XmlNode xmlNode = node.SelectSingleNode(".//r:ProprietaryProperty[@name='" + key + "']", this.NsManager);
			if (xmlNode == null)
			{
				return null;
			}
			return xmlNode.InnerText;
		}

		/// <summary>
		/// Returns the cached physical instance for the node's triple, or populates it on first
		/// sight.
		/// </summary>
		public PhysicalInstance GetPhysicalInstance(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalInstance physicalInstance = this.GetPhysicalInstance(versionInfo);
			if (physicalInstance.IsPopulated)
			{
				return physicalInstance;
			}
			this.PopulatePhysicalInstance(node, physicalInstance);
			return physicalInstance;
		}

		/// <summary>
		/// Fills a physical instance with its citation, fingerprints, coverage, other materials,
		/// custom fields, gross file structure, record layouts, file identifications, proprietary
		/// format info and variable statistics.
		/// </summary>
		public void PopulatePhysicalInstance(XmlNode node, PhysicalInstance item)
		{
			this.AddVersionInfo(item, node);
			XmlElement xmlElement = node["Citation", this.NamespaceReusable];
			if (xmlElement != null)
			{
				item.DublinCoreMetadata = this.GetDublinCore(xmlElement);
			}
			foreach (XmlNode xmlNode in this.GetNodes(node, "Fingerprint"))
			{
				Fingerprint fingerprint = this.GetFingerprint(xmlNode);
				item.Fingerprints.Add(fingerprint);
			}

			this.PopulateCoverage(node, item.Coverage);
			this.PopulateOtherMaterial(node, item.OtherMaterials, this.NamespaceReusable, "OtherMaterial");
			Collection<Note> collection = new Collection<Note>();
			this.InstantiatePopulateNotes(node, collection);
			this.AddCustomFields(item, collection);
			XmlElement xmlElement2 = node["GrossFileStructure", this.NamespacePhysicalInstance];
			if (xmlElement2 != null)
			{
				item.FileStructure.Identifier = this.GetIdAttribute(xmlElement2, item.FileStructure);
				XmlElement xmlElement3 = xmlElement2["CaseQuantity", this.NamespacePhysicalInstance];
				if (xmlElement3 != null)
				{
					int num = 0;
					// A case quantity that is not an integer leaves CaseQuantity unset.
					if (int.TryParse(xmlElement3.InnerText, out num))
					{
						item.FileStructure.CaseQuantity = new int?(num);
					}
				}
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "RecordLayoutReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				// Record layout references to the empty GUID are skipped.
				if (!(referenceType.Identifier == Guid.Empty))
				{
					RecordLayout recordLayout = this.GetRecordLayout(referenceType);
					item.RecordLayouts.Add(recordLayout);
				}
			}
			foreach (XmlNode xmlNode3 in this.GetNodes(node, "DataFileIdentification"))
			{
				DataFileIdentification dataFileIdentification = this.GetDataFileIdentification(xmlNode3);
				if (dataFileIdentification != null)
				{
					item.FileIdentifications.Add(dataFileIdentification);
				}
			}
			XmlElement xmlElement4 = node["ProprietaryInfo", this.NamespaceReusable];
			if (xmlElement4 != null)
			{
				// Formats are stored as a JSON array of CodeValue objects under
				// "extension:Formats", and blank entries are dropped. Only when that gives nothing
				// is the single-value "extension:Format" property used.
				string proprietaryInfo = this.GetProprietaryInfo(xmlElement4, "extension:Formats");
				if (!string.IsNullOrWhiteSpace(proprietaryInfo))
				{
					List<CodeValue> list = JsonConvert.DeserializeObject<List<CodeValue>>(proprietaryInfo);
					if (list != null)
					{
						foreach (CodeValue codeValue in list)
						{
							if (!CodeValue.IsNullOrWhiteSpace(codeValue))
							{
								item.Formats.Add(codeValue);
							}
						}
					}
				}
				if (item.Formats.Count == 0)
				{
					string proprietaryInfo2 = this.GetProprietaryInfo(xmlElement4, "extension:Format");
					if (!string.IsNullOrWhiteSpace(proprietaryInfo2))
					{
						item.Formats.Add(new CodeValue(proprietaryInfo2));
					}
				}
				// The delimiter is set even when the property is absent, in which case it becomes
				// null.
				item.Delimiter = this.GetProprietaryInfo(xmlElement4, "extension:Delimiter");
			}
			foreach (XmlNode xmlNode4 in node.SelectNodes("./pi:Statistics/pi:VariableStatistics", this.NsManager))
			{
				VariableStatistic variableStatistic = this.GetVariableStatistic(xmlNode4);
				// Statistics are plain values; each takes the instance's agency and version and is
				// marked populated.
				variableStatistic.AgencyId = item.AgencyId;
				variableStatistic.Version = item.Version;
				variableStatistic.IsPopulated = true;
				item.Statistics.Add(variableStatistic);
			}
			item.IsPopulated = true;
		}

		/// <summary>
		/// Builds one variable's statistics: the referenced variable through the cache, total
		/// responses, summary statistics, and per-category statistics.
		/// </summary>
		private VariableStatistic GetVariableStatistic(XmlNode node)
		{
			VariableStatistic variableStatistic = new VariableStatistic();
			XmlNode xmlNode = node["VariableReference", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				variableStatistic.VariableReference = this.GetVariable(referenceType);
			}
			xmlNode = node["TotalResponses", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				// The total is parsed as a 32-bit integer and then widened to long, so it must fit
				// in an int.
				variableStatistic.TotalResponses = new long?((long)XmlConvert.ToInt32(xmlNode.InnerText));
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "SummaryStatistic"))
			{
				SummaryStatistic summaryStatistic = this.GetSummaryStatistic(xmlNode2);
				variableStatistic.SummaryStatistics.Add(summaryStatistic);
			}
			foreach (XmlNode xmlNode3 in this.GetNodes(node, "CategoryStatistics"))
			{
				// The variable is passed along, but only the category value and statistics are
				// read from the XML.
				CategoryStatistics categoryStatistics = this.GetCategoryStatistics(xmlNode3, variableStatistic.VariableReference);
				variableStatistic.UnfilteredCategoryStatistics.Add(categoryStatistics);
			}
			return variableStatistic;
		}

		private CategoryStatistics GetCategoryStatistics(XmlNode node, Variable variable)
		{
			CategoryStatistics categoryStatistics = new CategoryStatistics();
			XmlNode xmlNode = node["CategoryValue", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistics.CategoryValue = xmlNode.InnerText;
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "CategoryStatistic"))
			{
				CategoryStatistic categoryStatistic = this.GetCategoryStatistic(xmlNode2);
				categoryStatistics.Statistics.Add(categoryStatistic);
			}
			return categoryStatistics;
		}

		/// <summary>
		/// Type, weighted flag and value are each optional; Weighted must be XML boolean text and
		/// Value an XML number.
		/// </summary>
		private CategoryStatistic GetCategoryStatistic(XmlNode node)
		{
			CategoryStatistic categoryStatistic = new CategoryStatistic();
			XmlNode xmlNode = node["CategoryStatisticType", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistic.CategoryStatisticType = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["Weighted", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistic.IsWeighted = XmlConvert.ToBoolean(xmlNode.InnerText);
			}
			xmlNode = node["Value", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				categoryStatistic.Value = XmlConvert.ToDouble(xmlNode.InnerText);
			}
			return categoryStatistic;
		}

		private SummaryStatistic GetSummaryStatistic(XmlNode node)
		{
			SummaryStatistic summaryStatistic = new SummaryStatistic();
			XmlNode xmlNode = node["SummaryStatisticType", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.SummaryStatisticType = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["Weighted", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.IsWeighted = XmlConvert.ToBoolean(xmlNode.InnerText);
			}
			xmlNode = node["Value", this.NamespacePhysicalInstance];
			if (xmlNode != null)
			{
				summaryStatistic.Value = XmlConvert.ToDouble(xmlNode.InnerText);
			}
			return summaryStatistic;
		}

		/// <summary>
		/// Builds a data file identification, or returns null for the empty placeholder.
		/// </summary>
		private DataFileIdentification GetDataFileIdentification(XmlNode node)
		{
			DataFileIdentification dataFileIdentification = new DataFileIdentification();
			dataFileIdentification.Identifier = this.GetIdAttribute(node, dataFileIdentification);
			foreach (XmlNode xmlNode in this.GetNodes(node, "Location", this.NamespacePhysicalInstance))
			{
				string innerText = xmlNode.InnerText;
				// A location such as "en|Survey files" is split on '|' into language and text and
				// stored under "en". Any other text, including text with more than one '|', goes
				// into the current language.
				string[] array = innerText.Split(new string[] { "|" }, StringSplitOptions.RemoveEmptyEntries);
				if (array.Length == 2)
				{
					dataFileIdentification.HumanReadableLocation[array[0]] = array[1];
				}
				else
				{
					dataFileIdentification.HumanReadableLocation.Current = innerText;
				}
			}
			XmlNode xmlNode2 = node["Path", this.NamespacePhysicalInstance];
			if (xmlNode2 != null)
			{
				dataFileIdentification.Path = xmlNode2.InnerText;
				if (xmlNode2.Attributes["isPublic"] != null)
				{
					// isPublic may come from Path or URI; when both have it, the URI's value is
					// read last and wins.
					dataFileIdentification.IsPublic = XmlConvert.ToBoolean(xmlNode2.Attributes["isPublic"].InnerText);
				}
			}
			xmlNode2 = node["URI", this.NamespacePhysicalInstance];
			Uri uri;
			if (xmlNode2 != null && Uri.TryCreate(xmlNode2.InnerText, UriKind.RelativeOrAbsolute, out uri))
			{
				dataFileIdentification.Uri = uri;
				if (xmlNode2.Attributes["isPublic"] != null)
				{
					dataFileIdentification.IsPublic = XmlConvert.ToBoolean(xmlNode2.Attributes["isPublic"].InnerText);
				}
			}
			// The placeholder with the empty GUID id and the URI "urn:x:empty" gives null, which
			// the caller skips.
			if (dataFileIdentification.Identifier == Guid.Empty && dataFileIdentification.Uri?.ToString() == "urn:x:empty")
			{
				return null;
			}
			return dataFileIdentification;
		}

		/// <summary>
		/// Builds a fingerprint from its value, algorithm and algorithm version, each optional.
		/// </summary>
		private Fingerprint GetFingerprint(XmlNode node)
		{
			Fingerprint fingerprint = new Fingerprint();
			XmlElement xmlElement = node["Value", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.FingerprintValue = xmlElement.InnerText;
			}
			xmlElement = node["AlgorithmSpecification", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.AlgorithmSpecification = xmlElement.InnerText;
			}
			xmlElement = node["AlgorithmVersion", this.NamespacePhysicalInstance];
			if (xmlElement != null)
			{
				fingerprint.AlgorithmVersion = xmlElement.InnerText;
			}
			return fingerprint;
		}

		/// <summary>
		/// Inline record layout schemes come from the physical data product namespace and
		/// references from the Renbetra namespace.
		/// </summary>
		private void PopulateRecordLayoutSchemes(XmlNode parent, Collection<RecordLayoutScheme> schemes)
		{
			foreach (XmlNode xmlNode in this.GetNodes(parent, "RecordLayoutScheme", this.NamespacePhysicalDataProduct))
			{
				RecordLayoutScheme recordLayoutScheme = this.GetRecordLayoutScheme(xmlNode);
				schemes.Add(recordLayoutScheme);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "RecordLayoutSchemeReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				RecordLayoutScheme recordLayoutScheme2 = this.GetRecordLayoutScheme(referenceType);
				schemes.Add(recordLayoutScheme2);
			}
		}

		/// <summary>
		/// Returns the cached record layout scheme for the triple, or a new shell stored in the
		/// cache.
		/// </summary>
		private RecordLayoutScheme GetRecordLayoutScheme(IdentifierTriple triple)
		{
			RecordLayoutScheme recordLayoutScheme;
			if (this.ItemCache.TryGetItem<RecordLayoutScheme>(triple, out recordLayoutScheme))
			{
				return recordLayoutScheme;
			}
			recordLayoutScheme = new RecordLayoutScheme
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = recordLayoutScheme;
			return recordLayoutScheme;
		}

		/// <summary>
		/// Returns the cached record layout scheme for the node's triple, or populates it on first
		/// sight.
		/// </summary>
		public RecordLayoutScheme GetRecordLayoutScheme(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			RecordLayoutScheme recordLayoutScheme = this.GetRecordLayoutScheme(versionInfo);
			if (recordLayoutScheme.IsPopulated)
			{
				return recordLayoutScheme;
			}
			this.PopulateRecordLayoutScheme(node, recordLayoutScheme);
			return recordLayoutScheme;
		}

		public void PopulateRecordLayoutScheme(XmlNode node, RecordLayoutScheme item)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "RecordLayoutSchemeName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			foreach (XmlNode xmlNode in this.GetNodes(node, "RecordLayout", this.NamespacePhysicalDataProduct))
			{
				RecordLayout recordLayout = this.GetRecordLayout(xmlNode);
				item.RecordLayouts.Add(recordLayout);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "RecordLayoutReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				RecordLayout recordLayout2 = this.GetRecordLayout(referenceType);
				item.RecordLayouts.Add(recordLayout2);
			}
			item.IsPopulated = true;
		}

		/// <summary>
		/// Returns the cached record layout for the triple, or a new shell stored in the cache.
		/// </summary>
		private RecordLayout GetRecordLayout(IdentifierTriple triple)
		{
			RecordLayout recordLayout;
			if (this.ItemCache.TryGetItem<RecordLayout>(triple, out recordLayout))
			{
				return recordLayout;
			}
			recordLayout = new RecordLayout
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = recordLayout;
			return recordLayout;
		}

		/// <summary>
		/// Returns the cached record layout for the node's triple, or populates it on first sight.
		/// </summary>
		public RecordLayout GetRecordLayout(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			RecordLayout recordLayout = this.GetRecordLayout(versionInfo);
			if (recordLayout.IsPopulated)
			{
				return recordLayout;
			}
			this.PopulateRecordLayout(node, recordLayout);
			return recordLayout;
		}

		public void PopulateRecordLayout(XmlNode node, RecordLayout item)
		{
			this.AddVersionInfo(item, node);
			XmlNode xmlNode = node["PhysicalStructureReference", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				// A placeholder reference, meaning the empty GUID or the agency "EmptyReference",
				// leaves PhysicalStructure unset.
				if (referenceType.Identifier != Guid.Empty && referenceType.AgencyId != "EmptyReference")
				{
					PhysicalStructure physicalStructure = this.GetPhysicalStructure(referenceType);
					item.PhysicalStructure = physicalStructure;
				}
			}
			XmlAttribute xmlAttribute = node.Attributes["namesOnFirstRow"];
			if (xmlAttribute != null)
			{
				// namesOnFirstRow must be XML boolean text.
				item.IsFirstRowHeader = XmlConvert.ToBoolean(xmlAttribute.InnerText);
			}
			xmlNode = node["CharacterSet", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.CharacterSet = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["ArrayBase", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.ArrayBase = XmlConvert.ToInt32(xmlNode.InnerText);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "DataItem"))
			{
				DataItem dataItem = this.GetDataItem(xmlNode2);
				item.DataItems.Add(dataItem);
			}
			item.IsPopulated = true;
		}

		/// <summary>
		/// Builds one data item: its variable through the cache, then the physical location fields.
		/// Numeric fields must be XML integers.
		/// </summary>
		private DataItem GetDataItem(XmlNode node)
		{
			DataItem dataItem = new DataItem();
			XmlNode xmlNode = node["VariableReference", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
				// Placeholder variable references are skipped as in PopulateRecordLayout.
				if (referenceType.Identifier != Guid.Empty && referenceType.AgencyId != "EmptyReference")
				{
					dataItem.Variable = this.GetVariable(referenceType);
				}
			}
			XmlNode xmlNode2 = node["PhysicalLocation", this.NamespacePhysicalDataProduct];
			if (xmlNode2 != null)
			{
				xmlNode = xmlNode2["StorageFormat", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.StorageFormat = (CodeValue)xmlNode.InnerText;
				}
				xmlNode = xmlNode2["Delimiter", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					// The delimiter text must name a DelimiterType member.
					dataItem.Delimiter = new DelimiterType?(xmlNode.InnerText.ToEnum<DelimiterType>());
				}
				xmlNode = xmlNode2["StartPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.StartPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["ArrayPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.ArrayPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["EndPosition", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.EndPosition = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["Width", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.Width = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["DecimalPositions", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					dataItem.DecimalPositions = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
				}
				xmlNode = xmlNode2["DecimalSeparator", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText = xmlNode.InnerText;
					// Only a single character is taken; empty or longer text becomes '\0'.
					dataItem.DecimalSeparator = ((innerText.Length == 1) ? Convert.ToChar(innerText) : '\0');
				}
				xmlNode = xmlNode2["DigitGroupSeparator", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText2 = xmlNode.InnerText;
					dataItem.DigitGroupSeparator = ((innerText2.Length == 1) ? Convert.ToChar(innerText2) : '\0');
				}
				xmlNode = xmlNode2["LanguageOfData", this.NamespacePhysicalDataProduct];
				if (xmlNode != null)
				{
					string innerText3 = xmlNode.InnerText;
					xmlNode = xmlNode2["LocaleOfData", this.NamespacePhysicalDataProduct];
					if (xmlNode != null)
					{
						CultureInfo cultureInfo = null;
						// Language and locale are joined with a hyphen, so "en" and "GB" give
						// "en-GB". Without a locale, the language alone is parsed.
						CultureInfoParser.TryParse(innerText3 + "-" + xmlNode.InnerText, out cultureInfo);
						dataItem.CultureOfData = cultureInfo;
					}
					else
					{
						CultureInfo cultureInfo2 = null;
						CultureInfoParser.TryParse(innerText3, out cultureInfo2);
						dataItem.CultureOfData = cultureInfo2;
					}
				}
			}
			return dataItem;
		}

		/// <summary>
		/// Returns the cached record relationship for the triple, or a new shell stored in the
		/// cache.
		/// </summary>
		private Compat.Ddi31RecordRelationship GetRecordRelationship(IdentifierTriple triple)
		{
			Compat.Ddi31RecordRelationship ddi31RecordRelationship;
			if (this.ItemCache.TryGetItem<Compat.Ddi31RecordRelationship>(triple, out ddi31RecordRelationship))
			{
				return ddi31RecordRelationship;
			}
			ddi31RecordRelationship = new Compat.Ddi31RecordRelationship
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = ddi31RecordRelationship;
			return ddi31RecordRelationship;
		}

		/// <summary>
		/// Returns the cached record relationship for the node's triple, or populates it with the
		/// given notes on first sight.
		/// </summary>
		public Compat.Ddi31RecordRelationship GetRecordRelationship(XmlNode node, Collection<Note> notes)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			Compat.Ddi31RecordRelationship recordRelationship = this.GetRecordRelationship(versionInfo);
			if (recordRelationship.IsPopulated)
			{
				return recordRelationship;
			}
			this.PopulateRecordRelationship(node, recordRelationship, notes);
			return recordRelationship;
		}

		public void PopulateRecordRelationship(XmlNode node, Compat.Ddi31RecordRelationship item, Collection<Note> notes)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "RecordRelationshipName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			XmlNode xmlNode = node["RecordReferenceSource", this.NamespaceLogical];
			if (xmlNode != null && xmlNode.Attributes["relation"] != null)
			{
				// The relation attribute text must name a RecordRelationshipType member.
				item.RelationshipType = xmlNode.Attributes["relation"].InnerText.ToEnum<RecordRelationshipType>();
			}
			XmlNode xmlNode2 = node.SelectSingleNode("./l:RecordReferenceSource/l:VariableReference", this.NsManager);
			if (xmlNode2 != null)
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				if (referenceType != null)
				{
					item.SourceVariable = this.GetVariable(referenceType);
				}
			}
			xmlNode2 = node.SelectSingleNode("./l:RecordReferenceTarget", this.NsManager);
			if (xmlNode2 != null)
			{
				IdentifierTriple referenceType2 = this.GetReferenceType(xmlNode2);
				if (referenceType2 != null)
				{
					item.TargetRecord = this.GetLogicalRecord(referenceType2);
				}
			}
			// The source record and target variable are held in notes about this item, not in the
			// XML structure. The notes use the renbetra form that HarmonizeIdentifiers converts
			// older notes into, and each value is an IRDI.
			string firstNoteValue = notes.GetFirstNoteValue(item.CompositeId, "renbetra:RecordRelationship:Source:LogicalRecordReference");
			if (!string.IsNullOrEmpty(firstNoteValue))
			{
				IdentifierTriple identifierTriple = ParseIrdi(firstNoteValue);
				if (identifierTriple != null)
				{
					item.SourceRecord = this.GetLogicalRecord(identifierTriple);
				}
			}
			firstNoteValue = notes.GetFirstNoteValue(item.CompositeId, "renbetra:RecordRelationship:Target:VariableReference");
			if (!string.IsNullOrEmpty(firstNoteValue))
			{
				IdentifierTriple identifierTriple2 = ParseIrdi(firstNoteValue);
				if (identifierTriple2 != null)
				{
					item.TargetVariable = this.GetVariable(identifierTriple2);
				}
			}
			item.IsPopulated = true;
		}

		/// <summary>
		/// Inline physical structure schemes come from the physical data product namespace and
		/// references from the Renbetra namespace.
		/// </summary>
		private void PopulatePhysicalStructureSchemes(XmlNode parent, Collection<PhysicalStructureScheme> schemes)
		{
			foreach (XmlNode xmlNode in this.GetNodes(parent, "PhysicalStructureScheme", this.NamespacePhysicalDataProduct))
			{
				PhysicalStructureScheme physicalStructureScheme = this.GetPhysicalStructureScheme(xmlNode);
				schemes.Add(physicalStructureScheme);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(parent, "PhysicalStructureSchemeReference", this.NamespaceRenbetra))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalStructureScheme physicalStructureScheme2 = this.GetPhysicalStructureScheme(referenceType);
				schemes.Add(physicalStructureScheme2);
			}
		}

		/// <summary>
		/// Returns the cached physical structure for the triple, or a new shell stored in the
		/// cache.
		/// </summary>
		private PhysicalStructure GetPhysicalStructure(IdentifierTriple triple)
		{
			PhysicalStructure physicalStructure;
			if (this.ItemCache.TryGetItem<PhysicalStructure>(triple, out physicalStructure))
			{
				return physicalStructure;
			}
			physicalStructure = new PhysicalStructure
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = physicalStructure;
			return physicalStructure;
		}

		/// <summary>
		/// Returns the cached physical structure for the node's triple, or populates it on first
		/// sight.
		/// </summary>
		public PhysicalStructure GetPhysicalStructure(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalStructure physicalStructure = this.GetPhysicalStructure(versionInfo);
			if (physicalStructure.IsPopulated)
			{
				return physicalStructure;
			}
			this.PopulatePhysicalStructure(node, physicalStructure);
			return physicalStructure;
		}

		public void PopulatePhysicalStructure(XmlNode node, PhysicalStructure item)
		{
			this.AddVersionInfo(item, node);
			XmlNode xmlNode = node["Format", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.Format = (CodeValue)xmlNode.InnerText;
			}
			xmlNode = node["DefaultDelimiter", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDelimiter = xmlNode.InnerText;
			}
			xmlNode = node["DefaultDecimalPositions", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDecimalPositions = new int?(XmlConvert.ToInt32(xmlNode.InnerText));
			}
			xmlNode = node["DefaultDecimalSeparator", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				// Convert.ToChar needs exactly one character here; unlike the DataItem separators,
				// there is no '\0' fallback.
				item.DefaultDecimalSeparator = Convert.ToChar(xmlNode.InnerText);
			}
			xmlNode = node["DefaultDigitGroupSeparator", this.NamespacePhysicalDataProduct];
			if (xmlNode != null)
			{
				item.DefaultDigitGroupSeparator = Convert.ToChar(xmlNode.InnerText);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "GrossRecordStructure"))
			{
				GrossRecordStructure grossRecordStructure = this.GetGrossRecordStructure(xmlNode2);
				item.RecordStructures.Add(grossRecordStructure);
			}
			item.IsPopulated = true;
		}

		/// <summary>
		/// Builds an uncached gross record structure. A LogicalRecordReference child is required,
		/// because GetReferenceType throws for a missing one; an empty-GUID reference leaves
		/// LogicalRecordReference unset.
		/// </summary>
		private GrossRecordStructure GetGrossRecordStructure(XmlNode node)
		{
			GrossRecordStructure grossRecordStructure = new GrossRecordStructure();
			grossRecordStructure.Identifier = this.GetIdAttribute(node, grossRecordStructure);
			XmlNode xmlNode = node["LogicalRecordReference", this.NamespacePhysicalDataProduct];
			IdentifierTriple referenceType = this.GetReferenceType(xmlNode);
			if (referenceType.Identifier != Guid.Empty)
			{
				grossRecordStructure.LogicalRecordReference = referenceType;
			}
			return grossRecordStructure;
		}

		/// <summary>
		/// Returns the cached physical structure scheme for the triple, or a new shell stored in
		/// the cache.
		/// </summary>
		private PhysicalStructureScheme GetPhysicalStructureScheme(IdentifierTriple triple)
		{
			PhysicalStructureScheme physicalStructureScheme;
			if (this.ItemCache.TryGetItem<PhysicalStructureScheme>(triple, out physicalStructureScheme))
			{
				return physicalStructureScheme;
			}
			physicalStructureScheme = new PhysicalStructureScheme
			{
				CompositeId = triple,
				IsPopulated = false
			};
			this.ItemCache[triple] = physicalStructureScheme;
			return physicalStructureScheme;
		}

		/// <summary>
		/// Returns the cached physical structure scheme for the node's triple, or populates it on
		/// first sight.
		/// </summary>
		public PhysicalStructureScheme GetPhysicalStructureScheme(XmlNode node)
		{
			IdentifierTriple versionInfo = this.GetVersionInfo(node);
			PhysicalStructureScheme physicalStructureScheme = this.GetPhysicalStructureScheme(versionInfo);
			if (physicalStructureScheme.IsPopulated)
			{
				return physicalStructureScheme;
			}
			this.PopulatePhysicalStructureScheme(node, physicalStructureScheme);
			return physicalStructureScheme;
		}

		/// <summary>
		/// Fills a physical structure scheme with names, then inline structures, then referenced
		/// ones.
		/// </summary>
		public void PopulatePhysicalStructureScheme(XmlNode node, PhysicalStructureScheme item)
		{
			this.AddVersionInfo(item, node);
			this.PopulateMultilingualString(node, "PhysicalStructureSchemeName", item.ItemName, false);
			this.PopulateMultilingualString(node, "Label", item.Label, false);
			this.PopulateMultilingualString(node, "Description", item.Description, false);
			foreach (XmlNode xmlNode in this.GetNodes(node, "PhysicalStructure"))
			{
				PhysicalStructure physicalStructure = this.GetPhysicalStructure(xmlNode);
				item.PhysicalStructures.Add(physicalStructure);
			}
			foreach (XmlNode xmlNode2 in this.GetNodes(node, "PhysicalStructureReference"))
			{
				IdentifierTriple referenceType = this.GetReferenceType(xmlNode2);
				PhysicalStructure physicalStructure2 = this.GetPhysicalStructure(referenceType);
				item.PhysicalStructures.Add(physicalStructure2);
			}
			item.IsPopulated = true;
		}
	}
}

#nullable enable
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Writes an element's text into multilingualString under culture. A first child that is an
        /// element with class "multi-audience" holds one child per audience: a child with class
        /// "audience-coder", say, stores its content under audience "coder". Any other element
        /// content goes through GetMixedContent.
        /// </summary>
        public static void PopulateCultureAndAudiences(XmlNode node, MultilingualString multilingualString, string culture)
        {
            // Only the first child is checked, so text or CDATA followed by elements is still
            // treated as plain text and taken through InnerText.
            if (node.FirstChild is XmlText or XmlCDataSection)
            {
                multilingualString[culture] = node.InnerText;
            }
            else if (node.HasChildNodes)
            {
                XmlAttribute? attr = node.FirstChild!.Attributes?["class"];
                if (attr != null && attr.Value == "multi-audience")
                {
                    foreach (XmlNode n in node.FirstChild.ChildNodes)
                    {
                        // Children without a class attribute are skipped.
                        attr = n.Attributes?["class"];
                        if (attr != null)
                        {
                            string audience = attr.Value.Replace("audience-", string.Empty);
                            string content = GetMixedContent(n);
                            multilingualString.SetString(culture, audience, content);
                        }
                    }
                }
                else
                {
                    string content = GetMixedContent(node);
                    multilingualString[culture] = content;
                }
            }
        }

        /// <summary>
        /// An empty element gives the empty string and text content gives InnerText. An XHTML first
        /// child is converted to Markdown, and any other markup is kept as raw inner XML.
        /// </summary>
        private static string GetMixedContent(XmlNode node)
        {
            if (node.FirstChild == null)
            {
                return string.Empty;
            }
            if (node.FirstChild is XmlText or XmlCDataSection)
            {
                return node.InnerText;
            }
            if (node.FirstChild.NamespaceURI == NamespaceXhtml)
            {
                XhtmlToMarkdown conversion = new XhtmlToMarkdown();
                string? text = conversion.Transform(node.FirstChild);
                return text;
            }
            return node.InnerXml;
        }

        /// <summary>
        /// Turns the notes about an item into user attributes, custom fields, and custom fields on
        /// the item's other materials. Only notes whose ObjectId equals the item's CompositeId are
        /// used. Parse failures are logged, and only that note is skipped.
        /// </summary>
        private void AddCustomFields(IVersionable? item, Collection<Note> itemNotes)
        {
            {
                foreach (Note note in itemNotes)
                {
                    
#pragma warning disable CS0252 // Possible unintended reference comparison; left hand side needs cast
                    if (note.ObjectId != null)
                    {
                        string extensionNodePrefix = "extension:UserAttribute:";
                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate.StartsWith(extensionNodePrefix))
                        {
                            try
                            {
                                
                                if (extensionNodePrefix.Length == note.Predicate.Length)
                                {
                                   
                                    continue;
                                }
                                UserAttribute userAttribute = new UserAttribute();
                                // The key is whatever follows the prefix; for example
                                // "extension:UserAttribute:Colour" gives "Colour". A bare prefix
                                // is skipped.
                                userAttribute.Key = note.Predicate.Substring(extensionNodePrefix.Length);
                                userAttribute.Value = note.Value;

                                item.UserAttributes.Add(userAttribute);
                            }
                            catch
                            {
                                Logger.Instance.Log.Warn("Could not parse user attribute note");
                            }
                        }

                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate == "renbetra:CustomField")
                        {
                            try
                            {
                                // The value is XML read by GetCustomField.
                                XElement xml = XElement.Parse(note.Value);
                                CustomField customField = GetCustomField(xml);
                                item.CustomFields.Add(customField);
                            }
                            catch
                            {
                                Logger.Instance.Log.Warn("Could not parse custom field note");
                            }
                        }
                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate == "renbetra:OtherMaterialCustomField")
                        {
                            // The note is matched to an other material by its OtherMaterialId, so
                            // the item's other materials must already be read.
                            ProcessOtherMaterialNote(item.OtherMaterials, note);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The note value is XML holding a custom field and an OtherMaterialId GUID. The field is
        /// added to the first other material with that identifier. A missing id, an id that is not
        /// a GUID, or no matching material drops the field without any message.
        /// </summary>
        internal void ProcessOtherMaterialNote(IEnumerable<OtherMaterial> items, Ixvoria.Renbetra.Model.Utility.Note note)
        {
            try
            {
                XElement xml = XElement.Parse(note.Value);
                CustomField customField = GetCustomField(xml);

                XNamespace ns = NamespaceRenbetra;
                var idElement = xml.Element(ns + "OtherMaterialId");
                if (idElement != null)
                {
                    var str = idElement.Value;
                    var guid = Guid.Empty;
                    if (Guid.TryParse(str, out guid) == true)
                    {
                        //Lookup the OtherMaterial
                        OtherMaterial? matchingOtherMaterial = null;
                        foreach (var om in items)
                        {
                            if (om.Identifier.Equals(guid))
                            {
                                matchingOtherMaterial = om;
                                break;
                            }
                        }
                        
                        if (matchingOtherMaterial != null)
                        {
                            matchingOtherMaterial.CustomFields.Add(customField);
                        }
                    }
                }
            }
            catch
            {
                Logger.Instance.Log.Warn("Could not parse OtherMaterialCustomField note");
            }
        }

        /// <summary>
        /// Builds a custom field from optional child elements in the Renbetra namespace. A missing
        /// or unparseable child leaves that property at its default.
        /// </summary>
        private CustomField GetCustomField(XElement element)
        {
            var customField = new CustomField();

            XNamespace ns = NamespaceRenbetra;

            var definedTypeElement = element.Element(ns + "DefinedType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                var guid = Guid.Empty;
                if (Guid.TryParse(str, out guid) == true)
                {
                    // A DefinedType that is not a GUID leaves DefinedTypeId at its default.
                    customField.DefinedTypeId = guid;
                }
            }
            
            PopulateMultilingualString(element, ns + "Title", customField.Title);

            PopulateMultilingualString(element, ns + "Description", customField.Description);


            // definedTypeElement is reused for each child element in turn.
            definedTypeElement = element.Element(ns + "ValueType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                 CustomFieldType fieldType = default(CustomFieldType);
                // The value type text must name a CustomFieldType member.
                if (Enum.TryParse<CustomFieldType>(str, out fieldType) == true)
                {
                    customField.ValueType = fieldType;
                }
            }

            definedTypeElement = element.Element(ns + "StringValue");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                customField.StringValue = str;
            }
        
            PopulateMultilingualString(element, ns + "MultilingualStringValue", customField.MultilingualStringValue);

            definedTypeElement = element.Element(ns + "UriValue");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                Uri? uriValue = null;
                if (Uri.TryCreate(str, UriKind.RelativeOrAbsolute, out uriValue) == true)
                {
                    customField.UriValue = uriValue;
                }
            }        
            
            definedTypeElement = element.Element(ns + "RelatedItemId");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                // RelatedItemId has the form agency:guid:version:typeGuid; anything else gives
                // null.
                var triple = DDIWorkflowDeserializer.ParseTypedIdTriple(str);
                customField.RelatedItemIdValue = triple;
            }

            definedTypeElement = element.Element(ns + "RelationshipTargetType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                var guid = Guid.Empty;
                if (Guid.TryParse(str, out guid) == true)
                {
                    customField.RelationshipTargetType = guid;
                }
            }


            definedTypeElement = element.Element(ns + "ControlledVocabularyId");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                // ControlledVocabularyId uses the same four-part form: the first three parts are
                // an IRDI and the fourth is the vocabulary GUID.
                var tokens = str.Split(':');
                if (tokens.Length == 4)
                {
                    var triple = DDIWorkflowDeserializer.ParseIrdi(string.Format("{0}:{1}:{2}", tokens[0], tokens[1], tokens[2]));
                    Guid vocabId;
                    if (Guid.TryParse(tokens[3], out vocabId) == true)
                    {
                        customField.ControlledVocabularyId = new TypedIdTriple(triple, vocabId);
                    }
                }
            }
            return customField;
        }


        private void AddVersionInfo(IVersionable item, XmlNode node)
        {
            // The item is passed in so that an id that is not a GUID is kept in UserIds as
            // "renbetra:sourceId".
            item.Identifier = GetIdAttribute(node, item);
            // Version keeps the integer before the first dot, so "3.0.0" becomes 3.
            item.Version = GetVersionAttribute(node);
            item.AgencyId = GetAgencyAttribute(node);
            item.IsPublished = GetIsPublishedAttribute(node);            

            foreach (var kv in GetUserIds(node))
            {
                var agency = kv.Key;
                var identifier = kv.Value;
                // An 11179-IRDI UserID overrides both the agency and the whole CompositeId taken
                // from the attributes. Other UserIDs are copied to UserIds.
                if (agency.Equals("11179-IRDI") == true)
                {
                    //Get the (optional) agency
                    var a = ParseIrdiAgency(identifier);
                    if (a != null)
                    {
                        item.AgencyId = a;
                    }

                    var id = ParseIrdi(identifier);
                    if (id != null)
                    {                        
                        item.CompositeId = id;
                    }

                }
                else
                {
                    item.UserIds.Add(new UserId(kv.Key, kv.Value));
                }

            }
            DateTime? versionDate = GetVersionDateAttribute(node);
            if (versionDate.HasValue == true)
            {
                // The versionDate is marked as UTC without its clock value being shifted.
                item.VersionDate = DateTime.SpecifyKind(versionDate!.Value, DateTimeKind.Utc);
            }

            XmlNode? node2 = node["VersionResponsibility", NamespaceReusable];
            if (node2 != null)
            {
                item.VersionResponsibility = node2.InnerText;
            }
            // The version rationale text, when present, fills VersionRationale.
            PopulateMultilingualString(node, "VersionRationale", item.VersionRationale, false);
        }

        /// <summary>
        /// Works out the triple used as the cache key. An 11179-IRDI UserID that parses wins
        /// outright; otherwise the id, version and agency come from the attributes. When the id
        /// attribute is missing or not a GUID, GetIdAttribute returns a new identifier on every
        /// call, so an element maps to the same cached item each time only in harmonized documents
        /// or when it has an IRDI UserID.
        /// </summary>
        IdentifierTriple GetVersionInfo(XmlNode node)
        {
            var id = GetIdAttribute(node, null);
            var version = GetVersionAttribute(node);
            var agency = GetAgencyAttribute(node);
            foreach (var kv in GetUserIds(node))
            {
                var agency1 = kv.Key;
                var identifier = kv.Value;
                if (agency1.Equals("11179-IRDI") == true)
                {
                    //Get the (optional) agency
                    string? a = ParseIrdiAgency(identifier);
                    if (a != null)
                    {
                        agency = a;
                    }

                    var id1 = ParseIrdi(identifier);
                    if (id1 != null)
                    {
                        return id1;
                    }

                }
            }
            return new IdentifierTriple(id, version, agency);
        }

        /// <summary>
        /// Returns the text before the first colon, even when the IRDI has the wrong number of
        /// parts, after logging a warning. A string with no colon is returned whole.
        /// </summary>
        private string ParseIrdiAgency(string irdi)
        {
            var tokens = irdi.Split(':');
            if (tokens.Length != 3)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete: " + irdi);
            }
            var agencySpace = tokens[0];
            return agencySpace;
        }


        /// <summary>
        /// Parses agency:guid:version:typeGuid. Blank input, a part count other than four, or a
        /// type part that is not a GUID gives null.
        /// </summary>
        public static TypedIdTriple? ParseTypedIdTriple(string str)
        {
            if (String.IsNullOrWhiteSpace(str) == true)
            {
                return null;
            }

            var tokens = str.Split(':');
            if (tokens.Length == 4)
            {
                var triple = DDIWorkflowDeserializer.ParseIrdi(string.Format("{0}:{1}:{2}", tokens[0], tokens[1], tokens[2]));
                Guid vocabId;
                if (Guid.TryParse(tokens[3], out vocabId) == true)
                {
                    return new TypedIdTriple(triple, vocabId);
                }
            }
            return null;
        }

        /// <summary>
        /// Parses "agency:guid:version" into IdentifierTriple(guid, version, agency), so
        /// "ag:&lt;guid&gt;:4" gives version 4. With fewer than three parts, or a version that is
        /// not a long, it returns null; a middle part that is not a GUID is logged and also gives
        /// null.
        /// </summary>
        public static IdentifierTriple? ParseIrdi(string irdi)
        {
            var tokens = irdi.Split(':');
            var agencySpace = Guid.Empty;
            if (tokens.Length != 3)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete: " + irdi);
            }
            else if (Guid.TryParse(tokens[1], out agencySpace) == false)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a ISO/IEC 11578:1996: " + tokens[1]);
                return null;
            }
            long val = 0;
            if (tokens.Length < 3 || long.TryParse(tokens[2], out val) == false)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete (version): " + irdi);
                return null;
            }
            else
            {
                var idTriple = new IdentifierTriple(agencySpace, val, tokens[0]);
                return idTriple;
            }
        }


        /// <summary>
        /// A missing or empty id gives a new identifier, and a GUID id is returned parsed. Any
        /// other text logs a warning and gives a new identifier; when item is given, the text is
        /// also kept as a "renbetra:sourceId" UserID.
        /// </summary>
        private Guid GetIdAttribute(XmlNode node, IIdentifiable? item)
        {
            //The id attribute may be a GUID or instance id string.
            if (node.Attributes!["id"] == null)
            {
                return IdentifierService.GetNewIdentifier();
            }
            var idString = node.Attributes["id"]!.InnerText;
            if (String.IsNullOrEmpty(idString) == true)
            {
                return IdentifierService.GetNewIdentifier();
            }
            var guid = Guid.Empty;
            if (Guid.TryParse(idString, out guid) == true)
            {
                return guid;
            }
            else
            {
                Logger.Instance.Log.Warn("id is not a uuid: " + idString);
                
                //Try and gather a GUID to use
                guid = IdentifierService.GetNewIdentifier();

                //Add the string value into the UserIds collection
                if (item != null)
                {
                    var userId = new UserId("renbetra:sourceId", idString);
                    item.UserIds.AddUserId(userId);
                }
                return guid;
            }
        }

        /// <summary>
        /// A missing version attribute gives 0.
        /// </summary>
        private long GetVersionAttribute(XmlNode node)
        {
            XmlAttribute? attrib = node.Attributes!["version"];
            if (attrib == null)
            {
                return 0;
            }
            return ParseVersionString(attrib.InnerText);
        }

        /// <summary>
        /// Keeps the digits before the first dot: "7.0" gives 7 and "12" gives 12. A leading dot or
        /// text that is not numeric logs a warning and gives 0.
        /// </summary>
        internal static long ParseVersionString(string s)
        {
            //If it is "7.0", just truncate the suffix
            var indexOf = s.IndexOf('.');
            if (indexOf > 0)
            {
                s = s.Substring(0, indexOf);
            }

            long val = 0;
            if (long.TryParse(s, out val) == true)
            {
                return val;
            }
            
            Logger.Instance.Log.Warn("version is not a long: " + s);
            return val;
        }

        /// <summary>
        /// A missing attribute gives null; a parsed date is marked as UTC.
        /// </summary>
        private DateTime? GetVersionDateAttribute(XmlNode node)
        {
            XmlAttribute? attrib = node.Attributes!["versionDate"];
            if (attrib == null)
            {
                return null;
            }

            var s = attrib.InnerText;
            DateTime dt;
            if (DateTime.TryParse(s, out dt) == true)
            {
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
            else
            {
                Logger.Instance.Log.Warn("versionDate is not a DateTime: " + s);
                return dt;
            }
        }

        /// <summary>
        /// A missing agency attribute gives null, and callers fall back to other sources.
        /// </summary>
        private string GetAgencyAttribute(XmlNode node)
        {
            if (node.Attributes!["agency"] == null)
            {
                return null;
            }
            return node.Attributes!["agency"]!.InnerText;
        }

        /// <summary>
        /// isPublished must be XML boolean text when present; when it is absent, the result is
        /// false.
        /// </summary>
        private bool GetIsPublishedAttribute(XmlNode node)
        {
            if (node.Attributes!["isPublished"] == null)
            {
                return false;
            }
            return XmlConvert.ToBoolean(node.Attributes!["isPublished"]!.InnerText);
        }



        /// <summary>
        /// Lists the distinct xml:lang values in the order first seen. The '//' path searches the
        /// whole document that contains element, not only its subtree.
        /// </summary>
        public Collection<string> GetLanguagesFromXml(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            XmlNodeList nodeList = element.SelectNodes("//*[@xml:lang]", NsManager)!;
            Collection<string> languages = new Collection<string>();
            foreach (XmlNode node in nodeList)
            {
                string val = node.Attributes!["xml:lang"]!.Value;
                if (languages.Contains(val) == false)
                {
                    languages.Add(val);
                }
            }
            return languages;
        }

    }
}
#nullable restore
