using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    /// <summary>
    /// Low and High are each written only when present, so both being null gives an empty range
    /// element. XmlConvert writes the decimals in invariant form, for example 1.5 and never "1,5".
    /// </summary>
    private XmlElement GetNumberRangeType(string prefix, string elementName, decimal? low, decimal? high, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

        if (low.HasValue)
        {
            element.AppendChild(GetSimpleElement("r", "Low", XmlConvert.ToString(low.Value), doc));
        }

        if (high.HasValue)
        {
            element.AppendChild(GetSimpleElement("r", "High", XmlConvert.ToString(high.Value), doc));
        }

        return element;
    }

    private XmlElement GetDynamicTextType(string prefix, string elementName, string culture, string text, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
        // The xml:lang attribute is set to the culture exactly as given, with no check on its
        // format.
        XmlAttribute att = doc.CreateAttribute("xml:lang");
        att.Value = culture;
        element.Attributes.Append(att);

        XmlElement literalText = doc.CreateElement("d", "LiteralText", NamespaceDataCollection);
        element.AppendChild(literalText);

        // The display text sits inside a LiteralText wrapper and is written as a structured
        // element.
        literalText.AppendChild(GetStructuredSimpleElement("d", "Text", text, doc));

        return element;
    }

    /// <summary>
    /// A null condition, or one with no expressions, yields an empty collection and therefore the
    /// placeholder code from the overload below.
    /// </summary>
    private XmlElement GetCodeType(string prefix, string elementName, Condition condition, XmlDocument doc)
    {
        SourceCodeCollection codes = new SourceCodeCollection();

        if (condition != null && condition.SourceCodeExpressions != null)
        {
            foreach (SourceCode code in condition.SourceCodeExpressions)
            {
                codes.Add(code);
            }
        }

        return GetCodeType(prefix, elementName, codes, doc);
    }

    private XmlElement GetCodeType(string prefix, string elementName, SourceCodeCollection codes, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

        // An empty collection still produces exactly one Code child, with "Not Specified" as both
        // its text and its programmingLanguage, so the code element is never left empty.
        if (codes.Count == 0)
        {
            Logger.Instance.Log.Warn("No source code specified");
            SourceCode code = new SourceCode("Not Specified", "Not Specified");
            XmlElement ce = GetSimpleElement("r", "Code", code.Code, doc);
            XmlAttribute cea = doc.CreateAttribute("programmingLanguage");
            cea.Value = code.Language;
            ce.Attributes.Append(cea);
            element.AppendChild(ce);
        }
        else
        {
            // Each source code becomes its own Code element, kept in collection order, with its
            // language carried in the programmingLanguage attribute.
            foreach (SourceCode code in codes)
            {
                XmlElement ce = GetSimpleElement("r", "Code", code.Code, doc);
                XmlAttribute cea = doc.CreateAttribute("programmingLanguage");
                cea.Value = code.Language;
                ce.Attributes.Append(cea);
                element.AppendChild(ce);
            }
        }

        return element;
    }

    /// <summary>
    /// The triples collection is accepted but not used by this method.
    /// </summary>
    public XmlElement GetComputationItemType(ActionActivity action, XmlDocument doc, Collection<Note> triples)
    {
        XmlElement computationItem = doc.CreateElement("d", "ComputationItem", NamespaceDataCollection);
        AddVersionInformation(computationItem, action, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(computationItem, "d", "ConstructName", action.ItemName, doc);

        AddRepeatableXmlLangElement(computationItem, "r", "Label", action.Label, doc);
        AddRepeatableXmlLangElement(computationItem, "r", "Description", action.Description, doc);

        computationItem.AppendChild(GetCodeType("d", "Code", action.ActionSourceCode, doc));

        return computationItem;
    }

    public XmlElement GetQuestionConstructType(QuestionActivity question, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "QuestionConstruct", NamespaceDataCollection);
        AddVersionInformation(element, question, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", question.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", question.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", question.Description, doc);

        if (question.Question != null)
        {
            XmlElement qRef = GetReferenceType("d", "QuestionReference", question.Question, doc);
            element.AppendChild(qRef);
        }
        return element;
    }

    public XmlElement GetControlConstructSchemeType(ControlConstructScheme scheme, XmlDocument doc, Collection<Note> triples)
    {
        XmlElement element = doc.CreateElement("d", "ControlConstructScheme", NamespaceDataCollection);
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "d", "ControlConstructSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        foreach (IVersionable cc in scheme.ControlConstructs)
        {
            XmlElement ce = GetControlConstructType(cc, doc, triples);
            if (ce != null)
            {
                element.AppendChild(ce);
            }
        }

        return element;
    }

    private XmlElement GetControlConstructType(IVersionable cc, XmlDocument doc, Collection<Note> triples)
    {
        // The order of the type tests matters if any of these classes derive from one another,
        // since the first matching test wins.
        if (cc is ActionActivity)
        {
            // In concise bounded description mode each construct is written as a reference in the
            // renbetra namespace instead of its full element, so nothing beneath it is serialized
            // here.
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "ComputationItemReference", cc, doc);
            }
            return GetComputationItemType((ActionActivity)cc, doc, triples);
        }
        else if (cc is CustomIfElseActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "IfThenElseReference", cc, doc);
            }
            return GetIfThenElseType((CustomIfElseActivity)cc, doc);
        }
        else if (cc is CustomLoopActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "LoopReference", cc, doc);
            }
            return GetLoopType((CustomLoopActivity)cc, doc);
        }
        else if (cc is QuestionActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "QuestionConstructReference", cc, doc);
            }
            return GetQuestionConstructType((QuestionActivity)cc, doc);
        }
        else if (cc is CustomUntilActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "RepeatUntilReference", cc, doc);
            }
            return GetRepeatUntilType((CustomUntilActivity)cc, doc);
        }
        else if (cc is CustomWhileActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "RepeatWhileReference", cc, doc);
            }
            return GetRepeatWhileType((CustomWhileActivity)cc, doc);
        }
        else if (cc is CustomSequenceActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "SequenceReference", cc, doc);
            }
            return GetSequenceType((CustomSequenceActivity)cc, doc, triples);
        }
        else if (cc is StatementActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "StatementItemReference", cc, doc);
            }
            return GetStatementItemType((StatementActivity)cc, doc, triples);
        }

        // Every type not matched above ends here, so a new kind of control construct must get its
        // own branch. The caller's null check never skips an unknown construct, because this
        // method throws rather than returning null.
        throw new InvalidOperationException("Unknown control construct");
    }

    public XmlElement GetStatementItemType(StatementActivity statement, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("d", "StatementItem", NamespaceDataCollection);
        AddVersionInformation(element, statement, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", statement.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", statement.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", statement.Description, doc);

        // A statement with no display text only logs a warning and is still written, with no
        // DisplayText children.
        if (statement.StatementText.KeysWithValues.Count == 0)
        {
            Logger.Instance.Log.Warn("No statement Display text found");
        }

        // One DisplayText element is written per culture that has a value, so cultures with empty
        // values are left out.
        foreach (string culture in statement.StatementText.KeysWithValues)
        {
            element.AppendChild(GetDynamicTextType("d", "DisplayText", culture, statement.StatementText[culture], doc));
        }

        // Interviewer instructions are not written into the element. They are returned to the
        // caller through the notes collection under the extension:StatementInstruction key.
        if (statement.InterviewerInstructions.HasValue)
        {
            notes.Add(new Note(statement.CompositeId, "extension:StatementInstruction", statement.InterviewerInstructions.ToString31Serialization()));
        }

        return element;
    }

    public XmlElement GetRepeatWhileType(CustomWhileActivity repeatWhile, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "RepeatWhile", NamespaceDataCollection);
        AddVersionInformation(element, repeatWhile, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", repeatWhile.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", repeatWhile.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", repeatWhile.Description, doc);

        // The WhileCondition is always written, and a null condition gives the placeholder code.
        // The child reference is written only when a child sequence exists.
        element.AppendChild(GetCodeType("d", "WhileCondition", repeatWhile.Condition, doc));

        IVersionable child = repeatWhile.ChildSequence;
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "WhileConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetRepeatUntilType(CustomUntilActivity repeatUntil, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "RepeatUntil", NamespaceDataCollection);
        AddVersionInformation(element, repeatUntil, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", repeatUntil.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", repeatUntil.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", repeatUntil.Description, doc);

        // The UntilCondition is always written, even when the condition is null. The child
        // reference is optional.
        element.AppendChild(GetCodeType("d", "UntilCondition", repeatUntil.Condition, doc));

        IVersionable child = repeatUntil.ChildSequence;
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "UntilConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetLoopType(CustomLoopActivity loop, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "Loop", NamespaceDataCollection);
        AddVersionInformation(element, loop, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", loop.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", loop.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", loop.Description, doc);

        // All three code parts are always written, in the order initial value, loop-while
        // condition, step value, and each falls back to the placeholder code when empty.
        element.AppendChild(GetCodeType("d", "InitialValue", loop.InitialValue, doc));
        element.AppendChild(GetCodeType("d", "LoopWhile", loop.Condition, doc));
        element.AppendChild(GetCodeType("d", "StepValue", loop.StepValue, doc));

        IVersionable child = loop.ChildSequence;
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "ControlConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetIfThenElseType(CustomIfElseActivity ifElse, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "IfThenElse", NamespaceDataCollection);
        AddVersionInformation(element, ifElse, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", ifElse.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", ifElse.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", ifElse.Description, doc);

        // Only the first branch becomes the If/Then part. A missing or null first branch takes the
        // fallback below.
        if (ifElse.Branches.Count > 0 && ifElse.Branches[0] != null)
        {
            CustomIfElseBranchActivity ifBranch = ifElse.Branches[0];
            element.AppendChild(GetCodeType("d", "IfCondition", ifBranch.Condition, doc));

            IVersionable child = ifBranch.ChildSequence;
            if (child != null)
            {
                element.AppendChild(GetReferenceType("d", "ThenConstructReference", child, doc));
            }
        }
        else
        {
            // The fallback still writes an IfCondition, as the placeholder code from an empty
            // condition, and a Then reference to Guid.Empty with version 0, so the IfThenElse
            // element always carries both.
            Logger.Instance.Log.Warn("No branches in if than else");

            Condition condition = new Condition();
            element.AppendChild(GetCodeType("d", "IfCondition", condition, doc));

            element.AppendChild(GetReferenceType("d", "ThenConstructReference", Guid.Empty, 0, "EmptyReference", doc, false));
        }

        // Support for multiple else if nodes
        for (int i = 1; i < ifElse.Branches.Count; i++)
        {
            CustomIfElseBranchActivity elseIfBranch = ifElse.Branches[i];

            XmlElement elseIfElement = doc.CreateElement("d", "ElseIf", NamespaceDataCollection);
            elseIfElement.AppendChild(GetCodeType("d", "IfCondition", elseIfBranch.Condition, doc));

            IVersionable child = elseIfBranch.ChildSequence;
            if (child != null)
            {
                elseIfElement.AppendChild(GetReferenceType("d", "ThenConstructReference", child, doc));
            }

            element.AppendChild(elseIfElement);
        }

        return element;
    }

    public XmlElement GetSequenceType(CustomSequenceActivity sequence, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("d", "Sequence", NamespaceDataCollection);
        AddVersionInformation(element, sequence, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", sequence.ItemName, doc);

        AddRepeatableXmlLangElement(element, "r", "Label", sequence.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", sequence.Description, doc);

        if (sequence.ExecutionOrder != default(SequenceExecutionOrder))
        {
            // Only a non-default execution order is recorded, and it goes out as a side note keyed
            // by the sequence's composite id rather than as XML; a sequence left at the default
            // order produces no note.
            notes.Add(new Note(sequence.CompositeId, "renbetra:SequenceOrder", Enum.GetName(typeof(SequenceExecutionOrder), sequence.ExecutionOrder)));
        }

        // Prefer embedded children over referenced children.
        if (sequence.Activities.Count > 0 || sequence.ChildrenDereferenced)
        {
            foreach (IVersionable child in sequence.Activities)
            {
                if (child != null)
                {
                    XmlElement childRefElement = GetReferenceType("d", "ControlConstructReference", child, doc);
                    string ddiType;

                    // A URN is added only when the child's item type maps to a known DDI type
                    // name; children with unmapped types keep the plain reference without one.
                    if (DdiItemType.TryGetDdiTypeOfObject(child.ItemType, out ddiType))
                    {
                        // The URN puts the agency, type, identifier and version in that order,
                        // with ".0.0" appended to the version. For example, version 3 is written
                        // as "...:3.0.0".
                        XmlElement urn = GetSimpleElement("r", "URN", string.Format("urn:ddi:{0}:{1}:{2}:{3}.0.0", child.AgencyId, ddiType, child.Identifier, child.Version), doc);
                        // The URN is inserted as the reference's first child so that it comes
                        // before the elements the reference already holds.
                        childRefElement.InsertBefore(urn, childRefElement.FirstChild);
                    }

                    element.AppendChild(childRefElement);
                }
            }
        }
        else
        {
            foreach (IdentifierTriple childRef in sequence.ItemReferences)
            {
                XmlElement childRefElement = GetReferenceType("d", "ControlConstructReference", childRef, doc);
                element.AppendChild(childRefElement);
            }
        }
        return element;
    }

    public XmlElement GetInterviewerInstructionSchemeType(InterviewerInstructionScheme scheme, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "InterviewerInstructionScheme", NamespaceDataCollection);
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "d", "InterviewerInstructionSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        // In concise mode each instruction becomes only a renbetra reference. Otherwise its full
        // Instruction element is embedded.
        foreach (InterviewerInstruction instruction in scheme.InterviewerInstructions)
        {
            XmlElement instructionElement;
            if (this.UseConciseBoundedDescription)
            {
                instructionElement = GetReferenceType("renbetra", "InstructionReference", instruction, doc);
            }
            else
            {
                instructionElement = GetInstructionType(instruction, doc);
            }
            element.AppendChild(instructionElement);
        }
        return element;
    }

    public XmlElement GetInstructionType(InterviewerInstruction instruction, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "Instruction", NamespaceDataCollection);
        AddVersionInformation(element, instruction, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "InstructionName", instruction.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", instruction.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", instruction.Description, doc);

        // Only cultures that have instruction text produce an InstructionText element.
        foreach (string culture in instruction.Instructions.KeysWithValues)
        {
            XmlElement instructionText = GetDynamicTextType("d", "InstructionText", culture, instruction.Instructions[culture], doc);
            element.AppendChild(instructionText);
        }
        return element;
    }

    public XmlElement GetUniverseSchemeType(UniverseScheme scheme, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("c", "UniverseScheme", NsManager.LookupNamespace("c"));
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "c", "UniverseSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        // Universes follow the same concise-or-full choice as the other schemes.
        foreach (Universe universe in scheme.Universes)
        {
            XmlElement uElement;
            if (this.UseConciseBoundedDescription)
            {
                uElement = GetReferenceType("renbetra", "UniverseReference", universe, doc);
            }
            else
            {
                uElement = GetUniverseType(universe, doc, notes);
            }
            element.AppendChild(uElement);
        }
        return element;
    }

    public XmlElement GetOrganizationType(Organization organization, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("a", "Organization", NsManager.LookupNamespace("a"));
        AddVersionInformation(element, organization, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "a", "OrganizationName", organization.ItemName, doc);
        AddRepeatableXmlLangElement(element, "a", "Nickname", organization.Nickname, doc);

        // Custom fields are written to the notes collection and not into this element.
        AddCustomFields(organization, notes, doc);

        {
            // DDIMaintenanceAgencyID is always written, and its registryID attribute is set even
            // when the registry id value is empty.
            XmlElement it = GetSimpleElement("a", "DDIMaintenanceAgencyID", organization.OrganizationId, doc);
            XmlAttribute itAtt = doc.CreateAttribute("registryID");
            itAtt.Value = organization.OrganizationIDRegistryId;
            it.Attributes.Append(itAtt);
            element.AppendChild(it);
        }

        AddRepeatableXmlLangElement(element, "r", "Description", organization.Description, doc);

        foreach (CodeValue keyword in organization.Keywords)
        {
            // Keywords are always labelled as "en", whatever the language of their values.
            element.AppendChild(GetInternationalString("a", "Keyword", "en", keyword.Value, doc));
        }

        foreach (Location location in organization.Locations)
        {
            element.AppendChild(GetLocationType(location, doc));
        }

        // An image element is added only when a URI is set.
        if (organization.OrganizationImageUri != null)
        {
            element.AppendChild(GetSimpleElement("r", "Image", organization.OrganizationImageUri.ToString(), doc));
        }

        return element;
    }

    public XmlElement GetVariableType(Variable variable, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("l", "Variable", NamespaceLogical);

        // Custom fields go to notes before the version information is added; neither of these
        // steps touches the other's output.
        AddCustomFields(variable, notes, doc);
        AddVersionInformation(element, variable, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "l", "VariableName", variable.ItemName, doc);

        AddRepeatableXmlLangElement(element, "r", "Label", variable.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", variable.Description, doc);

        foreach (Universe universe in variable.Universes)
        {
            element.AppendChild(GetReferenceType("r", "UniverseReference", universe, doc));
        }

        if (variable.Concept != null)
        {
            element.AppendChild(GetReferenceType("l", "ConceptReference", variable.Concept, doc));
        }

        foreach (Question question in variable.SourceQuestions)
        {
            element.AppendChild(GetReferenceType("l", "QuestionReference", question, doc));
        }

        // ResponseUnit and AnalysisUnit are always written, even when their values are empty.
        element.AppendChild(GetSimpleElement("l", "ResponseUnit", variable.ResponseUnit, doc));
        element.AppendChild(GetSimpleElement("r", "AnalysisUnit", variable.AnalysisUnit, doc));

        // isWeight is placed on the Variable element itself, and only when a numeric
        // representation object exists, whatever the representation type.
        if (variable.NumericRepresentation != null)
        {
            XmlAttribute att = doc.CreateAttribute("isWeight");
            att.Value = XmlConvert.ToString(variable.NumericRepresentation.IsWeight);
            element.Attributes.Append(att);
        }

        XmlElement valueRepresentation = null;

        // Any representation type other than the four listed leaves valueRepresentation null, and
        // no Representation wrapper is written. A Code representation without codes is skipped the
        // same way.
        switch (variable.RepresentationType)
        {
            case RepresentationType.Code:
                if (variable.CodeRepresentation.Codes != null)
                {
                    valueRepresentation = GetRepresentationType(variable.CodeRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                }
                break;
            case RepresentationType.DateTime:
                valueRepresentation = GetRepresentationType(variable.DateTimeRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
            case RepresentationType.Numeric:
                valueRepresentation = GetRepresentationType(variable.NumericRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
            case RepresentationType.Text:
                valueRepresentation = GetRepresentationType(variable.TextRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
        }

        // The wrapper's attributes and Role child are added before the value representation is
        // appended, so Role comes first among the children.
        if (valueRepresentation != null)
        {
            XmlElement rep = doc.CreateElement("l", "Representation", NamespaceLogical);

            if (!string.IsNullOrEmpty(variable.MeasurementUnit))
            {
                XmlAttribute att = doc.CreateAttribute("measurementUnit");
                att.Value = variable.MeasurementUnit;
                rep.Attributes.Append(att);
            }

            // AggregationMethod.None and AggregationType.None mean the attribute is left off. Any
            // other value is written using its enum name.
            if (variable.AggregationMethod != AggregationMethod.None)
            {
                XmlAttribute att = doc.CreateAttribute("aggregationMethod");
                att.Value = variable.AggregationMethod.ToString();
                rep.Attributes.Append(att);
            }

            if (!String.IsNullOrEmpty(variable.Role?.Value))
            {
                rep.AppendChild(GetSimpleElement("l", "Role", variable.Role?.Value, doc));
            }

            if (variable.Additivity != AggregationType.None)
            {
                XmlAttribute att = doc.CreateAttribute("additivity");
                att.Value = variable.Additivity.ToString();
                rep.Attributes.Append(att);
            }

            rep.AppendChild(valueRepresentation);
            element.AppendChild(rep);
        }

        // Source variables are recorded as notes keyed by this variable, each holding the source's
        // identifier, and not as XML.
        foreach (Variable sourceVar in variable.SourceVariables)
        {
            Note note = new Note(variable.CompositeId, "renbetra:SourceVariable", this.CreateIsoIdentifier(sourceVar));
            notes.Add(note);
        }

        return element;
    }

    private XmlElement GetFundingInformationType(FundingInformation funding, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("r", "FundingInformation", NsManager.LookupNamespace("r"));

        // The role attribute is written only when the role has a non-blank value.
        if (!CodeValue.IsNullOrWhiteSpace(funding.Role))
        {
            XmlAttribute att = doc.CreateAttribute("role");
            att.Value = funding.Role.Value;
            element.Attributes.Append(att);
        }

        foreach (Agent agent in funding.Funders)
        {
            // Each funder is referenced by its composite id alone.
            element.AppendChild(GetReferenceType("r", "AgencyOrganizationReference", agent.CompositeId, doc));
        }

        // GrantNumber is written only when it is non-empty.
        if (!string.IsNullOrEmpty(funding.GrantNumber))
        {
            element.AppendChild(GetSimpleElement("r", "GrantNumber", funding.GrantNumber, doc));
        }

        AddRepeatableXmlLangElement(element, "r", "Description", funding.Description, doc);

        return element;
    }

    private XmlElement GetLocationType(Location location, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("a", "Location", NsManager.LookupNamespace("a"));

        // Locations have no identity in the model, so they get Guid.Empty, version 0 and the
        // current local time as identifiable version information.
        AddVersionInformation(element, Guid.Empty, 0, DateTime.Now, "empty", DdiSeparatedIdentificationType.Identifiable);

        AddRepeatableXmlLangElement(element, "a", "LocationName", location.Name, doc);
        AddRepeatableXmlLangElement(element, "a", "Nickname", location.Nickame, doc);

        foreach (Address addr in location.Addresses)
        {
            element.AppendChild(GetAddressType(addr, doc));
        }

        if (location.Country != null)
        {
            XmlElement country = GetSimpleElement("a", "Country", location.Country.CountryName, doc);
            XmlAttribute codeAttr = doc.CreateAttribute("code");
            codeAttr.Value = location.Country.Iso2LetterCountryCode;
            country.Attributes.Append(codeAttr);
        }

        foreach (Telephone telephone in location.TelephoneNumbers)
        {
            element.AppendChild(GetTelephoneType(telephone, doc));
        }

        foreach (System.Uri url in location.Urls)
        {
            element.AppendChild(GetSimpleElement("a", "URL", url.ToString(), doc));
        }

        foreach (string email in location.Emails)
        {
            element.AppendChild(GetSimpleElement("a", "Email", email, doc));
        }

        foreach (InstantMessaging mailMessageer in location.IMs)
        {
            XmlElement imElement = GetSimpleElement("a", "InstantMessaging", mailMessageer.Address, doc);
            XmlAttribute att = doc.CreateAttribute("type");
            // A blank instant-messaging type is written as "Unknown", so the type attribute is
            // always present.
            if (CodeValue.IsNullOrWhiteSpace(mailMessageer.Type))
            {
                att.Value = "Unknown";
            }
            else
            {
                att.Value = mailMessageer.Type.Value;
            }
            imElement.Attributes.Append(att);
            element.AppendChild(imElement);
        }

        return element;
    }

    private XmlElement GetTelephoneType(Telephone phone, XmlDocument doc)
    {
        XmlElement tel = GetSimpleElement("a", "Telephone", phone.TelephoneNumber, doc);
        XmlAttribute att = doc.CreateAttribute("type");
        // The telephone type is read without a null check, so a phone whose Type is null throws
        // here.
        att.Value = phone.Type.Value;
        tel.Attributes.Append(att);
        return tel;
    }
}
