/*
 * Reads GeographicLocation elements into cached model objects, filling each identifier's object
 * once. Besides version info, attributes, name, label and description, Populate reads a level
 * description and an optional LocationValue element. The LocationValue's identity, attributes,
 * name and geographic code are copied into the location's LocationValue object.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Returns null for a null triple. Otherwise it reuses the cached location, or creates and
        /// caches an unpopulated one, so references and the inline element share one object.
        /// </summary>
        private GeographicLocation GetGeographicLocation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            GeographicLocation cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new GeographicLocation();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        public GeographicLocation GetGeographicLocation(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetGeographicLocation(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, GeographicLocation item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            // GeographicLocationName
            this.PopulateInternationalString(element, this.NamespaceReusable + "GeographicLocationName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            this.PopulateStructuredString(element, this.NamespaceReusable + "GeographicLevelDescription", item.GeographicLevelDescription);

            // Without a LocationValue element, the location's existing LocationValue, which may be
            // null, is left untouched.
            var locationValueElem = element.Element(this.NamespaceReusable + "LocationValue");
            if (locationValueElem != null)
            {
                // An existing LocationValue is kept and filled in place; a new one is created only
                // when none is set.
                if (item.LocationValue == null)
                {
                    item.LocationValue = new LocationValue();
                }
                // The nested value is read with AddIdentifiableInfo, not AddVersionInfo.
                this.AddIdentifiableInfo(locationValueElem, item.LocationValue);

                foreach (var attr in this.GetItemUserAttributes(locationValueElem, item.LocationValue))
                {
                    item.LocationValue.UserAttributes.Add(attr);
                }

                this.PopulateInternationalString(locationValueElem, this.NamespaceReusable + "LocationValueName", item.LocationValue.Name);
                // Converting a null XElement to string yields null. So when
                // GeographicLocationIdentifier or its GeographicCode child is missing, the code
                // becomes null instead of throwing.
                item.LocationValue.GeographicLocationIdentifierCode = (string)locationValueElem.Element(this.NamespaceReusable + "GeographicLocationIdentifier")?.Element(this.NamespaceReusable + "GeographicCode");
            }
            
            item.IsPopulated = true;
        }
    }
}
