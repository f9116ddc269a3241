/*
 * Reads DataCollection elements into cached model objects, filling each identifier's object once,
 * and links the many schemes and items a data collection can point to. Populate first handles user
 * attributes, where two extension attributes carry JSON lists of URNs for instruments and
 * processing events. It then reads names, coverage, other materials, methodology and collection
 * events. Finally it walks all children to gather question, control construct, instrument,
 * processing event and processing instruction schemes, plus instruments. Each kind may appear as a
 * reference, which becomes a placeholder by identifier, or inline, which is read in full through
 * the element overload.
 */
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Returns the cached DataCollection for the triple, or creates an empty one marked
        /// unpopulated. The new object is cached first, so later references and the inline element
        /// share one object. A null triple gives null.
        /// </summary>
        protected DataCollection GetDataCollection(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            DataCollection cvg;
            if (this.ItemCache.TryGetItem(triple, out cvg))
            {
                return cvg;
            }

            cvg = new DataCollection();
            cvg.CompositeId = triple;
            cvg.IsPopulated = false;
            this.ItemCache[triple] = cvg;

            return cvg;
        }

        /// <summary>
        /// Populate runs only while the object is unpopulated. A second element with the same
        /// identifier therefore leaves the first reading in place.
        /// </summary>
        public DataCollection GetDataCollection(XElement element)
        {
            var id = GetVersionInfo(element);

            var item = GetDataCollection(id);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            this.Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// This method is virtual, so a derived deserializer can change how a data collection is
        /// read while GetDataCollection still handles caching and property events.
        /// </summary>
        internal virtual void Populate(XElement element, DataCollection item)
        {
            this.AddVersionInfo(element, item);

            foreach (var attr in this.GetItemUserAttributes(element, item))
            {
                // The attribute value is parsed as a JSON array of strings and converted with
                // FromUrns, and entries that map to null are dropped. Example: an array of two
                // URNs where FromUrns yields null for the second adds one instrument. Both
                // extension attributes are consumed here and not copied to UserAttributes.
                if (attr.Key.Value == "extension:InstrumentReferences")
                {
                    var urns = JsonConvert.DeserializeObject<List<string>>(attr.Value.Value);
                    foreach (var triple in urns.FromUrns().Where(id => id != null))
                    {
                        item.Instruments.Add(this.GetInstrument(triple));
                    }
                }
                else if (attr.Key.Value == "extension:ProcessingEventReferences")
                {
                    var urns = JsonConvert.DeserializeObject<List<string>>(attr.Value.Value);
                    foreach (var triple in urns.FromUrns().Where(id => id != null))
                    {
                        item.ProcessingEvents.Add(this.GetProcessingEvent(triple));
                    }
                }
                else
                {
                    item.UserAttributes.Add(attr);
                }
            }

            // DataCollectionModuleName
            this.PopulateInternationalString(element, this.NamespaceDataCollection + "DataCollectionModuleName", item.ItemName);

            // Label (1.7)
            this.PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);

            // Description
            this.PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Coverage
            this.PopulateCoverage(element.Element(this.NamespaceReusable + "Coverage"), item.Coverage);

            foreach (var otherMat in element.Elements(this.NamespaceReusable + "OtherMaterial"))
            {
                item.OtherMaterials.Add(this.GetOtherMaterial32(otherMat));
            }

            // When both an inline Methodology and a MethodologyReference are present, the
            // reference is assigned second, so its result is the one kept.
            var childElement = element.Element(this.NamespaceDataCollection + "Methodology");
            if (childElement != null)
            {
                item.Methodology = this.GetDataCollectionMethodology(childElement);
            }

            childElement = element.Element(this.NamespaceDataCollection + "MethodologyReference");
            if (childElement != null)
            {
                var childTriple = this.GetReference(childElement);
                item.Methodology = this.GetDataCollectionMethodology(childTriple);
            }

            // Collection events are handled only as inline elements; no reference form is read for
            // them here.
            foreach (var childElem in element.Elements(this.NamespaceDataCollection + "CollectionEvent"))
            {
                item.CollectionEvents.Add(this.GetCollectionEvent(childElem));
            }

            // Each child matches at most one branch, and unrecognised children are skipped.
            // Instruments can gather entries both from the extension attribute above and from
            // InstrumentReference and Instrument elements, and the attribute entries are added
            // first.
            foreach (var child in element.Elements())
            {
                // Reference names are matched in two namespaces. Question, control construct and
                // instrument scheme references are expected in the reusable namespace.
                // InstrumentReference and the processing scheme references are expected in the
                // data collection namespace. A reference under the other namespace matches no
                // branch.
                if (child.Name == this.NamespaceReusable + "QuestionSchemeReference")
                {
                    var childTriple = this.GetReference(child);
                    item.QuestionSchemes.Add(this.GetQuestionScheme(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "QuestionScheme")
                {
                    item.QuestionSchemes.Add(this.GetQuestionScheme(child));
                }
                else if (child.Name == this.NamespaceReusable + "ControlConstructSchemeReference")
                {
                    var childTriple = this.GetReference(child);
                    item.ControlConstructSchemes.Add(this.GetControlConstructScheme(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "ControlConstructScheme")
                {
                    item.ControlConstructSchemes.Add(this.GetControlConstructScheme(child));
                }
                else if (child.Name == this.NamespaceReusable + "InstrumentSchemeReference")
                {
                    var childTriple = this.GetReference(child);
                    item.InstrumentSchemes.Add(this.GetInstrumentScheme(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "InstrumentScheme")
                {
                    item.InstrumentSchemes.Add(this.GetInstrumentScheme(child));
                }
                else if (child.Name == this.NamespaceDataCollection + "InstrumentReference")
                {
                    var childTriple = this.GetReference(child);
                    item.Instruments.Add(this.GetInstrument(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "Instrument")
                {
                    item.Instruments.Add(this.GetInstrument(child));
                }
                else if (child.Name == this.NamespaceDataCollection + "ProcessingEventSchemeReference")
                {
                    var childTriple = this.GetReference(child);
                    item.ProcessingEventSchemes.Add(this.GetProcessingEventScheme(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "ProcessingEventScheme")
                {
                    item.ProcessingEventSchemes.Add(this.GetProcessingEventScheme(child));
                }
                else if (child.Name == this.NamespaceDataCollection + "ProcessingInstructionSchemeReference")
                {
                    var childTriple = this.GetReference(child);
                    item.ProcessingInstructionSchemes.Add(this.GetProcessingInstructionScheme(childTriple));
                }
                else if (child.Name == this.NamespaceDataCollection + "ProcessingInstructionScheme")
                {
                    item.ProcessingInstructionSchemes.Add(this.GetProcessingInstructionScheme(child));
                }
            }

            item.IsPopulated = true;
        }
    }
}
