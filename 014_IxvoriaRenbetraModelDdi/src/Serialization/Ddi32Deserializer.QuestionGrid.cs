/*
 * Reads a question grid element into a cached QuestionGrid. The lookup by identifier returns the
 * cached instance or registers an unpopulated placeholder, so references met before the definition
 * resolve to the object that is filled later. The XElement overload fills an unpopulated item
 * once, running Populate between SuspendPropertyEvents and ResumePropertyEvents. Populate first
 * unpacks the user attributes that carry JSON, then reads timing, parameters, text, grid
 * dimensions, response domains and references.
 */
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    private QuestionGrid? GetQuestionGrid(IdentifierTriple? triple)
    {
        if (triple == null) return null;

        if (ItemCache.TryGetItem<QuestionGrid>(triple, out var item))
        {
            return item;
        }

        // The placeholder is stored in ItemCache before anything fills it, and a later call with
        // the XElement overload finds it there and populates it in place.
        item = new QuestionGrid { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;

        return item;
    }

    public QuestionGrid GetQuestionGrid(XElement element)
    {
        var triple = GetVersionInfo(element)!;
        var item = GetQuestionGrid(triple)!;

        if (item.IsPopulated)
        {
            return item;
        }

        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    internal void Populate(XElement element, QuestionGrid item)
    {
        AddVersionInfo(element, item);

        // The user attributes go into a working collection, and the extension entries handled
        // below are removed from it, so only the rest reach item.UserAttributes.
        var userAttributes = GetItemUserAttributes(element, item);

        // Some UserAttributes represent serialized objects. If they exist, populate the object and then remove the attribute.

        foreach (var ua in userAttributes
            .Where(x => x.Key.Value == "extension:QuestionInstruction")
            .ToList())
        {
            // ToList copied the matches, so removing from userAttributes inside this loop does not
            // change the sequence being enumerated. Every QuestionInstruction entry is applied in
            // turn.
            item.InterviewerInstructions.FromJson(ua.Value!.Value!);
            userAttributes.Remove(ua);
        }
        // Only the first Label entry is consumed, and any further Label entries stay in the
        // collection as ordinary user attributes.
        var label = userAttributes.Where(x => x.Key.Value == "extension:Label").FirstOrDefault();
        if (label != null)
        {
            item.Label.FromJson(label.Value!.Value!);
            userAttributes.Remove(label);
        }

        var description = userAttributes.Where(x => x.Key.Value == "extension:Description").FirstOrDefault();
        if (description != null)
        {
            item.Description.FromJson(description.Value!.Value!);
            userAttributes.Remove(description);
        }

        var repvars = userAttributes.Where(x => x.Key.Value == "extension:RepresentedVariables").FirstOrDefault();
        if (repvars != null)
        {
            // The value is a JSON array of URN strings. URNs that FromUrns turns into null are
            // skipped, and each remaining identifier resolves through the cache, possibly to a
            // placeholder.
            var urns = JsonConvert.DeserializeObject<List<string>>(repvars.Value!.Value!)!;
            foreach (var rvVersionable in urns.FromUrns().Where(id => id != null))
            {
                item.RepresentedVariables.Add(GetRepresentedVariable(rvVersionable!)!);
            }
            userAttributes.Remove(repvars);
        }

        var questionGridType = userAttributes.FirstOrDefault(x => x.Key.Value == QuestionGrid.QuestionGridTypeKey);
        // Enum.TryParse is case sensitive here. A value that names no QuestionGridType leaves the
        // type unchanged and keeps the entry as a plain user attribute.
        if (questionGridType != null && Enum.TryParse<QuestionGridType>(questionGridType.Value!.Value!, out var qgt))
        {
            item.QuestionGridType = qgt;
            userAttributes.Remove(questionGridType);
        }

        foreach (var ua in userAttributes)
        {
            item.UserAttributes.Add(ua);
        }

        var estimatedSecondsResponseTime = GetDoubleSafe(element.Attribute("estimatedSecondsResponseTime"));
        if (estimatedSecondsResponseTime != null)
        {
            // The attribute holds seconds, so 90 becomes a TimeSpan of one minute thirty. When
            // GetDoubleSafe returns null, EstimatedTime is left as it was.
            item.EstimatedTime = TimeSpan.FromSeconds((double)estimatedSecondsResponseTime);
        }

        item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
        item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
        item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

        // QuestionGridName
        PopulateInternationalString(element, NamespaceDataCollection + "QuestionGridName", item.ItemName);

        // Label
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);

        // Description
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        // QuestionText
        PopulateDynamicText(element, NamespaceDataCollection + "QuestionText", item.QuestionText);

        // QuestionIntent
        PopulateStructuredString(element, NamespaceDataCollection + "QuestionIntent", item.QuestionIntent);

        // GridDimension
        foreach (var child in element.Elements(NamespaceDataCollection + "GridDimension"))
        {
            var gd = new QuestionGridDimension();
            // The explicit bool? conversion yields null for a missing attribute, so both flags
            // default to true. A value that is not a valid xs:boolean makes the conversion throw.
            gd.ShouldCodeBeDisplayed = ((bool?)child.Attribute("displayCode")).GetValueOrDefault(true);
            gd.ShouldLabelBeDisplayed = ((bool?)child.Attribute("displayLabel")).GetValueOrDefault(true);

            gd.CodeDomain = GetCodeDomainType(child.Elements(NamespaceDataCollection + "CodeDomain").FirstOrDefault());
            gd.Roster = GetRosterType(child.Elements(NamespaceDataCollection + "Roster").FirstOrDefault());

            item.Dimensions.Add(gd);
        }

        // Question Response
        item.ResponseDomains.Merge(GetRepresentationType(element));

        // Concepts
        foreach (var child in element.Elements(NamespaceReusable + "ConceptReference"))
        {
            var triple = GetReference(child)!;
            var concept = GetConcept(triple)!;
            item.Concepts.Add(concept);
        }

        // External aids
        foreach (var child in element.Elements(NamespaceDataCollection + "ExternalAid"))
        {
            // The external aid's layout depends on the schema version, and under any other version
            // the aid is skipped.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                item.ExternalAids.Add(GetOtherMaterial32(child));
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.ExternalAids.Add(GetOtherMaterialsFromWrapper(child));
            }
        }
        // Interviewer Instructions
        foreach (var child in element.Elements(NamespaceDataCollection + "InterviewerInstructionReference"))
        {
            var triple = GetReference(child)!;
            var item1 = GetInterviewerInstruction(triple)!;
            item.InterviewerInstructionReferences.Add(item1);
        }

        // Represented Variables
        foreach (var child in element.Elements(NamespaceReusable + "RepresentedVariableReference"))
        {
            // Represented variables given as reference elements are added after those from the
            // extension attribute, into the same collection.
            var triple = GetReference(child)!;
            var item1 = GetRepresentedVariable(triple)!;
            item.RepresentedVariables.Add(item1);
        }

        item.IsPopulated = true;
    }
}
