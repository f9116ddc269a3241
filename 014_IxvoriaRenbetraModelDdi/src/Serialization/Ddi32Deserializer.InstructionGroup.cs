namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// This partial class contains functionality for creating <see cref="InstructionGroup"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    /// <summary>
    /// Creates an InstructionGroup from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An InstructionGroup.</returns>
    public InstructionGroup GetInterviewerInstructionGroup(XElement element)
    {
        // Looks up or creates the cached shell for this identifier, so every reference to the same
        // triple resolves to one shared object.
        var triple = GetVersionInfo(element);
        var item = GetInterviewerInstructionGroup(triple);
        // A populated shell means this element was already read, possibly through an earlier
        // reference, so it is returned as is and not read twice.
        if (item.IsPopulated) return item;

        // Property events stay suspended while the fields are filled, so listeners see one
        // finished object rather than each intermediate assignment.
        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a InstructionGroup from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item.</param>
    internal void Populate(XElement element, InstructionGroup item)
    {
        // The shared group fields are filled first, using the data collection namespace and the
        // "Instruction" prefix for the group's element names.
        this.PopulateGroupBase(element, item, NamespaceDataCollection, "Instruction");

        // References
        foreach (var x in element.Elements())
        {
            // Every child element is offered to both calls; each adds an entry only when the
            // element's name matches its reference name, so the order of the children is kept.
            this.AddReference(item.Items, x, this.NamespaceDataCollection + "InstructionReference", id => this.GetInterviewerInstruction(id));
            this.AddReference(item.ChildGroups, x, this.NamespaceDataCollection + "InstructionGroupReference", id => this.GetInterviewerInstructionGroup(id));
        }

        // Set last, so a shell reached by a reference before its own element is read still counts
        // as unpopulated and gets filled later.
        item.IsPopulated = true;
    }

    protected InterviewerInstructionScheme GetInterviewerInstructionScheme(IdentifierTriple triple)
    {
        // A null triple gives a null result rather than a cache entry, so callers must allow for
        // null here.
        if (triple == null) return (InterviewerInstructionScheme)null;
        if (ItemCache.TryGetItem<InterviewerInstructionScheme>(triple, out var item)) return item;
        // A new entry starts as an empty shell marked unpopulated; its fields arrive only when its
        // own element is read.
        item = new InterviewerInstructionScheme() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an InstructionSchceme from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An InstructionSchceme.</returns>
    public InterviewerInstructionScheme GetInterviewerInstructionScheme(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetInterviewerInstructionScheme(triple);
        // A cached item that is already populated is returned unchanged, which also ends repeated
        // visits through references.
        if (item.IsPopulated) return item;

        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a InstructionSchceme from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item.</param>
    internal void Populate(XElement element, InterviewerInstructionScheme item)
    {
        // Identification
        this.AddVersionInfo(element, item);
        foreach (var x in this.GetItemUserAttributes(element, item))
        {
            item.UserAttributes.Add(x);
        }

        // Names
        this.PopulateInternationalString(element, this.NamespaceDataCollection + "InterviewerInstructionSchemeName", item.ItemName);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

        // Content
        foreach (var x in element.Elements())
        {
            // A scheme may hold each instruction or group either as a reference or written inline;
            // both forms resolve through the same cache by identifier.
            this.AddReferenceOrInline(item.InterviewerInstructions, x, this.NamespaceDataCollection + "InstructionReference", id => this.GetInterviewerInstruction(id), this.NamespaceDataCollection + "Instruction", x => this.GetInterviewerInstruction(x));
            this.AddReferenceOrInline(item.InstructionGroups, x, this.NamespaceDataCollection + "InstructionGroupReference", id => this.GetInterviewerInstructionGroup(id), this.NamespaceDataCollection + "InstructionGroup", x => this.GetInterviewerInstructionGroup(x));
        }

        item.IsPopulated = true;
    }

}
