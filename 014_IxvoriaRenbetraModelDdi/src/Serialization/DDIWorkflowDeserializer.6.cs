using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Gets the cached instruction for the node's identifier and populates it only on first
        /// sight. A later node with the same identifier returns the object as already filled, and
        /// its XML is ignored.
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
            this.PopulateMultilingualString(node, "InstructionText", instruction.Instructions, true);

            // Set last so the cached object counts as populated only after every field has been
            // read. If a populate step throws, the item stays unpopulated and the next lookup will
            // try again.
            instruction.IsPopulated = true;
        }

        /// <summary>
        /// Lookup-or-create for a universe. A new one is stored in ItemCache before it has content,
        /// so references seen before the definition, and cycles, resolve to this one instance.
        /// Every Get*(IdentifierTriple) method below follows the same pattern.
        /// </summary>
        private Universe GetUniverse(IdentifierTriple triple)
        {
            Universe universe = null;
            if (this.ItemCache.TryGetItem<Universe>(triple, out universe))
            {
                return universe;
            }

            universe = new Universe() { CompositeId = triple, IsPopulated = false };
            // This placeholder must be cached before PopulateUniverse runs. A sub-universe that
            // refers back to its parent then gets this object instead of recursing forever.
            this.ItemCache[triple] = universe;
            return universe;
        }

        /// <summary>
        /// Uses the deserializer's shared notes collection in place of a caller-supplied one.
        /// </summary>
        private Universe GetUniverse(XmlNode node)
        {
            return this.GetUniverse(node, this.notes);
        }

        public Universe GetUniverse(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple versionInfo = this.GetVersionInfo(node);
            Universe universe = this.GetUniverse(versionInfo);
            if (universe.IsPopulated)
                return universe;

            this.PopulateUniverse(node, universe, itemNotes);
            return universe;
        }

        public void PopulateUniverse(XmlNode node, Universe universe, Collection<Note> itemNotes)
        {
            AddVersionInfo(universe, node);
            // isInclusive is set only when the attribute is present. Otherwise the universe keeps
            // whatever default it already had. XmlConvert.ToBoolean accepts only "true", "false",
            // "1" or "0" and throws FormatException on anything else.
            XmlAttribute isInclusiveAtt = node.Attributes["isInclusive"];
            if (isInclusiveAtt != null)
                universe.IsInclusive = XmlConvert.ToBoolean(isInclusiveAtt.Value);

            this.AddCustomFields(universe, itemNotes);

            this.PopulateMultilingualString(node, "UniverseName", universe.ItemName, false);
            this.PopulateMultilingualString(node, "Label", universe.Label, false);
            this.PopulateMultilingualString(node, "HumanReadable", universe.Description, false);
            // Inline sub-universes are fully parsed through GetUniverse(XmlNode), which uses the
            // shared notes and not itemNotes. Referenced sub-universes only get a placeholder
            // until their own definition is read.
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

        public UniverseScheme GetUniverseScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple versionInfo = this.GetVersionInfo(node);
            UniverseScheme universeScheme = this.GetUniverseScheme(versionInfo);
            if (universeScheme.IsPopulated)
                return universeScheme;

            this.PopulateUniverseScheme(node, universeScheme, itemNotes);
            return universeScheme;
        }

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

        private void PopulateConceptSchemes(XmlNode parent, Collection<ConceptScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "ConceptScheme", NamespaceConcept))
            {
                ConceptScheme scheme = this.GetConceptScheme(node);
                schemes.Add(scheme);
            }

            // As with universe schemes, references are read from two namespaces. The same cached
            // scheme instance can therefore appear more than once in schemes.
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
                // Inline concepts receive the caller's itemNotes for custom fields. Other inline
                // children in this file use the shared notes instead.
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
        /// Builds a map from UserID type to value for the node's direct r:UserID children. UserIDs
        /// without a type attribute are ignored. If a type repeats, the first value is kept, so
        /// &lt;UserID type="a"&gt;1&lt;/UserID&gt;&lt;UserID type="a"&gt;2&lt;/UserID&gt; yields
        /// a→"1".
        /// </summary>
        private Dictionary<string, string> GetUserIds(XmlNode node)
        {
            Dictionary<string, string> userIds = new Dictionary<string, string>();

            // "./r:UserID" only matches direct children. NsManager must map the "r" prefix, or
            // SelectNodes throws XPathException.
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

            Dictionary<string, MultilingualString> Labels = this.GetMultilingualStringsFromLabel(node);
            foreach (string key in Labels.Keys)
            {
                if (key.StartsWith("synonym"))
                {
                    // Any label key that starts with "synonym" is added to the synonyms, so a
                    // concept can carry several. A key of "label" or an empty key is copied into
                    // the single Label. Keys that match neither are dropped.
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

            // Each SimilarConcept needs a SimilarConceptReference child. Without one, a warning is
            // logged and the entry is skipped. With a reference but no Difference element, or a
            // Difference other than "rdfs:subClassOf" or "rdf:type", nothing is recorded either.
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
                            // GetConcept(triple) may return an empty placeholder if the target has
                            // not been read yet. The same cached object is filled in later when
                            // its own node is parsed.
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
        /// Only LogicalProduct elements in the group namespace are walked. Within each one, inline
        /// logical products and group-namespace Reference elements are collected.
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

        private void PopulateOrganizationSchemes(XmlNode parent, Collection<OrganizationScheme> schemes)
        {
            foreach (XmlNode node in this.GetNodes(parent, "OrganizationScheme", NamespaceArchive))
            {
                OrganizationScheme scheme = this.GetOrganizationScheme(node);
                schemes.Add(scheme);
            }

            // GetNodes is called here without a namespace argument. The matching rule for that
            // overload is whatever GetNodes defines for the default case.
            foreach (XmlNode node in this.GetNodes(parent, "OrganizationSchemeReference"))
            {
                IdentifierTriple triple = this.GetReferenceType(node);
                OrganizationScheme scheme = this.GetOrganizationScheme(triple);
                schemes.Add(scheme);
            }
        }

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

        public VariableScheme GetVariableScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            VariableScheme scheme = this.GetVariableScheme(triple);
            if (scheme.IsPopulated)
                return scheme;

            this.PopulateVariableScheme(node, scheme, itemNotes);
            return scheme;
        }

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
                // Inline variables are parsed with the shared notes field, not itemNotes. Notes
                // passed by the caller therefore do not reach these variables' custom fields or
                // SourceVariable links.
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
        /// Group contents are all references. Universes, the concept, member variables and child
        /// groups resolve to cached placeholders and are not parsed inline here.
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

            // Only the first ConceptReference child is used, because the indexer returns the first
            // match. A group has at most one concept.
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
                Question question = this.GetQuestion(triple);
                variable.SourceQuestions.Add(question);
            }

            XmlNode resUnit = node["ResponseUnit", NamespaceLogical];
            if (resUnit != null) variable.ResponseUnit = resUnit.InnerText;

            XmlNode anaUnit = node["AnalysisUnit", NamespaceReusable];
            if (anaUnit != null) variable.AnalysisUnit = anaUnit.InnerText;

            // The representation kinds are checked in the order code, date-time, numeric, text,
            // and only the first one present is read. A variable therefore gets at most one of the
            // four domains.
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
                    // An aggregationMethod value that Enum.TryParse cannot match is silently
                    // ignored, and AggregationMethod keeps its previous value.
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
                    // The Stock initial value is overwritten by TryParse in every case. Additivity
                    // is assigned only when parsing succeeds, so an unknown value leaves it
                    // unchanged.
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

                    // isWeight is read from the Variable node itself, not from the representation.
                    // It is applied only when the representation is numeric, because that is the
                    // only case where NumericRepresentation was just assigned.
                    XmlAttribute isWeightAtt = node.Attributes["isWeight"];
                    if (isWeightAtt != null)
                    {
                        variable.NumericRepresentation.IsWeight = XmlConvert.ToBoolean(isWeightAtt.InnerText);
                    }
                }
                else if (representation["TextRepresentation", NamespaceLogical] != null)
                    variable.TextRepresentation = this.GetTextDomain(representation["TextRepresentation", NamespaceLogical]);
            }

            // SourceVariable links come from notes whose ObjectId equals this variable's
            // identifier. Each note value is parsed as an IRDI into a triple that resolves through
            // the cache, so the target variable may still be an empty placeholder at this point.
            foreach (Note note in itemNotes)
            {
                if (note.ObjectId != null && note.ObjectId.Equals(variable.CompositeId))
                {
                    if (note.Predicate == "renbetra:SourceVariable")
                    {
                        IdentifierTriple targetTriple = this.ParseIrdi(note.Value);
                        Variable targetVariable = this.GetVariable(targetTriple);
                        variable.SourceVariables.Add(targetVariable);
                    }
                }
            }

            variable.IsPopulated = true;
        }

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
            XmlNode agencyNode = node["DDIMaintenanceAgencyID", NamespaceArchive];
            if (agencyNode != null)
            {
                org.OrganizationId = agencyNode.InnerText;
                // registryID is read only when the agency element has attributes. OrganizationId
                // is set from its text either way.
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
            // If there are several Image elements, the last one yielding a non-null Uri is kept.
            // Images whose Uri is null do not clear an earlier value.
            foreach (XmlNode childNode in this.GetNodes(node, "Image"))
            {
                Uri uri = this.GetUri(childNode);
                if (uri != null)
                    org.OrganizationImageUri = uri;
            }

            org.IsPopulated = true;
        }

        /// <summary>
        /// Relationships are not identifiable items, so a new instance is built on every call and
        /// never cached. Only the referenced organization goes through the cache.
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
        /// Locations are likewise not cached. Each Location node produces a separate object.
        /// </summary>
        private Location GetLocation(XmlNode node)
        {
            Location location = new Location();
            this.PopulateLocation(node, location);

            return location;
        }
    }
}
