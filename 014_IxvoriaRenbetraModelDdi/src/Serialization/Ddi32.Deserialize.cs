/*
 * Reads XML elements from the reusable, data-collection, logical and physical-instance namespaces
 * and builds model objects from them: response domains, parameters, bindings, collection events,
 * data collection items, gross file structures, software, record relationships and lifecycle
 * events. Multilingual text always takes one path. A culture comes from xml:lang or an audience
 * language. It falls back to MultilingualString.CurrentCulture and then "en", and
 * NormalizeCultureCode normalizes it. The content is then stored through
 * PopulateCultureAndAudiences or GetMixedContent, which turns nested markup into a namespace-free
 * inner-XML string. Most getters return null for a null element, and the Populate methods write
 * into objects the target item already owns instead of replacing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;
using static Ixvoria.Renbetra.Model.Utility.Extensions;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Builds a CodeDomain from a code representation element and returns null for a null
        /// element. A code list reference takes priority. A statistical classification reference is
        /// read only when there is no code list reference and this object is a Ddi33Deserializer at
        /// run time.
        /// </summary>
        private CodeDomain GetCodeDomainType(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new CodeDomain();
            // The shared representation settings (missing values, blank flag, classification level
            // and the three code values) are applied first, and the code-domain parts below are
            // added to the same item.
            AddBaseRepresentation(element, item);

            var codeListReference = GetReference(element.Element(NamespaceReusable + "CodeListReference"));
            if (codeListReference != null)
            {
                item.Codes = GetCodeList(codeListReference);
            }
            else if (this is Ddi33Deserializer ddi33)
            {
                // The classification lookup exists only on the derived deserializer, so an
                // instance of this class alone never reads StatisticalClassificationReference.
                var classificationReference = GetReference(element.Element(NamespaceReusable + "StatisticalClassificationReference"));
                if (classificationReference != null)
                {
                    item.Classification = ddi33.GetStatisticalClassification(classificationReference);
                }
            }

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            // GetParameters is lazy, so FirstOrDefault builds only the first OutParameter element
            // and never reads later ones. A nested parameter with its own CodeRepresentation calls
            // back into this method.
            item.OutParameter = GetParameters(element.Elements(NamespaceReusable + "OutParameter")).FirstOrDefault();

            // Each bound is the first matching attribute found across all ResponseCardinality
            // children, so min and max can come from different elements. The int? cast gives null
            // for a missing attribute and throws FormatException for non-integer text.
            int? min = (int?)element.Elements(NamespaceReusable + "ResponseCardinality")
                .Attributes("minimumResponses").FirstOrDefault();

            int? max = (int?)element.Elements(NamespaceReusable + "ResponseCardinality")
                .Attributes("maximumResponses").FirstOrDefault();

            // Mapping: min 1 with max 1 gives SelectOne. Min 0 with no max gives
            // SelectAllThatApply. Min 0 with max 3 gives SelectUpToN with SelectUpTo set to 3. Any
            // other combination, such as min 2 or no min at all, leaves MultipleChoiceType at its
            // default.
            if (min.HasValue && min.Value == 1 && max.HasValue && max.Value == 1)
            {
                item.MultipleChoiceType = MultipleChoiceType.SelectOne;
            }
            else if (min.HasValue && min.Value == 0)
            {
                if (!max.HasValue)
                {
                    item.MultipleChoiceType = MultipleChoiceType.SelectAllThatApply;
                }
                else
                {
                    item.MultipleChoiceType = MultipleChoiceType.SelectUpToN;
                    item.SelectUpTo = max.Value;
                }
            }

            return item;
        }

        /// <summary>
        /// Builds a TextDomain and returns null for a null element. maxLength and minLength are
        /// parsed as integers (null when absent, FormatException on bad text), and regExp is copied
        /// as a raw string.
        /// </summary>
        private TextDomain GetTextDomainType(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new TextDomain();
            AddBaseRepresentation(element, item);

            item.MaxLength = (int?)element.Attribute("maxLength");
            item.MinLength = (int?)element.Attribute("minLength");
            item.Regex = (string)element.Attribute("regExp");

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            item.OutParameter = GetParameters(element.Elements(NamespaceReusable + "OutParameter")).FirstOrDefault();

            return item;
        }

        /// <summary>
        /// Applies the attributes and code values that every response domain shares. missingValue
        /// is a space-separated list, so "-1 -9" adds "-1" and "-9" to MissingValues, and a missing
        /// attribute adds nothing. blankIsMissingValue becomes false when it is absent.
        /// </summary>
        private void AddBaseRepresentation(XElement element, ResponseDomain item)
        {
            var missingValue = (string)element.Attribute("missingValue");
            if (missingValue != null)
            {
                foreach (var value in missingValue.Split(' '))
                {
                    item.MissingValues.Add(value);
                }
            }

            item.BlankIsMissingValue = (bool?)element.Attribute("blankIsMissingValue") ?? false;
            // classificationLevel is converted only when present; otherwise ClassificationLevel
            // keeps whatever value the item already had.
            string levelText = (string)element.Attribute("classificationLevel");

            if (levelText != null)
            {
                item.ClassificationLevel = levelText.ToEnum<CategoryRelation>();
            }

            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));
            item.MeasurementUnit = GetCodeValueType(element.Element(NamespaceReusable + "MeasurementUnit"));
        }

        /// <summary>
        /// Reads a name element. Each reusable String child adds its text under its culture, and
        /// the element's context attribute (null when absent) is returned as the second tuple item.
        /// Returns null for a null element.
        /// </summary>
        private Tuple<MultilingualString, string> GetName(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var name = new MultilingualString();

            foreach (var xname in element.Elements(NamespaceReusable + "String"))
            {
                // A String with no xml:lang uses the shared MultilingualString.CurrentCulture, or
                // "en" when that is blank. Every text reader below repeats this same fallback.
                string culture = (string)xname.Attribute(XNamespace.Xml + "lang");

                if (culture == null)
                {
                    if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        culture = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        culture = "en";
                    }
                }

                // Normalizing here makes "EN-us" and "en-US" land under the same culture key.
                culture = NormalizeCultureCode(culture);
                var mixed = GetMixedContent(xname);
                // Content is trimmed in this reader. PopulateCultureAndAudiences stores plain text
                // untrimmed.
                name[culture] = mixed.Trim();
            }

            string context = (string)element.Attribute("context");
            return new Tuple<MultilingualString, string>(name, context);
        }

        /// <summary>
        /// For every element named elementName under parent, stores each of its reusable String
        /// children into multilingualString under its normalized culture. A null parent leaves the
        /// target unchanged.
        /// </summary>
        internal void PopulateInternationalString(XElement parent, XName elementName, MultilingualString multilingualString)
        {
            if (parent == null)
            {
                return;
            }

            foreach (var culture in parent.Elements(elementName).Elements(NamespaceReusable + "String"))
            {
                string cultureString = (string)culture.Attribute(XNamespace.Xml + "lang");

                if (cultureString == null)
                {
                    if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        cultureString = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        cultureString = "en";
                    }
                }

                cultureString = NormalizeCultureCode(cultureString);
                var mixed = GetMixedContent(culture);
                multilingualString[cultureString] = mixed.Trim();
            }
        }

        /// <summary>
        /// Works like the overload above, but takes the international-string element itself instead
        /// of its parent and name.
        /// </summary>
        internal void PopulateInternationalString(XElement internationalString, MultilingualString multilingualString)
        {
            if (internationalString == null)
            {
                return;
            }

            foreach (XElement element in internationalString.Elements(NamespaceReusable + "String"))
            {
                string culture = (string)element.Attribute(XNamespace.Xml + "lang");
                if (culture == null)
                {
                    if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        culture = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        culture = "en";
                    }
                }

                culture = NormalizeCultureCode(culture);
                var mixed = GetMixedContent(element);
                multilingualString[culture] = mixed.Trim();
            }
        }

        /// <summary>
        /// Returns the element's content as a string. Plain text comes back unchanged; anything
        /// with child elements comes back as inner markup with all namespaces removed. For a String
        /// holding "a &lt;b&gt;bold&lt;/b&gt; word" with b in the XHTML namespace, the result is "a
        /// &lt;b&gt;bold&lt;/b&gt; word" with no xmlns declaration. Returns null for a null
        /// element.
        /// </summary>
        internal static string GetMixedContent(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            // Return the single child text node as-is.
            if (!element.HasElements && element.FirstNode is XText text)
            {
                return text.Value;
            }

            // Remove namespaces and create a new parent element with them removed
            XElement withoutNamespaces = WithoutNamespaces(element);
            // An empty element has no first node, so it also takes this path. MoveToContent puts
            // the reader on the rebuilt root, so ReadInnerXml returns only the markup of its
            // children.
            var reader = withoutNamespaces.CreateReader();
            reader.MoveToContent();
            return reader.ReadInnerXml();
        }

        /// <summary>
        /// Copies an element recursively, giving every element and attribute its local name only
        /// and dropping namespace-declaration attributes. Text, comments and other non-element
        /// nodes pass through. LINQ to XML clones any node that already has a parent when it is
        /// added to a new element, so the source tree is left as it was.
        /// </summary>
        static XElement WithoutNamespaces(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            Func<XNode, XNode> recurse = e =>
            {
                if (e.NodeType != XmlNodeType.Element)
                {
                    return e;
                }

                return WithoutNamespaces(e as XElement);
            };

            // Namespaced attributes lose their namespace, so xml:lang on a nested element becomes
            // a plain lang attribute.
            Func<XElement, IEnumerable<XAttribute>> attrs = e => !e.HasAttributes
    ? Enumerable.Empty<XAttribute>()
    : e.Attributes()
        .Where(a => !a.IsNamespaceDeclaration)
        .Select(a => new XAttribute(a.Name.LocalName, a.Value));

            return new XElement(element.Name.LocalName, element.Nodes().Select(recurse), attrs(element));
        }

        /// <summary>
        /// Normalizes a BCP 47 style tag: the language part is lowercase, two-letter subtags are
        /// uppercase and four-letter subtags are title-cased. Null returns null. Results of length
        /// 2 or 5 are interned so repeated cultures share one string instance.
        /// </summary>
        public static string NormalizeCultureCode(string rawCulture)
        {
            if (rawCulture == null)
            {
                return null;
            }

            // Fast path: already normalized
            if (rawCulture.Length == 2 && char.IsLower(rawCulture[0]) && char.IsLower(rawCulture[1]))
            {
                return string.Intern(rawCulture);
            }
            // This second fast path accepts tags already in the "en-US" shape.
            if (rawCulture.Length == 5 && char.IsLower(rawCulture[0]) && char.IsLower(rawCulture[1])
                && rawCulture[2] == '-' && char.IsUpper(rawCulture[3]) && char.IsUpper(rawCulture[4]))
            {
                return string.Intern(rawCulture);
            }

            // Lowercase the whole thing first (culture-insensitive is fine here)
            rawCulture = rawCulture.ToLowerInvariant();

            // A two-letter tag such as "EN" becomes "en" here and is returned without interning.
            if (rawCulture.Length == 2)
            {
                return rawCulture;
            }

            // Splits on the separators in bcp47TagSeparator and drops empty pieces. The first part
            // stays lowercase, and only parts from index 1 onward are recased.
            var parts = rawCulture.Split(bcp47TagSeparator, StringSplitOptions.RemoveEmptyEntries);
            // If no parts remain, the lowercased input is returned as it is.
            if (parts.Length == 0)
            {
                return rawCulture;
            }

            // seenPrivateUse records that the previous part was a single-letter singleton such as
            // "x", so the next part keeps its lowercase form. Only that one following part is
            // protected, and the flag resets after it. A single-letter first part sets the flag at
            // once.
            bool seenPrivateUse = false;

            if (parts[0].Length == 1)
            {
                seenPrivateUse = true;
            }

            // Trace for "ZH-hant-tw" split on hyphens: lowercasing gives zh, hant, tw; "hant" has
            // four letters and becomes "Hant"; "tw" has two and becomes "TW"; the result is
            // "zh-Hant-TW". For "en-x-ab", "x" sets the flag, so "ab" stays lowercase. Parts of
            // other lengths, such as "419", are unchanged.
            for (int i = 1; i < parts.Length; i++)
            {
                if (seenPrivateUse)
                {
                    seenPrivateUse = false;
                }
                else if (parts[i].Length == 1)
                {
                    seenPrivateUse = true;
                }
                else if (parts[i].Length == 2)
                {
                    parts[i] = parts[i].ToUpperInvariant();
                }
                else if (parts[i].Length == 4)
                {
                    var chars = parts[i].ToCharArray();
                    chars[0] = char.ToUpperInvariant(chars[0]);
                    parts[i] = new string(chars);
                }
            }

            // The parts are always joined with a hyphen, whatever separator split them.
            var normalizedCulture = string.Join("-", parts);

            // Intern to avoid duplicate string allocations
            if (normalizedCulture.Length == 2 || normalizedCulture.Length == 5)
            {
                normalizedCulture = string.Intern(normalizedCulture);
            }

            return normalizedCulture;
        }

        /// <summary>
        /// For each element named elementName under parent, merges the Text of its LiteralText
        /// children into multilingualString. That element's audienceLanguage attribute applies to
        /// all of its Text children and takes priority over each Text's own xml:lang.
        /// </summary>
        internal void PopulateDynamicText(XElement parent, XName elementName, MultilingualString multilingualString)
        {
            foreach (XElement element in parent.Elements(elementName))
            {
                var parentCulture = (string)element.Attribute("audienceLanguage");
                parentCulture = NormalizeCultureCode(parentCulture);

                // ConditionalText children are selected here, but only the LiteralText branch
                // below adds any text.
                foreach (XElement child in element.Elements()
                    .Where(x => x.Name == NamespaceDataCollection + "LiteralText"
                    || x.Name == NamespaceDataCollection + "ConditionalText"))
                {
                    // Each Text is read into a new MultilingualString so
                    // PopulateCultureAndAudiences can set values without touching the running
                    // result; the section is then merged in.
                    var multilingualStringSection = new MultilingualString();

                    if (child.Name == NamespaceDataCollection + "LiteralText")
                    {
                        var textElement = child.Element(NamespaceDataCollection + "Text");

                        if (textElement != null)
                        {
                            var cultureString = parentCulture ?? (string)textElement.Attribute(XNamespace.Xml + "lang");

                            if (cultureString == null)
                            {
                                if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                                {
                                    cultureString = MultilingualString.CurrentCulture;
                                }
                                else
                                {
                                    cultureString = "en";
                                }
                            }

                            cultureString = NormalizeCultureCode(cultureString);
                            PopulateCultureAndAudiences(textElement, multilingualStringSection, cultureString);
                            multilingualString.Merge(multilingualStringSection, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a label. Each reusable Content child is stored under its culture, including
        /// audience variants. TypeOfLabel, when present, becomes the second tuple item; otherwise
        /// that item is null. Returns null for a null element.
        /// </summary>
        private Tuple<MultilingualString, CodeValue> GetLabel(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var label = new MultilingualString();

            foreach (var xlabel in element.Elements(NamespaceReusable + "Content"))
            {
                string culture = (string)xlabel.Attribute(XNamespace.Xml + "lang");

                if (culture == null)
                {
                    if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        culture = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        culture = "en";
                    }
                }

                culture = NormalizeCultureCode(culture);
                PopulateCultureAndAudiences(xlabel, label, culture);
            }

            var xcodeValue = element.Element(NamespaceReusable + "TypeOfLabel");
            if (xcodeValue != null)
            {
                var codeValue = GetCodeValueType(xcodeValue);
                return new Tuple<MultilingualString, CodeValue>(label, codeValue);
            }

            return new Tuple<MultilingualString, CodeValue>(label, null);
        }

        /// <summary>
        /// Stores each Content child of every elementName element under parent into
        /// multilingualString under its culture. The target is filled in place, so calls for Label
        /// and Description write into strings the item already owns.
        /// </summary>
        internal void PopulateStructuredString(XElement parent, XName elementName, MultilingualString multilingualString)
        {
            foreach (var namedContent in parent.Elements(elementName).Elements(NamespaceReusable + "Content"))
            {
                string culture = (string)namedContent.Attribute(XNamespace.Xml + "lang");

                if (culture == null)
                {
                    if (!string.IsNullOrWhiteSpace(MultilingualString.CurrentCulture))
                    {
                        culture = MultilingualString.CurrentCulture;
                    }
                    else
                    {
                        culture = "en";
                    }
                }

                culture = NormalizeCultureCode(culture);
                PopulateCultureAndAudiences(namedContent, multilingualString, culture);
            }
        }

        /// <summary>
        /// Stores the element's content under culture. Plain text is stored as it is, without
        /// trimming. Otherwise, if a direct child element has class "multi-audience", each div
        /// inside it is stored as its own audience variant. Without that marker, the whole inner
        /// markup is stored. The method is virtual, so a derived deserializer can replace this
        /// behavior.
        /// </summary>
        public virtual void PopulateCultureAndAudiences(XElement element, MultilingualString multilingualString, string culture)
        {
            if (element == null)
            {
                return;
            }


            // Return a single text node as-is.
            if (!element.HasElements && element.FirstNode is XText text)
            {
                multilingualString[culture] = text.Value;
                return;
            }

            XElement multi = null;

            // Only direct child elements are checked, and the first one carrying the marker is
            // used.
            foreach (var node in element.Nodes())
            {
                var child = node as XElement;
                if (child != null)
                {
                    var attr = child.Attribute("class");
                    if (attr != null && attr.Value == "multi-audience")
                    {
                        multi = child;
                        break;
                    }
                }
            }

            if (multi != null)
            {
                // Extract individual audiences and texts
                // and add them to the multilingual string
                var divs = multi.Elements(XhtmlDiv);

                // Only children with the XhtmlDiv name are read, and divs without a class
                // attribute are skipped.
                foreach (var div in divs)
                {
                    var attr = div.Attribute("class");
                    if (attr != null)
                    {
                        // The audience is the class value with "audience-" removed, so class
                        // "audience-teacher" is stored under audience "teacher".
                        var audience = attr.Value.Replace("audience-", string.Empty);
                        multilingualString.SetString(culture, audience, GetMixedContent(div));
                    }
                }
            }
            else
            {
                // Return the raw innards
                multilingualString[culture] = GetMixedContent(element);
            }
        }

        /// <summary>
        /// Builds a CollectionEvent, resolving collector organizations, instruments and quality
        /// statements as it reads them, and returns null for a null element. Repeated child
        /// elements each add one entry to the matching list on the item.
        /// </summary>
        private CollectionEvent GetCollectionEvent(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new CollectionEvent();
            AddIdentifiableInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceDataCollection + "CollectionEventName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Each collector reference is resolved by its type: Individual goes to GetIndividual,
            // and any other type goes to GetOrganization.
            foreach (var xorg in element.Elements(NamespaceDataCollection + "DataCollectorOrganizationReference"))
            {
                var value = GetTypedReference(xorg);
                if (value.ItemType == DdiItemType.Individual)
                {
                    item.DataCollectorOrganizations.Add(GetIndividual(value.CompositeId));
                }
                else
                {
                    item.DataCollectorOrganizations.Add(GetOrganization(value.CompositeId));
                }
            }
            // Each DataSource gets a description, source type, citation, location and
            // characteristic; all of these are optional in the XML.
            foreach (var xsource in element.Elements(NamespaceDataCollection + "DataSource"))
            {
                var source = new DataSource();
                PopulateStructuredString(xsource, NamespaceDataCollection + "SourceDescription", source.Description);
                source.SourceType = GetCodeValueType(xsource.Element(NamespaceDataCollection + "SourceType"));

                var xorigin = xsource.Element(NamespaceDataCollection + "Origin");
                if (xorigin != null)
                {
                    PopulateCitationType(
                        xorigin.Element(NamespaceReusable + "Citation"),
                        source.Citation);

                    // OriginLocation is accepted as an absolute or a relative URI. Blank or
                    // unparsable text leaves Location unset and does not throw.
                    string urlString = (string)xorigin.Element(NamespaceDataCollection + "OriginLocation");
                    if (!string.IsNullOrWhiteSpace(urlString))
                    {
                        Uri uri = null;
                        if (Uri.TryCreate(urlString, UriKind.RelativeOrAbsolute, out uri))
                        {
                            source.Location = uri;
                        }
                    }
                }

                PopulateStructuredString(xsource, NamespaceDataCollection + "SourceCharacteristic", source.Characteristic);
                item.DataSources.Add(source);
            }

            item.DataCollectionDate = GetDateType(element.Element(NamespaceDataCollection + "DataCollectionDate"));

            item.DataCollectionFrequency = GetDataCollectionFrequency(
                element.Element(NamespaceDataCollection + "DataCollectionFrequency"));

            // Modes, situations and actions to minimize losses are all read by
            // PopulateDataCollectionItem; each passes its own code element name.
            foreach (var xmode in element.Elements(NamespaceDataCollection + "ModeOfCollection"))
            {
                var mode = new DataCollectionItem();
                PopulateDataCollectionItem(xmode, NamespaceDataCollection + "TypeOfModeOfCollection", mode);
                item.ModesOfCollection.Add(mode);
            }

            // Instrument references that resolve to null are skipped, so the list can be shorter
            // than the references in the XML.
            foreach (var xins in GetReferences(element
                .Elements(NamespaceDataCollection + "InstrumentReference")))
            {
                var instrument = GetInstrument(xins);
                if (instrument != null)
                {
                    item.Instruments.Add(instrument);
                }
            }

            foreach (var xsit in element.Elements(NamespaceDataCollection + "CollectionSituation"))
            {
                var situation = new DataCollectionItem();
                PopulateDataCollectionItem(xsit, NamespaceDataCollection + "TypeOfCollectionSituation", situation);
                item.CollectionSituations.Add(situation);
            }

            foreach (var xa in element.Elements(NamespaceDataCollection + "ActionToMinimizeLosses"))
            {
                var action = new DataCollectionItem();
                PopulateDataCollectionItem(xa, NamespaceDataCollection + "TypeOfActionToMinimizeLosses", action);
                item.ActionsToMinimizeLosses.Add(action);
            }

            // Quality statement references that resolve to null are skipped in the same way.
            foreach (var x in GetReferences(element.Elements(NamespaceReusable + "QualityStatementReference")))
            {
                var qualityStatement = GetQualityStatement(x);
                if (qualityStatement != null)
                {
                    item.QualityStatements.Add(qualityStatement);
                }
            }

            return item;
        }

        /// <summary>
        /// Fills a DataCollectionItem with identity, user attributes, the coded type read from the
        /// child named codeValueName, and the description. A null element leaves the item
        /// untouched.
        /// </summary>
        internal void PopulateDataCollectionItem(XElement element, XName codeValueName, DataCollectionItem item)
        {
            if (element == null)
            {
                return;
            }

            AddIdentifiableInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.CodedType = GetCodeValueType(element.Element(codeValueName));

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
        }

        /// <summary>
        /// Builds one Parameter per element, lazily: nothing runs, not even the null check, until
        /// the result is enumerated.
        /// </summary>
        protected IEnumerable<Parameter> GetParameters(IEnumerable<XElement> elements)
        {
            if (elements == null)
            {
                yield break;
            }

            foreach (var element in elements)
            {
                var item = new Parameter();
                AddIdentifiableInfo(element, item);

                foreach (var userAttribute in GetItemUserAttributes(element, item))
                {
                    item.UserAttributes.Add(userAttribute);
                }

                // The direction comes from the local-name prefix, so InParameter gives In and
                // OutParameter gives Out; any other name leaves ParameterType at its default.
                if (element.Name.LocalName.StartsWith("In"))
                {
                    item.ParameterType = InstrumentParameterType.In;
                }
                else if (element.Name.LocalName.StartsWith("Out"))
                {
                    item.ParameterType = InstrumentParameterType.Out;
                }

                item.IsArray = (bool?)element.Attribute("isArray") ?? false;
                PopulateInternationalString(element, NamespaceReusable + "ParameterName", item.Name);
                item.Alias = (string)element.Element(NamespaceReusable + "Alias");
                PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

                // The four representations are checked in the order Code, DateTime, Numeric, Text,
                // and each one found overwrites ValueRepresentation, so with several present the
                // last found wins. With none present, ValueRepresentation stays unset.
                var xml = element.Element(NamespaceReusable + "CodeRepresentation");
                if (xml != null)
                {
                    item.ValueRepresentation = GetCodeDomainType(xml);
                }

                xml = element.Element(NamespaceReusable + "DateTimeRepresentation");
                if (xml != null)
                {
                    item.ValueRepresentation = GetDateTimeDomainType(xml);
                }

                xml = element.Element(NamespaceReusable + "NumericRepresentation");
                if (xml != null)
                {
                    item.ValueRepresentation = GetNumericDomainType(xml);
                }

                xml = element.Element(NamespaceReusable + "TextRepresentation");
                if (xml != null)
                {
                    item.ValueRepresentation = GetTextDomainType(xml);
                }

                item.DefaultValue = (string)element.Element(NamespaceReusable + "DefaultValue");

                yield return item;
            }
        }

        /// <summary>
        /// Builds one Binding per element, lazily, with the source and target parameter references
        /// and their directions.
        /// </summary>
        protected IEnumerable<Binding> GetBindings(IEnumerable<XElement> elements)
        {
            if (elements == null)
            {
                yield break;
            }

            foreach (var element in elements)
            {
                var item = new Binding();
                var sourceElement = element.Element(NamespaceReusable + "SourceParameterReference");

                if (sourceElement != null)
                {
                    item.SourceParameter = GetReference(sourceElement);

                    // Only a TypeOfObject of exactly "InParameter" gives In. Any other value,
                    // including a missing TypeOfObject, gives Out.
                    if ((string)sourceElement.Element(NamespaceReusable + "TypeOfObject") == "InParameter")
                    {
                        item.SourceType = InstrumentParameterType.In;
                    }
                    else
                    {
                        item.SourceType = InstrumentParameterType.Out;
                    }
                }

                // A missing target reference leaves TargetParameter and TargetType unset; the same
                // holds for the source above.
                var targetElement = element.Element(NamespaceReusable + "TargetParameterReference");
                if (targetElement != null)
                {
                    item.TargetParameter = GetReference(targetElement);

                    if ((string)targetElement.Element(NamespaceReusable + "TypeOfObject") == "InParameter")
                    {
                        item.TargetType = InstrumentParameterType.In;
                    }
                    else
                    {
                        item.TargetType = InstrumentParameterType.Out;
                    }
                }

                yield return item;
            }
        }

        /// <summary>
        /// Fills a GrossFileStructure with identity, production place, processing check and status,
        /// creation software and case count. A null element leaves it untouched.
        /// </summary>
        private void PopulateGrossFileStructure(XElement element, GrossFileStructure item)
        {
            if (element == null)
            {
                return;
            }

            AddIdentifiableInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.PlaceOfProduction = (string)element.Element(NamespacePhysicalInstance + "PlaceOfProduction");
            PopulateStructuredString(element, NamespacePhysicalInstance + "ProcessingCheck", item.ProcessingCheck);

            item.ProcessingStatus = GetCodeValueType(element.Element(NamespacePhysicalInstance + "ProcessingStatus"));

            item.CreationSoftware = GetSoftware(element.Element(NamespacePhysicalInstance + "CreationSoftware"));

            // CaseQuantity is null when absent, and non-integer text makes the cast throw
            // FormatException.
            item.CaseQuantity = (int?)element.Element(NamespacePhysicalInstance + "CaseQuantity");
        }

        /// <summary>
        /// Builds a Software description from name, package code, version, description, date and
        /// function. Returns null for a null element.
        /// </summary>
        private Software GetSoftware(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new Software();
            PopulateInternationalString(element, NamespaceReusable + "SoftwareName", item.Name);
            item.SoftwarePackage = GetCodeValueType(element.Element(NamespaceReusable + "SoftwarePackage"));
            item.Version = (string)element.Element(NamespaceReusable + "SoftwareVersion");
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            item.Date = GetDateType(element.Element(NamespaceReusable + "Date"));
            item.Function = GetCodeValueType(element.Element(NamespaceReusable + "Function"));

            return item;
        }

        /// <summary>
        /// Builds a RecordRelationship with its type, names, source and target record references,
        /// and linked variables. Returns null for a null element.
        /// </summary>
        private RecordRelationship GetRecordRelationship(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new RecordRelationship();
            AddIdentifiableInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            var relationToTarget = (string)element.Attribute("relationToTarget");

            if (string.IsNullOrWhiteSpace(relationToTarget))
            {
                relationToTarget = null;
            }

            // Enum.TryParse here is case-sensitive, so only the exact member spelling matches. An
            // unknown or blank relationToTarget leaves RelationshipType at its default.
            if (!string.IsNullOrWhiteSpace(relationToTarget)
                && Enum.TryParse(relationToTarget, out RecordRelationshipType recordRelationshipType))
            {
                item.RelationshipType = recordRelationshipType;
            }

            PopulateInternationalString(element, NamespaceLogical + "RecordRelationshipName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            item.SourceRecordReference = GetReference(element.Element(NamespaceLogical + "SourceLogicalRecordReference"));
            item.TargetRecordReference = GetReference(element.Element(NamespaceLogical + "TargetLogicalRecordReference"));

            // Each SourceTargetLink overwrites SourceVariable and TargetVariable, so with several
            // links each value comes from the last link that carries that reference.
            foreach (var xls in element.Elements(NamespaceLogical + "SourceTargetLink"))
            {
                var xvar = GetReference(xls.Element(NamespaceLogical + "SourceLinkVariableReference"));
                if (xvar != null)
                {
                    item.SourceVariable = GetVariable(xvar);
                }

                xvar = GetReference(xls.Element(NamespaceLogical + "TargetLinkVariableReference"));
                if (xvar != null)
                {
                    item.TargetVariable = GetVariable(xvar);
                }
            }

            return item;
        }

        /// <summary>
        /// Builds a LifecycleEvent with label, event type, date, responsible agencies and
        /// description. Returns null for a null element.
        /// </summary>
        private LifecycleEvent GetLifecycleEvent(XElement element)
        {
            if (element == null)
            {
                return null;
            }

            var item = new LifecycleEvent();
            AddIdentifiableInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            item.EventType = GetCodeValueType(element.Element(NamespaceReusable + "EventType"));
            // PopulateDateSpecification fills the EventDate object that already exists on the
            // item.
            PopulateDateSpecification(element.Element(NamespaceReusable + "Date"), item.EventDate);

            // Agency references that resolve to null, or whose type is neither Individual nor
            // Organization, are skipped.
            foreach (var xorg in element.Elements(NamespaceReusable + "AgencyOrganizationReference"))
            {
                var value = GetTypedReference(xorg);
                if (value == null)
                {
                    continue;
                }

                if (value.ItemType == DdiItemType.Individual)
                {
                    var individual = GetIndividual(value.CompositeId);
                    item.ResponsibleAgencies.Add(individual);
                    continue;
                }
                else if (value.ItemType == DdiItemType.Organization)
                {
                    var organization = GetOrganization(value.CompositeId);
                    item.ResponsibleAgencies.Add(organization);
                    continue;
                }
            }

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            return item;
        }
    }
}
