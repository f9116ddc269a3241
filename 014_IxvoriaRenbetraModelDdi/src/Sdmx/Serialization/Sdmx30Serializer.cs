/*
 * Writes a GenericMetadata tree as an SDMX 3.0 generic metadata XML message. The header's
 * structure reference drives most of the output: it forms the structure URN, the metadata set's
 * identifying attributes, and the metadataflow and dataflow target URNs. Reported attributes are
 * flattened straight into the metadata set as generic Attribute elements, recursing so nested
 * attributes sit inside their parent Attribute.
 */
using Ixvoria.Renbetra.Model.Ddi.Sdmx.Dto;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Sdmx.Serialization
{
    public class Sdmx30Serializer
    {
        // --- Public API ---
        public XElement Serialize(GenericMetadata genericMetadata)
        {
            // Declaring the common, metadata and generic prefixes on the root lets descendant
            // elements in those namespaces serialize with short prefixes instead of repeated xmlns
            // declarations.
            XElement root = new XElement(Sdmx30Namespaces.Message + "GenericMetadata",
                new XAttribute(XNamespace.Xmlns + "common", Sdmx30Namespaces.Common),
                new XAttribute(XNamespace.Xmlns + "metadata", Sdmx30Namespaces.Metadata),
                new XAttribute(XNamespace.Xmlns + "generic", Sdmx30Namespaces.Generic)
            );
            if (genericMetadata is null)
            {
                return root;
            }

            // Header
            if (genericMetadata.Header is not null)
            {
                XElement header = new XElement(Sdmx30Namespaces.Message + "Header");
                header.Add(new XElement(Sdmx30Namespaces.Message + "ID", genericMetadata.Header.Id));
                header.Add(new XElement(Sdmx30Namespaces.Message + "Test", genericMetadata.Header.Test));
                header.Add(new XElement(Sdmx30Namespaces.Message + "Prepared", genericMetadata.Header.PreparedDate));
                // Unlike the 2.1 writer, the sender id goes into an id attribute, and the header
                // Name is written.
                header.Add(new XElement(Sdmx30Namespaces.Message + "Sender",
                    new XAttribute("id", genericMetadata.Header.SenderId)
                ));
                header.Add(new XElement(Sdmx30Namespaces.Message + "Name", genericMetadata.Header.Name));

                if (genericMetadata.Header.Structure?.Ref != null)
                {
                    XElement structure = new XElement(Sdmx30Namespaces.Message + "Structure");
                    if (!string.IsNullOrWhiteSpace(genericMetadata.Header.Structure.Ref.Id))
                        structure.Add(new XAttribute("structureID", genericMetadata.Header.Structure.Ref.Id + "_" + genericMetadata.Header.Structure.Ref.Version.Replace(".", "_")));
                    XElement common = new XElement(Sdmx30Namespaces.Common + "StructureUsage");
                    // The StructureUsage text is a metadata structure URN of the form
                    // agency:id(version), taken from the header Ref.
                    common.Add($"urn:sdmx:org.sdmx.infomodel.metadatastructure.MetadataStructure={genericMetadata.Header.Structure.Ref.AgencyId}:{genericMetadata.Header.Structure.Ref.Id}({genericMetadata.Header.Structure.Ref.Version})"
                    );
                    structure.Add(common);
                    header.Add(structure);
                }

                root.Add(header);
            }

            // Metadata Set
            if (genericMetadata.MetadataSet is not null)
            {
                XElement metadataSet = new XElement(Sdmx30Namespaces.Message + "MetadataSet");
                // When the header or its structure reference is missing, the set falls back to
                // agency, id and 1.0.
                metadataSet.Add(new XAttribute("agencyID", genericMetadata.Header?.Structure?.Ref?.AgencyId ?? "agency"));
                metadataSet.Add(new XAttribute("id", genericMetadata.Header?.Structure?.Ref?.Id ?? "id"));
                metadataSet.Add(new XAttribute("version", genericMetadata.Header?.Structure?.Ref?.Version ?? "1.0"));

                // Report.Id and the target's reference values are not written; both targets here
                // come from DataProvider and the header Ref instead.
                if (genericMetadata.MetadataSet.Report is not null)
                {
                    // This branch reads Header.Structure.Ref without checks, so a message with a
                    // report needs a complete header structure reference.
                    XElement metadataflowSourceStructure = new XElement(Sdmx30Namespaces.Generic + "Metadataflow",
                        $"urn:sdmx:org.sdmx.infomodel.metadatastructure.Metadataflow={genericMetadata.Header.Structure.Ref.AgencyId}:{genericMetadata.Header.Structure.Ref.Id}({genericMetadata.Header.Structure.Ref.Version})"
                        );
                    metadataSet.Add(metadataflowSourceStructure);

                    // The provider target URN embeds the DataProvider string as given, for
                    // instance ESTAT:DATA_PROVIDERS(1.0).IE1 from the report converter.
                    XElement providerTargetStructure = new XElement(Sdmx30Namespaces.Generic + "Target",
                        $"urn:sdmx:org.sdmx.infomodel.base.DataProvider={genericMetadata.DataProvider}"
                        );
                    metadataSet.Add(providerTargetStructure);

                    XElement dataflowTargetStructure = new XElement(Sdmx30Namespaces.Generic + "Target",
                        $"urn:sdmx:org.sdmx.infomodel.datastructure.Dataflow={genericMetadata.Header.Structure.Ref.AgencyId}:{genericMetadata.Header.Structure.Ref.Id}({genericMetadata.Header.Structure.Ref.Version})"
                        );
                    metadataSet.Add(dataflowTargetStructure);

                    if (genericMetadata.MetadataSet.Report.AttributeSet is not null)
                    {
                        GetAttributeSet(genericMetadata.MetadataSet.Report.AttributeSet, metadataSet);
                    }
                }

                root.Add(metadataSet);
            }

            return root;
        }

        /// <summary>
        /// Adds one generic Attribute per reported attribute directly to parentElement, in list
        /// order, with the text in a Value child; the id must be non-null for XAttribute, while a
        /// null Value yields an empty Value element.
        /// </summary>
        private void GetAttributeSet(AttributeSet attributeSet, XElement parentElement)
        {
            foreach (ReportedAttribute reportedAttribute in attributeSet.ReportedAttributes)
            {
                XElement attribute = new XElement(Sdmx30Namespaces.Generic + "Attribute");
                attribute.Add(new XAttribute("id", reportedAttribute.Id));
                XElement attributeValue = new XElement(Sdmx30Namespaces.Generic + "Value", reportedAttribute.Value);
                attribute.Add(attributeValue);
                parentElement.Add(attribute);
                if (reportedAttribute.AttributeSet is not null)
                {
                    GetAttributeSet(reportedAttribute.AttributeSet, attribute);
                }
            }
        }
    }
}
