using Ixvoria.Renbetra.Model.Ddi.Extensions;
using Ixvoria.Renbetra.Model.InstanceVariables;
using Ixvoria.Renbetra.Model.NonStandardExtension;
using Ixvoria.Renbetra.Model.NonStandardExtensions;
using Ixvoria.Renbetra.Model.Transformation;
using Ixvoria.Renbetra.Model.TypedMetadata.QualityRegister;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        private ItemCache itemCache;

        private Dictionary<IdentifierTriple, ActivityBase> activities = new Dictionary<IdentifierTriple, ActivityBase>();
       
        private Collection<Note> notes = new Collection<Note>();

        private object itemCacheLock = new object();
        
        private readonly string[] splitSpace = new string[] { " " };

        private Ddi32Deserializer ddi32Deserializer = new Ddi32Deserializer();

        #region Constructor

        public DDIWorkflowDeserializer() : base()
        {

        }

        /// <summary>
        /// An ItemCache is required by this overload. Passing null throws instead of leaving the
        /// cache unset.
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
        /// Notes are populated first because Base.Load and Base.Save depend on them. The remaining
        /// order puts concepts, categories and code schemes before the questions and variables that
        /// refer to them.
        /// </summary>
        private void PopulateObjects(XmlNode node)
        {
            // Notes must be first for Base.Load and Base.Save.
            InstantiatePopulateNotes(node, notes);
            InstantiatePopulateOrganizations(node);
            InstantiatePopulateConcepts(node);
            InstantiatePopulateUniverses(node);
            InstantiatePopulateInterviewerInstructions(node);
            InstantiatePopulateCategories(node);
            InstantiatePopulateCodeSchemes(node);
            InstantiatePopulateQuestions(node);
            InstantiatePopulateControlConstructs(node);
            InstantiatePopulateVariables(node);
            InstantiatePopulateVariableGroups(node);
 

        }


        #endregion

        #region DDI Harmonization Methods




        /// <summary>
        /// Runs in a fixed order: URN references are converted, default schemes are added,
        /// maintainables and versionables are checked, identifiers are mapped, and then references
        /// are resolved. Later steps read the Guid ids and mappings that earlier steps write, so
        /// reordering breaks reference resolution.
        /// </summary>
        public HarmonizationResult HarmonizeIdentifiers(XmlElement element, XmlDocument doc)
        {
            HarmonizationResult result = new HarmonizationResult();

            // Only the namespace text is checked. Any element namespace containing "3_1" is
            // accepted, and any other namespace returns one error before the document is changed.
            if (!element.NamespaceURI.Contains("3_1"))
            {
                result.AddError("The XML Document does not use DDI version 3.1.", element);
                return result;
            }
            // Convert URN IDs.
            DDIWorkflowSerializer s = new DDIWorkflowSerializer();
            // Each URN child is replaced in its parent by ID, IdentifyingAgency and Version
            // children. This is why the later reference loop can skip any reference that still has
            // a URN child.
            foreach (XmlNode referenceNode in element.SelectNodes("//*[@isReference]/r:URN", NsManager))
            {
                Tuple<string, string, string, string, string> parsed = ParseUrn(referenceNode.InnerText, result, referenceNode);
                if (parsed == null)
                {
                    result.AddError("Unknown URN reference: " + referenceNode.InnerText, referenceNode);
                    continue;
                }

                string agencyId = parsed.Item1;
                string id = parsed.Item2;
                string version = parsed.Item3;

                string childAgencyId = parsed.Item4;
                string childVersion = parsed.Item5;

                XmlNode parent = referenceNode.ParentNode;

                if (parent == null)
                {
                    result.AddError("Unknown URN reference: " + referenceNode.InnerText, referenceNode);
                    continue;
                }

                // Not a Reusable structure
                if (childAgencyId == null)
                {
                    ClearReferenceNode(parent);
                    parent.AppendChild(s.GetSimpleElement("r", "ID", id, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "Version", version, doc));
                }
                else
                {
                    // Clearing comes before the Scheme check, so only the first URN, ID,
                    // IdentifyingAgency and Version children are removed. Other children stay.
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
                    parent.AppendChild(s.GetSimpleElement("r", "ID", childAgencyId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
                    parent.AppendChild(s.GetSimpleElement("r", "Version", childVersion, doc));
                }
            }

            // A code scheme's category scheme reference becomes the default Scheme for every
            // category reference inside that code scheme.
            foreach (XmlNode categorySchemeReferenceNode in element.SelectNodes("//l:CodeScheme/l:CategorySchemeReference", NsManager))
            {
                Tuple<string, string, string> cscTuple = GetBasicReference(categorySchemeReferenceNode, result);

                if (cscTuple.Item1 != null)
                {
                    XmlNode codeSchemeNode = categorySchemeReferenceNode.ParentNode;

                    if (codeSchemeNode != null)
                    {
                        foreach (XmlNode categoryReferenceNode in codeSchemeNode.SelectNodes(".//l:CategoryReference", NsManager))
                        {
                            // References that already name a Scheme or Module keep their own
                            // parent and are left alone.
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

                                // The Scheme is inserted as the first child so it comes before any
                                // ID, agency or version children already in the reference.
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


            // Same defaulting as for code schemes. A record layout's default variable scheme
            // becomes the Scheme of each variable reference that has neither Scheme nor Module.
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



            // Each list is selected once and reused by the later loops. Nodes added afterwards are
            // not in these lists.
            XmlNodeList versionableNodes = element.SelectNodes("//*[@isVersionable]", NsManager);
            XmlNodeList maintainableNodes = element.SelectNodes("//*[@isMaintainable]", NsManager);
            XmlNodeList identifiableNodes = element.SelectNodes("//*[@isIdentifiable]", NsManager);

            // A duplicate (id, agency, version) only raises a warning. The first occurrence is
            // kept in the set and processing continues.
            HashSet<Tuple<string, string, string>> maintainableTuples = new HashSet<Tuple<string, string, string>>();
            foreach (XmlNode maintainableNode in maintainableNodes)
            {
                string agencyId = null;
                string version = null;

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

                // Version precedence is the version attribute, then the version parsed from the
                // urn attribute, then "1.0.0". The chosen value is written back as an attribute,
                // so later steps always find one.
                XmlAttribute versionAttribute = maintainableNode.Attributes["version"];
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

                // Agency precedence is the agency attribute, then the URN, then the nearest
                // maintainable ancestor, then IdentifiableBase.DefaultAgencyId, then a literal
                // fallback. Only the last two raise a warning, because inheriting from an ancestor
                // is expected.
                XmlAttribute agencyAttribute = maintainableNode.Attributes["agency"];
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

                // A missing or empty id is reported here and again in the renaming loop below.
                // Each such maintainable therefore produces two errors.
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




            // Versionables are unique within their maintainable ancestor, so the key includes the
            // ancestor's id, agency and version as well as the item's own id and version.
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

            // Keyed by (maintainable ancestor id, source id), so the same local id under two
            // different schemes maps to two different Guids.
            Dictionary<Tuple<string, string>, Guid> newIdMapping = new Dictionary<Tuple<string, string>, Guid>();

            // Identifiables are mapped before versionables, and both share one mapping. A
            // versionable with the same ancestor and source id as an identifiable reuses the
            // identifiable's Guid.
            MapIdentifiables(identifiableNodes, doc, DdiSeparatedIdentificationType.Identifiable, newIdMapping, result);
            MapIdentifiables(versionableNodes, doc, DdiSeparatedIdentificationType.Versionable, newIdMapping, result);

            // Add Extra Versionable ISO IDs in UserID
            foreach (XmlNode node in element.SelectNodes("//*[(@isVersionable) and not(r:UserID[@type='11179-IRDI']) ]", NsManager))
            {
                string agencyId = GetMaintainableParentAttributeValue(node, "agency");

                // This assumes the id attribute now parses as a Guid. Versionables whose id was
                // not mapped because of an earlier error still reach this loop.
                Guid id = GetIdAttribute(node, null);
                long version = GetVersionAttribute(node);

                string isoIdentifier = DDIWorkflowSerializer.CreateIsoIdentifier(id, version, agencyId);

                XmlElement userId = doc.CreateElement("r", "UserID", NamespaceReusable);

                XmlAttribute typeAttribute = doc.CreateAttribute("type");
                typeAttribute.Value = "11179-IRDI";
                userId.Attributes.Append(typeAttribute);

                XmlText userIdValue = doc.CreateTextNode(isoIdentifier);
                userId.AppendChild(userIdValue);

                node.AppendChild(userId);
            }

            Dictionary<string, Guid> maintainables = new Dictionary<string, Guid>();
            Dictionary<Guid, string> insertedMaintainables = new Dictionary<Guid, string>();

            // Maintainable renaming happens after the uniqueness checks above, which compare the
            // original string ids.
            foreach (XmlNode maintainableNode in maintainableNodes)
            {
                // Despite its name, this is the id attribute. Its value is replaced by the new
                // Guid further down.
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
                // An id that is already a Guid is kept as is and recorded in both directions, so
                // references to it resolve without renaming.
                if (Guid.TryParse(sourceId, out newId))
                {
                    maintainables[sourceId] = newId;
                    insertedMaintainables[newId] = sourceId;
                }
                else
                {
                    newId = IdentifierService.GetNewIdentifier();

                    // A repeated non-Guid source id reuses the Guid given to its first occurrence.
                    // Duplicates therefore merge into one identifier, and the fresh identifier
                    // just generated is discarded.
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
                    urnAttribute.Value = newId.ToString();

                    result.ItemsRenamed++;
                }

            }

            // Resolves the remaining ID-style references against the maintainable table and the
            // identifier mapping built above. It must run after both have been filled.
            foreach (XmlNode referenceNode in element.SelectNodes("//*[@isReference]", NsManager))
            {
                // Scheme and Module references are consumed as part of their enclosing reference,
                // so they are not resolved on their own.
                if (referenceNode.LocalName == "Scheme" || referenceNode.LocalName == "Module")
                {
                    continue;
                }


                string sourceId = null;
                string sourceAgency = null;
                string sourceVersion = null;
                string parentId = null;

                // A URN child is still present only when its URN could not be converted above.
                // That case was already reported as an error.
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

                if (string.IsNullOrEmpty(sourceId))
                {
                    result.AddError("No ID specified in reference:" + referenceNode.Name, referenceNode);
                    continue;
                }

                Guid newId = new Guid();
                // References whose ID already parses as a Guid are left unchanged.
                if (!Guid.TryParse(sourceId, out newId))
                {
                    // "DUMMY", compared case-insensitively, becomes a placeholder reference: the
                    // empty Guid, the default agency and version "1.0.0".
                    if (string.Compare(sourceId, "DUMMY", true) == 0)
                    {
                        sourceId = Guid.Empty.ToString();
                        ClearReferenceNode(referenceNode);
                        referenceNode.AppendChild(s.GetSimpleElement("r", "ID", sourceId, doc));
                        referenceNode.AppendChild(s.GetSimpleElement("r", "IdentifyingAgency", IdentifiableBase.DefaultAgencyId, doc));
                        referenceNode.AppendChild(s.GetSimpleElement("r", "Version", "1.0.0", doc));
                        continue;
                    }

                    // The explicit Scheme or Module supplies the ancestor id for the lookup. It
                    // also supplies the agency, but only when the reference itself gave none.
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
                            sourceId = maintainables[sourceId].ToString();
                        }
                        else
                        {
                            int found = 0;
                            foreach (KeyValuePair<Tuple<string, string>, Guid> kv in newIdMapping)
                            {
                                if (kv.Key.Item2 == sourceId)
                                {
                                    found++;
                                    sourceId = kv.Value.ToString();
                                    result.AddWarning("Reference to an unknown object, or ambiguous parent maintainable. Making an assumption based on items in Document. Use Scheme, Module, or URN elements in the reference: " + sourceId, referenceNode);
                                }
                            }

                            // The guessed match is accepted only when exactly one mapped item has
                            // that source id. No match or several matches is an error, and the
                            // reference is left unrewritten.
                            if (found == 0 || found > 1)
                            {
                                result.AddError("Reference to an unknown object, or ambiguous parent maintainable. Use Scheme, Module, or URN elements in the reference: " + sourceId, referenceNode);
                                continue;
                            }
                        }
                    }

                    // The rewritten reference keeps the agency and version that were in the
                    // reference. When those were missing, GetBasicReference filled them in with
                    // defaults.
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

                            // The note's last child must be the Content element. Any other layout
                            // only produces a warning and the note is skipped.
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
                            foreach (char c in content)
                            {
                                if (c == ':')
                                {
                                    count++;
                                }
                            }

                            // A value with two colons, such as "a:b:c", has the three parts
                            // required here. Any other count is skipped with a warning.
                            if (count != 2)
                            {
                                result.AddWarning("Three parts are required in a 11179-IRDI userid", contentNode);
                                continue;
                            }

                            XmlNode userIdNode = null;
                            // Content is matched by exact text against the IRDI UserIDs present in
                            // this document, including those added earlier in this method.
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

                            // The IRDI is rebuilt from the version information of the element that
                            // owns the matched UserID.
                            IdentifierTriple info = GetVersionInfo(userIdNode.ParentNode);
                            contentNode.InnerText = DDIWorkflowSerializer.CreateIsoIdentifier(info);
                        }

                    }
                }
            }

            // Only errors block success. Warnings and messages never do. On failure, a summary
            // error is inserted at index 0 so it is listed first.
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

                result.Errors.Insert(0, newError);
            }

            return result;
        }

        /// <summary>
        /// Splits on ':' and accepts only four or five parts. Part 2 is the id, and part 3, plus
        /// part 4 when there are five parts, must each split on '.' into exactly five pieces.
        /// Pieces 1 and 2 are read from each of those. For example, "a:b:X:p.q.r.s.t" gives id X, q
        /// and r, with no child values.
        /// </summary>
        private Tuple<string, string, string, string, string> ParseUrn(string urn, HarmonizationResult result, XmlNode node)
        {
            string childAgencyId = null;
            string childVersion = null;

            string agencyId = null;
            string id = null;
            string version = null;

            string[] urnParts = urn.Split(':');
            if (urnParts.Length == 4 || urnParts.Length == 5)
            {
                id = urnParts[2];

                string[] versioningParts = urnParts[3].Split('.');
                if (versioningParts.Length != 5)
                {
                    result.AddError("Invalid URN specified in reference: " + urn, node);
                    return null;
                }
                else
                {
                    agencyId = versioningParts[1];
                    version = versioningParts[2];

                    if (urnParts.Length == 5)
                    {
                        versioningParts = urnParts[4].Split('.');
                        if (versioningParts.Length != 5)
                        {
                            result.AddError("Invalid URN specified in reference: " + urn, node);
                            return null;
                        }

                        childAgencyId = versioningParts[1];
                        childVersion = versioningParts[2];
                    }
                }
            }
            else
            {
                // Every failure path adds the error itself and returns null. Callers add their own
                // "Unknown URN" error on top.
                result.AddError("Invalid URN specified in reference: " + urn, node);
                return null;
            }

            return new Tuple<string, string, string, string, string>(id, agencyId, version, childAgencyId, childVersion);
        }

        /// <summary>
        ///  Delete all Children nodes of a Reference Node
        /// </summary>
        /// <param name="node">Node to clear</param>
        private void ClearReferenceNode(XmlNode node)
        {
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
        /// Always returns a tuple, even when the ID is missing. In that case Item1 is null after an
        /// error has been recorded, so callers must check Item1.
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
                // A missing agency is inherited from the nearest maintainable ancestor and may
                // still be null. A missing version defaults to "1.0.0". Both cases raise warnings.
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
        /// Gives every non-Guid id a Guid that is shared per (ancestor id, source id). It keeps the
        /// source id and adds an 11179-IRDI UserID, then replaces the id attribute.
        /// </summary>
        private void MapIdentifiables(XmlNodeList nodes, XmlDocument doc, DdiSeparatedIdentificationType idType, Dictionary<Tuple<string, string>, Guid> mapping, HarmonizationResult result)
        {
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
                    // An empty versionable id becomes the empty Guid, which parses and is
                    // therefore left unmapped. An empty identifiable id is an error instead.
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
                    string parentId = GetMaintainableParentAttributeValue(node, "id");
                    string parentAgencyId = GetMaintainableParentAttributeValue(node, "agency");
                    string parentVersion = GetMaintainableParentAttributeValue(node, "version");

                    // All three ancestor values are required to build the key and the IRDI. Any
                    // one missing skips the node with an error.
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
                    // A zero version attribute is treated as absent, and the version falls back to
                    // the maintainable ancestor's version string.
                    if (version == 0)
                    {
                        // Fall back to the Identifiable Attribute or Maintainable Parent Attribute
                        version = ParseVersionString(parentVersion);
                    }

                    string agencyId = GetAgencyAttribute(node);
                    if (String.IsNullOrEmpty(agencyId))
                    {
                        agencyId = parentAgencyId;
                    }

                    string isoIdentifier = DDIWorkflowSerializer.CreateIsoIdentifier(newId, version, agencyId);
                    XmlElement userIdIso = s.GetUserIDType(isoIdentifier, "11179-IRDI", doc);
                    
                    // Inserted before the sourceId UserID added above, so the IRDI ends up first
                    // and the sourceId second.
                    node.InsertBefore(userIdIso, node.FirstChild);

                    identifierAttribute.Value = newId.ToString();

                    result.ItemsRenamed++;
                }
            }
        }

        /// <summary>
        /// The search starts at the parent, so the node itself is never consulted. It returns the
        /// first maintainable ancestor that carries the attribute, and null once it reaches the
        /// document.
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
        /// A null, empty or missing file throws FileNotFoundException before the try. Any load or
        /// parse failure is logged and rethrown as InvalidOperationException without the inner
        /// exception.
        /// </summary>
        public FragmentInstance LoadFragmentFile(string filename)
        {
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                throw new FileNotFoundException("Fragment file not found", filename);
            }
            try
            {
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
