namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml;
    using Ixvoria.Renbetra.Model;
    using Ixvoria.Renbetra.Model.Ddi.Utility;
    using Ixvoria.Renbetra.Model.Utility;

    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {
        private XmlElement GetAddressType(Address address, XmlDocument doc)
        {
            // Line, City, State and Postal are always emitted in this order. An empty or null
            // value gives an empty element, not an omitted one.
            var elementAddress = doc.CreateElement("a", "Address", NsManager.LookupNamespace("a"));

            //add optional attributes
            if (!CodeValue.IsNullOrWhiteSpace(address.AddressType))
            {
                // The type attribute is added only when the address type code has non-whitespace
                // content.
                var typeAttribute = doc.CreateAttribute("type");
                typeAttribute.Value = address.AddressType.Value;
                elementAddress.Attributes.Append(typeAttribute);
            }
            elementAddress.AppendChild(GetSimpleElement("a", "Line", address.Line, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "City", address.City, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "State", address.State, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "Postal", address.Postal, doc));
            return elementAddress;
        }

        public XmlElement GetOrganizationSchemeType(OrganizationScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> itemNotes)
        {
            var schemeElement = doc.CreateElement("a", "OrganizationScheme", NsManager.LookupNamespace("a"));
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "a", "OrganizationSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            foreach (var organization in scheme.Organizations)
            {
                XmlElement orgElement;
                // In concise form, each organization is written as a reference by agency, ID and
                // version instead of in full.
                if (this.UseConciseBoundedDescription)
                {
                    orgElement = GetReferenceType("renbetra", "OrganizationReference", organization, doc);
                }
                else
                {
                    orgElement = GetOrganizationType(organization, doc, itemNotes);
                }

                schemeElement.AppendChild(orgElement);
            }

            return schemeElement;
        }

        public XmlElement GetVariableSchemeType(VariableScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var schemeElement = doc.CreateElement("l", "VariableScheme", NsManager.LookupNamespace("l"));
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "l", "VariableSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            foreach (var variable in scheme.Variables)
            {
                XmlElement variableElement;
                if (this.UseConciseBoundedDescription)
                {
                    // Variables come before variable groups in the scheme. Both switch to
                    // references in concise form.
                    variableElement = GetReferenceType("l", "VariableReference", variable, doc);
                }
                else
                {
                    variableElement = GetVariableType(variable, doc, notes);
                }

                schemeElement.AppendChild(variableElement);
            }
            
            foreach (var group in scheme.VariableGroups)
            {
                XmlElement variableGroupElement;
                if (this.UseConciseBoundedDescription)
                {
                    variableGroupElement = GetReferenceType("l", "VariableGroupReference", group, doc);
                }
                else
                {
                    // A full group lists its members only as references, so emitting it never
                    // repeats variable bodies.
                    variableGroupElement = GetVariableGroupType(group, doc);
                }
               
                schemeElement.AppendChild(variableGroupElement);
            }

            return schemeElement;
        }

        public XmlElement GetVariableGroupType(VariableGroup group, XmlDocument doc)
        {
            var element = doc.CreateElement("l", "VariableGroup", NamespaceLogical);
            AddVersionInformation(element, group, DdiSeparatedIdentificationType.Versionable);
            // GroupType is written only when the type code has content, and only its Value is
            // kept.
            if (!CodeValue.IsNullOrWhiteSpace(group.TypeOfGroup))
            {
                element.AppendChild(GetSimpleElement("l", "GroupType", group.TypeOfGroup.Value, doc));
            }

            AddRepeatableXmlLangElement(element, "l", "VariableGroupName", group.ItemName, doc);
            AddRepeatableXmlLangElement(element, "r", "Label", group.Label, doc);
            AddRepeatableXmlLangElement(element, "r", "Description", group.Description, doc);
            foreach (var universe in group.Universes)
            {
                element.AppendChild(GetReferenceType("r", "UniverseReference", universe, doc));
            }

            if (group.Concept != null)
            {
                element.AppendChild(GetReferenceType("l", "ConceptReference", group.Concept, doc));
            }

            foreach (var variable in group.Items)
            {
                element.AppendChild(GetReferenceType("l", "VariableReference", variable, doc));
            }

            // Child groups are always referenced, never nested inline, whatever the concise
            // setting.
            foreach (var subGroup in group.ChildGroups)
            {
                element.AppendChild(GetReferenceType("l", "VariableGroupReference", subGroup, doc));
            }

            return element;
        }

        public XmlElement GetConceptSchemeType(ConceptScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var schemeElement = doc.CreateElement("c", "ConceptScheme", NsManager.LookupNamespace("c"));
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "c", "ConceptSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            
            foreach (var concept in scheme.Concepts)
            {
                XmlElement conceptElement;
                if (this.UseConciseBoundedDescription)
                {
                    conceptElement = GetReferenceType("renbetra", "ConceptReference", concept, doc);
                }
                else
                {
                    conceptElement = GetConceptType(concept, doc, notes);
                }

                schemeElement.AppendChild(conceptElement);
            }

            return schemeElement;
        }

        public XmlElement GetUniverseType(Universe universe, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var element = doc.CreateElement("c", "Universe", NamespaceConcept);
            AddVersionInformation(element, universe, DdiSeparatedIdentificationType.Versionable);
            // XmlConvert writes lowercase "true" or "false", as XML Schema booleans require.
            element.SetAttribute("isInclusive", XmlConvert.ToString(universe.IsInclusive));
            // Custom fields go into the shared notes collection, not into this element.
            AddCustomFields(universe, notes, doc);
            AddRepeatableXmlLangElement(element, "c", "UniverseName", universe.ItemName, doc);
            AddRepeatableXmlLangElement(element, "r", "Label", universe.Label, doc);
            AddRepeatableXmlLangElement(element, "c", "HumanReadable", universe.Description, doc);
            
            foreach (var subUniverse in universe.SubUniverses)
            {
                if (this.UseConciseBoundedDescription)
                {
                    element.AppendChild(GetReferenceType("renbetra", "SubUniverseReference", subUniverse, doc));
                }
                else
                {
                    // Full form recurses, so nesting depth in the output follows the depth of the
                    // sub-universes.
                    element.AppendChild(GetUniverseType(subUniverse, doc, notes));
                }
            }

            return element;
        }

        public XmlElement GetConceptType(Concept concept, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var element = doc.CreateElement("c", "Concept", NsManager.LookupNamespace("c"));
            AddVersionInformation(element, concept, DdiSeparatedIdentificationType.Versionable);
            AddRepeatableXmlLangElement(element, "c", "ConceptName", concept.ItemName, doc);
            // The main label gets type "label". Synonyms are written as further Label elements and
            // are told apart only by their type.
            AddRepeatableXmlLangElement(element, "r", "Label", concept.Label, doc, "label");
            AddCustomFields(concept, notes, doc);

            // synonyms
            for (int i = 0; i < concept.Synonyms.Count; i++)
            {
                var synonym = concept.Synonyms[i];
                // Synonym types are numbered from the list position: "synonym0", "synonym1", and
                // so on. Reordering the list therefore renumbers them.
                AddRepeatableXmlLangElement(element, "r", "Label", synonym, doc, "synonym" + i.ToString());
            }

            AddRepeatableXmlLangElement(element, "r", "Description", concept.Description, doc);
            foreach (var subClassOf in concept.SubclassOf)
            {
                // The Difference text holds the RDF relation name, which separates subclass links
                // from type links.
                element.AppendChild(GetSimilarConceptType(subClassOf.CompositeId, "rdfs:subClassOf", doc));
            }

            foreach (var typeOf in concept.TypeOf)
            {
                element.AppendChild(GetSimilarConceptType(typeOf.CompositeId, "rdf:type", doc));
            }

            return element;
        }

        private XmlElement GetSimilarConceptType(IdentifierTriple reference, string difference, XmlDocument doc)
        {
            var element = doc.CreateElement("c", "SimilarConcept", NamespaceConcept);
            element.AppendChild(GetReferenceType("c", "SimilarConceptReference", reference, doc));
            element.AppendChild(GetSimpleElement("c", "Difference", difference, doc));
            return element;
        }

        private void AddVersionInformation(
            XmlElement element,
            Guid identifier,
            long version,
            DateTime versionDate,
            string agency,
            DdiSeparatedIdentificationType idType)
        {
            // This overload writes no user IDs, no responsibility, no rationale and never
            // isPublished.
            this.AddVersionInformation(element, identifier, version, versionDate, agency, idType, null, null, false, null);
        }

        private void AddAttribute(XmlElement element, string name, string value, XmlDocument doc)
        {
            var attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            element.Attributes.Append(attribute);
        }

        private void AddVersionInformation(
            XmlElement element,
            Guid identifier,
            long version,
            DateTime versionDate,
            string agency,
            DdiSeparatedIdentificationType idType,
            ObservableCollection<UserId> userIDs,
            string versionResponsibility,
            bool isPublished,
            MultilingualString versionRationale)
        {
            var doc = element.OwnerDocument;
            var identifierAttribute = doc.CreateAttribute("id");
            identifierAttribute.Value = identifier.ToString();
            element.Attributes.Append(identifierAttribute);
            if (idType == DdiSeparatedIdentificationType.Versionable || idType == DdiSeparatedIdentificationType.Maintainable)
            {
                var versionAttribute = doc.CreateAttribute("version");
                // The model keeps a single integer version, so only the major part varies. Version
                // 3 is written as "3.0.0", and minor and patch are always zero.
                versionAttribute.Value = version.ToString() + ".0.0"; // must use a dotted string between 1.0.0 and 999.999.999
                element.Attributes.Append(versionAttribute);
                var versionDateAttribute = doc.CreateAttribute("versionDate");
                // The "s" format gives a sortable timestamp of the form yyyy-MM-ddTHH:mm:ss with
                // no offset suffix. Converting to UTC first lets every versionDate be read as UTC,
                // whatever Kind the stored value had.
                versionDateAttribute.Value = versionDate.ToUniversalTime().ToString("s");
                element.Attributes.Append(versionDateAttribute);
            }

            // The agency check runs after id, version and versionDate are already on the element,
            // so a throw leaves a partly built element behind. It applies to every identification
            // type, even though only maintainables write the agency as an attribute.
            if (String.IsNullOrEmpty(agency))
            {
                throw new InvalidOperationException(String.Format("Agency ID must be set on {0} with ID {1}", element.Name, identifier));
            }

            // Maintainables carry the agency as an attribute. Other kinds carry it inside a
            // generated ISO 11179 IRDI UserID child instead, so every identified item states its
            // agency one way or the other.
            if (idType == DdiSeparatedIdentificationType.Maintainable)
            {
                var agencyElement = doc.CreateAttribute("agency");
                agencyElement.Value = agency;
                element.Attributes.Append(agencyElement);
                // isPublished is written only when true. An absent attribute is how false is
                // expressed.
                if (isPublished)
                {
                    var publishedElement = doc.CreateAttribute("isPublished");
                    publishedElement.Value = XmlConvert.ToString(isPublished);
                    element.Attributes.Append(publishedElement);
                }
            }
            else
            {
                // For agency "ag", a GUID g and version 2, the IRDI is "ag:g:2". This UserID comes
                // before the item's own UserIDs.
                var isoId = CreateIsoIdentifier(identifier, version, agency);
                var isoIdElement = this.GetUserIDType(isoId, "11179-IRDI", doc);
                element.AppendChild(isoIdElement);
            }

            // A null collection means no user IDs. The short overload always passes null here.
            if (userIDs != null)
            {
                foreach (var userId in userIDs)
                {
                    var userIdElement = this.GetUserIDType(userId.Identifier, userId.Type, doc);
                    element.AppendChild(userIdElement);
                }
            }

            // VersionResponsibility and VersionRationale follow the UserIDs, so this order must
            // hold when adding children. Both are skipped for identifiable-only items.
            if (idType == DdiSeparatedIdentificationType.Versionable || idType == DdiSeparatedIdentificationType.Maintainable)
            {
                if (!String.IsNullOrEmpty(versionResponsibility))
                {
                    element.AppendChild(GetSimpleElement("r", "VersionResponsibility", versionResponsibility, doc));
                }

                AddRepeatableXmlLangElement(element, "r", "VersionRationale", versionRationale, doc);
            }
        }

        private string CreateIsoIdentifier(IVersionable item)
        {
            return CreateIsoIdentifier(item.Identifier, item.Version, item.AgencyId);
        }

        /// <summary>
        /// Creates an ISO 11179 International Registration Data Identifier, for use
        /// as a UserID on individually-identifiable items.
        /// </summary>
        /// <remarks>
        /// http://www.iso.org/iso/iso11179-5_v2_an4.pdf
        /// Section A.3.1.c
        /// </remarks>
        public static string CreateIsoIdentifier(Guid identifier, long version, string agency)
        {
            // Concatenation turns a null agency into an empty segment rather than throwing, giving
            // ":g:2". The separator is a colon, so an agency containing one makes the result
            // ambiguous.
            return agency + ":" + identifier.ToString() + ":" + version.ToString();
        }

        public static string CreateIsoIdentifier(IdentifierTriple id)
        {
            // This gives the same "agency:id:version" layout as the overload above, taken from a
            // triple.
            return id.AgencyId + ":" + id.Identifier.ToString() + ":" + id.Version.ToString();
        }

        private void AddVersionInformation(XmlElement element, IVersionable basicActivity, DdiSeparatedIdentificationType idType)
        {
            this.AddVersionInformation(
                element,
                basicActivity.Identifier,
                basicActivity.Version,
                basicActivity.VersionDate,
                basicActivity.AgencyId,
                idType,
                basicActivity.UserIds,
                basicActivity.VersionResponsibility,
                basicActivity.IsPublished,
                basicActivity.VersionRationale);
        }

        private XmlElement GetReferenceType(string prefix, string elementName, IdentifierTriple identifier, XmlDocument doc)
        {
            return GetReferenceType(prefix, elementName, identifier.Identifier, identifier.Version, identifier.AgencyId, doc);
        }

        private XmlElement GetReferenceType(string prefix, string elementName, Guid identifier, long version, string agencyId, XmlDocument doc, bool lateBound = false)
        {
            // The element's namespace comes from the prefix passed in, while its children always
            // use the "r" prefix.
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

            if (lateBound)
            {
                // lateBound is written only when true, and the value is the literal "true".
                var lateBindingAttribute = doc.CreateAttribute("lateBound");
                lateBindingAttribute.Value = "true";
                element.Attributes.Append(lateBindingAttribute);
            }

            // Children appear in the order ID, IdentifyingAgency, Version. The agency is omitted
            // when null or empty, but the version is always written.
            element.AppendChild(GetSimpleElement("r", "ID", identifier.ToString(), doc));
            if (!String.IsNullOrEmpty(agencyId))
            {
                element.AppendChild(GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
            }

            element.AppendChild(GetSimpleElement("r", "Version", version.ToString(), doc));
            return element;
        }

        private XmlElement GetReferenceType(string prefix, string elementName, IVersionable item, XmlDocument doc)
        {
            return GetReferenceType(prefix, elementName, item.Identifier, item.Version, item.AgencyId, doc);
        }

        private void AddRepeatableIdentifiedElement(
            XmlElement parent,
            string prefix,
            string elementName,
            MultilingualString multilingualString,
            XmlDocument doc,
            string identifier = null)
        {
            if (multilingualString == null)
            {
                return;
            }

            // Only the first element actually appended gets the supplied identifier. Any later
            // cultures are written with the all-zero GUID string.
            if (identifier == null)
            {
                identifier = Guid.Empty.ToString();
            }

            // With several audiences, every culture that has a value in any audience is visited.
            // Each audience becomes its own nested xhtml div, instead of one plain text node.
            if (multilingualString.HasMultipleAudiences)
            {
                foreach (var culture in multilingualString.KeysWithValuesInAnyAudience)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddAttribute(element, "id", identifier, doc);
                    var content = doc.CreateElement("r", "Content", NamespaceReusable);
                    element.AppendChild(content);

                    AddXmlLangAttribute(content, culture, doc);

                    var multipleAudiencesDiv = this.GetMultipleAudiencesDiv(multilingualString, culture, doc);
                    // Audience divs are counted before the wrapper is moved into Content. Elements
                    // with no audience text are built and then dropped without being attached.
                    int count = multipleAudiencesDiv.ChildNodes.Count;

                    content.AppendChild(multipleAudiencesDiv);
                    if (count > 0)
                    {
                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                        // The reset happens only after an append, so a culture that produces no
                        // content does not use up the real identifier.
                        identifier = Guid.Empty.ToString();
                    }
                }
            }
            else
            {
                foreach (var culture in multilingualString.KeysWithValues)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddAttribute(element, "id", identifier, doc);
                    var content = doc.CreateElement("r", "Content", NamespaceReusable);
                    element.AppendChild(content);

                    AddXmlLangAttribute(content, culture, doc);

                    // In the single-audience path, null or empty values are skipped, but
                    // whitespace-only text is still written. The audience path skips whitespace
                    // too.
                    var value = multilingualString[culture];
                    if (!String.IsNullOrEmpty(value))
                    {
                        content.AppendChild(doc.CreateTextNode(value));

                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                        identifier = Guid.Empty.ToString();
                    }
                }
            }
        }

        private XmlElement GetMultipleAudiencesDiv(MultilingualString multilingualString, string culture, XmlDocument doc)
        {
            var div = doc.CreateElement("xhtml", "div", NamespaceXhtml);
            var classAttr = doc.CreateAttribute("class");
            classAttr.Value = "multi-audience";
            div.Attributes.Append(classAttr);
            var count = 0;
            foreach (var audience in multilingualString.GetAudiences())
            {
                var value = multilingualString.GetString(culture, audience, false);
                // Audiences whose text is null or whitespace get no div. If every audience is
                // blank for this culture, the outer div stays empty and the caller discards it.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    ++count;

                    var span = doc.CreateElement("xhtml", "div", NamespaceXhtml);
                    classAttr = doc.CreateAttribute("class");
                    // The class carries the audience name verbatim. An audience "x" yields class
                    // "audience-x", so the name must be valid in a class token.
                    classAttr.Value = "audience-" + audience;
                    span.Attributes.Append(classAttr);
                    span.AppendChild(doc.CreateTextNode(value));
                    div.AppendChild(span);
                }
            }

            return div;
        }

        private void AddRepeatableXmlLangElement(
            XmlElement parent,
            string prefix,
            string elementName,
            MultilingualString multilingualString,
            XmlDocument doc,
            string labelType = null)
        {
            if (multilingualString == null)
            {
                return;
            }

            // This method mirrors the identified variant but adds no id. labelType, when given,
            // becomes a type attribute on every culture's element.
            if (multilingualString.HasMultipleAudiences)
            {
                foreach (var culture in multilingualString.KeysWithValuesInAnyAudience)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddXmlLangAttribute(element, culture, doc);
                    if (!String.IsNullOrEmpty(labelType))
                    {
                        var typeAttribute = doc.CreateAttribute("type");
                        typeAttribute.Value = labelType;
                        element.Attributes.Append(typeAttribute);
                    }

                    var multipleAudiencesDiv = this.GetMultipleAudiencesDiv(multilingualString, culture, doc);
                    int count = multipleAudiencesDiv.ChildNodes.Count;
                    element.AppendChild(multipleAudiencesDiv);

                    // The wrapper div is counted before it is appended, so an empty div means no
                    // element is emitted for that culture.
                    if (count > 0)
                    {
                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                    }
                }
            }
            else
            {
                foreach (var culture in multilingualString.KeysWithValues)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddXmlLangAttribute(element, culture, doc);
                    if (!String.IsNullOrEmpty(labelType))
                    {
                        var typeAttribute = doc.CreateAttribute("type");
                        typeAttribute.Value = labelType;
                        element.Attributes.Append(typeAttribute);
                    }

                    var value = multilingualString[culture];
                    if (!String.IsNullOrEmpty(value))
                    {
                        element.AppendChild(doc.CreateTextNode(value));

                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                    }
                }
            }
        }

        private XmlElement GetInternationalString(string prefix, string elementName, string culture, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            AddXmlLangAttribute(element, culture, doc);
            // An empty value still yields the element, carrying only xml:lang.
            if (!string.IsNullOrEmpty(elementValue))
            {
                var value = doc.CreateTextNode(elementValue);
                element.AppendChild(value);
            }

            return element;
        }

        internal XmlElement GetSimpleElement(string prefix, string elementName, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            // A null or empty value gives an empty element rather than none, so callers that need
            // omission must check first.
            if (!string.IsNullOrEmpty(elementValue))
            {
                var value = doc.CreateTextNode(elementValue);
                element.AppendChild(value);
            }

            return element;
        }

        internal XmlElement GetStructuredSimpleElement(string prefix, string elementName, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            if (!string.IsNullOrEmpty(elementValue))
            {
                // Unlike GetSimpleElement, the value here may become markup rather than escaped
                // text.
                var value = this.GetNodeForText(elementValue, doc);
                element.AppendChild(value);
            }

            return element;
        }

        private XmlNode GetNodeForText(string elementValue, XmlDocument doc)
        {
            // Text that looks like XML is parsed, and only its document element is kept, so
            // anything outside the root is dropped.
            if (elementValue.IsStringLikelyXml())
            {
                try
                {
                    var newDoc = new XmlDocument();
                    newDoc.LoadXml(elementValue);
                    XmlNode newNode = newDoc.DocumentElement;
                    // Nodes from another XmlDocument cannot be appended directly. ImportNode
                    // copies the deep tree into the target document first.
                    newNode = doc.ImportNode(newNode, true);
                    return newNode;
                }
                catch
                {
                    return doc.CreateTextNode(elementValue);
                }
            }

            return doc.CreateTextNode(elementValue);
        }

        private XmlElement GetDateType(string prefix, string elementName, DateTime date, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            // RoundtripKind keeps the DateTime Kind. UTC values end in "Z", local values carry
            // their offset, and unspecified values carry no zone at all.
            element.AppendChild(GetSimpleElement("r", "SimpleDate", XmlConvert.ToString(date, System.Xml.XmlDateTimeSerializationMode.RoundtripKind), doc));
            return element;
        }

        private XmlNode GetDataCollectionFrequencyType(string prefix, string elementName, DataCollectionFrequency date, XmlDocument doc)
        {
            var element = this.GetDateSpecificationType(prefix, elementName, date, doc);
            // The null check matters because an empty date specification yields no element. In
            // that case IntendedFrequency is dropped as well.
            if (element != null && !CodeValue.IsNullOrWhiteSpace(date.IntendedFrequency))
            {
                element.AppendChild(this.GetSimpleElement("d", "IntendedFrequency", date.IntendedFrequency.Value, doc));
            }

            return element;
        }

        /// <summary>
        /// This returns null when a single date is missing or has no value, or when a range has no
        /// start date. Callers must accept null, as the frequency wrapper does before appending.
        /// </summary>
        private XmlNode GetDateSpecificationType(string prefix, string elementName, DateSpecification date, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

            if (!date.IsRange)
            {
                if (date.Date == null)
                {
                    return null;
                }

                if (date.Date.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "SimpleDate", date.Date.StringValue, doc));
                }
                else
                {
                    return null;
                }
            }
            else
            {
                if (date.DateRange == null)
                {
                    return null;
                }

                if (date.DateRange.StartDate.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "StartDate", date.DateRange.StartDate.StringValue, doc));
                }
                else
                {
                    return null;
                }

                // A range may be open-ended. The end date is optional, but the start date is
                // required.
                if (date.DateRange.EndDate.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "EndDate", date.DateRange.EndDate.StringValue, doc));
                }
            }

            return element;
        }

        private XmlElement GetCitationType(DublinCore data, XmlDocument doc)
        {
            var citation = doc.CreateElement("r", "Citation", NsManager.LookupNamespace("r"));
            var elementDc = doc.CreateElement("dc", "DCElements", NsManager.LookupNamespace("dc"));

            MultilingualString title = new MultilingualString();
            // The citation Title is never omitted, and falls back to the literal "Unknown" in the
            // current language. The Dublin Core title below uses data.Title directly, so it can be
            // absent.
            if (data.Title.KeysWithValues.Count > 0)
            {
                title = data.Title;
            }
            else
            {
                title.Current = "Unknown";
            }

            AddRepeatableXmlLangElement(citation, "r", "Title", title, doc);
            AddRepeatableXmlLangElement(citation, "r", "SubTitle", data.SubTitle, doc);
            AddRepeatableXmlLangElement(citation, "r", "AlternateTitle", data.AlternateTitle, doc);
            // Only the first creator, publisher and contributor are written. With an empty list,
            // the null name makes AddRepeatableXmlLangElement write nothing.
            AddRepeatableXmlLangElement(citation, "r", "Creator", data.Creators.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(citation, "r", "Publisher", data.Publishers.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(citation, "r", "Contributor", data.Contributors.FirstOrDefault()?.Name, doc);
            if (data.Date.HasValue)
            {
                if (data.Date.HasValue)
                {
                    citation.AppendChild(GetDateType("r", "PublicationDate", data.Date.Value, doc));
                }
            }

            foreach (var identifier in data.Identifiers)
            {
                // An empty identifier string still produces an InternationalIdentifier element,
                // with no text.
                var identifierElement = this.GetSimpleElement("r", "InternationalIdentifier", identifier.Identifier, doc);
                var typeAttr = doc.CreateAttribute("type");
                // The type attribute is always present, and defaults to "Unknown" when no managing
                // agency code is set.
                typeAttr.Value = CodeValue.IsNullOrWhiteSpace(identifier.ManagingAgency) ? "Unknown" : identifier.ManagingAgency.Value;
                identifierElement.Attributes.Append(typeAttr);
                citation.AppendChild(identifierElement);
            }

            AddRepeatableXmlLangElement(citation, "r", "Copyright", data.Rights, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "title", data.Title, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "creator", data.Creators.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "subject", data.Subject, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "description", data.Description, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "publisher", data.Publishers.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "contributor", data.Contributors.FirstOrDefault()?.Name, doc);
            if (data.Date.HasValue)
            {
                if (data.Date.HasValue)
                {
                    var date = doc.CreateElement("dc2", "date", NsManager.LookupNamespace("dc2"));
                    var value = doc.CreateTextNode(XmlConvert.ToString(data.Date.Value, System.Xml.XmlDateTimeSerializationMode.RoundtripKind));
                    date.AppendChild(value);
                    elementDc.AppendChild(date);
                }
            }

            AddRepeatableXmlLangElement(elementDc, "dc2", "type", data.Type, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "format", data.Format, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "source", data.Source, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "relation", data.Relation, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "coverage", data.Coverage, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "rights", data.Rights, doc);
            // The DCElements block is appended last, after all citation children, and is written
            // even when every Dublin Core field is empty.
            citation.AppendChild(elementDc);
            return citation;
        }

        private XmlElement GetUserAttributePairReference(string key, IdentifierTriple id, XmlDocument doc)
        {
            return this.GetUserAttributePair(key, id.ToString(), doc);
        }

        private XmlElement GetUserAttributePair(string key, string value, XmlDocument doc)
        {
            // Both key and value are written as text nodes, so markup in either is escaped.
            var element = doc.CreateElement("r", "UserAttributePair", NamespaceReusable);
            var elementKey = doc.CreateElement("r", "AttributeKey", NamespaceReusable);
            var elementVal = doc.CreateElement("r", "AttributeValue", NamespaceReusable);
            elementKey.AppendChild(doc.CreateTextNode(key));
            elementVal.AppendChild(doc.CreateTextNode(value));
            element.AppendChild(elementKey);
            element.AppendChild(elementVal);
            return element;
        }
    }
}
