using System;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;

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
