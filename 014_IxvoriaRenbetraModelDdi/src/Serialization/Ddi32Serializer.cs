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
using System.Globalization;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model;
using System.ComponentModel;
using System.Dynamic;
using System.Linq.Expressions;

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

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Serialize a model object to DDI 3.2.
    /// </summary>
    public partial class Ddi32Serializer : Ddi32Base
    {

        /// <summary>
        /// Serializes a Conceptual Variable Scheme.
        /// </summary>
        /// <param name="item">A Conceptual Variable Scheme.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(
            ConceptualVariableScheme item
        )
        {

            // Start element.

            var scheme = new XElement(
                NamespaceConcept + "ConceptualVariableScheme",
                GetIdentityElements(item));

            // Custom fields and the version description go right after the identity elements and
            // before the name, label and description.
            AddCustomFields(scheme, item);
            AddVersionDescription(scheme, item);

            // Add other fields.

            scheme.Add(
                GetInternationalString(NamespaceConcept + "ConceptualVariableSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            // Variables are written before groups; each list is either all references or all
            // inline, depending on the serializer mode.
            scheme.Add(
                GetReferenceOrInline(
                    item.ConceptualVariables,
                    (x) => GetReferenceType(NamespaceReusable + "ConceptualVariableReference", x, null),
                    (x) => Serialize(x)
                )
            );

            scheme.Add(
                GetReferenceOrInline(
                    item.ConceptualVariableGroups,
                    (x) => GetReferenceType(NamespaceConcept + "ConceptualVariableGroupReference", x, null),
                    (x) => Serialize(x)
                )
            );

            return scheme;
        }


        /// <summary>
        /// Serializes a Control Construct Scheme.
        /// </summary>
        /// <param name="item">A Control Construct Scheme.</param>
        /// <returns>An XML element.</returns>
        public virtual XElement Serialize(
            ControlConstructScheme item
        )
        {

            // Start element.

            XElement scheme = new XElement(
                NamespaceDataCollection + "ControlConstructScheme",
                GetIdentityElements(item));

            AddCustomFields(scheme, item);
            AddVersionDescription(scheme, item);

            // Add other fields.

            scheme.Add(
                GetInternationalString(NamespaceDataCollection + "ControlConstructSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            foreach (var child in item.ControlConstructs)
            {
                // In concise bounded description mode every control construct becomes a reference
                // regardless of its item type, so the type dispatch below is never reached.
                if (UseConciseBoundedDescription)
                {
                    scheme.Add(GetReferenceType(NamespaceDataCollection + "ControlConstructReference", child, null));
                    continue;
                }

                // Dispatch is by ItemType, not by runtime type, so the cast must match the
                // concrete class registered for that ItemType or an InvalidCastException is
                // thrown. Item types not listed here are silently omitted from the scheme.
                if (child.ItemType == DdiItemType.ComputationItem)
                {
                    scheme.Add(Serialize((ActionActivity)child));
                }
                else if (child.ItemType == DdiItemType.IfThenElse)
                {
                    scheme.Add(Serialize((CustomIfElseActivity)child));
                }
                else if (child.ItemType == DdiItemType.Loop)
                {
                    scheme.Add(Serialize((CustomLoopActivity)child));
                }
                else if (child.ItemType == DdiItemType.QuestionConstruct)
                {
                    scheme.Add(Serialize((QuestionActivity)child));
                }
                else if (child.ItemType == DdiItemType.RepeatUntil)
                {
                    scheme.Add(Serialize((CustomUntilActivity)child));
                }
                else if (child.ItemType == DdiItemType.RepeatWhile)
                {
                    scheme.Add(Serialize((CustomWhileActivity)child));
                }
                else if (child.ItemType == DdiItemType.Sequence)
                {
                    scheme.Add(Serialize((CustomSequenceActivity)child));
                }
                else if (child.ItemType == DdiItemType.StatementItem)
                {
                    scheme.Add(Serialize((StatementActivity)child));
                }
            }

            // Groups are always written after all individual control constructs.
            scheme.Add(
                GetReferenceOrInline(
                    item.ControlConstructGroups,
                    (x) => GetReferenceType(NamespaceDataCollection + "ControlConstructGroupReference", x, null),
                    (x) => Serialize(x)
                )
            );

            return scheme;
        }


        /// <summary>
        /// Serializes a Data Relationship.
        /// </summary>
        /// <param name="item">A Data Relationship.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(
            DataRelationship item
        )
        {
            // Start element.

            var element = new XElement(
                NamespaceLogical + "DataRelationship",
                GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            // Logical records precede record relationships; both receive the relationship as
            // context.
            element.Add(
                    GetInternationalString(NamespaceLogical + "DataRelationshipName", item.ItemName),
                    GetStructuredString(NamespaceReusable + "Label", item.Label),
                    GetStructuredString(NamespaceReusable + "Description", item.Description),
                    GetLogicalRecords(item.LogicalRecords, item),
                    GetRecordRelationships(item.RecordRelationships, item));
            return element;
        }


        /// <summary>
        /// Serializes a DDI Instance.
        /// </summary>
        /// <param name="item">A DDI Instance.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(DdiInstance item)
        {
            // Start element.

            var ddiInstanceElement = new XElement(
                NamespaceInstance + "DDIInstance",
                GetIdentityElements(item));

            AddCustomFields(ddiInstanceElement, item);
            AddVersionDescription(ddiInstanceElement, item);

            // Citation, Groups, StudyUnits
            ddiInstanceElement.Add(
                GetCitationType(item.DublinCoreMetadata),
                GetReferenceOrInline(
                    item.Groups,
                    (x) => GetReferenceType(NamespaceReusable + "GroupReference", x, null),
                    (x) => Serialize(x, null)),
                GetReferenceOrInline(
                    item.ResourcePackages,
                    (x) => GetReferenceType(NamespaceReusable + "ResourcePackageReference", x, null),
                    (x) => Serialize(x)),
                GetReferenceOrInline(
                    item.StudyUnits,
                    (x) => GetReferenceType(NamespaceReusable + "StudyUnitReference", x, null),
                    (x) => Serialize(x))
            );

            // Drop OtherMaterial in DDI 3.3.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                ddiInstanceElement.Add(
                    GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item)
                );
            }

            return ddiInstanceElement;
        }


        /// <summary>
        /// Serializes generation instructions.
        /// </summary>
        /// <param name="item">Generation instructions.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(GenerationInstructionCoding item)
        {
            // Start element.

            XElement element = new XElement(
                NamespaceDataCollection + "GenerationInstruction",
                GetIdentityElements(item));

            // Add extensions for ItemName and Label.
            // (These are used by the DataTable model)

            if (item.ItemName.IsEmpty == false)
            {
                // ItemName and Label have no native slot on GenerationInstruction, so they are
                // stored as JSON in user attributes; they are written before custom fields and the
                // version description, matching where other identity-adjacent attributes appear.
                UserAttribute itemNameAttribute = new UserAttribute();
                itemNameAttribute.Key = "extension:ItemName";
                itemNameAttribute.Value = item.ItemName.ToJson();
                element.Add(GetUserAttributeType(itemNameAttribute));
            }

            if (item.Label.IsEmpty == false)
            {
                UserAttribute labelAttribute = new UserAttribute();
                labelAttribute.Key = "extension:Label";
                labelAttribute.Value = item.Label.ToJson();
                element.Add(GetUserAttributeType(labelAttribute));
            }

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            // Element order follows the target schema: DDI 3.2 writes SourceQuestion then
            // SourceVariable, while later revisions write InputQuestionReference, then (DDI 3.3
            // only) InputMeasurementReference, then InputVariableReference. InputMeasurements are
            // dropped for any version other than DDI 3.3.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(
                    GetReferenceTypes(NamespaceDataCollection + "SourceQuestion", item.SourceQuestions),
                    GetReferenceTypes(NamespaceDataCollection + "SourceVariable", item.SourceVariables));
            }
            else
            {
                element.Add(GetReferenceTypes(NamespaceDataCollection + "InputQuestionReference", item.SourceQuestions));

                if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    element.Add(GetReferenceTypes(NamespaceDataCollection + "InputMeasurementReference", item.InputMeasurements));
                }

                element.Add(GetReferenceTypes(NamespaceDataCollection + "InputVariableReference", item.SourceVariables));
            }
            
            foreach (var otherMaterial in item.ExternalInformation)
            {
                // In DDI 3.2 the other material is written inline as ExternalInformation. In DDI
                // 3.3 it is wrapped in an ExternalInformation element holding either a reference
                // or the 3.3 inline form. Any other schema version writes nothing for these items.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    element.Add(
                        GetOtherMaterialType(NamespaceDataCollection + "ExternalInformation", otherMaterial, item));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    var otherMaterialElement = new XElement(NamespaceDataCollection + "ExternalInformation");

                    otherMaterialElement.Add(
                        GetReferenceOrInline(
                            otherMaterial,
                            (x) => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x, null),
                            (x) => Serialize33(x)
                        )
                    );

                    element.Add(otherMaterialElement);
                }
            }

            element.Add(
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            // The command list is wrapped in a Condition only so it can go through the shared
            // command code writer.
            var commandCode = new Condition();
            commandCode.SourceCodeExpressions = item.Command;
            element.Add(GetCommandCode(NamespaceReusable + "CommandCode", commandCode, item));

            // Aggregation is written only when present and marked as having a value; otherwise the
            // element is omitted entirely.
            if (item.Aggregation != null && item.Aggregation.HasValue)
            {
                element.Add(
                    new XElement(NamespaceDataCollection + "Aggregation",
                        GetCodeValueType(NamespaceReusable + "AggregationMethod", item.Aggregation.Method, false),
                        GetAggregationVariables(item.Aggregation.VariableSet, item)
                    )
                );
            }

            return element;
        }


        /// <summary>
        /// Serializes general instructions.
        /// </summary>
        /// <param name="item">General instructions.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(GeneralInstructionCoding item)
        {
            // Start element.

            XElement element = new XElement(
                NamespaceDataCollection + "GeneralInstruction",
                GetIdentityElements(item));

            // Add extensions for ItemName and Label.
            // (These are used by the DataTable model)

            if (item.ItemName.IsEmpty == false)
            {
                // Same JSON user-attribute extensions as for generation instructions, so ItemName
                // and Label survive a round trip.
                UserAttribute itemNameAttribute = new UserAttribute();
                itemNameAttribute.Key = "extension:ItemName";
                itemNameAttribute.Value = item.ItemName.ToJson();
                element.Add(GetUserAttributeType(itemNameAttribute));
            }

            if (item.Label.IsEmpty == false)
            {
                UserAttribute labelAttribute = new UserAttribute();
                labelAttribute.Key = "extension:Label";
                labelAttribute.Value = item.Label.ToJson();
                element.Add(GetUserAttributeType(labelAttribute));
            }

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            element.Add(
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            var commandCode = new Condition();
            commandCode.SourceCodeExpressions = item.Command;
            element.Add(GetCommandCode(NamespaceReusable + "CommandCode", commandCode, item));
            return element;
        }


        /// <summary>
        /// Serialize an If/Then/Else construct.
        /// </summary>
        /// <param name="item">An If/Then/Else construct.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(CustomIfElseActivity item)
        {
            var ifThenElseItemElement =
                new XElement(NamespaceDataCollection + "IfThenElse",
                    GetIdentityElements(item));

            AddCustomFields(ifThenElseItemElement, item);
            AddVersionDescription(ifThenElseItemElement, item);

            ifThenElseItemElement.Add(
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            ifThenElseItemElement.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
                GetBindings(item.Bindings)
            );

            // External Aids
            foreach (OtherMaterial otherMaterial in item.ExternalAids)
            {
                // DDI 3.2 writes each external aid inline; DDI 3.3 wraps a reference or 3.3 inline
                // form in ExternalAid. Other versions emit no external aids.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    ifThenElseItemElement.Add(
                        GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", otherMaterial, item));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    var otherMaterialElement = new XElement(NamespaceDataCollection + "ExternalAid");

                    otherMaterialElement.Add(
                        GetReferenceOrInline(
                            otherMaterial,
                            (x) => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x, null),
                            (x) => Serialize33(x)
                        )
                    );

                    ifThenElseItemElement.Add(otherMaterialElement);
                }
            }

            // Other Interviewer Instruction
            if (item.OtherInterviewerInstruction != null)
            {
                ifThenElseItemElement.Add(GetReferenceType(
                    NamespaceDataCollection + "InterviewerInstructionReference",
                    item.OtherInterviewerInstruction, null));
            }

            for (int i = 0; i < item.Branches.Count; i++)
            {
                // The first branch writes its IfCondition and ThenConstructReference straight onto
                // the IfThenElse element; every later branch gets its own ElseIf wrapper. A null
                // branch is skipped, so if branch 0 is null the next branch still goes into an
                // ElseIf and the IfThenElse has no direct IfCondition.
                var currentElement = ifThenElseItemElement;
                var branch = item.Branches[i];

                if (branch != null)
                {
                    // Index, not position among non-null branches, decides the wrapper, so
                    // reordering Branches changes which condition becomes the primary If.
                    if (i > 0)
                    {
                        currentElement = new XElement(
                            NamespaceDataCollection + "ElseIf");

                        ifThenElseItemElement.Add(currentElement);
                    }

                    currentElement.Add(
                        GetCommandCode(
                            NamespaceDataCollection + "IfCondition", 
                            branch.Condition,
                            item)
                    );

                    // A branch with no child sequence still emits its IfCondition; only the Then
                    // reference is left out.
                    var sequence = branch.ChildSequence;
                    if (sequence != null)
                    {
                        currentElement.Add(
                            GetReferenceType(
                                NamespaceDataCollection + "ThenConstructReference", 
                                sequence, null));
                    }
                }
            }

            return ifThenElseItemElement;

        }


        /// <summary>
        /// Serializes an Instruction Group.
        /// </summary>
        /// <param name="item">An Instruction Group.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(InstructionGroup item)
        {
            var childElementName = "Instruction";
            // The group base writes the shared group fields; child items and child groups are
            // always references, even outside concise mode.
            var se = SerializeGroupBase (item, NamespaceDataCollection, childElementName);
            se.Add(
                GetReferenceTypes(NamespaceDataCollection + childElementName + "Reference", item.Items),
                GetReferenceTypes(NamespaceDataCollection + childElementName + "GroupReference", item.ChildGroups)
            );
            return se;
        }


        /// <summary>
        /// Serializes an Instrument.
        /// </summary>
        /// <param name="item">An Instrument.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(Instrument item)
        {
            var instrumentElement =
                new XElement(NamespaceDataCollection + "Instrument", GetIdentityElements(item));

            AddCustomFields(instrumentElement, item);
            AddVersionDescription(instrumentElement, item);

            instrumentElement.Add(
                GetInternationalString(NamespaceDataCollection + "InstrumentName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetCodeValueType(NamespaceDataCollection+ "TypeOfInstrument", item.Type, false));

            // External Instrument Locations
            foreach (Uri externalInstrument in item.ExternalInstrumentLocations)
            {
                // Each location is written as its URI string, one element per location, in list
                // order.
                instrumentElement.Add(
                    new XElement(NamespaceDataCollection + "ExternalInstrumentLocation", externalInstrument));
            }

            // The instrument points to its top-level sequence by reference only.
            instrumentElement.Add(GetReferenceType(NamespaceDataCollection + "ControlConstructReference", item.Sequence, null));

            return instrumentElement;
        }

        /// <summary>
        /// Serializes an Instrument Group.
        /// </summary>
        /// <param name="item">An Instrument Group.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(InstrumentGroup item)
        {
            var childElementName = "Instrument";
            // Same shape as the instruction group: the base fields, then references to instruments
            // and subgroups.
            var se = SerializeGroupBase (item, NamespaceDataCollection, childElementName);
            se.Add(
                GetReferenceTypes(NamespaceDataCollection + childElementName + "Reference", item.Items),
                GetReferenceTypes(NamespaceDataCollection + childElementName + "GroupReference", item.ChildGroups)
            );
            return se;
        }

        /// <summary>
        /// Serializes an Instrument Scheme.
        /// </summary>
        /// <param name="item">An Instrument Scheme.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(InstrumentScheme item)
        {
            // Start element.

            var scheme = new XElement(
                NamespaceDataCollection + "InstrumentScheme",
                GetIdentityElements(item));

            AddCustomFields(scheme, item);
            AddVersionDescription(scheme, item);

            // Add other fields.

            scheme.Add(
                GetInternationalString(NamespaceDataCollection + "InstrumentSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetReferenceOrInline(
                    item.Instruments,
                    (x) => GetReferenceType(NamespaceDataCollection + "InstrumentReference", x, null),
                    (x) => Serialize(x)),
                GetReferenceOrInline(
                    item.InstrumentGroups,
                    (x) => GetReferenceType(NamespaceDataCollection + "InstrumentGroupReference", x, null),
                    (x) => Serialize(x))
            );

            return scheme;
        }


        /// <summary>
        /// Serializes an Interviewer Instruction.
        /// </summary>
        /// <param name="item">An Interviewer Instruction.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(InterviewerInstruction item)
        {

            // Start element.

            XElement element = new XElement(
                NamespaceDataCollection + "Instruction",
                GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            element.Add(
                GetInternationalString(NamespaceDataCollection + "InstructionName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetDynamicText(NamespaceDataCollection + "InstructionText", item.Instructions)
            );

            return element;
        }


        /// <summary>
        /// Serializes an Interviewer Instruction Scheme.
        /// </summary>
        /// <param name="item">An Interviewer Instruction Scheme.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(InterviewerInstructionScheme item)
        {

            // Start element.

            XElement element = new XElement(
                NamespaceDataCollection + "InterviewerInstructionScheme",
                GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            // Instructions are written before instruction groups, as references or inline
            // depending on mode.
            element.Add(
                GetInternationalString(NamespaceDataCollection + "InterviewerInstructionSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetReferenceOrInline(
                    item.InterviewerInstructions,
                    (x) => GetReferenceType(NamespaceDataCollection + "InstructionReference", x, null),
                    (x) => Serialize(x)),
                GetReferenceOrInline(
                    item.InstructionGroups,
                    (x) => GetReferenceType(NamespaceDataCollection + "InstructionGroupReference", x, null),
                    (x) => Serialize(x))
            );

            return element;
        }


        /// <summary>
        /// Serializes a Custom Loop construct.
        /// </summary>
        /// <param name="item">A Custom Loop construct.</param>
        /// <returns>An XML element.</returns>
        public XElement Serialize(CustomLoopActivity item)
        {

            // Start element.

            XElement element = new XElement(
                NamespaceDataCollection + "Loop",
                GetIdentityElements(item));

            // Loop settings without a schema equivalent are written as user attributes, each only
            // when set. They must come first, before custom fields and the version description.
            if (item.IterationCountType.HasValue) element.Add(
                GetUserAttributeType(new UserAttribute
                {
                    Key = CustomLoopActivity.IterationCountTypeKey,
                    Value = item.IterationCountType.Value.ToString()
                })
            );

            // HasValue is already checked, so the -1 fallback is never written.
            if (item.FixedIterationCount.HasValue) element.Add(
                GetUserAttributeType(new UserAttribute
                {
                    Key = CustomLoopActivity.FixedIterationCountKey,
                    Value = (item.FixedIterationCount ?? -1).ToString()
                })
            );

            if (item.MaximumIterationsAllowed.HasValue) element.Add(
                GetUserAttributeType(new UserAttribute
                {
                    Key = CustomLoopActivity.MaximumIterationsAllowedKey,
                    Value = (item.MaximumIterationsAllowed ?? -1).ToString()
                })
            );

            if (item.RosterMemberLabel.IsEmpty == false) element.Add(
                GetUserAttributeType(new UserAttribute
                {
                    Key = CustomLoopActivity.RosterMemberLabelKey,
                    Value = item.RosterMemberLabel.ToJson()
                })
            );

            if (item.RosterDisplayStyle.HasValue) element.Add(
                GetUserAttributeType(new UserAttribute
                {
                    Key = CustomLoopActivity.RosterDisplayStyleKey,
                    Value = item.RosterDisplayStyle.Value.ToString()
                })
            );

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            element.Add(
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            element.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
                GetBindings(item.Bindings)
            );

            // External Aids
            foreach (OtherMaterial externalAid in item.ExternalAids)
            {
                // External aids follow the same version split as on IfThenElse.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    element.Add(
                        GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", externalAid, item));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    var otherMaterialElement = new XElement(NamespaceDataCollection + "ExternalAid");

                    otherMaterialElement.Add(
                        GetReferenceOrInline(
                            externalAid,
                            (x) => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x, null),
                            (x) => Serialize33(x)
                        )
                    );

                    element.Add(otherMaterialElement);
                }
            }

            // Other Interviewer Instruction
            if (item.OtherInterviewerInstruction != null)
            {
                element.Add(GetReferenceType(
                    NamespaceDataCollection + "InterviewerInstructionReference",
                    item.OtherInterviewerInstruction, null));
            }

            // Beginning of Processing
            element.Add(GetCommandCode(
                NamespaceDataCollection + "InitialValue", 
                item.InitialValue,
                item));

            // Before Each Repetition
            element.Add(
                GetCommandCode(
                    NamespaceDataCollection + "LoopWhile",
                    item.Condition,
                    item));

            // After Each Repetition
            element.Add(
                GetCommandCode(
                    NamespaceDataCollection + "StepValue",
                    item.StepValue,
                    item));

            // The loop body is a single reference to its child sequence, never an inline
            // construct.
            element.Add(GetReferenceType(
                    NamespaceDataCollection + "ControlConstructReference", 
                    item.ChildSequence, null));

            return element;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    /// <summary>
    /// Shared body for the group types; the element names are built from the prefix, so "Question"
    /// gives QuestionGroup, TypeOfQuestionGroup and QuestionGroupName in the given namespace.
    /// </summary>
    protected XElement SerializeGroupBase(IVersionableGroup item, XNamespace xname, string groupNamePrefix)
    {
      XElement rtn = new XElement(xname + groupNamePrefix + "Group", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(item.TypeOfGroup is null ? null : GetCodeValueType(xname + "TypeOf" + groupNamePrefix + "Group", item.TypeOfGroup));
      rtn.Add(
        GetInternationalString(xname + groupNamePrefix + "GroupName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );

      // The cast assumes an item reporting CategoryGroup really is a CategoryGroup; otherwise the
      // cast yields null.
      if (item.ItemType == DdiItemType.CategoryGroup)
      {
        rtn.Add(GetReferenceType(NamespaceLogical + "DefiningCategoryReference", (item as CategoryGroup).DefiningCategory));
      }

      // Universe and concept groups use the grouping reference names from the concept namespace
      // instead of the reusable ones.
      if (item.ItemType == DdiItemType.UniverseGroup || item.ItemType == DdiItemType.ConceptGroup)
      {
        rtn.Add(GetReferenceTypes(NamespaceConcept + "GroupingUniverseReference", item.Universes));
        rtn.Add(GetReferenceType(NamespaceConcept + "GroupingConceptReference", item.Concept));
      }
      else
      {
        rtn.Add(GetReferenceTypes(NamespaceReusable + "UniverseReference", item.Universes));
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));
      }

      rtn.Add(GetCodeValueTypes(NamespaceReusable + "Subject", item.Subjects, true));
      rtn.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords, true));

      return rtn;
    }

    /// <summary>
    /// Child references follow the base content in this order: items, grids, blocks, then child
    /// groups.
    /// </summary>
    public XElement Serialize(QuestionGroup item)
    {
      string groupNamePrefix = "Question";
      XElement rtn = SerializeGroupBase(item, NamespaceDataCollection, groupNamePrefix);

      
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "ItemReference", item.Items));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "GridReference", item.QuestionGrids));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "BlockReference", item.QuestionBlocks));
      rtn.Add(GetReferenceTypes(NamespaceDataCollection + groupNamePrefix + "GroupReference", item.ChildGroups));
      
      return rtn;
    }
  }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Serializer : Ddi32Base
    {
        /// <summary>
        /// The order of the Add calls fixes the child element order in the output, so new children
        /// must be inserted at the position they occupy in the schema sequence.
        /// </summary>
        public XElement Serialize(LogicalProduct item)
        {
            var itemElement = new XElement(
                NamespaceLogical + "LogicalProduct",
                GetIdentityElements(item));

            // Code list links are stored as a JSON array of URNs in a user attribute, and only
            // when the list is non-empty, so an empty list produces no attribute.
            if (item.CodeLists.Count != 0)
            {
                var urnsCodeLists = new UserAttribute
                {
                    Key = (CodeValue)"extension:CodeListReferences",
                    Value = (CodeValue)Newtonsoft.Json.JsonConvert.SerializeObject(item.CodeLists.ToUrns())
                };
                itemElement.Add(GetUserAttributeType(urnsCodeLists));
            }

            AddCustomFields(itemElement, item);
            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceLogical + "LogicalProductName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            itemElement.Add(GetCoverage(item.Coverage, item));

            itemElement.Add(GetReferenceOrInline(item.DataRelationships,
                x => GetReferenceType(NamespaceReusable + "DataRelationshipReference", x),
                x => Serialize(x)));

            // Other materials are written only for DDI32; under any other schema version they are
            // omitted from the logical product.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                itemElement.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
            }

            itemElement.Add(GetReferenceOrInline(item.CategorySchemes,
                x => GetReferenceType(NamespaceReusable + "CategorySchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.CodeListSchemes,
                x => GetReferenceType(NamespaceReusable + "CodeListSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.ManagedRepresentationSchemes,
                x => GetReferenceType(NamespaceReusable + "ManagedRepresentationSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.RepresentedVariableSchemes,
                x => GetReferenceType(NamespaceReusable + "RepresentedVariableSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.VariableSchemes,
                x => GetReferenceType(NamespaceReusable + "VariableSchemeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.NCubeSchemes,
                x => GetReferenceType(NamespaceReusable + "NCubeSchemeReference", x),
                x => Serialize(x)));

            return itemElement;
        }

        public XElement Serialize(DataCollectionMethodology item)
        {
            var element = new XElement(
                NamespaceDataCollection + "Methodology",
                GetIdentityElements(item));

            // Under DDI32, name, label and description are carried as JSON user attributes, each
            // only when non-empty. Under DDI33 they are written as regular elements after the
            // version description instead, so each value appears in exactly one form per schema
            // version.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                if (!item.ItemName.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:ItemName",
                        Value = (CodeValue)item.ItemName.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }

                if (!item.Label.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:Label",
                        Value = (CodeValue)item.Label.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }

                if (!item.Description.IsEmpty)
                {
                    var userAttributeType = new UserAttribute
                    {
                        Key = (CodeValue)"extension:Description",
                        Value = (CodeValue)item.Description.ToJson()
                    };
                    element.Add(GetUserAttributeType(userAttributeType));
                }
            }

            AddCustomFields(element, item);
            AddVersionDescription(element, item);
            // These elements must come after the custom fields and version description to keep the
            // element order that the DDI33 branch relies on.
            if(SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(        
                GetInternationalString(NamespaceDataCollection + "MethodologyName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
            }

            // Child methodology entries take the parent's agency and version, and they repeat the
            // parent's custom fields instead of their own. The same pattern applies to the time
            // method, sampling procedure and deviation lists below.
            element.Add(item.Methodology.Select(x =>
                new XElement(NamespaceDataCollection + "DataCollectionMethodology",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfDataCollectionMethodology", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.TimeMethod.Select(x =>
                new XElement(NamespaceDataCollection + "TimeMethod",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfTimeMethod", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            // Weighting methodologies are emitted only for DDI33, and only when there are any;
            // under DDI32 they are dropped.
            if (SchemaVersion == DdiSchemaVersion.DDI33 && item.WeightingMethodologies.Count > 0)
            {
                element.Add(GetReferenceOrInline(item.WeightingMethodologies,
                x => GetReferenceType(NamespaceDataCollection + "WeightingMethodologyReference", x),
                x => Serialize(x)));
            }

            element.Add(item.SamplingProcedure.Select(x =>
                new XElement(NamespaceDataCollection + "SamplingProcedure",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfSamplingProcedure", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.DeviationFromSampleDesign.Select(x =>
                new XElement(NamespaceDataCollection + "DeviationFromSampleDesign",
                    GetIdentityElements(x, item.AgencyId, item.Version),
                    GetCustomFields(item, true),
                    GetCodeValueType(NamespaceDataCollection + "TypeOfDeviationFromSampleDesign", x.TypeOfMethodology),
                    GetStructuredString(NamespaceReusable + "Description", x.Description))
            ));

            element.Add(item.Software.Select(x =>
                GetSoftware(NamespaceDataCollection + "DataCollectionSoftware", x)
            ));

            element.Add(GetReferenceTypes(NamespaceReusable + "QualityStatementReference",
                item.QualityStatements));

            return element;
        }

        public XElement Serialize(NCube item)
        {
            var element = new XElement(
                NamespaceLogical + "NCube",
                GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            element.Add(
                GetInternationalString(NamespaceLogical + "NCubeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            element.Add(GetReferenceTypes(NamespaceReusable + "UniverseReference", item.Universes));

            element.Add(GetCodeValueType(NamespaceLogical + "SourceUnit", item.SourceUnit));

            element.Add(GetCodeValueType(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit));

            element.Add(GetStructuredString(NamespaceReusable + "Purpose", item.Purpose));

            // Dimension ranks are 1-based while the list is 0-based, so a cube with 3 dimensions
            // writes ranks 1, 2, 3 from indexes 0, 1, 2. The rank follows list order, so
            // reordering Dimensions changes the output.
            for (var i = 1; i <= item.Dimensions.Count; i++)
            {
                element.Add(new XElement(NamespaceLogical + "Dimension",
                    new XAttribute("rank", i),
                    GetReferenceType(NamespaceReusable + "VariableReference", item.Dimensions[i - 1])));
            }

            foreach (var variable in item.Measures)
            {
                // Measure definitions get an identity built from an empty Guid plus the cube's
                // agency and version, so every measure in a cube shares the same identifier.
                element.Add(new XElement(NamespaceLogical + "MeasureDefinition",
                    GetIdentityElements(System.Guid.Empty, item.AgencyId, item.Version),
                    GetReferenceType(NamespaceReusable + "VariableReference", variable)));
            }

            return element;
        }

        public XElement Serialize(NCubeGroup item)
        {
            // The child name is used to build both the NCube reference and the NCubeGroup
            // reference element names, so it must match the element names in the logical
            // namespace.
            const string childname = "NCube";
            var element = SerializeGroupBase(item, NamespaceLogical, childname);

            element.Add(GetReferenceTypes(NamespaceReusable + childname + "Reference", item.Items));
            element.Add(GetReferenceTypes(NamespaceLogical + childname + "GroupReference", item.ChildGroups));

            return element;
        }

        public XElement Serialize(NCubeScheme item)
        {
            var itemElement = new XElement(
                NamespaceLogical + "NCubeScheme",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceLogical + "NCubeSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            itemElement.Add(GetReferenceOrInline(item.NCubes,
                x => GetReferenceType(NamespaceReusable + "NCubeReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.NCubeGroups,
                x => GetReferenceType(NamespaceLogical + "NCubeGroupReference", x),
                x => Serialize(x)));

            return itemElement;
        }

        public XElement Serialize(Organization item)
        {
            var itemElement = new XElement(NamespaceArchive + "Organization",
                GetIdentityElements(item));

            // The ROR id is written only when it is set, converted to text through ToString into a
            // user attribute.
            if (item.RorId != null)
            {
                var userAttributeType = new UserAttribute
                {
                    Key = (CodeValue)"extension:RorId",
                    Value = (CodeValue)item.RorId.ToString(),
                };
                itemElement.Add(GetUserAttributeType(userAttributeType));
            }

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            const string formalName = "LegalName";
            const string nickname = "Nickname";

            // OrganizationIdentification is written only when at least one of its possible
            // children has a value; otherwise the element is left out rather than emitted empty.
            if (item.ItemName.HasValue || item.LegalName.HasValue || item.Abbreviation.HasValue || item.Nickname.HasValue || !string.IsNullOrWhiteSpace(item.OrganizationId)
                || item.OrganizationImageUri != null)
            {
                var identification = new XElement(NamespaceArchive + "OrganizationIdentification");
                // Tracks whether the abbreviation has been attached to a name, so that later
                // branches neither repeat it nor drop it.
                var abbreviationUsed = false;

                if (item.ItemName.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.ItemName);
                    name.Add(new XAttribute("isPreferred", true));

                    if (item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                if (item.LegalName.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.LegalName);
                    name.Add(new XAttribute("isFormal", true));
                    name.Add(new XAttribute("context", formalName));
                    if (!abbreviationUsed && item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                if (item.Nickname.HasValue)
                {
                    var name = GetInternationalString(NamespaceArchive + "OrganizationName", item.Nickname);
                    name.Add(new XAttribute("context", nickname));
                    if (!abbreviationUsed && item.Abbreviation.HasValue)
                    {
                        name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                        abbreviationUsed = true;
                    }

                    identification.Add(name);
                }

                // If the abbreviation was not yet added, add it to the output
                if (item.Abbreviation.HasValue && !abbreviationUsed)
                {
                    var name = new XElement(NamespaceArchive + "OrganizationName");
                    name.Add(new XAttribute("context", "Abbreviation"));
                    name.Add(new XElement(NamespaceReusable + "String", new XAttribute(System.Xml.Linq.XNamespace.Xml + "lang", "en-US"), string.Empty));
                    name.Add(GetInternationalString(NamespaceReusable + "Abbreviation", item.Abbreviation));
                    identification.Add(name);
                }

                // The registry attribute falls back to "DDIAgencyRegistry" when no registry id is
                // set, so an agency id is always written with a registryID. Null results here and
                // for the image are skipped by Add.
                var maintainable = string.IsNullOrWhiteSpace(item.OrganizationId) ? null :
                   new XElement(NamespaceArchive + "DDIMaintenanceAgencyID", item.OrganizationId,
                   new XAttribute("registryID", string.IsNullOrWhiteSpace(item.OrganizationIDRegistryId) ? "DDIAgencyRegistry" : item.OrganizationIDRegistryId));
                identification.Add(maintainable);

                var image = item.OrganizationImageUri == null ? null :
                    new XElement(NamespaceArchive + "OrganizationImage", new XElement(NamespaceReusable + "ImageLocation", item.OrganizationImageUri));
                identification.Add(image);

                itemElement.Add(identification);
            }

            itemElement.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            itemElement.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords));

            foreach (var location in item.Locations)
            {
                itemElement.Add(GetContactInformationType(NamespaceArchive + "ContactInformation", location));
            }

            return itemElement;
        }

        public XElement Serialize(Individual item)
        {
            var itemElement = new XElement(NamespaceArchive + "Individual",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            // The affiliation is written as the URN of the organization's composite id inside a
            // user attribute, not as a reference element.
            if (item.Affiliation != null)
            {
                var orgType = new UserAttribute();
                orgType.Key = (CodeValue)"extension:Affiliation";
                orgType.Value = (CodeValue)GetItemUrn(item.Affiliation.CompositeId);
                itemElement.Add(GetUserAttributeType(orgType));
            }

            AddVersionDescription(itemElement, item);

            // The identification element is attached before it is filled; because XElement keeps a
            // reference, children added later still show up in the output. It is written even when
            // it ends up with no children.
            var identification = new XElement(NamespaceArchive + "IndividualIdentification");
            itemElement.Add(identification);

            // Names
            foreach (var name in item.Names)
            {
                var indName = new XElement(NamespaceArchive + "IndividualName");
                indName.Add(string.IsNullOrWhiteSpace(name.Prefix) ? null : new XElement(NamespaceArchive + "Prefix", name.Prefix));
                indName.Add(string.IsNullOrWhiteSpace(name.First) ? null : new XElement(NamespaceArchive + "FirstGiven", name.First));
                indName.Add(string.IsNullOrWhiteSpace(name.Middle) ? null : new XElement(NamespaceArchive + "Middle", name.Middle));
                indName.Add(string.IsNullOrWhiteSpace(name.Last) ? null : new XElement(NamespaceArchive + "LastFamily", name.Last));
                indName.Add(string.IsNullOrWhiteSpace(name.Suffix) ? null : new XElement(NamespaceArchive + "Suffix", name.Suffix));
                indName.Add(GetInternationalString(NamespaceArchive + "FullName", name.FullName));
                indName.Add(GetDate(NamespaceReusable + "EffectivePeriod", name.EffectivePeriod));
                indName.Add(GetInternationalString(NamespaceReusable + "Abbreviation", name.Abbreviation));
                indName.Add(GetCodeValueType(NamespaceArchive + "TypeOfIndividualName", name.TypeOfName));

                // isPreferred and isFormal are written only when the name sets them; when null the
                // attribute is left out rather than written as false.
                if (name.IsPreferred.HasValue)
                {
                    indName.Add(new XAttribute("isPreferred", name.IsPreferred.Value));
                }

                if (name.IsFormal.HasValue)
                {
                    indName.Add(new XAttribute("isFormal", name.IsFormal.Value));
                }

                identification.Add(indName);
            }

            // The ORCID is written as its own ResearcherID with the fixed ORCID type, ahead of the
            // general researcher ids.
            if (!string.IsNullOrWhiteSpace(item.ORCID))
            {
                identification.Add(new XElement(NamespaceArchive + "ResearcherID",
                    GetCodeValueType(NamespaceArchive + "TypeOfID", Individual.ORCIDType),
                    new XElement(NamespaceArchive + "ResearcherIdentification", item.ORCID)));
            }

            foreach (var researcherId in item.ResearcherIds)
            {
                // A researcher id is skipped unless both its type value and its id are non-blank.
                if (researcherId.TypeOfId != null && !string.IsNullOrWhiteSpace(researcherId.TypeOfId.Value) && !string.IsNullOrWhiteSpace(researcherId.Id))
                {
                    identification.Add(new XElement(NamespaceArchive + "ResearcherID",
                        GetCodeValueType(NamespaceArchive + "TypeOfID", researcherId.TypeOfId),
                        new XElement(NamespaceArchive + "ResearcherIdentification", researcherId.Id)));
                }
            }

            if (item.ImageUri != null)
            {
                identification.Add(new XElement(NamespaceArchive + "IndividualImage", new XElement(NamespaceReusable + "ImageLocation", item.ImageUri)));
            }

            itemElement.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            itemElement.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords));

            // Addresses
            foreach (var address in item.Locations)
            {
                itemElement.Add(GetContactInformationType(NamespaceArchive + "ContactInformation", address));
            }

            return itemElement;
        }

        private XElement GetContactInformationType(XName name, Location location)
        {
            var element = new XElement(name);
            element.Add(GetInternationalString(NamespaceArchive + "LocationName", location.Name));

            // A nickname is written as a second LocationName marked with context "Nickname",
            // following the main name.
            if(location.Nickame.HasValue){
                var nickname = GetInternationalString(NamespaceArchive + "LocationName", location.Nickame);
                nickname.Add(new XAttribute("context", "Nickname"));
                element.Add(nickname);
            }

            element.Add(location.Addresses.Select(x =>
                new XElement(NamespaceArchive + "Address",
                    this.GetCodeValueType(NamespaceArchive + "TypeOfAddress", x.AddressType),
                    string.IsNullOrWhiteSpace(x.Line) ? null : new XElement(NamespaceArchive + "Line", x.Line),
                    string.IsNullOrWhiteSpace(x.City) ? null : new XElement(NamespaceArchive + "CityPlaceLocal", x.City),
                    string.IsNullOrWhiteSpace(x.State) ? null : new XElement(NamespaceArchive + "StateProvince", x.State),
                    string.IsNullOrWhiteSpace(x.Postal) ? null : new XElement(NamespaceArchive + "PostalCode", x.Postal),
                    string.IsNullOrWhiteSpace(x.Country) || SchemaVersion != DdiSchemaVersion.DDI32 ? null :
                     new XElement(NamespaceReusable + "Country", x.Country),
                    string.IsNullOrWhiteSpace(x.Country) ||  SchemaVersion != DdiSchemaVersion.DDI33 ? null :
                     new XElement(NamespaceReusable + "CountryCode", x.Country)
                )));

            element.Add(location.TelephoneNumbers.Select(x =>
                new XElement(NamespaceArchive + "Telephone",
                    new XElement(NamespaceArchive + "TelephoneNumber", x.TelephoneNumber),
                    this.GetCodeValueType(NamespaceArchive + "TypeOfTelephone", x.Type)
                )));

            element.Add(location.Urls.Select(x =>
                new XElement(NamespaceArchive + "URL", x)));

            element.Add(location.Emails.Select(x =>
                new XElement(NamespaceArchive + "Email",
                new XElement(NamespaceReusable + "InternetEmail", x))));

            element.Add(location.IMs.Select(x =>
                new XElement(NamespaceArchive + "InstantMessaging",
                new XElement(NamespaceArchive + "IMIdentification", x.Address),
                GetCodeValueType(NamespaceArchive + "TypeOfInstantMessaging", x.Type)
                )));

            return element;
        }

        public XElement Serialize(OrganizationScheme item)
        {
            var itemElement = new XElement(
                NamespaceArchive + "OrganizationScheme",
                GetIdentityElements(item));

            AddCustomFields(itemElement, item);

            AddVersionDescription(itemElement, item);

            itemElement.Add(
                GetInternationalString(NamespaceArchive + "OrganizationSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));

            itemElement.Add(GetReferenceOrInline(item.Organizations,
                x => GetReferenceType(NamespaceArchive + "OrganizationReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.Individuals,
                x => GetReferenceType(NamespaceArchive + "IndividualReference", x),
                x => Serialize(x)));

            itemElement.Add(GetReferenceOrInline(item.OrganizationGroups,
                x => GetReferenceType(NamespaceArchive + "OrganizationGroupReference", x),
                x => Serialize(x)));

            return itemElement;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    public XElement Serialize(RecordLayout item)
    {
      XElement rtn = new XElement(NamespacePhysicalDataProduct + "RecordLayout", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      // The header-row flag is always written, false included.
      rtn.Add(new XAttribute("namesOnFirstRow", item.IsFirstRowHeader));

      XElement physicalStructureReference = null;
      if (item.PhysicalStructure is not null)
      {
        physicalStructureReference = GetReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureLinkReference", item.PhysicalStructure);
      }
      else
      {
        // This is not a required reference, but in order to make the XML conform to the schema, we
        //   must emit something for this reference (see a similar pattern in SerializeGrid)
        physicalStructureReference = GetCustomReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureLinkReference", "unknown.unknown", Guid.Empty, 0, "PhysicalStructure", false);
      }

      // The schema requires that PhysicalRecordSegmentUsedReference be present in the
      // PhysicalStructureLinkReference; see similar pattern in SerializeGrid
      physicalStructureReference.Add(new XElement(NamespacePhysicalDataProduct + "PhysicalRecordSegmentUsed", Guid.Empty.ToString()));

      rtn.Add(physicalStructureReference);

      rtn.Add(GetCodeValueType(NamespaceReusable + "CharacterSet", item.CharacterSet));
      // ArrayBase is always written, including zero.
      rtn.Add(new XElement(NamespaceReusable + "ArrayBase", item.ArrayBase));

      // Each data item becomes a DataItem with its variable reference and, when any detail is
      // present, a PhysicalLocation.
      foreach (var dataItem in item.DataItems)
      {
        var variableRef = new XElement(NamespacePhysicalDataProduct + "DataItem");

        variableRef.Add(GetReferenceType(NamespaceReusable + "VariableReference", dataItem.Variable));

        var physicalLocation = new XElement(NamespacePhysicalDataProduct + "PhysicalLocation",
          GetCodeValueType(NamespacePhysicalDataProduct + "StorageFormat", dataItem.StorageFormat),
          !dataItem.Delimiter.HasValue || dataItem.Delimiter.Value == DelimiterType.Empty ? null : new XElement(NamespacePhysicalDataProduct + "Delimiter", dataItem.Delimiter.Value.ToString().ToLowerInvariant()),
          dataItem.StartPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "StartPosition", dataItem.StartPosition.Value) : null,
          dataItem.ArrayPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "ArrayPosition", dataItem.ArrayPosition.Value) : null,
          dataItem.EndPosition.HasValue ? new XElement(NamespacePhysicalDataProduct + "EndPosition", dataItem.EndPosition.Value) : null,
          dataItem.Width.HasValue ? new XElement(NamespacePhysicalDataProduct + "Width", dataItem.Width.Value) : null,
          dataItem.DecimalPositions.HasValue ? new XElement(NamespacePhysicalDataProduct + "DecimalPositions", dataItem.DecimalPositions.Value) : null,
          dataItem.DecimalSeparator == '\0' ? null : new XElement(NamespacePhysicalDataProduct + "DecimalSeparator", dataItem.DecimalSeparator),
          dataItem.DigitGroupSeparator == '\0' ? null : new XElement(NamespacePhysicalDataProduct + "DigitGroupSeparator", dataItem.DigitGroupSeparator)
        );


        if (dataItem.CultureOfData is not null)
        {
          physicalLocation.Add(new XElement(NamespacePhysicalDataProduct + "LanguageOfData", dataItem.CultureOfData.TwoLetterISOLanguageName));
          // A neutral culture or the invariant one has no region, so only a specific culture also
          // gives a LocaleOfData region code, taken from its name.
          if (!dataItem.CultureOfData.IsNeutralCulture && dataItem.CultureOfData.Name != "")
          {
            RegionInfo region = new RegionInfo(dataItem.CultureOfData.Name);
            physicalLocation.Add(new XElement(NamespacePhysicalDataProduct + "LocaleOfData", region.TwoLetterISORegionName));
          }
        }

        // An empty PhysicalLocation is dropped rather than written with no children.
        if (physicalLocation.HasElements)
        {
          variableRef.Add(physicalLocation);
        }
        rtn.Add(variableRef);
      }

      return rtn;
    }

    public XElement Serialize(RecordLayoutScheme item)
    {
      XElement rtn = new XElement(NamespacePhysicalDataProduct + "RecordLayoutScheme", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespacePhysicalDataProduct + "RecordLayoutSchemeName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );

      rtn.Add(GetReferenceOrInline(item.RecordLayouts,
        (x) => GetReferenceType(NamespaceReusable + "RecordLayoutReference", x),
        (x) => Serialize(x)
      ));

      return rtn;
    }
  }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class Ddi32Serializer : Ddi32Base
{
    /// <summary>
    /// Creates an xml element representing an OrganizationGroup
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(OrganizationGroup item)
    {
        var itemTypeName = "Organization";
        var xEle = SerializeGroupBase(item, NamespaceArchive, itemTypeName);

        foreach (var organization in item.Items)
        {
            // These are abstract and cannot be serialized directly.
            if (organization.ItemType == DdiItemType.Individual)
            {
                // Individuals and organizations are the only member kinds written. Items of any
                // other type are skipped without a reference.
                xEle.Add(GetReferenceType(NamespaceArchive + "IndividualReference",
                    organization));
            }
            else if (organization.ItemType == DdiItemType.Organization)
            {
                xEle.Add(GetReferenceType(NamespaceArchive + itemTypeName + "Reference", organization));
            }
        }

        xEle.Add(GetReferenceTypes(NamespaceArchive + itemTypeName + "GroupReference", item.ChildGroups));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalInstance
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalInstance item)
    {
        var xEle =
            new XElement(NamespacePhysicalInstance + "PhysicalInstance",
                GetIdentityElements(item));

        // 3.2 Specific Changes
        // There will be multiple of these. We put them in a dict where the index is the key.
        Dictionary<int, string> paths = null;
        for (var index = 0; index < item.FileIdentifications.Count; index++)
        {
            var f = item.FileIdentifications[index];
            if (f.Path == null)
            {
                continue;
            }

            // The dictionary is created only when at least one file identification has a path, so
            // no Paths attribute is written when every path is null.
            paths ??= new Dictionary<int, string>();

            // The key is the position in FileIdentifications, not a running count. For example,
            // with paths null, "a", null, "b" the JSON is {"1":"a","3":"b"}, which lines each path
            // up with the DataFileIdentification written at the same position below.
            paths.Add(index, f.Path);
        }

        if (paths != null)
        {
            var att = new UserAttribute
            {
                Key = "ddi31:Paths",
                Value = JsonConvert.SerializeObject(paths)
            };
            xEle.Add(GetUserAttributeType(att));
        }

        var allFormats = item.Formats
            .Where(x => !CodeValue.IsNullOrWhiteSpace(x))
            .ToList();

        // Format holds only the first non-blank format, as a plain value. Formats holds the full
        // list as JSON with null members left out.
        if (allFormats.Count > 0)
        {
            var formatSpecific = new UserAttribute
            {
                Key = "extension:Format",
                Value = allFormats[0].Value
            };
            xEle.Add(GetUserAttributeType(formatSpecific));
            var formatsAtt = new UserAttribute
            {
                Key = "extension:Formats",
                Value = JsonConvert.SerializeObject(allFormats, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore
                })
            };
            xEle.Add(GetUserAttributeType(formatsAtt));
        }

        if (!string.IsNullOrWhiteSpace(item.Delimiter))
        {
            var delimiterAtt = new UserAttribute
            {
                Key = "extension:Delimiter",
                Value = item.Delimiter
            };
            xEle.Add(GetUserAttributeType(delimiterAtt));
        }

        if (item.InformationClassificationType != null)
        {
            var icTypeAtt = new UserAttribute
            {
                Key = "extension:InformationClassificationType",
                Value = item.InformationClassificationType
            };
            xEle.Add(GetUserAttributeType(icTypeAtt));
        }

        if (item.LevelOfInformationClassification != null)
        {
            var icLevelAtt = new UserAttribute
            {
                Key = "extension:LevelOfInformationClassification",
                Value = item.LevelOfInformationClassification
            };
            xEle.Add(GetUserAttributeType(icLevelAtt));
        }

        // Entries with no dataset are dropped. Each remaining entry stores the dataset URN and
        // only the cultures whose description has a value.
        var srcDatasets = item.SourceDatasets
            .Where(x => x?.Dataset != null)
            .Select(x => new SourceDatasetSerialization
            {
                Dataset = x.Dataset.CompositeId.ToUrn(),
                Description = x.Description.KeysWithValues.ToDictionary(
                    culture => culture,
                    culture => x.Description[culture])
            })
            .ToList();
        if (srcDatasets.Count != 0)
        {
            var datasetAtt = new UserAttribute
            {
                Key = "extension:SourceDatasets",
                Value = JsonConvert.SerializeObject(srcDatasets)
            };
            xEle.Add(GetUserAttributeType(datasetAtt));
        }

        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // In 3.2, these are stored as CustomFields
            foreach (var id in item.VariableGroups)
            {
                // In 3.2 each variable group reference travels as a structured-reference custom
                // field with a fixed defined type id, because 3.2 has no VariableGroupReference
                // here. It is written as AddCustomFields writes a custom field, without joining
                // the item's own.
                var cf = new CustomField
                {
                    RelationshipTargetType = DdiItemType.VariableGroup,
                    RelatedItemIdValue = new TypedIdTriple(id.CompositeId, DdiItemType.VariableGroup),
                    ValueType = CustomFieldType.StructuredReferenceValue,
                    DefinedTypeId = new Guid("6b3fdcc1-2049-4d29-a414-ad54bba3a7d6")
                };

                cf.Title["en"] = "VariableGroup";

                xEle.Add(GetUserAttributeType(new UserAttribute { Key = "extension:CustomField", Value = CustomFieldJson.Serialize(cf) }));
            }
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetCitationType(item.DublinCoreMetadata));

        foreach (var kv in item.Fingerprints)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "DataFingerprint",
                new XElement(NamespacePhysicalInstance + "DigitalFingerprintValue", kv.FingerprintValue),
                string.IsNullOrWhiteSpace(kv.AlgorithmSpecification)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "AlgorithmSpecification", kv.AlgorithmSpecification),
                string.IsNullOrWhiteSpace(kv.AlgorithmVersion)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "AlgorithmVersion", kv.AlgorithmVersion),
                new XAttribute("type", kv.ContentType == FingerprintContent.Data ? "data" : "dataFile")
            ));
        }

        xEle.Add(GetCoverage(item.Coverage, item));

        // OtherMaterial is written only for 3.2 and VariableGroupReference only for 3.3, so each
        // version gets exactly one form of these details.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            xEle.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial",
                item.OtherMaterials, item));
        }

        xEle.Add(GetReferenceTypes(
            NamespaceReusable + "DataRelationshipReference",
            item.DataRelationships));

        // This doesn't exist in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetReferenceTypes(
                NamespaceReusable + "VariableGroupReference",
                item.VariableGroups));
        }

        xEle.Add(GetReferenceTypes(
            NamespaceReusable + "RecordLayoutReference",
            item.RecordLayouts));

        foreach (var id in item.FileIdentifications)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "DataFileIdentification",
                new XAttribute("isMaster", id.IsMaster),
                GetInternationalString(NamespaceReusable + "Location", id.HumanReadableLocation),
                new XElement(NamespacePhysicalInstance + "DataFileURI",
                    new XAttribute("isPublic", id.IsPublic),
                    id.Uri)));
        }

        // DataFileVersion is written when number, date or type is set. A rationale on its own does
        // not cause it to be written.
        if (!string.IsNullOrWhiteSpace(item.DataFileVersionNumber)
            || item.DataFileVersionDate.HasValue
            || !string.IsNullOrWhiteSpace(item.DataFileVersionType))
        {
            var dfXEle = new XElement(NamespacePhysicalInstance + "DataFileVersion");
            // versionNumber is always emitted once the element exists, and falls back to an empty
            // string when no number is set.
            dfXEle.Add(new XAttribute("versionNumber", item.DataFileVersionNumber ?? ""));
            if (item.DataFileVersionDate != null && item.DataFileVersionDate.HasValue)
            {
                dfXEle.Add(new XAttribute("versionDate", item.DataFileVersionDate.StringValue));
            }

            if (!string.IsNullOrWhiteSpace(item.DataFileVersionType))
            {
                dfXEle.Add(new XElement(NamespacePhysicalInstance + "TypeOfVersionNumber",
                    item.DataFileVersionType));
            }

            if (item.DataFileVersionRationale != null && item.DataFileVersionRationale.HasValue)
            {
                dfXEle.Add(new XElement(NamespaceReusable + "VersionRationale",
                    GetInternationalString(NamespaceReusable + "RationaleDescription",
                        item.DataFileVersionRationale)));
            }

            xEle.Add(dfXEle);
        }

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetReferenceTypes(
                NamespaceReusable + "InformationClassificationReference",
                item.InformationClassifications));
        }

        xEle.Add(GetGrossFileStructure(item.FileStructure, item));

        // The StatisticalSummary wrapper is left out when there are no statistics, so no empty
        // element is written.
        if (item.Statistics.Count > 0)
        {
            xEle.Add(new XElement(NamespacePhysicalInstance + "StatisticalSummary",
                GetReferenceOrInline(item.Statistics,
                    x => GetReferenceType(NamespacePhysicalInstance + "VariableStatisticsReference", x),
                    x => Serialize(x))));
        }

        xEle.Add(GetCodeValueType(NamespacePhysicalInstance + "ByteOrder", item.ByteOrder));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalProduct
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalProduct item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalDataProduct", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespacePhysicalDataProduct + "PhysicalDataProductName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Other Material is not a thing in 3.3.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            xEle.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial",
                item.OtherMaterials, item));
        }

        xEle.Add(GetReferenceOrInline(item.PhysicalStructureSchemes,
            x => GetReferenceType(NamespaceReusable + "PhysicalStructureSchemeReference",
                x), x => Serialize(x)));

        xEle.Add(GetReferenceOrInline(item.RecordLayoutSchemes,
            x => GetReferenceType(NamespaceReusable + "RecordLayoutSchemeReference", x),
            x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalStructure.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalStructure item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalStructure", GetIdentityElements(item));

        // 3.3 has renamed some fields, arguably in a better manner.
        // Rather than create a dummy element, we just use UserAttribute here.
        if (!item.ItemName.IsEmpty)
        {
            var nameAtt = new UserAttribute
            {
                Key = "extension:ItemName",
                Value = item.ItemName.ToJson()
            };
            xEle.Add(GetUserAttributeType(nameAtt));
        }

        if (!item.Label.IsEmpty)
        {
            var labelAtt = new UserAttribute
            {
                Key = "extension:Label",
                Value = item.Label.ToJson()
            };
            xEle.Add(GetUserAttributeType(labelAtt));
        }

        if (!item.Description.IsEmpty)
        {
            var labelAtt = new UserAttribute
            {
                Key = "extension:Description",
                Value = item.Description.ToJson()
            };
            xEle.Add(GetUserAttributeType(labelAtt));
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetCodeValueType(NamespacePhysicalDataProduct + "FileFormat",item.Format));

        // DDI 3.3 considers these DefaultDelimiter values invalid, so we use the mixed content element instead.
        // <xs:restriction base="xs:string">
        //     <xs:enumeration value="commaSeparated"/>
        //     <xs:enumeration value="tabDelimited"/>
        //     <xs:enumeration value="whiteSpaceSeparated"/>
        // </xs:restriction>
        if (!string.IsNullOrWhiteSpace(item.DefaultDelimiter))
        {
            var dd = item.DefaultDelimiter;
            // Delimiters that are in the allowed list are written as they are. Anything else
            // becomes "other", with the real value kept in otherValue so it survives a round trip.
            if (PhysicalStructure.ValidDefaultDelimiters.Contains(dd))
            {
                xEle.Add(new XElement(NamespaceReusable + "DefaultDelimiter", item.DefaultDelimiter));
            }
            else
            {
                xEle.Add(new XElement(NamespaceReusable + "DefaultDelimiter",
                    "other",
                    new XAttribute("otherValue", dd)));
            }
        }

        xEle.Add(!item.DefaultDecimalPositions.HasValue
            ? null
            : new XElement(NamespaceReusable + "DefaultDecimalPositions", item.DefaultDecimalPositions.Value));
        // A NUL character means "not set", so the element is left out. Any other character,
        // including a space, is written.
        xEle.Add(item.DefaultDecimalSeparator == '\0'
            ? null
            : new XElement(NamespaceReusable + "DefaultDecimalSeparator", item.DefaultDecimalSeparator));
        xEle.Add(item.DefaultDigitGroupSeparator == '\0'
            ? null
            : new XElement(NamespaceReusable + "DefaultDigitGroupSeparator", item.DefaultDigitGroupSeparator));

        foreach (var recordStructure in item.RecordStructures)
        {
            var grsEle = new XElement(NamespacePhysicalDataProduct + "GrossRecordStructure",
                GetIdentityElements(recordStructure, item.AgencyId, item.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // Under 3.3 each gross record structure repeats the custom fields of the parent
                // structure, not any of its own.
                AddCustomFields(grsEle, item);
            }

            // When a record structure has no logical record, the reference points to an empty-guid
            // placeholder with version 0 and agency "unknown.unknown", so the required reference
            // is still present.
            var unknownTriple = new IdentifierTriple(Guid.Empty, 0, "unknown.unknown");
            var irr = unknownTriple;
            if (recordStructure.LogicalRecordReference != null)
            {
                irr = recordStructure.LogicalRecordReference;
            }

            grsEle.Add(GetCustomReferenceType(NamespacePhysicalDataProduct + "LogicalRecordReference",
                irr.AgencyId, irr.Identifier, irr.Version, "LogicalRecord", true));

            // The segment always carries the placeholder identity, whether or not a logical record
            // is set.
            grsEle.Add(new XElement(NamespacePhysicalDataProduct + "PhysicalRecordSegment",
                new XElement(NamespaceReusable + "Agency", unknownTriple.AgencyId),
                new XElement(NamespaceReusable + "ID", unknownTriple.Identifier.ToString()),
                new XElement(NamespaceReusable + "Version", unknownTriple.Version)
            ));

            xEle.Add(grsEle);
        }

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a PhysicalStructureScheme.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(PhysicalStructureScheme item)
    {
        var xEle =
            new XElement(NamespacePhysicalDataProduct + "PhysicalStructureScheme", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespacePhysicalDataProduct + "PhysicalStructureSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        xEle.Add(GetReferenceOrInline(item.PhysicalStructures,
            x => GetReferenceType(NamespacePhysicalDataProduct + "PhysicalStructureReference",
                x), x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEvent.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEvent item)
    {
        var xEle =
            new XElement(NamespaceDataCollection + "ProcessingEvent",
                GetIdentityElements(item));

        // Under 3.2 the name, label and description go into user attributes. Under 3.3 they are
        // written as elements further down, so each version gets them exactly once.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // In 3.3 these are directly nested in the ProcessingEvent.
            if (!item.ItemName.IsEmpty)
            {
                var nameAtt = new UserAttribute
                {
                    Key = "extension:ItemName",
                    Value = item.ItemName.ToJson()
                };
                xEle.Add(GetUserAttributeType(nameAtt));
            }

            if (!item.Label.IsEmpty)
            {
                var labelAtt = new UserAttribute
                {
                    Key = "extension:Label",
                    Value = item.Label.ToJson()
                };
                xEle.Add(GetUserAttributeType(labelAtt));
            }

            if (!item.Description.IsEmpty)
            {
                var labelAtt = new UserAttribute
                {
                    Key = "extension:Description",
                    Value = item.Description.ToJson()
                };
                xEle.Add(GetUserAttributeType(labelAtt));
            }
        }

        // Weighting is written as a user attribute under both schema versions.
        if (!item.Weighting.IsEmpty)
        {
            // There isn't a spot for this for 3.2, so we'll use a UserAttribute
            var weightAtt = new UserAttribute
            {
                Key = "extension:Weighting",
                Value = item.Weighting.ToJson()
            };
            xEle.Add(GetUserAttributeType(weightAtt));
        }

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        // In 3.3, these are written as elements
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            xEle.Add(GetInternationalString(NamespaceDataCollection + "ProcessingEventName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        xEle.Add(item.ControlOperation == null
            ? null
            : new XElement(NamespaceDataCollection + "ControlOperation",
                GetStructuredString(NamespaceReusable + "Description", item.ControlOperation.Description),
                GetReferenceTypes(
                    NamespaceReusable + "AgencyOrganizationReference",
                    item.ControlOperation.Organizations))
        );

        xEle.Add(item.CleaningOperation == null
            ? null
            : new XElement(NamespaceDataCollection + "CleaningOperation",
                GetStructuredString(NamespaceReusable + "Description", item.CleaningOperation.Description),
                GetReferenceTypes(
                    NamespaceReusable + "AgencyOrganizationReference",
                    item.CleaningOperation.Organizations))
        );

        // DataAppraisalInformation is written only when at least one of its three parts has a
        // value. ResponseRate is wrapped separately so that it is left out when it has no value.
        if (item.ResponseRateDescription.HasValue
            || item.SamplingError.HasValue
            || item.OtherAppraisalProcess.HasValue)
        {
            xEle.Add(new XElement(NamespaceDataCollection + "DataAppraisalInformation",
                item.ResponseRateDescription.HasValue
                    ? new XElement(NamespaceDataCollection + "ResponseRate",
                        GetStructuredString(NamespaceReusable + "Description", item.ResponseRateDescription))
                    : null,
                GetStructuredString(NamespaceDataCollection + "SamplingError", item.SamplingError),
                GetStructuredString(NamespaceDataCollection + "OtherAppraisalProcess", item.OtherAppraisalProcess)
            ));
        }

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEventScheme.
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEventScheme item)
    {
        var xEle =
            new XElement(NamespaceDataCollection + "ProcessingEventScheme", GetIdentityElements(item));

        AddCustomFields(xEle, item);
        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespaceDataCollection + "ProcessingEventSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        xEle.Add(GetReferenceOrInline(item.ProcessingEvents,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventReference", x),
            x => Serialize(x)));
        xEle.Add(GetReferenceOrInline(item.ProcessingEventGroups,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventGroupReference",
                x), x => Serialize(x)));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a ProcessingEventGroup
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(ProcessingEventGroup item)
    {
        var itemTypeName = "ProcessingEvent";
        var xEle = SerializeGroupBase(item, NamespaceDataCollection, itemTypeName);

        xEle.Add(GetReferenceTypes(NamespaceDataCollection + itemTypeName + "Reference", item.Items));
        xEle.Add(GetReferenceTypes(NamespaceDataCollection + itemTypeName + "GroupReference", item.ChildGroups));

        return xEle;
    }

    /// <summary>
    /// Creates an xml element representing a QualityStatement
    /// </summary>
    /// <param name="item"></param>
    /// <returns>An <see cref="XElement"/> representing the item</returns>
    public XElement Serialize(QualityStatement item)
    {
        var xEle = new XElement(NamespaceReusable + "QualityStatement", GetIdentityElements(item));

        AddCustomFields(xEle, item);

        // GatheredQualityConceptIds and IncludedStatisticalConceptIds are serialized to UserAttributes
        var userAtt = new UserAttribute
        {
            Key = "extension:GatheredConceptIdentifiers",
            Value = JsonConvert.SerializeObject(item.GatheredQualityConceptIds.ToUrns())
        };
        xEle.Add(GetUserAttributeType(userAtt));
        userAtt = new UserAttribute
        {
            Key = "extension:IncludedStatisticalConceptIdentifiers",
            Value = JsonConvert.SerializeObject(item.IncludedStatisticalConceptIds.ToUrns())
        };
        xEle.Add(GetUserAttributeType(userAtt));

        // StandardUsed is written as a URN in a user attribute under 3.3 only. Under 3.2 it is
        // nested inline inside Standard further down.
        if (SchemaVersion == DdiSchemaVersion.DDI33 && item.StandardUsed != null)
        {
            // Use a UserAttribute instead to exclude from validation.
            userAtt = new UserAttribute
            {
                Key = "extension:StandardUsed",
                Value = GetItemUrn(item.StandardUsed.CompositeId)
            };
            xEle.Add(GetUserAttributeType(userAtt));
        }

        AddVersionDescription(xEle, item);

        xEle.Add(GetInternationalString(NamespaceReusable + "QualityStatementName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // Under 3.2, Standard and OtherQualityStatement are exclusive. When there are
            // compliance items the other statement is not written, and StandardUsed with no items
            // is not written at all.
            if (item.Items.Count > 0)
            {
                xEle.Add(new XElement(NamespaceReusable + "Standard",
                    item.StandardUsed != null
                        ? GetOtherMaterialType(NamespaceReusable + "StandardUsed", item.StandardUsed, item)
                        : null,
                    GetCompliances(item.Items)
                ));
            }
            else if(item.OtherQualityStatement.HasValue)
            {
                xEle.Add(GetStructuredString(NamespaceReusable + "OtherQualityStatement",
                    item.OtherQualityStatement));
            }
        }
        else if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            // Under 3.3, a standard takes priority over the other statement. Compliances are
            // written whether or not either one is present.
            if (item.Standard != null)
            {
                xEle.Add(GetReferenceOrInline(item.Standard,
                    x => GetReferenceType(
                        NamespaceReusable + "QualityStandardReference", x),
                    x => Serialize(x)));
            }
            else if(item.OtherQualityStatement.HasValue)
            {
                xEle.Add(GetStructuredString(NamespaceReusable + "OtherStatementOfQuality",
                    item.OtherQualityStatement));
            }

            xEle.Add(GetCompliances(item.Items));
        }

        return xEle;
    }
}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer
  {
    public XElement Serialize(RepresentedVariable item)
    {
      XElement rtn = new XElement(NamespaceLogical + "RepresentedVariable", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // Under 3.2 the universe is written as a UniverseReference below, so the extension URN is
      // needed only for 3.3, where that slot holds a unit type.
      if (SchemaVersion == DdiSchemaVersion.DDI33 && item.Universe is not null)
      {
        // Represented variable can have a universe when variablegroup provides back up universe
        var ua = new UserAttribute();
        ua.Key = new CodeValue() { Value = "extension:Universe" };
        ua.Value = new CodeValue() { Value = GetItemUrn(item.Universe.CompositeId) };
        rtn.Add(GetUserAttributeType(ua));
      }

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespaceLogical + "RepresentedVariableName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );

      // When a conceptual variable is referenced, universe, unit type and concept references are
      // not written.
      if (item.ConceptualVariable is not null)
      {
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptualVariableReference", item.ConceptualVariable));
      }
      else
      {
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
          rtn.Add(GetReferenceType(NamespaceReusable + "UniverseReference", item.Universe));
        }
        else
        {
          rtn.Add(GetReferenceType(NamespaceReusable + "UnitTypeReference", item.UnitType));
        }

        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));
      }

      // A category scheme reference replaces the value representation; otherwise the first
      // matching domain type is written.
      if (item.CategoryScheme is not null)
      {
        rtn.Add(GetReferenceType(NamespaceReusable + "CategorySchemeReference", item.CategoryScheme));
      }
      else
      {
        var codeRep = item.ValueRepresentation as CodeDomain;
        if (codeRep is not null)
        {
          rtn.Add(GetCodeRepresentationType(codeRep));
        }

        var dtRep = item.ValueRepresentation as DateTimeDomain;
        if (dtRep is not null)
        {
          rtn.Add(GetDateTimeRepresentationType(dtRep));
        }

        var numRep = item.ValueRepresentation as NumericDomain;
        if (numRep is not null)
        {
          rtn.Add(GetNumericRepresentationType(numRep));
        }

        var textRep = item.ValueRepresentation as TextDomain;
        if (textRep is not null)
        {
          rtn.Add(GetTextRepresentationType(textRep));
        }
      }

      return rtn;
    }

    public XElement Serialize(RepresentedVariableGroup item)
    {
      string groupNamePrefix = "RepresentedVariable";
      XElement rtn = SerializeGroupBase(item, NamespaceLogical, groupNamePrefix);
      
      // The represented variable reference lives in the logical namespace under 3.2 and in the
      // reusable one under 3.3.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        rtn.Add(GetReferenceTypes(NamespaceLogical + groupNamePrefix + "Reference", item.Items));
      }
      else
      {
        rtn.Add(GetReferenceTypes(NamespaceReusable + groupNamePrefix + "Reference", item.Items));
      }

      rtn.Add(GetReferenceTypes(NamespaceLogical + groupNamePrefix + "GroupReference", item.ChildGroups));
      
      return rtn;
    }

    public XElement Serialize(RepresentedVariableScheme item)
    {
      XElement rtn = new XElement(NamespaceLogical + "RepresentedVariableScheme", GetIdentityElements(item));

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(
        GetInternationalString(NamespaceLogical + "RepresentedVariableSchemeName", item.ItemName),
        GetStructuredString(NamespaceReusable + "Label", item.Label),
        GetStructuredString(NamespaceReusable + "Description", item.Description)
      );
      // The same namespace split as in the group applies to scheme member references.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        rtn.Add(GetReferenceOrInline(item.RepresentedVariables,
          (x) => GetReferenceType(NamespaceLogical + "RepresentedVariableReference", x),
          (x) => Serialize(x)
        ));
      }
      else
      {
        rtn.Add(GetReferenceOrInline(item.RepresentedVariables,
          (x) => GetReferenceType(NamespaceReusable + "RepresentedVariableReference", x),
          (x) => Serialize(x)
        ));
      }

      rtn.Add(GetReferenceOrInline(item.RepresentedVariableGroups,
        (x => GetReferenceType(NamespaceLogical + "RepresentedVariableGroupReference", x)),
        (x) => Serialize(x)
      ));

      return rtn;
    }


  }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    using Extensions = Ixvoria.Renbetra.Model.Ddi.Utility.Extensions;
    using CoreIdfExtensions = Ixvoria.Renbetra.Model.Utility.Extensions;
    using Ddi32Base = Ixvoria.Renbetra.Model.Ddi.Serialization.Ddi32Base;
    using OtherMaterial = Ixvoria.Renbetra.Model.OtherMaterial;

public partial class Ddi32Serializer : Ddi32Base
{

    public XElement Serialize(QualityStatementScheme item)
    {
        // The element name differs by version: DDI 3.2 uses QualityStatementScheme and every other
        // version uses QualityScheme. The name element follows the same choice, e.g.
        // QualitySchemeName.
        var type = "QualityScheme";
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            type = nameof(QualityStatementScheme);
        }

        var element = new XElement(
            NamespaceReusable + type,
            GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceReusable + type + "Name", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        element.Add(
            GetReferenceOrInline(
            item.QualityStatements,
            x => GetReferenceType(NamespaceReusable + "QualityStatementReference", x),
            x => Serialize(x)));

        // Quality standards are written only for DDI 3.3. For DDI 3.2 they are dropped from the
        // output.
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
               GetReferenceOrInline(
               item.QualityStandards,
               // First, try serialize as a reference. If the id is the same as the schema this will fail.
               x => GetReferenceType(NamespaceReusable + "QualityStandardReference", x),
               x => Serialize(x)));
        }

        element.Add(
            GetReferenceOrInline(
            item.QualityStatementGroups,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceReusable + "QualityStatementGroupReference", x),
            x => Serialize(x)));

        return element;
    }

    public XElement Serialize(QualityStatementGroup item)
    {
        // Group items and child groups are written only as references, never inline.
        var type = nameof(QualityStatement);
        var element = SerializeGroupBase(item, NamespaceReusable, type);
        element.Add(GetReferenceTypes(NamespaceReusable + type + "Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceReusable + type + "GroupReference", item.ChildGroups));
        return element;
    }

    public virtual XElement Serialize(QualityStandard item)
    {
        // This is written in the extensions namespace rather than the reusable one, unlike the
        // other quality items.
        var element = new XElement(NamespaceExtensions + "QualityStandard", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(GetOtherMaterialType(NamespaceReusable + "OtherMaterial", item.OtherMaterial, item));
        // A null third argument is passed here, whereas other reference calls omit it.
        element.Add(GetReferenceType(NamespaceReusable + "ConceptSchemeReference", item.ConceptScheme, null));

        return element;
    }

    public XElement Serialize(QuestionScheme item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionScheme", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Questions, either as free-floating or in blocks or tables.
        element.Add(GetReferenceOrInline(
            item.Questions,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionItemReference", x),
            x => Serialize(x)));

        // Grids
        element.Add(GetReferenceOrInline(
            item.QuestionGrids,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionGridReference", x),
            x => Serialize(x)));

        // Blocks
        element.Add(GetReferenceOrInline(
            item.QuestionBlocks,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionBlockReference", x),
            x => Serialize(x)));

        // Groups
        element.Add(GetReferenceOrInline(
            item.QuestionGroups,
            // First, try serialize as a reference. If the id is the same as the schema this will fail.
            x => GetReferenceType(NamespaceDataCollection + "QuestionGroupReference", x),
            x => Serialize(x)));

        return element;
    }

    /// <summary>
    /// This is for the "Question" element, not the "QuestionItem"
    /// </summary>
    public XElement Serialize(Question item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionItem", GetIdentityElements(item));
        // Serialized as element in 3.3, extension in 3.2
        if (item.InterviewerInstructions.HasValue)
        {
            var attr = new UserAttribute { Key = (CodeValue)"extension:QuestionInstruction", Value = (CodeValue)item.InterviewerInstructions.ToJson() };
            element.Add(GetUserAttributeType(attr));
        }

        // For DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            // Represented variables
            if (item.RepresentedVariables.Count > 0)
            {
                // The represented variables are stored as a JSON array of their URNs, not as
                // inline content.
                var attr = new UserAttribute { Key = (CodeValue)"extension:RepresentedVariables", Value = (CodeValue)JsonConvert.SerializeObject(item.RepresentedVariables.ToUrns()) };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Label.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Label", Value = (CodeValue)item.Label.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Description.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Description", Value = (CodeValue)item.Description.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        // The attribute is written only when the estimated time is non-zero and at least one
        // millisecond. Anything smaller would print as "0.000" in F3 format. Negative durations
        // are also skipped. Invariant culture keeps the decimal point as "." whatever the machine
        // locale, so 90.5 seconds becomes "90.500".
        if (item.EstimatedTime.Ticks != 0)
        {
            if (item.EstimatedTime.TotalSeconds >= 0.001)
            {
                element.Add(new XAttribute("estimatedSecondsResponseTime",
                    item.EstimatedTime.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionItemName", item.ItemName));

        // Label and description not present in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        element.Add(
            GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        element.Add(
            GetDynamicText(NamespaceDataCollection + "QuestionText", item.QuestionText),

            // Question Intent
            GetStructuredString(NamespaceDataCollection + "QuestionIntent", item.QuestionIntent)
            );

        // Individual response domains
        if (item.ResponseDomains.Count > 1)
        {
            var domains = new XElement(NamespaceDataCollection + "StructuredMixedResponseDomain");
            foreach (var domain in item.ResponseDomains)
            {
                var inMixed = new XElement(NamespaceDataCollection + "ResponseDomainInMixed");

                var domainElement = GetResponseDomainType(domain, item);
                // A ResponseText domain is added directly to StructuredMixedResponseDomain rather
                // than wrapped in ResponseDomainInMixed, so the inMixed element built above is
                // left unused for it, and any attachment location built below for a text domain is
                // attached to that unused wrapper and never reaches the output.
                if (domain is ResponseText)
                {
                    // From the DDI spec: The ResponseDomainInMixed must be an external reference,
                    // and must not be an in-line ResponseText domain, however, the system always does this.
                    domains.Add(domainElement!);
                }
                else
                {
                    inMixed.Add(domainElement!);
                    domains.Add(inMixed);
                }

                // Process attachemnt locations. These are part of ResponseDomainInMixed.
                if (domain.AttachedToCodes.Count > 0 ||
                    (domain.AttachedToValues is not null && domain.AttachedToValues.Count > 0))
                {
                    var location = new XElement(NamespaceDataCollection + "AttachmentLocation");

                    // Code List
                    if (domain.AttachedToCodes.Count > 0)
                    {
                        foreach (var code in domain.AttachedToCodes)
                        {
                            location.Add(GetCustomReferenceType(NamespaceReusable + "CodeReference",
                                code.AgencyId, code.Identifier, code.Version, "Code", true));
                        }
                    }

                    // Specific Values
                    if (domain.AttachedToValues is not null && domain.AttachedToValues.Count > 0)
                    {
                        foreach (var val in domain.AttachedToValues)
                        {
                            location.Add(new XElement(NamespaceDataCollection + "DomainSpecificValue",
                                val.AttachmentDomain.HasValue
                                    ? new XAttribute("attachmentDomain", val.AttachmentDomain.Value)
                                    : null,
                                // Values are grouped together into one "DomainSpecificValue" element. 
                                val.Values.Select(x => new XElement(NamespaceReusable + "Value", x))
                                )
                            );
                        }
                    }

                    inMixed.Add(location);
                }
            }

            element.Add(domains);
        }
        else if (item.ResponseDomains.Count == 1)
        {
            element.Add(GetResponseDomainType(item.ResponseDomains[0], item));
        }

        // Response cardinality
        var notTextResponseCount = item.ResponseDomains.Where(x => x is not ResponseText).Count();
        if (item.MultipleResponseDomainType == MultipleResponseDomainType.MultipleResponse)
        {
            // MultipleResponse always writes a fixed cardinality of 1..1 regardless of how many
            // domains exist. Any other MultipleResponseDomainType value writes no cardinality
            // element at all.
            element.Add(GetResponseCardinalityType(1, 1));
        }
        else if (item.MultipleResponseDomainType == MultipleResponseDomainType.All)
        {
            element.Add(GetResponseCardinalityType(notTextResponseCount, notTextResponseCount));
        }
        else if (item.MultipleResponseDomainType == MultipleResponseDomainType.Some)
        {
            element.Add(GetResponseCardinalityType(1, notTextResponseCount));
        }

        foreach (var concept in item.Concepts)
        {
            element.Add(GetReferenceType(NamespaceReusable + "ConceptReference", concept));
        }
        // DDI 3.2 always inlines each aid as an OtherMaterial element. DDI 3.3 wraps each aid in
        // its own ExternalAid element holding either a reference or inline content. Any other
        // schema version writes nothing for aids.
        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }

        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }

        // Represented variables appear as references or inline elements only in DDI 3.3; for 3.2
        // they were already written as a user attribute above.
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            foreach (var rv in item.RepresentedVariables)
            {
                element.Add(
                    GetReferenceOrInline(
                    rv,
                    // First, try serialize as a reference. If the id is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "RepresentedVariableReference", x),
                    x => Serialize(x)));
            }
        }

        return element;
    }

    public XElement Serialize(QuestionActivity item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionConstruct", GetIdentityElements(item));

        // The layout is stored as a user attribute, using the enum name as its value.
        if (item.MultipleChoiceLayout != null)
        {
            var attr = new UserAttribute
            {
                Key = (CodeValue)QuestionActivity.MultipleChoiceLayoutKey,
                Value = (CodeValue)item.MultipleChoiceLayout.Value.ToString()
            };
            element.Add(GetUserAttributeType(attr));
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description));

        element.Add(
            GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
            GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }
        if (item.OtherInterviewerInstruction is not null)
        {
            element.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", item.OtherInterviewerInstruction));
        }

        // This is the "construct" or wave-specific version of the question.
        if (item.Question is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.Question));
        }
        else if (item.QuestionGrid is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.QuestionGrid));
        }
        else if (item.QuestionBlock is not null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "QuestionReference", item.QuestionBlock));
        }

        // The false flag is passed through for both unit code values.
        element.Add(GetCodeValueType(NamespaceDataCollection + "ResponseUnit", item.ResponseUnit, false));
        element.Add(GetCodeValueType(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit, false));

        return element;
    }

    public XElement Serialize(QuestionBlock item)
    {
        var element = new XElement(NamespaceDataCollection + "QuestionBlock", GetIdentityElements(item));

        // Same rule as for questions: only non-zero durations of at least one millisecond are
        // written, formatted with three decimals in invariant culture.
        if (item.EstimatedTime.Ticks != 0)
        {
            if (item.EstimatedTime.TotalSeconds >= 0.001)
            {
                element.Add(new XAttribute("estimatedSecondsResponseTime",
                    item.EstimatedTime.TotalSeconds.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)));
            }
        }

        // Serialized as element in 3.3, extension in 3.2
        if (item.InterviewerInstructions.HasValue)
        {
            var attr = new UserAttribute { Key = (CodeValue)"extension:QuestionInstruction", Value = (CodeValue)item.InterviewerInstructions.ToJson() };
            element.Add(GetUserAttributeType(attr));
        }

        // For DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            if (!item.Label.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Label", Value = (CodeValue)item.Label.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }

            if (!item.Description.IsEmpty)
            {
                var attr = new UserAttribute { Key = (CodeValue)"extension:Description", Value = (CodeValue)item.Description.ToJson() };
                element.Add(GetUserAttributeType(attr));
            }
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        element.Add(
            GetInternationalString(NamespaceDataCollection + "QuestionBlockName", item.ItemName));

        // Label and description not present in DDI 3.2
        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
        }

        element.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));

        element.Add(GetBindings(item.Bindings));

        element.Add(
            GetStructuredString(NamespaceDataCollection + "QuestionBlockIntent", item.QuestionIntent)
            );

        foreach (var member in item.Items)
        {
            // Stimulus material takes precedence over a question or grid on the same member, and a
            // member with none of the three writes nothing. For DDI 3.2 the material is inlined;
            // for every other version it is wrapped in StimulusMaterial with a reference or inline
            // content.
            if (member.StimulusMaterial is not null)
            {
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    element.Add(GetOtherMaterialType(NamespaceDataCollection + "StimulusMaterial", member.StimulusMaterial, item));
                }
                else
                {
                    var externalAid = new XElement(NamespaceDataCollection + "StimulusMaterial");
                    externalAid.Add(GetReferenceOrInline(
                        member.StimulusMaterial,
                        // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                        x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                        x => Serialize33(x)));
                    element.Add(externalAid);
                }
            }
            else if (member.Question is not null)
            {
                element.Add(GetReferenceType(NamespaceDataCollection + "QuestionItemReference", member.Question));
            }
            else if (member.QuestionGrid is not null)
            {
                element.Add(GetReferenceType(NamespaceDataCollection + "QuestionGridReference", member.QuestionGrid));
            }
        }

        // The QuestionSequence element is always added. If QuestionOrder matches none of the
        // listed values, it is written empty.
        var sequence = new XElement(NamespaceDataCollection + "QuestionSequence");
        if (item.QuestionOrder == SequenceExecutionOrder.InOrderOfAppearance)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "InOrderOfAppearance"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Random)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Random"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Rotate)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Rotate"));
        }
        else if (item.QuestionOrder == SequenceExecutionOrder.Other)
        {
            sequence.Add(new XElement(NamespaceDataCollection + "ItemSequenceType", "Other"));
        }
        element.Add(sequence);

        element.Add(GetReferenceTypes(NamespaceReusable + "ConceptReference", item.Concepts));

        foreach (var material in item.ExternalAids)
        {
            // In DDI 3.2, this element may appear multiple times, and contains an inline other material element.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
                externalAid.Add(GetReferenceOrInline(
                    material,
                    // First, try serialize as a reference. If the agency is the same as the schema this will fail.
                    x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                    x => Serialize33(x)));
                element.Add(externalAid);
            }
        }

        return element;
    }
}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
  public partial class Ddi32Serializer : Ddi32Base
  {
    /// <summary>
    /// Builds a DDI QuestionGrid; the element order below follows the schema sequence, so
    /// attributes first, then extensions, name, parameters, text, dimensions, response domains and
    /// references.
    /// </summary>
    public XElement Serialize(QuestionGrid item)
    {
      var rtn = new XElement(NamespaceDataCollection + "QuestionGrid", GetIdentityElements(item));
      // A zero or sub-millisecond time would print as 0.000 with "F3", so it is left out; for
      // example 90 seconds is written as "90.000".
      if (item.EstimatedTime.Ticks != 0 && item.EstimatedTime.TotalSeconds >= 0.001)
      {
        rtn.Add(new XAttribute("estimatedSecondsResponseTime", (item.EstimatedTime.TotalSeconds).ToString("F3", CultureInfo.InvariantCulture)));
      }
      if (item.InterviewerInstructions.HasValue)
      {
        var custom = new UserAttribute();
        custom.Key = new CodeValue() { Value = "extension:QuestionInstruction" };
        custom.Value = new CodeValue() { Value = item.InterviewerInstructions.ToJson() };
        rtn.Add(GetUserAttributeType(custom));
      }
      if (item.QuestionGridType is not null)
      {
        UserAttribute attribute = new UserAttribute()
        {
          Key = new CodeValue() { Value = QuestionGrid.QuestionGridTypeKey },
          Value = new CodeValue() { Value = item.QuestionGridType.Value.ToString() },
        };
        rtn.Add(GetUserAttributeType(attribute));
      }
      // Under DDI 3.3 the label, description and represented variables are written as real
      // elements further down, so these extension copies exist only for 3.2.
      if (SchemaVersion == DdiSchemaVersion.DDI32)
      {
        // DDI 3.2 does not support the labels, descriptions or represented variables on a grid.

        // These are added to extended attributes to support roundtrips
        if (item.RepresentedVariables.Count > 0)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:RepresentedVariables" };
          extension.Value = new CodeValue() { Value = JsonConvert.SerializeObject(item.RepresentedVariables.ToUrns()) };
          rtn.Add(GetUserAttributeType(extension));
        }

        if (!item.Label.IsEmpty)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:Label" };
          extension.Value = new CodeValue() { Value = item.Label.ToJson() };
          rtn.Add(GetUserAttributeType(extension));
        }

        if (!item.Description.IsEmpty)
        {
          var extension = new UserAttribute();
          extension.Key = new CodeValue() { Value = "extension:Description" };
          extension.Value = new CodeValue() { Value = item.Description.ToJson() };
          rtn.Add(GetUserAttributeType(extension));
        }
      }

      // CA-805: Add custom fields
      AddCustomFields(rtn, item);

      // CA-1081
      AddVersionDescription(rtn, item);

      rtn.Add(GetInternationalString(NamespaceDataCollection + "QuestionGridName", item.ItemName));

      if (SchemaVersion == DdiSchemaVersion.DDI33)
      {
        rtn.Add(
          GetStructuredString(NamespaceReusable + "Label", item.Label),
          GetStructuredString(NamespaceReusable + "Description", item.Description)
        );
      }

      rtn.Add(GetParameters(NamespaceReusable + "InParameter", item.InParameters, item));
      rtn.Add(GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));
      rtn.Add(GetBindings(item.Bindings));

      rtn.Add(GetDynamicText(NamespaceDataCollection + "QuestionText", item.QuestionText));
      rtn.Add(GetStructuredString(NamespaceDataCollection + "QuestionIntent", item.QuestionIntent));

      // Rank is one-based, so the first dimension in the list is written with rank 1.
      for (int i = 1; i <= item.Dimensions.Count; i++)
      {
        QuestionGridDimension d = item.Dimensions[i - 1];
        XElement dim = new XElement(NamespaceDataCollection + "GridDimension",
          // Roster xsi:type="Roster" or CodeDomain xsi:type="CodeDomain"
          new XAttribute("rank", i),
          d.ShouldCodeBeDisplayed ? null : new XAttribute("displayCode", d.ShouldCodeBeDisplayed), // Only add when exceptional
          d.ShouldLabelBeDisplayed ? null : new XAttribute("displayLabel", d.ShouldLabelBeDisplayed) // Only add when exceptional
        );
        // A dimension with no code domain is treated as a roster, so Roster must be set whenever
        // CodeDomain is null.
        if (d.CodeDomain is not null)
        {
          dim.Add(GetCodeDomainType(d.CodeDomain));
        }
        else
        {
          XElement roster = new XElement(NamespaceDataCollection + "Roster",
            new XAttribute("baseCodeValue", d.Roster.FirstValue),
            new XAttribute("codeIterationValue", d.Roster.IterationValue),
            new XAttribute("minimumRequired", d.Roster.MinimumRequired),
            d.Roster.MaximumAllowed is null ? null : new XAttribute("maximumAllowed", d.Roster.MaximumAllowed.Value)
            );
          roster.Add(GetStructuredString(NamespaceReusable + "Label", d.Roster.Label));
          dim.Add(roster);
        }

        rtn.Add(dim);
      }

      // Serialize NoDataByDefinition and one or more response domains
      if (item.ResponseDomains.Count > 1 || item.ResponseDomains.Any(x => x.GridAttachments.Any()))
      {
        var smr = new XElement(NamespaceDataCollection + "StructuredMixedGridResponseDomain");
        foreach (var cell in item.ResponseDomains)
        {
          // A NoDataByDefinition cell has no domain of its own, so each of its attachments becomes
          // a separate NoDataByDefinition element.
          if (cell is NoDataByDefinition)
          {
            foreach (var attachment in cell.GridAttachments)
            {
              var ga = GetGridAttachment(attachment, NamespaceDataCollection + "NoDataByDefinition");
              smr.Add(ga);
            }
          }
          else
          {
            XElement rdInMixed;
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
              rdInMixed = new XElement(NamespaceDataCollection + "GridResponseDomain", GetResponseDomainType(cell, item));
            }
            else
            {
              rdInMixed = new XElement(NamespaceDataCollection + "GridResponseDomainInMixed", GetResponseDomainType(cell, item));
            }
            foreach (var attachment in cell.GridAttachments)
            {
              var ga = GetGridAttachment(attachment, NamespaceDataCollection + "GridAttachment");
              rdInMixed.Add(ga);
            }
            smr.Add(rdInMixed);
          }
        }

        // Under 3.3 the mixed domain is padded with empty NoDataByDefinition elements up to two
        // entries; one domain with attachments gets one pad.
        if (SchemaVersion == DdiSchemaVersion.DDI33 && item.ResponseDomains.Count < 2)
        {
          for (int i = item.ResponseDomains.Count; i < 2; i++)
          {
            XElement rdInMixed = new XElement(NamespaceDataCollection + "NoDataByDefinition");
            smr.Add(rdInMixed);
          }

        }
        rtn.Add(smr);

      }
      else if (item.ResponseDomains.Count == 1)
      {
        rtn.Add(GetResponseDomainType(item.ResponseDomains[0], item));
      }

      foreach (var concept in item.Concepts)
      {
        rtn.Add(GetReferenceType(NamespaceReusable + "ConceptReference", concept, null));
      }

      foreach (var material in item.ExternalAids)
      {
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
          rtn.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", material, item));
        }
        else if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
          var externalAid = new XElement(NamespaceDataCollection + "ExternalAid");
          externalAid.Add(GetReferenceOrInline(material,
            (x) => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
            (x) => Serialize33(x)
          ));

          rtn.Add(externalAid);
        }
      }

      foreach (var instruction in item.InterviewerInstructionReferences)
      {
        rtn.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference", instruction, null));
      }

      // Represented variables go here only for 3.3; under 3.2 they were already stored as an
      // extension of URNs.
      if (SchemaVersion == DdiSchemaVersion.DDI33)
      {
        foreach (var variable in item.RepresentedVariables)
        {
          rtn.Add(GetReferenceOrInline(variable,
            (x) => GetReferenceType(NamespaceReusable + "RepresentedVariableReference", x),
            (x) => Serialize(x)
          ));
        }
      }

      return rtn;
    }

    /// <summary>
    /// Writes one attachment as coordinate sets; each SelectDimension always carries rank and
    /// allValues, while blank or whitespace-only specific values and range bounds are omitted.
    /// </summary>
    private XElement GetGridAttachment(QuestionGridAttachment gridAttachment, XName rootElementName)
    {
      var e = new XElement(rootElementName);
      foreach (CellCoordinatesAsDefined cellCoordinate in gridAttachment.CellCoordinatesAsDefined)
      {
        var element = new XElement(NamespaceDataCollection + "CellCoordinatesAsDefined");
        foreach (SelectDimension selectDimension in cellCoordinate.SelectDimensions)
        {
          var select = new XElement(NamespaceDataCollection + "SelectDimension");
          select.Add(new XAttribute("rank", selectDimension.Rank));
          select.Add(new XAttribute("allValues", selectDimension.AllValues));
          if (!String.IsNullOrWhiteSpace(selectDimension.SpecificValue))
          {
            select.Add(new XAttribute("specificValue", selectDimension.SpecificValue));
          }

          if (!String.IsNullOrWhiteSpace(selectDimension.RangeMinimum))
          {
            select.Add(new XAttribute("rangeMinimum", selectDimension.RangeMinimum));
          }

          if (!String.IsNullOrWhiteSpace(selectDimension.RangeMaximum))
          {
            select.Add(new XAttribute("rangeMaximum", selectDimension.RangeMaximum));
          }
          element.Add(select);
        }

        e.Add(element);
      }

      return e;
    }

  }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Methods for serializing DDI to XML.
    /// </summary>
    public partial class Ddi32Serializer : Ddi32Base
    {
        #region Groups

        /// <summary>
        /// Builds a Group element for either schema version. Pass groupElementName to emit the same
        /// content under another name, which the 3.2 branch uses to write inline SubGroups as
        /// SubGroup elements.
        /// </summary>
        public XElement Serialize(Group item, XName groupElementName = null)
        {
            // A null name always means the standard Group element, so callers can pass null
            // explicitly and get the default.
            if (groupElementName == null)
            {
                groupElementName = NamespaceGroup + "Group";
            }

            // Identity elements go in first so that they precede every user attribute, custom
            // field and child element added below.
            XElement element = new XElement(groupElementName, GetIdentityElements(item));

            // Write out extended property fields.
            if (item.RelatedGroupTypes.Count > 0)
            {
                // RelatedGroupTypes has no native place in the schema, so it travels as a single
                // JSON string in a user attribute. Null members are dropped, dates are written as
                // UTC, and identifiers pass through IdentifierConverter. An empty list writes
                // nothing at all.
                UserAttribute extRelGroups = new UserAttribute
                {
                    Key = "extension:RelatedGroupTypes",
                    Value = JsonConvert.SerializeObject(item.RelatedGroupTypes, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                        Converters = { new IdentifierConverter() }
                    })
                };

                element.Add(GetUserAttributeType(extRelGroups));
            }

            // Null means no attribute is written. An empty string is not null, so it is still
            // written as an attribute.
            if (item.InformationClassificationType != null)
            {
                UserAttribute extInfoClass = new UserAttribute
                {
                    Key = "extension:InformationClassificationType",
                    Value = item.InformationClassificationType
                };

                element.Add(GetUserAttributeType(extInfoClass));
            }

            if (item.LevelOfInformationClassification != null)
            {
                UserAttribute extInfoClassLevel = new UserAttribute
                {
                    Key = "extension:LevelOfInformationClassification",
                    Value = item.LevelOfInformationClassification
                };

                element.Add(GetUserAttributeType(extInfoClassLevel));
            }

            // In 3.2 the general data formats and the type of item are stored as extension
            // attributes. In 3.3, SerializeCommon writes them as TypeOfGroup and GeneralDataFormat
            // elements instead, so the same value is never written twice.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                // One user attribute is written per format, each with the same key, so duplicate
                // formats produce duplicate attributes.
                foreach (var gdf in item.GeneralDataFormat)
                {
                    UserAttribute extGeneralDataFormat = new UserAttribute
                    {
                        Key = "extension:GeneralDataFormat",
                        Value = gdf
                    };

                    element.Add(GetUserAttributeType(extGeneralDataFormat));
                }

                if (item.TypeOfItem != null)
                {
                    UserAttribute extTypeOfItem = new UserAttribute
                    {
                        Key = "extension:TypeOfItem",
                        Value = item.TypeOfItem
                    };

                    element.Add(GetUserAttributeType(extTypeOfItem));
                }
            }

            // Custom fields and the version description are added before SerializeCommon, which
            // keeps them ahead of the citation and the other common content in the output.
            AddCustomFields(element, item);

            AddVersionDescription(element, item);
            // The common content must follow the user attributes and precede the study unit and
            // sub-group children, so this call stays between them.
            this.SerializeCommon(item, element);

            // Each relationship becomes an attribute holding a letter prefix and the enum's
            // integer value. For example, a TimeRelationship whose integer value is 2 gives
            // time="T2". The None value writes no attribute.
            if (item.TimeRelationship != TimeGroupRelationship.None)
            {
                element.Add(new XAttribute("time", "T" + ((int)item.TimeRelationship).ToString()));
            }

            if (item.InstrumentRelationship != InstrumentGroupRelationship.None)
            {
                element.Add(new XAttribute("instrument", "I" + ((int)item.InstrumentRelationship).ToString()));
            }

            if (item.PanelRelationship != PanelGroupRelationship.None)
            {
                element.Add(new XAttribute("panel", "P" + ((int)item.PanelRelationship).ToString()));
            }

            if (item.GeographyRelationship != GeographyGroupRelationship.None)
            {
                element.Add(new XAttribute("geography", "G" + ((int)item.GeographyRelationship).ToString()));
            }

            if (item.DataSetRelationship != DataSetGroupRelationship.None)
            {
                element.Add(new XAttribute("dataSet", "D" + ((int)item.DataSetRelationship).ToString()));
            }

            if (item.LanguageRelationship != LanguageGroupRelationship.None)
            {
                element.Add(new XAttribute("language", "L" + ((int)item.LanguageRelationship).ToString()));
            }

            // Study units are written either as references or inline, as GetReferenceOrInline
            // decides. The same element name is used in both schema versions.
            element.Add(this.GetReferenceOrInline(
                        item.StudyUnits,
                        x => this.GetReferenceType(NamespaceReusable + "StudyUnitReference", x),
                        x => this.Serialize(x)));

            // 3.2 has a distinct SubGroup construct. Inline children are written through this same
            // method with the element name SubGroup, so the SubGroup-specific extras in
            // Serialize(SubGroup), such as ResourcePackageReferences, are not written here.
            // References use SubGroupReference with the element name SubGroup.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(this.GetReferenceOrInline(
                            item.SubGroups,
                            x => this.GetReferenceType(NamespaceGroup + "SubGroupReference", x, typeOfObject: "SubGroup"),
                            x => this.Serialize(x, NamespaceGroup + "SubGroup")));
            }
            else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // 3.3 has no SubGroup, so sub-groups are written as nested Groups and referenced
                // with the generic GroupReference.
                element.Add(this.GetReferenceOrInline(
                              item.SubGroups,
                              x => this.GetReferenceType(NamespaceReusable + "GroupReference", x),
                              x => this.Serialize(x, groupElementName: null)));
            }

            return element;
        }

        /// <summary>
        /// Builds a SubGroup element for 3.2. For 3.3 the call is routed to the Group serializer,
        /// because that version has no SubGroup element.
        /// </summary>
        public XElement Serialize(SubGroup item)
        {
            // The cast only changes which overload is chosen, so a 3.3 SubGroup comes out as a
            // plain Group named by the default element name.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                // In version 3.3, there is no SubGroup. So we just serialize the SubGroup as a Group.
                return Serialize((Group)item, groupElementName: null);
            }

            XElement element = new XElement(NamespaceGroup + "SubGroup", GetIdentityElements(item));

            // Write out extended property fields.
            if (item.RelatedGroupTypes.Count > 0)
            {
                UserAttribute extRelGroups = new UserAttribute
                {
                    Key = "extension:RelatedGroupTypes",
                    Value = JsonConvert.SerializeObject(item.RelatedGroupTypes, new JsonSerializerSettings()
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                        Converters = { new IdentifierConverter() }
                    })
                };

                element.Add(GetUserAttributeType(extRelGroups));
            }

            // Sub-groups do not get RequiredResourcePackages, because SerializeCommon skips it
            // when isSubGroup is set. Their resource packages are kept instead as a JSON array of
            // URNs in this extension attribute.
            if (item.ResourcePackages.Count > 0)
            {
                UserAttribute extResourcePackageRefs = new UserAttribute
                {
                    Key = "extension:ResourcePackageReferences",
                    Value = JsonConvert.SerializeObject(item.ResourcePackages.ToUrns())
                };

                element.Add(GetUserAttributeType(extResourcePackageRefs));
            }

            if (item.InformationClassificationType != null)
            {
                UserAttribute extInfoClass = new UserAttribute
                {
                    Key = "extension:InformationClassificationType",
                    Value = item.InformationClassificationType
                };

                element.Add(GetUserAttributeType(extInfoClass));
            }

            if (item.LevelOfInformationClassification != null)
            {
                UserAttribute extInfoClassLevel = new UserAttribute
                {
                    Key = "extension:LevelOfInformationClassification",
                    Value = item.LevelOfInformationClassification
                };

                element.Add(GetUserAttributeType(extInfoClassLevel));
            }

            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                foreach (var gdf in item.GeneralDataFormat)
                {
                    UserAttribute extGeneralDataFormat = new UserAttribute
                    {
                        Key = "extension:GeneralDataFormat",
                        Value = gdf
                    };

                    element.Add(GetUserAttributeType(extGeneralDataFormat));
                }

                if (item.TypeOfItem != null)
                {
                    UserAttribute extTypeOfItem = new UserAttribute
                    {
                        Key = "extension:TypeOfItem",
                        Value = item.TypeOfItem
                    };

                    element.Add(GetUserAttributeType(extTypeOfItem));
                }
            }

            AddCustomFields(element, item);

            AddVersionDescription(element, item);
            // isSubGroup suppresses the RequiredResourcePackages element. Without it the packages
            // would appear both here and in the extension attribute above.
            this.SerializeCommon(item, element, isSubGroup: true);

            element.Add(this.GetReferenceOrInline(
                        item.StudyUnits,
                        x => this.GetReferenceType(NamespaceReusable + "StudyUnitReference", x),
                        x => this.Serialize(x)));

            // Nested sub-groups always go through Serialize(SubGroup), which is reached only on
            // the 3.2 path, since 3.3 returns earlier.
            element.Add(this.GetReferenceOrInline(
                        item.SubGroups,
                        x => this.GetReferenceType(NamespaceGroup + "SubGroupReference", x),
                        x => this.Serialize(x)));

            return element;
        }

        /// <summary>
        /// Writes the content shared by study units, groups and sub-groups in a fixed order.
        /// Elements added here come out in that same order, so a new element has to be inserted at
        /// the position the schema expects rather than appended.
        /// </summary>
        private void SerializeCommon(StudyBase item, XElement element, bool isSubGroup = false)
        {
            // For 3.3 the type of item comes first as a code value, named after the concrete type.
            // Any other StudyBase subtype gets no type element here.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                if (item is Group)
                {
                    element.Add(GetCodeValueType(NamespaceGroup + "TypeOfGroup", item.TypeOfItem));
                }
                else if (item is StudyUnit)
                {
                    element.Add(GetCodeValueType(NamespaceStudyUnit + "TypeOfStudyUnit", item.TypeOfItem));
                }
            }

            element.Add(GetCitationType(item.DublinCoreMetadata));
            element.Add(GetStructuredString(NamespaceReusable + "Abstract", item.StudyAbstract));
            element.Add(GetAuthorizationSources(item.AuthorizationSources));

            // DefiningConceptReference, InformationClassificationReference, GeneralDataFormat and
            // PhysicalInstanceGroups are written only for 3.3, each at its own position in the
            // order.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "DefiningConceptReference", item.DefiningConcept));
            }

            element.Add(this.GetReferenceType(NamespaceReusable + "UniverseReference", item.StudyUniverse));
            element.Add(GetSeriesStatement(item.SeriesStatement));

            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(this.GetReferenceTypes(NamespaceReusable + "InformationClassificationReference", item.InformationClassifications));
            }

            element.Add(this.GetReferenceTypes(NamespaceReusable + "QualityStatementReference", item.QualityStatements));

            element.Add(this.GetFundingInformations(item.FundingSources));
            element.Add(GetStructuredString(NamespaceReusable + "Purpose", item.Purpose));
            element.Add(GetCoverage(item.Coverage, item));

            foreach (var unit in item.AnalysisUnits)
            {
                element.Add(this.GetCodeValueType(NamespaceReusable + "AnalysisUnit", unit));
            }

            element.Add(this.GetInternationalString(NamespaceReusable + "AnalysisUnitsCovered", item.AnalysisUnitsCovered));

            foreach (var kind in item.KindsOfData)
            {
                element.Add(this.GetCodeValueType(NamespaceReusable + "KindOfData", kind));
            }

            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                foreach (var gdf in item.GeneralDataFormat)
                {
                    element.Add(this.GetCodeValueType(NamespaceReusable + "GeneralDataFormat", gdf));
                }
            }

            // OtherMaterial is written only for 3.2.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
            }

            if (!isSubGroup)
            {
                // When there are no packages, null is added, which XElement.Add ignores, so no
                // empty RequiredResourcePackages wrapper is produced.
                element.Add(item.ResourcePackages.Count > 0 ? new XElement(
                    NamespaceReusable + "RequiredResourcePackages",
                    this.GetReferenceTypes(NamespaceReusable + "ResourcePackageReference", item.ResourcePackages)) : null);
            }

            element.Add(GetEmbargos(NamespaceReusable + "Embargo", item.Embargos, item));

            element.Add(this.GetReferenceOrInline(
                            item.ConceptualComponents,
                            x => this.GetReferenceType(NamespaceReusable + "ConceptualComponentReference", x),
                            x => this.Serialize(x)));

            element.Add(this.GetReferenceOrInline(
                            item.DataCollections,
                            x => this.GetReferenceType(NamespaceReusable + "DataCollectionReference", x),
                            x => this.Serialize(x)));

            element.Add(this.GetReferenceOrInline(
                            item.LogicalProducts,
                            x => this.GetReferenceType(NamespaceReusable + "LogicalProductReference", x),
                            x => this.Serialize(x)));

            element.Add(this.GetReferenceOrInline(
                            item.PhysicalProducts,
                            x => this.GetReferenceType(NamespaceReusable + "PhysicalDataProductReference", x),
                            x => this.Serialize(x)));

            element.Add(this.GetReferenceOrInline(
                            item.PhysicalInstances,
                            x => this.GetReferenceType(NamespaceReusable + "PhysicalInstanceReference", x),
                            x => this.Serialize(x)));

            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(this.GetReferenceOrInline(
                                item.PhysicalInstanceGroups,
                                x => this.GetReferenceType(NamespaceReusable + "PhysicalInstanceGroupReference", x),
                                x => this.Serialize33(x)));
            }

            element.Add(this.GetReferenceOrInline(
                            item.Archives,
                            x => this.GetReferenceType(NamespaceReusable + "ArchiveReference", x),
                            x => this.Serialize(x)));
        }

        /// <summary>
        /// Writes a CustomUntilActivity as a RepeatUntil construct. The loop condition is written
        /// as UntilCondition and the repeated body as UntilConstructReference, so the body is
        /// referenced rather than written inline.
        /// </summary>
        public XElement Serialize(CustomUntilActivity item)
        {
            XElement element = new XElement(NamespaceDataCollection + "RepeatUntil", GetIdentityElements(item));

            AddCustomFields(element, item);
            AddVersionDescription(element, item);

            // Name, label and description are added as one group, in the order shown. An element
            // that comes back null is skipped by Add.
            element.Add(new object[]
            {
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
            });

            element.Add(GetParameters(NamespaceReusable + "InParameter", item.InParameters, item));
            element.Add(GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item));
            element.Add(GetBindings(item.Bindings));

            // 3.2 writes each external aid as an OtherMaterial element named ExternalAid. 3.3
            // wraps a reference or an inline OtherMaterial inside an ExternalAid element.
            foreach (var otherMaterial in item.ExternalAids)
            {
                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    element.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", otherMaterial, item));
                }
                else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    XElement otherMaterialElement = new XElement(NamespaceDataCollection + "ExternalAid");
                    otherMaterialElement.Add(this.GetReferenceOrInline(
                        otherMaterial,
                        x => this.GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                        x => this.Serialize33(x)));

                    element.Add(otherMaterialElement);
                }
            }

            // Null is checked here explicitly, before the reference is requested.
            if (item.OtherInterviewerInstruction != null)
            {
                element.Add(this.GetReferenceType(
                    NamespaceDataCollection + "InterviewerInstructionReference",
                    item.OtherInterviewerInstruction));
            }

            element.Add(GetCommandCode(NamespaceDataCollection + "UntilCondition", item.Condition, item));

            element.Add(this.GetReferenceType(
                NamespaceDataCollection + "UntilConstructReference",
                item.ChildSequence));

            return element;
        }

        #endregion

        #region Logical Product

        /// <summary>
        /// Writes a Variable. The flag attributes come first, then the extension attributes, then
        /// the naming elements, then the references and the representation, in that order.
        /// </summary>
        public XElement Serialize(Variable item)
        {
            XElement element = new XElement(NamespaceLogical + "Variable", GetIdentityElements(item));

            // These flags are written only when true, so a false value and a missing attribute
            // mean the same thing.
            if (item.IsWeight)
            {
                element.Add(new XAttribute("isWeight", true));
            }

            if (item.IsTemporal)
            {
                element.Add(new XAttribute("isTemporal", true));
            }

            if (item.IsGeographic)
            {
                element.Add(new XAttribute("isGeographic", true));
            }

            AddCustomFields(element, item);

            // Position and width values are written only when they are set, using the current
            // culture's default integer formatting.
            if (item.StartPosition.HasValue)
            {
                UserAttribute extStartPosition = new UserAttribute
                {
                    Key = Variable.StartPositionKey,
                    Value = item.StartPosition.Value.ToString()
                };

                element.Add(GetUserAttributeType(extStartPosition));
            }

            if (item.EndPosition.HasValue)
            {
                UserAttribute extEndPosition = new UserAttribute
                {
                    Key = Variable.EndPositionKey,
                    Value = item.EndPosition.Value.ToString()
                };

                element.Add(GetUserAttributeType(extEndPosition));
            }

            if (item.ArrayPosition.HasValue)
            {
                UserAttribute extArrayPosition = new UserAttribute
                {
                    Key = Variable.ArrayPositionKey,
                    Value = item.ArrayPosition.Value.ToString()
                };

                element.Add(GetUserAttributeType(extArrayPosition));
            }

            if (item.Width.HasValue)
            {
                UserAttribute extWidth = new UserAttribute
                {
                    Key = Variable.WidthKey,
                    Value = item.Width.Value.ToString()
                };

                element.Add(GetUserAttributeType(extWidth));
            }

            if (item.StorageFormat != null)
            {
                UserAttribute extStorageFormat = new UserAttribute
                {
                    Key = Variable.StorageFormatKey,
                    Value = item.StorageFormat
                };

                element.Add(GetUserAttributeType(extStorageFormat));
            }

            // Both frequency flags are always written, even when false, so readers always find an
            // explicit "True" or "False" string from bool.ToString.
            UserAttribute extCalcFrequenciesValid = new UserAttribute
            {
                Key = Variable.ShouldCalculateFrequenciesForValidValuesKey,
                Value = item.ShouldCalculateFrequenciesForValidValues.ToString()
            };
            element.Add(GetUserAttributeType(extCalcFrequenciesValid));

            UserAttribute extCalcFrequenciesInvalid = new UserAttribute
            {
                Key = Variable.ShouldCalculateFrequenciesForInvalidValuesKey,
                Value = item.ShouldCalculateFrequenciesForInvalidValues.ToString()
            };
            element.Add(GetUserAttributeType(extCalcFrequenciesInvalid));

            AddVersionDescription(element, item);

            element.Add(new object[]
            {
                GetInternationalString(NamespaceLogical + "VariableName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            });

            foreach (var sourceVar in item.SourceVariables)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "SourceVariableReference", sourceVar));
            }

            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                element.Add(this.GetReferenceType(NamespaceLogical + "RepresentedVariableReference", item.RepresentedVariable));
            }
            else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "RepresentedVariableReference", item.RepresentedVariable));
            }

            element.Add(this.GetReferenceType(NamespaceReusable + "ConceptualVariableReference", item.ConceptualVariable));

            foreach (var universe in item.Universes)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "UniverseReference", universe));
            }

            element.Add(this.GetReferenceType(NamespaceReusable + "ConceptReference", item.Concept));

            foreach (var question in item.SourceQuestions)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "QuestionReference", question));
            }

            // Question grids and question blocks are written with the same QuestionReference
            // element name as plain questions.
            foreach (var question in item.SourceQuestionGrids)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "QuestionReference", question));
            }

            foreach (var question in item.SourceQuestionBlocks)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "QuestionReference", question));
            }

            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                foreach (var question in item.SourceMeasurements)
                {
                    element.Add(this.GetReferenceType(NamespaceReusable + "MeasurementReference", question));
                }
            }

            // Null, empty or whitespace-only units write nothing, because a null passed to Add is
            // ignored.
            element.Add(string.IsNullOrWhiteSpace(item.ResponseUnit) == false ? new XElement(NamespaceLogical + "SourceUnit", item.ResponseUnit) : null);
            element.Add(string.IsNullOrWhiteSpace(item.AnalysisUnit) == false ? new XElement(NamespaceReusable + "AnalysisUnit", item.AnalysisUnit) : null);

            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(this.GetReferenceType(NamespaceReusable + "UnitTypeReference", item.UnitType));
            }

            // With NotSpecified the whole VariableRepresentation is left out, including the role,
            // the weight, the missing values and the other fields that do not depend on the type.
            if (item.RepresentationType != RepresentationType.Unknown)
            {
                XElement variableRepresentation = new XElement(NamespaceLogical + "VariableRepresentation");

                variableRepresentation.Add(item.Role == null ? null : this.GetCodeValueType(NamespaceLogical + "VariableRole", item.Role));
                // additivity is written using the enum member's name. Renaming a member therefore
                // changes the output.
                variableRepresentation.Add(item.Additivity == AdditivityType.Unspecified ? null : new XAttribute("additivity", item.Additivity.ToString()));

                variableRepresentation.Add(item.WeightVariableReference == null ? null :
                                           this.GetReferenceType(NamespaceReusable + "WeightVariableReference", item.WeightVariableReference));
                variableRepresentation.Add(item.Imputation == null ? null :
                                           this.GetReferenceType(NamespaceLogical + "ImputationReference", item.Imputation));

                // Only one processing instruction reference is written. The general one takes
                // precedence, and the generation one is used only when the general one is null.
                if (item.ProcessingInstructionGeneral != null)
                {
                    variableRepresentation.Add(this.GetReferenceType(
                        NamespaceReusable + "ProcessingInstructionReference",
                        item.ProcessingInstructionGeneral));
                }
                else if (item.ProcessingInstructionGeneration != null)
                {
                    variableRepresentation.Add(this.GetReferenceType(
                        NamespaceReusable + "ProcessingInstructionReference",
                        item.ProcessingInstructionGeneration));
                }

                // This changes the model itself. For 3.3 the measurement unit is copied onto
                // ActiveRepresentation before the representation is built below, so that it can
                // appear there, while 3.2 writes it as a separate element further down.
                // Serializing the item therefore leaves the copied value in place.
                if (this.SchemaVersion == DdiSchemaVersion.DDI33 && !string.IsNullOrWhiteSpace(item.MeasurementUnit))
                {
                    item.ActiveRepresentation.MeasurementUnit = item.MeasurementUnit;
                }

                XElement representationType = null;

                // Any representation type not listed here leaves representationType null, so no
                // representation element is added.
                switch (item.RepresentationType)
                {
                    case RepresentationType.Code:
                        representationType = this.GetCodeRepresentationType(item.CodeRepresentation);
                        break;
                    case RepresentationType.DateTime:
                        representationType = this.GetDateTimeRepresentationType(item.DateTimeRepresentation);
                        break;
                    case RepresentationType.Numeric:
                        representationType = this.GetNumericRepresentationType(item.NumericRepresentation);
                        break;
                    case RepresentationType.Text:
                        representationType = this.GetTextRepresentationType(item.TextRepresentation);
                        break;
                }

                variableRepresentation.Add(representationType);

                variableRepresentation.Add(item.MissingValues == null ? null :
                                           this.GetReferenceType(NamespaceLogical + "MissingValuesReference", item.MissingValues));

                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    variableRepresentation.Add(string.IsNullOrWhiteSpace(item.MeasurementUnit) == false ? new XElement(NamespaceReusable + "MeasurementUnit", item.MeasurementUnit) : null);
                }

                // AggregationMethod is written using the enum member's name, and is omitted when
                // NotSpecified.
                variableRepresentation.Add(item.AggregationMethod == AggregationMethodType.Unspecified ? null : new XElement(NamespaceReusable + "AggregationMethod", item.AggregationMethod.ToString()));

                element.Add(variableRepresentation);
            }

            return element;
        }

        #endregion
    }
}

#region
#endregion
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    using XName = System.Xml.Linq.XName;
    /// <summary>
    ///     Serializes objects to XML in the format of the DDI 3.2 standard.
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         This class is intended to be a loose collection of individual methods, each of which can be used to output a
    ///         specific part of a DDI XML document.
    ///         The individual parts could then be somehow assembled into an actual DDI document, which brings us to:
    ///     </para>
    ///     <para>
    ///         This is all very much a work-in-progress, and "more to come".
    ///         Please don't build anything that depends on these APIs until this disclaimer is removed.
    ///     </para>
    /// </remarks>
    public partial class Ddi32Serializer : Ddi32Base
    {
        /// <summary>
        ///     Serializes an <see cref="VariableScheme" />.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public XElement Serialize(VariableScheme item)
        {
            var result = new XElement(NamespaceLogical + "VariableScheme",
                GetIdentityElements(item));
            // Custom fields and the version description are added right after the identity
            // elements and before the name, label and description, so the element order follows
            // the schema sequence.
            AddCustomFields(result, item);
            AddVersionDescription(result, item);
            result.Add(
                GetInternationalString(NamespaceLogical + "VariableSchemeName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );


            // Variables and groups are written after the names and descriptions, each as a
            // reference or inline according to UseConciseBoundedDescription.
            result.Add(GetReferenceOrInline(item.Variables, x =>
                GetReferenceType(NamespaceReusable + "VariableReference", x),
                x => Serialize(x)
            ));


            result.Add(
                GetReferenceOrInline(item.VariableGroups, x =>
                    GetReferenceType(NamespaceLogical + "VariableGroupReference", x),
                    x => Serialize(x)
                ));

            return result;
        }


        // ReSharper disable once InconsistentNaming
        /// <summary>
        ///     Serializes a <see cref="CustomWhileActivity" />
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        public XElement Serialize(CustomWhileActivity item)
        {
            var result = new XElement(NamespaceDataCollection + "RepeatWhile",
                GetIdentityElements(item));
            AddCustomFields(result, item);
            AddVersionDescription(result, item);
            result.Add(
                GetInternationalString(NamespaceDataCollection + "ConstructName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            result.Add(
                GetParameters(NamespaceReusable + "InParameter", item.InParameters, item),
                GetParameters(NamespaceReusable + "OutParameter", item.OutParameters, item),
                GetBindings(item.Bindings)
            );


            foreach (var aid in item.ExternalAids)
            {
                // Version 3.2 writes each aid inline as an OtherMaterial-style element named
                // ExternalAid, while 3.3 wraps it in an ExternalAid container holding either a
                // reference or an inline item. Any other schema version writes no aids at all.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    result.Add(GetOtherMaterialType(NamespaceDataCollection + "ExternalAid", aid, item));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    var ext = new XElement(NamespaceDataCollection + "ExternalAid");
                    // Inside the 3.3 wrapper the reference-or-inline choice follows the same
                    // global flag as everywhere else.
                    ext.Add(GetReferenceOrInline(aid,
                        x => GetReferenceType(NamespaceReusable + "OtherMaterialReference", x),
                        x => Serialize33(x)));
                    result.Add(ext);
                }
            }

            if (item.OtherInterviewerInstruction != null)
            {
                result.Add(GetReferenceType(NamespaceDataCollection + "InterviewerInstructionReference",
                    item.OtherInterviewerInstruction));
            }

            // The condition is written before the construct reference, so the loop's condition
            // comes before the sequence it guards in the output; keep this order when adding
            // elements.
            result.Add(GetCommandCode(NamespaceDataCollection + "WhileCondition", item.Condition, item));
            result.Add(GetReferenceType(NamespaceDataCollection + "WhileConstructReference", item.ChildSequence));

            return result;
        }

        /// <summary>
        /// Wraps a single item in a one-element sequence so one code path handles both cases; a
        /// null item therefore produces a single null element and adds nothing.
        /// </summary>
        protected IEnumerable<XElement> GetReferenceOrInline<T>(T item,
            Func<T, XElement> reference,
            Func<T, XElement> inline)
            where T : class, IVersionable =>
            GetReferenceOrInline(item.Yield(), reference, inline);

        /// <summary>
        /// This is an iterator, so nothing is serialized until the caller enumerates the result,
        /// which here happens when the sequence is passed to XElement.Add.
        /// </summary>
        protected IEnumerable<XElement> GetReferenceOrInline<T>(IEnumerable<T> items,
            Func<T, XElement> reference,
            Func<T, XElement> inline)
            where T : class, IVersionable
        {
            foreach (var item in items)
            {
                // A null item yields a null element instead of being skipped; XElement.Add ignores
                // null content, so the slot simply vanishes from the output rather than throwing.
                if (item == null)
                {
                    yield return null;
                    continue;
                }

                // The choice between reference and inline is the serializer-wide
                // UseConciseBoundedDescription flag, read afresh for each item, so one call never
                // mixes both forms unless the flag changes while the sequence is being enumerated.
                var useRef = UseConciseBoundedDescription;

                yield return useRef ? reference(item) : inline(item);
            }
        }


        #region Internal Member Serializers

        private XElement GetGrossFileStructure(GrossFileStructure item, IVersionable parent)
        {
            // Both a null structure and one with no values are dropped, so an empty
            // GrossFileStructure never shows up as an empty element.
            if (item == null || !item.HasValue)
            {
                return null;
            }

            // Nested members have no agency or version of their own here; identity takes the
            // parent's AgencyId and Version, so the parent must not be null.
            var result = new XElement(NamespacePhysicalInstance + "GrossFileStructure",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            // Custom fields on nested members are written only for 3.3; for 3.2 they are left out
            // entirely.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                string.IsNullOrWhiteSpace(item.PlaceOfProduction)
                    ? null
                    : new XElement(NamespacePhysicalInstance + "PlaceOfProduction", item.PlaceOfProduction),
                GetStructuredString(NamespacePhysicalInstance + "ProcessingCheck", item.ProcessingCheck),
                GetCodeValueType(NamespacePhysicalInstance + "ProcessingStatus", item.ProcessingStatus),
                GetSoftware(NamespacePhysicalInstance + "CreationSoftware", item.CreationSoftware),
                item.CaseQuantity.HasValue
                    ? new XElement(NamespacePhysicalInstance + "CaseQuantity", item.CaseQuantity.Value)
                    : null
            );
            return result;
        }


        private XElement GetLifecycleEvent(LifecycleEvent item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "LifecycleEvent",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetCodeValueType(NamespaceReusable + "EventType", item.EventType),
                GetDate(NamespaceReusable + "Date", item.EventDate),
                GetReferenceTypes(NamespaceReusable + "AgencyOrganizationReference", item.ResponsibleAgencies),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            return result;
        }


        private XElement GetSoftware(XName name, Software item)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(name);
            result.Add(
                GetInternationalString(NamespaceReusable + "SoftwareName", item.Name),
                GetCodeValueType(NamespaceReusable + "SoftwarePackage", item.SoftwarePackage),
                string.IsNullOrWhiteSpace(item.Version)
                    ? null
                    : new XElement(NamespaceReusable + "SoftwareVersion", item.Version),
                GetStructuredString(NamespaceReusable + "Description", item.Description),
                GetDate(NamespaceReusable + "Date", item.Date),
                GetCodeValueType(NamespaceReusable + "Function", item.Function)
            );
            return result;
        }


        /// <summary>
        /// The code list argument is never read in this method.
        /// </summary>
        private XElement GetLevel(Level level, CodeList item)
        {
            var result = new XElement(NamespaceLogical + "Level");
            // levelNumber goes in as an attribute before any child element is added.
            result.Add(new XAttribute("levelNumber", level.LevelNumber));

            result.Add(
                GetInternationalString(NamespaceLogical + "LevelName", level.Name),
                GetStructuredString(NamespaceReusable + "Description", level.Description),
                new XElement(NamespaceLogical + "CategoryRelationship", level.RelationshipType)
            );
            return result;
        }

        private XElement GetLogicalCodeType(Code item, CodeList parentCodeList)
        {
            var result = new XElement(
                NamespaceLogical + "Code", GetIdentityElements(item, parentCodeList.AgencyId,
                    parentCodeList.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            if (item.Category != null)
            {
                result.Add(GetReferenceType(NamespaceReusable + "CategoryReference", item.Category));
            }

            // Value is always written, even when null or empty, because XElement treats null
            // content as none and yields an empty Value element.
            result.Add(new XElement(NamespaceReusable + "Value", item.Value));

            foreach (var childItem in item.ChildCodes)
            {
                result.Add(GetLogicalCodeType(childItem, parentCodeList));
            }

            return result;
        }


        private XElement GetCoverage(Coverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "Coverage");

            // Each sub-coverage returns null when it is empty, so a Coverage may end up with only
            // some of the three parts, or with none once HasValue is true.
            result.Add(GetTopicalCoverage(item.TopicalCoverage, parent));
            result.Add(GetSpatialCoverage(item.SpatialCoverage, parent));
            result.Add(GetTemporalCoverage(item.TemporalCoverage, parent));

            return result;
        }


        private XElement GetTemporalCoverage(TemporalCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "TemporalCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            foreach (var date in item.Dates)
            {
                result.Add(GetDate(NamespaceReusable + "ReferenceDate", date));
            }

            return result;
        }

        private XElement GetLocationValue(LocationValue item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "LocationValue",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(GetInternationalString(NamespaceReusable + "LocationValueName", item.Name));

            if (!string.IsNullOrWhiteSpace(item.GeographicLocationIdentifierCode))
            {
                result.Add(new XElement(NamespaceReusable + "GeographicLocationIdentifier",
                    new XElement(NamespaceReusable + "GeographicCode",
                        item.GeographicLocationIdentifierCode)));
            }

            return result;
        }


        private XElement GetDate(XName elementName, DateSpecification item)
        {
            if (item == null || item.IsEmpty)
            {
                return null;
            }

            var result = new XElement(elementName);

            // A range writes only the ends it has; a range with neither start nor end yields an
            // empty wrapper unless IsEmpty already caught that case.
            if (item.IsRange)
            {
                result.Add(
                    item.DateRange.StartDate.HasValue
                        ? new XElement(NamespaceReusable + "StartDate", item.DateRange.StartDate.StringValue)
                        : null,
                    item.DateRange.EndDate.HasValue
                        ? new XElement(NamespaceReusable + "EndDate", item.DateRange.EndDate.StringValue)
                        : null);
            }
            else
            {
                result.Add(item.Date.HasValue
                    ? new XElement(NamespaceReusable + "SimpleDate", item.Date.StringValue)
                    : null);
            }

            return result;
        }


        private IEnumerable<XElement> GetLogicalRecords(IEnumerable<LogicalRecord> items, IVersionable parent) =>
            items.Select(x => GetLogicalRecord(x, parent));


        private XElement GetLogicalRecord(LogicalRecord item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceLogical + "LogicalRecord",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            // hasLocator is set only when true; when it is false the attribute is left out rather
            // than written as false.
            result.Add(
                item.HasLocator ? new XAttribute("hasLocator", true) : null,
                GetInternationalString(NamespaceLogical + "LogicalRecordName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            if (item.LocatorVariableValue != null)
            {
                result.Add(new XElement(NamespaceLogical + "VariableValueReference",
                    GetReferenceType(NamespaceReusable + "VariableReference", item.LocatorVariableValue.Variable),
                    new XElement(NamespaceLogical + "RelatedValue",
                        item.LocatorVariableValue.Value,
                        new XAttribute("type", item.LocatorVariableValue.EqualityType))
                ));
            }

            if (item.CaseIdentifiers.Count > 0)
            {
                result.Add(new XElement(NamespaceLogical + "CaseIdentification",
                    new XElement(NamespaceLogical + "FixedIdentifier",
                        GetReferenceTypes(NamespaceReusable + "VariableReference", item.CaseIdentifiers))));
            }

            // Variables and an n-cube are mutually exclusive here: when any variable schemes or
            // variables are present, NCubeInRecord is ignored even if it is set.
            if (item.VariableSchemesInRecord.Count > 0 || item.VariablesInRecord.Count > 0)
            {
                result.Add(new XElement(NamespaceLogical + "VariablesInRecord",
                    GetReferenceTypes(NamespaceReusable + "VariableSchemeReference",
                        item.VariableSchemesInRecord),
                    GetReferenceTypes(NamespaceLogical + "VariableUsedReference", item.VariablesInRecord)
                ));
            }
            else if (item.NCubeInRecord != null)
            {
                result.Add(new XElement(NamespaceLogical + "NCubesInRecord",
                    GetReferenceType(NamespaceReusable + "NCubeReference", item.NCubeInRecord)));
            }

            return result;
        }

        private IEnumerable<XElement> GetRecordRelationships(IEnumerable<RecordRelationship> items,
            IVersionable parent) => items.Select(x => GetRecordRelationship(x, parent));


        private XElement GetRecordRelationship(RecordRelationship item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceLogical + "RecordRelationship",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(new XAttribute("relationToTarget", item.RelationshipType.ToString()));
            result.Add(
                GetInternationalString(NamespaceLogical + "RecordRelationshipName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            if (item.SourceRecordReference != null)
            {
                // The record reference is built from the parent's agency and version plus only the
                // record's identifier, so the target record must share both with the parent for
                // the reference to resolve.
                result.Add(GetCustomReferenceType(NamespaceLogical + "SourceLogicalRecordReference",
                    parent.AgencyId, item.SourceRecordReference.Identifier, parent.Version, "LogicalRecord", true));
            }

            if (item.TargetRecordReference != null)
            {
                result.Add(GetCustomReferenceType(NamespaceLogical + "TargetLogicalRecordReference",
                    parent.AgencyId, item.TargetRecordReference.Identifier, parent.Version, "LogicalRecord", true));
            }

            // The link is written only when both ends are present; a lone source or target
            // variable is dropped without notice.
            if (item.SourceVariable != null && item.TargetVariable != null)
            {
                result.Add(new XElement(NamespaceLogical + "SourceTargetLink",
                    GetReferenceType(NamespaceLogical + "SourceLinkVariableReference", item.SourceVariable),
                    GetReferenceType(NamespaceLogical + "TargetLinkVariableReference", item.TargetVariable)
                ));
            }

            return result;
        }

        private IEnumerable<XElement> GetEmbargos(XName elementName, IEnumerable<Embargo> items,
            IVersionable parent) => items.Select(x => GetEmbargo(elementName, x, parent));

        internal XElement GetEmbargo(XName elementName, Embargo item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(elementName, GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(
                GetInternationalString(NamespaceReusable + "EmbargoName", item.ItemName),
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );
            result.Add(GetDate(NamespaceReusable + "Date", item.Date));
            result.Add(GetStructuredString(NamespaceReusable + "Rationale", item.Rationale));
            result.Add(GetReferenceType(NamespaceReusable + "AgencyOrganizationReference", item.Agency));
            result.Add(GetReferenceType(NamespaceReusable + "EnforcementAgencyOrganizationReference",
                item.EnforcementAgency));

            return result;
        }


        private XElement GetSpatialCoverage(SpatialCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "SpatialCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            result.Add(item.BoundingBox != null && item.BoundingBox.HasValue
                ? new XElement(NamespaceReusable + "BoundingBox",
                    new XElement(NamespaceReusable + "WestLongitude", item.BoundingBox.WestLongitude),
                    new XElement(NamespaceReusable + "EastLongitude", item.BoundingBox.EastLongitude),
                    new XElement(NamespaceReusable + "SouthLatitude", item.BoundingBox.SouthLatitude),
                    new XElement(NamespaceReusable + "NorthLatitude", item.BoundingBox.NorthLatitude))
                : null);

            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // 3.3 writes countries as CountryCode code values and skips null ones, while 3.2
            // writes a plain Country element, which comes out empty when the value is null.
            foreach (var country in item.CountryCodes)
            {
                if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    result.Add(country.Value == null
                        ? null
                        : GetCodeValueType(NamespaceReusable + "CountryCode", country.Value));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    result.Add(new XElement(NamespaceReusable + "Country", country.Value));
                }
            }

            result.Add(GetReferenceTypes(NamespaceReusable + "GeographicLocationReference",
                item.GeographicLocations));

            // The two versions differ both in element names and in tests: 3.2 drops only null or
            // empty levels, 3.3 also drops whitespace-only ones, and in 3.3 each level name is
            // tagged with the language "en".
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                result.Add(string.IsNullOrEmpty(item.HighestLevel)
                    ? null
                    : new XElement(NamespaceReusable + "TopLevelReference",
                        new XElement(NamespaceReusable + "LevelName", item.HighestLevel)));

                result.Add(string.IsNullOrEmpty(item.LowestLevel)
                    ? null
                    : new XElement(NamespaceReusable + "LowestLevelReference",
                        new XElement(NamespaceReusable + "LevelName", item.LowestLevel)));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                if (!string.IsNullOrWhiteSpace(item.HighestLevel))
                {
                    result.Add(new XElement(NamespaceReusable + "HighestLevelReference",
                        GetInternationalString(NamespaceReusable + "GeographicLevelName",
                            new MultilingualString(item.HighestLevel, "en"))));
                }

                if (!string.IsNullOrWhiteSpace(item.LowestLevel))
                {
                    result.Add(new XElement(NamespaceReusable + "LowestLevelReference",
                        GetInternationalString(NamespaceReusable + "GeographicLevelName",
                            new MultilingualString(item.LowestLevel, "en"))));
                }
            }

            return result;
        }


        private XElement GetTopicalCoverage(TopicalCoverage item, IVersionable parent)
        {
            if (item == null || !item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "TopicalCoverage",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(result, item);
            }

            // Subjects and keywords pass true as the last argument, while series abbreviations
            // pass false, so both forms of that flag are in use here.
            result.Add(GetCodeValueTypes(NamespaceReusable + "Subject", item.Subjects, true));
            result.Add(GetCodeValueTypes(NamespaceReusable + "Keyword", item.Keywords, true));

            return result;
        }

        private IEnumerable<XElement> GetAuthorizationSources(IEnumerable<AuthorizationSource> items) =>
            items.Select(x => GetAuthorizationSource(x));


        private XElement GetAuthorizationSource(AuthorizationSource item)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "AuthorizationSource");

            // The date attribute is added only when a date is set and has a value; otherwise the
            // attribute is left out instead of being written empty.
            if (item.AuthorizationDate != null && item.AuthorizationDate.HasValue)
            {
                result.Add(new XAttribute("authorizationDate", item.AuthorizationDate.StringValue));
            }

            result.Add(GetReferenceTypes(NamespaceReusable + "AuthorizingAgencyReference",
                item.AuthorizingAgencies));
            result.Add(
                GetStructuredString(NamespaceReusable + "StatementOfAuthorization", item.StatementOfAuthorization));
            result.Add(string.IsNullOrEmpty(item.LegalMandate)
                ? null
                : new XElement(NamespaceReusable + "LegalMandate", item.LegalMandate));

            return result;
        }


        protected IEnumerable<XElement> GetFundingInformations(IEnumerable<FundingInformation> items) =>
            items.Select(x => GetFundingInformation(x));


        private XElement GetFundingInformation(FundingInformation item)
        {
            if (item == null)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "FundingInformation");

            // One AgencyOrganizationReference is written for each funder, in list order, ahead of
            // role, grant and description.
            foreach (var funder in item.Funders)
            {
                result.Add(GetReferenceType(NamespaceReusable + "AgencyOrganizationReference", funder));
            }

            result.Add(GetCodeValueType(NamespaceReusable + "FunderRole", item.Role));
            result.Add(string.IsNullOrEmpty(item.GrantNumber)
                ? null
                : new XElement(NamespaceReusable + "GrantNumber", item.GrantNumber));
            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // FundingPeriod exists only for 3.3; under 3.2 a funding period is silently left out.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                result.Add(GetDate(NamespaceReusable + "FundingPeriod", item.FundingPeriod));
            }

            return result;
        }


        private XElement GetSeriesStatement(SeriesStatement item)
        {
            if (item == null)
            {
                return null;
            }

            // A statement with no values is left out, just like a null one.
            if (!item.HasValue)
            {
                return null;
            }

            var result = new XElement(NamespaceReusable + "SeriesStatement");

            result.Add(item.SeriesRepositoryLocation != null
                ? new XElement(NamespaceReusable + "SeriesRepositoryLocation",
                    item.SeriesRepositoryLocation.ToString())
                : null);

            result.Add(GetInternationalString(NamespaceReusable + "SeriesName", item.SeriesName));
            result.Add(GetCodeValueTypes(NamespaceReusable + "SeriesAbbreviation", item.Abbreviations, false));
            result.Add(GetStructuredString(NamespaceReusable + "SeriesDescription", item.Description));

            return result;
        }


        protected IEnumerable<XElement> GetOtherMaterialTypes(XName elementName, IEnumerable<OtherMaterial> items,
            IVersionable parent) => items.Select(x => GetOtherMaterialType(elementName, x, parent));


        internal XElement GetOtherMaterialType(XName elementName, OtherMaterial item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }

            // Unlike its sibling members, OtherMaterial never gets custom fields, whatever the
            // schema version.
            var result = new XElement(elementName, GetIdentityElements(item, parent.AgencyId, parent.Version));
            result.Add(item.MaterialType == null
                ? null
                : GetCodeValueType(NamespaceReusable + "TypeOfMaterial", item.MaterialType));
            result.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // DublinCoreMetadata is read without a null check, so it must never be null; only its
            // HasValue decides whether a citation is written.
            result.Add(item.DublinCoreMetadata.HasValue ? GetCitationType(item.DublinCoreMetadata) : null);
            result.Add(item.UrlReference != null
                ? new XElement(NamespaceReusable + "ExternalURLReference", item.UrlReference.ToString())
                : null);
            result.Add(item.UrnReference != null
                ? new XElement(NamespaceReusable + "ExternalURNReference", item.UrnReference.ToString())
                : null);
            result.Add(string.IsNullOrWhiteSpace(item.MimeType)
                ? null
                : new XElement(NamespaceReusable + "MIMEType", item.MimeType));

            return result;
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{


    using System.Xml.Linq;

    public partial class Ddi32Serializer : Ddi32Base
    {

        IEnumerable<XElement?> GetCompliances(IEnumerable<QualityStatementItem> items)
        {
            if (items == null)
            {
                yield break;
            }
            foreach (var item in items)
            {
                var element = new XElement(NamespaceReusable + "Compliance");
                element.Add(GetReferenceType(NamespaceReusable + "ComplianceConceptReference", item.ComplianceConcept));
                element.Add(GetCodeValueType(NamespaceReusable + "ExternalComplianceCode", item.ExternalComplianceCode));
                element.Add(GetStructuredString(NamespaceReusable + "ComplianceDescription", item.ComplianceDescription));
                yield return element;
            }
        }

        IEnumerable<XElement?> GetCollectionEventTypes(IEnumerable<CollectionEvent> items, IVersionable parent)
        {
            foreach (var item in items)
            {
                yield return GetCollectionEventType(item, parent);
            }
        }


        internal XElement? GetCollectionEventType(CollectionEvent item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }
            var element = new XElement(NamespaceDataCollection + "CollectionEvent",
                GetIdentityElements(item, parent.AgencyId, parent.Version));

            // This checks the runtime type, while other methods check SchemaVersion; both gates
            // must agree for 3.3 output to be consistent.
            if (this is Ddi33Serializer)
            {
                // In 3.3 the user attributes come before the name, label and description, so this
                // call must stay ahead of the element.Add below to keep schema element order.
                AddCustomFields(element, item);

                // 3.3. Only
                element.Add(
                    GetInternationalString(NamespaceDataCollection + "CollectionEventName", item.ItemName),
                    GetStructuredString(NamespaceReusable + "Label", item.Label),
                    GetStructuredString(NamespaceReusable + "Description", item.Description)
                );
            }

            // Entries that are neither Organization nor Individual are skipped silently; both
            // kinds are written under the same DataCollectorOrganizationReference name.
            foreach (var c in item.DataCollectorOrganizations)
            {
                if (c is Organization org)
                {
                    element.Add(GetReferenceType(NamespaceDataCollection + "DataCollectorOrganizationReference", org));
                }
                else if (c is Individual ind)
                {
                    element.Add(GetReferenceType(NamespaceDataCollection + "DataCollectorOrganizationReference", ind));
                }
            }
            foreach (var source in item.DataSources)
            {
                var src = new XElement(
                    NamespaceDataCollection + "DataSource",
                    GetStructuredString(NamespaceDataCollection + "SourceDescription", source.Description),
                    GetCodeValueType(NamespaceDataCollection + "SourceType", source.SourceType)
                );
                // Origin is built first and attached only if it got a citation or a location, so
                // an empty Origin element is never written.
                var origin = new XElement(NamespaceDataCollection + "Origin",
                    GetCitationType(source.Citation),
                    (source.Location == null ? null :
                    new XElement(NamespaceDataCollection + "OriginLocation",
                        source.Location)));
                if (origin.HasElements)
                {
                    src.Add(origin);
                }
                src.Add(GetStructuredString(NamespaceDataCollection + "SourceCharacteristic", source.Characteristic));
                // A source whose description, type, origin and characteristic all came back empty
                // is dropped entirely rather than written as a bare DataSource.
                if (src.HasElements)
                {
                    element.Add(src);
                }
            }
            element.Add(GetDate(NamespaceDataCollection + "DataCollectionDate", item.DataCollectionDate));
            // GetDate may return null when there is no frequency date; IntendedFrequency is then
            // not written even if it has a value, because it is only ever nested inside the
            // frequency element.
            var frequency = GetDate(NamespaceDataCollection + "DataCollectionFrequency", item.DataCollectionFrequency);
            if (frequency != null)
            {
                frequency.Add(GetCodeValueType(NamespaceDataCollection + "IntendedFrequency", item.DataCollectionFrequency.IntendedFrequency));
                // Always true once IntendedFrequency or any date child was added; an element with
                // only attributes or text would still be skipped here.
                if (frequency.HasElements)
                {
                    element.Add(frequency);
                }
            }

            foreach (var mode in item.ModesOfCollection)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "ModeOfCollection", NamespaceDataCollection + "TypeOfModeOfCollection", mode, parent));
            }
            element.Add(GetReferenceTypes(NamespaceDataCollection + "InstrumentReference", item.Instruments));
            foreach (var x in item.CollectionSituations)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "CollectionSituation", NamespaceDataCollection + "TypeOfCollectionSituation", x, parent));
            }
            foreach (var x in item.ActionsToMinimizeLosses)
            {
                element.Add(GetSubCollectionEventType(NamespaceDataCollection + "ActionToMinimizeLosses", NamespaceDataCollection + "TypeOfActionToMinimizeLosses", x, parent));
            }
            element.Add(GetReferenceTypes(NamespaceReusable + "QualityStatementReference", item.QualityStatements));
            return element;
        }
        IEnumerable<XElement?> GetSubCollectionEventTypes(XName elementName, XName typeName, IEnumerable<DataCollectionItem> items, IVersionable parent)
        {
            foreach (var item in items)
            {
                yield return GetSubCollectionEventType(elementName, typeName, item, parent);
            }
        }
        XElement? GetSubCollectionEventType(XName name, XName typeName, DataCollectionItem item, IVersionable parent)
        {
            if (item == null)
            {
                return null;
            }
            // Items without a value yield null, which XElement.Add ignores, so callers may add the
            // result without checking.
            if (!item.HasValue)
            {
                return null;
            }
            var element = new XElement(
                name,
                GetIdentityElements(item, parent.AgencyId, parent.Version)
            );
            // Identity first, then 3.3 user attributes, then the type code and description; this
            // order follows the schema sequence.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(element, item);
            }
            element.Add(GetCodeValueType(typeName, item.CodedType));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            return element;
        }

        protected XElement? GetCitationType(DublinCore? item)
        {
            if (item == null)
            {
                return null;
            }
            var element = new XElement(NamespaceReusable + "Citation");
            element.Add(GetInternationalString(NamespaceReusable + "Title", item.Title));
            element.Add(GetInternationalString(NamespaceReusable + "SubTitle", item.SubTitle));
            element.Add(GetInternationalString(NamespaceReusable + "AlternateTitle", item.AlternateTitle));
            foreach (var creator in item.Creators)
            {
                // creators are required
                var citationCreator = new XElement(NamespaceReusable + "Creator");
                element.Add(citationCreator);
                var name = GetInternationalString(NamespaceReusable + "CreatorName", creator.Name);
                // An affiliation with no name still produces a CreatorName element so the
                // attribute has somewhere to go; with neither, name stays null and the Creator is
                // written empty.
                if (!string.IsNullOrWhiteSpace(creator.Affiliation))
                {
                    name ??= new XElement(NamespaceReusable + "CreatorName");
                    name.Add(new XAttribute("affiliation", creator.Affiliation));
                }
                citationCreator.Add(name);
                if (creator.AgentReference != null)
                {
                    citationCreator.Add(GetReferenceType(NamespaceReusable + "CreatorReference", creator.AgentReference));
                }
            }
            foreach (var publisher in item.Publishers)
            {
                var citationPublisher = new XElement(NamespaceReusable + "Publisher");
                element.Add(citationPublisher);
                var publisherName = GetInternationalString(NamespaceReusable + "PublisherName", publisher.Name);
                if (!string.IsNullOrWhiteSpace(publisher.Affiliation))
                {
                    publisherName ??= new XElement(NamespaceReusable + "PublisherName");
                    publisherName.Add(new XAttribute("affiliation", publisher.Affiliation));
                }
                citationPublisher.Add(publisherName);
                citationPublisher.Add(GetCodeValueTypes(NamespaceReusable + "PublisherRole", publisher.Roles));
                if (publisher.AgentReference != null)
                {
                    citationPublisher.Add(GetReferenceType(NamespaceReusable + "PublisherReference", publisher.AgentReference));
                }
            }
            foreach (var contributor in item.Contributors)
            {
                var citationContributor = new XElement(NamespaceReusable + "Contributor");
                element.Add(citationContributor);
                var contributorName = GetInternationalString(NamespaceReusable + "ContributorName", contributor.Name);
                // Unlike creators and publishers, a contributor always gets a ContributorName
                // element, even when both name and affiliation are empty.
                contributorName ??= new XElement(NamespaceReusable + "ContributorName");

                if (!string.IsNullOrWhiteSpace(contributor.Affiliation))
                {
                    contributorName.Add(new XAttribute("affiliation", contributor.Affiliation));
                }
                citationContributor.Add(contributorName);
                citationContributor.Add(GetCodeValueTypes(NamespaceReusable + "ContributorRole", contributor.Roles));
                if (contributor.AgentReference != null)
                {
                    citationContributor.Add(GetReferenceType(NamespaceReusable + "ContributorReference", contributor.AgentReference));
                }
            }
            element.Add(
                item.Date.HasValue
                    ? new XElement(NamespaceReusable + "PublicationDate",
                        new XElement(NamespaceReusable + "SimpleDate", item.Date.Value))
                    : null);
            element.Add(GetCodeValueTypes(NamespaceReusable + "Language", item.Languages));

            element.Add(item.Identifiers.Select(x => new XElement(
                NamespaceReusable + "InternationalIdentifier",
                new XElement(NamespaceReusable + "IdentifierContent", x.Identifier),
                new XElement(NamespaceReusable + "ManagingAgency", CodeValue.IsNullOrWhiteSpace(x.ManagingAgency) ? "unknown" : x.ManagingAgency.Value)
            )));

            element.Add(GetInternationalString(NamespaceReusable + "Copyright", item.Rights));
            element.Add(GetDublinCoreField(NamespacePurlDcTerms + "accessRights", item.AccessRights));
            // The license field is written for 3.3 only; accessRights is written for both
            // versions.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetDublinCoreField(NamespacePurlDcTerms + "license", item.License));
            }

            element.Add(GetDublinCoreField(NamespacePurlDc + "coverage", item.Coverage));
            element.Add(GetDublinCoreField(NamespacePurlDc + "description", item.Description));
            element.Add(GetDublinCoreField(NamespacePurlDc + "type", item.Type));
            element.Add(GetDublinCoreField(NamespacePurlDc + "format", item.Format));
            element.Add(GetDublinCoreField(NamespacePurlDc + "relation", item.Relation));
            element.Add(GetDublinCoreField(NamespacePurlDc + "source", item.Source));
            element.Add(GetDublinCoreField(NamespacePurlDc + "subject", item.Subject));
            return element;
        }

        IEnumerable<XElement?>? GetDublinCoreField(XName elementName, MultilingualString item)
        {
            // Returning null rather than an empty list lets the caller pass the result straight to
            // Add; one element is written per language that has a value, tagged with xml:lang.
            if (item.IsEmpty)
            {
                return null;
            }
            var result = new List<XElement?>();
            foreach (var k in item.KeysWithValues)
            {
                result.Add(new XElement(elementName, new XAttribute(XNamespace.Xml + "lang", k), item[k]));
            }
            return result;
        }
        /// <summary>
        /// Builds the same user attributes as AddCustomFields but returns them as a list. When
        /// ddi33only is set and the target is not 3.3 the list is empty.
        /// </summary>
        protected IEnumerable<XElement?> GetCustomFields(IHasCustomFields item, bool ddi33only)
        {
            var result = new List<XElement?>();

            // Some user attributes are only 3.3.
            if (ddi33only && SchemaVersion != DdiSchemaVersion.DDI33)
            {
                return result;
            }

            foreach (var x in item.UserAttributes)
            {
                result.Add(GetUserAttributeType(x));
            }
            foreach (var x in item.CustomFields)
            {
                var kvp = new UserAttribute();
                kvp.Key = "extension:CustomField";
                // Each custom field becomes one user attribute keyed "extension:CustomField", with
                // the field serialized to JSON as its value.
                kvp.Value = CustomFieldJson.Serialize(x);
                result.Add(GetUserAttributeType(kvp));
            }

            // Only 3.2 output carries other-material custom fields here, because 3.3 writes
            // RelatedOtherMaterialReference instead, as done in AddVersionDescription.
            if (this is not Ddi.Serialization.Ddi33Serializer)
            {
                // For DDI 3.2, add custom fields for Other Materials as well.
                if (item is IVersionable v)
                {
                    foreach (var o in v.OtherMaterials)
                    {
                        foreach (var x in o.CustomFields)
                        {
                            var kvp = new UserAttribute();
                            // The key ends with the material's identifier, e.g.
                            // "extension:OtherMaterialCustomField:" followed by that identifier,
                            // so each field can be matched to its material on reading.
                            kvp.Key = "extension:OtherMaterialCustomField:" + o.Identifier.ToString();
                            kvp.Value = CustomFieldJson.Serialize(x);
                            result.Add(GetUserAttributeType(kvp));
                        }
                    }
                }
            }

            // Image links and the successor link are written for both schema versions whenever
            // they are set.
            if (item is IVersionable thing)
            {
                if (thing.ThumbnailImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:ThumbnailImage";
                    kvp.Value = thing.ThumbnailImageUri.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
                if (thing.BannerImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:BannerImage";
                    kvp.Value = thing.BannerImageUri.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
                if (thing.SucceededBy != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:TypedSucceededBy";
                    kvp.Value = thing.SucceededBy.ToString();
                    result.Add(GetUserAttributeType(kvp));
                }
            }

            return result;
        }
        /// <summary>
        /// Same output as GetCustomFields with ddi33only false, but added straight to the element;
        /// changes to the key strings must be made in both methods.
        /// </summary>
        protected void AddCustomFields(XElement element, IHasCustomFields item)
        {
            foreach (var x in item.UserAttributes)
            {
                element.Add(GetUserAttributeType(x));
            }
            foreach (var x in item.CustomFields)
            {
                var kvp = new UserAttribute();
                kvp.Key = "extension:CustomField";
                kvp.Value = CustomFieldJson.Serialize(x);
                element.Add(GetUserAttributeType(kvp));
            }

            if (this is not Ddi.Serialization.Ddi33Serializer)
            {
                // For DDI 3.2, add custom fields for Other Materials as well.
                if (item is IVersionable v)
                {
                    foreach (var o in v.OtherMaterials)
                    {
                        foreach (var x in o.CustomFields)
                        {
                            var kvp = new UserAttribute();
                            kvp.Key = "extension:OtherMaterialCustomField:" + o.Identifier.ToString();
                            kvp.Value = CustomFieldJson.Serialize(x);
                            element.Add(GetUserAttributeType(kvp));
                        }
                    }
                }
            }

            if (item is IVersionable thing)
            {
                if (thing.ThumbnailImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:ThumbnailImage";
                    kvp.Value = thing.ThumbnailImageUri.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
                if (thing.BannerImageUri != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:BannerImage";
                    kvp.Value = thing.BannerImageUri.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
                if (thing.SucceededBy != null)
                {
                    var kvp = new UserAttribute();
                    kvp.Key = "extension:TypedSucceededBy";
                    kvp.Value = thing.SucceededBy.ToString();
                    element.Add(GetUserAttributeType(kvp));
                }
            }
        }
        protected void AddVersionDescription(XElement element, IVersionable item)
        {
            element.Add(string.IsNullOrWhiteSpace(item.VersionResponsibility)
                ? null
                : new XElement(NamespaceReusable + "VersionResponsibility", item.VersionResponsibility));
            // Only the RationaleDescription child is written; RationaleCode is left out.
            if (item.VersionRationale.HasValue)
            {
                // Required
                // VersionRationale/RationaleDescription is required
                // VersionRationale/RationaleCode is optional
                element.Add(new XElement(NamespaceReusable + "VersionRationale",
                    GetInternationalString(NamespaceReusable + "RationaleDescription", item.VersionRationale)));
            }
            element.Add(GetBasedOnObjectType(item.BasedOn));
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetReferenceTypes(NamespaceReusable + "RelatedOtherMaterialReference", item.OtherMaterials));
            }
        }
        XElement? GetBasedOnObjectType(BasedOn item)
        {
            if (item == null)
            {
                return null;
            }
            // A BasedOn with no items is dropped even if it has a description or code, since there
            // would be no BasedOnReference.
            if (item.Items.Count == 0)
            {
                return null;
            }
            var element = new XElement(NamespaceReusable + "BasedOnObject");
            element.Add(GetReferenceTypes(NamespaceReusable + "BasedOnReference", item.Items));
            element.Add(GetInternationalString(NamespaceReusable + "BasedOnRationaleDescription", item.Description));
            element.Add(GetCodeValueType(NamespaceReusable + "BasedOnRationaleCode", item.Code));
            return element;
        }


        void AddBaseRepresentation(XElement element, ResponseDomain item)
        {
            // construct the optional MissingValues attribute
            var missingValues = string.Join(" ", item.MissingValues);
            element.Add(string.IsNullOrWhiteSpace(missingValues) ? null : new XAttribute("missingValue", missingValues));

            // Always written, including when the value is false.
            element.Add(new XAttribute("blankIsMissingValue", item.BlankIsMissingValue));
            if (item.ClassificationLevel != CategoryRelation.UnspecifiedOrUnknown)
            {
                // The attribute value is the enum member name; UnspecifiedOrUnknown leaves the
                // attribute out.
                element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)!));
            }
            element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType));
            element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat));

            // DDI 3.3
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetCodeValueType(NamespaceReusable + "MeasurementUnit", item.MeasurementUnit));
            }
        }
        protected XElement? GetResponseDomainType(ResponseDomain responseDomain, IVersionable parent)
        {
            if (responseDomain == null)
            {
                return null;
            }
            // Subtypes are tested in order, so a class deriving from one of these types goes to
            // the first match. A type not listed here throws.
            if (responseDomain is TextDomain)
            {
                return GetTextDomainType((TextDomain)responseDomain);
            }
            if (responseDomain is CodeDomain)
            {
                return GetCodeDomainType((CodeDomain)responseDomain);
            }
            if (responseDomain is NumericDomain)
            {
                return GetNumericDomainType((NumericDomain)responseDomain);
            }
            if (responseDomain is DateTimeDomain)
            {
                return GetDateTimeDomainType((DateTimeDomain)responseDomain);
            }
            if (responseDomain is ResponseText)
            {
                var item = responseDomain as ResponseText;
                return new XElement(NamespaceDataCollection + "ResponseTextSet",
                    GetDynamicText(NamespaceDataCollection + "ResponseText", item.Text));
            }
            if (responseDomain is CategoryDomain)
            {
                return GetCategoryDomainType((CategoryDomain)responseDomain, parent);
            }
            if (responseDomain is NominalDomain)
            {
                return GetNominalDomainType((NominalDomain)responseDomain, parent);
            }
            if (responseDomain is ScaleDomain)
            {
                return GetScaleDomainType((ScaleDomain)responseDomain, parent);
            }
            if (responseDomain is RankingDomain)
            {
                return GetRankingDomainType((RankingDomain)responseDomain, parent);
            }
            if (responseDomain is DistributionDomain)
            {
                return GetDistributionDomainType((DistributionDomain)responseDomain, parent);
            }
            throw new InvalidOperationException("Unknown response domain");
        }


        void AddBaseTextRepresentation(XElement element, TextDomain item)
        {
            AddBaseRepresentation(element, item);
            // Null lengths and a blank regex add nothing, because XElement.Add ignores null.
            element.Add(item.MaxLength == null ? null : new XAttribute("maxLength", item.MaxLength.Value));
            element.Add(item.MinLength == null ? null : new XAttribute("minLength", item.MinLength.Value));
            element.Add(string.IsNullOrWhiteSpace(item.Regex) ? null : new XAttribute("regExp", item.Regex));
        }

        XElement? GetTextRepresentationType(TextDomain item)
        {
            var element = new XElement(NamespaceReusable + "TextRepresentation");
            AddBaseTextRepresentation(element, item);
            return element;
        }

        XElement? GetTextDomainType(TextDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "TextDomain");
            AddBaseTextRepresentation(element, item);
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );
            if (item.OutParameter != null)
            {
                // OutParameters are specific to a DDI Implementation.  Since DDI-FlatDoc is not an IVersionable,
                // pass null as the parent when serializing the parameter.  If/when DDI gets out parameters as a concept,
                // incorporate the correct parent namespace.
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, null));
            }
            return element;
        }

        void AddBaseCodeListRepresentation(XElement element, CodeDomain item)
        {
            AddBaseRepresentation(element, item);
            if (item.Codes != null)
            {
                // Codes take precedence; a classification reference is written only when there is
                // no code list and the target is 3.3.
                element.Add(item.Codes == null ? null : GetReferenceType(NamespaceReusable + "CodeListReference", item.Codes));
            }
            else if (item.Classification != null && this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                element.Add(GetReferenceType(NamespaceReusable + "StatisticalClassificationReference", item.Classification));
            }
        }


        XElement? GetCodeRepresentationType(CodeDomain item)
        {
            var element = new XElement(NamespaceReusable + "CodeRepresentation");
            AddBaseCodeListRepresentation(element, item);
            return element;
        }

        XElement? GetMissingCodeRepresentationType(CodeDomain item)
        {
            var element = new XElement(NamespaceReusable + "MissingCodeRepresentation");
            AddBaseCodeListRepresentation(element, item);
            return element;
        }

        XElement? GetCodeDomainType(CodeDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "CodeDomain");
            AddBaseCodeListRepresentation(element, item);

            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description));
            // OutParameters are specific to a DDI Implementation.  Since DDI-FlatDoc is not an IVersionable,
            // pass null as the parent when serializing the parameter.  If/when DDI gets out parameters as a concept,
            // incorporate the correct parent namespace.
            if (item.OutParameter != null)
            {
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, null));
            }
            // SelectOne writes 1..1 and SelectAllThatApply writes 0 to unbounded. SelectUpToN
            // writes 0..N only when N is set; otherwise no cardinality is written.
            if (item.MultipleChoiceType == MultipleChoiceType.SelectOne)
            {
                element.Add(GetResponseCardinalityType(1, 1));
            }
            else if (item.MultipleChoiceType == MultipleChoiceType.SelectAllThatApply)
            {
                element.Add(GetResponseCardinalityType(0, null));
            }
            else if (item.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
            {
                if (item.SelectUpTo.HasValue)
                {
                    element.Add(GetResponseCardinalityType(0, item.SelectUpTo.Value));
                }
            }
            return element;
        }

        /// <summary>
        /// Gets the Category Domain element, with its attributes,
        /// Label, Description and OutParameter.
        /// </summary>
        /// <param name="item">The CategoryDomain to serialize</param>
        /// <param name="parent">The item that contains the QuestionItem using this CategoryDomain</param>
        /// <returns>The Category domain element</returns>
        XElement? GetCategoryDomainType(CategoryDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "CategoryDomain");
            AddBaseCategoryRepresentation(element, item);
            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label),
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            // Unlike the text and code domains, the parent is passed here and the parameter is
            // added even when OutParameter is null, leaving GetParameter to handle that case.
            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));
            return element;
        }

        void AddBaseCategoryRepresentation(XElement element, CategoryDomain item)
        {
            AddBaseRepresentation(element, item);
            element.Add(GetReferenceType(NamespaceReusable + "CategorySchemeReference", item.CategoryScheme));
        }

        XElement? GetCategoryRepresentationType(CategoryDomain item)
        {
            var element = new XElement(NamespaceReusable + "CategoryRepresentation");
            AddBaseCategoryRepresentation(element, item);
            return element;
        }


        XElement? GetDistributionDomainType(DistributionDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "DistributionDomain");

            AddBaseDistributionRepresentation(element, item);

            element.Add(
                GetStructuredString(NamespaceReusable + "Label", item.Label), 
                GetStructuredString(NamespaceReusable + "Description", item.Description)
            );

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));
            return element;
        }

        void AddBaseDistributionRepresentation(XElement element, DistributionDomain item)
        {
            AddBaseRepresentation(element, item);
            // Null decimal positions add no attribute. DistributionValue is always written, even
            // when its value is null.
            element.Add(item.DecimalPositions == null ? null : new XAttribute("decimalPositions", item.DecimalPositions));
            element.Add(new XElement(NamespaceReusable + "DistributionValue", item.DistributionValue));
        }


    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Serializer : Ddi32Base
    {
        #region Representations

        /// <summary>
        /// Contains only the base distribution content, with no extra fields.
        /// </summary>
        private XElement GetDistributionRepresentationType(DistributionDomain item)
        {
            // This is not actually extendable, nor should it be. But exists for
            // completeness.
            var dist = new XElement(NamespaceReusable + "DistributionRepresentation");

            AddBaseDistributionRepresentation(dist, item);

            return dist;
        }

        /// <summary>
        /// Domain elements live in the data collection namespace and add Label, Description and
        /// OutParameter. The matching representation elements live in the reusable namespace and
        /// carry only the shared content.
        /// </summary>
        private XElement GetNominalDomainType(NominalDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "NominalDomain");

            AddBaseNominalRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // The out parameter takes its version from the parent item.
            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseNominalRepresentation(XElement element, NominalDomain item)
        {
            AddBaseRepresentation(element, item);
        }

        private XElement GetNominalRepresentationType(NominalDomain item)
        {
            var element = new XElement(NamespaceReusable + "NominalRepresentation");
            AddBaseNominalRepresentation(element, item);
            return element;
        }

        private XElement GetScaleDomainType(ScaleDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "ScaleDomain");

            AddBaseScaleRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseScaleRepresentation(XElement element, ScaleDomain item)
        {
            AddBaseRepresentation(element, item);

            // ScaleDimension is always written, even with no bounds, anchors or increments.
            // NumberRange is likewise always present inside it, possibly empty.
            element.Add(new XElement(NamespaceReusable + "ScaleDimension",
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low.HasValue ? new XElement(NamespaceReusable + "Low", item.Low.Value) : null,
                    item.High.HasValue ? new XElement(NamespaceReusable + "High", item.High.Value) : null
                    ),
                item.Anchors.Select(x =>
                    new XElement(NamespaceReusable + "Anchor",
                        x.Value.HasValue ? new XAttribute("value", x.Value.Value) : null,
                        GetReferenceType(NamespaceReusable + "CategoryReference", x.Category)
                        )
                    ),
                item.MarkedIncrement.HasValue ? new XElement(NamespaceReusable + "MarkedIncrement",
                    new XAttribute("increment", item.MarkedIncrement.Value)) : null,
                item.ValueIncrement.HasValue ? new XElement(NamespaceReusable + "ValueIncrement",
                    new XAttribute("increment", item.ValueIncrement)) : null
                    ));

            element.Add(GetCodeValueType(NamespaceReusable + "DisplayLayout", item.DisplayLayout));
        }

        private XElement GetScaleRepresentationType(ScaleDomain item)
        {
            var element = new XElement(NamespaceReusable + "ScaleRepresentation");
            AddBaseScaleRepresentation(element, item);
            return element;
        }

        private XElement GetRankingDomainType(RankingDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "RankingDomain");

            AddBaseRankingRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseRankingRepresentation(XElement element, RankingDomain item)
        {
            AddBaseRepresentation(element, item);

            // Both bounds are always marked included. A range with Minimum 1 and Maximum 5
            // therefore admits both 1 and 5.
            element.Add(new XElement(NamespaceReusable + "RankingRange",
                item.MaximumUseOfSingleValue.HasValue ? new XAttribute("maximumRepetitionOfSingleValue", item.MaximumUseOfSingleValue.Value) : null,
                string.IsNullOrEmpty(item.RangeUnit) ? null : new XElement(NamespaceReusable + "RangeUnit", item.RangeUnit),
                item.Minimum.HasValue ? new XElement(NamespaceReusable + "MinimumValue",
                    new XAttribute("included", true),
                    item.Minimum.Value) : null,
                item.Maximum.HasValue ? new XElement(NamespaceReusable + "MaximumValue",
                    new XAttribute("included", true),
                    item.Maximum.Value) : null
                    ));
        }

        private XElement GetRankingRepresentationType(RankingDomain item)
        {
            var element = new XElement(NamespaceReusable + "RankingRepresentation");
            AddBaseRankingRepresentation(element, item);
            return element;
        }

        /// <summary>
        /// Attributes are added before the NumberRange and type code elements. Add with null is
        /// ignored, so unset values simply produce nothing.
        /// </summary>
        private void AddBaseNumericRepresentation(XElement element, NumericDomain item)
        {
            AddBaseRepresentation(element, item);
            element.Add(item.Scale.HasValue ? new XAttribute("scale", item.Scale.Value) : null);
            element.Add(item.DecimalPositions.HasValue ? new XAttribute("decimalPositions", item.DecimalPositions.Value) : null);
            // The interval is converted to a whole number, so a fractional interval is rounded:
            // 2.5 becomes 2 and 3.5 becomes 4 under banker's rounding.
            element.Add(item.Interval.HasValue ? new XAttribute("interval", Convert.ToInt64(item.Interval.Value)) : null);
            // NumberRange is written only if at least one bound exists. Each bound carries its own
            // inclusive flag.
            if (item.Low.HasValue || item.High.HasValue)
            {
                element.Add(new XElement(NamespaceReusable + "NumberRange",
                    item.Low.HasValue ? new XElement(NamespaceReusable + "Low", new XAttribute("isInclusive", item.InclusiveLow), item.Low.Value) : null,
                    item.High.HasValue ? new XElement(NamespaceReusable + "High", new XAttribute("isInclusive", item.InclusiveHigh), item.High.Value) : null
                    ));
            }
            element.Add(GetCodeValueType(NamespaceReusable + "NumericTypeCode", item.NumericType));
        }

        private XElement GetNumericRepresentationType(NumericDomain item)
        {
            var element = new XElement(NamespaceReusable + "NumericRepresentation");
            AddBaseNumericRepresentation(element, item);
            return element;
        }

        private XElement GetNumericDomainType(NumericDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "NumericDomain");

            AddBaseNumericRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // A null OutParameter is already ignored by GetParameter; this check just avoids the
            // call.
            if (item.OutParameter != null)
            {
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter));
            }

            return element;
        }

        private void AddBaseDateTimeRepresentation(XElement element, DateTimeDomain item)
        {
            AddBaseRepresentation(element, item);
            // A blank date format is omitted entirely rather than written as an empty element.
            element.Add(string.IsNullOrWhiteSpace(item.DateFormat) ? null : new XElement(NamespaceReusable + "DateFieldFormat", item.DateFormat));

            // When no date type code is set, the type code defaults to "Date", so the element is
            // always present.
            XElement typeElement = GetCodeValueType(NamespaceReusable + "DateTypeCode", item.DateTimeType);
            if (typeElement == null)
            {
                typeElement = new XElement(NamespaceReusable + "DateTypeCode", "Date");
            }

            element.Add(typeElement);
        }

        private XElement GetDateTimeRepresentationType(DateTimeDomain item)
        {
            var element = new XElement(NamespaceReusable + "DateTimeRepresentation");
            AddBaseDateTimeRepresentation(element, item);
            return element;
        }

        private XElement GetDateTimeDomainType(DateTimeDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "DateTimeDomain");

            AddBaseDateTimeRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            return element;
        }

        /// <summary>
        /// Either bound may be omitted. With both null, an empty ResponseCardinality element is
        /// still returned.
        /// </summary>
        protected XElement GetResponseCardinalityType(int? minimum, int? maximum)
        {
            return new XElement(NamespaceReusable + "ResponseCardinality",
                minimum.HasValue ? new XAttribute("minimumResponses", minimum.Value) : null,
                maximum.HasValue ? new XAttribute("maximumResponses", maximum.Value) : null
                );
        }

        #endregion

        /// <summary>
        /// Returns null unless both key and value are present, so a half-filled pair is never
        /// written.
        /// </summary>
        protected XElement GetUserAttributeType(UserAttribute item)
        {
            if (item == null || item.Key == null || item.Value == null)
                return null;

            return new XElement(NamespaceReusable + "UserAttributePair",
                GetCodeValueType(NamespaceReusable + "AttributeKey", item.Key),
                GetCodeValueType(NamespaceReusable + "AttributeValue", item.Value));
        }


        internal IEnumerable<XElement> GetCodeValueTypes(XName elementName, IEnumerable<CodeValue> items, bool isInternational = false)
        {
            foreach (CodeValue item in items)
                yield return GetCodeValueType(elementName, item, isInternational);
        }

        /// <summary>
        /// Each code list attribute appears only when its value is non-null. xml:lang is written
        /// only for international codes that have a language.
        /// </summary>
        internal virtual XElement GetCodeValueType(XName elementName, CodeValue item, bool isInternational = false)
        {
            if (item == null)
                return null;
            return new XElement(elementName,
                isInternational && item.Language != null ? new XAttribute(XNamespace.Xml + "lang", item.Language) : null,
                item.CodeListId == null ? null : new XAttribute("codeListID", item.CodeListId),
                item.CodeListName == null ? null : new XAttribute("codeListName", item.CodeListName),
                item.CodeListAgency == null ? null : new XAttribute("codeListAgencyName", item.CodeListAgency),
                item.CodeListVersion == null ? null : new XAttribute("codeListVersionID", item.CodeListVersion),
                item.OtherValue == null ? null : new XAttribute("otherValue", item.OtherValue),
                item.CodeListUrn == null ? null : new XAttribute("codeListURN", item.CodeListUrn),
                item.Value);
        }

        internal IEnumerable<XElement> GetReferenceTypes(XName elementName, IEnumerable<IVersionable> items)
        {
            // A null sequence yields nothing, where the TypedIdTriple overload would throw.
            if (items == null)
                yield break;
            foreach (IVersionable item in items)
                yield return GetReferenceType(elementName, item);
        }

        internal IEnumerable<XElement> GetReferenceTypes(XName elementName, IEnumerable<TypedIdTriple> items)
        {
            foreach (TypedIdTriple item in items)
                yield return GetReferenceType(elementName, item);
        }

        /// <summary>
        /// Writes Agency, ID and Version in that order. TypeOfObject comes from the explicit
        /// argument when one is given; otherwise it is looked up from the item type. If no type is
        /// known, TypeOfObject is omitted rather than failing.
        /// </summary>
        public virtual XElement GetReferenceType(XName elementName, IVersionable item, string typeOfObject = null)
        {
            if (item == null)
                return null;

            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));
            if (typeOfObject != null)
            {
                result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObject));
            }
            else
            {
                string typeOfObjectString;

                if (DdiItemType.TryGetDdiTypeOfObject(item.ItemType, out typeOfObjectString))
                {
                    result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObjectString));
                }
            }
            return result;
        }

        public XElement GetReferenceType(XName elementName, TypedIdTriple item)
        {
            if (item == null)
                return null;

            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));
            string typeOfObjectString = null;

            if (DdiItemType.TryGetDdiTypeOfObject(item.ItemType, out typeOfObjectString))
            {
                result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObjectString));
            }
            return result;
        }

        /// <summary>
        /// Builds a reference from raw identity parts, for targets that are not versionable items.
        /// The lateBound attribute is added only when requested, never as false.
        /// </summary>
        protected XElement GetCustomReferenceType(XName elementName, string agency, Guid identifier, long version, string typeOfObject, bool latebound = false)
        {
            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));
            result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObject));
            if (latebound)
            {
                result.Add(new XAttribute("lateBound", true));
            }
            return result;
        }

        protected IEnumerable<XElement> GetParameters(XName name, IEnumerable<Parameter> parameters, IVersionable parent)
        {
            foreach (Parameter item in parameters)
                yield return GetParameter(name, item, parent);
        }

        /// <summary>
        /// Gives a parameter the version of its parent, or 1 when there is no parent, while keeping
        /// the parameter's own identifier and agency. Passing a different parent therefore changes
        /// the URN that is emitted.
        /// </summary>
        protected XElement GetParameter(XName name, Parameter item, IVersionable parent = null)
        {
            if (item == null)
                return null;

            long version = 1;
            if (parent != null)
                version = parent.Version;

            XElement element = new XElement(name, GetIdentityElements(item, item.AgencyId, version));

            // Custom fields are written only for DDI 3.3 output. DDI 3.2 output never contains
            // them.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(element, item);
            }

            element.Add(item.IsArray ? new XAttribute("isArray", true) : null);
            element.Add(GetInternationalString(NamespaceReusable + "ParameterName", item.Name));
            element.Add(string.IsNullOrWhiteSpace(item.Alias) ? null : new XElement(NamespaceReusable + "Alias", item.Alias));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // Each domain type is checked separately and is not chained with else. A value
            // representation that matches none of these four types adds no representation element.
            var codeDomain = item.ValueRepresentation as CodeDomain;
            if (codeDomain != null)
                element.Add(GetCodeRepresentationType(codeDomain));

            var dtDomain = item.ValueRepresentation as DateTimeDomain;
            if (dtDomain != null)
                element.Add(GetDateTimeRepresentationType(dtDomain));

            var numDomain = item.ValueRepresentation as NumericDomain;
            if (numDomain != null)
                element.Add(GetNumericRepresentationType(numDomain));

            var textDomain = item.ValueRepresentation as TextDomain;
            if (textDomain != null)
                element.Add(GetTextRepresentationType(textDomain));

            element.Add(string.IsNullOrWhiteSpace(item.DefaultValue) ? null : new XElement(NamespaceReusable + "DefaultValue", item.DefaultValue));
            return element;
        }

        protected IEnumerable<XElement> GetBindings(IEnumerable<Binding> bindings)
        {
            foreach (var item in bindings)
                yield return GetBinding(item);
        }

        /// <summary>
        /// Each parameter reference carries a fixed TypeOfObject, InParameter or OutParameter,
        /// taken from its direction rather than the item type. Both references are marked
        /// lateBound=true, so they carry no fixed version binding.
        /// </summary>
        protected XElement GetBinding(Binding item)
        {
            if (item == null)
                return null;

            XElement element = new XElement(NamespaceReusable + "Binding");

            string paramType = "InParameter";
            // Any source type other than Out is written as InParameter.
            if (item.SourceType == InstrumentParameterType.Out)
                paramType = "OutParameter";

            // Assumes SourceParameter and TargetParameter are set; only the binding itself is
            // null-checked.
            element.Add(GetCustomReferenceType(NamespaceReusable + "SourceParameterReference",
                item.SourceParameter.AgencyId,
                item.SourceParameter.Identifier,
                item.SourceParameter.Version,
                paramType,
                true));

            paramType = "InParameter";
            if (item.TargetType == InstrumentParameterType.Out)
                paramType = "OutParameter";
            element.Add(GetCustomReferenceType(NamespaceReusable + "TargetParameterReference",
                item.TargetParameter.AgencyId,
                item.TargetParameter.Identifier,
                item.TargetParameter.Version,
                paramType,
                true));
            return element;
        }

        /// <summary>
        /// Emits one element per language, each tagged with an audienceLanguage attribute and
        /// wrapping the text in LiteralText/Text. With several audiences, each language gets an
        /// outer div of class "multi-audience" holding one child div per audience, with class
        /// "audience-" plus the audience name.
        /// </summary>
        public virtual IEnumerable<XElement> GetDynamicText(XName elementName, MultilingualString multilingualString)
        {
            List<XElement> result = new List<XElement>();
            if (multilingualString.HasMultipleAudiences)
            {
                string[] allAudiences = multilingualString.GetAudiences();
                foreach (string language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    XElement xhtmlDiv = new XElement(XhtmlDiv, new XAttribute("class", "multi-audience"));
                    XElement languageText = new XElement(elementName,
                        new XAttribute("audienceLanguage", language),
                        new XElement(NamespaceDataCollection + "LiteralText",
                            new XElement(NamespaceDataCollection + "Text", xhtmlDiv)));
                    // Counts only audiences whose text for this language is not blank. A language
                    // whose text is blank in every audience is dropped, so no empty multi-audience
                    // div is emitted.
                    int audienceCount = 0;
                    foreach (string audience in allAudiences)
                    {
                        // The false argument is passed so that a missing audience text comes back
                        // as that audience's own value rather than a substitute. The blank check
                        // below relies on this.
                        string textInAudience = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(textInAudience))
                        {
                            audienceCount++;
                            XElement audienceElement = new XElement(XhtmlDiv, new XAttribute("class", "audience-" + audience), textInAudience);
                            xhtmlDiv.Add(audienceElement);
                        }
                    }
                    if (audienceCount > 0)
                    {
                        result.Add(languageText);
                    }
                }
            }
            else
            {
                foreach (string language in multilingualString.KeysWithValues)
                {
                    XElement languageText = new XElement(elementName,
                        new XAttribute("audienceLanguage", language),
                        new XElement(NamespaceDataCollection + "LiteralText",
                            new XElement(NamespaceDataCollection + "Text", multilingualString[language])));
                    result.Add(languageText);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null or empty string so callers can pass the result straight to Add,
        /// where LINQ to XML ignores null content. Otherwise it writes one Content element per
        /// language, tagged with xml:lang.
        /// </summary>
        public virtual XElement GetStructuredString(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString == null)
                return null;
            if (multilingualString.IsEmpty)
                return null;

            XElement element = new XElement(elementName);
            if (multilingualString.HasMultipleAudiences)
            {
                string[] allAudiences = multilingualString.GetAudiences();

                // Iterates every language that has text in at least one audience. A language is
                // kept only if one of its audience texts is non-blank; otherwise the element could
                // end up with no Content children.
                foreach (string language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    XElement content = new XElement(NamespaceReusable + "Content", new XAttribute(XNamespace.Xml + "lang", language));
                    XElement xhtmlDiv = new XElement(XhtmlDiv, new XAttribute("class", "multi-audience"));
                    content.Add(xhtmlDiv);
                    int audienceCount = 0;
                    foreach (string audience in allAudiences)
                    {
                        string textInAudience = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(textInAudience))
                        {
                            audienceCount++;
                            XElement audienceElement = new XElement(XhtmlDiv, new XAttribute("class", "audience-" + audience), textInAudience);
                            xhtmlDiv.Add(audienceElement);
                        }
                    }
                    // Skips a language whose audience texts are all whitespace, so an empty
                    // multi-audience div is never written.
                    if (audienceCount > 0)
                    {
                        element.Add(content);
                    }
                }
            }
            else
            {
                foreach (string language in multilingualString.KeysWithValues)
                {
                    element.Add(new XElement(NamespaceReusable + "Content",
                        new XAttribute(XNamespace.Xml + "lang", language),
                        multilingualString[language]));
                }
            }

            return element;
        }

        /// <summary>
        /// Text already stored as serialized XHTML that starts with the multi-audience div is
        /// parsed back into elements, so it is not escaped as plain text.
        /// </summary>
        private XElement GetStructuredStringOld(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString.IsEmpty)
                return null;

            XElement element = new XElement(elementName);
            foreach (string language in multilingualString.KeysWithValues)
            {
                if (multilingualString[language] != null && multilingualString[language].StartsWith("<div class=\"multi-audience\""))
                {
                    try
                    {
                        element.Add(new XElement(NamespaceReusable + "Content",
                            new XAttribute(XNamespace.Xml + "lang", language),
                        XElement.Parse(multilingualString[language])));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Log.Warn("could not serialize xhtml string: " + multilingualString[language], e);
                        element.Add(new XElement(NamespaceReusable + "Content",
                                 new XAttribute(XNamespace.Xml + "lang", language),
                                 multilingualString[language]));
                    }
                }
                else
                {
                    element.Add(new XElement(NamespaceReusable + "Content",
                                new XAttribute(XNamespace.Xml + "lang", language),
                                multilingualString[language]));
                }
            }

            return element;
        }

        /// <summary>
        /// Writes one String element per language, with no audience handling. Unlike
        /// GetStructuredString, it returns null only for an empty string, not for a null one.
        /// </summary>
        protected XElement GetInternationalString(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString.IsEmpty)
                return null;
            XElement element = new XElement(elementName);
            foreach (string language in multilingualString.KeysWithValues)
            {
                element.Add(new XElement(NamespaceReusable + "String",
                            new XAttribute(XNamespace.Xml + "lang", language),
                            multilingualString[language]));
            }

            return element;
        }

        /// <summary>
        /// Identity always starts with isUniversallyUnique=true and a URN, followed by Agency, ID
        /// and Version in that order, then any user IDs.
        /// </summary>
        protected IEnumerable<XObject> GetIdentityElements(IVersionable item)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));
            result.Add(new XAttribute("versionDate", item.VersionDate));

            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(item)));

            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));

            foreach (UserId userId in item.UserIds)
            {
                result.Add(GetUserIdType(userId));
            }

            return result;
        }

        private IEnumerable<XObject> GetIdentityElements(Guid identifier, string agency, long version)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));
            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(agency, identifier, version)));

            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));

            return result;
        }

        /// <summary>
        /// The version and agency are supplied by the caller instead of being read from the item.
        /// This lets a non-versionable child share its parent's version in its URN.
        /// </summary>
        private IEnumerable<XObject> GetIdentityElements(IIdentifiable item, string agency, long version)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));

            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(agency, item.Identifier, version)));

            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));

            foreach (UserId userId in item.UserIds)
            {
                result.Add(GetUserIdType(userId));
            }

            return result;
        }

        /// <summary>
        /// A blank user ID type falls back to the literal "x", so typeOfUserID is always present.
        /// userIDVersion is omitted when blank.
        /// </summary>
        internal XElement GetUserIdType(UserId userId)
        {
            return new XElement(NamespaceReusable + "UserID",
                string.IsNullOrWhiteSpace(userId.Type) ?
                    new XAttribute("typeOfUserID", "x") :
                    new XAttribute("typeOfUserID", userId.Type),
                    string.IsNullOrWhiteSpace(userId.Version) ? null : new XAttribute("userIDVersion", userId.Version),
                    userId.Identifier);
        }

        /// <summary>
        /// Static counterpart for callers without a serializer instance. Any schema version other
        /// than DDI32 uses the 3.3 reusable namespace.
        /// </summary>
        internal static XElement GetUserIdType(UserId userId, DdiSchemaVersion schemaVersion)
        {
            XNamespace useNamespace = null;
            if (schemaVersion == DdiSchemaVersion.DDI32)
            {
                useNamespace = Ddi32Base.NamespaceReusable32;
            }
            else
            {
                useNamespace = Ddi32Base.NamespaceReusable33;
            }
            return new XElement(useNamespace + "UserID",
                string.IsNullOrWhiteSpace(userId.Type) ?
                    new XAttribute("typeOfUserID", "x") :
                    new XAttribute("typeOfUserID", userId.Type),
                    string.IsNullOrWhiteSpace(userId.Version) ? null : new XAttribute("userIDVersion", userId.Version),
                    userId.Identifier);
        }
    }

}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class Ddi32Serializer : Ddi32Base
{
    /// <summary>
    /// Retrieves the URN of an item in the form: urn:ddi:{agencyId}:{id}:{version}
    /// </summary>
    public static string GetItemUrn(IdentifierTriple item)
    {
        // A null triple yields a null URN rather than throwing.
        if (item == null)
        {
            return null;
        }

        return GetItemUrn(item.AgencyId, item.Identifier, item.Version);
    }


    /// <summary>
    /// No null check here, unlike the public overload; a null item throws when its properties are
    /// read.
    /// </summary>
    private static string GetItemUrn(IVersionable item)
    {
        return GetItemUrn(item.AgencyId, item.Identifier, item.Version);
    }


    private static string GetItemUrn(string agency, Guid identifier, long version)
    {
        // Guid.ToString() uses the default "D" format, so the identifier appears as lowercase
        // hyphenated hex, for example urn:ddi:agency:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx:1.
        return $"urn:ddi:{agency}:{identifier.ToString()}:{version}";
    }



    private XElement GetAggregationVariables(VariableSet item, IVersionable parent)
    {
        if (item == null)
        {
            return null;
        }

        // Without at least one dependent variable no AggregationVariables element is produced and
        // the call returns null, which LINQ to XML ignores when added to a parent.
        if (item.DependentVariables.Count < 1)
        {
            Logger.Instance.Log.Debug("Attempted to save Aggregation Variables without Dependent Variable");
            return null;
        }

        return new XElement(NamespaceDataCollection + "AggregationVariables",
            GetIdentityElements(item, parent.AgencyId, parent.Version),
            GetCustomFields(item, true),
            GetReferenceTypes(NamespaceDataCollection + "IndependentVariableReference", item.IndependentVariables),
            GetReferenceTypes(NamespaceDataCollection + "DependentVariableReference", item.DependentVariables)
        );
    }


    private IEnumerable<XElement> GetCommands(SourceCodeCollection item, IVersionable parent)
    {
        // An empty collection yields no Command elements; each source code entry becomes one
        // Command with its language, parameters, bindings and content in that order.
        if (item.Count == 0)
        {
            yield break;
        }

        foreach (var code in item)
        {
            yield return
            new XElement(NamespaceReusable + "Command",
                new XElement(NamespaceReusable + "ProgramLanguage", code.Language),
                GetParameters(NamespaceReusable + "InParameter", code.InParameters, parent),
                GetParameters(NamespaceReusable + "OutParameter", code.OutParameters, parent),
                GetBindings(code.Bindings),
                new XElement(NamespaceReusable + "CommandContent", code.Code)
            );
        }
    }


    private XElement GetCommandCode(XName name, Condition item, IVersionable parent)
    {
        if (item == null)
        {
            return null;
        }

        // Null SourceCodeExpressions together with an empty description yields no element at all.
        // A non-null but empty expression collection with an empty description still produces the
        // wrapper element.
        if (item.SourceCodeExpressions == null && item.Description.IsEmpty)
        {
            return null;
        }

        var element = new XElement(name);
        element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

        // Add inline commands. Reference commands should already
        // have been added to the owning document.
        if (item.SourceCodeExpressions != null && item.SourceCodeExpressions.Count > 0)
        {
            element.Add(GetCommands(item.SourceCodeExpressions, parent));
        }

        return element;
    }

    public string GetXmlDecimal(double value)
    {
        // The custom format keeps up to 24 fractional digits and drops trailing zeros, and the
        // invariant culture always writes a period as the decimal separator; for example 2.50
        // becomes "2.5" and 3.0 becomes "3". Values too large or small for fixed notation are
        // still written in plain digits rather than exponent form.
        return value.ToString("0.########################", CultureInfo.InvariantCulture);
    }


    public XElement Serialize(VariableStatistic item)
    {
        var element = new XElement(NamespacePhysicalInstance + "VariableStatistics", GetIdentityElements(item));

        AddCustomFields(element, item);
        AddVersionDescription(element, item);

        if (item.VariableReference != null)
        {
            element.Add(GetReferenceType(NamespaceReusable + "VariableReference", item.VariableReference));
        }

        // Null counts are omitted, and adding a null to an XElement is a no-op.
        element.Add(item.TotalResponses == null ? null : new XElement(NamespacePhysicalInstance + "TotalResponses", item.TotalResponses.Value));
        element.Add(GetReferenceType(NamespaceReusable + "WeightVariableReference", item.WeightVariable));

        var statisticElementName = "Statistic";

        // Schema 3.3 names the numeric statistic element StatisticDouble, while 3.2 uses
        // Statistic; this one name is reused for both summary and category statistics below.
        if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            statisticElementName = "StatisticDouble";
        }

        // Add all summary statistics
        foreach (var statistic in item.SummaryStatistics)
        {
            element.Add(
                new XElement(NamespacePhysicalInstance + "SummaryStatistic",
                    GetCodeValueType(NamespacePhysicalInstance + "TypeOfSummaryStatistic", statistic.SummaryStatisticType, false),
                    new XElement(NamespacePhysicalInstance + statisticElementName,
                        GetXmlDecimal(statistic.Value),
                        new XAttribute("isWeighted", statistic.IsWeighted))));
        }

        // Add all unfiltered category statistics (if any exist).
        if (item.UnfilteredCategoryStatistics.Count > 0)
        {
            var categorySummaryStatistics = new XElement(NamespacePhysicalInstance + "UnfilteredCategoryStatistics");
            foreach (var categoryStatistics in item.UnfilteredCategoryStatistics)
            {
                // A category with no statistics is skipped, so no empty VariableCategory is
                // written. If every category is empty, an empty UnfilteredCategoryStatistics
                // element is still added because the outer check only counts categories.
                if (categoryStatistics.Statistics.Count == 0)
                {
                    continue;
                }

                var xmlStatistics =
                    new XElement(NamespacePhysicalInstance + "VariableCategory",
                        new XElement(NamespacePhysicalInstance + "CategoryValue", new XElement(NamespaceReusable + "Value", categoryStatistics.CategoryValue)),
                        from x in categoryStatistics.Statistics
                        select new XElement(NamespacePhysicalInstance + "CategoryStatistic",
                            GetCodeValueType(NamespacePhysicalInstance + "TypeOfCategoryStatistic", x.CategoryStatisticType, false),
                            new XElement(NamespacePhysicalInstance + statisticElementName,
                                GetXmlDecimal(x.Value),
                                new XAttribute("isWeighted", x.IsWeighted)))
                    );
                categorySummaryStatistics.Add(xmlStatistics);
            }

            element.Add(categorySummaryStatistics);
        }

        return element;
    }


    public XElement Serialize(ConceptScheme item)
    {
        var element = new XElement(NamespaceConcept + "ConceptScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "ConceptSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.Concepts,
                x => GetReferenceType(NamespaceReusable + "ConceptReference", x),
                x => Serialize(x))
        );

        element.Add(
            GetReferenceOrInline(item.ConceptGroups,
                x => GetReferenceType(NamespaceConcept + "ConceptGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }



    public XElement Serialize(ManagedRepresentationScheme item)
    {
        var element = new XElement(NamespaceReusable + "ManagedRepresentationScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedRepresentationSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Won't always process these things in the correct order as they are inline items.
        foreach (var child in item.ManagedRepresentations)
        {
            // Each managed representation is dispatched on ItemType and cast to its concrete type
            // for inline output; an item whose ItemType matches none of these branches is silently
            // left out. Under a concise bounded description only a typed reference is written
            // instead.
            if (child.ItemType == DdiItemType.ManagedMissingValuesRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedMissingValuesRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedMissingValuesRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedDateTimeRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedDateTimeRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedDateTimeRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedNumericRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedNumericRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedNumericRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedScaleRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedScaleRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedScaleRepresentation) child));
                }
            }
            else if (child.ItemType == DdiItemType.ManagedTextRepresentation)
            {
                if (UseConciseBoundedDescription)
                {
                    element.Add(GetReferenceType(NamespaceReusable + "ManagedTextRepresentationReference", child));
                }
                else
                {
                    element.Add(Serialize((ManagedTextRepresentation) child));
                }
            }
        }

        element.Add(
            GetReferenceOrInline(item.ManagedRepresentationGroups,
                x => GetReferenceType(NamespaceReusable + "ManagedRepresentationGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }


    public XElement Serialize(UniverseScheme item)
    {
        var element = new XElement(NamespaceConcept + "UniverseScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "UniverseSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.Universes,
                x => GetReferenceType(NamespaceReusable + "UniverseReference", x),
                x => Serialize(x))
        );

        element.Add(
            GetReferenceOrInline(item.UniverseGroups,
                x => GetReferenceType(NamespaceConcept + "UniverseGroupReference", x),
                x => Serialize(x)
            )
        );

        return element;
    }

    public XElement Serialize(Universe item)
    {
        var element = new XElement(NamespaceConcept + "Universe", GetIdentityElements(item));

        // The attribute is written only when the universe is exclusive, so an inclusive universe
        // relies on the schema default.
        if (item.IsInclusive == false)
        {
            element.Add(new XAttribute("isInclusive", item.IsInclusive));
        }

        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "UniverseName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // The defining concept reference lives in the Concept namespace for 3.2 and in the
        // Reusable namespace for 3.3; any other schema version writes no defining concept
        // reference.
        if (this.SchemaVersion == DdiSchemaVersion.DDI32)
        {
            element.Add(GetReferenceType(NamespaceConcept + "DefiningConceptReference", item.DefiningConcept));
        }
        else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            element.Add(GetReferenceType(NamespaceReusable + "DefiningConceptReference", item.DefiningConcept));
        }

        element.Add(GetReferenceTypes(NamespaceConcept + "SubUniverseClassReference", item.SubUniverses));
        return element;
    }


    public XElement Serialize(UniverseGroup item)
    {
        var itemName = "Universe";

        var element = this.SerializeGroupBase(item, NamespaceConcept, itemName);
        // Group item references sit in the Reusable namespace while child group references use the
        // Concept namespace.
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceConcept + $"{itemName}GroupReference", item.ChildGroups));

        return element;
    }


    public XElement Serialize(GeographicLocation item)
    {
        var element = new XElement(NamespaceReusable + "GeographicLocation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "GeographicLocationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(GetStructuredString(NamespaceReusable + "GeographicLevelDescription", item.GeographicLevelDescription));

        element.Add(GetLocationValue(item.LocationValue, item));
        return element;
    }


    public XElement Serialize(GeographicLocationScheme item)
    {
        var element = new XElement(NamespaceConcept + "GeographicLocationScheme", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceConcept + "GeographicLocationSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            GetReferenceOrInline(item.GeographicLocations,
                x => GetReferenceType(NamespaceReusable + "GeographicLocationReference", x),
                x => Serialize(x))
        );

        return element;
    }


    public XElement Serialize(ConceptGroup item)
    {
        var itemName = "Concept";

        var element = this.SerializeGroupBase(item, NamespaceConcept, itemName);
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceConcept + $"{itemName}GroupReference", item.ChildGroups));

        return element;
    }

    public XElement Serialize(ManagedMissingValuesRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedMissingValuesRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedMissingValuesRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Only CodeDomain entries become missing code representations; other kinds of missing
        // representation are not written.
        foreach (var code in item.MissingRepresentations.OfType<CodeDomain>())
        {
            element.Add(GetMissingCodeRepresentationType(code));
        }

        return element;
    }

    public XElement Serialize(ManagedTextRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedTextRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedTextRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(
            item.MaxLength == null ? null : new XAttribute("maxLength", item.MaxLength.Value),
            item.MinLength == null ? null : new XAttribute("minLength", item.MinLength.Value),
            string.IsNullOrWhiteSpace(item.Regex) ? null : new XAttribute("regExp", item.Regex)
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            // The enum member name is written verbatim as the attribute value; NotApplicable means
            // the attribute is omitted.
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));
        return element;
    }


    public XElement Serialize(ManagedScaleRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedScaleRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedScaleRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        // Dimension
        element.Add(
            new XElement(NamespaceReusable + "ScaleDimension",
                // Range
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low == null ? null : new XElement(NamespaceReusable + "Low", item.Low.Value),
                    item.High == null ? null : new XElement(NamespaceReusable + "High", item.High.Value)
                ),
                // Anchors
                from x in item.Anchors
                select new XElement(NamespaceReusable + "Anchor",
                    (x.Value == null) ? null : new XAttribute("value", x.Value.Value),
                    GetReferenceType(NamespaceReusable + "CategoryReference", x.Category)
                ),
                // Increments
                (item.MarkedIncrement == null) ? null : new XElement(NamespaceReusable + "MarkedIncrement", new XAttribute("increment", item.MarkedIncrement.Value)),
                (item.ValueIncrement == null) ? null : new XElement(NamespaceReusable + "ValueIncrement", new XAttribute("increment", item.ValueIncrement))
            )
        );

        element.Add(GetCodeValueType(NamespaceReusable + "DisplayLayout", item.DisplayLayout, false));

        return element;
    }


    public XElement Serialize(ManagedNumericRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedNumericRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedNumericRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        // Interval is converted to a whole number with Convert.ToInt64, which rounds to the
        // nearest integer with ties to even, so 2.5 becomes 2 and 3.5 becomes 4; a value outside
        // the Int64 range throws OverflowException.
        element.Add(
            item.Scale == null ? null : new XAttribute("scale", item.Scale.Value),
            item.DecimalPositions == null ? null : new XAttribute("decimalPositions", item.DecimalPositions.Value),
            item.Interval == null ? null : new XAttribute("interval", Convert.ToInt64(item.Interval.Value))
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));

        // NumberRange is added only when at least one bound exists; each bound carries its own
        // isInclusive flag.
        if (item.Low != null || item.High != null)
        {
            element.Add(
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low == null ? null : new XElement(NamespaceReusable + "Low", new XAttribute("isInclusive", item.InclusiveLow), item.Low.Value),
                    item.High == null ? null : new XElement(NamespaceReusable + "High", new XAttribute("isInclusive", item.InclusiveHigh), item.High.Value)
                )
            );
        }

        element.Add(GetCodeValueType(NamespaceReusable + "NumericTypeCode", item.NumericType, false));

        return element;
    }

    public XElement Serialize(ManagedDateTimeRepresentation item)
    {
        var element = new XElement(NamespaceReusable + "ManagedDateTimeRepresentation", GetIdentityElements(item));
        AddCustomFields(element, item);
        AddVersionDescription(element, item);
        element.Add(
            GetInternationalString(NamespaceReusable + "ManagedDateTimeRepresentationName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        if (item.ClassificationLevel != CategoryRelation.NotApplicable)
        {
            element.Add(new XAttribute("classificationLevel", Enum.GetName(typeof(CategoryRelation), item.ClassificationLevel)));
        }

        element.Add(GetCodeValueType(NamespaceReusable + "RecommendedDataType", item.RecommendedDataType, false));
        element.Add(GetCodeValueType(NamespaceReusable + "GenericOutputFormat", item.GenericOutputFormat, false));
        element.Add(string.IsNullOrWhiteSpace(item.DateFormat) ? null : new XElement(NamespaceReusable + "DateFieldFormat", item.DateFormat));

        // When no date type code is produced, "Date" is written so the element is always present.
        var el = GetCodeValueType(NamespaceReusable + "DateTypeCode", item.DateTimeType, false)
                 ?? new XElement(NamespaceReusable + "DateTypeCode", "Date");

        element.Add(el);

        return element;
    }

    public XElement Serialize(ManagedRepresentationGroup item)
    {
        var itemName = "ManagedRepresentation";

        var element = this.SerializeGroupBase(item, NamespaceReusable, itemName);
        // Group members are all written as ManagedMissingValuesRepresentationReference regardless
        // of their actual representation type.
        element.Add(GetReferenceTypes(NamespaceReusable + "ManagedMissingValuesRepresentationReference", item.Items));
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }


    public XElement Serialize(CategoryGroup item)
    {
        var itemName = "Category";

        var element = this.SerializeGroupBase(item, NamespaceLogical, itemName);
        element.Add(GetReferenceTypes(NamespaceReusable + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceLogical + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }


    public XElement Serialize(ControlConstructGroup item)
    {
        var itemName = "ControlConstruct";

        var element = this.SerializeGroupBase(item, NamespaceDataCollection, itemName);
        element.Add(GetReferenceTypes(NamespaceDataCollection + $"{itemName}Reference", item.Items));
        element.Add(GetReferenceTypes(NamespaceDataCollection + $"{itemName}GroupReference", item.ChildGroups));
        return element;
    }
}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class Ddi32Serializer : Ddi32Base
{
    #region Data Collection

    public XElement Serialize(DataCollection item)
    {
        var x = new XElement(NamespaceDataCollection + "DataCollection",
            GetIdentityElements(item));

        // Under 3.2, instrument links travel only as this user attribute, a JSON array of URNs;
        // under 3.3 they are written as InstrumentReference elements further down instead. Nothing
        // is added when there are no instruments.
        if (SchemaVersion == DdiSchemaVersion.DDI32 && item.Instruments.Count > 0)
        {
            var userAttribute = new UserAttribute();
            userAttribute.Key = "extension:InstrumentReferences";
            userAttribute.Value = Newtonsoft.Json.JsonConvert.SerializeObject(item.Instruments.ToUrns());

            x.Add(GetUserAttributeType(userAttribute));
        }

        // Processing event links use a user attribute under every schema version, again as a JSON
        // array of URNs, and only when at least one exists.
        if (item.ProcessingEvents.Count > 0)
        {
            var userAttribute = new UserAttribute();
            userAttribute.Key = "extension:ProcessingEventReferences";
            userAttribute.Value = Newtonsoft.Json.JsonConvert.SerializeObject(item.ProcessingEvents.ToUrns());

            x.Add(GetUserAttributeType(userAttribute));
        }

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // Children are appended in call order, and that order is the order they appear in the
        // output. Keep the sequence when adding or moving any step.
        x.Add(
            GetInternationalString(NamespaceDataCollection + "DataCollectionModuleName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        x.Add(GetCoverage(item.Coverage, item));

        // Other materials are written inline here only for 3.2. Under 3.3 they are handled by
        // Serialize33.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            x.Add(GetOtherMaterialTypes(NamespaceReusable + "OtherMaterial", item.OtherMaterials, item));
        }

        if (item.Methodology != null)
        {
            // Each helper decides per item whether to emit a reference element or the full inline
            // serialization.
            x.Add(GetReferenceOrInline(item.Methodology,
                x => GetReferenceType(NamespaceDataCollection + "MethodologyReference", x),
                x => this.Serialize(x)));
        }

        x.Add(GetCollectionEventTypes(item.CollectionEvents, item));

        x.Add(GetReferenceOrInline(item.QuestionSchemes,
            x => GetReferenceType(NamespaceReusable + "QuestionSchemeReference", x),
            x => this.Serialize(x)));

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            // Measurement schemes are written only by a Ddi33Serializer. Any other serializer set
            // to 3.3 leaves them out without an error.
            if (this is Ddi33Serializer ddi33Serializer)
            {
                x.Add(GetReferenceOrInline(item.MeasurementSchemes,
                    x => GetReferenceType(NamespaceReusable + "MeasurementSchemeReference", x),
                    x => ddi33Serializer.Serialize(x)));
            }
        }

        x.Add(GetReferenceOrInline(item.ControlConstructSchemes,
            x => GetReferenceType(NamespaceReusable + "ControlConstructSchemeReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.InstrumentSchemes,
            x => GetReferenceType(NamespaceReusable + "InstrumentSchemeReference", x),
            x => this.Serialize(x)));

        if (SchemaVersion == DdiSchemaVersion.DDI33)
        {
            x.Add(GetReferenceOrInline(item.Instruments,
                x => GetReferenceType(NamespaceDataCollection + "InstrumentReference", x),
                x => this.Serialize(x)));
        }

        x.Add(GetReferenceOrInline(item.ProcessingEventSchemes,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingEventSchemeReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.ProcessingInstructionSchemes,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingInstructionSchemeReference", x),
            x => this.Serialize(x)));

        return x;
    }

    #endregion

    #region Processing Instructions

    public XElement Serialize(ProcessingInstructionGroup item)
    {
        var sc = "ProcessingInstruction";

        // The group reference element name is built from sc, so here it becomes
        // "ProcessingInstructionGroupReference". Changing sc changes both the group element and
        // this name.
        var x = SerializeGroupBase(item, NamespaceDataCollection, sc);

        x.Add(GetReferenceTypes(NamespaceDataCollection + "GeneralInstructionReference", item.Items));
        x.Add(GetReferenceTypes(NamespaceDataCollection + "GenerationInstructionReference", item.GenerationInstructions));
        x.Add(GetReferenceTypes(NamespaceDataCollection + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    public XElement Serialize(ProcessingInstructionScheme item)
    {
        var x = new XElement(NamespaceDataCollection + "ProcessingInstructionScheme",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        x.Add(
            GetInternationalString(NamespaceDataCollection + "ProcessingInstructionSchemeName", item.ItemName),
            GetStructuredString(NamespaceReusable + "Label", item.Label),
            GetStructuredString(NamespaceReusable + "Description", item.Description)
        );

        x.Add(GetReferenceOrInline(item.GeneralInstructions,
            x => GetReferenceType(NamespaceDataCollection + "GeneralInstructionReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.GenerationInstructions,
            x => GetReferenceType(NamespaceDataCollection + "GenerationInstructionReference", x),
            x => this.Serialize(x)));

        x.Add(GetReferenceOrInline(item.ProcessingInstructionGroups,
            x => GetReferenceType(NamespaceDataCollection + "ProcessingInstructionGroupReference", x),
            x => this.Serialize(x)));

        return x;
    }

    #endregion

    #region Variable

    public XElement Serialize(VariableGroup item)
    {
        var sc = "Variable";

        var x = SerializeGroupBase(item, NamespaceLogical, sc);

        // Variable references use the reusable namespace, while nested group references use the
        // logical namespace.
        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}Reference", item.Items));
        x.Add(GetReferenceTypes(NamespaceLogical + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    #endregion

    #region Weighting Methodology

    public XElement Serialize(WeightingMethodology item)
    {
        var x = new XElement(NamespaceDataCollection + "WeightingMethodology",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // The weighting type is passed with false for the final flag, the same way as
        // TypeOfMaterial.
        x.Add(GetCodeValueType(NamespaceDataCollection + "TypeOfWeightingMethodology", item.TypeOfWeightingMethodology, false));
        x.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

        return x;
    }

    #endregion

    #region Physical Instance

    public XElement Serialize33(PhysicalInstanceGroup item)
    {
        var sc = "PhysicalInstance";

        var x = SerializeGroupBase(item, NamespacePhysicalInstance, sc);

        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}Reference", item.Items));
        // Unlike variable groups, physical instance group references sit in the reusable
        // namespace.
        x.Add(GetReferenceTypes(NamespaceReusable + $"{sc}GroupReference", item.ChildGroups));

        return x;
    }

    #endregion

    #region OtherMaterial

    public XElement Serialize33(OtherMaterial item)
    {
        var x = new XElement(NamespaceReusable + "OtherMaterial",
            GetIdentityElements(item));

        AddCustomFields(x, item);
        AddVersionDescription(x, item);

        // LINQ to XML ignores null content in Add, so each absent optional field simply produces
        // no element.
        x.Add(item.MaterialType == null ? null : GetCodeValueType(NamespaceReusable + "TypeOfMaterial", item.MaterialType, false));
        x.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
        // Citation output is produced only when the Dublin Core metadata has a value.
        x.Add(item.DublinCoreMetadata.HasValue ? GetCitationType(item.DublinCoreMetadata) : null);
        x.Add(item.UrlReference == null ? null : new XElement(NamespaceReusable + "ExternalURLReference", item.UrlReference.ToString()));
        x.Add(item.UrnReference == null ? null : new XElement(NamespaceReusable + "ExternalURNReference", item.UrnReference.ToString()));
        // Blank or whitespace-only MIME types are treated as absent.
        x.Add(string.IsNullOrWhiteSpace(item.MimeType) ? null : new XElement(NamespaceReusable + "MIMEType", item.MimeType));
        // The element holds the raw numeric byte count. For example, 2048 is written as 2048, with
        // no unit conversion.
        x.Add(item.SizeInBytes == null ? null : new XElement(NamespaceReusable + "SizeInBytes", item.SizeInBytes.Value));

        return x;
    }

    #endregion

}
}
