/*
 * Reads DDI questions and question activities into model objects with the same cache-then-populate
 * getter pair. The identifier overload returns or caches an unpopulated item, and the element
 * overload fills it once with property events suspended. A question first pulls several
 * JSON-valued extension user attributes out of its attribute list into instructions, label,
 * description and represented variables. It then reads parameters, bindings, names, text, response
 * domains, cardinality, concepts, external aids and references. A question activity reads similar
 * construct fields and links at most one question item, grid or block, chosen by the type of its
 * typed reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    #region Question

    private Question GetQuestion(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<Question>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        var item = new Question { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public Question GetQuestion(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQuestion(tripleId);
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal void Populate(XElement element, Question item)
    {
        AddVersionInfo(element, item);

        // This list is edited in place. Each recognised extension attribute is removed after use,
        // so only the rest reach item.UserAttributes.
        var userAttributes = GetItemUserAttributes(element, item);

        // ToList copies the matches first, so removals from userAttributes do not happen while the
        // query over it is still being enumerated. Every matching attribute is applied, in order,
        // to InterviewerInstructions.
        foreach (var interviewerInstrAttr in userAttributes.Where(x => x.Key.Value == "extension:QuestionInstruction").ToList())
        {
            item.InterviewerInstructions.FromJson(interviewerInstrAttr.Value.Value);
            userAttributes.Remove(interviewerInstrAttr);
        }

        // Only the first extension:Label attribute is consumed; any further ones stay in the list
        // and end up in UserAttributes.
        var labelAttr = userAttributes.Where(x => x.Key.Value == "extension:Label").FirstOrDefault();
        if (labelAttr != null) 
        { 
            item.Label.FromJson(labelAttr.Value.Value); 
            userAttributes.Remove(labelAttr);
        }

        var descriptionAttr = userAttributes.Where(x => x.Key.Value == "extension:Description").FirstOrDefault();
        if (descriptionAttr != null) 
        { 
            item.Description.FromJson(descriptionAttr.Value.Value);
            userAttributes.Remove(descriptionAttr);
        }

        // The value is a JSON array of variable URNs. Entries that FromUrns maps to null are
        // skipped, and each remaining id resolves through the represented variable getter.
        var represetedVariablesAttr = userAttributes.Where(x => x.Key.Value == "extension:RepresentedVariables").FirstOrDefault();
        if (represetedVariablesAttr != null)
        {
            var variableReferences = JsonConvert.DeserializeObject<List<string>>(represetedVariablesAttr.Value.Value);
            var variableIds = variableReferences.FromUrns().Where(id => id != null);
            foreach (var repVariableId in variableIds)
            {
                item.RepresentedVariables.Add(GetRepresentedVariable(repVariableId));
            }
            userAttributes.Remove(represetedVariablesAttr);
        }

        foreach (var userAttribute in userAttributes)
        {
            item.UserAttributes.Add(userAttribute);
        }

        try
        {
            // The cast gives null when the attribute is absent. Text that is not a valid number
            // makes the conversion throw; the exception is swallowed, so EstimatedTime keeps its
            // previous value. A value of 90 becomes one minute thirty seconds.
            var estimatedSeconds = (double?)element.Attribute("estimatedSecondsResponseTime");
            if (estimatedSeconds.HasValue) { item.EstimatedTime = TimeSpan.FromSeconds(estimatedSeconds.Value); }
        }
        catch (Exception) { }

        item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
        item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
        item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

        
        PopulateInternationalString(element, NamespaceDataCollection + "QuestionItemName", item.ItemName);
        // The Label and Description elements are read after the extension attributes above, so
        // both sources feed the same Label and Description objects.
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
        PopulateDynamicText(element, NamespaceDataCollection + "QuestionText", item.QuestionText);
        PopulateStructuredString(element, NamespaceDataCollection + "QuestionIntent", item.QuestionIntent);


        // Response domains must be merged before the cardinality checks below, which compare
        // against their count.
        item.ResponseDomains.Merge(GetRepresentationType(element));

        // Each value comes from the first matching attribute across all ResponseCardinality
        // children, or is null when none has it.
        var minResponses = (int?) element.Elements(NamespaceReusable + "ResponseCardinality").Attributes("minimumResponses").FirstOrDefault();
        var maxResponses = (int?) element.Elements(NamespaceReusable + "ResponseCardinality").Attributes("maximumResponses").FirstOrDefault();

        // One is tested first, so a question with one response domain and 1..1 cardinality is One,
        // not All. With three domains, min 3 and max 3 give All, and min 1 or no minimum with max
        // 3 give Some. A max of 2 leaves MultipleResponseDomainType as it was.
        if (minResponses.HasValue && minResponses.Value == 1 && maxResponses.HasValue && maxResponses.Value == 1)
        {
            item.MultipleResponseDomainType = MultipleResponseDomainType.One;
        }
        else if (maxResponses.HasValue && maxResponses.Value == item.ResponseDomains.Count)
        {
            if (minResponses.HasValue && minResponses.Value == item.ResponseDomains.Count)
            {
                item.MultipleResponseDomainType = MultipleResponseDomainType.All;
            }
            else
            {
                item.MultipleResponseDomainType = MultipleResponseDomainType.Some;
            }
        }
        
        foreach (var conceptReferenceElement in element.Elements(NamespaceReusable + "ConceptReference"))
        {
            var conceptReference = GetReference(conceptReferenceElement);
            var concept = GetConcept(conceptReference);
            item.Concepts.Add(concept);
        }

        // Under DDI32 the ExternalAid element itself is read as other material; under DDI33 it is
        // treated as a wrapper. Any other SchemaVersion adds nothing.
        foreach (var externalAidElement in element.Elements(NamespaceDataCollection + "ExternalAid"))
        {
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                item.ExternalAids.Add(GetOtherMaterial32(externalAidElement));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAidElement));
            }
        }
            
        // Only the first InterviewerInstructionReference is read.
        var otherInterviewerInstrReference = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
        if (otherInterviewerInstrReference != null)
        {
            var reference = GetReference(otherInterviewerInstrReference);
            var instruction = GetInterviewerInstruction(reference);
            item.OtherInterviewerInstruction = instruction;
        }
            
        // Represented variables (it usually has one)
        foreach (var reprVarElement in element.Elements(NamespaceReusable + "RepresentedVariableReference"))
        {
            // These references are appended after any variables already added from the extension
            // attribute.
            var reprVarReference = GetReference(reprVarElement);
            var reprVar = GetRepresentedVariable(reprVarReference);
            item.RepresentedVariables.Add(reprVar);
        }

        item.IsPopulated = true;
    }

    #endregion

    #region Question Activity

    internal QuestionActivity GetQuestionActivity(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<QuestionActivity>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        var item = new QuestionActivity { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public QuestionActivity GetQuestionActivity(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQuestionActivity(tripleId);
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal void Populate(XElement element, QuestionActivity item)
    {
        AddVersionInfo(element, item);

        foreach (var userAttribute in GetItemUserAttributes(element, item))
        {
            // Attributes with a null key skip this test and are kept. A layout value that
            // Enum.TryParse rejects is dropped: it neither sets MultipleChoiceLayout nor stays in
            // UserAttributes.
            if (userAttribute.Key is not null &&
                userAttribute.Key.Value == QuestionActivity.MultipleChoiceLayoutKey)
            {
                if (Enum.TryParse<MultipleChoiceLayout>(userAttribute.Value.Value, out var parsed))
                {
                    item.MultipleChoiceLayout = parsed;
                }
            }
            else
            {
                item.UserAttributes.Add(userAttribute);
            }
        }

        PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
        item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
        item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

        foreach (var externalAidElement in element.Elements(NamespaceDataCollection + "ExternalAid"))
        {
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                item.ExternalAids.Add(GetOtherMaterial32(externalAidElement));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAidElement));
            }
        }
            
        var otherInterviewerInstrReference = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
        if (otherInterviewerInstrReference != null)
        {
            var reference = GetReference(otherInterviewerInstrReference);
            var instruction = GetInterviewerInstruction(reference);
            item.OtherInterviewerInstruction = instruction;
        }

        // The wrapped reference may be a QuestionItem, QuestionGrid, or QuestionBlock.
        var questionRef = GetTypedReference(element.Element(NamespaceReusable + "QuestionReference"));
        // When no typed reference comes back, nothing is set. A reference of any other item type
        // is ignored, so at most one of Question, QuestionGrid and QuestionBlock is assigned.
        if (questionRef != null)
        {
            if (questionRef.ItemType == DdiItemType.QuestionItem)
            {
                item.Question = GetQuestion(questionRef.CompositeId);
            }
            else if (questionRef.ItemType == DdiItemType.QuestionGrid)
            {
                item.QuestionGrid = GetQuestionGrid(questionRef.CompositeId);
            }
            else if (questionRef.ItemType == DdiItemType.QuestionBlock)
            {
                item.QuestionBlock = GetQuestionBlock(questionRef.CompositeId);
            }
        }

        // ResponseUnit is read from the data collection namespace, but AnalysisUnit from the
        // reusable namespace.
        item.ResponseUnit = GetCodeValueType(element.Element(NamespaceDataCollection + "ResponseUnit"));
        item.AnalysisUnit = GetCodeValueType(element.Element(NamespaceReusable + "AnalysisUnit"));

        item.IsPopulated = true;
    }

    #endregion
}
