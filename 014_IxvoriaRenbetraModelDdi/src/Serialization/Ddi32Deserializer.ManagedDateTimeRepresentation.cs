/*
 * Builds ManagedDateTimeRepresentation objects from XML with the cache-then-populate pattern. The
 * element's identifier triple picks one cached instance, and Populate fills it once with user
 * attributes, names and the date-time settings. After that, IsPopulated makes later requests
 * return the same object unchanged.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// This partial class contains functionality for creating <see cref="ManagedDateTimeRepresentation"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    /// <summary>
    /// A null triple yields null. Otherwise the cached instance is returned, or a new unpopulated
    /// one is stored in ItemCache and returned.
    /// </summary>
    private ManagedDateTimeRepresentation GetManagedDateTimeRepresentation(IdentifierTriple triple)
    {
        if (triple == null) return (ManagedDateTimeRepresentation)null;
        if (ItemCache.TryGetItem<ManagedDateTimeRepresentation>(triple, out var item)) return item;
        item = new ManagedDateTimeRepresentation() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an ManagedDateTimeRepresentation from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An ManagedDateTimeRepresentation.</returns>
    public ManagedDateTimeRepresentation GetManagedDateTimeRepresentation(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetManagedDateTimeRepresentation(triple);
        // Already filled from an element with the same triple, so this element is not read.
        if (item.IsPopulated) return item;

        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a ManagedDateTimeRepresentation from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item.</param>
    internal void Populate(XElement element, ManagedDateTimeRepresentation item)
    {
        // Identification
        this.AddVersionInfo(element, item);
        // All user attributes are copied as they are; none are treated specially for this type.
        foreach (var x in this.GetItemUserAttributes(element, item))
        {
            item.UserAttributes.Add(x);
        }

        // Names
        this.PopulateInternationalString(element, this.NamespaceReusable + "ManagedDateTimeRepresentationName", item.ItemName);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

        // Maintenance
        var classificationLevelAttribute = (string)element.Attribute("classificationLevel");
        // Casting a missing attribute to string gives null, so ClassificationLevel is assigned
        // only when classificationLevel is present. The text is converted by ToEnum to
        // CategoryRelation.
        if (classificationLevelAttribute != null)
        {
            item.ClassificationLevel = classificationLevelAttribute.ToEnum<CategoryRelation>();
        }

        // Each of the three code-valued settings is read from the first matching
        // reusable-namespace child, which may be absent.
        item.RecommendedDataType = this.GetCodeValueType(element.Element(this.NamespaceReusable + "RecommendedDataType"));
        item.GenericOutputFormat = this.GetCodeValueType(element.Element(this.NamespaceReusable + "GenericOutputFormat"));
        // The explicit string conversion of XElement yields null when DateFieldFormat is missing,
        // so DateFormat becomes null rather than empty.
        item.DateFormat = (string)element.Element(this.NamespaceReusable + "DateFieldFormat");
        item.DateTimeType = this.GetCodeValueType(element.Element(this.NamespaceReusable + "DateTypeCode"));

        // Set last, so only a fully run Populate marks the cached object as filled.
        item.IsPopulated = true;
    }

}
