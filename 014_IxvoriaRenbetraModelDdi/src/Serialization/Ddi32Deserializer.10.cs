using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        protected void AddVersionInfo(XElement element, IVersionable item)
        {
            item.Identifier = GetItemId(element, item);
            item.Version = GetItemVersion(element);
            item.AgencyId = GetItemAgency(element);
            // A missing isPublished attribute counts as unpublished.
            item.IsPublished = (bool?)element.Attribute("isPublished") ?? false;

            if (item.AgencyId is null)
            {
                var urn = (string)element.Element(NamespaceReusable + "URN");
            }

            foreach (var userId in GetUserIds(element))
            {
                item.UserIds.Add(userId);
            }

            var versionDateAttribute = GetVersionDateAttribute(element);
            // The kind is set to UTC again here; GetVersionDateAttribute already returns UTC, so
            // this keeps the stored kind fixed.
            if (versionDateAttribute != null)
                item.VersionDate = DateTime.SpecifyKind(versionDateAttribute.Value, DateTimeKind.Utc);

            item.VersionResponsibility = (string)element.Element(NamespaceReusable + "VersionResponsibility");

            var versionRationaleElement = element.Element(NamespaceReusable + "VersionRationale");
            PopulateInternationalString(versionRationaleElement, NamespaceReusable + "RationaleDescription", item.VersionRationale);

            item.BasedOn = GetBasedOn(element.Element(NamespaceReusable + "BasedOnObject"));

            // Related-material references are read only for DDI 3.3 documents.
            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                foreach (var refEl in element.Elements(NamespaceReusable + "RelatedOtherMaterialReference"))
                {
                    var reference = GetReference(refEl);
                    // Each reference becomes a cached OtherMaterial, which may be an empty
                    // placeholder until its own element is read.
                    if (reference != null)
                        item.OtherMaterials.Add(GetOtherMaterial33(reference));
                }
            }
        }

        private BasedOn GetBasedOn(XElement element)
        {
            if (element == null)
                return null;

            var basedOn = new BasedOn();
            basedOn.Items.Merge(GetTypedReferences(element.Elements(NamespaceReusable + "BasedOnReference")));
            PopulateInternationalString(element, NamespaceReusable + "BasedOnRationaleDescription", basedOn.Description);
            basedOn.Code = GetCodeValueType(element.Element(NamespaceReusable + "BasedOnRationaleCode"));
            return basedOn;
        }

        /// <summary>
        /// A missing or empty ID gets a fresh identifier. An ID that is not a GUID also gets a
        /// fresh one, and when an item is given, the source text is kept as a "renbetra:sourceId"
        /// user ID so the original value survives.
        /// </summary>
        private Guid GetItemId(XElement element, IIdentifiable? item)
        {
            string? id = (string?)element.Element(NamespaceReusable + "ID");
            if (string.IsNullOrEmpty(id))
                return IdentifierService.GetNewIdentifier();

            var guid = Guid.Empty;
            if (Guid.TryParse(id, out guid))
                return guid;

            Utility.Logger.Instance.Log.Warn("id is not a uuid: " + id);
            guid = IdentifierService.GetNewIdentifier();
            if (item != null)
            {
                var userId = new UserId("renbetra:sourceId", id);
                item.UserIds.AddUserId(userId);
            }

            return guid;
        }

        internal static long ParseVersionString(string s)
        {
            var dot = s.IndexOf('.');
            if (dot > 0)
                s = s.Substring(0, dot); // Renbetra supports semantic version strings at item level (1.0.0.3 for example)

            var version = 0L;
            if (long.TryParse(s, out version))
                return version;

            Utility.Logger.Instance.Log.Warn("version is not a long: " + s);
            return version;
        }

        private long GetItemVersion(XElement element)
        {
            var versionString = (string)element.Element(NamespaceReusable + "Version");
            if (versionString == null)
                return 0;

            var version = ParseVersionString(versionString);
            return version;
        }

        private string? GetItemAgency(XElement element)
        {
            var agency = (string?)element.Element(NamespaceReusable + "Agency");
            if (agency == null)
                return agency;
            // Interned because the same agency string repeats across many items, so equal values
            // share one instance.
            agency = string.Intern(agency);

            return agency;
        }

        /// <summary>
        /// The string is read as UTC when it carries no offset and converted to UTC when it does,
        /// so "2020-01-01T10:00:00+02:00" becomes 08:00 UTC. An unparsable value is logged and
        /// treated as absent.
        /// </summary>
        private DateTime? GetVersionDateAttribute(XElement element)
        {
            var s = (string)element.Attribute("versionDate");
            if (string.IsNullOrEmpty(s))
                return null;

            DateTime versionDateTime;

            bool cursed = DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out versionDateTime);
            if (cursed)
                return DateTime.SpecifyKind(versionDateTime, DateTimeKind.Utc);

            Utility.Logger.Instance.Log.Warn("versionDate is not a DateTime: " + s);
            return null;
        }

        internal UserAttribute GetUserAttribute(XElement element)
        {
            UserAttribute userAttribute = new UserAttribute();
            userAttribute.Key = GetCodeValueType(element.Element(NamespaceReusable + "AttributeKey"));
            userAttribute.Value = GetCodeValueType(element.Element(NamespaceReusable + "AttributeValue"));
            // A missing AttributeValue becomes an empty CodeValue, so the Value is never null,
            // while the Key may still be null.
            if (userAttribute.Value is null)
                userAttribute.Value = new CodeValue();
            return userAttribute;
        }

        protected IEnumerable<CodeValue> GetCodeValueTypes(IEnumerable<XElement> elements)
        {
            if (elements is null)
                yield break;

            foreach (var element in elements)
                yield return GetCodeValueType(element);
        }

        /// <summary>
        /// Returns null for a missing element, so callers decide whether absence is allowed; an
        /// empty element still yields a CodeValue with an empty Value.
        /// </summary>
        internal virtual CodeValue? GetCodeValueType(XElement? element)
        {
            if (element == null)
                return null;

            return new CodeValue {
                Value = (string)element,
                Language = (string?)element.Attribute(XNamespace.Xml + "lang"),
                CodeListId = (string?)element.Attribute("codeListID"),
                CodeListName = (string?)element.Attribute("codeListName"),
                CodeListAgency = (string?)element.Attribute("codeListAgencyName"),
                CodeListVersion = (string?)element.Attribute("codeListVersionID"),
                OtherValue = (string?)element.Attribute("otherValue"),
                CodeListUrn = (string?)element.Attribute("codeListURN"),
            };
        }

        private IEnumerable<UserId> GetUserIds(XElement element)
        {
            foreach (var e in element.Elements(NamespaceReusable + "UserID"))
            {
                var type = (string)e.Attribute("typeOfUserID");
                var version = (string)e.Attribute("userIDVersion");
                var value = (string)e;
                // User IDs missing either the type attribute or the text are skipped; the version
                // is optional.
                if (type != null && value != null)
                {
                    var userId = new UserId(type, value);
                    if (version != null)
                        userId.Version = version;
                    yield return userId;
                }
            }
        }

        private T GetSillyGroupRelationshipFromAttribute<T>(XElement element, string attributeName)
        {
            var attribute = element.Attribute(attributeName);
            if (attribute != null)
            {
                int value = 0;
                // The first character of the attribute is skipped and the rest is read as the
                // enum's number, so "s3" gives 3; a value of one character or less, or a
                // non-numeric remainder, falls back to the enum's 0 member.
                if (attribute.Value.Length > 1 && Int32.TryParse(attribute.Value.Substring(1), out value))
                    return (T)Enum.ToObject(typeof(T), value);
            }
            return (T)Enum.ToObject(typeof(T), 0);
        }

        /// <summary>
        /// Returns the single cached instance for this identifier, so every reference to the same
        /// material shares one object. A new entry starts unpopulated and is filled in later by
        /// Populate33.
        /// </summary>
        protected OtherMaterial GetOtherMaterial33(IdentifierTriple triple)
        {
            if (triple == null) return null;

            OtherMaterial item;
            if (ItemCache.TryGetItem(triple, out item))
                return item;

            item = new OtherMaterial { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }

        public OtherMaterial GetOtherMaterial33(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetOtherMaterial33(versionInfo);
            // An item that is already populated is returned as is, so reading the same element
            // twice does not add user IDs or attributes a second time.
            if (item.IsPopulated) return item;

            // Property events stay off while the fields are filled in, so listeners see only the
            // finished item.
            item.SuspendPropertyEvents();
            Populate33(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate33(XElement element, OtherMaterial item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            item.MaterialType = GetCodeValueType(element.Element(NamespaceReusable + "TypeOfMaterial"));
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);

            var externalUrlString = (string)element.Element(NamespaceReusable + "ExternalURLReference");
            if (externalUrlString != null)
            {
                Uri url = null;
                // A string that does not form a valid URI is dropped quietly and leaves
                // UrlReference as it was.
                if (Uri.TryCreate(externalUrlString, UriKind.RelativeOrAbsolute, out url))
                    item.UrlReference = url;
            }

            var externalUrnString = (string)element.Element(NamespaceReusable + "ExternalURNReference");
            if (externalUrnString != null)
            {
                Uri urn = null;
                if (Uri.TryCreate(externalUrnString, UriKind.RelativeOrAbsolute, out urn))
                    item.UrnReference = urn;
            }

            item.MimeType = (string)element.Element(NamespaceReusable + "MIMEType");
            // Read through int? before widening, so a size above Int32.MaxValue fails to parse
            // here rather than fitting the long property; a missing element leaves null.
            item.SizeInBytes = (long?)(int?)element.Element(NamespaceReusable + "SizeInBytes");

            // Set last, so a failure partway through leaves the item marked unpopulated.
            item.IsPopulated = true; // done!
        }
        internal static char[] ColonSeperator = { ':' };

        static private char[] bcp47TagSeparator = { '-' };
        UserAttribute GetUserAttributeFromElement(XElement x)
        {
            return GetUserAttribute(x);
        }
    }
}
