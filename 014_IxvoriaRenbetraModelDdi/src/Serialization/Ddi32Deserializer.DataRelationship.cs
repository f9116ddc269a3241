/*
 * Reads DataRelationship elements into cached model objects, filling each identifier's object
 * once. The identifier overload hands out a cached placeholder, and the element overload populates
 * it while property events are suspended. Populate copies version info, attributes, name, label
 * and description. It then reads logical records and record relationships, which are handled here
 * only as inline elements through their element overloads.
 */
using Ixvoria.Renbetra.Model.Utility;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Returns null for a null triple. Otherwise it returns the cached object, or a new
        /// unpopulated one stored under the triple, so every lookup of that triple shares one
        /// instance.
        /// </summary>
        private DataRelationship GetDataRelationship(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            DataRelationship cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new DataRelationship();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        public DataRelationship GetDataRelationship(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetDataRelationship(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, DataRelationship item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attr);
            }

            // DataRelationshipName
            this.PopulateInternationalString(element, this.NamespaceLogical + "DataRelationshipName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Logical records and then record relationships are each added in document order,
            // every one read through its element overload.
            foreach (var lrElement in element.Elements(this.NamespaceLogical + "LogicalRecord"))
            {
                item.LogicalRecords.Add(this.GetLogicalRecord(lrElement));
            }

            foreach (var relElement in element.Elements(this.NamespaceLogical + "RecordRelationship"))
            {
                item.RecordRelationships.Add(this.GetRecordRelationship(relElement));
            }

            item.IsPopulated = true;
        }
    }
}
