/*
 * Builds LogicalProduct objects from XML in two steps. GetLogicalProduct(element) reads the
 * element's identifier triple and fetches or creates the one cached instance for it. It calls
 * Populate only when that instance is not yet marked populated. Populate fills identification,
 * names, coverage and other materials, and turns a code-list user attribute into code list
 * entries. It then offers every child element to the reference-or-inline helpers for seven scheme
 * collections. IsPopulated is set last, so a repeat request for the same triple returns the
 * existing object without reading the XML again.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

using Newtonsoft.Json;

/// <summary>
/// This partial class contains functionality for creating <see cref="LogicalProduct"/>
/// instances from their XML representation.
/// </summary>
public partial class Ddi32Deserializer
{

    /// <summary>
    /// Resolves a triple to one cached LogicalProduct. A null triple yields null and a cached match
    /// is returned as is. Otherwise an empty placeholder marked unpopulated is stored in ItemCache
    /// before it is returned, so every later lookup of the same triple gets this same object
    /// instead of a new one.
    /// </summary>
    protected LogicalProduct GetLogicalProduct(IdentifierTriple triple)
    {
        if (triple == null) return (LogicalProduct)null;
        if (ItemCache.TryGetItem<LogicalProduct>(triple, out var item)) return item;
        item = new LogicalProduct() { CompositeId = triple, IsPopulated = false };
        this.ItemCache[triple] = item;
        return item;
    }

    /// <summary>
    /// Creates an LogicalProduct from the specified element.
    /// </summary>
    /// <param name="element">The XML representation of a configuration.</param>
    /// <returns>An LogicalProduct.</returns>
    public LogicalProduct GetLogicalProduct(XElement element)
    {
        var triple = GetVersionInfo(element);
        var item = GetLogicalProduct(triple);
        // An earlier element with the same triple has already filled this object, so it is
        // returned and this element is not read at all.
        if (item.IsPopulated) return item;

        // Property events stay suspended for the whole of Populate and are resumed only after it
        // returns; IsPopulated itself is set inside Populate, at its end.
        item.SuspendPropertyEvents();
        this.Populate(element, item);
        item.ResumePropertyEvents();

        return item;
    }

    /// <summary>
    /// Populates a LogicalProduct from its XML representation.
    /// </summary>
    /// <param name="element">The XML element.</param>
    /// <param name="item">The item.</param>
    internal void Populate(XElement element, LogicalProduct item)
    {
        // Identification
        this.AddVersionInfo(element, item);
        // Each user attribute is either consumed as code list references or copied to
        // UserAttributes, never both.
        foreach (var x in this.GetItemUserAttributes(element, item))
        {
            // If this is a CodeListReferences user attribute, add a code
            // reference for each referenced item.
            if (x.Key.Value == "extension:CodeListReferences")
            {
                // The attribute value is a JSON array of strings. FromUrns turns each string into
                // an identifier, and entries that yield null are dropped. So an array of three
                // strings, one of which yields null, adds two code lists.
                var references = JsonConvert.DeserializeObject<List<string>>(x.Value.Value).FromUrns().Where(id => id != null);
                foreach (var id in references)
                {
                    item.CodeLists.Add(this.GetCodeList(id));
                }
            }
            else
            {
                // Every attribute with any other key is kept unchanged as an ordinary user
                // attribute.
                item.UserAttributes.Add(x);
            }
        }

        // Names
        this.PopulateInternationalString(element, this.NamespaceLogical + "LogicalProductName", item.ItemName);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
        this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

        // Core
        this.PopulateCoverage(element.Element(this.NamespaceReusable + "Coverage"), item.Coverage);
        // All OtherMaterial children of the element are parsed together as one group and merged
        // into the existing collection.
        item.OtherMaterials.Merge(this.GetOtherMaterials32(element.Elements(this.NamespaceReusable + "OtherMaterial")));

        // References
        foreach (var x in element.Elements())
        {
            // Every child element is offered to all seven calls in this loop. Each call pairs a
            // reference element name with an id resolver and an inline element name with an
            // element parser. All the reference names are in the reusable namespace. The inline
            // schemes are in the logical namespace, except ManagedRepresentationScheme, which is
            // also in the reusable one.
            this.AddReferenceOrInline(item.DataRelationships, x, this.NamespaceReusable + "DataRelationshipReference", id => this.GetDataRelationship(id), this.NamespaceLogical + "DataRelationship", x => this.GetDataRelationship(x));
            this.AddReferenceOrInline(item.CategorySchemes, x, this.NamespaceReusable + "CategorySchemeReference", id => this.GetCategoryScheme(id), this.NamespaceLogical + "CategoryScheme", x => this.GetCategoryScheme(x));
            this.AddReferenceOrInline(item.CodeListSchemes, x, this.NamespaceReusable + "CodeListSchemeReference", id => this.GetCodeListScheme(id), this.NamespaceLogical + "CodeListScheme", x => this.GetCodeListScheme(x));
            this.AddReferenceOrInline(item.ManagedRepresentationSchemes, x, this.NamespaceReusable + "ManagedRepresentationSchemeReference", id => this.GetManagedRepresentationScheme(id), this.NamespaceReusable + "ManagedRepresentationScheme", x => this.GetManagedRepresentationScheme(x));
            this.AddReferenceOrInline(item.RepresentedVariableSchemes, x, this.NamespaceReusable + "RepresentedVariableSchemeReference", id => this.GetRepresentedVariableScheme(id), this.NamespaceLogical + "RepresentedVariableScheme", x => this.GetRepresentedVariableScheme(x));
            this.AddReferenceOrInline(item.VariableSchemes, x, this.NamespaceReusable + "VariableSchemeReference", id => this.GetVariableScheme(id), this.NamespaceLogical + "VariableScheme", x => this.GetVariableScheme(x));
            this.AddReferenceOrInline(item.NCubeSchemes, x, this.NamespaceReusable + "NCubeSchemeReference", id => this.GetNCubeScheme(id), this.NamespaceLogical + "NCubeScheme", x => this.GetNCubeScheme(x));
        }

        // Set only after every step above has run, so if population throws, the cached placeholder
        // stays unpopulated and a later call for the same triple reads the XML again.
        item.IsPopulated = true;
    }

}
