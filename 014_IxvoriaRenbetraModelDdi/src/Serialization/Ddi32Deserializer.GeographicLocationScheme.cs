/*
 * Reads GeographicLocationScheme elements into cached model objects, filling each identifier's
 * object once, and collects the locations the scheme lists. The identifier overload creates and
 * caches unpopulated placeholders. The element overload populates them between suspended and
 * resumed property events. Locations reach GeographicLocations through AddReferenceOrInline, which
 * is given both a reference form and an inline form.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// The placeholder is cached before it is returned, so an inline scheme read later under
        /// the same triple fills this same object. A null triple gives null.
        /// </summary>
        protected GeographicLocationScheme GetGeographicLocationScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            GeographicLocationScheme cvs;
            if (this.ItemCache.TryGetItem(triple, out cvs))
            {
                return cvs;
            }

            cvs = new GeographicLocationScheme();
            cvs.CompositeId = triple;
            cvs.IsPopulated = false;
            this.ItemCache[triple] = cvs;

            return cvs;
        }

        public GeographicLocationScheme GetGeographicLocationScheme(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetGeographicLocationScheme(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, GeographicLocationScheme item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            // GeographicLocationSchemeName
            this.PopulateInternationalString(element, this.NamespaceConcept + "GeographicLocationSchemeName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Each child is passed once to AddReferenceOrInline. The call is given
            // GeographicLocationReference with the identifier overload as resolver, and
            // GeographicLocation with the element overload as reader, both in the reusable
            // namespace.
            foreach (var child in element.Elements())
            {
                this.AddReferenceOrInline(
                    item.GeographicLocations, child,
                    this.NamespaceReusable + "GeographicLocationReference", id => this.GetGeographicLocation(id),
                    this.NamespaceReusable + "GeographicLocation", elem => this.GetGeographicLocation(elem));
            }

            item.IsPopulated = true;
        }
    }
}
