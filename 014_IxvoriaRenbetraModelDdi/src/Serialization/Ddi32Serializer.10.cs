using Ixvoria.Renbetra.Model.Criteria;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Xml.Linq;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Dynamic;
using System.Linq.Expressions;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Serializer : Ddi32Base
    {
        #region Representations

        /// <summary>
        /// Contains only the base distribution content, with no extra fields.
        /// </summary>
        private XElement GetDistributionRepresentationType(DistributionDomain item)
        {
            // This is not actually extendable, nor should it be. But exists for
            // completeness.
            var dist = new XElement(NamespaceReusable + "DistributionRepresentation");

            AddBaseDistributionRepresentation(dist, item);

            return dist;
        }

        /// <summary>
        /// Domain elements live in the data collection namespace and add Label, Description and
        /// OutParameter. The matching representation elements live in the reusable namespace and
        /// carry only the shared content.
        /// </summary>
        private XElement GetNominalDomainType(NominalDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "NominalDomain");

            AddBaseNominalRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));
            // The out parameter takes its version from the parent item.
            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseNominalRepresentation(XElement element, NominalDomain item)
        {
            AddBaseRepresentation(element, item);
        }

        private XElement GetNominalRepresentationType(NominalDomain item)
        {
            var element = new XElement(NamespaceReusable + "NominalRepresentation");
            AddBaseNominalRepresentation(element, item);
            return element;
        }

        private XElement GetScaleDomainType(ScaleDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "ScaleDomain");

            AddBaseScaleRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseScaleRepresentation(XElement element, ScaleDomain item)
        {
            AddBaseRepresentation(element, item);

            // ScaleDimension is always written, even with no bounds, anchors or increments.
            // NumberRange is likewise always present inside it, possibly empty.
            element.Add(new XElement(NamespaceReusable + "ScaleDimension",
                new XElement(NamespaceReusable + "NumberRange",
                    item.Low.HasValue ? new XElement(NamespaceReusable + "Low", item.Low.Value) : null,
                    item.High.HasValue ? new XElement(NamespaceReusable + "High", item.High.Value) : null
                    ),
                item.Anchors.Select(x =>
                    new XElement(NamespaceReusable + "Anchor",
                        x.Value.HasValue ? new XAttribute("value", x.Value.Value) : null,
                        GetReferenceType(NamespaceReusable + "CategoryReference", x.Category)
                        )
                    ),
                item.MarkedIncrement.HasValue ? new XElement(NamespaceReusable + "MarkedIncrement",
                    new XAttribute("increment", item.MarkedIncrement.Value)) : null,
                item.ValueIncrement.HasValue ? new XElement(NamespaceReusable + "ValueIncrement",
                    new XAttribute("increment", item.ValueIncrement)) : null
                    ));

            element.Add(GetCodeValueType(NamespaceReusable + "DisplayLayout", item.DisplayLayout));
        }

        private XElement GetScaleRepresentationType(ScaleDomain item)
        {
            var element = new XElement(NamespaceReusable + "ScaleRepresentation");
            AddBaseScaleRepresentation(element, item);
            return element;
        }

        private XElement GetRankingDomainType(RankingDomain item, IVersionable parent)
        {
            var element = new XElement(NamespaceDataCollection + "RankingDomain");

            AddBaseRankingRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter, parent));

            return element;
        }

        private void AddBaseRankingRepresentation(XElement element, RankingDomain item)
        {
            AddBaseRepresentation(element, item);

            // Both bounds are always marked included. A range with Minimum 1 and Maximum 5
            // therefore admits both 1 and 5.
            element.Add(new XElement(NamespaceReusable + "RankingRange",
                item.MaximumUseOfSingleValue.HasValue ? new XAttribute("maximumRepetitionOfSingleValue", item.MaximumUseOfSingleValue.Value) : null,
                string.IsNullOrEmpty(item.RangeUnit) ? null : new XElement(NamespaceReusable + "RangeUnit", item.RangeUnit),
                item.Minimum.HasValue ? new XElement(NamespaceReusable + "MinimumValue",
                    new XAttribute("included", true),
                    item.Minimum.Value) : null,
                item.Maximum.HasValue ? new XElement(NamespaceReusable + "MaximumValue",
                    new XAttribute("included", true),
                    item.Maximum.Value) : null
                    ));
        }

        private XElement GetRankingRepresentationType(RankingDomain item)
        {
            var element = new XElement(NamespaceReusable + "RankingRepresentation");
            AddBaseRankingRepresentation(element, item);
            return element;
        }

        /// <summary>
        /// Attributes are added before the NumberRange and type code elements. Add with null is
        /// ignored, so unset values simply produce nothing.
        /// </summary>
        private void AddBaseNumericRepresentation(XElement element, NumericDomain item)
        {
            AddBaseRepresentation(element, item);
            element.Add(item.Scale.HasValue ? new XAttribute("scale", item.Scale.Value) : null);
            element.Add(item.DecimalPositions.HasValue ? new XAttribute("decimalPositions", item.DecimalPositions.Value) : null);
            // The interval is converted to a whole number, so a fractional interval is rounded:
            // 2.5 becomes 2 and 3.5 becomes 4 under banker's rounding.
            element.Add(item.Interval.HasValue ? new XAttribute("interval", Convert.ToInt64(item.Interval.Value)) : null);
            // NumberRange is written only if at least one bound exists. Each bound carries its own
            // inclusive flag.
            if (item.Low.HasValue || item.High.HasValue)
            {
                element.Add(new XElement(NamespaceReusable + "NumberRange",
                    item.Low.HasValue ? new XElement(NamespaceReusable + "Low", new XAttribute("isInclusive", item.InclusiveLow), item.Low.Value) : null,
                    item.High.HasValue ? new XElement(NamespaceReusable + "High", new XAttribute("isInclusive", item.InclusiveHigh), item.High.Value) : null
                    ));
            }
            element.Add(GetCodeValueType(NamespaceReusable + "NumericTypeCode", item.NumericType));
        }

        private XElement GetNumericRepresentationType(NumericDomain item)
        {
            var element = new XElement(NamespaceReusable + "NumericRepresentation");
            AddBaseNumericRepresentation(element, item);
            return element;
        }

        private XElement GetNumericDomainType(NumericDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "NumericDomain");

            AddBaseNumericRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // A null OutParameter is already ignored by GetParameter; this check just avoids the
            // call.
            if (item.OutParameter != null)
            {
                element.Add(GetParameter(NamespaceReusable + "OutParameter", item.OutParameter));
            }

            return element;
        }

        private void AddBaseDateTimeRepresentation(XElement element, DateTimeDomain item)
        {
            AddBaseRepresentation(element, item);
            // A blank date format is omitted entirely rather than written as an empty element.
            element.Add(string.IsNullOrWhiteSpace(item.DateFormat) ? null : new XElement(NamespaceReusable + "DateFieldFormat", item.DateFormat));

            // When no date type code is set, the type code defaults to "Date", so the element is
            // always present.
            XElement typeElement = GetCodeValueType(NamespaceReusable + "DateTypeCode", item.DateTimeType);
            if (typeElement == null)
            {
                typeElement = new XElement(NamespaceReusable + "DateTypeCode", "Date");
            }

            element.Add(typeElement);
        }

        private XElement GetDateTimeRepresentationType(DateTimeDomain item)
        {
            var element = new XElement(NamespaceReusable + "DateTimeRepresentation");
            AddBaseDateTimeRepresentation(element, item);
            return element;
        }

        private XElement GetDateTimeDomainType(DateTimeDomain item)
        {
            var element = new XElement(NamespaceDataCollection + "DateTimeDomain");

            AddBaseDateTimeRepresentation(element, item);

            element.Add(GetStructuredString(NamespaceReusable + "Label", item.Label));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            return element;
        }

        /// <summary>
        /// Either bound may be omitted. With both null, an empty ResponseCardinality element is
        /// still returned.
        /// </summary>
        protected XElement GetResponseCardinalityType(int? minimum, int? maximum)
        {
            return new XElement(NamespaceReusable + "ResponseCardinality",
                minimum.HasValue ? new XAttribute("minimumResponses", minimum.Value) : null,
                maximum.HasValue ? new XAttribute("maximumResponses", maximum.Value) : null
                );
        }

        #endregion

        /// <summary>
        /// Returns null unless both key and value are present, so a half-filled pair is never
        /// written.
        /// </summary>
        protected XElement GetUserAttributeType(UserAttribute item)
        {
            if (item == null || item.Key == null || item.Value == null)
                return null;

            return new XElement(NamespaceReusable + "UserAttributePair",
                GetCodeValueType(NamespaceReusable + "AttributeKey", item.Key),
                GetCodeValueType(NamespaceReusable + "AttributeValue", item.Value));
        }


        internal IEnumerable<XElement> GetCodeValueTypes(XName elementName, IEnumerable<CodeValue> items, bool isInternational = false)
        {
            foreach (CodeValue item in items)
                yield return GetCodeValueType(elementName, item, isInternational);
        }

        /// <summary>
        /// Each code list attribute appears only when its value is non-null. xml:lang is written
        /// only for international codes that have a language.
        /// </summary>
        internal virtual XElement GetCodeValueType(XName elementName, CodeValue item, bool isInternational = false)
        {
            if (item == null)
                return null;
            return new XElement(elementName,
                isInternational && item.Language != null ? new XAttribute(XNamespace.Xml + "lang", item.Language) : null,
                item.CodeListId == null ? null : new XAttribute("codeListID", item.CodeListId),
                item.CodeListName == null ? null : new XAttribute("codeListName", item.CodeListName),
                item.CodeListAgency == null ? null : new XAttribute("codeListAgencyName", item.CodeListAgency),
                item.CodeListVersion == null ? null : new XAttribute("codeListVersionID", item.CodeListVersion),
                item.OtherValue == null ? null : new XAttribute("otherValue", item.OtherValue),
                item.CodeListUrn == null ? null : new XAttribute("codeListURN", item.CodeListUrn),
                item.Value);
        }

        internal IEnumerable<XElement> GetReferenceTypes(XName elementName, IEnumerable<IVersionable> items)
        {
            // A null sequence yields nothing, where the TypedIdTriple overload would throw.
            if (items == null)
                yield break;
            foreach (IVersionable item in items)
                yield return GetReferenceType(elementName, item);
        }

        internal IEnumerable<XElement> GetReferenceTypes(XName elementName, IEnumerable<TypedIdTriple> items)
        {
            foreach (TypedIdTriple item in items)
                yield return GetReferenceType(elementName, item);
        }

        /// <summary>
        /// Writes Agency, ID and Version in that order. TypeOfObject comes from the explicit
        /// argument when one is given; otherwise it is looked up from the item type. If no type is
        /// known, TypeOfObject is omitted rather than failing.
        /// </summary>
        public virtual XElement GetReferenceType(XName elementName, IVersionable item, string typeOfObject = null)
        {
            if (item == null)
                return null;

            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));
            if (typeOfObject != null)
            {
                result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObject));
            }
            else
            {
                string typeOfObjectString;

                if (DdiItemType.TryGetDdiTypeOfObject(item.ItemType, out typeOfObjectString))
                {
                    result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObjectString));
                }
            }
            return result;
        }

        public XElement GetReferenceType(XName elementName, TypedIdTriple item)
        {
            if (item == null)
                return null;

            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));
            string typeOfObjectString = null;

            if (DdiItemType.TryGetDdiTypeOfObject(item.ItemType, out typeOfObjectString))
            {
                result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObjectString));
            }
            return result;
        }

        /// <summary>
        /// Builds a reference from raw identity parts, for targets that are not versionable items.
        /// The lateBound attribute is added only when requested, never as false.
        /// </summary>
        protected XElement GetCustomReferenceType(XName elementName, string agency, Guid identifier, long version, string typeOfObject, bool latebound = false)
        {
            XElement result = new XElement(elementName);
            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));
            result.Add(new XElement(NamespaceReusable + "TypeOfObject", typeOfObject));
            if (latebound)
            {
                result.Add(new XAttribute("lateBound", true));
            }
            return result;
        }

        protected IEnumerable<XElement> GetParameters(XName name, IEnumerable<Parameter> parameters, IVersionable parent)
        {
            foreach (Parameter item in parameters)
                yield return GetParameter(name, item, parent);
        }

        /// <summary>
        /// Gives a parameter the version of its parent, or 1 when there is no parent, while keeping
        /// the parameter's own identifier and agency. Passing a different parent therefore changes
        /// the URN that is emitted.
        /// </summary>
        protected XElement GetParameter(XName name, Parameter item, IVersionable parent = null)
        {
            if (item == null)
                return null;

            long version = 1;
            if (parent != null)
                version = parent.Version;

            XElement element = new XElement(name, GetIdentityElements(item, item.AgencyId, version));

            // Custom fields are written only for DDI 3.3 output. DDI 3.2 output never contains
            // them.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                AddCustomFields(element, item);
            }

            element.Add(item.IsArray ? new XAttribute("isArray", true) : null);
            element.Add(GetInternationalString(NamespaceReusable + "ParameterName", item.Name));
            element.Add(string.IsNullOrWhiteSpace(item.Alias) ? null : new XElement(NamespaceReusable + "Alias", item.Alias));
            element.Add(GetStructuredString(NamespaceReusable + "Description", item.Description));

            // Each domain type is checked separately and is not chained with else. A value
            // representation that matches none of these four types adds no representation element.
            var codeDomain = item.ValueRepresentation as CodeDomain;
            if (codeDomain != null)
                element.Add(GetCodeRepresentationType(codeDomain));

            var dtDomain = item.ValueRepresentation as DateTimeDomain;
            if (dtDomain != null)
                element.Add(GetDateTimeRepresentationType(dtDomain));

            var numDomain = item.ValueRepresentation as NumericDomain;
            if (numDomain != null)
                element.Add(GetNumericRepresentationType(numDomain));

            var textDomain = item.ValueRepresentation as TextDomain;
            if (textDomain != null)
                element.Add(GetTextRepresentationType(textDomain));

            element.Add(string.IsNullOrWhiteSpace(item.DefaultValue) ? null : new XElement(NamespaceReusable + "DefaultValue", item.DefaultValue));
            return element;
        }

        protected IEnumerable<XElement> GetBindings(IEnumerable<Binding> bindings)
        {
            foreach (var item in bindings)
                yield return GetBinding(item);
        }

        /// <summary>
        /// Each parameter reference carries a fixed TypeOfObject, InParameter or OutParameter,
        /// taken from its direction rather than the item type. Both references are marked
        /// lateBound=true, so they carry no fixed version binding.
        /// </summary>
        protected XElement GetBinding(Binding item)
        {
            if (item == null)
                return null;

            XElement element = new XElement(NamespaceReusable + "Binding");

            string paramType = "InParameter";
            // Any source type other than Out is written as InParameter.
            if (item.SourceType == InstrumentParameterType.Out)
                paramType = "OutParameter";

            // Assumes SourceParameter and TargetParameter are set; only the binding itself is
            // null-checked.
            element.Add(GetCustomReferenceType(NamespaceReusable + "SourceParameterReference",
                item.SourceParameter.AgencyId,
                item.SourceParameter.Identifier,
                item.SourceParameter.Version,
                paramType,
                true));

            paramType = "InParameter";
            if (item.TargetType == InstrumentParameterType.Out)
                paramType = "OutParameter";
            element.Add(GetCustomReferenceType(NamespaceReusable + "TargetParameterReference",
                item.TargetParameter.AgencyId,
                item.TargetParameter.Identifier,
                item.TargetParameter.Version,
                paramType,
                true));
            return element;
        }

        /// <summary>
        /// Emits one element per language, each tagged with an audienceLanguage attribute and
        /// wrapping the text in LiteralText/Text. With several audiences, each language gets an
        /// outer div of class "multi-audience" holding one child div per audience, with class
        /// "audience-" plus the audience name.
        /// </summary>
        public virtual IEnumerable<XElement> GetDynamicText(XName elementName, MultilingualString multilingualString)
        {
            List<XElement> result = new List<XElement>();
            if (multilingualString.HasMultipleAudiences)
            {
                string[] allAudiences = multilingualString.GetAudiences();
                foreach (string language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    XElement xhtmlDiv = new XElement(XhtmlDiv, new XAttribute("class", "multi-audience"));
                    XElement languageText = new XElement(elementName,
                        new XAttribute("audienceLanguage", language),
                        new XElement(NamespaceDataCollection + "LiteralText",
                            new XElement(NamespaceDataCollection + "Text", xhtmlDiv)));
                    // Counts only audiences whose text for this language is not blank. A language
                    // whose text is blank in every audience is dropped, so no empty multi-audience
                    // div is emitted.
                    int audienceCount = 0;
                    foreach (string audience in allAudiences)
                    {
                        // The false argument is passed so that a missing audience text comes back
                        // as that audience's own value rather than a substitute. The blank check
                        // below relies on this.
                        string textInAudience = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(textInAudience))
                        {
                            audienceCount++;
                            XElement audienceElement = new XElement(XhtmlDiv, new XAttribute("class", "audience-" + audience), textInAudience);
                            xhtmlDiv.Add(audienceElement);
                        }
                    }
                    if (audienceCount > 0)
                    {
                        result.Add(languageText);
                    }
                }
            }
            else
            {
                foreach (string language in multilingualString.KeysWithValues)
                {
                    XElement languageText = new XElement(elementName,
                        new XAttribute("audienceLanguage", language),
                        new XElement(NamespaceDataCollection + "LiteralText",
                            new XElement(NamespaceDataCollection + "Text", multilingualString[language])));
                    result.Add(languageText);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for a null or empty string so callers can pass the result straight to Add,
        /// where LINQ to XML ignores null content. Otherwise it writes one Content element per
        /// language, tagged with xml:lang.
        /// </summary>
        public virtual XElement GetStructuredString(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString == null)
                return null;
            if (multilingualString.IsEmpty)
                return null;

            XElement element = new XElement(elementName);
            if (multilingualString.HasMultipleAudiences)
            {
                string[] allAudiences = multilingualString.GetAudiences();

                // Iterates every language that has text in at least one audience. A language is
                // kept only if one of its audience texts is non-blank; otherwise the element could
                // end up with no Content children.
                foreach (string language in multilingualString.KeysWithValuesInAnyAudience)
                {
                    XElement content = new XElement(NamespaceReusable + "Content", new XAttribute(XNamespace.Xml + "lang", language));
                    XElement xhtmlDiv = new XElement(XhtmlDiv, new XAttribute("class", "multi-audience"));
                    content.Add(xhtmlDiv);
                    int audienceCount = 0;
                    foreach (string audience in allAudiences)
                    {
                        string textInAudience = multilingualString.GetString(language, audience, false);
                        if (!string.IsNullOrWhiteSpace(textInAudience))
                        {
                            audienceCount++;
                            XElement audienceElement = new XElement(XhtmlDiv, new XAttribute("class", "audience-" + audience), textInAudience);
                            xhtmlDiv.Add(audienceElement);
                        }
                    }
                    // Skips a language whose audience texts are all whitespace, so an empty
                    // multi-audience div is never written.
                    if (audienceCount > 0)
                    {
                        element.Add(content);
                    }
                }
            }
            else
            {
                foreach (string language in multilingualString.KeysWithValues)
                {
                    element.Add(new XElement(NamespaceReusable + "Content",
                        new XAttribute(XNamespace.Xml + "lang", language),
                        multilingualString[language]));
                }
            }

            return element;
        }

        /// <summary>
        /// Text already stored as serialized XHTML that starts with the multi-audience div is
        /// parsed back into elements, so it is not escaped as plain text.
        /// </summary>
        private XElement GetStructuredStringOld(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString.IsEmpty)
                return null;

            XElement element = new XElement(elementName);
            foreach (string language in multilingualString.KeysWithValues)
            {
                if (multilingualString[language] != null && multilingualString[language].StartsWith("<div class=\"multi-audience\""))
                {
                    try
                    {
                        element.Add(new XElement(NamespaceReusable + "Content",
                            new XAttribute(XNamespace.Xml + "lang", language),
                        XElement.Parse(multilingualString[language])));
                    }
                    catch (Exception e)
                    {
                        Logger.Instance.Log.Warn("could not serialize xhtml string: " + multilingualString[language], e);
                        element.Add(new XElement(NamespaceReusable + "Content",
                                 new XAttribute(XNamespace.Xml + "lang", language),
                                 multilingualString[language]));
                    }
                }
                else
                {
                    element.Add(new XElement(NamespaceReusable + "Content",
                                new XAttribute(XNamespace.Xml + "lang", language),
                                multilingualString[language]));
                }
            }

            return element;
        }

        /// <summary>
        /// Writes one String element per language, with no audience handling. Unlike
        /// GetStructuredString, it returns null only for an empty string, not for a null one.
        /// </summary>
        protected XElement GetInternationalString(XName elementName, MultilingualString multilingualString)
        {
            if (multilingualString.IsEmpty)
                return null;
            XElement element = new XElement(elementName);
            foreach (string language in multilingualString.KeysWithValues)
            {
                element.Add(new XElement(NamespaceReusable + "String",
                            new XAttribute(XNamespace.Xml + "lang", language),
                            multilingualString[language]));
            }

            return element;
        }

        /// <summary>
        /// Identity always starts with isUniversallyUnique=true and a URN, followed by Agency, ID
        /// and Version in that order, then any user IDs.
        /// </summary>
        protected IEnumerable<XObject> GetIdentityElements(IVersionable item)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));
            result.Add(new XAttribute("versionDate", item.VersionDate));

            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(item)));

            result.Add(new XElement(NamespaceReusable + "Agency", item.AgencyId));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", item.Version));

            foreach (UserId userId in item.UserIds)
            {
                result.Add(GetUserIdType(userId));
            }

            return result;
        }

        private IEnumerable<XObject> GetIdentityElements(Guid identifier, string agency, long version)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));
            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(agency, identifier, version)));

            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));

            return result;
        }

        /// <summary>
        /// The version and agency are supplied by the caller instead of being read from the item.
        /// This lets a non-versionable child share its parent's version in its URN.
        /// </summary>
        private IEnumerable<XObject> GetIdentityElements(IIdentifiable item, string agency, long version)
        {
            var result = new List<XObject>();

            result.Add(new XAttribute("isUniversallyUnique", true));

            result.Add(new XElement(NamespaceReusable + "URN", GetItemUrn(agency, item.Identifier, version)));

            result.Add(new XElement(NamespaceReusable + "Agency", agency));
            result.Add(new XElement(NamespaceReusable + "ID", item.Identifier.ToString()));
            result.Add(new XElement(NamespaceReusable + "Version", version));

            foreach (UserId userId in item.UserIds)
            {
                result.Add(GetUserIdType(userId));
            }

            return result;
        }

        /// <summary>
        /// A blank user ID type falls back to the literal "x", so typeOfUserID is always present.
        /// userIDVersion is omitted when blank.
        /// </summary>
        internal XElement GetUserIdType(UserId userId)
        {
            return new XElement(NamespaceReusable + "UserID",
                string.IsNullOrWhiteSpace(userId.Type) ?
                    new XAttribute("typeOfUserID", "x") :
                    new XAttribute("typeOfUserID", userId.Type),
                    string.IsNullOrWhiteSpace(userId.Version) ? null : new XAttribute("userIDVersion", userId.Version),
                    userId.Identifier);
        }

        /// <summary>
        /// Static counterpart for callers without a serializer instance. Any schema version other
        /// than DDI32 uses the 3.3 reusable namespace.
        /// </summary>
        internal static XElement GetUserIdType(UserId userId, DdiSchemaVersion schemaVersion)
        {
            XNamespace useNamespace = null;
            if (schemaVersion == DdiSchemaVersion.DDI32)
            {
                useNamespace = Ddi32Base.NamespaceReusable32;
            }
            else
            {
                useNamespace = Ddi32Base.NamespaceReusable33;
            }
            return new XElement(useNamespace + "UserID",
                string.IsNullOrWhiteSpace(userId.Type) ?
                    new XAttribute("typeOfUserID", "x") :
                    new XAttribute("typeOfUserID", userId.Type),
                    string.IsNullOrWhiteSpace(userId.Version) ? null : new XAttribute("userIDVersion", userId.Version),
                    userId.Identifier);
        }
    }

}
