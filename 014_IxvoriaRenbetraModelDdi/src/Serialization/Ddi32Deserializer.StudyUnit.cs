/*
 * Reads a StudyUnit using the same cache-then-populate pattern as the other versionable items.
 * GetStudyUnit by identifier hands out the cached or placeholder instance, and GetStudyUnit by
 * element fills it once. Populate first turns known extension user attributes into typed
 * properties, then delegates the shared study content to PopulateStudyBase.
 */
using System.Collections.Generic;
using System.Xml.Linq;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer
    {
        #region StudyUnit

        private StudyUnit GetStudyUnit(IdentifierTriple triple)
        {
            if (triple == null) return null;

            StudyUnit item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            item = new StudyUnit
            {
                CompositeId = triple,
                IsPopulated = false
            };
            ItemCache[triple] = item;
            return item;
        }

        public StudyUnit GetStudyUnit(XElement element)
        {
            // Check if we've already processed this item
            var triple = GetVersionInfo(element);
            var item = GetStudyUnit(triple);
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, StudyUnit item)
        {
            AddVersionInfo(element, item);

            // Handle our types that are saved within UserAttributes
            foreach (var att in GetItemUserAttributes(element, item))
            {
                if (att.Key.Value == "extension:PhysicalInstanceTypes")
                {
                    // The value holds a JSON dictionary keyed by identifier triples, which the
                    // custom converter reads. The result is merged into PhysicalInstanceTypes.
                    var dict = JsonConvert.DeserializeObject<Dictionary<IdentifierTriple, string>>(att.Value.Value, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                        Converters = { new IdentifierPlusStringDictionaryConverter() }
                    });
                    item.PhysicalInstanceTypes.Merge(dict);
                }
                else if (att.Key.Value == "extension:InformationClassificationType")
                {
                    item.InformationClassificationType = att.Value;
                }
                else if (att.Key.Value == "extension:LevelOfInformationClassification")
                {
                    item.LevelOfInformationClassification = att.Value;
                }
                else if (att.Key.Value == "extension:GeneralDataFormat")
                {
                    // Entries from this attribute are added before PopulateStudyBase appends the
                    // GeneralDataFormat elements, so they come first in the list.
                    item.GeneralDataFormat.Add(att.Value);
                }
                else if (att.Key.Value == "extension:TypeOfItem")
                {
                    item.TypeOfItem = att.Value;
                }
                else
                {
                    item.UserAttributes.Add(att);
                }
            }

            // Runs after the attributes are handled, so under DDI 3.3 PopulateStudyBase assigns
            // TypeOfItem again from the type element, replacing any value taken from the extension
            // attribute.
            PopulateStudyBase(item, element);

            // Marked populated last, after the shared study content has been read.
            item.IsPopulated = true;
        }
        #endregion
    }
}
