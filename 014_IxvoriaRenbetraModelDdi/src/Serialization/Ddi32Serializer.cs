using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Serilog;

using Newtonsoft.Json;

using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Serializer : Ddi32Base
    {
        public Ddi32Serializer()
            : base()
        {
            Set32Namespaces();
            // Concise bounded description is on by default for every new serializer.
            UseConciseBoundedDescription = true;
        }

        #region IVersionable fragment

        public virtual void SerializeFragments(string fileName, IVersionable item)
        {

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            // A fixed "\n" gives the same line endings on every platform.
            settings.NewLineChars = "\n";

            // The visitor collects the item and the items it reaches, so one call writes a
            // fragment containing the whole graph under a single top-level reference.
            ItemGathererVisitor visitor = new ItemGathererVisitor();
            item.Accept(visitor);


            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("ddi", "FragmentInstance", NamespaceInstance.NamespaceName);
                // Declaring the r prefix on the root makes nested reusable elements use the short
                // prefix and not repeat the namespace declaration.
                writer.WriteAttributeString("xmlns", "r", null, NamespaceReusable.NamespaceName);

                GetReferenceType(NamespaceInstance + "TopLevelReference", item).WriteTo(writer);

                foreach (var foundItem in visitor.FoundItems)
                {
                    // OtherMaterial items are left out of the 3.2 output only. In 3.3 they are
                    // written like every other gathered item.
                    if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                    {
                        if (foundItem.ItemType != DdiItemType.OtherMaterial)
                        {
                            foundItem.GetDdi32FragmentRepresentation(this).WriteTo(writer);
                        }
                    }
                    //Write the DDI 3.3 version.
                    else if (this as Ddi33Serializer != null)
                    {
                        Ddi33Serializer serializer33 = (Ddi33Serializer ) this;
                        foundItem.GetDdi33FragmentRepresentation(serializer33).WriteTo(writer);
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }


        public void SerializeFragment(string fileName, FragmentInstance fragment)
        {

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineChars = "\n";

            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("ddi", "FragmentInstance", NamespaceInstance.NamespaceName);
                writer.WriteAttributeString("xmlns", "r", null, NamespaceReusable.NamespaceName);

                foreach (var item in fragment.TopLevelItems)
                {
                    // Each listed top-level item gets a reference, while the items themselves come
                    // from fragment.Items. The two sets are written independently of each other.
                    GetReferenceType(NamespaceInstance + "TopLevelReference", item, null).WriteTo(writer);
                }

                foreach (var foundItem in fragment.Items)
                {
                    if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                    {
                        if (foundItem.ItemType != DdiItemType.OtherMaterial)
                        {
                            foundItem.GetDdi32FragmentRepresentation(this).WriteTo(writer);
                        }
                    }
                    //Write the DDI 3.3 version.
                    else if (this as Ddi33Serializer != null)
                    {
                        Ddi33Serializer serializer33 = (Ddi33Serializer)this;
                        foundItem.GetDdi33FragmentRepresentation(serializer33).WriteTo(writer);
                    }
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        public void SerializeFragment(string fileName, IEnumerable<RepositoryItem> items, IEnumerable<TypedIdTriple> topLevelItems)
        {
            // The file and stream overloads share these settings, so both produce the same
            // indentation and newlines.
            XmlWriterSettings settings = CreateFragmentXmlWriterSettings();

            using (XmlWriter writer = XmlWriter.Create(fileName, settings))
            {
                WriteFragment(writer, settings.NewLineChars, items, topLevelItems);
            }
        }

        public void SerializeFragment(
            Stream stream,
            IEnumerable<RepositoryItem> items,
            IEnumerable<TypedIdTriple> topLevelItems)
        {
            XmlWriterSettings settings = CreateFragmentXmlWriterSettings();
            // The caller owns the stream, so disposing the writer flushes it but leaves the stream
            // open for the caller to read or rewind.
            settings.CloseOutput = false;

            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                WriteFragment(writer, settings.NewLineChars, items, topLevelItems);
            }
        }

        private static XmlWriterSettings CreateFragmentXmlWriterSettings()
        {
            return new XmlWriterSettings()
            {
                Indent = true,
                NewLineChars = "\n"
            };
        }

        /// <summary>
        /// Top-level references are always written before the items, and null repository items are
        /// skipped. When SchemaVersion is neither DDI32 nor the serializer is a Ddi33Serializer, no
        /// items are written, only the root and its references.
        /// </summary>
        private void WriteFragment(
            XmlWriter writer,
            string newLineChars,
            IEnumerable<RepositoryItem> items,
            IEnumerable<TypedIdTriple> topLevelItems)
        {
            writer.WriteStartDocument();
            writer.WriteStartElement("ddi", "FragmentInstance", NamespaceInstance.NamespaceName);
            writer.WriteAttributeString("xmlns", "r", null, NamespaceReusable.NamespaceName);

            foreach (var item in topLevelItems)
            {
                GetReferenceType(NamespaceInstance + "TopLevelReference", item).WriteTo(writer);
                // WriteRaw emits the configured newline between top-level references, so the raw
                // items that follow start on a fresh line.
                writer.WriteRaw(newLineChars);
            }

            foreach (RepositoryItem item in items)
            {
                if (item is null)
                {
                    continue;
                }

                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    if (item.ItemFormat == RepositoryFormats.Ddi32)
                    {
                        // Items already stored as DDI 3.2 XML are written through unparsed, so
                        // their text reaches the output exactly as stored; nothing here checks
                        // that it is well-formed or that it uses the ddi and r prefixes declared
                        // on the root element.
                        writer.WriteRaw(item.Item + newLineChars);
                    }
                    else
                    {
                        // Items stored in any other format are parsed into a versionable and
                        // rebuilt as a DDI 3.2 element; itemCache is null, so each item is parsed
                        // without sharing state with the others.
                        var versionable = ItemFormatPool.Instance
                                                        .GetItem(
                                                            item.ItemType,
                                                            item.Item,
                                                            item.Notes,
                                                            itemCache: null,
                                                            format: item.ItemFormat
                                                        );
                        versionable.GetDdi32FragmentRepresentation(this)
                                   .WriteTo(writer);
                        // Raw writes bypass the writer's indentation, so the line break is
                        // appended by hand to keep each item on its own line.
                        writer.WriteRaw(newLineChars);
                    }
                }
                else if (this is Ddi33Serializer serializer33) //Write the DDI 3.3 version.
                {
                    // Stored DDI 3.3 XML is copied verbatim, and every other format is converted,
                    // the same way the 3.2 branch works.
                    if (item.ItemFormat == RepositoryFormats.Ddi33)
                    {
                        writer.WriteRaw(item.Item + newLineChars);
                    }
                    else
                    {
                        var versionable = ItemFormatPool.Instance
                                                        .GetItem(
                                                            item.ItemType,
                                                            item.Item,
                                                            item.Notes,
                                                            itemCache: null,
                                                            format: item.ItemFormat
                                                        );
                        versionable.GetDdi33FragmentRepresentation(serializer33)
                                   .WriteTo(writer);
                        writer.WriteRaw(newLineChars);
                    }
                }
            }

            writer.WriteEndElement();
            writer.WriteEndDocument();
        }

        public XElement SerializeAsFragment(IVersionable item)
        {
            ItemGathererVisitor visitor = new ItemGathererVisitor();
            item.Accept(visitor);

            XElement fragmentInstance = new XElement(NamespaceInstance + "FragmentInstance");
            // The in-memory form mirrors the file overloads, but it has no XML declaration, and
            // namespace prefixes are left to LINQ to XML.
            fragmentInstance.Add(GetReferenceType((XName)(NamespaceInstance + "TopLevelReference"), item));

            foreach (var foundItem in visitor.FoundItems)
            {
                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    if (foundItem.ItemType != DdiItemType.OtherMaterial)
                    {
                        XElement e = foundItem.GetDdi32FragmentRepresentation(this);
                        fragmentInstance.Add(e);
                    }
                }
                //Write the DDI 3.3 version.
                else if (this as Ddi33Serializer != null)
                {
                    Ddi33Serializer serializer33 = (Ddi33Serializer)this;
                    XElement e = foundItem.GetDdi33FragmentRepresentation(serializer33);
                    fragmentInstance.Add(e);
                }

            }

            return fragmentInstance;
        }

        public bool UseConciseBoundedDescription { get; set; }

        #endregion

        public XElement Serialize(ActionActivity item)
        {
            XElement activityRoot = new XElement(NamespaceDataCollection + "ComputationItem",
                GetIdentityElements(item));

            // The edit-check prompt has no native DDI element, so it is carried as JSON in a user
            // attribute and only when a value is set.
            if (item.EditCheckPrompt.HasValue)
            {
                var userAttribute = new UserAttribute();
                userAttribute.Key = ActionActivity.EditCheckPromptKey;
                userAttribute.Value = item.EditCheckPrompt.ToJson();
                activityRoot.Add(GetUserAttributeType(userAttribute));
            }
            // Out-parameter scope types are stored as a JSON user attribute and only when at least
            // one is present, so an empty list adds no element.
            if (item.OutParameterScopeTypes.Count > 0)
            {
                var userAttribute = new UserAttribute();
                userAttribute.Key = ActionActivity.OutParameterTypeScopeKey;
                userAttribute.Value = JsonConvert.SerializeObject(item.OutParameterScopeTypes);
                activityRoot.Add(GetUserAttributeType(userAttribute));
            }

            AddCustomFields(activityRoot, item);
            AddVersionDescription(activityRoot, item);


            activityRoot.Add(
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            activityRoot.Add(GetParameters(NamespaceReusable + "InParameter", item.InParameters, item));
            activityRoot.Add(GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

            activityRoot.Add(GetBindings(item.Bindings));

            foreach (var aid in item.ExternalAids)
            {
                // In 3.2, external aids use the OtherMaterial type. In 3.3 each aid is wrapped in
                // an ExternalAid element holding either a reference or the inline 3.3 form.
                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    activityRoot.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", aid, item));
                }
                else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    XElement aidRoot = new XElement(NamespaceDataCollection + "ExternalAid");
                    aidRoot.Add(this.GetReferenceOrInline(
                        aid,
                        x => GetReferenceType(this.NamespaceReusable + "OtherMaterialReference", x),
                        x => Serialize33(x)
                    ));

                    activityRoot.Add(aidRoot);
                }
            }

            if (item.OtherInterviewerInstruction is not null)
            {
                activityRoot.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
            }

            // The action source code is wrapped in a throwaway Condition only so it can reuse the
            // command-code writer.
            var sourceCode = new Condition();
            sourceCode.SourceCodeExpressions = item.ActionSourceCode;
            activityRoot.Add(GetCommandCode(NamespaceReusable + "CommandCode", sourceCode, item));

            return activityRoot;
        }

        public XElement Serialize(Archive item)
        {
            XElement archiveRoot = new XElement(NamespaceArchive + "Archive",
                GetIdentityElements(item));

            AddCustomFields(archiveRoot, item);
            AddVersionDescription(archiveRoot, item);


            archiveRoot.Add(item.Software.Select(x => GetSoftware(NamespaceReusable + "Software", x)));

            archiveRoot.Add(
                GetInternationalString(NamespaceArchive + "ArchiveModuleName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            archiveRoot.Add(item.ArchiveSpecifics.Select(x => GetHoldingInformation(NamespaceArchive + "ArchiveSpecific", x, item)));

            archiveRoot.Add(this.GetReferenceOrInline(
                item.OrganizationSchemes,
                x => GetReferenceType(NamespaceReusable + "OrganizationSchemeReference", x),
                x => Serialize(x)
            ));

            // The LifecycleInformation wrapper is added only when events exist, so an empty list
            // produces no element.
            if (item.LifecycleEvents.Count > 0)
            {
                XElement lifecycleInformation = new XElement(NamespaceReusable + "LifecycleInformation");
                foreach (var lifecycleEvent in item.LifecycleEvents)
                {
                    XElement le = GetLifecycleEvent(lifecycleEvent, item);
                    lifecycleInformation.Add(le);
                }

                archiveRoot.Add(lifecycleInformation);
            }

            // Archive-level OtherMaterial is written only for 3.2.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                archiveRoot.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
            }

            return archiveRoot;
        }

        /// <summary>
        /// Returns null for a null item, so XElement.Add silently skips a missing holding.
        /// </summary>
        private XElement GetHoldingInformation(XName name, HoldingInformation item, IVersionable parent)
        {
            if (item is null)
            {
                return null;
            }

            XElement holdingInformation = new XElement(name);
            holdingInformation.Add(GetReferenceType(NamespaceArchive + "ArchiveOrganizationReference", item.ArchiveOrganization));

            holdingInformation.Add(item.DefaultAccess.Select(x => GetAccess(NamespaceArchive + "DefaultAccess", x, parent)));
            holdingInformation.Add(GetFundingInformations(item.FundingInformations));
            holdingInformation.Add(GetReferenceTypes(NamespaceReusable + "QualityStatementReference", item.QualityStatements));
            holdingInformation.Add(GetCoverage(item.Coverage, parent));

            return holdingInformation;
        }

        private XElement GetAccess(XName name, Access item, IVersionable parent)
        {
            if (item is null)
            {
                return null;
            }

            // An Access element has no version of its own, so its identity is built from the
            // parent's agency and version.
            XElement access = new XElement(name,
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            // Custom fields and TypeOfAccess are written only in 3.3, before the name, which keeps
            // the element order the schema expects.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(access, item);
                access.Add(GetCodeValueType(NamespaceArchive + "TypeOfAccess", item.TypeOfAccess));
            }

            access.Add(
                GetInternationalString(NamespaceArchive + "AccessTypeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            access.Add(GetStructuredString(NamespaceArchive + "ConfidentialityStatement", item.ConfidentialityStatement));

            foreach (var accessPermission in item.AccessPermissions)
            {
                if (accessPermission is null)
                {
                    continue;
                }
                XElement ap = new XElement(NamespaceArchive + "AccessPermission");
                // Each part of a permission is optional. The isRequired attribute and each child
                // element appear only when a value is set, so a permission with none of them is an
                // empty AccessPermission element.
                if (accessPermission.IsRequired.HasValue)
                {
                    ap.Add(new XAttribute("isRequired", accessPermission.IsRequired.Value));
                }
                if (!string.IsNullOrWhiteSpace(accessPermission.FormNumber))
                {
                    ap.Add(new XElement(NamespaceArchive + "FormNumber", accessPermission.FormNumber));
                }
                if (accessPermission.Uri is not null)
                {
                    ap.Add(new XElement(NamespaceReusable + "URI", accessPermission.Uri));
                }
                if (accessPermission.Statement.HasValue)
                {
                    ap.Add(GetInternationalString(NamespaceArchive + "Statement", accessPermission.Statement));
                }
                access.Add(ap);
            }

            access.Add(GetStructuredString(NamespaceArchive + "Restrictions", item.Restrictions));
            access.Add(GetStructuredString(NamespaceArchive + "CitationRequirement", item.CitationRequirement));
            access.Add(GetStructuredString(NamespaceArchive + "DepositRequirement", item.DepositRequirement));
            access.Add(GetStructuredString(NamespaceArchive + "AccessConditions", item.AccessConditions));
            access.Add(GetStructuredString(NamespaceArchive + "Disclaimer", item.Disclaimer));
            access.Add(GetReferenceType(NamespaceArchive + "ContactOrganizationReference", item.ContactOrganization));

            return access;
        }

        public XElement Serialize(Category item)
        {
            XElement categoryRoot = new XElement(NamespaceLogical + "Category",
                GetIdentityElements(item));

            AddCustomFields(categoryRoot, item);
            AddVersionDescription(categoryRoot, item);

            // isMissing is always written, even when it is false.
            categoryRoot.Add(new XAttribute("isMissing", item.IsMissing));


            categoryRoot.Add(
                GetInternationalString(NamespaceLogical + "CategoryName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            categoryRoot.Add(GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));

            // Generation is emitted only when it has a description, commands or materials.
            // GenerationCommand is the only one of these null-checked, and the same checks are
            // repeated for each child.
            if ((item.GenerationCommand is not null && item.GenerationCommand.Count > 0)
               || item.GenerationDescription.HasValue || item.GenerationMaterials.Count > 0)
            {
                XElement generation = new XElement(NamespaceLogical + "Generation");

                if (item.GenerationDescription.HasValue)
                {
                    generation.Add(GetStructuredString(NamespaceReusable + "Description", item.GenerationDescription));
                }
                if (item.GenerationCommand is not null && item.GenerationCommand.Count > 0)
                {
                    generation.Add(GetCommands(item.GenerationCommand, item));
                }
                if (item.GenerationMaterials.Count > 0)
                {
                    generation.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.GenerationMaterials, item));
                }

                categoryRoot.Add(generation);
            }

            return categoryRoot;
        }

        public XElement Serialize(CategoryScheme item)
        {
            XElement categorySchemeRoot = new XElement(NamespaceLogical + "CategoryScheme",
               GetIdentityElements(item));

            AddCustomFields(categorySchemeRoot, item);
            AddVersionDescription(categorySchemeRoot, item);


            categorySchemeRoot.Add(
                GetInternationalString(NamespaceLogical + "CategorySchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            categorySchemeRoot.Add(this.GetReferenceOrInline(
                item.Categories,
                x => GetReferenceType(NamespaceReusable + "CategoryReference", x),
                x => Serialize(x)
            ));

            categorySchemeRoot.Add(this.GetReferenceOrInline(
                item.CategoryGroups,
                x => GetReferenceType(NamespaceLogical + "CategoryGroupReference", x),
                x => Serialize(x)
            ));

            return categorySchemeRoot;
        }

        public XElement Serialize(CodeList item)
        {
            XElement codeListRoot = new XElement(NamespaceLogical + "CodeList",
                GetIdentityElements(item));

            AddCustomFields(codeListRoot, item);
            AddVersionDescription(codeListRoot, item);


            codeListRoot.Add(
                GetInternationalString(NamespaceLogical + "CodeListName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            codeListRoot.Add(GetReferenceType(NamespaceReusable + "CategorySchemeReference", item.CategoryScheme));

            // Levels are written before codes, and both follow the CategorySchemeReference, which
            // matches the element order the schema expects.
            foreach (var level in item.Levels)
            {
                codeListRoot.Add(GetLevel(level, item));
            }

            foreach (var code in item.Codes)
            {
                codeListRoot.Add(GetLogicalCodeType(code, item));
            }

            return codeListRoot;
        }

        /// <summary>
        /// The group base builds the shared group header. The names of the member and child-group
        /// references are derived from listName, for example CodeList gives CodeListReference and
        /// CodeListGroupReference.
        /// </summary>
        public XElement Serialize(CodeListGroup item)
        {
            var listName = "CodeList";
            var groupRoot = this.SerializeGroupBase(item, NamespaceLogical, listName);

            groupRoot.Add(GetReferenceTypes(NamespaceReusable + listName + "Reference", item.Items));
            groupRoot.Add(GetReferenceTypes(NamespaceLogical + listName + "GroupReference", item.ChildGroups));

            return groupRoot;
        }

        public XElement Serialize(CodeListScheme item)
        {
            XElement codeListSchemeRoot = new XElement(NamespaceLogical + "CodeListScheme",
               GetIdentityElements(item));

            AddCustomFields(codeListSchemeRoot, item);
            AddVersionDescription(codeListSchemeRoot, item);

            codeListSchemeRoot.Add(
                GetInternationalString(NamespaceLogical + "CodeListSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            codeListSchemeRoot.Add(this.GetReferenceOrInline(
                item.CodeLists,
                x => GetReferenceType(NamespaceReusable + "CodeListReference", x),
                x => Serialize(x)
            ));

            codeListSchemeRoot.Add(this.GetReferenceOrInline(
                item.CodeListGroups,
                x => GetReferenceType(NamespaceLogical + "CodeListGroupReference", x),
                x => Serialize(x)
            ));

            return codeListSchemeRoot;
        }

        public XElement Serialize(Concept item)
        {
            XElement conceptRoot = new XElement(NamespaceConcept + "Concept",
                 GetIdentityElements(item));

            AddCustomFields(conceptRoot, item);
            AddVersionDescription(conceptRoot, item);

            // isCharacteristic is always written, even when it is false.
            conceptRoot.Add(new XAttribute("isCharacteristic", item.IsCharacteristic));

            conceptRoot.Add(
                GetInternationalString(NamespaceConcept + "ConceptName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label));

            // Synonyms are written as additional Label elements marked with a TypeOfLabel of
            // Synonym, placed between the main label and Description.
            foreach (MultilingualString synonym in item.Synonyms)
            {
                var label = GetStructuredString(NamespaceReusable + "Label", synonym);
                label.Add(GetCodeValueType(NamespaceReusable + "TypeOfLabel", "Synonym"));
                conceptRoot.Add(label);
            }

            conceptRoot.Add(
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            // Each similar concept needs its own SimilarConcept wrapper around its reference.
            foreach (var similarConcept in item.TypeOf)
            {
                XElement sim = new XElement(NamespaceConcept + "SimilarConcept",
                    GetReferenceType(NamespaceConcept + "SimilarConceptReference", similarConcept));
                conceptRoot.Add(sim);
            }

            conceptRoot.Add(GetReferenceTypes(NamespaceConcept + "SubclassOfReference", item.SubclassOf));

            return conceptRoot;
        }

        public XElement Serialize(ConceptualComponent item)
        {
            XElement conceptualComponentRoot = new XElement(NamespaceConcept + "ConceptualComponent",
                 GetIdentityElements(item));

            AddCustomFields(conceptualComponentRoot, item);
            AddVersionDescription(conceptualComponentRoot, item);


            conceptualComponentRoot.Add(
                GetInternationalString(NamespaceConcept + "ConceptualComponentModuleName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            conceptualComponentRoot.Add(GetCoverage(item.Coverage, item));

            // ConceptualComponent OtherMaterial is written only for 3.2, matching Archive.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                conceptualComponentRoot.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
            }

            conceptualComponentRoot.Add(this.GetReferenceOrInline(
                item.ConceptSchemes,
                x => GetReferenceType(NamespaceReusable + "ConceptSchemeReference", x),
                x => Serialize(x)
            ));

            conceptualComponentRoot.Add(this.GetReferenceOrInline(
                item.UniverseSchemes,
                x => GetReferenceType(NamespaceReusable + "UniverseSchemeReference", x),
                x => Serialize(x)
            ));

            conceptualComponentRoot.Add(this.GetReferenceOrInline(
                item.ConceptualVariableSchemes,
                x => GetReferenceType(NamespaceReusable + "ConceptualVariableSchemeReference", x),
                x => Serialize(x)
            ));

            return conceptualComponentRoot;
        }

        public virtual XElement Serialize(ConceptualVariable item)
        {
            XElement conceptualVariableRoot = new XElement(NamespaceConcept + "ConceptualVariable",
                GetIdentityElements(item));

            AddCustomFields(conceptualVariableRoot, item);

            // DDI 3.3 has no UniverseReference on a conceptual variable, so the universe is kept
            // as a URN in a user attribute. The 3.2 branch below writes it as a reference instead,
            // and 3.3 writes UnitTypeReference.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                if (item.Universe is not null)
                {
                    var userAttribute = new UserAttribute();
                    userAttribute.Key = "extension:Universe";
                    userAttribute.Value = GetItemUrn(item.Universe.CompositeId);
                    conceptualVariableRoot.Add(GetUserAttributeType(userAttribute));
                }
            }

            // The version description follows the user attribute here, while other types write it
            // right after the custom fields.
            AddVersionDescription(conceptualVariableRoot, item);

            conceptualVariableRoot.Add(
                GetInternationalString(NamespaceConcept + "ConceptualVariableName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            conceptualVariableRoot.Add(GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));

            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                conceptualVariableRoot.Add(GetReferenceType(NamespaceReusable + "UniverseReference", item.Universe));
            }
            else
            {
                conceptualVariableRoot.Add(GetReferenceType(NamespaceReusable + "UnitTypeReference", item.UnitType));
            }
            return conceptualVariableRoot;
        }

        public XElement Serialize(ConceptualVariableGroup item)
        {
            // listName gives ConceptualVariableReference and ConceptualVariableGroupReference.
            var listName = "ConceptualVariable";
            var groupRoot = this.SerializeGroupBase(item, NamespaceConcept, listName);

            groupRoot.Add(GetReferenceTypes(NamespaceReusable + listName + "Reference", item.Items));
            groupRoot.Add(GetReferenceTypes(NamespaceConcept + listName + "GroupReference", item.ChildGroups));

            return groupRoot;
        }
    }
}
