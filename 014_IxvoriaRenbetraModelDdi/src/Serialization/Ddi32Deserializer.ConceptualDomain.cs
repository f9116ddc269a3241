/*
 * Reads a ConceptualVariable from a DDI XML element into the model object for that element's
 * identifier, and fills it only when it is not yet marked populated. GetConceptualVariable takes
 * the identifier from the element and asks the identifier overload for the matching object. It
 * then calls Populate between SuspendPropertyEvents and ResumePropertyEvents. Populate copies
 * version info, user attributes, name, label and description, and then links the universe and the
 * concept by reference.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        // ConceptualVariable
        /// <summary>
        /// Reads a ConceptualVariable element.
        /// Uses deferred loading where it keeps track of 
        /// referenced items that are not yet populated.
        /// </summary>
        /// <param name="element">An XElement from a DDI XML document.</param>
        /// <returns>An object populated with the data from the XML.</returns>
        public ConceptualVariable GetConceptualVariable(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = this.GetConceptualVariable(id);

            // When the object returned for this identifier is already populated, it comes back as
            // it is and the element is not read again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        // ConceptualVariable
        internal virtual void Populate(XElement element, ConceptualVariable item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                // The extension:Universe attribute holds a universe URN instead of an element. It
                // is parsed into a universe link and is not copied to UserAttributes, while every
                // other attribute is stored unchanged.
                if (attr.Key.Value == "extension:Universe")
                {
                    var urn = ParseItemUrn(attr.Value.Value);
                    item.Universe = this.GetUniverse(urn);
                }
                else
                {
                    item.UserAttributes.Add(attr);
                }
            }

            // ConceptualVariableName
            this.PopulateInternationalString(element, this.NamespaceConcept + "ConceptualVariableName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // UniverseReference
            var universeReference = element.Element(this.NamespaceReusable + "UniverseReference");
            // UniverseReference is read after the attributes. If both it and an extension:Universe
            // attribute are present and the reference yields a triple, the element's universe
            // replaces the attribute's. A null triple leaves Universe as it was.
            var universeTriple = this.GetReference(universeReference);
            if (universeTriple != null)
            {
                item.Universe = this.GetUniverse(universeTriple);
            }

            // ConceptReference
            var conceptReference = element.Element(this.NamespaceReusable + "ConceptReference");
            var conceptTriple = this.GetReference(conceptReference);
            if (conceptTriple != null)
            {
                item.Concept = this.GetConcept(conceptTriple);
            }

            // This is set last, so the flag turns true only after every field above has been read.
            item.IsPopulated = true;
        }
    }
}
