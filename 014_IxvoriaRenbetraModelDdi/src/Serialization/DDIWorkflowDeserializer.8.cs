#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Aggregation;
using Ixvoria.Renbetra.Model.Collection;
using Ixvoria.Renbetra.Model.Ddi.Errors;
using Ixvoria.Renbetra.Model.Grouping;
using Ixvoria.Renbetra.Model.Reusable;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Fills one culture of the string. Plain text is stored as it is; a "multi-audience"
        /// wrapper is split into one entry per audience; any other markup goes through
        /// GetMixedContent.
        /// </summary>
        public static void PopulateCultureAndAudiences(XmlNode node, MultilingualString multilingualString, string culture)
        {
            // Only the first child is checked, so text followed by elements is still treated as
            // plain text and taken through InnerText.
            if (node.FirstChild is XmlText)
            {
                multilingualString[culture] = node.InnerText;
            }
            else if (node.HasChildNodes)
            {
                XmlAttribute? attr = node.FirstChild!.Attributes!["class"];
                // Only the first child element decides whether the content is split by audience.
                if (attr != null && attr.Value == "multi-audience")
                {
                    foreach (XmlNode n in node.FirstChild.ChildNodes)
                    {
                        // Children without a class attribute are skipped and add nothing to the
                        // string.
                        attr = n.Attributes!["class"];
                        if (attr != null)
                        {
                            // The audience key is the class value with "audience-" removed, so
                            // "audience-public" is stored as "public".
                            string audience = attr.Value.Replace("audience-", string.Empty);
                            string content = GetMixedContent(n);
                            multilingualString.SetString(culture, audience, content);
                        }
                    }
                }
                else
                {
                    string content = GetMixedContent(node);
                    multilingualString[culture] = content;
                }
            }
        }

        /// <summary>
        /// Returns the content of a node as one string: an empty string when it has no children,
        /// plain text as it is, XHTML turned into Markdown, and any other markup as raw inner XML.
        /// </summary>
        private static string GetMixedContent(XmlNode node)
        {
            if (node.FirstChild == null)
            {
                return string.Empty;
            }
            if (node.FirstChild is XmlText)
            {
                return node.InnerText;
            }
            // Only the first child's namespace decides whether the XHTML-to-Markdown conversion is
            // used.
            if (node.FirstChild.NamespaceURI == NamespaceXhtml)
            {
                XhtmlToMarkdown conversion = new XhtmlToMarkdown();
                string? text = conversion.Transform(node.FirstChild);
                return text;
            }
            return node.InnerXml;
        }

        /// <summary>
        /// Copies extension notes onto the item. A note is used only when its ObjectId equals the
        /// item's CompositeId, so CompositeId must be set before this is called.
        /// </summary>
        private void AddCustomFields(IVersionable? item, Collection<Note> itemNotes)
        {
            {
                foreach (Note note in itemNotes)
                {
                    
#pragma warning disable CS0252 // Possible unintended reference comparison; left hand side needs cast
                    if (note.ObjectId != null)
                    {
                        string extensionNodePrefix = "extension:UserAttribute:";
                        // The key is the part of the predicate after the prefix, so
                        // "extension:UserAttribute:color" gives the key "color".
                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate.StartsWith(extensionNodePrefix))
                        {
                            try
                            {
                                
                                // A predicate that is only the prefix has no key, so the note is
                                // skipped.
                                if (extensionNodePrefix.Length == note.Predicate.Length)
                                {
                                   
                                    continue;
                                }
                                UserAttribute userAttribute = new UserAttribute();
                                userAttribute.Key = note.Predicate.Substring(extensionNodePrefix.Length);
                                userAttribute.Value = note.Value;

                                item.UserAttributes.Add(userAttribute);
                            }
                            catch
                            {
                                // A failed note is logged and skipped, and the loop goes on with
                                // the next note.
                                Logger.Instance.Log.Warn("Could not parse user attribute note");
                            }
                        }

                        // The note value is expected to be a serialized custom field element. If
                        // it does not parse, a warning is logged and the note is dropped.
                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate == "renbetra:CustomField")
                        {
                            try
                            {
                                XElement xml = XElement.Parse(note.Value);
                                CustomField customField = GetCustomField(xml);
                                item.CustomFields.Add(customField);
                            }
                            catch
                            {
                                Logger.Instance.Log.Warn("Could not parse custom field note");
                            }
                        }
                        if (note.ObjectId.Equals(item.CompositeId) && note.Predicate == "renbetra:OtherMaterialCustomField")
                        {
                            ProcessOtherMaterialNote(item.OtherMaterials, note);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the custom field to the first OtherMaterial whose Identifier matches the GUID in
        /// OtherMaterialId. Without that element, with an id that is not a GUID, or with no match,
        /// the note is dropped without a warning.
        /// </summary>
        internal void ProcessOtherMaterialNote(IEnumerable<OtherMaterial> items, Ixvoria.Renbetra.Model.Utility.Note note)
        {
            try
            {
                XElement xml = XElement.Parse(note.Value);
                CustomField customField = GetCustomField(xml);

                XNamespace ns = NamespaceRenbetra;
                var idElement = xml.Element(ns + "OtherMaterialId");
                if (idElement != null)
                {
                    var str = idElement.Value;
                    var guid = Guid.Empty;
                    if (Guid.TryParse(str, out guid) == true)
                    {
                        //Lookup the OtherMaterial
                        OtherMaterial? matchingOtherMaterial = null;
                        foreach (var om in items)
                        {
                            if (om.Identifier.Equals(guid))
                            {
                                matchingOtherMaterial = om;
                                break;
                            }
                        }
                        
                        if (matchingOtherMaterial != null)
                        {
                            matchingOtherMaterial.CustomFields.Add(customField);
                        }
                    }
                }
            }
            catch
            {
                Logger.Instance.Log.Warn("Could not parse OtherMaterialCustomField note");
            }
        }

        /// <summary>
        /// Builds a custom field from optional child elements in the Renbetra namespace. A missing
        /// or unparseable child leaves that property at its default.
        /// </summary>
        private CustomField GetCustomField(XElement element)
        {
            var customField = new CustomField();

            XNamespace ns = NamespaceRenbetra;

            var definedTypeElement = element.Element(ns + "DefinedType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                var guid = Guid.Empty;
                if (Guid.TryParse(str, out guid) == true)
                {
                    customField.DefinedTypeId = guid;
                }
            }
            
            PopulateMultilingualString(element, ns + "Title", customField.Title);

            PopulateMultilingualString(element, ns + "Description", customField.Description);


            definedTypeElement = element.Element(ns + "ValueType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                 CustomFieldType fieldType = default(CustomFieldType);
                if (Enum.TryParse<CustomFieldType>(str, out fieldType) == true)
                {
                    customField.ValueType = fieldType;
                }
            }

            definedTypeElement = element.Element(ns + "StringValue");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                customField.StringValue = str;
            }
        
            PopulateMultilingualString(element, ns + "MultilingualStringValue", customField.MultilingualStringValue);

            definedTypeElement = element.Element(ns + "UriValue");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                Uri? uriValue = null;
                // RelativeOrAbsolute also accepts relative references, not only full URIs.
                if (Uri.TryCreate(str, UriKind.RelativeOrAbsolute, out uriValue) == true)
                {
                    customField.UriValue = uriValue;
                }
            }        
            
            definedTypeElement = element.Element(ns + "RelatedItemId");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                var triple = DDIWorkflowDeserializer.ParseTypedIdTriple(str);
                customField.RelatedItemIdValue = triple;
            }

            definedTypeElement = element.Element(ns + "RelationshipTargetType");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                var guid = Guid.Empty;
                if (Guid.TryParse(str, out guid) == true)
                {
                    customField.RelationshipTargetType = guid;
                }
            }


            definedTypeElement = element.Element(ns + "ControlledVocabularyId");
            if (definedTypeElement != null)
            {
                var str = definedTypeElement.Value;
                // The expected format is "agency:guid:version:typeGuid". The first three parts are
                // read as an IRDI and the fourth as the vocabulary GUID.
                var tokens = str.Split(':');
                if (tokens.Length == 4)
                {
                    var triple = DDIWorkflowDeserializer.ParseIrdi(string.Format("{0}:{1}:{2}", tokens[0], tokens[1], tokens[2]));
                    Guid vocabId;
                    if (Guid.TryParse(tokens[3], out vocabId) == true)
                    {
                        customField.ControlledVocabularyId = new TypedIdTriple(triple, vocabId);
                    }
                }
            }
            return customField;
        }


        /// <summary>
        /// Reads the item's attributes first, then lets an 11179-IRDI user id override AgencyId and
        /// CompositeId. The IRDI id itself is not added to UserIds.
        /// </summary>
        private void AddVersionInfo(IVersionable item, XmlNode node)
        {
            // The item is passed in so that an id that is not a GUID is kept in UserIds as
            // "renbetra:sourceId".
            item.Identifier = GetIdAttribute(node, item);
            item.Version = GetVersionAttribute(node);
            item.AgencyId = GetAgencyAttribute(node);
            item.IsPublished = GetIsPublishedAttribute(node);            

            // Every user id other than 11179-IRDI is copied into UserIds unchanged.
            foreach (var kv in GetUserIds(node))
            {
                var agency = kv.Key;
                var identifier = kv.Value;
                if (agency.Equals("11179-IRDI") == true)
                {
                    //Get the (optional) agency
                    var a = ParseIrdiAgency(identifier);
                    if (a != null)
                    {
                        item.AgencyId = a;
                    }

                    var id = ParseIrdi(identifier);
                    if (id != null)
                    {                        
                        item.CompositeId = id;
                    }

                }
                else
                {
                    item.UserIds.Add(new UserId(kv.Key, kv.Value));
                }

            }
            DateTime? versionDate = GetVersionDateAttribute(node);
            if (versionDate.HasValue == true)
            {
                // The date is marked as UTC without any conversion, so the clock value is kept as
                // written.
                item.VersionDate = DateTime.SpecifyKind(versionDate!.Value, DateTimeKind.Utc);
            }

            XmlNode? node2 = node["VersionResponsibility", NamespaceReusable];
            if (node2 != null)
            {
                item.VersionResponsibility = node2.InnerText;
            }
            PopulateMultilingualString(node, "VersionRationale", item.VersionRationale, false);
        }

        /// <summary>
        /// Like AddVersionInfo but returns only the identity. A valid IRDI wins over the id,
        /// version and agency attributes.
        /// </summary>
        IdentifierTriple GetVersionInfo(XmlNode node)
        {
            var id = GetIdAttribute(node, null);
            var version = GetVersionAttribute(node);
            var agency = GetAgencyAttribute(node);
            foreach (var kv in GetUserIds(node))
            {
                var agency1 = kv.Key;
                var identifier = kv.Value;
                if (agency1.Equals("11179-IRDI") == true)
                {
                    //Get the (optional) agency
                    string? a = ParseIrdiAgency(identifier);
                    if (a != null)
                    {
                        agency = a;
                    }

                    var id1 = ParseIrdi(identifier);
                    if (id1 != null)
                    {
                        return id1;
                    }

                }
            }
            return new IdentifierTriple(id, version, agency);
        }

        /// <summary>
        /// Returns the first colon-separated token as the agency even when the IRDI does not have
        /// three parts. A mismatch only logs a warning.
        /// </summary>
        private string ParseIrdiAgency(string irdi)
        {
            var tokens = irdi.Split(':');
            if (tokens.Length != 3)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete: " + irdi);
            }
            var agencySpace = tokens[0];
            return agencySpace;
        }


        /// <summary>
        /// Parses "agency:guid:version:typeGuid" into a typed triple. It returns null for blank
        /// input, for a token count other than four, or when the fourth token is not a GUID. The
        /// inner triple can still be null when its own IRDI parse fails.
        /// </summary>
        public static TypedIdTriple? ParseTypedIdTriple(string str)
        {
            if (String.IsNullOrWhiteSpace(str) == true)
            {
                return null;
            }

            var tokens = str.Split(':');
            if (tokens.Length == 4)
            {
                var triple = DDIWorkflowDeserializer.ParseIrdi(string.Format("{0}:{1}:{2}", tokens[0], tokens[1], tokens[2]));
                Guid vocabId;
                if (Guid.TryParse(tokens[3], out vocabId) == true)
                {
                    return new TypedIdTriple(triple, vocabId);
                }
            }
            return null;
        }

        /// <summary>
        /// The IRDI layout is "agency:guid:version". For example, "acme:&lt;guid&gt;:3" gives the
        /// triple (guid, 3, "acme"). With fewer than three tokens the result is null.
        /// </summary>
        public static IdentifierTriple? ParseIrdi(string irdi)
        {
            var tokens = irdi.Split(':');
            var agencySpace = Guid.Empty;
            if (tokens.Length != 3)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete: " + irdi);
            }
            else if (Guid.TryParse(tokens[1], out agencySpace) == false)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a ISO/IEC 11578:1996: " + tokens[1]);
                return null;
            }
            long val = 0;
            // The version must be a whole number of type long, so "3.1" returns null.
            if (tokens.Length < 3 || long.TryParse(tokens[2], out val) == false)
            {
                Logger.Instance.Log.Warn("11179-IRDI is not a complete (version): " + irdi);
                return null;
            }
            else
            {
                var idTriple = new IdentifierTriple(agencySpace, val, tokens[0]);
                return idTriple;
            }
        }


        /// <summary>
        /// A missing or empty id gets a newly generated identifier, so a value is always returned.
        /// </summary>
        private Guid GetIdAttribute(XmlNode node, IIdentifiable? item)
        {
            //The id attribute may be a GUID or instance id string.
            if (node.Attributes!["id"] == null)
            {
                return IdentifierService.GetNewIdentifier();
            }
            var idString = node.Attributes["id"]!.InnerText;
            if (String.IsNullOrEmpty(idString) == true)
            {
                return IdentifierService.GetNewIdentifier();
            }
            var guid = Guid.Empty;
            if (Guid.TryParse(idString, out guid) == true)
            {
                return guid;
            }
            else
            {
                Logger.Instance.Log.Warn("id is not a uuid: " + idString);
                
                //Try and gather a GUID to use
                guid = IdentifierService.GetNewIdentifier();

                //Add the string value into the UserIds collection
                if (item != null)
                {
                    var userId = new UserId("renbetra:sourceId", idString);
                    item.UserIds.AddUserId(userId);
                }
                return guid;
            }
        }

        private long GetVersionAttribute(XmlNode node)
        {
            XmlAttribute? attrib = node.Attributes!["version"];
            if (attrib == null)
            {
                return 0;
            }
            return ParseVersionString(attrib.InnerText);
        }

        /// <summary>
        /// Keeps only the part before the first dot, so "7.0" and "7.12" both give 7. A leading
        /// dot, as in ".5", is not cut off, so parsing fails. Text that does not parse gives 0 and
        /// a warning.
        /// </summary>
        internal static long ParseVersionString(string s)
        {
            //If it is "7.0", just truncate the suffix
            var indexOf = s.IndexOf('.');
            if (indexOf > 0)
            {
                s = s.Substring(0, indexOf);
            }

            long val = 0;
            if (long.TryParse(s, out val) == true)
            {
                return val;
            }
            
            Logger.Instance.Log.Warn("version is not a long: " + s);
            return val;
        }

        private DateTime? GetVersionDateAttribute(XmlNode node)
        {
            XmlAttribute? attrib = node.Attributes!["versionDate"];
            if (attrib == null)
            {
                return null;
            }

            var s = attrib.InnerText;
            DateTime dt;
            if (DateTime.TryParse(s, out dt) == true)
            {
                // Parsing uses the current culture, and the result is then marked as UTC without
                // conversion.
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
            else
            {
                Logger.Instance.Log.Warn("versionDate is not a DateTime: " + s);
                return dt;
            }
        }

        private string GetAgencyAttribute(XmlNode node)
        {
            if (node.Attributes!["agency"] == null)
            {
                return null;
            }
            return node.Attributes!["agency"]!.InnerText;
        }

        private bool GetIsPublishedAttribute(XmlNode node)
        {
            if (node.Attributes!["isPublished"] == null)
            {
                return false;
            }
            // XmlConvert accepts only "true", "false", "1" and "0". Any other text throws here.
            return XmlConvert.ToBoolean(node.Attributes!["isPublished"]!.InnerText);
        }



        public Collection<string> GetLanguagesFromXml(XmlElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException("element");
            }

            // The path starts with "//", so it searches the whole owner document and not only this
            // element. NsManager must map the xml prefix.
            XmlNodeList nodeList = element.SelectNodes("//*[@xml:lang]", NsManager)!;
            Collection<string> languages = new Collection<string>();
            foreach (XmlNode node in nodeList)
            {
                string val = node.Attributes!["xml:lang"]!.Value;
                // Each language is kept once, in the order it first appears.
                if (languages.Contains(val) == false)
                {
                    languages.Add(val);
                }
            }
            return languages;
        }

    }
}
