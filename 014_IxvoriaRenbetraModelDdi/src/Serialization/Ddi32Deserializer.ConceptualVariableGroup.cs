/*
 * Reads ConceptualVariableScheme elements using the same cache-and-populate-once pattern: the
 * identifier overload yields a cached placeholder, and the element overload fills it only while
 * IsPopulated is false. A scheme can list its variables and groups as references or as inline
 * elements. References resolve to placeholders by identifier, while inline elements are read in
 * full through the element overloads of GetConceptualVariable and GetConceptualVariableGroup. Both
 * forms end up in the same collections.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// The placeholder is stored in ItemCache before anything populates it. An inline scheme
        /// read later with the same triple therefore fills this same object. A null triple gives
        /// null.
        /// </summary>
        protected ConceptualVariableScheme GetConceptualVariableScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ConceptualVariableScheme cvs;
            if (this.ItemCache.TryGetItem(triple, out cvs))
            {
                return cvs;
            }

            cvs = new ConceptualVariableScheme();
            cvs.CompositeId = triple;
            cvs.IsPopulated = false;
            this.ItemCache[triple] = cvs;

            return cvs;
        }

        public ConceptualVariableScheme GetConceptualVariableScheme(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetConceptualVariableScheme(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ConceptualVariableScheme item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            // ConceptualVariableSchemeName
            this.PopulateInternationalString(element, this.NamespaceConcept + "ConceptualVariableSchemeName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // All children are read in one pass, so references and inline definitions keep their
            // relative document order. Example: a reference to V1, then an inline V2, then a
            // reference to V3 give the ConceptualVariables list V1, V2, V3.
            foreach (var child in element.Elements())
            {
                if (child.Name == this.NamespaceReusable + "ConceptualVariableReference")
                {
                    var childTriple = this.GetReference(child);
                    // A reference that yields a null triple is skipped instead of adding a null
                    // entry.
                    if (childTriple != null)
                    {
                        item.ConceptualVariables.Add(this.GetConceptualVariable(childTriple));
                    }
                }
                else if (child.Name == this.NamespaceConcept + "ConceptualVariable")
                {
                    // An inline variable is populated now through the element overload, whereas a
                    // reference only gets a placeholder that is filled when its own element is
                    // read.
                    item.ConceptualVariables.Add(this.GetConceptualVariable(child));
                }
                else if (child.Name == this.NamespaceConcept + "ConceptualVariableGroupReference")
                {
                    var childTriple = this.GetReference(child);
                    if (childTriple != null)
                    {
                        item.ConceptualVariableGroups.Add(this.GetConceptualVariableGroup(childTriple));
                    }
                }
                else if (child.Name == this.NamespaceConcept + "ConceptualVariableGroup")
                {
                    item.ConceptualVariableGroups.Add(this.GetConceptualVariableGroup(child));
                }
            }

            item.IsPopulated = true;
        }
    }
}
