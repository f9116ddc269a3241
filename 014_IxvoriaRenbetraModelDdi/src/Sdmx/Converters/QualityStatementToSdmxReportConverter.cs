/*
 * Turns a quality statement into the GenericMetadata object tree that the SDMX serializers write
 * out. The constructor fixes the per-variant identifiers, fallbacks and target reference values.
 * Convert fills the header from the statement's custom fields, adds those reference values to the
 * report target, and then walks the statement's node hierarchy. AddReportedAttribute recurses
 * through that hierarchy: children marked official by IsConceptOfficial become nested reported
 * attributes, while the rest are folded as text sections into their parent's value. The audience
 * passed to the constructor selects which language variant of each description is used.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Converters
{
    public class QualityStatementToSdmxReportConverter
    {
        public QualityStatementToSdmxReportConverter(
            string audience, 
            string headerId, string senderId, 
            string structureRefAgency, 
            string structureRefId, 
            string structureRefVersion, 
            string reportId, string targetId,
            string userIdName,
            params (string id, string urn)[] refValues)
        {
            this.audience = audience;
            this.headerId = headerId;
            this.senderId = senderId;
            this.structureRefAgency = structureRefAgency;
            this.structureRefId = structureRefId;
            this.structureRefVersion = structureRefVersion;
            this.reportId = reportId;
            this.targetId = targetId;
            this.userIdName = userIdName;
            this.refValues = refValues;
        }

        private readonly string audience;

        private readonly string headerId;
        private readonly string senderId;

        private readonly string structureRefAgency;
        private readonly string structureRefId;
        private readonly string structureRefVersion;

        private readonly string reportId;
        private readonly string targetId;
        private readonly string userIdName;

        /// <summary>
        /// Copied, in order, into the report target's reference values on every Convert call.
        /// </summary>
        private readonly (string id, string urn)[] refValues;

        public GenericMetadata Convert(QualityStatement qualityStatement)
        {
            GenericMetadata response = new GenericMetadata();

            // Header
            string msdName = qualityStatement.CustomFields.FirstOrDefault(x => x.DefinedTypeId == new Guid("954736b9-d8d7-47a4-af2a-55b40b3006f8"))?.StringValue;
            string version = qualityStatement.CustomFields.FirstOrDefault(x => x.DefinedTypeId == new Guid("993ad26c-631a-49e8-b9a1-82f71c60c9d3"))?.StringValue;
            string indicator = qualityStatement.CustomFields.FirstOrDefault(x => x.DefinedTypeId == new Guid("12588ed7-f08a-4331-b2a6-50472d09a9c8"))?.StringValue;

            // The header values above and Header.Id below each take the first custom field with
            // the matching defined-type Guid, or null when none exists; where a ?? follows, null
            // falls back to a constructor argument.
            response.Header = new Header();
            response.Header.Id = qualityStatement.CustomFields.FirstOrDefault(x => x.DefinedTypeId == new Guid("723929d9-e88c-4d1c-a0f7-08a3255b031a"))?.StringValue ?? headerId;
            response.Header.Test = false;
            response.Header.PreparedDate = DateTime.UtcNow;
            response.Header.SenderId = senderId;
            // Null parts concatenate as empty strings: msdName A with no indicator gives
            // A_IE__0000, and with indicator B gives A_IE_B_0000.
            response.Header.Name = msdName + "_IE_" + indicator + "_0000";
            response.Header.Structure = new Structure();
            response.Header.Structure.Id = "STR1";
            response.Header.Structure.Ref = new Ref();
            response.Header.Structure.Ref.AgencyId = structureRefAgency;
            response.Header.Structure.Ref.Id = msdName ?? headerId;
            response.Header.Structure.Ref.Version = version ?? structureRefVersion;

            // Report
            response.MetadataSet = new MetadataSet();
            // Must equal the header structure id STR1 set above, which links the metadata set to
            // that structure.
            response.MetadataSet.StructureRef = "STR1";
            response.MetadataSet.Report = new Report();
            response.MetadataSet.Report.Id = reportId;
            response.MetadataSet.Report.Target = new Target();
            response.MetadataSet.Report.Target.Id = targetId;

            foreach ((string id, string urn) refValue in refValues)
            {
                response.MetadataSet.Report.Target.ReferenceValues.Add(new ReferenceValue
                {
                    Id = refValue.id,
                    ObjectReferenceUrn = refValue.urn
                });
            }

            // Data provider
            response.DataProvider = "ESTAT:DATA_PROVIDERS(1.0).IE1";

            // Dataflow
            response.Dataflow = qualityStatement.Items.FirstOrDefault(x => x.ComplianceConcept.Label.Best == "DATAFLOW")?.ComplianceDescription.Best;

            // Compliance report
            List<QualityStatementNode> roots = QualityStatementNode.GetHierarchy(qualityStatement);

            // The attribute set is created even when every root is skipped, so serializers see an
            // empty set rather than null.
            response.MetadataSet.Report.AttributeSet = new AttributeSet();
            // Only root nodes are passed with isRoot true, so the SIMS-ID check in
            // AddReportedAttribute applies to them alone, and a skipped root drops its whole
            // subtree.
            foreach (QualityStatementNode node in roots)
            {
                AddReportedAttribute(response.MetadataSet.Report.AttributeSet, node, true);
            }

            return response;
        }

        /// <summary>
        /// Builds one reported attribute for node and appends it to attributeSet only after its
        /// text and nested attributes are complete; a node that fails either skip check below is
        /// dropped with all its descendants.
        /// </summary>
        private void AddReportedAttribute(AttributeSet attributeSet, QualityStatementNode node, bool isRoot = false)
        {
            ReportedAttribute reportedAttribute = new ReportedAttribute();
            reportedAttribute.Id = node.Item.ComplianceConcept.ItemName.Best;
            // A non-blank user id named by userIdName, such as ESMS-NAME, overrides the item name
            // as the attribute id.
            string idFromUserId = node.Item.ComplianceConcept.GetUserIdValue(userIdName);
            if (!string.IsNullOrWhiteSpace(idFromUserId))
            {
                reportedAttribute.Id = idFromUserId;
            }

            // Neither a user id nor an item name is set
            if (string.IsNullOrWhiteSpace(reportedAttribute.Id))
            {
                return;
            }

            // Root without sims-id
            if (isRoot && string.IsNullOrWhiteSpace(node.Item.ComplianceConcept.GetUserIdValue("SIMS-ID")))
            {
                return;
            }

            StringBuilder builder = new StringBuilder();
            string mainText = node.Item.ComplianceDescription.Best;
            // Any audience other than blank or default, compared case-insensitively, tries the
            // audience-specific description in the current culture and keeps Best when that text
            // is blank.
            if (!string.IsNullOrWhiteSpace(audience) && audience.ToLower() != "default")
            {
                string audienceText = node.Item.ComplianceDescription.GetString(MultilingualString.CurrentCulture, audience, false);
                if (!string.IsNullOrWhiteSpace(audienceText))
                {
                    mainText = audienceText;
                }
            }
            builder.Append(mainText);

            // Non-official children are not emitted as attributes; each is appended as a text
            // section: two line breaks, the label, a dash underline of equal length (label Scope
            // gives -----), a blank line, the description and a trailing line break.
            foreach (QualityStatementNode childElement in node.Children.Where(x => !IsConceptOfficial(x.Item.ComplianceConcept))
                .ToList())
            {
                builder.AppendLine();
                builder.AppendLine();
                builder.AppendLine(childElement.Item.ComplianceConcept.Label.Best);
                builder.AppendLine(new string('-', childElement.Item.ComplianceConcept.Label.Best.Length));
                builder.AppendLine();
                builder.AppendLine(childElement.Item.ComplianceDescription.Best);
                builder.AppendLine();
            }
            reportedAttribute.Value = builder.ToString();

            // Official children recurse with isRoot false, so the SIMS-ID requirement does not
            // apply at nested levels.
            List<QualityStatementNode> officalChildren = node.Children.Where(x => IsConceptOfficial(x.Item.ComplianceConcept))
                    .ToList();

            if (officalChildren.Any())
            {
                reportedAttribute.AttributeSet = new AttributeSet();
                foreach (QualityStatementNode child in officalChildren)
                {
                    AddReportedAttribute(reportedAttribute.AttributeSet, child);
                }
            }

            attributeSet.ReportedAttributes.Add(reportedAttribute);
        }

        /// <summary>
        /// A concept is official when its custom field with this defined-type Guid has a non-blank
        /// string value; a missing field counts as not official.
        /// </summary>
        private bool IsConceptOfficial(Concept concept)
        {
            return !string.IsNullOrWhiteSpace(concept.CustomFields
                .Where(x => x.DefinedTypeId == new Guid("496a8253-4911-4334-b640-df3df8c1d1a0"))
                .FirstOrDefault()?.StringValue);
        }
    }
}
