/*
 * Writes a GenericMetadata tree as an SDMX 2.1-style XML element. The header and the metadata set
 * are emitted only when present, and a null message yields an empty GenericMetadata root. Reported
 * attributes are written by GetAttributeSet, which recurses so that each nested attribute set
 * becomes a child of its parent ReportedAttribute element.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Serialization
{
    public class Sdmx21Serializer
    {
        // --- Public API ---
        public XElement Serialize(GenericMetadata genericMetadata)
        {
            // Unprefixed elements such as this root, the header children and MetadataSet are in no
            // namespace; only elements built from Sdmx21Namespaces are qualified.
            XElement root = new XElement("GenericMetadata");
            if (genericMetadata is null)
            {
                return root;
            }

            // Header
            if (genericMetadata.Header is not null)
            {
                XElement header = new XElement("Header");
                header.Add(new XElement("ID", genericMetadata.Header.Id));
                // LINQ to XML writes the bool as true or false and the DateTime on the next line
                // in xs:dateTime form.
                header.Add(new XElement("Test", genericMetadata.Header.Test));
                header.Add(new XElement("Prepared", genericMetadata.Header.PreparedDate));
                header.Add(new XElement("Sender",
                    new XElement("ID", genericMetadata.Header.SenderId)
                ));

                // The whole Structure element is skipped unless both Structure and its Ref exist;
                // structureID is added only when Structure.Id is non-blank.
                if (genericMetadata.Header.Structure?.Ref != null)
                {
                    XElement structure = new XElement("Structure");
                    if (!string.IsNullOrWhiteSpace(genericMetadata.Header.Structure.Id))
                        structure.Add(new XAttribute("structureID", genericMetadata.Header.Structure.Id));
                    XElement common = new XElement(Sdmx21Namespaces.Common + "Structure");
                    // AgencyId, Id and Version must be non-null here, since an XAttribute cannot
                    // take a null value.
                    common.Add(new XElement("Ref",
                        new XAttribute("agencyID", genericMetadata.Header.Structure.Ref.AgencyId),
                        new XAttribute("id", genericMetadata.Header.Structure.Ref.Id),
                        new XAttribute("version", genericMetadata.Header.Structure.Ref.Version)
                    ));
                    structure.Add(common);
                    header.Add(structure);
                }

                root.Add(header);
            }

            // Metadata Set
            if (genericMetadata.MetadataSet is not null)
            {
                XElement metadataSet = new XElement("MetadataSet");
                if (genericMetadata.MetadataSet.StructureRef is not null)
                {
                    metadataSet.Add(new XAttribute("structureRef", genericMetadata.MetadataSet.StructureRef));
                }

                if (genericMetadata.MetadataSet.Report is not null)
                {
                    // This builds the report element, and the attribute set is added to
                    // report after the target element.
                    XElement report = new XElement(Sdmx21Namespaces.Metadata + "Report");
                    if (!string.IsNullOrWhiteSpace(genericMetadata.MetadataSet.Report.Id))
                        report.Add(new XAttribute("id", genericMetadata.MetadataSet.Report.Id));
                    XElement target = new XElement(Sdmx21Namespaces.Metadata + "Target");
                    // A report written here must have a non-null Target, which is read without a
                    // check.
                    target.Add(new XAttribute("ID", genericMetadata.MetadataSet.Report.Target.Id));
                    foreach (ReferenceValue referenceValue in genericMetadata.MetadataSet.Report.Target.ReferenceValues)
                    {
                        // Each reference value becomes a ReferenceValue with an ID attribute and
                        // its URN inside an ObjectReference element, in list order.
                        XElement referenceValueEle = new XElement(Sdmx21Namespaces.Metadata + "ReferenceValue");
                        referenceValueEle.Add(new XAttribute("ID", referenceValue.Id));
                        referenceValueEle.Add(new XElement(Sdmx21Namespaces.Metadata + "ObjectReference",
                            new XElement("URN", referenceValue.ObjectReferenceUrn)
                            ));
                        target.Add(referenceValueEle);
                    }
                    report.Add(target);
                    if (genericMetadata.MetadataSet.Report.AttributeSet is not null)
                    {
                        report.Add(GetAttributeSet(genericMetadata.MetadataSet.Report.AttributeSet));
                    }
                    metadataSet.Add(report);
                }

                root.Add(metadataSet);
            }

            return root;
        }

        /// <summary>
        /// Maps one attribute set to an AttributeSet element with one ReportedAttribute per entry,
        /// in list order; Id and Value become attributes, so neither may be null.
        /// </summary>
        private XElement GetAttributeSet(AttributeSet attributeSet)
        {
            XElement set = new XElement(Sdmx21Namespaces.Metadata + "AttributeSet");

            foreach (ReportedAttribute reportedAttribute in attributeSet.ReportedAttributes)
            {
                XElement reportedAttributeEle = new XElement(Sdmx21Namespaces.Metadata + "ReportedAttribute");
                reportedAttributeEle.Add(new XAttribute("id", reportedAttribute.Id));
                reportedAttributeEle.Add(new XAttribute("value", reportedAttribute.Value));
                set.Add(reportedAttributeEle);
                // Nested sets are appended after the element is already in its parent; an added
                // XElement is held by reference, so they still appear in the output.
                if (reportedAttribute.AttributeSet is not null)
                {
                    reportedAttributeEle.Add(GetAttributeSet(reportedAttribute.AttributeSet));
                }
            }

            return set;
        }
    }
}
