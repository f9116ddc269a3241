using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    /// <summary>
    /// Builds one r:QualityStatement element; identifiers and references come before the name,
    /// label and description, and the standard block comes last.
    /// </summary>
    public XmlElement GetQualityStatementType(QualityStatement qualityStatement, XmlDocument doc, Collection<Note> notes)
    {
        const string prefix = "r";
        XmlElement ele = doc.CreateElement(prefix, "QualityStatement", NamespaceReusable);
        AddVersionInformation(ele, qualityStatement, DdiSeparatedIdentificationType.Versionable);
        // Custom fields are written into the shared notes collection rather than into this
        // element.
        AddCustomFields(qualityStatement, notes, doc);

        foreach (var id in qualityStatement.GatheredQualityConceptIds)
        {
            ele.AppendChild(GetUserAttributePairReference("GatheredConceptIdentifier", id, doc));
        }
        foreach (var id in qualityStatement.IncludedStatisticalConceptIds)
        {
            ele.AppendChild(GetUserAttributePairReference("IncludedStatisticalConceptIdentifier", id, doc));
        }

        AddRepeatableXmlLangElement(ele, prefix, "QualityStatementName", qualityStatement.ItemName, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Label", qualityStatement.Label, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Description", qualityStatement.Description, doc);

        // OtherQualityStatement and Standard are alternatives: when OtherQualityStatement has a
        // value, StandardUsed and Items are never written.
        if (qualityStatement.OtherQualityStatement.HasValue)
        {
            AddRepeatableXmlLangElement(ele, prefix, "OtherQualityStatement", qualityStatement.OtherQualityStatement, doc);
        }
        else
        {
            // Standard is appended even when StandardUsed is null and Items is empty, so the
            // output can hold an empty r:Standard.
            var standard = doc.CreateElement(prefix, "Standard", NamespaceReusable);
            ele.AppendChild(standard);
            if (qualityStatement.StandardUsed != null)
            {
                standard.AppendChild(GetOtherMaterialType(qualityStatement.StandardUsed, doc, "StandardUsed", prefix));
            }
            foreach (var item in qualityStatement.Items)
            {
                standard.AppendChild(GetCompliance(item, doc));
            }
        }

        return ele;
    }

    /// <summary>
    /// Each child of Compliance is optional; an item with no concept, a blank code and no
    /// description yields an empty r:Compliance.
    /// </summary>
    private XmlNode GetCompliance(QualityStatementItem item, XmlDocument doc)
    {
        const string prefix = "r";
        var ele = doc.CreateElement(prefix, "Compliance", NamespaceReusable);

        if (item.ComplianceConcept != null)
        {
            ele.AppendChild(GetReferenceType(prefix, "ComplianceConceptReference", item.ComplianceConcept.CompositeId, doc));
        }
        // A whitespace-only code counts as absent, so it is not written as an empty
        // ExternalComplianceCode.
        if (!CodeValue.IsNullOrWhiteSpace(item.ExternalComplianceCode))
        {
            ele.AppendChild(GetSimpleElement(prefix, "ExternalComplianceCode", item.ExternalComplianceCode.Value, doc));
        }
        if (item.ComplianceDescription.HasValue)
        {
            AddRepeatableXmlLangElement(ele, prefix, "ComplianceDescription", item.ComplianceDescription, doc);
        }

        return ele;
    }

    /// <summary>
    /// The scheme is Maintainable while its statements are Versionable, matching the identification
    /// passed to AddVersionInformation.
    /// </summary>
    public XmlElement GetQualityStatementSchemeType(QualityStatementScheme scheme, XmlDocument doc, Collection<Note> notes)
    {
        const string prefix = "r";
        var ele = doc.CreateElement(prefix, "QualityStatementScheme", NamespaceReusable);
        AddVersionInformation(ele, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(ele, prefix, "QualityStatementSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Description", scheme.Description, doc);

        foreach (var qualityStatement in scheme.QualityStatements)
        {
            XmlElement qualityStatementEle;
            // With a concise bounded description each statement becomes a reference only, and its
            // custom fields are not added to notes.
            if (UseConciseBoundedDescription)
            {
                qualityStatementEle = GetReferenceType(prefix, "QualityStatementReference", qualityStatement, doc);
            }
            else
            {
                qualityStatementEle = GetQualityStatementType(qualityStatement, doc, notes);
            }
            ele.AppendChild(qualityStatementEle);
        }

        return ele;
    }

    public XmlElement GetQualityStandardType(QualityStandard qualityStandard, XmlDocument doc, Collection<Note> notes)
    {
        // Unlike the r-prefixed types above, this element lives in the Renbetra namespace, so its
        // children use that prefix too.
        const string prefix = "renbetra";
        var ele = doc.CreateElement(prefix, "QualityStandard", NamespaceRenbetra);
        AddVersionInformation(ele, qualityStandard, DdiSeparatedIdentificationType.Versionable);
        AddCustomFields(qualityStandard, notes, doc);

        if (qualityStandard.OtherMaterial != null)
        {
            ele.AppendChild(GetOtherMaterialType(qualityStandard.OtherMaterial, doc, "OtherMaterial", prefix));
        }
        if (qualityStandard.ConceptScheme != null)
        {
            ele.AppendChild(GetReferenceType(prefix, "ConceptSchemeReference", qualityStandard.ConceptScheme, doc));
        }

        return ele;
    }
}
