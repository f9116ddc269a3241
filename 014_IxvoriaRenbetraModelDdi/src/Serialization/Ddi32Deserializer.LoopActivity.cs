/*
 * Builds loop activities, typed as CustomLoopActivity, from XML with the same cache-then-populate
 * pattern: the element's identifier triple picks one cached instance, which is filled only while
 * it is not yet populated. Populate first pulls five loop settings out of the user attributes into
 * typed properties and copies whatever remains. It then reads parameters, bindings, names,
 * external aids and an instruction reference. Last come the initial, condition and step command
 * codes and a child sequence. External aids use a DDI 3.2 or DDI 3.3 parser chosen by
 * SchemaVersion.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// This partial class contains functionality for creating <see cref="LoopActivity"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    /// <summary>
    /// A null triple gives null. Otherwise the cached loop activity for the triple is returned, or
    /// a new unpopulated one is stored in ItemCache and returned.
    /// </summary>
    internal CustomLoopActivity GetLoopActivity(IdentifierTriple triple)
    {
        if (triple == null) return (CustomLoopActivity)null;
        if (ItemCache.TryGetItem<CustomLoopActivity>(triple, out var item)) return item;
        item = new CustomLoopActivity() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an LoopActivity from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An LoopActivity.</returns>
    public CustomLoopActivity GetLoopActivity(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetLoopActivity(triple);
        if (item.IsPopulated) return item;

        // Events stay suspended for the whole fill and are resumed after Populate returns.
        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a LoopActivity from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item.</param>
    internal void Populate(XElement element, CustomLoopActivity item)
    {
        // Identification
        this.AddVersionInfo(element, item);
        // Working list of user attributes. The steps below remove each recognized entry they
        // consume, so only the rest reach item.UserAttributes.
        var userAttributes = this.GetItemUserAttributes(element, item);

        // Extract Renbetra:IterationCountType so it doesn't appear in UserAttributes.
        var iterationCountType = userAttributes.FirstOrDefault(x => x.Key.Value == CustomLoopActivity.IterationCountTypeKey);
        // FirstOrDefault takes only the first entry with the key, so a duplicate entry stays in
        // the list and is copied as an ordinary user attribute.
        if (iterationCountType != null)
        {
            // The entry is removed only when parsing succeeds. An unparseable value leaves
            // IterationCountType unchanged and keeps the raw attribute in UserAttributes.
            if (IterationCountType.TryParse(iterationCountType.Value.Value, out IterationCountType type))
            {
                item.IterationCountType = type;
                userAttributes.Remove(iterationCountType);
            }
        }

        // Extract Renbetra:FixedIterationCount.
        var fixedIterationCount = userAttributes.FirstOrDefault(x => x.Key.Value == CustomLoopActivity.FixedIterationCountKey);
        if (fixedIterationCount != null)
        {
            // Worked case: a value of "5" sets FixedIterationCount to 5 and drops the entry. A
            // value of "five" fails int.TryParse, so the property is left unchanged and the entry
            // is kept.
            if (int.TryParse(fixedIterationCount.Value.Value, out int count))
            {
                item.FixedIterationCount = count;
                userAttributes.Remove(fixedIterationCount);
            }
        }

        // Extract Renbetra:MaximumIterationsAllowed.
        var maximumIterationsAllowed = userAttributes.FirstOrDefault(x => x.Key.Value == CustomLoopActivity.MaximumIterationsAllowedKey);
        if (maximumIterationsAllowed != null)
        {
            // Same rule as the fixed count: only a value that int.TryParse accepts is stored and
            // removed.
            if (int.TryParse(maximumIterationsAllowed.Value.Value, out int count))
            {
                item.MaximumIterationsAllowed = count;
                userAttributes.Remove(maximumIterationsAllowed);
            }
        }

        // Extract Renbetra:RosterMemberLabel.
        var rosterMemberLabel = userAttributes.FirstOrDefault(x => x.Key.Value == CustomLoopActivity.RosterMemberLabelKey);
        if (rosterMemberLabel != null)
        {
            // Unlike the other settings this one has no parse check. The JSON value is loaded into
            // the existing RosterMemberLabel, and the entry is removed whenever the key is present
            // and FromJson returns.
            item.RosterMemberLabel.FromJson(rosterMemberLabel.Value.Value);
            userAttributes.Remove(rosterMemberLabel);
        }

        // Extract Renbetra:RosterDisplayStyle.
        var rosterDisplayStyle = userAttributes.FirstOrDefault(x => x.Key.Value == CustomLoopActivity.RosterDisplayStyleKey);
        if (rosterDisplayStyle != null)
        {
            // Removed only on a successful parse, like the iteration settings above.
            if (RosterDisplayStyle.TryParse(rosterDisplayStyle.Value.Value, out RosterDisplayStyle style))
            {
                item.RosterDisplayStyle = style;
                userAttributes.Remove(rosterDisplayStyle);
            }
        }

        // Handle remaining user attributes.
        foreach (var x in userAttributes)
        {
            // Whatever was not consumed by the five extractions, including unparseable values and
            // duplicates, ends up here.
            item.UserAttributes.Add(x);
        }

        // Need
        item.InParameters.Merge(this.GetParameters(element.Elements(this.NamespaceReusable + "InParameter")));
        item.OutParameters.Merge(this.GetParameters(element.Elements(this.NamespaceReusable + "OutParameter")));
        // Parameters and bindings are each parsed from every matching reusable-namespace child and
        // merged into their collections.
        item.Bindings.Merge(this.GetBindings(element.Elements(this.NamespaceReusable + "Binding")));

        // Names
        this.PopulateInternationalString(element, this.NamespaceDataCollection + "ConstructName", item.ItemName);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

        // Content
        foreach (var x in element.Elements(this.NamespaceDataCollection + "ExternalAid"))
        {
            // The external aid parser depends on the schema version. Under any other SchemaVersion
            // value, the ExternalAid children are skipped.
            if (this.SchemaVersion == DdiSchemaVersion.DDI32)
            {
                item.ExternalAids.Add(this.GetOtherMaterial32(x));
            }
            else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                item.ExternalAids.Add(this.GetOtherMaterialsFromWrapper(x));
            }
        }

        // References
        var ordRef = element.Element(this.NamespaceDataCollection + "InterviewerInstructionReference");
        // Element returns only the first InterviewerInstructionReference, so any further ones are
        // ignored. With none, OtherInterviewerInstruction is left as it was.
        if (ordRef != null)
        {
            var orid = this.GetReference(ordRef); var ord = this.GetInterviewerInstruction(orid); item.OtherInterviewerInstruction = ord;
        }

        // These should either be full CommandCode... or higher-level
        // CommandCodeType.

        this.PopulateCommandCodeType(element.Element(this.NamespaceDataCollection + "InitialValue"), item.InitialValue);
        // LoopWhile fills Condition. Each of these three calls receives the first matching
        // element, or null when it is absent.
        this.PopulateCommandCodeType(element.Element(this.NamespaceDataCollection + "LoopWhile"), item.Condition);
        this.PopulateCommandCodeType(element.Element(this.NamespaceDataCollection + "StepValue"), item.StepValue);

        // A LOOP statement can reference only one CONDITIONAL or SEQUENCE statement.

        var typedRef = element.Element(this.NamespaceDataCollection + "ControlConstructReference");
        // Only the first ControlConstructReference child is read to find the loop body.
        var seqTriple = this.GetTypedReference(typedRef);
        // ChildSequence is set only when the referenced item's type is Sequence. Any other type
        // leaves it unset here.
        if (seqTriple.ItemType == DdiItemType.Sequence)
        {
            item.ChildSequence = this.GetSequence(seqTriple.CompositeId);
        }

        // Marked populated last, so a repeat GetLoopActivity call for this triple returns the
        // object without reading XML.
        item.IsPopulated = true;
    }

}
