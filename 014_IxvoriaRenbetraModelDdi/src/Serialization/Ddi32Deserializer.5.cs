using System;

using System.Collections.Generic;

using System.Linq;




using System.Xml.Linq;



using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        internal void Populate(XElement element, PhysicalInstance item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            // Custom fields that encode a variable group link are moved into VariableGroups and
            // taken out of CustomFields. A field qualifies only when its target type is
            // VariableGroup, it has a related id, and its English title is exactly
            // "VariableGroup".
            for (var i = 0; i < item.CustomFields.Count; i++)
            {
                CustomField field = item.CustomFields[i];
                if (field.RelationshipTargetType == DdiItemType.VariableGroup
                    && field.RelatedItemIdValue != null
                    && field.Title.ContainsKey("en") && field.Title["en"] == "VariableGroup")
                {
                    VariableGroup variableGroup = GetVariableGroup(field.RelatedItemIdValue.CompositeId);
                    item.VariableGroups.Add(variableGroup);
                    // RemoveAt shifts the later fields down one place, so the index steps back to
                    // look at the field that now sits at position i. For example, after field 2 is
                    // removed, the old field 3 is examined as field 2.
                    item.CustomFields.RemoveAt(i);
                    i--;
                }
            }

            // The paths are keyed by the zero-based position of each DataFileIdentification
            // element, in document order. They are matched later through the index counter.
            Dictionary<int, string> paths = null;
            // This single-format value is only a fallback. It is used after the loop, and only
            // when no "extension:Formats" list added anything, so the order of the attributes does
            // not matter.
            string format = null;
            foreach (var ua in attributes)
            {
                if (ua.Key.Value == "ddi31:Paths")
                {
                    paths = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, string>>(ua.Value.Value);
                }
                else if (ua.Key.Value == "extension:Format")
                {
                    format = ua.Value.Value;
                }
                else if (ua.Key.Value == "extension:Formats")
                {
                    List<CodeValue> formats = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CodeValue>>(ua.Value.Value);

                    if (formats != null)
                    {
                        foreach (var codeValue in formats)
                        {
                            // Blank code values from the JSON list are dropped, so Formats never
                            // holds empty entries from this source.
                            if (!CodeValue.IsNullOrWhiteSpace(codeValue))
                            {
                                item.Formats.Add(codeValue);
                            }
                        }
                    }
                }
                else if (ua.Key.Value == "extension:Delimiter")
                {
                    item.Delimiter = ua.Value.Value;
                }
                else if (ua.Key.Value == "extension:InformationClassificationType")
                {
                    item.InformationClassificationType = ua.Value;
                }
                else if (ua.Key.Value == "extension:LevelOfInformationClassification")
                {
                    item.LevelOfInformationClassification = ua.Value;
                }
                else if (ua.Key.Value == "extension:SourceDatasets")
                {
                    List<SourceDatasetSerialization> sources = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SourceDatasetSerialization>>(ua.Value.Value);

                    foreach (var source in sources)
                    {
                        // A source whose dataset URN does not parse into a triple is skipped
                        // silently.
                        IdentifierTriple triple = ParseItemUrn(source.Dataset);
                        if (triple != null)
                        {
                            var s = new SourceDataset
                            {
                                Dataset = GetPhysicalInstance(triple)
                            };


                            if (source.Description != null)
                            {
                                foreach (var item2 in source.Description)
                                {
                                    // Later keys overwrite earlier ones for the same language.
                                    s.Description[item2.Key] = item2.Value;
                                }
                            }

                            item.SourceDatasets.Add(s);
                        }
                    }
                }
                else
                {
                    // Only attributes that do not match a known extension key are kept as user
                    // attributes. The recognised ones are turned into typed properties instead.
                    item.UserAttributes.Add(ua);
                }
            }

            // The plain format string is applied only when the JSON list supplied nothing. It
            // becomes one code value, for example "csv".
            if (item.Formats.Count == 0
                && !string.IsNullOrWhiteSpace(format))
            {
                item.Formats.Add(new CodeValue(format));
            }

            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);

            foreach (var fp in element.Elements(NamespacePhysicalInstance + "DataFingerprint"))
            {
                Fingerprint fingerprint = new Fingerprint();
                fingerprint.FingerprintValue =
                    (string)fp.Element(NamespacePhysicalInstance + "DigitalFingerprintValue");

                fingerprint.AlgorithmSpecification =
                    (string)fp.Element(NamespacePhysicalInstance + "AlgorithmSpecification");
                fingerprint.AlgorithmVersion =
                    (string)fp.Element(NamespacePhysicalInstance + "AlgorithmVersion");

                // Only the exact attribute value "data" marks the fingerprint as covering data. A
                // missing or different value falls back to DataFile.
                if ((string)fp.Attribute("type") == "data")
                {
                    fingerprint.ContentType = FingerprintContent.Data;
                }
                else
                {
                    fingerprint.ContentType = FingerprintContent.DataFile;
                }

                item.Fingerprints.Add(fingerprint);
            }

            PopulateCoverage(element.Element(NamespaceReusable + "Coverage"), item.Coverage);

            item.OtherMaterials.Merge(GetOtherMaterials32(element.Elements(NamespaceReusable + "OtherMaterial")));

            // Information classification references are read only for DDI 3.3 input. Other schema
            // versions ignore these elements.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                var references = GetReferences(element.Elements(NamespaceReusable + "InformationClassificationReference"));

                foreach (var reference in references)
                {
                    var classification = GetInformationClassification(reference);

                    item.InformationClassifications.Add(classification);
                }
            }

            foreach (var reference in GetReferences(element.Elements(NamespaceReusable + "DataRelationshipReference")))
            {
                var physicalStructure = GetDataRelationship(reference);

                if (physicalStructure != null)
                {
                    item.DataRelationships.Add(physicalStructure);
                }
            }

            foreach (var reference in GetReferences(element.Elements(NamespaceReusable + "VariableGroupReference")))
            {
                var variableGroup = GetVariableGroup(reference);

                // Some variable groups may already have been added from custom fields above. The
                // Contains check keeps the same cached group from being listed twice.
                if (variableGroup != null && !item.VariableGroups.Contains(variableGroup))
                {
                    item.VariableGroups.Add(variableGroup);
                }
            }

            foreach (var reference in GetReferences(element.Elements(NamespaceReusable + "RecordLayoutReference")))
            {
                var recordLayout = GetRecordLayout(reference);

                if (recordLayout != null)
                {
                    item.RecordLayouts.Add(recordLayout);
                }
            }

            // The index counts every DataFileIdentification element, including those without a
            // URI, so it stays aligned with the keys in the "ddi31:Paths" map.
            int index = 0;
            foreach (var fi in element.Elements(NamespacePhysicalInstance + "DataFileIdentification"))
            {
                DataFileIdentification file = new DataFileIdentification()
                {
                    IsMaster = (bool?)fi.Attribute("isMaster") ?? false
                };

                PopulateInternationalString(fi, NamespaceReusable + "Location", file.HumanReadableLocation);

                var df = fi.Element(NamespacePhysicalInstance + "DataFileURI");

                if (df != null)
                {
                    // A string that is not a valid URI leaves Uri unset. IsPublic is still read
                    // from the same element.
                    if (Uri.TryCreate((string)df, UriKind.RelativeOrAbsolute, out Uri uri))
                    {
                        file.Uri = uri;
                    }
                    file.IsPublic = (bool?)df.Attribute("isPublic") ?? false;
                }

                if (paths != null && paths.TryGetValue(index, out string path))
                {
                    file.Path = path;
                }

                item.FileIdentifications.Add(file);

                index++;
            }

            var dataFileVersion = element.Element(NamespacePhysicalInstance + "DataFileVersion");

            if (dataFileVersion != null)
            {
                item.DataFileVersionNumber = (string)dataFileVersion.Attribute("versionNumber");

                string date = (string)dataFileVersion.Attribute("versionDate");

                if (date != null)
                {
                    // An existing Date object is reused and only its string value is replaced.
                    if (item.DataFileVersionDate == null)
                    {
                        item.DataFileVersionDate = new Date();
                    }
                    item.DataFileVersionDate.StringValue = date;
                }

                item.DataFileVersionType = (string)dataFileVersion.Element(NamespacePhysicalInstance + "TypeOfVersionNumber");

                var rationaleElement = dataFileVersion.Element(NamespaceReusable + "VersionRationale");

                PopulateInternationalString(rationaleElement, NamespaceReusable + "RationaleDescription",
                    item.DataFileVersionRationale);
            }

            PopulateGrossFileStructure(element.Element(NamespacePhysicalInstance + "GrossFileStructure"), item.FileStructure);

            var statisticalSummaryElement = element.Element(NamespacePhysicalInstance + "StatisticalSummary");

            if (statisticalSummaryElement != null)
            {
                // Each child may be either a reference or an inline statistic.
                // AddReferenceOrInline picks whichever matches the element name.
                foreach (var statElement in statisticalSummaryElement.Elements())
                {
                    // Reference
                    AddReferenceOrInline<VariableStatistic>(item.Statistics, statElement,
                        NamespacePhysicalInstance + "VariableStatisticsReference",
                        id => GetVariableStatistics(id),
                        NamespacePhysicalInstance + "VariableStatistics",
                        x => GetVariableStatistics(x));
                }
            }

            item.ByteOrder = GetCodeValueType(element.Element(NamespacePhysicalInstance + "ByteOrder"));

            // The item is marked populated last. A later call to GetPhysicalInstance for the same
            // identifier then returns it without reading the element again.
            item.IsPopulated = true;
        }

        /// <summary>
        /// Returns the cached object for the identifier, or creates and caches an empty
        /// placeholder. References can therefore be resolved before, or without, the element that
        /// defines the item, and every reference shares one instance. A null triple gives null.
        /// </summary>
        private PhysicalStructure GetPhysicalStructure(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out PhysicalStructure item)) return item;

            item = new PhysicalStructure
            {
                CompositeId = triple,
                IsPopulated = false
            };

            // The placeholder is cached before it is populated, so a reference back to this item
            // while it is being filled returns the same object instead of recursing.
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an PhysicalStructure from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public PhysicalStructure GetPhysicalStructure(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetPhysicalStructure(versionInfo);


            // An item is filled only once. Later elements with the same identifier return the
            // cached item unchanged.
            if (item.IsPopulated)
            {
                return item;
            }

            // Property change events are held back while many fields are set, and resumed once the
            // item is complete.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, PhysicalStructure item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);


            // Name, label and description arrive as JSON in extension attributes. Each one is
            // removed after use, so it is not copied into UserAttributes as well. Only the first
            // match of each key is used.
            var itemName = attributes.Where(x => x.Key.Value == "extension:ItemName").FirstOrDefault();
            if (itemName != null)
            {
                item.ItemName.FromJson(itemName.Value.Value);
                attributes.Remove(itemName);
            }

            var label = attributes.Where(x => x.Key.Value == "extension:Label").FirstOrDefault();
            if (label != null)
            {
                item.Label.FromJson(label.Value.Value);
                attributes.Remove(label);
            }

            var desc = attributes.Where(x => x.Key.Value == "extension:Description").FirstOrDefault();
            if (desc != null)
            {
                item.Description.FromJson(desc.Value.Value);
                attributes.Remove(desc);
            }


            foreach (var ua in attributes)
            {
                item.UserAttributes.Add(ua);
            }

            item.Format = GetCodeValueType(element.Element(NamespacePhysicalDataProduct + "FileFormat"));

            item.DefaultDelimiter =
                (string)element.Element(NamespaceReusable + "DefaultDelimiter");

            // The value "other" means the real delimiter is carried in the otherValue attribute of
            // the same element.
            if (item.DefaultDelimiter == "other")
            {
                item.DefaultDelimiter =
                    (string)element.Element(NamespaceReusable + "DefaultDelimiter").Attribute("otherValue");
            }

            // An absent element leaves the value null rather than zero.
            item.DefaultDecimalPositions =
                (int?)element.Element(NamespaceReusable + "DefaultDecimalPositions");

            string separator =
                (string)element.Element(NamespaceReusable + "DefaultDecimalSeparator");
            if (!string.IsNullOrWhiteSpace(separator))
            {
                // Convert.ToChar needs a string of exactly one character. A longer value such as
                // ", " throws here.
                item.DefaultDecimalSeparator = Convert.ToChar(separator);
            }

            string groupSeparator =
                (string)element.Element(NamespaceReusable + "DefaultDigitGroupSeparator");
            if (!string.IsNullOrWhiteSpace(groupSeparator))
            {
                item.DefaultDigitGroupSeparator = Convert.ToChar(groupSeparator);
            }

            var recordElements = element.Elements(NamespacePhysicalDataProduct + "GrossRecordStructure");

            foreach (var g in recordElements)
            {
                GrossRecordStructure rs = new GrossRecordStructure();
                AddIdentifiableInfo(g, rs);

                foreach (var ua in GetItemUserAttributes(g, rs))
                {
                    rs.UserAttributes.Add(ua);
                }

                {
                    // A reference with an empty Guid counts as no reference. The record structure
                    // is still added without a logical record link.
                    var reference = GetReference(g.Element(NamespacePhysicalDataProduct + "LogicalRecordReference"));

                    if (reference != null && reference.Identifier != Guid.Empty)
                    {
                        rs.LogicalRecordReference = reference;
                    }

                    item.RecordStructures.Add(rs);
                }
            }

            item.IsPopulated = true;
        }

        protected PhysicalStructureScheme GetPhysicalStructureScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out PhysicalStructureScheme item)) return item;

            item = new PhysicalStructureScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an PhysicalStructureScheme from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public PhysicalStructureScheme GetPhysicalStructureScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetPhysicalStructureScheme(versionInfo);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Scheme name, label and description are read from elements here, not from JSON extension
        /// attributes.
        /// </summary>
        internal void Populate(XElement element, PhysicalStructureScheme item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            foreach (var ua in attributes)
            {
                item.UserAttributes.Add(ua);
            }


            PopulateInternationalString(element, NamespacePhysicalDataProduct + "PhysicalStructureSchemeName",
                    item.ItemName);

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            // Every child element is tested. Those that are not a structure reference or an inline
            // structure are ignored by AddReferenceOrInline.
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline<PhysicalStructure>(item.PhysicalStructures, child, NamespacePhysicalDataProduct + "PhysicalStructureReference",
                    id => GetPhysicalStructure(id),
                    NamespacePhysicalDataProduct + "PhysicalStructure", x => GetPhysicalStructure(x));
            }
            item.IsPopulated = true;
        }

        private ProcessingEvent GetProcessingEvent(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out ProcessingEvent item)) return item;

            item = new ProcessingEvent
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an ProcessingEvent from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public ProcessingEvent GetProcessingEvent(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetProcessingEvent(versionInfo);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ProcessingEvent item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            // As with physical structures, these JSON extension values are used once and then
            // removed from the user attribute list.
            var itemName = attributes.Where(x => x.Key.Value == "extension:ItemName").FirstOrDefault();
            if (itemName != null)
            {
                item.ItemName.FromJson(itemName.Value.Value);
                attributes.Remove(itemName);
            }

            var label = attributes.Where(x => x.Key.Value == "extension:Label").FirstOrDefault();
            if (label != null)
            {
                item.Label.FromJson(label.Value.Value);
                attributes.Remove(label);
            }

            var desc = attributes.Where(x => x.Key.Value == "extension:Description").FirstOrDefault();
            if (desc != null)
            {
                item.Description.FromJson(desc.Value.Value);
                attributes.Remove(desc);
            }

            var weighting = attributes.Where(x => x.Key.Value == "extension:Weighting").FirstOrDefault();
            if (weighting != null)
            {
                item.Weighting.FromJson(weighting.Value.Value);
                attributes.Remove(weighting);
            }

            foreach (var ua in attributes)
            {
                item.UserAttributes.Add(ua);
            }



            // In DDI 3.3 the name, label and description elements are read after the JSON
            // extension values, so the element content is applied on top of them.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {

                PopulateInternationalString(element, NamespaceDataCollection + "ProcessingEventName",
                    item.ItemName);

                PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
                PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            }
            var controlOperation = element.Element(NamespaceDataCollection + "ControlOperation");

            if (controlOperation != null)
            {
                // A new Operation is created only when the element is present. Otherwise
                // ControlOperation keeps whatever value it had before.
                item.ControlOperation = new Operation();

                PopulateStructuredString(controlOperation, NamespaceReusable + "Description",
                    item.ControlOperation.Description);


                var references = GetReferences(controlOperation.Elements(NamespaceReusable + "AgencyOrganizationReference"));

                foreach (var reference in references)
                {
                    var org = GetOrganization(reference);

                    // Unresolvable organization references are skipped.
                    if (org != null)
                    {
                        item.ControlOperation.Organizations.Add(org);
                    }
                }
            }


            var cleaningOperation = element.Element(NamespaceDataCollection + "CleaningOperation");

            if (cleaningOperation != null)
            {
                item.CleaningOperation = new Operation();

                PopulateStructuredString(cleaningOperation, NamespaceReusable + "Description",
                    item.CleaningOperation.Description);


                var references = GetReferences(cleaningOperation.Elements(NamespaceReusable + "AgencyOrganizationReference"));

                foreach (var reference in references)
                {
                    var org = GetOrganization(reference);

                    if (org != null)
                    {
                        item.CleaningOperation.Organizations.Add(org);
                    }
                }
            }


            var appraisalInformation = element.Element(NamespaceDataCollection + "DataAppraisalInformation");

            if (appraisalInformation != null)
            {
                var responseRate = appraisalInformation.Element(NamespaceDataCollection + "ResponseRate");
                if (responseRate != null)
                {
                    // The response rate description is read only from a ResponseRate child.
                    // Without that child, it stays unset.
                    PopulateStructuredString(responseRate, NamespaceReusable + "Description", item.ResponseRateDescription);
                }

                PopulateStructuredString(appraisalInformation, NamespaceDataCollection + "SamplingError",
                    item.SamplingError);
                PopulateStructuredString(appraisalInformation, NamespaceDataCollection + "OtherAppraisalProcess",
                    item.OtherAppraisalProcess);
            }

            item.IsPopulated = true;
        }

        protected ProcessingEventScheme GetProcessingEventScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out ProcessingEventScheme item)) return item;

            item = new ProcessingEventScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an ProcessingEventScheme from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public ProcessingEventScheme GetProcessingEventScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetProcessingEventScheme(versionInfo);

            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ProcessingEventScheme item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            foreach (var ua in attributes)
            {
                item.UserAttributes.Add(ua);
            }


            PopulateInternationalString(element, NamespaceDataCollection + "ProcessingEventSchemeName",
                    item.ItemName);

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            // Each child is checked against both the event pair and the group pair. An element
            // matches at most one of them by name.
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline<ProcessingEvent>(item.ProcessingEvents, child, NamespaceDataCollection + "ProcessingEventReference",
                    id => GetProcessingEvent(id),
                    NamespaceDataCollection + "ProcessingEvent", x => GetProcessingEvent(x));

                AddReferenceOrInline<ProcessingEventGroup>(item.ProcessingEventGroups, child, NamespaceDataCollection + "ProcessingEventGroupReference",
                    id => GetProcessingEventGroup(id),
                    NamespaceDataCollection + "ProcessingEventGroup", x => GetProcessingEventGroup(x));
            }
            item.IsPopulated = true;
        }

        private ProcessingEventGroup GetProcessingEventGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out ProcessingEventGroup item)) return item;

            item = new ProcessingEventGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an ProcessingEventGroup from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public ProcessingEventGroup GetProcessingEventGroup(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetProcessingEventGroup(versionInfo);


            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, ProcessingEventGroup item)
        {
            // The shared group fields, and any inline content handled by PopulateGroupBase, are
            // read before the references below.
            PopulateGroupBase(element, item, NamespaceDataCollection, "ProcessingEvent");



            // Groups hold only references, never inline events. Items and child groups resolve
            // through the cache, so a group that refers to itself or to an ancestor gets the same
            // object back instead of recursing.
            foreach (var child in element.Elements())
            {
                AddReference(item.Items, child, NamespaceDataCollection + "ProcessingEventReference",
                    id => GetProcessingEvent(id));
                AddReference(item.ChildGroups, child, NamespaceDataCollection + "ProcessingEventGroupReference",
                    id => GetProcessingEventGroup(id));
            }
            item.IsPopulated = true;
        }

        /// <summary>
        /// A placeholder is created and cached the same way as for the other item types, so it is
        /// shared by every reference to that identifier.
        /// </summary>
        private ProcessingInstructionGroup GetProcessingInstructionGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out ProcessingInstructionGroup item)) return item;

            item = new ProcessingInstructionGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Return an ProcessingInstructionGroup from the specified element.
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public ProcessingInstructionGroup GetProcessingInstructionGroup(XElement element)
        {
            var versionInfo = GetVersionInfo(element);

            var item = GetProcessingInstructionGroup(versionInfo);


            // A group that is already populated is returned without reading the element again.
            if (item.IsPopulated)
            {
                return item;
            }

            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();

            return item;
        }
    }
}
