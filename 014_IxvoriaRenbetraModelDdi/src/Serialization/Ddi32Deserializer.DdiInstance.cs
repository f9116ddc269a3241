/*
 * Reads DdiInstance elements into cached model objects, filling each identifier's object once. It
 * gathers the groups, resource packages and study units the element lists, either by reference or
 * inline. Citation data is written into DublinCoreMetadata, and OtherMaterial elements are read
 * into OtherMaterials. As elsewhere, the identifier overload only creates and caches unpopulated
 * placeholders, and the element overload fills them.
 */
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        private DdiInstance GetDdiInstance(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            DdiInstance cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new DdiInstance();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        public DdiInstance GetDdiInstance(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetDdiInstance(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, DdiInstance item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            // Element returns null when Citation is missing, and that null is what
            // PopulateCitationType receives; whatever it reads lands in DublinCoreMetadata.
            this.PopulateCitationType(element.Element(this.NamespaceReusable + "Citation"), item.DublinCoreMetadata);

            // Every child is offered to all three calls. Each call is given a target collection, a
            // reference element name with a resolver that takes an identifier, and an inline
            // element name with a reader that takes the element, for Groups, ResourcePackages and
            // StudyUnits respectively.
            foreach (var child in element.Elements())
            {
                this.AddReferenceOrInline(
                    item.Groups, child,
                    this.NamespaceReusable + "GroupReference", id => this.GetGroup(id), 
                    this.NamespaceGroup + "Group", elem => this.GetGroup(elem));

                this.AddReferenceOrInline(
                    item.ResourcePackages, child,
                    this.NamespaceReusable + "ResourcePackageReference", id => this.GetResourcePackage(id),
                    this.NamespaceGroup + "ResourcePackage", elem => this.GetResourcePackage(elem));

                this.AddReferenceOrInline(
                    item.StudyUnits, child,
                    this.NamespaceReusable + "StudyUnitReference", id => this.GetStudyUnit(id),
                    this.NamespaceStudyUnit + "StudyUnit", elem => this.GetStudyUnit(elem));
            }

            // OtherMaterial elements are read in a separate pass after the loop above, and each is
            // added in document order.
            foreach (var otherMat in element.Elements(this.NamespaceReusable + "OtherMaterial"))
            {
                var om = this.GetOtherMaterial32(otherMat);
                item.OtherMaterials.Add(om);
            }

            item.IsPopulated = true;
        }
    }
}
