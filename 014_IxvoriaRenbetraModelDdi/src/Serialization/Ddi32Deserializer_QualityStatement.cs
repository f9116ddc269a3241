/*
 * Reads DDI quality standards, quality statements, statement groups and statement schemes into
 * model objects. Each type uses the same pair of getters: the identifier overload returns the
 * ItemCache entry for a triple or caches a new unpopulated one, and the element overload populates
 * it once with property events suspended. Schemes hold statements, standards and groups either
 * inline or by reference, and groups hold statement and child-group references. Quality statements
 * turn two JSON-valued extension user attributes into lists of concept ids instead of keeping them
 * as user attributes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class Ddi32Deserializer : Ddi32Base
{
    #region Quality Standards

    internal QualityStandard GetQualityStandard(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<QualityStandard>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        // A scheme that references this triple before the standard's element is read receives this
        // same object, which is filled later when the element is reached.
        var item = new QualityStandard { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public QualityStandard GetQualityStandard(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQualityStandard(tripleId);
        // An already-populated item is returned as it is, so an element met twice is read only
        // once for that cache.
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal virtual void Populate(XElement element, QualityStandard item)
    {
        AddVersionInfo(element, item);

        foreach (var userAttribute in GetItemUserAttributes(element, item))
        {
            item.UserAttributes.Add(userAttribute);
        }

        // Only the first OtherMaterial child and the first ConceptSchemeReference child are read.
        // The reference is turned into an identifier and resolved through the concept scheme
        // getter.
        item.OtherMaterial = GetOtherMaterial32(element.Element(NamespaceReusable + "OtherMaterial"));
        item.ConceptScheme = GetConceptScheme(GetReference(element.Element(NamespaceReusable + "ConceptSchemeReference")));

        item.IsPopulated = true;
    }

    #endregion

    #region Quality Statements

    private QualityStatement GetQualityStatement(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<QualityStatement>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        var item = new QualityStatement { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public QualityStatement GetQualityStatement(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQualityStatement(tripleId);
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal virtual void Populate(XElement element, QualityStatement item)
    {
        AddVersionInfo(element, item);

        foreach (var userAttribute in GetItemUserAttributes(element, item))
        {
            // Gathered concept ids arrive as a JSON array of URN strings. Entries that FromUrns
            // maps to null are dropped, so an array of three URNs with one such entry merges two
            // ids. Neither of the two extension keys is copied into UserAttributes.
            if (userAttribute.Key.Value == "extension:GatheredConceptIdentifiers")
            {
                var conceptIdsString = JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value);
                item.GatheredQualityConceptIds.Merge(conceptIdsString.FromUrns().Where(id => id != null));
            }
            else if (userAttribute.Key.Value == "extension:IncludedStatisticalConceptIdentifiers")
            {
                var conceptIdsString = JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value);
                item.IncludedStatisticalConceptIds.Merge(conceptIdsString.FromUrns().Where(id => id != null));
            }
            else
            {
                // Every other user attribute is kept unchanged, including ones with other
                // extension: keys.
                item.UserAttributes.Add(userAttribute);
            }
        }

        PopulateInternationalString(element, NamespaceReusable + "QualityStatementName", item.ItemName);
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
        PopulateStructuredString(element, NamespaceReusable + "OtherQualityStatement", item.OtherQualityStatement);

        var standardElement = element.Element(NamespaceReusable + "Standard");
        // Without a Standard element, StandardUsed and Items are left as they were.
        if (standardElement != null)
        {
            item.StandardUsed = GetOtherMaterial32(standardElement.Element(NamespaceReusable + "StandardUsed"));

            var complianceElements = standardElement.Elements(NamespaceReusable + "Compliance");
            foreach (var complianceElement in complianceElements)
            {
                // Compliance entries are built fresh for each element and are not looked up in
                // ItemCache. Two Compliance elements give two entries, in document order.
                var qsItem = new QualityStatementItem();
                // The compliance reference resolves to a cached Concept. ExternalComplianceCode
                // and ComplianceDescription come from siblings inside the same Compliance element.
                qsItem.ComplianceConcept = GetConcept(GetReference(complianceElement.Element(NamespaceReusable + "ComplianceConceptReference")));
                qsItem.ExternalComplianceCode = GetCodeValueType(complianceElement.Element(NamespaceReusable + "ExternalComplianceCode"));
                PopulateStructuredString(complianceElement, NamespaceReusable + "ComplianceDescription", qsItem.ComplianceDescription);

                item.Items.Add(qsItem);
            }
        }

        item.IsPopulated = true;
    }

    #endregion

    #region Quality Statement Groups

    private QualityStatementGroup GetQualityStatementGroup(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<QualityStatementGroup>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        var item = new QualityStatementGroup { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public QualityStatementGroup GetQualityStatementGroup(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQualityStatementGroup(tripleId);
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal void Populate(XElement element, QualityStatementGroup item)
    {
        // Children are read only as references to statements and child groups. Each resolves to a
        // cached object or placeholder, so a group that names itself or an ancestor ends at the
        // cached object instead of recursing.
        PopulateGroupBase(element, item, NamespaceReusable, "QualityStatement");

        var elements = element.Elements();
        foreach (var qsElement in elements)
        {
            AddReference(item.Items, qsElement, NamespaceReusable + "QualityStatementReference", id => GetQualityStatement(id));
            AddReference(item.ChildGroups, qsElement, NamespaceReusable + "QualityStatementGroupReference", id => GetQualityStatementGroup(id));
        }

        item.IsPopulated = true;
    }

    #endregion

    #region Quality Statement Schemes

    protected QualityStatementScheme GetQualityStatementScheme(IdentifierTriple triple)
    {
        if (triple == null) { return null; }
        if (ItemCache.TryGetItem<QualityStatementScheme>(triple, out var cachedItem))
        {
            return cachedItem;
        }
        var item = new QualityStatementScheme { CompositeId = triple, IsPopulated = false };
        ItemCache[triple] = item;
        return item;
    }

    public QualityStatementScheme GetQualityStatementScheme(XElement element)
    {
        var tripleId = GetVersionInfo(element);
        var item = GetQualityStatementScheme(tripleId);
        if (item.IsPopulated) { return item; }
        item.SuspendPropertyEvents();
        Populate(element, item);
        item.ResumePropertyEvents();
        return item;
    }

    internal void Populate(XElement element, QualityStatementScheme item)
    {
        AddVersionInfo(element, item);

        foreach (var userAttribute in GetItemUserAttributes(element, item))
        {
            item.UserAttributes.Add(userAttribute);
        }

        // DDI32 names the scheme name element QualityStatementSchemeName; any other SchemaVersion
        // value reads QualitySchemeName instead.
        if (SchemaVersion == DdiSchemaVersion.DDI32)
        {
            PopulateInternationalString(element, NamespaceReusable + "QualityStatementSchemeName", item.ItemName);
        }
        else
        {
            PopulateInternationalString(element, NamespaceReusable + "QualitySchemeName", item.ItemName);
        }
        PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
        PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

        var elements = element.Elements();
        // A reference child resolves by id and may leave an unpopulated placeholder. An inline
        // child is parsed at once through the element overload, which also caches it under its own
        // triple.
        foreach (var child in elements)
        {
            AddReferenceOrInline<QualityStatement>(item.QualityStatements, child,
                NamespaceReusable + "QualityStatementReference", id => GetQualityStatement(id),
                NamespaceReusable + "QualityStatement", x => GetQualityStatement(x));

            AddReferenceOrInline<QualityStandard>(item.QualityStandards, child,
                NamespaceReusable + "QualityStandardReference", id => GetQualityStandard(id),
                NamespaceReusable + "QualityStandard", x => GetQualityStandard(x));

            AddReferenceOrInline<QualityStatementGroup>(item.QualityStatementGroups, child,
                NamespaceReusable + "QualityStatementGroupReference", id => GetQualityStatementGroup(id),
                NamespaceReusable + "QualityStatementGroup", x => GetQualityStatementGroup(x));
        }

        item.IsPopulated = true;
    }

    #endregion
}
