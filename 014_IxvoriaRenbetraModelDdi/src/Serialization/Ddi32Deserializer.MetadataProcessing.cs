/*
 * Builds DataCollectionMethodology objects from XML, caching one instance per identifier triple
 * and filling it once. Populate treats the two schema versions differently. For DDI 3.2, the name,
 * label and description come from JSON-valued extension user attributes, which are then removed.
 * For DDI 3.3, they come from child elements, and weighting methodologies are read as well. Four
 * kinds of child element become new MethodologyItem objects, built directly and not through the
 * item cache, and each kind goes to its own list. Software entries and quality statement
 * references follow.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Utility;

/// <summary>
/// This partial class contains functionality for creating <see cref="DataCollectionMethodology"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    /// <summary>
    /// A null triple yields null. Otherwise the cached methodology is returned, or a new
    /// unpopulated one is stored in ItemCache and returned.
    /// </summary>
    private DataCollectionMethodology GetDataCollectionMethodology(IdentifierTriple triple)
    {
        if (triple == null) return (DataCollectionMethodology)null;
        if (ItemCache.TryGetItem<DataCollectionMethodology>(triple, out var item)) return item;
        item = new DataCollectionMethodology() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an DataCollectionMethodology from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An DataCollectionMethodology.</returns>
    public DataCollectionMethodology GetDataCollectionMethodology(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetDataCollectionMethodology(triple);
        if (item.IsPopulated) return item;

        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a DataCollectionMethodology from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item to populate.</param>
    internal void Populate(XElement element, DataCollectionMethodology item)
    {
        // Identification
        this.AddVersionInfo(element, item);
        // Kept as a working list so the DDI 3.2 extension entries can be removed before the rest
        // are copied.
        var userAttributes =  this.GetItemUserAttributes(element, item);
        // Under DDI 3.2, these three values are read from extension user attributes holding JSON.
        // Each entry found is loaded into the matching property and removed, so it does not also
        // appear in UserAttributes. Under DDI 3.3 these attributes are not extracted and stay as
        // ordinary user attributes.
        if (this.SchemaVersion == DdiSchemaVersion.DDI32)
        {
            var itemName = userAttributes.FirstOrDefault(x => x.Key.Value == "extension:ItemName");
            if (itemName != null)
            {
                item.ItemName.FromJson(itemName.Value.Value);
                userAttributes.Remove(itemName);
            }

            var label = userAttributes.FirstOrDefault(x => x.Key.Value == "extension:Label");
            if (label != null)
            {
                item.Label.FromJson(label.Value.Value);
                userAttributes.Remove(label);
            }

            var description = userAttributes.FirstOrDefault(x => x.Key.Value == "extension:Description");
            if (description != null)
            {
                item.Description.FromJson(description.Value.Value);
                userAttributes.Remove(description);
            }
        }

        // Receives everything not removed above; with any schema version other than DDI 3.2, that
        // is the full list.
        foreach (var x in userAttributes)
        {
            item.UserAttributes.Add(x);
        }

        // Names
        if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            // Name elements are read only for DDI 3.3. Under DDI 3.2 the extension values above
            // are the only source, and under any other version the names are not set here.
            this.PopulateInternationalString(element, this.NamespaceDataCollection + "MethodologyName", item.ItemName);
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);
        }

        // Content
        foreach (var x in element.Elements(this.NamespaceDataCollection + "DataCollectionMethodology"))
        {
            // Methodology items are created directly and not registered in ItemCache, so each
            // Populate run builds new objects even for identical XML.
            var meth = new MethodologyItem();
            meth.Identifier = this.GetItemId(x, meth);

            // Identification
            foreach (var ua in this.GetItemUserAttributes(x, meth))
            {
                meth.UserAttributes.Add(ua);
            }

            // The type code comes from the TypeOf child that matches the element kind. The three
            // loops below repeat this shape with their own child names and target lists.
            meth.TypeOfMethodology = this.GetCodeValueType(x.Element(this.NamespaceDataCollection + "TypeOfDataCollectionMethodology"));
            this.PopulateStructuredString(x, this.NamespaceReusable + "Description", meth.Description);
            item.Methodology.Add(meth);
        }

        foreach (var x in element.Elements(this.NamespaceDataCollection + "TimeMethod"))
        {
            var meth = new MethodologyItem();
            meth.Identifier = this.GetItemId(x, meth);

            // Identification
            foreach (var ua in this.GetItemUserAttributes(x, meth))
            {
                meth.UserAttributes.Add(ua);
            }

            meth.TypeOfMethodology = this.GetCodeValueType(x.Element(this.NamespaceDataCollection + "TypeOfTimeMethod"));
            this.PopulateStructuredString(x, this.NamespaceReusable + "Description", meth.Description);
            // TimeMethod children produce the same kind of item as above, read from
            // TypeOfTimeMethod, and are kept in their own list.
            item.TimeMethod.Add(meth);
        }

        // Weighting methodologies, whether referenced or inline, are read only under DDI 3.3.
        if (this.SchemaVersion == DdiSchemaVersion.DDI33)
        {
            foreach (var x in element.Elements())
            {
                this.AddReferenceOrInline(item.WeightingMethodologies, x,
                    this.NamespaceDataCollection + "WeightingMethodologyReference",
                    id => this.GetWeightingMethodology(id),
                    this.NamespaceDataCollection + "WeightingMethodology",
                    x => this.GetWeightingMethodology(x));
            }
        }

        foreach (var x in element.Elements(this.NamespaceDataCollection + "SamplingProcedure"))
        {
            var meth = new MethodologyItem();
            meth.Identifier = this.GetItemId(x, meth);

            // Identification
            foreach (var ua in this.GetItemUserAttributes(x, meth))
            {
                meth.UserAttributes.Add(ua);
            }

            meth.TypeOfMethodology = this.GetCodeValueType(x.Element(this.NamespaceDataCollection + "TypeOfSamplingProcedure"));
            this.PopulateStructuredString(x, this.NamespaceReusable + "Description", meth.Description);
            // Sampling procedures take their type code from TypeOfSamplingProcedure and are kept
            // in their own list.
            item.SamplingProcedure.Add(meth);
        }

        foreach (var x in element.Elements(this.NamespaceDataCollection + "DeviationFromSampleDesign"))
        {
            var meth = new MethodologyItem();
            meth.Identifier = this.GetItemId(x, meth);

            // Identification
            foreach (var ua in this.GetItemUserAttributes(x, meth))
            {
                meth.UserAttributes.Add(ua);
            }
            meth.TypeOfMethodology = this.GetCodeValueType(x.Element(this.NamespaceDataCollection + "TypeOfDeviationFromSampleDesign"));
            this.PopulateStructuredString(x, this.NamespaceReusable + "Description", meth.Description);
            // Deviations from the sample design take their type code from
            // TypeOfDeviationFromSampleDesign and are kept in their own list.
            item.DeviationFromSampleDesign.Add(meth);
        }

        foreach (var x in element.Elements(this.NamespaceDataCollection + "DataCollectionSoftware"))
        {
            // GetSoftware can return null, and such entries are not added.
            var soft = this.GetSoftware(x);
            if (soft != null) item.Software.Add(soft);
        }
        // Only QualityStatementReference children are visited, and each is passed to AddReference
        // with that same element name.
        foreach (var x in element.Elements(this.NamespaceReusable + "QualityStatementReference"))
        {
            this.AddReference(item.QualityStatements, x, this.NamespaceReusable + "QualityStatementReference", id => this.GetQualityStatement(id));
        }

        // Set last, so later GetDataCollectionMethodology calls for this triple return the filled
        // object directly.
        item.IsPopulated = true;
    }

}
