using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Ddi.V32;
using Ixvoria.Renbetra.Model.Ddi.V32.Serializer;
using Ixvoria.Renbetra.Model.Ddi.Serializer;
using Newtonsoft.Json;
using System;
using System.Xml.Linq;
using static Ixvoria.Renbetra.Model.Ddi.Serializer.Ddi31BaseSerializer;
using static Ixvoria.Renbetra.Model.IO.ThrowHelper;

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
            if (item.TimeRelationship != StudyUnitRelationship.None)
            {
                element.Add(new XAttribute("time", "T" + ((int)item.TimeRelationship).ToString()));
            }

            if (item.InstrumentRelationship != StudyUnitRelationship.None)
            {
                element.Add(new XAttribute("instrument", "I" + ((int)item.InstrumentRelationship).ToString()));
            }

            if (item.PanelRelationship != StudyUnitRelationship.None)
            {
                element.Add(new XAttribute("panel", "P" + ((int)item.PanelRelationship).ToString()));
            }

            if (item.GeographyRelationship != StudyUnitRelationship.None)
            {
                element.Add(new XAttribute("geography", "G" + ((int)item.GeographyRelationship).ToString()));
            }

            if (item.DataSetRelationship != StudyUnitRelationship.None)
            {
                element.Add(new XAttribute("dataSet", "D" + ((int)item.DataSetRelationship).ToString()));
            }

            if (item.LanguageRelationship != StudyUnitRelationship.None)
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
                            x => this.GetReferenceType(NamespaceGroup + "SubGroupReference", x, elementName: "SubGroup"),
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
            if (item.RepresentationType != RepresentationType.NotSpecified)
            {
                XElement variableRepresentation = new XElement(NamespaceLogical + "VariableRepresentation");

                variableRepresentation.Add(item.Role == null ? null : this.GetCodeValueType(NamespaceLogical + "VariableRole", item.Role));
                // additivity is written using the enum member's name. Renaming a member therefore
                // changes the output.
                variableRepresentation.Add(item.Additivity == VariableAdditivity.NotSpecified ? null : new XAttribute("additivity", item.Additivity.ToString()));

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
                variableRepresentation.Add(item.AggregationMethod == VariableAggregationMethod.NotSpecified ? null : new XElement(NamespaceReusable + "AggregationMethod", item.AggregationMethod.ToString()));

                element.Add(variableRepresentation);
            }

            return element;
        }

        #endregion
    }
}
