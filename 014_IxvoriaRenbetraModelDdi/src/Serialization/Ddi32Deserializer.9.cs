using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Builds a logical record from its element; returns null when the element is null. Child
        /// references are resolved through the deserializer's lookup methods, so the returned
        /// record links to shared variable, scheme and cube objects rather than owning copies.
        /// </summary>
        private LogicalRecord GetLogicalRecord(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            LogicalRecord result = new LogicalRecord();

            // Read version information
            IdentifierTriple triple = GetVersionInfo(element);
            // Identifier and agency are copied onto the record here; the triple read above is not
            // used further in this method.
            AddIdentifiableInfo(element, result);

            // Extension pairs such as custom fields, images and successor links are consumed
            // inside GetItemUserAttributes and applied to the record directly; only the remaining
            // pairs come back to be stored as user attributes.
            var i = GetItemUserAttributes(element, result);
            foreach (var j in i)
            {
                result.UserAttributes.Add(j);
            }

            // A missing or empty hasLocator attribute is treated as false rather than null, so the
            // flag is always set.
            result.HasLocator = (bool?)element.Attribute("hasLocator") ?? false;

            PopulateInternationalString(element, NamespaceLogical + "LogicalRecordName", result.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", result.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", result.Description);

            XElement valueElement = element.Element(NamespaceLogical + "VariableValueReference");
            if (valueElement != null)
            {
                // A locator value object is created whenever the reference element exists, even if
                // it carries no variable or related value, so an empty element still yields a
                // non-null LocatorVariableValue.
                result.LocatorVariableValue = new VariableValue();
                XElement varElement = valueElement.Element(NamespaceReusable + "VariableReference");
                if (varElement != null)
                {
                    result.LocatorVariableValue.Variable = GetVariable(varElement);
                }
                var valueElements = valueElement.Elements(NamespaceLogical + "RelatedValue");
                // Each RelatedValue overwrites the previous one, so only the last related value
                // and its comparison type survive. A RelatedValue without a type attribute keeps
                // the comparison type from an earlier one.
                foreach (var rvElement in valueElements)
                {
                    result.LocatorVariableValue.Value = (string)(rvElement);
                    var type = (string?)rvElement.Attribute("type");
                    if (type != null)
                    {
                        result.LocatorVariableValue.EqualityType = type.ToEnum<ComparisonType>();
                    }
                }
            }

            XElement? containerElement;

            // Read case identification variables
            var caseIdentifications = element.Elements(NamespaceLogical + "CaseIdentification").Elements(NamespaceLogical + "FixedIdentifier").Elements(NamespaceReusable + "VariableReference");
            // Every reference is added, including one that resolves to null, so CaseIdentifiers
            // can hold null entries.
            foreach (var uId in caseIdentifications)
            {
                IdentifierTriple varTriple = GetReference(uId);
                Variable var = GetVariable(varTriple);
                result.CaseIdentifiers.Add(var);
            }

            // Read VariableSchemesInRecord.
            containerElement = element.Element(NamespaceLogical + "VariablesInRecord");
            if (containerElement != null)
            {
                var elements = containerElement.Elements();
                // Children are walked in document order and dispatched by name, which keeps scheme
                // and variable references in the order they appear; unrecognised children are
                // ignored.
                foreach (var uId in elements)
                {
                    if (uId.Name == NamespaceReusable + "VariableSchemeReference")
                    {
                        IdentifierTriple varSchTriple = GetReference(uId);
                        if (varSchTriple != null)
                        {
                            result.VariableSchemesInRecord.Add(GetVariableScheme(varSchTriple));
                        }
                    }
                    else if (uId.Name == NamespaceLogical + "VariableUsedReference")
                    {
                        IdentifierTriple varTriple = GetReference(uId);
                        if (varTriple != null)
                        {
                            result.VariablesInRecord.Add(GetVariable(varTriple));
                        }
                    }
                }
            }

            // Read NCubesInRecord.
            containerElement = element.Element(NamespaceLogical + "NCubesInRecord");
            if (containerElement != null)
            {
                var elements = containerElement.Elements();
                // Only one cube is kept: if several NCubeReference children exist, the last
                // resolvable one wins.
                foreach (var uId in elements)
                {
                    if (uId.Name == NamespaceReusable + "NCubeReference")
                    {
                        IdentifierTriple varTriple = GetReference(uId);
                        if (varTriple != null)
                        {
                            result.NCubeInRecord = GetNCube(varTriple);
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Fills the three coverage parts in place on an existing item. A null element or item
        /// leaves the item untouched; each part is populated only when its element is present, so
        /// absent parts keep whatever they already held.
        /// </summary>
        internal void PopulateCoverage(XElement element, Coverage item)
        {
            if (element == null)
            {
                return;
            }
            if (item == null)
            {
                return;
            }

            XElement valueElement;

            valueElement = element.Element(NamespaceReusable + "TopicalCoverage");
            if (valueElement != null)
            {
                AddIdentifiableInfo(valueElement, item.TopicalCoverage);

                var i = GetItemUserAttributes(valueElement, item.TopicalCoverage);
                foreach (var j in i)
                {
                    item.TopicalCoverage.UserAttributes.Add(j);
                }

                // Merge adds into the existing collections rather than replacing them, so calling
                // this twice on the same item accumulates subjects and keywords.
                item.TopicalCoverage.Subjects.Merge(GetCodeValueTypes(valueElement.Elements(NamespaceReusable + "Subject")));
                item.TopicalCoverage.Keywords.Merge(GetCodeValueTypes(valueElement.Elements(NamespaceReusable + "Keyword")));
            }

            valueElement = element.Element(NamespaceReusable + "SpatialCoverage");
            if (valueElement != null)
            {
                AddIdentifiableInfo(valueElement, item.SpatialCoverage);

                var i = GetItemUserAttributes(valueElement, item.SpatialCoverage);
                foreach (var j in i)
                {
                    item.SpatialCoverage.UserAttributes.Add(j);
                }

                var bbElement = valueElement.Element(NamespaceReusable + "BoundingBox");
                if (bbElement != null)
                {
                    // A missing or unparsable coordinate becomes NaN instead of zero, so an absent
                    // bound cannot be mistaken for the equator or prime meridian.
                    item.SpatialCoverage.BoundingBox = new GeographicBoundingBox()
                    {
                        WestLongitude = GetDoubleSafe(bbElement.Element(NamespaceReusable + "WestLongitude")).GetValueOrDefault(Double.NaN),
                        EastLongitude = GetDoubleSafe(bbElement.Element(NamespaceReusable + "EastLongitude")).GetValueOrDefault(Double.NaN),
                        SouthLatitude = GetDoubleSafe(bbElement.Element(NamespaceReusable + "SouthLatitude")).GetValueOrDefault(Double.NaN),
                        NorthLatitude = GetDoubleSafe(bbElement.Element(NamespaceReusable + "NorthLatitude")).GetValueOrDefault(Double.NaN)
                    };
                }

                PopulateStructuredString(valueElement, NamespaceReusable + "Description", item.SpatialCoverage.Description);

                foreach (XElement e in valueElement.Elements(NamespaceReusable + "GeographicLocationReference"))
                {
                    IdentifierTriple id = GetReference(e);
                    if (id != null)
                    {
                        item.SpatialCoverage.GeographicLocations.Add(GetGeographicLocation(id));
                    }
                }

                // The two schema versions name the country and level elements differently; any
                // other SchemaVersion reads neither country codes nor levels.
                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    foreach (XElement e in valueElement.Elements(NamespaceReusable + "Country"))
                    {
                        // In this version the country is plain text and is stored as the code
                        // value directly.
                        var val = e.Value;
                        item.SpatialCoverage.CountryCodes.Add(new CountryCode()
                        {
                            Value = val,
                        });
                    }

                    item.SpatialCoverage.HighestLevel = (string?)(valueElement.ElementOrDefault(NamespaceReusable + "TopLevelReference")?.ElementOrDefault(NamespaceReusable + "LevelName"));
                    item.SpatialCoverage.LowestLevel = (string?)(valueElement.ElementOrDefault(NamespaceReusable + "LowestLevelReference")?.ElementOrDefault(NamespaceReusable + "LevelName"));
                }
                else if (this.SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    foreach (XElement cElement in valueElement.Elements(NamespaceReusable + "CountryCode"))
                    {
                        CodeValue cCode = GetCodeValueType(cElement);
                        item.SpatialCoverage.CountryCodes.Add(new CountryCode()
                        {
                            Value = cCode,
                        });
                    }

                    XElement? highLevelReferenceElement = valueElement.ElementOrDefault(NamespaceReusable + "HighestLevelReference");
                    XElement? lowLevelReferenceElement = valueElement.ElementOrDefault(NamespaceReusable + "LowestLevelReference");
                    if (highLevelReferenceElement != null)
                    {
                        MultilingualString hName = new MultilingualString();
                        this.PopulateInternationalString(highLevelReferenceElement, NamespaceReusable + "GeographicLevelName", hName);
                        // A level name that is empty or whitespace is ignored, so the older
                        // TopLevelReference/LevelName form can still supply the value below.
                        if (!String.IsNullOrWhiteSpace(hName.Best))
                        {
                            item.SpatialCoverage.HighestLevel = hName.Best;
                        }
                    }
                    // Fallback to the older element layout runs only when nothing has been set
                    // yet, which includes a HighestLevel already on the item before this call.
                    if (item.SpatialCoverage.HighestLevel == null)
                    {
                        item.SpatialCoverage.HighestLevel = (string?)(valueElement.ElementOrDefault(NamespaceReusable + "TopLevelReference")?.ElementOrDefault(NamespaceReusable + "LevelName"));
                    }
                    if (lowLevelReferenceElement != null)
                    {
                        MultilingualString lName = new MultilingualString();
                        this.PopulateInternationalString(lowLevelReferenceElement, NamespaceReusable + "GeographicLevelName", lName);
                        if (!String.IsNullOrWhiteSpace(lName.Best))
                        {
                            item.SpatialCoverage.LowestLevel = lName.Best;
                        }
                    }
                    // Same fallback as for the highest level; an existing LowestLevel on the item
                    // is kept.
                    if (item.SpatialCoverage.LowestLevel == null)
                    {
                        item.SpatialCoverage.LowestLevel = (string?)(valueElement.ElementOrDefault(NamespaceReusable + "LowestLevelReference")?.ElementOrDefault(NamespaceReusable + "LevelName"));
                    }
                }
            }

            valueElement = element.Element(NamespaceReusable + "TemporalCoverage");
            if (valueElement != null)
            {
                AddIdentifiableInfo(valueElement, item.TemporalCoverage);
                var i = GetItemUserAttributes(valueElement, item.TemporalCoverage);
                foreach (var j in i)
                {
                    item.TemporalCoverage.UserAttributes.Add(j);
                }
                foreach (var dElement in valueElement.Elements(NamespaceReusable + "ReferenceDate"))
                {
                    item.TemporalCoverage.Dates.Add(GetDateType(dElement));
                }
            }
        }
        /// <summary>
        /// A simple date takes precedence: when SimpleDate is present the range elements are not
        /// read at all. With neither SimpleDate nor StartDate the item is left unchanged, and an
        /// EndDate without a StartDate is ignored.
        /// </summary>
        internal void PopulateDateSpecification(XElement element, DateSpecification item)
        {
            if (element == null)
            {
                return;
            }

            var dateValue = (string?)element.Element(NamespaceReusable + "SimpleDate");
            if (dateValue != null)
            {
                Date d = new Date();
                d.StringValue = dateValue;
                item.Date = d;
                return;
            }

            dateValue = (string?)element.Element(NamespaceReusable + "StartDate");
            if (dateValue != null)
            {
                // IsRange is set only on the StartDate path; a lone EndDate never marks the item
                // as a range. DateRange is assumed to be non-null on the item.
                item.IsRange = true;

                item.DateRange.StartDate = new Date();
                item.DateRange.StartDate.StringValue = dateValue;

                dateValue = (string?)element.Element(NamespaceReusable + "EndDate");
                if (dateValue != null)
                {
                    item.DateRange.EndDate = new Date();
                    item.DateRange.EndDate.StringValue = dateValue;

                }

                return;
            }

        }

        /// <summary>
        /// Reads the date part first, then the intended frequency; returns null for a null element.
        /// </summary>
        private DataCollectionFrequency GetDataCollectionFrequency(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var item = new DataCollectionFrequency();
            PopulateDateSpecification(element, item);
            item.IntendedFrequency = GetCodeValueType(element.Element(NamespaceDataCollection + "IntendedFrequency"));
            return item;
        }

        private DateSpecification GetDateType(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var item = new DateSpecification();
            PopulateDateSpecification(element, item);

            return item;

        }

        internal void PopulateCommandCodeType(XElement element, Condition result)
        {
            if (element == null)
            {
                return;
            }
            // Commands are added in document order after the description. Result is not checked
            // for null, only the element.
            var commandElements = element.Elements(NamespaceReusable + "Command");

            PopulateStructuredString(element, NamespaceReusable + "Description", result.Description);

            foreach (var commandElement in commandElements)
            {
                result.SourceCodeExpressions.Add(GetCommandType(commandElement));
            }
        }

        internal void PopulateCommandCodeCommands(XElement element, SourceCodeCollection result)
        {
            if (element == null)
            {
                return;
            }
            foreach (var commandElement in element.Elements(NamespaceReusable + "Command"))
            {
                result.Add(GetCommandType(commandElement));
            }
        }
        private SourceCode GetCommandType(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var result = new SourceCode()
            {
                Language = (string?)element.Element(NamespaceReusable + "ProgramLanguage"),
                Code = (string?)element.Element(NamespaceReusable + "CommandContent")
            };

            result.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            result.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            result.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            return result;
        }

        /// <summary>
        /// Lazily yields one material per element; a null sequence yields nothing rather than
        /// throwing.
        /// </summary>
        private IEnumerable<OtherMaterial> GetOtherMaterials32(IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    yield return GetOtherMaterial32(element);
                }
            }
        }

        public virtual OtherMaterial GetOtherMaterial32(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var item = new OtherMaterial();

            AddIdentifiableInfo(element, item);
            // Marks the material as read inline from its parent element rather than as a
            // standalone item.
            item.PopulatedEmbededFromParent = true;

            item.MaterialType = GetCodeValueType(element.Element(NamespaceReusable + "TypeOfMaterial"));
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);
            var uriRef = (string?)element.Element(NamespaceReusable + "ExternalURLReference");
            if (uriRef != null)
            {
                Uri uri = null;
                // Relative URIs are accepted as well as absolute ones; a string that fails to
                // parse leaves the reference null without an error.
                if (Uri.TryCreate(uriRef, UriKind.RelativeOrAbsolute, out uri))
                {
                    item.UrlReference = uri;
                }
            }
            var urnRef = (string?)element.Element(NamespaceReusable + "ExternalURNReference");
            if (urnRef != null)
            {
                Uri uri = null;
                if (Uri.TryCreate(urnRef, UriKind.RelativeOrAbsolute, out uri))
                {
                    item.UrnReference = uri;
                }
            }
            item.MimeType = (string?)element.Element(NamespaceReusable + "MIMEType");

            return item;
        }
        /// <summary>
        /// Fills an existing Dublin Core object from a citation element; a null element is a no-op,
        /// so callers may pass a missing Citation directly.
        /// </summary>
        internal void PopulateCitationType(XElement element, DublinCore item)
        {
            if (element == null)
            {
                return;
            }

            this.PopulateInternationalString(element, NamespaceReusable + "Title", item.Title);
            this.PopulateInternationalString(element, NamespaceReusable + "SubTitle", item.SubTitle);
            this.PopulateInternationalString(element, NamespaceReusable + "AlternateTitle", item.AlternateTitle);

            foreach (XElement e in element.Elements(NamespaceReusable + "Creator"))
            {
                Contributor c = new Contributor();
                item.Creators.Add(c);
                this.PopulateInternationalString(e, NamespaceReusable + "CreatorName", c.Name);
                // The affiliation is read from the name element's attribute, not from the creator
                // element itself.
                c.Affiliation = e.Element(NamespaceReusable + "CreatorName")?.Attribute("affiliation")?.Value;

                // A reference whose TypeOfObject is not a known type throws from GetTypedReference
                // rather than being skipped; a known type other than organization or individual
                // leaves AgentReference unset.
                TypedIdTriple creatorId = GetTypedReference(e.Element(NamespaceReusable + "CreatorReference"));
                if (creatorId?.ItemType == DdiItemType.Organization)
                {
                    c.AgentReference = GetOrganization(creatorId.CompositeId);
                }
                else if (creatorId?.ItemType == DdiItemType.Individual)
                {
                    c.AgentReference = GetIndividual(creatorId.CompositeId);
                }
            }

            foreach (XElement e in element.Elements(NamespaceReusable + "Publisher"))
            {
                ContributorWithRoles c = new ContributorWithRoles();
                item.Publishers.Add(c);
                this.PopulateInternationalString(e, NamespaceReusable + "PublisherName", c.Name);
                c.Affiliation = e.Element(NamespaceReusable + "PublisherName")?.Attribute("affiliation")?.Value;
                c.Roles.Merge(this.GetCodeValueTypes(e.Elements(NamespaceReusable + "PublisherRole")));

                TypedIdTriple creatorId = GetTypedReference(e.Element(NamespaceReusable + "PublisherReference"));
                if (creatorId?.ItemType == DdiItemType.Organization)
                {
                    c.AgentReference = GetOrganization(creatorId.CompositeId);
                }
                else if (creatorId?.ItemType == DdiItemType.Individual)
                {
                    c.AgentReference = GetIndividual(creatorId.CompositeId);
                }

            }
            foreach (XElement e in element.Elements(NamespaceReusable + "Contributor"))
            {
                ContributorWithRoles c = new ContributorWithRoles();
                item.Contributors.Add(c);
                this.PopulateInternationalString(e, NamespaceReusable + "ContributorName", c.Name);
                c.Affiliation = e.Element(NamespaceReusable + "ContributorName")?.Attribute("affiliation")?.Value;
                c.Roles.Merge(this.GetCodeValueTypes(e.Elements(NamespaceReusable + "ContributorRole")));

                TypedIdTriple creatorId = GetTypedReference(e.Element(NamespaceReusable + "ContributorReference"));
                if (creatorId?.ItemType == DdiItemType.Organization)
                {
                    c.AgentReference = GetOrganization(creatorId.CompositeId);
                }
                else if (creatorId?.ItemType == DdiItemType.Individual)
                {
                    c.AgentReference = GetIndividual(creatorId.CompositeId);
                }

            }

            // Only the first SimpleDate is used. The text is parsed with the invariant culture and
            // treated as UTC when it carries no offset, so "2020-03-01" becomes midnight UTC;
            // unparsable text leaves Date unchanged.
            var dateString = (string?)(element.Elements(NamespaceReusable + "PublicationDate").Elements(NamespaceReusable + "SimpleDate").FirstOrDefault());
            DateTime date;
            if (!String.IsNullOrWhiteSpace(dateString) && DateTime.TryParse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out date))
            {
                item.Date = date;
            }

            foreach (XElement e in element.Elements(NamespaceReusable + "Language"))
            {
                item.Languages.Add(GetCodeValueType(e));
            }
            foreach (var iD in element.Elements(NamespaceReusable + "InternationalIdentifier"))
            {
                var ii = new InternationalIdentifier();
                ii.Identifier = (string?)iD.Element(NamespaceReusable + "IdentifierContent");
                ii.ManagingAgency = this.GetCodeValueType(iD.Element(NamespaceReusable + "ManagingAgency"));

                item.Identifiers.Add(ii);
            }

            this.PopulateInternationalString(element, NamespaceReusable + "Copyright", item.Rights);

            this.PopulateDublinCoreField(element, NamespacePurlDcTerms + "accessRights", item.AccessRights);
            // The license field is read only for the newer schema version.
            if (this.SchemaVersion == DdiSchemaVersion.DDI33)
            {
                this.PopulateDublinCoreField(element, NamespacePurlDcTerms + "license", item.License);
            }
            this.PopulateDublinCoreField(element, NamespacePurlDc + "coverage", item.Coverage);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "description", item.Description);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "type", item.Type);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "format", item.Format);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "relation", item.Relation);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "source", item.Source);
            this.PopulateDublinCoreField(element, NamespacePurlDc + "subject", item.Subject);
        }
        /// <summary>
        /// Each element is stored under its xml:lang; an element without one falls back to the
        /// current culture and then to "en". Two elements with the same language overwrite each
        /// other, so the later one wins.
        /// </summary>
        internal void PopulateDublinCoreField(XElement parent, XName name, MultilingualString item)
        {
            foreach (var e in parent.Elements(name))
            {
                string? cultureCode = (string?)(e.Attribute(XNamespace.Xml + "lang"));
                if (cultureCode == null)
                {
                    if (!String.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        cultureCode = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        cultureCode = "en";
                    }
                }

                // The code is normalized before being used as a key, so differently written codes
                // for one culture share an entry; a null result skips the value.
                cultureCode = NormalizeCultureCode(cultureCode);
                string? val = (string?)e;
                if (cultureCode != null && val != null)
                {
                    item[cultureCode] = val;
                }
            }
        }
        /// <summary>
        /// Splits user attribute pairs into extension settings, which are applied to the item and
        /// removed, and ordinary attributes, which are returned. Pairs with a blank key are dropped
        /// first.
        /// </summary>
        protected List<UserAttribute> GetItemUserAttributes(XElement element, IHasCustomFields item)
        {
            var uaElements = element.Elements(NamespaceReusable + "UserAttributePair");
            var uaPairs = uaElements.Select(x => GetUserAttribute(x)).Where(kv => !CodeValue.IsNullOrWhiteSpace(kv.Key));

            var result = uaPairs.ToList();

            for (int i = 0; i < result.Count; i++)
            {
                // Every custom-field pair is removed from the result even when its JSON fails to
                // parse, so malformed custom fields are silently lost.
                if (result[i].Key.Value == "extension:CustomField")
                {
                    var field = GetCustomField((string?)result[i].Value.Value);
                    if (field != null)
                    {
                        item.CustomFields.Add(field);
                    }
                    result.RemoveAt(i);
                    // The index is stepped back after each removal so the element shifted into
                    // position i is not skipped.
                    i--;
                }
                else
                {
                    // Image and successor extensions apply only to versionable items; on other
                    // items those pairs stay in the returned list as ordinary attributes.
                    var itemAsVersionable = item as IVersionable;
                    if (itemAsVersionable != null)
                    {
                        if (result[i].Key.Value == "extension:ThumbnailImage")
                        {
                            Uri uri;
                            // Only absolute URIs are accepted for images; an invalid value is
                            // removed without setting anything.
                            if (Uri.TryCreate((string?)result[i].Value.Value, UriKind.Absolute, out uri))
                            {
                                itemAsVersionable.ThumbnailImageUri = uri;
                            }
                            result.RemoveAt(i);
                            i--;
                        }
                        else if (result[i].Key.Value == "extension:BannerImage")
                        {
                            Uri uri;
                            if (Uri.TryCreate((string?)result[i].Value.Value, UriKind.Absolute, out uri))
                            {
                                itemAsVersionable.BannerImageUri = uri;
                            }
                            result.RemoveAt(i);
                            i--;
                        }
                        else if (result[i].Key.Value == "extension:SucceededBy")
                        {
                            IdentifierTriple sbid = ParseItemUrn((string?)(result[i].Value.Value));
                            if (sbid != null)
                            {
                                // A plain successor URN carries no type, so the item's own type is
                                // assumed for the successor.
                                itemAsVersionable.SucceededBy = new TypedIdTriple(sbid, itemAsVersionable.ItemType);
                            }
                            result.RemoveAt(i);
                            i--;
                        }
                        else if (result[i].Key.Value == "extension:TypedSucceededBy")
                        {
                            TypedIdTriple sbTriple = default(TypedIdTriple);
                            // When a typed and an untyped successor are both present, the one
                            // appearing later in the list wins.
                            if (TypedIdTriple.TryParse((string?)(result[i].Value.Value), ref sbTriple))
                            {
                                itemAsVersionable.SucceededBy = sbTriple;
                            }
                            result.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Any exception during deserialization yields null instead of propagating, so one bad
        /// custom field does not stop the whole item. Null JSON values are skipped and dates are
        /// read as UTC.
        /// </summary>
        internal CustomField GetCustomField(string jsonField)
        {
            try
            {
                return JsonConvert.DeserializeObject<CustomField>(jsonField, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                    Converters = { new Utility.IdentifierConverter() }
                });
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected IdentifierTriple GetVersionInfo(XElement element)
        {
            var itemId = GetItemId(element, null);
            var versionId = GetItemVersion(element);
            var agencyId = GetItemAgency(element);

            // Without an agency the inline parts are discarded and the identity comes solely from
            // the URN element; if that is absent too, the result depends on how ParseItemUrn
            // treats null.
            if (agencyId == null)
            {
                return ParseItemUrn((string?)element.Element(NamespaceReusable + "URN"));
            }

            return new IdentifierTriple(itemId, versionId, agencyId);
        }
        /// <summary>
        /// Lazily yields one reference per element, including nulls for unresolvable ones; a null
        /// sequence yields nothing.
        /// </summary>
        internal IEnumerable<IdentifierTriple> GetReferences(IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    yield return GetReference(element);
                }
            }
        }
        /// <summary>
        /// Same resolution as GetVersionInfo, but tolerant of a null element.
        /// </summary>
        internal IdentifierTriple GetReference(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var itemId = GetItemId(element, null);
            var versionId = GetItemVersion(element);
            var agencyId = GetItemAgency(element);

            if (agencyId == null)
            {
                return ParseItemUrn((string?)element.Element(NamespaceReusable + "URN"));
            }

            return new IdentifierTriple(itemId, versionId, agencyId);
        }
        internal TypedIdTriple GetTypedReference(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var reference = GetReference(element);
            var typeOfObject = (string?)element.Element(NamespaceReusable + "TypeOfObject");
            Guid guid;
            if (DdiItemType.TryGetDdiNameOfType(typeOfObject, out guid))
            {
                return new TypedIdTriple(reference, guid);
            }

            // An unknown or missing TypeOfObject is an error rather than an untyped reference, so
            // callers iterating typed references stop at the first bad one.
            throw new InvalidOperationException("Invalid DDI TypeOfObject: " + typeOfObject);
        }
        internal IEnumerable<TypedIdTriple> GetTypedReferences(IEnumerable<XElement> elements)
        {
            if (elements != null)
            {
                foreach (var element in elements)
                {
                    yield return GetTypedReference(element);
                }
            }
        }
        /// <summary>
        /// User ids are appended, not replaced, so repeated calls on the same item accumulate them.
        /// </summary>
        private void AddIdentifiableInfo(XElement element, IIdentifiable item)
        {
            item.Identifier = GetItemId(element, item);
            item.AgencyId = GetItemAgency(element);
            foreach (var id in GetUserIds(element))
            {
                item.UserIds.Add(id);
            }
        }
    }
}
