/*
 * Reads ConceptualVariableGroup elements and resolves references to groups through a
 * per-identifier cache of placeholder objects. The identifier overload returns the cached object,
 * or it creates, caches and returns an empty one marked unpopulated. The element overload fetches
 * that same object by the element's identifier and populates it once. A reference only creates a
 * placeholder, so a group that refers to another group, or to itself, never recurses into
 * Populate. The placeholder is filled when its own element is read.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Returns null for a null triple. Example: a reference to triple T seen before T's element
        /// creates an empty group stored under T. When T's element is read later, this returns that
        /// same object and Populate fills it, so the earlier reference sees the data.
        /// </summary>
        private ConceptualVariableGroup GetConceptualVariableGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ConceptualVariableGroup cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new ConceptualVariableGroup();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        public ConceptualVariableGroup GetConceptualVariableGroup(XElement element)
        {
            var id = GetVersionInfo(element);

            // The identifier from GetVersionInfo must not be null. For a null triple the
            // identifier overload returns null, and the IsPopulated check below would then throw.
            var item = GetConceptualVariableGroup(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ConceptualVariableGroup item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            var typeElement = element.Element(this.NamespaceConcept + "TypeOfConceptualVariableGroup");
            // The element may be missing, in which case Element returns null and that null is what
            // GetCodeValueType receives.
            item.TypeOfGroup = GetCodeValueType(typeElement);

            // ConceptualVariableGroupName
            this.PopulateInternationalString(element, this.NamespaceConcept + "ConceptualVariableGroupName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // UniverseReference
            foreach (var urElement in element.Elements(this.NamespaceReusable + "UniverseReference"))
            {
                // Every UniverseReference element adds one universe to Universes, in document
                // order.
                var urReference = this.GetReference(urElement);
                item.Universes.Add(this.GetUniverse(urReference));
            }

            // ConceptReference
            var conceptReference = element.Element(this.NamespaceReusable + "ConceptReference");
            var conceptTriple = this.GetReference(conceptReference);
            if (conceptTriple != null)
            {
                item.Concept = this.GetConcept(conceptTriple);
            }

            // The subject and keyword values are passed to Merge on the existing collections
            // instead of being assigned.
            item.Subjects.Merge(this.GetCodeValueTypes(element.Elements(this.NamespaceReusable + "Subject")));
            item.Keywords.Merge(this.GetCodeValueTypes(element.Elements(this.NamespaceReusable + "Keyword")));

            // One pass over all children keeps document order within Items and within ChildGroups.
            // Children with any other name are ignored here.
            foreach (var child in element.Elements())
            {
                if (child.Name == this.NamespaceReusable + "ConceptualVariableReference")
                {
                    var childTriple = this.GetReference(child);
                    item.Items.Add(this.GetConceptualVariable(childTriple));
                }
                else if (child.Name == this.NamespaceConcept + "ConceptualVariableGroupReference")
                {
                    var childTriple = this.GetReference(child);
                    item.ChildGroups.Add(this.GetConceptualVariableGroup(childTriple));
                }
            }

            item.IsPopulated = true;
        }
    }
}
