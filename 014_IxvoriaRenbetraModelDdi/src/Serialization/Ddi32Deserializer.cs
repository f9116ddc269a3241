/*
 * Turns DDI 3.2 XML, and DDI 3.3 where SchemaVersion says so, into model objects, and can first
 * rewrite a document's non-GUID identifiers into GUIDs. Each item type has two entry points. A
 * triple overload returns the cached instance for an agency/ID/version triple, or stores a new
 * unpopulated stub. An element overload takes that instance and, unless it is already populated,
 * fills it through Populate with property events suspended. A reference therefore resolves to a
 * stub that a later inline definition fills in place, and the shared ItemCache is what joins the
 * object graph together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Threading;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Collections;
using System.Data.Common;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Contains logic for deserilizing DDI 3.2 into the Model object.
    /// </summary>
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Shared store of every cached item this deserializer builds, keyed by identifier triple.
        /// Each triple overload looks here before creating a stub. That lookup is how a reference
        /// read before its target's definition ends up pointing at the same object the definition
        /// later fills. The field stays null until a constructor or the setter supplies a cache, or
        /// until the ItemCache getter creates one on first read.
        /// </summary>
        private ItemCache itemCache;
        /// <summary>
        /// Taken only by the ItemCache getter when it creates a cache on first read. The
        /// constructor and the setter assign the field without it.
        /// </summary>
        private object itemCacheLock = new object();

        /// <summary>
        /// Construct an instance of Ddi32Deserializer.
        /// </summary>
        public Ddi32Deserializer()
        {
            // Both constructors reach this call, because the cache-taking overload chains through
            // this(). Namespace setup therefore always runs before the cache is assigned and
            // before any element is read.
            Set32Namespaces();
        }

        /// <summary>
        /// Construct an instance of Ddi32Deserializer, with the specified cache.
        /// </summary>
        public Ddi32Deserializer(ItemCache itemCache)
            : this()
        {
            // Rejected here because a null field would not fail later. The ItemCache getter would
            // quietly build a new empty cache, and the caller's cache would never receive the
            // loaded items.
            if (itemCache == null)
                throw new ArgumentNullException("itemCache");

            // Items loaded by this instance now go into the caller's cache. Several deserializers,
            // or repeated loads, can then resolve references against the same objects.
            this.itemCache = itemCache;
        }

        /// <summary>
        /// Cache for object loaded.
        /// </summary>
        public ItemCache ItemCache
        {
            // Lazy creation when neither a constructor nor the setter supplied a cache. Every Get
            // method reads ItemCache directly and relies on getting a non-null cache back.
            get
            {
                // Thread safe, see https://msdn.microsoft.com/en-us/library/ff650316.aspx
                if (itemCache == null)
                {
                    lock (itemCacheLock)
                    {
                        // Checked again after the lock is taken. A thread that waited while
                        // another thread created the cache finds the field set and reuses that
                        // cache, instead of replacing it and losing items already stored.
                        if (itemCache == null)
                        {
                            itemCache = new ItemCache();
                            // A full memory fence after the store of the new cache. Memory
                            // accesses on this thread are not reordered across this point.
                            Thread.MemoryBarrier();
                        }
                    }
                }
                return itemCache;
            }
            set
            {
                // Null is refused for the same reason as in the constructor: on the next read the
                // getter would silently replace it with an empty cache.
                if (value == null)
                    throw new ArgumentNullException("value");

                // Replacing the cache does not move items. Stubs already handed out stay in the
                // old cache, and later lookups only find what the new cache holds.
                itemCache = value;
            }
        }

        /// <summary>
        /// Rewrite DDI identifiers that are not Guids with Guids, replacing all references
        /// in the document to use the new identifiers.
        /// </summary>
        /// <param name="doc">The DDI to alter identifiers in.</param>
        /// <param name="format">The file format to parse.</param>
        /// <param name="identifierService">An optional identifier service to use for identifier creation.</param>
        /// <returns></returns>
        public HarmonizationResult HarmonizeIdentifiers(XDocument doc, DdiFileFormat format, IIdentifierService identifierService = null)
        {
            // Problems are collected in the result rather than thrown. Callers read Success and
            // Errors afterwards, and any rewriting done before an error stays in the document.
            HarmonizationResult result = new HarmonizationResult();

            // Check if the DDI schema versions matches the format provided
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                // Under DDI32 only the 3.2 formats pass, and under DDI33 only the 3.3 formats. For
                // any other SchemaVersion value neither branch runs, and harmonization goes ahead
                // without a format check.
                if (format != DdiFileFormat.Ddi32 && format != DdiFileFormat.Ddi32Fragment)
                {
                    result.AddError("The XML Document does not use DDI version 3.2.");
                    // The document is left untouched. The early return also skips the Success
                    // assignment at the end.
                    return result;
                }
            }
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                if (format != DdiFileFormat.Ddi33 && format != DdiFileFormat.Ddi33Fragment)
                {
                    result.AddError("The XML Document does not use DDI version 3.3.");
                    return result;
                }
            }

            XElement root = doc.Root;

            // Namespaces are important, otherwise the children will be in no namespace, and will be ignored
            XmlNamespaceManager nsManager = GetNamespaceManager();

            // Query the document for IsVersionable, IsMaintainable, or IsIdentifiable entries
            IEnumerable<XElement> versionableItems = root.XPathSelectElements("//*[@isVersionable]", nsManager);
            // Each query matches every element in the document that carries the marker attribute,
            // at any depth and whatever the attribute's value. The four sets are handled in
            // separate passes below.
            IEnumerable<XElement> maintainableItems = root.XPathSelectElements("//*[@isMaintainable]", nsManager);
            IEnumerable<XElement> identifiableItems = root.XPathSelectElements("//*[@isIdentifiable]", nsManager);
            IEnumerable<XElement> references = root.XPathSelectElements("//*[@isReference]", nsManager);
            // Maps each original non-GUID identifier text, or composite parent.child text, to the
            // GUID that replaced it. The identification passes fill it and the reference pass
            // reads it, so within one call the same text always receives the same GUID.
            Dictionary<string, Guid> mapped = new Dictionary<string, Guid>();
            // The inverse of mapped, from GUID back to original text. The identification pass uses
            // it to recover a maintainable parent's original ID after that parent's ID element has
            // already been overwritten with a GUID.
            Dictionary<Guid, string> mappedReverse = new Dictionary<Guid, string>();
            // Maintainables run first. Their GUIDs are then in mappedReverse before versionable
            // and identifiable children with maintainable-scoped IDs look up their enclosing
            // maintainable to build a composite key.
            RewriteIdentification(mapped, mappedReverse, maintainableItems, result, DdiSeparatedIdentificationType.Maintainable, format, identifierService);
            RewriteIdentification(mapped, mappedReverse, versionableItems, result, DdiSeparatedIdentificationType.Versionable, format, identifierService);
            RewriteIdentification(mapped, mappedReverse, identifiableItems, result, DdiSeparatedIdentificationType.Identifiable, format, identifierService);
            // References run last, after every identification pass has filled mapped. A reference
            // to text that no pass mapped is reported as an error; it is not given a new GUID.
            RewriteReference(mapped, mappedReverse, references, result);

            // Success is true only when no error was recorded. ItemsRenamed and the rewritten XML
            // are kept either way.
            result.Success = result.Errors.Count == 0;

            return result;
        }

        /// <summary>
        /// Parse the specified XML File, creating objects from the markup.
        /// </summary>
        /// <param name="doc">The XML Document representing a DDI Fragment file.</param>
        public FragmentInstance LoadFragments(XDocument doc)
        {
            // The result holds every parsed item in Items. The ones named by a TopLevelReference
            // are also added to TopLevelItems.
            FragmentInstance instance = new FragmentInstance();

            try
            {
                // doc.Elements yields only the root, so the root itself must be a FragmentInstance
                // in the instance namespace. A FragmentInstance nested deeper is not found, and
                // the exception below is thrown.
                var fragmentInstance = doc.Elements(NamespaceInstance + "FragmentInstance").FirstOrDefault();
                if (fragmentInstance == null)
                    throw new InvalidOperationException("Fragment file must begin with a FragmentInstance.");

                // One formatter serves the whole loop. It turns each child element into a
                // versionable with the help of this deserializer.
                DdiItemFormatter formatter = new DdiItemFormatter();

                // Filled during the same pass as the items. The top-level sort therefore waits
                // until the loop ends, when every reference is known.
                List<IdentifierTriple> topLevelReferences = new List<IdentifierTriple>();
                foreach (var item in fragmentInstance.Elements())
                {
                    // TopLevelReference children are not items. They only mark which items are top
                    // level, so they are recorded and skipped.
                    if (item.Name == NamespaceInstance + "TopLevelReference")
                    {
                        IdentifierTriple triple = GetReference(item);
                        topLevelReferences.Add(triple);
                        continue;
                    }

                    IVersionable versionable;
                    // For DDI 3.3 the cast changes the static type of the argument, and C# uses
                    // the static type to choose a GetItem overload. When this instance is not a
                    // Ddi33Deserializer, the overload taking this class is used instead.
                    if (SchemaVersion == DdiSchemaVersion.DDI33)
                    {
                        Ddi33Deserializer ddi33 = this as Ddi33Deserializer;
                        if (ddi33 != null)
                        {
                            versionable = formatter.GetItem(item, ddi33);
                        }
                        else
                        {
                            versionable = formatter.GetItem(item, this);
                        }
                    }
                    else
                    {
                        versionable = formatter.GetItem(item, this);
                    }
                    // Loading sets many properties. Clearing IsDirty afterwards makes a freshly
                    // loaded item read as unmodified.
                    versionable.IsDirty = false;
                    instance.Items.Add(versionable);
                }

                // Sort the instance into items and top level items
                foreach (var item in instance.Items)
                {
                    // Membership uses IdentifierTriple equality in a linear scan of the list for
                    // each item. An item that matches no TopLevelReference stays only in Items,
                    // and a TopLevelReference that matches no item adds nothing.
                    if (topLevelReferences.Contains(item.CompositeId))
                        instance.TopLevelItems.Add(item);
                }

                return instance;
            }
            catch (Exception ex)
            {
                // Every failure is logged here, including the missing-FragmentInstance case above,
                // and rethrown as an InvalidOperationException. Its message ends with the original
                // message, and the original exception is kept as the inner exception.
                Logger.Instance.Log.Warn("Could not load the file or XML fragments for DDI validation.", ex);
                throw new InvalidOperationException("Fragment file could not be loaded correctly, ensure Designer is the latest version. " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Reads a URN element's text and inserts Agency, ID and Version siblings after it. The URN
        /// element itself stays in place; the caller removes it. Returns false and records an error
        /// against the URN element when the part count does not fit the URN style.
        /// </summary>
        private bool ConvertUrnToCompositeId(XElement urnElement, HarmonizationResult result)
        {
            // Detect deprecated urns, without the version
            string typeOfIdentifier = (string)urnElement.Attribute("typeOfIdentifier") ?? "Canonical";
            
            // Empty segments are dropped, so doubled colons do not count as parts. A canonical
            // value urn:ddi:agencyA:abc:3 splits into five parts: urn, ddi, agencyA, abc, 3.
            string[] urnSeperators = urnElement.Value.Split(ColonSeperator, StringSplitOptions.RemoveEmptyEntries);

            if (typeOfIdentifier == "Canonical")
            {
                // A missing typeOfIdentifier counts as Canonical, so an unmarked URN must have
                // exactly five parts.
                if (urnSeperators.Length != 5)
                { // Urn is urn:ddi:agency:id:version
                    result.AddError("A Canonical URN must have 5 parts, urn:ddi:agency:id:version", urnElement);
                    return false;
                }
            }

            // <DataCollection urn="urn:ddi:ddi.da:ddiws_test:5">
            if (typeOfIdentifier == "Deprecated")
            {
                // Deprecated URNs come in two shapes, told apart only by their part count.
                if (urnSeperators.Length != 8 && urnSeperators.Length != 6)
                {
                    result.AddError("A Deprecated URN must have 6 or 8 parts", urnElement);
                    return false;
                }
            }

            // Read the parts of the URN
            string agency = null;
            string identifier = null;
            string version = null;

            if (typeOfIdentifier == "Deprecated")
            {
                // Eight parts: the agency is at index 2, the ID is indexes 4 and 6 joined with a
                // dot, and the version is at index 7. For p0:p1:...:p7 this gives agency p2, ID
                // p4.p6 and version p7.
                if (urnSeperators.Length == 8)
                {
                    agency = urnSeperators[2];
                    identifier = urnSeperators[4] + "." + urnSeperators[6];
                    version = urnSeperators[7];
                }

                // Six parts: the agency is at index 2, the ID at 4 and the version at 5. Index 3
                // is not used.
                if (urnSeperators.Length == 6)
                {
                    agency = urnSeperators[2];
                    identifier = urnSeperators[4];
                    version = urnSeperators[5];
                }
            }

            // In the canonical example above this gives agency agencyA, ID abc and version 3.
            if (typeOfIdentifier == "Canonical")
            {
                agency = urnSeperators[2];
                identifier = urnSeperators[3];
                version = urnSeperators[4];
            }

            // Append new elements inline.
            XElement agencyElement = new XElement(NamespaceReusable + "Agency");
            agencyElement.Value = agency;

            XElement identifierElement = new XElement(NamespaceReusable + "ID");
            identifierElement.Value = identifier;

            XElement versionElement = new XElement(NamespaceReusable + "Version");
            versionElement.Value = version;

            // Each AddAfterSelf inserts directly after the URN element. Adding Version, then ID,
            // then Agency therefore leaves the sibling order URN, Agency, ID, Version.
            urnElement.AddAfterSelf(versionElement);
            urnElement.AddAfterSelf(identifierElement);
            urnElement.AddAfterSelf(agencyElement);

            return true;
        }

        /// <summary>
        /// Points every reference at the GUID the identification passes chose for its target.
        /// URN-only references are split into parts first, versions are cut down to whole numbers,
        /// and any non-GUID ID that mapped does not hold is reported.
        /// </summary>
        private void RewriteReference(Dictionary<string, Guid> mapped, Dictionary<Guid, string> mappedReverse, IEnumerable<XElement> references, HarmonizationResult result)
        {
            foreach (XElement reference in references)
            {
                XElement urn = reference.Element(NamespaceReusable + "URN");

                // Missing the agency id, meaning we're dealing with a urn
                XElement agency = reference.Element(NamespaceReusable + "Agency");
                // A reference without an Agency element is treated as URN-only. When its URN
                // cannot be split, the error is already recorded and the reference is skipped with
                // its URN intact.
                if (agency == null)
                {
                    // Load urn into componentized id
                    if (!ConvertUrnToCompositeId(urn, result))
                        continue;

                    // agency is now inline
                    agency = reference.Element(NamespaceReusable + "Agency");
                }
                // Once Agency, ID and Version exist as elements, the URN is removed so the
                // reference does not carry two forms of the same identity.
                if (urn != null && urn.Parent != null)
                    urn.Remove();

                XElement identifier = reference.Element(NamespaceReusable + "ID");
                string identifierString = (string)identifier;
                string version = (string)reference.Element(NamespaceReusable + "Version");

                // Both spellings of the first version become 1. This matches the rewrite applied
                // to the items the references point at.
                if (version == "1.0.0" || version == "1.0")
                {
                    reference.Element(NamespaceReusable + "Version").Value = "1";
                    version = "1";
                }

                // Remove minor version from DdiReference version
                long longVersion = 1;
                // A version that is not already a whole number is cut to its leading part. For
                // 3.1, long.TryParse fails and sets 0; the split then gives 3 and 1, and 3 is
                // parsed, so Version becomes 3. Text with no dot keeps the 0 from the failed
                // parse, and 0 is written back.
                if (!long.TryParse(version, out longVersion))
                {
                    string[] versionSplit = version.Split(new string[] { "." }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (versionSplit.Length > 1)
                    {
                        long.TryParse(versionSplit[0], out longVersion);
                    }
                    reference.Element(NamespaceReusable + "Version").Value = longVersion.ToString();
                }

                Guid check = Guid.Empty;
                // IDs that already parse as GUIDs are left alone. Only text IDs are looked up.
                if (!Guid.TryParse(identifierString, out check))
                {
                    // Direct hit: this text was the ID of an item rewritten earlier in this call.
                    if (mapped.ContainsKey(identifierString))
                    {
                        identifier.Value = mapped[identifierString].ToString();
                    }
                    else
                    {

                        // Search for a maintainable ID as the parent of the identifier reference
                        string parentId = (string)reference.Elements(NamespaceReusable + "MaintainableObject").Elements(NamespaceReusable + "MaintainableID").FirstOrDefault();
                        // A second chance for maintainable-scoped IDs. The key is MaintainableID,
                        // a dot, then ID, for example Survey.Q1. This is the same composite form
                        // the identification pass records for children of a maintainable.
                        if (mapped.ContainsKey(parentId + "." + identifierString))
                        {
                            identifier.Value = mapped[parentId + "." + identifierString].ToString();
                        }
                        else
                        {
                            // An unresolved reference is reported together with its element and
                            // keeps its text ID.
                            result.AddError("Reference to unknown item id: " + identifierString, reference);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gives every item in the set a GUID, reusing one already chosen for the same text. Along
        /// the way it converts URN-only items, fills blank agencies, normalizes versions and builds
        /// composite IDs for maintainable-scoped children. When the ID or the version changed, it
        /// also leaves a renbetra:sourceId user ID after Version.
        /// </summary>
        private void RewriteIdentification(Dictionary<string, Guid> mapped, Dictionary<Guid, string> mappedReverse, IEnumerable<XElement> items, HarmonizationResult result, DdiSeparatedIdentificationType seperateIdClass, DdiFileFormat fileFormat, IIdentifierService identifierService = null)
        {
            foreach (XElement item in items)
            {
                // Set by any change to the item. ItemsRenamed therefore counts items touched, once
                // per item, however many changes that item had.
                bool resolveAttribute = false;

                // A missing scopeOfUniqueness attribute counts as Agency.
                string scopeOfUniqueness = (string)item.Attribute("scopeOfUniqueness") ?? "Agency";
                // Maintainables must be unique within their agency. An item that breaks this is
                // reported and left unchanged.
                if (seperateIdClass == DdiSeparatedIdentificationType.Maintainable && scopeOfUniqueness != "Agency")
                {
                    result.AddError("A <maintainableID> element can only have 'scopeOfUniqueness' equal to 'Agency'", item);
                    continue;
                }

                else if (fileFormat == DdiFileFormat.Ddi32Fragment && scopeOfUniqueness != "Agency")
                {
                    // In the Ddi32Fragment format every item must be unique within its agency.
                    // Maintainable-scoped IDs are refused here rather than turned into composite
                    // IDs.
                    result.AddError("DDI Fragment files must have 'scopeOfUniqueness' equal to 'Agency'", item);
                    continue;
                }

                XElement urn = item.Element(NamespaceReusable + "URN");

                // Missing the agency id, meaning we're dealing with a urn
                XElement agency = item.Element(NamespaceReusable + "Agency");
                // A missing Agency element means the identity exists only as a URN. After a
                // successful split, Agency, ID and Version exist as siblings and are read like any
                // other item's. The URN element is removed later, and only on the branches that
                // rewrite something.
                if (agency == null)
                {
                    // Convert urn to a componentized Ddi reference.
                    if (!ConvertUrnToCompositeId(urn, result))
                        continue;

                    // agency is now inline
                    agency = item.Element(NamespaceReusable + "Agency");
                }

                // The agency text is used twice below: for the blank check, and as input to the
                // identifier service.
                string agencyId = (string)agency;

                // Use the default design agency if the provided agency is null or whitespace
                if (string.IsNullOrWhiteSpace(agencyId))
                {
                    // A blank agency is replaced with IdentifiableBase.DefaultAgencyId both in the
                    // XML and in agencyId. The GUID created below is therefore requested for the
                    // default agency.
                    agencyId = IdentifiableBase.DefaultAgencyId;
                    agency.Value = agencyId;
                    resolveAttribute = true;
                }

                string identifier = (string)item.Element(NamespaceReusable + "ID");
                XElement version = item.Element(NamespaceReusable + "Version");
                string versionValue = (string)version;

                // Ensure that Version '1.0' and '1.0.0', are upgraded to '1'
                if (versionValue == "1.0.0" || versionValue == "1.0")
                {
                    // versionValue is updated as well. The whole-number check further down then
                    // sees 1, does not rewrite the version again and does not record it in the
                    // source user ID.
                    version.Value = "1";
                    versionValue = "1";

                    // Version 1.0 can arrive through a URN. The URN is removed because its text no
                    // longer matches the rewritten Version element.
                    if (urn != null && urn.Parent != null)
                        urn.Remove();

                    resolveAttribute = true;
                }

                // Check for composite identifier during an MaintainableID or VersionableId parse
                if (seperateIdClass != DdiSeparatedIdentificationType.Maintainable && scopeOfUniqueness == "Maintainable")
                {
                    // An ID that already contains a dot is treated as composite and used as it
                    // stands.
                    if (identifier.Contains("."))
                    {
                        scopeOfUniqueness = "Agency";
                    }
                    else
                    {
                        // Load the parent, and append it to the front of the ID.
                        XElement current = item.Parent;
                        // Climbs the ancestors to the nearest element marked isMaintainable. If
                        // none is found, the ID stays without a prefix.
                        while (current != null)
                        {
                            if ((bool?)current.Attribute("isMaintainable") == true)
                            {
                                string parentIdentifier = (string)current.Element(NamespaceReusable + "ID");
                                Guid parentGuid;
                                // The parent's ID may already be a GUID written by the
                                // maintainable pass. mappedReverse turns it back into its original
                                // text, so the composite key is built from text and not from the
                                // GUID. A parent whose ID was a GUID from the start is not in the
                                // map, and its GUID text is used as the prefix.
                                if (Guid.TryParse(parentIdentifier, out parentGuid))
                                {
                                    if (mappedReverse.ContainsKey(parentGuid))
                                    {
                                        parentIdentifier = mappedReverse[parentGuid];
                                    }
                                }

                                // For example, a child Q1 under a maintainable whose original ID
                                // was Survey becomes Survey.Q1. RewriteReference builds the same
                                // key from MaintainableID and ID.
                                identifier = parentIdentifier + "." + identifier;
                                scopeOfUniqueness = "Agency";
                                break;
                            }
                            current = current.Parent;
                        }
                    }
                }

                Guid check = Guid.Empty;
                // The GUID check uses the possibly composite identifier. A composite text such as
                // Survey.Q1 never parses as a GUID and always goes through the mapping below.
                bool identifierIsGuid = Guid.TryParse(identifier, out check);
                if (!identifierIsGuid)
                {
                    // Text already mapped in this call reuses its GUID. Two items with the same
                    // text, or the same composite key, share one identifier.
                    if (!mapped.TryGetValue(identifier, out check))
                    {
                        // A service passed by the caller takes priority. Otherwise the static
                        // IdentifierService produces the GUID from the agency and the text.
                        if (identifierService != null)
                        {
                            check = identifierService.GetNewIdentifier(agencyId, identifier);
                        }
                        else
                        {
                            check = IdentifierService.GetNewIdentifier(agencyId, identifier);
                        }

                        // Both directions are recorded before the next item is processed. Later
                        // parent lookups and references therefore see this mapping.
                        mapped[identifier] = check;
                        mappedReverse[check] = identifier;
                    }

                    // The ID element receives the GUID even when the text was composite. The
                    // composite form survives only as the map key and in the source user ID added
                    // below.
                    item.Element(NamespaceReusable + "ID").Value = check.ToString();
                    if (urn != null && urn.Parent != null)
                        urn.Remove();

                    resolveAttribute = true;
                }

                // Remove minor version from Ddi version.
                long longVersion = 1;
                // The same cut as for references: 2.1 becomes 2, and text with no dot becomes 0.
                bool versionIsLong = long.TryParse(versionValue, out longVersion);
                if (!versionIsLong)
                {
                    string[] versionSplit = versionValue.Split(new string[] { "." }, System.StringSplitOptions.RemoveEmptyEntries);
                    if (versionSplit.Length > 1)
                    {
                        long.TryParse(versionSplit[0], out longVersion);
                    }

                    item.Element(NamespaceReusable + "Version").Value = longVersion.ToString();
                    if (urn != null && urn.Parent != null)
                        urn.Remove();

                    resolveAttribute = true;
                }

                // A renbetra:sourceId user ID goes right after Version whenever the ID or version
                // was changed. It holds the source identifier, and holds the source version only
                // when that version was not a whole number.
                if (!identifierIsGuid || !versionIsLong)
                {
                    // The user ID records identifier, which at this point may be the composite
                    // parent.child text rather than the element's own ID text.
                    UserId oldId = new UserId("renbetra:sourceId", identifier);
                    if (!versionIsLong)
                    {
                        // Only an irregular version such as 2.1 is recorded here. 1.0 and 1.0.0
                        // were already turned into 1 above, so they count as whole numbers.
                        oldId.Version = versionValue;
                    }
                    // The element shape comes from Ddi32Serializer for the current SchemaVersion.
                    // It is inserted after the Version element read again from the item.
                    XElement uid = Ddi32Serializer.GetUserIdType(oldId, SchemaVersion);
                    version = item.Element(NamespaceReusable + "Version");
                    version.AddAfterSelf(uid);
                }

                if (resolveAttribute)
                {
                    result.ItemsRenamed++;
                }
            }
        }

        /// <summary>
        /// Triple half of the stub pattern that every cached item type follows. A null triple gives
        /// null, and a cached ActionActivity is returned as it is. Otherwise a new one with
        /// IsPopulated false is stored under the triple before it is returned. Because the stub is
        /// stored before any population, references read later, including ones that loop back,
        /// reach this same instance.
        /// </summary>
        internal ActionActivity GetActionActivity(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            ActionActivity instance;
            if (ItemCache.TryGetItem(triple, out instance))
            {
                return instance;
            }

            // A stub carries only its CompositeId. Every other property keeps its default until an
            // element for this triple is populated.
            instance = new ActionActivity
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = instance;
            return instance;
        }

        ///<inheritdoc cref="Ddi32Deserializer.GetActionActivity(System.Xml.Linq.XElement)" />
        public ActionActivity GetActionActivity(XElement element)
        {
            // Element half of the pattern. The triple comes from the element's own ID, Version and
            // Agency, or from its URN when Agency is missing, so an inline definition and the
            // references to it meet in the cache.
            IdentifierTriple triple = GetVersionInfo(element);
            ActionActivity item = GetActionActivity(triple);
            // An item already filled, by an earlier definition of the same triple, is returned
            // without reading this element. The first definition seen wins.
            if (item.IsPopulated) return item;

            // Change notifications are held while Populate sets many properties, and resumed once
            // the item is complete.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills an ActionActivity, which a ComputationItem element becomes in this class. Two user
        /// attribute keys carry JSON for model properties and are consumed; every other attribute
        /// is kept. The description texts, parameters, bindings, aids, instruction and command code
        /// follow.
        /// </summary>
        internal void Populate(XElement element, ActionActivity item)
        {
            AddVersionInfo(element, item);
            foreach (UserAttribute att in GetItemUserAttributes(element, item))
            {
                if (att.Key != null && att.Key.Value == ActionActivity.EditCheckPromptKey)
                {
                    // EditCheckPrompt parses its own JSON, and the attribute is not kept in
                    // UserAttributes.
                    item.EditCheckPrompt.FromJson(att.Value.Value);
                }
                else if (att.Key != null && att.Key.Value == ActionActivity.OutParameterTypeScopeKey)
                {
                    // The value is a JSON object of string pairs. The resulting dictionary
                    // replaces OutParameterScopeTypes as a whole instead of being merged into it.
                    var scopes = JsonConvert.DeserializeObject<Dictionary<string, string>>(att.Value.Value);
                    item.OutParameterScopeTypes = scopes;
                }
                else
                {
                    item.UserAttributes.Add(att);
                }
            }

            // Load any inlined InParameters into the instance.
            var inParamElements = element.Elements(NamespaceReusable + "InParameter");
            var inParams = GetParameters(inParamElements);
            // In-parameters, out-parameters and bindings are merged into the item's existing
            // collections rather than replacing them.
            item.InParameters.Merge(inParams);

            // Load any inlined OutParameters into the instance.
            var outParamElements = element.Elements(NamespaceReusable + "OutParameter");
            var outParams = GetParameters(outParamElements);
            item.OutParameters.Merge(outParams);

            // Load any inlined Bindings into the instance.
            var bindings = GetBindings(element.Elements(NamespaceReusable + "Binding"));
            item.Bindings.Merge(bindings);

            // Description
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            // Label and Description are structured strings, while the construct name is an
            // international string. Each is read from its own element name.
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (XElement externalAid in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // In 3.2 an ExternalAid holds its material inline; in 3.3 it wraps it. The reader
                // therefore depends on SchemaVersion, and any other version adds nothing.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(externalAid));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    // In 3.3 each wrapper yields at most one material: the last OtherMaterial or
                    // OtherMaterialReference child it holds.
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAid));
                }
            }

            // OtherInterviewerInstruction
            XElement ii = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            // Only the first InterviewerInstructionReference is read. The instruction comes back
            // from the cache, possibly as a stub that its own definition fills later.
            if (ii != null)
            {
                IdentifierTriple iiTriple = GetReference(ii);
                InterviewerInstruction obj = GetInterviewerInstruction(iiTriple);
                item.OtherInterviewerInstruction = obj;
            }

            // Action Source Code
            PopulateCommandCodeCommands(element.Element(NamespaceReusable + "CommandCode"), item.ActionSourceCode);

            // Negate the need for further computation
            item.IsPopulated = true;
        }

        /// <summary>
        /// Reads a 3.3 wrapper that holds OtherMaterialReference and inline OtherMaterial children.
        /// Each match overwrites the result, so with several children the last one wins. Children
        /// with other names are ignored, and a wrapper with no match returns null.
        /// </summary>
        protected OtherMaterial GetOtherMaterialsFromWrapper(XElement wrapper)
        {
            if (wrapper == null) return null;

            OtherMaterial other = null;

            foreach (XElement child in wrapper.Elements())
            {
                if (child.Name == NamespaceReusable + "OtherMaterialReference")
                {
                    IdentifierTriple refTriple = this.GetReference(child);
                    // A reference that yields no triple is skipped, and any earlier result stays
                    // in place.
                    if (refTriple == null) continue;
                    other = GetOtherMaterial33(refTriple);
                }
                else if (child.Name == NamespaceReusable + "OtherMaterial")
                {
                    // Inline materials go through the cached 3.3 path, so an inline definition and
                    // a reference to it share one object.
                    other = GetOtherMaterial33(child);
                }
            }

            return other;
        }

        /// <summary>
        /// The plural form of the method above: every material from every wrapper is yielded in
        /// document order, instead of only the last. As an iterator it reads nothing until the
        /// caller enumerates, and it reads again on each enumeration.
        /// </summary>
        protected IEnumerable<OtherMaterial> GetOtherMaterialsFromWrappers(IEnumerable<XElement> wrappers)
        {
            // A null sequence yields nothing rather than throwing.
            if (wrappers == null)
            { yield break; }

            foreach (XElement wrapper in wrappers)
            {
                foreach (XElement child in wrapper.Elements())
                {
                    OtherMaterial other = null;

                    if (child.Name == NamespaceReusable + "OtherMaterialReference")
                    {
                        IdentifierTriple refTriple = this.GetReference(child);
                        if (refTriple == null) continue;
                        other = GetOtherMaterial33(refTriple);
                    }
                    else if (child.Name == NamespaceReusable + "OtherMaterial")
                    {
                        other = GetOtherMaterial33(child);
                    }

                    // A child with another name leaves the variable null and is not yielded.
                    if (other != null)
                    {
                        yield return other;
                    }
                }
            }

            yield break;
        }

        /// <summary>
        /// Stub lookup for Archive, protected. Within this class it is called for ResourcePackage
        /// ArchiveReference children.
        /// </summary>
        protected Archive GetArchive(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            Archive instance;
            if (ItemCache.TryGetItem(triple, out instance))
            {
                return instance;
            }

            instance = new Archive
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = instance;
            return instance;
        }


        ///<inheritdoc cref="Ddi32Deserializer.GetArchive(System.Xml.Linq.XElement)" />
        public Archive GetArchive(XElement element)
        {
            // The same stub-then-populate flow as GetActionActivity(XElement): resolve the triple,
            // return a populated instance unchanged, and otherwise fill it with events suspended.
            IdentifierTriple triple = GetVersionInfo(element);
            Archive item = GetArchive(triple);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills an Archive. Every collection is appended to, so populating the same instance twice
        /// would duplicate entries. The IsPopulated check in GetArchive prevents a second call for
        /// one triple.
        /// </summary>
        internal void Populate(XElement element, Archive item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute att in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(att);
            }

            // Software
            foreach (XElement child in element.Elements(NamespaceReusable + "Software"))
            {
                Software e = GetSoftware(child);
                // A null Software result is not added to the list.
                if (e != null) item.Software.Add(e);
            }

            // Description
            PopulateInternationalString(element, NamespaceArchive + "ArchiveModuleName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // ArchiveSpecific
            foreach (XElement child in element.Elements(NamespaceArchive + "ArchiveSpecific"))
            {
                HoldingInformation holding = GetHoldingInformation(child);
                // A null holding result is not added to the list.
                if (holding != null) item.ArchiveSpecifics.Add(holding);
            }

            foreach (XElement child in element.Elements())
            {
                // Every child is offered to AddReferenceOrInline together with the reference name,
                // the inline name and a resolver for each. The helper decides for each child which
                // form, if either, it matches.
                AddReferenceOrInline(item.OrganizationSchemes, child, NamespaceReusable + "OrganizationSchemeReference", id => GetOrganizationScheme(id), NamespaceArchive + "OrganizationScheme", x => GetOrganizationScheme(x));
            }

            // Lifecycle Event
            XElement lifecycleInformation = element.Element(NamespaceReusable + "LifecycleInformation");
            if (lifecycleInformation != null)
            {
                // Each child of LifecycleInformation is passed to GetLifecycleEvent whatever its
                // element name, and the result is added as it is.
                foreach (XElement child in lifecycleInformation.Elements())
                {
                    LifecycleEvent e = GetLifecycleEvent(child);
                    item.LifecycleEvents.Add(e);
                }
            }

            // OtherMaterial
            item.OtherMaterials.Merge(GetOtherMaterials32(element.Elements(NamespaceReusable + "OtherMaterial")));

            // Negate the need for further computation
            item.IsPopulated = true;
        }

        /// <summary>
        /// Builds a HoldingInformation from an ArchiveSpecific element. It is not cached and has no
        /// identity of its own, so each call makes a new object.
        /// </summary>
        private HoldingInformation GetHoldingInformation(XElement element)
        {
            if (element == null)
                return null;

            HoldingInformation instance = new HoldingInformation();

            // The archive organization reference is typed. Organization and Individual targets
            // resolve to their cached stubs; any other type leaves ArchiveOrganization unset.
            // GetTypedReference throws InvalidOperationException when TypeOfObject is not a known
            // DDI type, and the exception propagates out of this call.
            TypedIdTriple orgRef = GetTypedReference(element.Element(NamespaceArchive + "ArchiveOrganizationReference"));
            if (orgRef != null)
            {
                if (orgRef.ItemType == DdiItemType.Organization)
                {
                    instance.ArchiveOrganization = GetOrganization(orgRef.CompositeId);
                }
                else if (orgRef.ItemType == DdiItemType.Individual)
                {
                    instance.ArchiveOrganization = GetIndividual(orgRef.CompositeId);
                }
            }

            foreach (XElement child in element.Elements(NamespaceArchive + "DefaultAccess"))
            {
                Access e = GetAccess(child);
                instance.DefaultAccess.Add(e);
            }

            foreach (XElement child in element.Elements(NamespaceReusable + "FundingInformation"))
            {
                // Funding information is added in document order, with no null check.
                instance.FundingInformations.Add(GetFundingInformation(child));
            }

            // Each QualityStatementReference becomes a cached QualityStatement stub keyed by its
            // triple.
            foreach (IdentifierTriple triple in GetReferences(element.Elements(NamespaceReusable + "QualityStatementReference")))
            {
                QualityStatement statement = GetQualityStatement(triple);
                instance.QualityStatements.Add(statement);
            }

            // Coverage is filled into the object the holding already owns. A missing Coverage
            // element leaves it untouched.
            PopulateCoverage(element.Element(NamespaceReusable + "Coverage"), instance.Coverage);

            return instance;
        }

        /// <summary>
        /// Builds an uncached Access from a DefaultAccess element. Unlike versionable items it
        /// receives only identifiable info (ID, agency and user IDs) and no version.
        /// </summary>
        private Access GetAccess(XElement element)
        {
            if (element == null)
                return null;

            Access instance = new Access();

            AddIdentifiableInfo(element, instance);
            foreach (UserAttribute att in GetItemUserAttributes(element, instance))
            {
                instance.UserAttributes.Add(att);
            }

            instance.TypeOfAccess = GetCodeValueType(element.Element(NamespaceArchive + "TypeOfAccess"));

            PopulateInternationalString(element, NamespaceArchive + "AccessTypeName", instance.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", instance.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", instance.Description);
            PopulateStructuredString(element, NamespaceArchive + "ConfidentialityStatement", instance.ConfidentialityStatement);

            foreach (XElement child in element.Elements(NamespaceArchive + "AccessPermission"))
            {
                AccessPermission permission = new AccessPermission();
                // A missing isRequired attribute stays null; it does not default to false.
                permission.IsRequired = (bool?)child.Attribute("isRequired");
                permission.FormNumber = (string)child.Element(NamespaceArchive + "FormNumber");

                Uri uri;
                // A URI that is missing or fails to parse leaves Uri unset instead of throwing.
                // Relative and absolute forms are both accepted.
                if (Uri.TryCreate((string)child.Element(NamespaceReusable + "URI"), UriKind.RelativeOrAbsolute, out uri))
                {
                    permission.Uri = uri;
                }

                PopulateInternationalString(child, NamespaceArchive + "Statement", permission.Statement);

                instance.AccessPermissions.Add(permission);
            }

            PopulateStructuredString(element, NamespaceArchive + "Restrictions", instance.Restrictions);
            PopulateStructuredString(element, NamespaceArchive + "CitationRequirement", instance.CitationRequirement);
            PopulateStructuredString(element, NamespaceArchive + "DepositRequirement", instance.DepositRequirement);
            PopulateStructuredString(element, NamespaceArchive + "AccessConditions", instance.AccessConditions);
            PopulateStructuredString(element, NamespaceArchive + "Disclaimer", instance.Disclaimer);

            // Resolved the same way as ArchiveOrganization: only Organization and Individual
            // targets are kept.
            TypedIdTriple orgRef = GetTypedReference(element.Element(NamespaceArchive + "ContactOrganizationReference"));
            if (orgRef != null)
            {
                if (orgRef.ItemType == DdiItemType.Organization)
                {
                    instance.ContactOrganization = GetOrganization(orgRef.CompositeId);
                }
                else if (orgRef.ItemType == DdiItemType.Individual)
                {
                    instance.ContactOrganization = GetIndividual(orgRef.CompositeId);
                }
            }

            return instance;
        }

        /// <summary>
        /// Stub lookup for Category. Within this class it is called for category group and scheme
        /// members, logical codes, and the anchors of scale domains and managed scale
        /// representations.
        /// </summary>
        private Category GetCategory(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            Category instance;
            if (ItemCache.TryGetItem(triple, out instance))
            {
                return instance;
            }

            instance = new Category
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = instance;
            return instance;
        }

        ///<inheritdoc cref="Ddi32Deserializer.GetCategory(System.Xml.Linq.XElement)" />
        public Category GetCategory(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            Category item = GetCategory(triple);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a Category. IsPopulated is set last, so the element overload treats the item as
        /// complete only after every field has been read.
        /// </summary>
        internal void Populate(XElement element, Category item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute att in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(att);
            }

            XAttribute missingAttribute = element.Attribute("isMissing");
            if (missingAttribute != null)
            {
                // XmlConvert.ToBoolean accepts true, false, 1 and 0, with surrounding whitespace,
                // and throws FormatException on anything else. A missing attribute leaves
                // IsMissing unchanged.
                item.IsMissing = XmlConvert.ToBoolean(missingAttribute.Value);
            }

            // Description
            PopulateInternationalString(element, NamespaceLogical + "CategoryName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // A missing ConceptReference gives a null triple, and Concept is left unchanged.
            IdentifierTriple conceptTriple = GetReference(element.Element(NamespaceReusable + "ConceptReference"));
            if (conceptTriple != null)
            {
                item.Concept = GetConcept(conceptTriple);
            }

            // Generation
            XElement generation = element.Element(NamespaceLogical + "Generation");
            if (generation != null)
            {
                PopulateStructuredString(generation, NamespaceReusable + "Description", item.GenerationDescription);
                // PopulateCommandCodeCommands reads the Command children of the Generation element
                // itself, not those of a nested CommandCode.
                PopulateCommandCodeCommands(generation, item.GenerationCommand);
                item.GenerationMaterials.Merge(GetOtherMaterials32(generation.Elements(NamespaceReusable + "OtherMaterial")));
            }

            // Negate the need for further computation
            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for CategoryGroup. It is called from category schemes and from the
        /// nested group references of other groups.
        /// </summary>
        private CategoryGroup GetCategoryGroup(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            CategoryGroup instance;
            if (ItemCache.TryGetItem(triple, out instance))
            {
                return instance;
            }

            instance = new CategoryGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = instance;
            return instance;
        }

        ///<inheritdoc cref="Ddi32Deserializer.GetCategoryGroup(System.Xml.Linq.XElement)" />
        public CategoryGroup GetCategoryGroup(XElement element)
        {
            // Element overload for CategoryGroup; its Populate overload is in the next part of the
            // class.
            IdentifierTriple triple = GetVersionInfo(element);
            CategoryGroup item = GetCategoryGroup(triple);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Category Group

        /// <summary>
        /// Fills a CategoryGroup. The shared group fields come from PopulateGroupBase, then the
        /// loop reads the membership references. Inline categories inside a group element are not
        /// read here.
        /// </summary>
        internal void Populate(XElement element, CategoryGroup item)
        {
            this.PopulateGroupBase(element, item, NamespaceLogical, "Category");

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                // Each DefiningCategoryReference overwrites the previous one, so with several the
                // last one wins.
                if (xe.Name == this.NamespaceLogical + "DefiningCategoryReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    item.DefiningCategory = GetCategory(triple);
                }
                else if (xe.Name == this.NamespaceReusable + "CategoryReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    item.Items.Add(GetCategory(triple));
                }
                else if (xe.Name == this.NamespaceLogical + "CategoryGroupReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    // Child groups resolve to stubs. A group that references itself therefore gets
                    // its own instance added, without recursing.
                    item.ChildGroups.Add(GetCategoryGroup(triple));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Category Scheme

        /// <summary>
        /// Stub lookup for CategoryScheme, protected. It is also called for the
        /// CategorySchemeReference of code lists, represented variables and category domains, and
        /// from resource packages.
        /// </summary>
        protected CategoryScheme GetCategoryScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            CategoryScheme item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new CategoryScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a CategoryScheme.
        /// </summary>
        public CategoryScheme GetCategoryScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            CategoryScheme item = GetCategoryScheme(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a CategoryScheme whose categories and groups may each appear inline or by
        /// reference.
        /// </summary>
        internal void Populate(XElement element, CategoryScheme item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceLogical + "CategorySchemeName", item.ItemName);

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                // Both calls see every child, and a child can match at most one of the four
                // element names. Each category or group is added once, whichever form it takes.
                AddReferenceOrInline<Category>(item.Categories, xe, this.NamespaceReusable + "CategoryReference", (id) => GetCategory(id), this.NamespaceLogical + "Category", (x) => GetCategory(x));
                AddReferenceOrInline<CategoryGroup>(item.CategoryGroups, xe, this.NamespaceLogical + "CategoryGroupReference", (id) => GetCategoryGroup(id), this.NamespaceLogical + "CategoryGroup", (x) => GetCategoryGroup(x));
            }


            item.IsPopulated = true;
        }

        #endregion

        #region Code List

        /// <summary>
        /// Stub lookup for CodeList, protected. Within this class it is called from code list
        /// schemes and groups, and from the CodeListReferences user attribute of resource packages.
        /// </summary>
        protected CodeList GetCodeList(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            CodeList item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new CodeList() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a CodeList.
        /// </summary>
        public CodeList GetCodeList(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            CodeList item = GetCodeList(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a CodeList with its category scheme, its levels and its top-level codes. Nested
        /// codes come in through the recursion in GetLogicalCode.
        /// </summary>
        internal void Populate(XElement element, CodeList item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceLogical + "CodeListName", item.ItemName);

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // When CategorySchemeReference is missing, GetReference gives null and
            // GetCategoryScheme(null) gives null, so CategoryScheme is set to null rather than
            // left unchanged.
            item.CategoryScheme = GetCategoryScheme(this.GetReference(element.Element(this.NamespaceReusable + "CategorySchemeReference")));

            foreach (XElement xLevel in element.Elements(this.NamespaceLogical + "Level"))
            {
                Level level = GetLevel(xLevel);
                item.Levels.Add(level);
            }

            // Only direct Code children are read here. Deeper codes become ChildCodes of their
            // parent code.
            foreach (XElement xCode in element.Elements(this.NamespaceLogical + "Code"))
            {
                Code code = GetLogicalCode(xCode);
                item.Codes.Add(code);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Levels are plain values, not cached, so a new Level is built for each element.
        /// </summary>
        private Level GetLevel(XElement element)
        {
            Level level = new Level();

            XAttribute xAttributeLevelNumber = element.Attribute("levelNumber");
            if (xAttributeLevelNumber != null)
            {
                int levelNumber = 0;
                // A levelNumber that is not an integer is ignored, and LevelNumber keeps its
                // default.
                if (int.TryParse(xAttributeLevelNumber.Value, out levelNumber))
                {
                    level.LevelNumber = levelNumber;
                }
            }

            PopulateInternationalString(element, this.NamespaceLogical + "LevelName", level.Name);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", level.Description);

            RelationshipType relationshipType;
            // This Enum.TryParse overload is case-sensitive, and it also accepts numeric text such
            // as 2 even when no RelationshipType has that value. A missing element gives null
            // text, the parse fails, and RelationshipType keeps its default.
            if (Enum.TryParse<RelationshipType>((string)element.Element(this.NamespaceLogical + "CategoryRelationship"), out relationshipType))
            {
                level.RelationshipType = relationshipType;
            }

            return level;
        }

        /// <summary>
        /// Deserializes a Code of a code list, including its child codes.
        /// </summary>
        internal Code GetLogicalCode(XElement element)
        {
            Code code = new Code();
            // Codes are identifiable but not versionable, so they receive ID, agency and user IDs
            // only. A non-GUID ID is replaced, and its text is recorded on the code as a
            // renbetra:sourceId user ID.
            AddIdentifiableInfo(element, code);
            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, code))
            {
                code.UserAttributes.Add(userAttribute);
            }
            
            XNamespace reusable = this.NamespaceReusable;

            code.Value = (string)element.Element(reusable + "Value");

            IdentifierTriple categoryReference = GetReference(element.Element(reusable + "CategoryReference"));
            // A code without a CategoryReference gets a null Category.
            code.Category = GetCategory(categoryReference);

            foreach (XElement xCode in element.Elements(this.NamespaceLogical + "Code"))
            {
                // The recursion builds the whole code tree. Each child points back through
                // ParentCode, and the depth is limited only by the XML nesting.
                Code childCode = GetLogicalCode(xCode);
                childCode.ParentCode = code;
                code.ChildCodes.Add(childCode);
            }

            return code;
        }

        #endregion

        #region CodeListGroup

        /// <summary>
        /// Private stub lookup for CodeListGroup, called from code list schemes and from nested
        /// group references.
        /// </summary>
        private CodeListGroup GetCodeListGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            CodeListGroup item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new CodeListGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a CodeListGroup.
        /// </summary>
        public CodeListGroup GetCodeListGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            CodeListGroup item = GetCodeListGroup(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Groups hold references only: inline code lists or groups inside a group element are not
        /// read.
        /// </summary>
        internal void Populate(XElement element, CodeListGroup item)
        {
            this.PopulateGroupBase(element, item, NamespaceLogical, "CodeList");

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                AddReference(item.Items, xe, this.NamespaceReusable + "CodeListReference", (id) => GetCodeList(id));
                AddReference(item.ChildGroups, xe, this.NamespaceLogical + "CodeListGroupReference", (id) => GetCodeListGroup(id));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Code List Scheme

        /// <summary>
        /// Stub lookup for CodeListScheme, protected. Within this class it is called from resource
        /// packages.
        /// </summary>
        protected CodeListScheme GetCodeListScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            CodeListScheme item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new CodeListScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a CodeListScheme.
        /// </summary>
        public CodeListScheme GetCodeListScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            CodeListScheme item = GetCodeListScheme(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a CodeListScheme whose lists and groups may each appear inline or by reference.
        /// Each collection keeps the order in which its children appear.
        /// </summary>
        internal void Populate(XElement element, CodeListScheme item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceLogical + "CodeListSchemeName", item.ItemName);

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                AddReferenceOrInline<CodeList>(item.CodeLists, xe, this.NamespaceReusable + "CodeListReference", (id) => GetCodeList(id), this.NamespaceLogical + "CodeList", (x) => GetCodeList(x));
                AddReferenceOrInline<CodeListGroup>(item.CodeListGroups, xe, this.NamespaceLogical + "CodeListGroupReference", (id) => GetCodeListGroup(id), this.NamespaceLogical + "CodeListGroup", (x) => GetCodeListGroup(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Concept

        /// <summary>
        /// Stub lookup for Concept, protected. Within this class it is called from categories,
        /// universes, variables, represented variables, organization and universe groups, concept
        /// groups and schemes, and from the similar-concept and subclass links of other concepts.
        /// </summary>
        protected Concept GetConcept(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            Concept item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new Concept() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a Concept.
        /// </summary>
        public Concept GetConcept(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            Concept item = GetConcept(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a Concept. Labels are split by type, and the similar and subclass links resolve to
        /// stubs, so cycles between concepts do not recurse.
        /// </summary>
        internal void Populate(XElement element, Concept item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceConcept + "ConceptName", item.ItemName);

            foreach (XElement xLabel in element.Elements(this.NamespaceReusable + "Label"))
            {
                // GetLabel returns the label text and its type code. An untyped label joins Label,
                // a label typed Synonym becomes a separate synonym, and labels of any other type
                // are dropped.
                Tuple<MultilingualString, CodeValue> label = GetLabel(xLabel);
                if (label.Item2 == null)
                {
                    item.Label.Merge(label.Item1, false);
                }
                else if (label.Item2.Value == "Synonym")
                {
                    item.Synonyms.Add(label.Item1);
                }
            }
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // A missing isCharacteristic attribute reads as false.
            item.IsCharacteristic = (bool?)element.Attribute("isCharacteristic") ?? false;

            foreach (XElement xSimilar in element.Elements(this.NamespaceConcept + "SimilarConcept"))
            {
                // A SimilarConcept without a readable reference is skipped. Each one that is found
                // is recorded in TypeOf.
                IdentifierTriple reference = this.GetReference(xSimilar.Element(this.NamespaceConcept + "SimilarConceptReference"));
                string xDifference = (string)xSimilar.Element(this.NamespaceReusable + "Difference");
                if (reference != null)
                {
                    item.TypeOf.Add(GetConcept(reference));
                }
            }

            foreach (XElement xeSubclass in element.Elements(this.NamespaceConcept + "SubclassOfReference"))
            {
                // SubclassOfReference elements are read directly as references. Each one that
                // yields a triple adds a concept stub to SubclassOf.
                IdentifierTriple reference = this.GetReference(xeSubclass);
                if (reference != null)
                {
                    item.SubclassOf.Add(GetConcept(reference));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Concept Group

        /// <summary>
        /// Private stub lookup for ConceptGroup, called from concept schemes and from nested group
        /// references.
        /// </summary>
        private ConceptGroup GetConceptGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ConceptGroup item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ConceptGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a ConceptGroup.
        /// </summary>
        public ConceptGroup GetConceptGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            ConceptGroup item = GetConceptGroup(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a ConceptGroup. Only ConceptReference and ConceptGroupReference children are read
        /// after the shared group fields; others are ignored.
        /// </summary>
        internal void Populate(XElement element, ConceptGroup item)
        {
            this.PopulateGroupBase(element, item, this.NamespaceConcept, "Concept");

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                if (xe.Name == this.NamespaceReusable + "ConceptReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    item.Items.Add(GetConcept(triple));
                }
                else if (xe.Name == this.NamespaceConcept + "ConceptGroupReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    item.ChildGroups.Add(GetConceptGroup(triple));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Concept Scheme

        /// <summary>
        /// Stub lookup for ConceptScheme, protected. Within this class it is called from conceptual
        /// components and resource packages.
        /// </summary>
        protected ConceptScheme GetConceptScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ConceptScheme item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ConceptScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a ConceptScheme.
        /// </summary>
        public ConceptScheme GetConceptScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            ConceptScheme item = GetConceptScheme(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a ConceptScheme with concepts and concept groups, each inline or referenced.
        /// </summary>
        internal void Populate(XElement element, ConceptScheme item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceConcept + "ConceptSchemeName", item.ItemName);

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                AddReferenceOrInline<Concept>(item.Concepts, xe, this.NamespaceReusable + "ConceptReference", (id) => GetConcept(id), this.NamespaceConcept + "Concept", (x) => GetConcept(x));
                AddReferenceOrInline<ConceptGroup>(item.ConceptGroups, xe, this.NamespaceConcept + "ConceptGroupReference", (id) => GetConceptGroup(id), this.NamespaceConcept + "ConceptGroup", (x) => GetConceptGroup(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Control Construct Group

        /// <summary>
        /// Stub lookup for ControlConstructGroup, protected. It is called from control construct
        /// schemes and from nested group references.
        /// </summary>
        protected ControlConstructGroup GetControlConstructGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ControlConstructGroup item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ControlConstructGroup() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a ControlConstructGroup.
        /// </summary>
        public ControlConstructGroup GetControlConstructGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            ControlConstructGroup item = GetControlConstructGroup(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a ControlConstructGroup. Items are read through typed references, because a
        /// control construct can be any of several activity types.
        /// </summary>
        internal void Populate(XElement element, ControlConstructGroup item)
        {
            this.PopulateGroupBase(element, item, this.NamespaceDataCollection, "ControlConstruct");

            // Items
            foreach (XElement xElement in element.Elements())
            {
                if (xElement.Name == this.NamespaceDataCollection + "ControlConstructReference")
                {
                    // The typed reference tells GetControlConstruct which activity type to look
                    // up. A null result is skipped.
                    TypedIdTriple triple = this.GetTypedReference(xElement);
                    ActivityBase item2 = this.GetControlConstruct(triple);
                    if (item2 != null)
                    {
                        item.Items.Add(item2);
                    }
                }

                // Runs for every child, whatever the branch above did with it.
                AddReference(item.ChildGroups, xElement, this.NamespaceDataCollection + "ControlConstructGroupReference", (id) => GetControlConstructGroup(id));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Control Construct Scheme

        /// <summary>
        /// Stub lookup for ControlConstructScheme, protected. Within this class it is called from
        /// resource packages.
        /// </summary>
        protected ControlConstructScheme GetControlConstructScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ControlConstructScheme item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ControlConstructScheme() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a ControlConstructScheme.
        /// </summary>
        public ControlConstructScheme GetControlConstructScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            ControlConstructScheme item = GetControlConstructScheme(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Virtual, so a subclass may replace it. This version accepts references plus seven kinds
        /// of inline construct, and groups either inline or referenced.
        /// </summary>
        internal virtual void Populate(XElement element, ControlConstructScheme item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, this.NamespaceDataCollection + "ControlConstructSchemeName", item.ItemName);

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                // References go through GetTypedReference, which throws on an unknown
                // TypeOfObject. Inline constructs are dispatched by element name to the matching
                // element overload, and each result is added if not null.
                if (xe.Name == this.NamespaceDataCollection + "ControlConstructReference")
                {
                    TypedIdTriple id = GetTypedReference(xe);
                    ActivityBase reference = GetControlConstruct(id);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "Sequence")
                {
                    ActivityBase reference = this.GetSequence(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "QuestionConstruct")
                {
                    ActivityBase reference = GetQuestionActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "IfThenElse")
                {
                    ActivityBase reference = GetIfElseActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "ComputationItem")
                {
                    // ComputationItem elements become ActionActivity objects.
                    ActivityBase reference = GetActionActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "RepeatWhile")
                {
                    ActivityBase reference = GetWhileActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "RepeatUntil")
                {
                    ActivityBase reference = GetUntilActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "Loop")
                {
                    ActivityBase reference = GetLoopActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }
                else if (xe.Name == this.NamespaceDataCollection + "StatementItem")
                {
                    ActivityBase reference = GetStatementActivity(xe);
                    if (reference != null)
                    {
                        item.ControlConstructs.Add(reference);
                    }
                }

                // Checked for every child after the construct chain, so groups may be interleaved
                // with constructs in any order.
                AddReferenceOrInline<ControlConstructGroup>(item.ControlConstructGroups, xe, this.NamespaceDataCollection + "ControlConstructGroupReference", (id) => GetControlConstructGroup(id), this.NamespaceDataCollection + "ControlConstructGroup", (x) => GetControlConstructGroup(x));
            }
            item.IsPopulated = true;
        }

        #endregion 

        #region Conceptual Component

        /// <summary>
        /// Stub lookup for ConceptualComponent, protected. Within this class it is called from
        /// resource packages.
        /// </summary>
        protected ConceptualComponent GetConceptualComponent(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ConceptualComponent item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ConceptualComponent() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        /// <summary>
        /// Deserializes a ConceptualComponent.
        /// </summary>
        public ConceptualComponent GetConceptualComponent(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);
            ConceptualComponent item = GetConceptualComponent(triple);
            if (item.IsPopulated == true)
            {
                return item;
            }

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a ConceptualComponent, which holds concept, universe and conceptual variable
        /// schemes, each inline or referenced, along with coverage and other materials.
        /// </summary>
        internal void Populate(XElement element, ConceptualComponent item)
        {
            AddVersionInfo(element, item);

            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            // Concept-specific.

            PopulateInternationalString(element, this.NamespaceConcept + "ConceptualComponentModuleName", item.ItemName);

            #region Shared

            PopulateStructuredString(element, this.NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", item.Description);
            PopulateCoverage(element.Element(this.NamespaceReusable + "Coverage"), item.Coverage);

            foreach (XElement xeSupp in element.Elements(this.NamespaceReusable + "OtherMaterial"))
            {
                // OtherMaterial children go through the uncached 3.2 reader, so each one becomes a
                // new object.
                item.OtherMaterials.Add(GetOtherMaterial32(xeSupp));
            }

            #endregion

            // Inline schemes are populated immediately. Referenced ones stay stubs until their own
            // definitions are read.
            foreach (XElement xeConceptScheme in element.Elements())
            {
                if (xeConceptScheme.Name == this.NamespaceReusable + "ConceptSchemeReference")
                {
                    IdentifierTriple reference = GetReference(xeConceptScheme);
                    item.ConceptSchemes.Add(GetConceptScheme(reference));
                }
                else if (xeConceptScheme.Name == this.NamespaceConcept + "ConceptScheme")
                {
                    item.ConceptSchemes.Add(GetConceptScheme(xeConceptScheme));
                }
                else if (xeConceptScheme.Name == this.NamespaceReusable + "UniverseSchemeReference")
                {
                    IdentifierTriple reference = GetReference(xeConceptScheme);
                    item.UniverseSchemes.Add(GetUniverseScheme(reference));
                }
                else if (xeConceptScheme.Name == this.NamespaceConcept + "UniverseScheme")
                {
                    item.UniverseSchemes.Add(GetUniverseScheme(xeConceptScheme));
                }
                else if (xeConceptScheme.Name == this.NamespaceReusable + "ConceptualVariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(xeConceptScheme);
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(reference));
                }
                else if (xeConceptScheme.Name == this.NamespaceConcept + "ConceptualVariableScheme")
                {
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(xeConceptScheme));
                }
            }
            
            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for ConceptualVariable. Within this class it is called for the
        /// ConceptualVariableReference of represented variables and variables.
        /// </summary>
        private ConceptualVariable GetConceptualVariable(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            ConceptualVariable item;
            if (ItemCache.TryGetItem(triple, out item))
            {
                return item;
            }

            // OK, so it wasn't in the cache. Create an item.
            item = new ConceptualVariable() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer
    {
        /// <summary>
        /// Fills a ManagedNumericRepresentation. The field layout matches GetNumericDomainType,
        /// with a name and classification level added.
        /// </summary>
        internal void Populate(XElement element, ManagedNumericRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedNumericRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                // classificationLevel is converted only when present. When it is missing,
                // ClassificationLevel keeps its current value.
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // The int? casts give null when the attribute is missing, but throw FormatException on
            // non-integer text such as 2.5.
            item.Scale = (int?)element.Attribute("scale");
            item.DecimalPositions = (int?)element.Attribute("decimalPositions");

            // interval goes through GetDoubleSafe, so unreadable text is logged and becomes null
            // instead of throwing.
            item.Interval = GetDoubleSafe(element.Attribute("interval"));

            // Only the first Low under any NumberRange is read, even when there are several
            // ranges. isInclusive defaults to false when missing.
            item.Low = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").FirstOrDefault();
            item.InclusiveLow = (bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").Attributes("isInclusive").FirstOrDefault() ?? false;
            item.High = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").FirstOrDefault();
            item.InclusiveHigh = (bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").Attributes("isInclusive").FirstOrDefault() ?? false;

            item.NumericType = GetCodeValueType(element.Element(NamespaceReusable + "NumericTypeCode"));
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for ManagedScaleRepresentation. Within this class it is called from
        /// managed representation schemes.
        /// </summary>
        private ManagedScaleRepresentation GetManagedScaleRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedScaleRepresentation managedScaleRepresentation = null;

            if (ItemCache.TryGetItem(triple, out managedScaleRepresentation))
            {
                return managedScaleRepresentation;
            }

            managedScaleRepresentation = new ManagedScaleRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedScaleRepresentation;
            return managedScaleRepresentation;
        }

        /// <summary>
        /// Same stub-then-populate flow as the other element overloads; the first definition read
        /// for a triple wins.
        /// </summary>
        public ManagedScaleRepresentation GetManagedScaleRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedScaleRepresentation managedScaleRepresentation = GetManagedScaleRepresentation(triple);

            if (managedScaleRepresentation.IsPopulated)
            {
                return managedScaleRepresentation;
            }

            managedScaleRepresentation.SuspendPropertyEvents();
            Populate(element, managedScaleRepresentation);
            managedScaleRepresentation.ResumePropertyEvents();

            return managedScaleRepresentation;
        }

        /// <summary>
        /// Fills a ManagedScaleRepresentation. Its scale details sit under one ScaleDimension
        /// element; when that element is missing, Low, High, the anchors and the increments stay
        /// unset.
        /// </summary>
        internal void Populate(XElement element, ManagedScaleRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedScaleRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // ScaleDimension
            XElement scaleDimension = element.Element(NamespaceReusable + "ScaleDimension");
            if (scaleDimension != null)
            {
                XElement numberRange = scaleDimension.Element(NamespaceReusable + "NumberRange");
                if (numberRange != null)
                {
                    item.Low = (decimal?)numberRange.Element(NamespaceReusable + "Low");
                    item.High = (decimal?)numberRange.Element(NamespaceReusable + "High");
                }

                foreach (var anchorElement in scaleDimension.Elements(NamespaceReusable + "Anchor"))
                {
                    var anchor = new Anchor();
                    // Anchor values are decimals, and a missing value attribute gives null.
                    anchor.Value = (decimal?)anchorElement.Attribute("value");
                    // An anchor without a CategoryReference gets a null category.
                    anchor.Category = GetCategory(GetReference(anchorElement.Element(NamespaceReusable + "CategoryReference")));
                    item.Anchors.Add(anchor);
                }

                XElement markedIncrement = scaleDimension.Element(NamespaceReusable + "MarkedIncrement");
                if (markedIncrement != null)
                {
                    item.MarkedIncrement = (decimal?)markedIncrement.Attribute("increment");
                }

                XElement valueIncrement = scaleDimension.Element(NamespaceReusable + "ValueIncrement");
                if (valueIncrement != null)
                {
                    // Marked and value increments are read from the increment attribute of their
                    // elements. A missing element leaves the property unset.
                    item.ValueIncrement = (decimal?)valueIncrement.Attribute("increment");
                }
            }

            item.DisplayLayout = GetCodeValueType(element.Element(NamespaceReusable + "DisplayLayout"));
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for ManagedTextRepresentation. Within this class it is called from
        /// managed representation schemes.
        /// </summary>
        private ManagedTextRepresentation GetManagedTextRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedTextRepresentation managedTextRepresentation = null;

            if (ItemCache.TryGetItem(triple, out managedTextRepresentation))
            {
                return managedTextRepresentation;
            }

            managedTextRepresentation = new ManagedTextRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedTextRepresentation;

            return managedTextRepresentation;
        }

        public ManagedTextRepresentation GetManagedTextRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedTextRepresentation managedTextRepresentation = GetManagedTextRepresentation(triple);

            if (managedTextRepresentation.IsPopulated)
            {
                return managedTextRepresentation;
            }

            managedTextRepresentation.SuspendPropertyEvents();
            Populate(element, managedTextRepresentation);
            managedTextRepresentation.ResumePropertyEvents();

            return managedTextRepresentation;
        }

        /// <summary>
        /// Fills a ManagedTextRepresentation with its name, length bounds, pattern and format
        /// codes.
        /// </summary>
        internal void Populate(XElement element, ManagedTextRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedTextRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var classificationLevel = (string)element.Attribute("classificationLevel");
            if (classificationLevel != null)
            {
                item.ClassificationLevel = classificationLevel.ToEnum<CategoryRelation>();
            }

            // maxLength and minLength are nullable ints and throw FormatException on non-integer
            // text. The regExp attribute is kept as raw text.
            item.MaxLength = (int?)element.Attribute("maxLength");
            item.MinLength = (int?)element.Attribute("minLength");
            item.Regex = (string)element.Attribute("regExp");
            item.RecommendedDataType = GetCodeValueType(element.Element(NamespaceReusable + "RecommendedDataType"));
            item.GenericOutputFormat = GetCodeValueType(element.Element(NamespaceReusable + "GenericOutputFormat"));

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for ManagedMissingValuesRepresentation. Within this class it is
        /// called from managed representation groups and schemes, and for a variable's
        /// MissingValuesReference.
        /// </summary>
        private ManagedMissingValuesRepresentation GetManagedMissingValuesRepresentation(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedMissingValuesRepresentation managedMissingValuesRepresentation = null;

            if (ItemCache.TryGetItem(triple, out managedMissingValuesRepresentation))
            {
                return managedMissingValuesRepresentation;
            }

            managedMissingValuesRepresentation = new ManagedMissingValuesRepresentation
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedMissingValuesRepresentation;

            return managedMissingValuesRepresentation;
        }

        public ManagedMissingValuesRepresentation GetManagedMissingValuesRepresentation(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedMissingValuesRepresentation managedMissingValuesRepresentation = GetManagedMissingValuesRepresentation(triple);

            if (managedMissingValuesRepresentation.IsPopulated)
            {
                return managedMissingValuesRepresentation;
            }

            managedMissingValuesRepresentation.SuspendPropertyEvents();
            Populate(element, managedMissingValuesRepresentation);
            managedMissingValuesRepresentation.ResumePropertyEvents();

            return managedMissingValuesRepresentation;
        }

        /// <summary>
        /// Fills a ManagedMissingValuesRepresentation.
        /// </summary>
        internal void Populate(XElement element, ManagedMissingValuesRepresentation item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedMissingValuesRepresentationName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            var elements = element.Elements(NamespaceReusable + "MissingCodeRepresentation");
            foreach (var codeElement in elements)
            {
                // Each MissingCodeRepresentation becomes a code domain through GetCodeDomainType
                // and is appended in document order.
                var codeType = GetCodeDomainType(codeElement);
                item.MissingRepresentations.Add(codeType);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for ManagedRepresentationGroup, called from schemes and from nested
        /// group references.
        /// </summary>
        private ManagedRepresentationGroup GetManagedRepresentationGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedRepresentationGroup managedRepresentationGroup = null;

            if (ItemCache.TryGetItem(triple, out managedRepresentationGroup))
            {
                return managedRepresentationGroup;
            }

            managedRepresentationGroup = new ManagedRepresentationGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedRepresentationGroup;

            return managedRepresentationGroup;
        }

        public ManagedRepresentationGroup GetManagedRepresentationGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedRepresentationGroup managedRepresentationGroup = GetManagedRepresentationGroup(triple);

            if (managedRepresentationGroup.IsPopulated)
            {
                return managedRepresentationGroup;
            }

            managedRepresentationGroup.SuspendPropertyEvents();
            Populate(element, managedRepresentationGroup);
            managedRepresentationGroup.ResumePropertyEvents();

            return managedRepresentationGroup;
        }

        /// <summary>
        /// Group members are read only from ManagedMissingValuesRepresentationReference children.
        /// References to other kinds of managed representation inside a group are not collected.
        /// </summary>
        internal void Populate(XElement element, ManagedRepresentationGroup item)
        {
            PopulateGroupBase(element, item, NamespaceReusable, "ManagedRepresentation");

            foreach (var child in element.Elements())
            {
                AddReference(item.Items, child, NamespaceReusable + "ManagedMissingValuesRepresentationReference", (id) => GetManagedMissingValuesRepresentation(id));
                AddReference(item.ChildGroups, child, NamespaceReusable + "ManagedRepresentationGroupReference", (id) => GetManagedRepresentationGroup(id));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for ManagedRepresentationScheme, protected. Within this class it is called
        /// from resource packages.
        /// </summary>
        protected ManagedRepresentationScheme GetManagedRepresentationScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            ManagedRepresentationScheme managedRepresentationScheme = null;

            if (ItemCache.TryGetItem(triple, out managedRepresentationScheme))
            {
                return managedRepresentationScheme;
            }

            managedRepresentationScheme = new ManagedRepresentationScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = managedRepresentationScheme;

            return managedRepresentationScheme;
        }

        public ManagedRepresentationScheme GetManagedRepresentationScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            ManagedRepresentationScheme managedRepresentationScheme = GetManagedRepresentationScheme(triple);

            if (managedRepresentationScheme.IsPopulated)
            {
                return managedRepresentationScheme;
            }

            managedRepresentationScheme.SuspendPropertyEvents();
            Populate(element, managedRepresentationScheme);
            managedRepresentationScheme.ResumePropertyEvents();

            return managedRepresentationScheme;
        }

        /// <summary>
        /// Fills a ManagedRepresentationScheme.
        /// </summary>
        internal void Populate(XElement element, ManagedRepresentationScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceReusable + "ManagedRepresentationSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Managed Representations
            foreach (var child in element.Elements())
            {
                // All five representation kinds go into one ManagedRepresentations collection
                // typed by their shared base; groups are kept separately.
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedMissingValuesRepresentationReference", (id) => GetManagedMissingValuesRepresentation(id), NamespaceReusable + "ManagedMissingValuesRepresentation", (x) => GetManagedMissingValuesRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedDateTimeRepresentationReference", (id) => GetManagedDateTimeRepresentation(id), NamespaceReusable + "ManagedDateTimeRepresentation", (x) => GetManagedDateTimeRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedNumericRepresentationReference", (id) => GetManagedNumericRepresentation(id), NamespaceReusable + "ManagedNumericRepresentation", (x) => GetManagedNumericRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedScaleRepresentationReference", (id) => GetManagedScaleRepresentation(id), NamespaceReusable + "ManagedScaleRepresentation", (x) => GetManagedScaleRepresentation(x));
                AddReferenceOrInline<ManagedRepresentationBase>(item.ManagedRepresentations, child, NamespaceReusable + "ManagedTextRepresentationReference", (id) => GetManagedTextRepresentation(id), NamespaceReusable + "ManagedTextRepresentation", (x) => GetManagedTextRepresentation(x));
                AddReferenceOrInline(item.ManagedRepresentationGroups, child, NamespaceReusable + "ManagedRepresentationGroupReference", (id) => GetManagedRepresentationGroup(id), NamespaceReusable + "ManagedRepresentationGroup", (x) => GetManagedRepresentationGroup(x));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for NCube. Within this class it is called from NCube groups and
        /// schemes and from logical records.
        /// </summary>
        private NCube GetNCube(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCube nCube = null;

            if (ItemCache.TryGetItem(triple, out nCube))
            {
                return nCube;
            }

            nCube = new NCube
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCube;

            return nCube;
        }

        public NCube GetNCube(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCube nCube = GetNCube(triple);

            if (nCube.IsPopulated)
            {
                return nCube;
            }

            nCube.SuspendPropertyEvents();
            Populate(element, nCube);
            nCube.ResumePropertyEvents();

            return nCube;
        }

        /// <summary>
        /// Fills an NCube. Universes, dimensions and measures are all references and resolve to
        /// stubs.
        /// </summary>
        internal void Populate(XElement element, NCube item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceLogical + "NCubeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var universeElement in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                IdentifierTriple universeRef = GetReference(universeElement);
                if (universeRef != null)
                {
                    Universe universe = GetUniverse(universeRef);
                    item.Universes.Add(universe);
                }
            }

            item.SourceUnit = GetCodeValueType(element.Element(NamespaceLogical + "SourceUnit"));
            item.AnalysisUnit = GetCodeValueType(element.Element(NamespaceReusable + "AnalysisUnit"));
            PopulateStructuredString(element, NamespaceReusable + "Purpose", item.Purpose);

            foreach (var dimensionElement in element.Elements(NamespaceLogical + "Dimension"))
            {
                // A Dimension without a VariableReference is skipped; the same holds for measures
                // below.
                IdentifierTriple variableRef = GetReference(dimensionElement.Element(NamespaceReusable + "VariableReference"));
                if (variableRef != null)
                {
                    Variable variable = GetVariable(variableRef);
                    item.Dimensions.Add(variable);
                }
            }

            foreach (var measureElement in element.Elements(NamespaceLogical + "MeasureDefinition"))
            {
                IdentifierTriple variableRef = GetReference(measureElement.Element(NamespaceReusable + "VariableReference"));
                if (variableRef != null)
                {
                    Variable variable = GetVariable(variableRef);
                    item.Measures.Add(variable);
                }
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for NCubeGroup, called from NCube schemes and from nested group
        /// references.
        /// </summary>
        private NCubeGroup GetNCubeGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCubeGroup nCubeGroup = null;

            if (ItemCache.TryGetItem(triple, out nCubeGroup))
            {
                return nCubeGroup;
            }

            nCubeGroup = new NCubeGroup
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCubeGroup;

            return nCubeGroup;
        }

        public NCubeGroup GetNCubeGroup(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCubeGroup nCubeGroup = GetNCubeGroup(triple);

            if (nCubeGroup.IsPopulated)
            {
                return nCubeGroup;
            }

            nCubeGroup.SuspendPropertyEvents();
            Populate(element, nCubeGroup);
            nCubeGroup.ResumePropertyEvents();

            return nCubeGroup;
        }

        /// <summary>
        /// Groups hold references only; inline cubes or groups inside a group element are not read.
        /// </summary>
        internal void Populate(XElement element, NCubeGroup item)
        {
            PopulateGroupBase(element, item, NamespaceLogical, "NCube");

            foreach (var child in element.Elements())
            {
                AddReference(item.Items, child, NamespaceReusable + "NCubeReference", (id) => GetNCube(id));
                AddReference(item.ChildGroups, child, NamespaceLogical + "NCubeGroupReference", (id) => GetNCubeGroup(id));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for NCubeScheme, protected. Within this class it is called from resource
        /// packages.
        /// </summary>
        protected NCubeScheme GetNCubeScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            NCubeScheme nCubeScheme = null;

            if (ItemCache.TryGetItem(triple, out nCubeScheme))
            {
                return nCubeScheme;
            }

            nCubeScheme = new NCubeScheme
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = nCubeScheme;

            return nCubeScheme;
        }

        public NCubeScheme GetNCubeScheme(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            NCubeScheme nCubeScheme = GetNCubeScheme(triple);

            if (nCubeScheme.IsPopulated)
            {
                return nCubeScheme;
            }

            nCubeScheme.SuspendPropertyEvents();
            Populate(element, nCubeScheme);
            nCubeScheme.ResumePropertyEvents();

            return nCubeScheme;
        }

        /// <summary>
        /// Fills an NCubeScheme with cubes and cube groups, each inline or referenced.
        /// </summary>
        internal void Populate(XElement element, NCubeScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var attribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(attribute);
            }

            PopulateInternationalString(element, NamespaceLogical + "NCubeSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // NCubes
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline(item.NCubes, child, NamespaceReusable + "NCubeReference", (id) => GetNCube(id), NamespaceLogical + "NCube", (x) => GetNCube(x));
                AddReferenceOrInline(item.NCubeGroups, child, NamespaceLogical + "NCubeGroupReference", (id) => GetNCubeGroup(id), NamespaceLogical + "NCubeGroup", (x) => GetNCubeGroup(x));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for Organization, protected. Within this class it is called for archive and
        /// access organizations, individual affiliations, organization groups and schemes,
        /// processing operations and citation agents.
        /// </summary>
        protected Organization GetOrganization(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            Organization toReturn = null;

            if (ItemCache.TryGetItem(triple, out toReturn))
            {
                return toReturn;
            }

            toReturn = new Organization
            {
                CompositeId = triple,
                IsPopulated = false
            };

            ItemCache[triple] = toReturn;

            return toReturn;
        }

        public Organization GetOrganization(XElement element)
        {
            IdentifierTriple triple = GetVersionInfo(element);

            Organization item = GetOrganization(triple);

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

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {

        #region organizations

        /// <summary>
        /// Fills an Organization. Two user attribute keys are moved into properties, names are
        /// sorted by context and formality, and contact entries become Locations.
        /// </summary>
        internal void Populate(XElement element, Organization item)
        {
            AddVersionInfo(element, item);



            #region user attributes

            foreach(var ua in GetItemUserAttributes(element, item))
            {
                if (ua.Key != null && ua.Key.Value == "ddi31:Nickname")
                {
                    // The nickname attribute holds JSON for the multilingual nickname. It is
                    // consumed rather than kept as a user attribute.
                    item.Nickname.FromJson(ua.Value.Value);
                }
                else if (ua.Key != null && ua.Key.Value == "extension:RorId")
                {
                    // Only an absolute URI is accepted. A relative or unreadable value is dropped,
                    // and because this branch consumed it, it does not survive as a user attribute
                    // either.
                    if(Uri.TryCreate(ua.Value.Value, UriKind.Absolute, out var uri))
                    {
                        item.RorId = uri;
                    }
                }
                else
                {
                    item.UserAttributes.Add(ua);
                }

            }

            #endregion

            #region OrganizationIdentification

            var orgId = element.Element(NamespaceArchive + "OrganizationIdentification");

            if (orgId != null)
            {
                foreach (var orgName in orgId.Elements(NamespaceArchive + "OrganizationName"))
                {

                    // The bool cast throws FormatException on text other than true, false, 1 or 0.
                    // A missing attribute reads as false.
                    var isPreferred = orgName.Attribute("isPreferred") == null ? false : (bool)orgName.Attribute("isPreferred");
                    var isFormal = orgName.Attribute("isFormal") == null ? false : (bool)orgName.Attribute("isFormal");
                    var context = (string)orgName.Attribute("context");


                    var abbr = orgName.ElementOrDefault(NamespaceReusable + "Abbreviation");
                    // context is checked before isFormal, so a Nickname name goes to Nickname even
                    // when it is marked formal. An Abbreviation context adds no name text. A
                    // formal name or a LegalName name goes to LegalName, and every other name
                    // becomes the item name.
                    if (context == "Nickname")
                    {
                        PopulateInternationalString(orgName, item.Nickname);
                    }
                    else if (context == "Abbreviation")
                    {
                    }
                    else if (isFormal || context == "LegalName")
                    {
                        PopulateInternationalString(orgName, item.LegalName);
                    }
                    else
                    {
                        PopulateInternationalString(orgName, item.ItemName);
                    }

                    // The Abbreviation child is read for every name, whatever its context, and all
                    // of them feed the same Abbreviation property.
                    if (abbr != null)
                    {
                        PopulateInternationalString(abbr, item.Abbreviation);
                    }
                }


                // With several DDIMaintenanceAgencyID elements, the last one sets both the ID and
                // its registry ID.
                foreach (var agencyId in orgId.Elements(NamespaceArchive + "DDIMaintenanceAgencyID"))
                {
                    item.OrganizationId= (String)agencyId;
                    item.OrganizationIDRegistryId = (String)agencyId.Attribute("registryID");
                }

                // The last readable image location wins; unreadable ones are skipped.
                foreach (var image in orgId.Elements(NamespaceArchive + "OrganizationImage"))
                {
                    var uriString = (string)image.Element(NamespaceReusable + "ImageLocation");
                    Uri uri = null;
                    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri))
                    {
                        item.OrganizationImageUri = uri;
                    }
                }
            }

            #endregion

            #region description

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            #endregion

            #region keywords

            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            #endregion

            #region contact Info

            foreach (var contact in element.Elements(NamespaceArchive + "ContactInformation"))
            {
                // Each ContactInformation becomes one Location holding its names, addresses, phone
                // numbers, URLs, email addresses and messaging IDs.
                var loc = GetContactInformation(contact);
                if (loc != null)
                {
                    item.Locations.Add(loc);
                }
            }

            #endregion

            item.IsPopulated = true;

        }

        #endregion


        #region  agents

        /// <summary>
        /// Stub lookup for Individual, protected. Within this class it is called for archive and
        /// access contacts, organization groups and schemes, and citation agents.
        /// </summary>
        protected Individual GetIndividual(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<Individual>(triple, out Individual item))
            {
                return item;
            }

            item = new Individual { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        public Individual GetIndividual(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetIndividual(triple);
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
        /// Fills an Individual. An affiliation arrives as a URN in a user attribute and is resolved
        /// to a cached Organization stub.
        /// </summary>
        internal void Populate(XElement element, Individual item)
        {
            AddVersionInfo(element, item);


            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                if (ua.Key != null && ua.Key.Value == "extension:Affiliation") 
                {
                    var triple = ParseItemUrn( ua.Value.Value);
                    // GetOrganization returns null for a null triple, in which case Affiliation is
                    // set to null.
                    item.Affiliation = GetOrganization(triple);
                }
                else
                {
                    item.UserAttributes.Add(ua);
                }

            }

            #endregion

            #region IndividualIdentification

            var individualId = element.Element(NamespaceArchive + "IndividualIdentification");

            if (individualId != null)
            {
                foreach (var nameElement in individualId.Elements(NamespaceArchive + "IndividualName"))
                {
                    var name = GetIndividualName(nameElement);
                    if (name != null)
                    {
                        item.Names.Add(name);
                    }
                }

                foreach (var researcherIdElement in individualId.Elements(NamespaceArchive + "ResearcherID"))
                {
                    var type = GetCodeValueType(researcherIdElement.Element(NamespaceArchive + "TypeOfID"));
                    var idString = (string)researcherIdElement.Element(NamespaceArchive + "ResearcherIdentification");

                    // A researcher ID whose type value equals Individual.ORCIDType's value fills
                    // ORCID, and the last such entry wins. All other entries, including ones
                    // without a type, become ResearcherId entries.
                    if (type != null && type.Value == Individual.ORCIDType.Value)
                    {
                        item.ORCID = idString;
                    }
                    else
                    {
                        var researchId = new ResearcherId();
                        researchId.TypeOfId = type;
                        researchId.Id = idString;
                        item.ResearcherIds.Add(researchId);
                    }
                    
                }

                foreach (var image in individualId.Elements(NamespaceArchive + "IndividualImage"))
                {
                    var uriString = (string)image.Element(NamespaceReusable + "ImageLocation");
                    Uri uri = null;
                    if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out uri))
                    {
                        // As for organizations, the last readable image location wins.
                        item.ImageUri = uri;
                    }
                }
            }

            #endregion


            #region description

            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            #endregion

            #region keywords

            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            #endregion

            #region contacts

            foreach (var contact in element.Elements(NamespaceArchive + "ContactInformation"))
            {
                var loc = GetContactInformation(contact);
                if(loc != null)
                {
                    item.Locations.Add(loc);
                }
            }

            #endregion

            item.IsPopulated = true;
        }

        /// <summary>
        /// Builds an uncached Location from one ContactInformation element. Names are split by
        /// type: untyped names form Name, Nickname-typed names form the nickname, and names of any
        /// other type are dropped.
        /// </summary>
        private Location GetContactInformation(XElement contact)
        {
            var loc = new Location();
            foreach(var locNameElement in contact.Elements(NamespaceArchive + "LocationName"))
            {
                var name = GetName(locNameElement);
                if (string.IsNullOrWhiteSpace(name.Item2))
                {
                    loc.Name.Merge(name.Item1);
                }
                else if(name.Item2 == "Nickname")
                {
                    loc.Nickame.Merge(name.Item1);
                }
            }

            foreach (var address in contact.Elements(NamespaceArchive + "Address"))
            {
                var add = new Address();
                add.AddressType = GetCodeValueType( address.Element(NamespaceArchive + "TypeOfAddress"));
                add.Line = (string)address.Element(NamespaceArchive + "Line");
                add.City = (string)address.Element(NamespaceArchive + "CityPlaceLocal");
                add.State = (string)address.Element(NamespaceArchive + "StateProvince");
                add.Postal = (string)address.Element(NamespaceArchive + "PostalCode");
                // The country element name differs between the schema versions. Any other
                // SchemaVersion leaves Country null.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    add.Country = (string)address.Element(NamespaceReusable + "Country");
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    add.Country = (string)address.Element(NamespaceReusable + "CountryCode");
                }
                loc.Addresses.Add(add);
            }

            foreach (var tel in contact.Elements(NamespaceArchive + "Telephone"))
            {
                var telephone = new Telephone();
                telephone.Type = GetCodeValueType(tel.Element(NamespaceArchive + "TypeOfTelephone"));
                telephone.TelephoneNumber = (string)tel.Element(NamespaceArchive + "TelephoneNumber");
                loc.TelephoneNumbers.Add(telephone);
            }

            foreach (var url in contact.Elements(NamespaceArchive + "URL"))
            {
                Uri uri = null;
                // URLs that fail to parse are skipped.
                if (Uri.TryCreate((string)url, UriKind.RelativeOrAbsolute, out uri))
                {
                    loc.Urls.Add(uri);
                }
            }

            foreach (var e in contact.Elements(NamespaceArchive + "Email"))
            {
                var address =  (string)e.Element(NamespaceReusable + "InternetEmail");
                // An Email element without InternetEmail adds nothing.
                if(address != null)
                {
                    loc.Emails.Add(address);
                }
            }

            foreach (var im in contact.Elements(NamespaceArchive + "InstantMessaging"))
            {
                var instantMessage = new InstantMessaging();
                // Instant messaging entries keep their identifier text and type code; a missing
                // part is null.
                instantMessage.Address = (string)im.Element(NamespaceArchive + "IMIdentification");
                instantMessage.Type = GetCodeValueType(im.Element(NamespaceArchive + "TypeOfInstantMessaging"));
                loc.IMs.Add(instantMessage);
            }

            return loc;
        }


        /// <summary>
        /// Builds an IndividualName from its parts. Missing parts are null, and isPreferred and
        /// isFormal stay null when absent instead of defaulting.
        /// </summary>
        private IndividualName GetIndividualName(XElement element)
        {
            if (element == null) return null;

            var name = new IndividualName();

            name.Prefix = (string)element.Element(NamespaceArchive + "Prefix");
            name.First = (string)element.Element(NamespaceArchive + "FirstGiven");
            name.Middle = (string)element.Element(NamespaceArchive + "Middle");
            name.Last = (string)element.Element(NamespaceArchive + "LastFamily");
            name.Suffix = (string)element.Element(NamespaceArchive + "Suffix");
            PopulateInternationalString(element, NamespaceArchive + "FullName", name.FullName);

            name.EffectivePeriod = GetDateType(element.Element(NamespaceReusable + "EffectivePeriod"));

            PopulateInternationalString(element, NamespaceReusable + "Abbreviation", name.Abbreviation);

            name.TypeOfName = GetCodeValueType(element.Element(NamespaceArchive + "TypeOfIndividualName"));

            name.IsPreferred = (bool?)element.Attribute("isPreferred");
            name.IsFormal = (bool?)element.Attribute("isFormal");

            return name;
        }

        #endregion

        #region organization group

        /// <summary>
        /// Private stub lookup for OrganizationGroup, called from organization schemes and from
        /// nested group references.
        /// </summary>
        private OrganizationGroup GetOrganizationGroup(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<OrganizationGroup>(triple, out OrganizationGroup item))
            {
                return item;
            }

            item = new OrganizationGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }


        public OrganizationGroup GetOrganizationGroup(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetOrganizationGroup(triple);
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
        /// Fills an OrganizationGroup with its type, names, universes, concept, subjects, keywords
        /// and members. Organizations and individuals share one members collection.
        /// </summary>
        internal void Populate(XElement element, OrganizationGroup item)
        {
            AddVersionInfo(element, item);

            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            item.TypeOfGroup = GetCodeValueType(element.Element(NamespaceArchive + "TypeOfOrganizationGroup"));
            PopulateInternationalString(element, NamespaceArchive + "OrganizationGroupName",item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label",item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);


            foreach (var universeRef in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                var universeId = GetReference(universeRef);
                item.Universes.Add(GetUniverse(universeId));
            }

            // Only the first ConceptReference is used. When there is none, GetReference(null)
            // gives null and Concept is left unchanged.
            var conceptRef = element.Elements(NamespaceReusable + "ConceptReference").FirstOrDefault();
            var conceptId = GetReference(conceptRef);
            if (conceptId != null)
            {
                item.Concept = GetConcept(conceptId);
            }

            item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            foreach (var e in element.Elements())
            {
                // The two type arguments let an Organization or Individual stub go into the
                // Agent-typed Items collection. Each child is checked against all three reference
                // names.
                AddReference<Agent, Organization>(item.Items, e,
                    (NamespaceArchive + "OrganizationReference"),
                    id =>  { return GetOrganization(id); });
      

                AddReference<Agent,Individual>(item.Items, e,
                       (NamespaceArchive + "IndividualReference"),
                       id =>  {  return GetIndividual(id); });

                AddReference<OrganizationGroup>(item.ChildGroups, e,
                       (NamespaceArchive + "OrganizationGroupReference"),
                       id =>  { return GetOrganizationGroup(id); });
            }


            item.IsPopulated = true;
        }

        #endregion

        #region organization scheme

        /// <summary>
        /// Stub lookup for OrganizationScheme, protected. Within this class it is called from
        /// archives and resource packages.
        /// </summary>
        protected OrganizationScheme GetOrganizationScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<OrganizationScheme>(triple, out OrganizationScheme item))
            {
                return item;
            }

            item = new OrganizationScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }


        public OrganizationScheme GetOrganizationScheme(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetOrganizationScheme(triple);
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
        /// Fills an OrganizationScheme with organizations, individuals and organization groups,
        /// each inline or referenced.
        /// </summary>
        internal void Populate(XElement element, OrganizationScheme item)
        {
            AddVersionInfo(element, item);


            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            PopulateInternationalString(element, NamespaceArchive + "OrganizationSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var e in element.Elements())
            {
                // Inline agents and groups are always added. References are added only when
                // GetReference yields a triple.
                if (e.Name == NamespaceArchive + "OrganizationReference")  
                {
                    var id =  GetReference(e);
                    if (id != null)
                        item.Organizations.Add(GetOrganization(id));
                }
                else if (e.Name == NamespaceArchive + "Organization")  
                {
                    var org =  GetOrganization(e);
                    item.Organizations.Add(org);
                }
                else if (e.Name == NamespaceArchive + "IndividualReference") 
                {
                    var id =  GetReference(e);
                    if (id != null)
                        item.Individuals.Add(GetIndividual(id));
                }
                else if (e.Name == NamespaceArchive + "Individual")
                {
                    var individual =  GetIndividual(e);
                    item.Individuals.Add(individual);
                }
                else if (e.Name == NamespaceArchive + "OrganizationGroupReference")
                {
                    var id =  GetReference(e);
                    if (id != null)
                        item.OrganizationGroups.Add(GetOrganizationGroup(id));
                }
                else if (e.Name == NamespaceArchive + "OrganizationGroup")
                {
                    var group =  GetOrganizationGroup(e);
                    item.OrganizationGroups.Add(group);
                }
            }
          
            
            item.IsPopulated = true;
        }
        #endregion

        #region Physical Data Product

        /// <summary>
        /// Stub lookup for PhysicalProduct, protected. Within this class it is called from resource
        /// packages for PhysicalDataProduct elements and references.
        /// </summary>
        protected PhysicalProduct GetPhysicalDataProduct(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem<PhysicalProduct>(triple, out PhysicalProduct item))
            {
                return item;
            }

            item = new PhysicalProduct { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        public PhysicalProduct GetPhysicalDataProduct(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetPhysicalDataProduct(triple);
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
        /// Fills a PhysicalProduct with its names, materials, physical structure schemes and record
        /// layout schemes.
        /// </summary>
        internal void Populate(XElement element, PhysicalProduct item)
        {
            AddVersionInfo(element, item);

            #region user attributes

            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }


            #endregion

            PopulateInternationalString(element, NamespacePhysicalDataProduct + "PhysicalDataProductName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // OtherMaterial children use the uncached 3.2 reader, so each becomes a new object
            // merged into OtherMaterials.
            item.OtherMaterials.Merge(GetOtherMaterials32(element.Elements(NamespaceReusable + "OtherMaterial")));


            foreach (var e in element.Elements())
            {
                AddReferenceOrInline(item.PhysicalStructureSchemes, e, NamespaceReusable + "PhysicalStructureSchemeReference",
                    (id) => GetPhysicalStructureScheme(id),
                    NamespacePhysicalDataProduct + "PhysicalStructureScheme",
                    (x) => GetPhysicalStructureScheme(x));     
              
                AddReferenceOrInline(item.RecordLayoutSchemes, e, NamespaceReusable + "RecordLayoutSchemeReference",
                    (id) => GetRecordLayoutScheme(id) ,
                    NamespacePhysicalDataProduct +"RecordLayoutScheme",
                    (x) => GetRecordLayoutScheme(x));
                
            }

            item.IsPopulated = true;


        }
        #endregion

        #region Physical Instance
        /// <summary>
        /// Stub lookup for PhysicalInstance, protected. Within this class it is called from
        /// resource packages and for source datasets named in a user attribute.
        /// </summary>
        protected PhysicalInstance GetPhysicalInstance(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            if (ItemCache.TryGetItem(triple, out PhysicalInstance item))
            {
                return item;
            }

            item = new PhysicalInstance { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;

        }

        public PhysicalInstance GetPhysicalInstance(XElement element)
        {
            var triple = GetVersionInfo(element);

            var item = GetPhysicalInstance(triple);
            if (item.IsPopulated)
            {
                return item;
            }
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Fills a PhysicalInstance. Several model properties travel as extension user attributes,
        /// often as JSON, and a VariableGroup custom field becomes a real group link. Data files,
        /// fingerprints, version details, structure and statistics are read from elements.
        /// </summary>
        internal void Populate(XElement element, PhysicalInstance item)
        {
            AddVersionInfo(element, item);

            // GetItemUserAttributes also moves CustomField attributes into item.CustomFields. The
            // custom-field loop below therefore has to come after this call.
            var attributes = GetItemUserAttributes(element, item);

            // Turns custom fields that point at a variable group and carry the English title
            // VariableGroup into real group links, then removes them. i is stepped back after
            // RemoveAt so the field that slid into slot i is not skipped.
            for (var i = 0; i < item.CustomFields.Count; i++)
            {
                CustomField field = item.CustomFields[i];
                if (field.RelationshipTargetType == DdiItemType.VariableGroup
                    && field.RelatedItemIdValue != null
                    && field.Title.ContainsKey("en") && field.Title["en"] == "VariableGroup")
                {
                    VariableGroup variableGroup = GetVariableGroup(field.RelatedItemIdValue.CompositeId);
                    item.VariableGroups.Add(variableGroup);
                    item.CustomFields.RemoveAt(i);
                    i--;
                }
            }

            Dictionary<int, string> paths = null;
            string format = null;
            foreach (var ua in attributes)
            {
                // Keys are not null here, because GetItemUserAttributes drops pairs with blank
                // keys.
                if (ua.Key.Value == "ddi31:Paths")
                {
                    // Paths is a JSON object from data file index to path, such as
                    // {"0":"a.csv","1":"b.csv"}. It is matched below by position among the
                    // DataFileIdentification elements.
                    paths = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<int, string>>(ua.Value.Value);
                }
                else if (ua.Key.Value == "extension:Format")
                {
                    // The single Format value is set aside and used only if the Formats list
                    // produced no value.
                    format = ua.Value.Value;
                }
                else if (ua.Key.Value == "extension:Formats")
                {
                    // Formats is a JSON list of code values. Null or whitespace-only entries are
                    // skipped.
                    List<CodeValue> formats = Newtonsoft.Json.JsonConvert.DeserializeObject<List<CodeValue>>(ua.Value.Value);

                    if (formats != null)
                    {
                        foreach (var codeValue in formats)
                        {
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
                    // SourceDatasets is a JSON list. Each dataset URN resolves to a
                    // PhysicalInstance stub, and entries whose URN gives no triple are dropped.
                    // Description pairs are copied one by one, a later key overwriting an earlier
                    // one.
                    List<SourceDatasetSerialization> sources = Newtonsoft.Json.JsonConvert.DeserializeObject<List<SourceDatasetSerialization>>(ua.Value.Value);

                    foreach (var source in sources)
                    {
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
                                    s.Description[item2.Key] = item2.Value;
                                }
                            }

                            item.SourceDatasets.Add(s);
                        }
                    }
                }
                else
                {
                    item.UserAttributes.Add(ua);
                }
            }

            // Fallback for the single-format attribute. It applies only when Formats is still
            // empty after all attributes have been read.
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

                // Only a type of exactly data marks the content as data. Any other value, or no
                // type at all, means the data file.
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

            // Information classification references are read only for 3.3 files.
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
                // A data relationship that resolves to null is not added.
                var physicalStructure = GetDataRelationship(reference);

                if (physicalStructure != null)
                {
                    item.DataRelationships.Add(physicalStructure);
                }
            }

            foreach (var reference in GetReferences(element.Elements(NamespaceReusable + "VariableGroupReference")))
            {
                var variableGroup = GetVariableGroup(reference);

                // Contains skips a group already added from the custom fields above.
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

            // index counts DataFileIdentification elements from 0 in document order and is the key
            // into Paths. With Paths {"1":"b.csv"}, only the second file gets a path.
            int index = 0;
            foreach (var fi in element.Elements(NamespacePhysicalInstance + "DataFileIdentification"))
            {
                // isMaster and isPublic default to false when absent.
                DataFileIdentification file = new DataFileIdentification()
                {
                    IsMaster = (bool?)fi.Attribute("isMaster") ?? false
                };

                PopulateInternationalString(fi, NamespaceReusable + "Location", file.HumanReadableLocation);

                var df = fi.Element(NamespacePhysicalInstance + "DataFileURI");

                if (df != null)
                {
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

                // The version date is kept as text on a Date object, which is created only if the
                // item has none yet.
                if (date != null)
                {
                    if (item.DataFileVersionDate == null)
                    {
                        item.DataFileVersionDate = new Date();
                    }
                    item.DataFileVersionDate.StringValue = date;
                }

                // The type of version number is read as plain text.
                item.DataFileVersionType = (string)dataFileVersion.Element(NamespacePhysicalInstance + "TypeOfVersionNumber");

                var rationaleElement = dataFileVersion.Element(NamespaceReusable + "VersionRationale");

                PopulateInternationalString(rationaleElement, NamespaceReusable + "RationaleDescription",
                    item.DataFileVersionRationale);
            }

            // GrossFileStructure is filled into the item's existing FileStructure.
            PopulateGrossFileStructure(element.Element(NamespacePhysicalInstance + "GrossFileStructure"), item.FileStructure);

            var statisticalSummaryElement = element.Element(NamespacePhysicalInstance + "StatisticalSummary");

            if (statisticalSummaryElement != null)
            {
                // Statistics may be inline or referenced; each becomes a cached VariableStatistic.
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

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for PhysicalStructure, called from physical structure schemes.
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
        /// Fills a PhysicalStructure. Name, label and description arrive as JSON user attributes
        /// and are removed from the list before the remaining attributes are kept.
        /// </summary>
        internal void Populate(XElement element, PhysicalStructure item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);


            // Only the first matching attribute is used and removed. A second attribute with the
            // same key stays as a plain user attribute.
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

            // Delimiters outside the schema's list are stored as other plus an otherValue
            // attribute. The actual delimiter text replaces the placeholder.
            if (item.DefaultDelimiter == "other")
            {
                item.DefaultDelimiter =
                    (string)element.Element(NamespaceReusable + "DefaultDelimiter").Attribute("otherValue");
            }

            item.DefaultDecimalPositions =
                (int?)element.Element(NamespaceReusable + "DefaultDecimalPositions");

            string separator =
                (string)element.Element(NamespaceReusable + "DefaultDecimalSeparator");
            if (!string.IsNullOrWhiteSpace(separator))
            {
                // Convert.ToChar(string) needs exactly one character: a value such as "," works,
                // and longer text throws FormatException.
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
                    var reference = GetReference(g.Element(NamespacePhysicalDataProduct + "LogicalRecordReference"));

                    // A LogicalRecordReference whose ID is Guid.Empty is not stored. The record
                    // structure is added either way.
                    if (reference != null && reference.Identifier != Guid.Empty)
                    {
                        rs.LogicalRecordReference = reference;
                    }

                    item.RecordStructures.Add(rs);
                }
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for PhysicalStructureScheme, protected. Within this class it is called from
        /// physical products and resource packages.
        /// </summary>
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
        /// Fills a PhysicalStructureScheme with its structures, each inline or referenced.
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
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline<PhysicalStructure>(item.PhysicalStructures, child, NamespacePhysicalDataProduct + "PhysicalStructureReference",
                    id => GetPhysicalStructure(id),
                    NamespacePhysicalDataProduct + "PhysicalStructure", x => GetPhysicalStructure(x));
            }
            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for ProcessingEvent, called from processing event schemes and
        /// groups.
        /// </summary>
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

        /// <summary>
        /// Fills a ProcessingEvent from JSON user attributes, optional name elements, control and
        /// cleaning operations, and appraisal information.
        /// </summary>
        internal void Populate(XElement element, ProcessingEvent item)
        {
            AddVersionInfo(element, item);

            var attributes = GetItemUserAttributes(element, item);

            // Name, label, description and weighting come from JSON user attributes, and each one
            // is consumed if present.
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



            // For 3.3 files the XML name, label and description are read after the JSON
            // attributes, so both sources feed the same properties.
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
                // An Operation is created only when its element exists; otherwise ControlOperation
                // keeps its current value. The cleaning operation below follows the same rule.
                item.ControlOperation = new Operation();

                PopulateStructuredString(controlOperation, NamespaceReusable + "Description",
                    item.ControlOperation.Description);


                var references = GetReferences(controlOperation.Elements(NamespaceReusable + "AgencyOrganizationReference"));

                foreach (var reference in references)
                {
                    // Each agency organization reference resolves to a cached stub, and a null
                    // result is skipped.
                    var org = GetOrganization(reference);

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

            // Response rate, sampling error and other appraisal texts are all read from under
            // DataAppraisalInformation.
            if (appraisalInformation != null)
            {
                var responseRate = appraisalInformation.Element(NamespaceDataCollection + "ResponseRate");
                if (responseRate != null)
                {
                    PopulateStructuredString(responseRate, NamespaceReusable + "Description", item.ResponseRateDescription);
                }

                PopulateStructuredString(appraisalInformation, NamespaceDataCollection + "SamplingError",
                    item.SamplingError);
                PopulateStructuredString(appraisalInformation, NamespaceDataCollection + "OtherAppraisalProcess",
                    item.OtherAppraisalProcess);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for ProcessingEventScheme, protected. Within this class it is called from
        /// resource packages.
        /// </summary>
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

        /// <summary>
        /// Fills a ProcessingEventScheme with its events and groups, each inline or referenced.
        /// </summary>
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

        /// <summary>
        /// Private stub lookup for ProcessingEventGroup, called from processing event schemes and
        /// from nested group references.
        /// </summary>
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

        /// <summary>
        /// Groups hold references only, to events and to child groups.
        /// </summary>
        internal void Populate(XElement element, ProcessingEventGroup item)
        {
            PopulateGroupBase(element, item, NamespaceDataCollection, "ProcessingEvent");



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
        /// Private stub lookup for ProcessingInstructionGroup. The element overload below passes
        /// the element to the Populate overload for this type.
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

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// DdiDeserializer for version 3.2 of the DDI specification.
    /// </summary>
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Physical Data Product

        /// <summary>
        /// Fills a RecordLayoutScheme. Inline record layouts may appear in either the standard or
        /// the proprietary physical data product namespace.
        /// </summary>
        internal void Populate(XElement element, RecordLayoutScheme item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, NamespacePhysicalDataProduct + "RecordLayoutSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Records layouts, either inline or referenced.
            foreach (XElement e in element.Elements())
            {
                // AddReferenceOrInline returns true when it handled the child, and the loop then
                // moves on. Only children it did not handle reach the second call.
                if (AddReferenceOrInline(
                    item.RecordLayouts, e,
                    NamespaceReusable + "RecordLayoutReference", id => GetRecordLayout(id),
                    NamespacePhysicalDataProduct + "RecordLayout", x => GetRecordLayout(x)))
                    continue;

                // A second attempt using the proprietary namespace for the inline form. The
                // reference name is the same as in the first call.
                AddReferenceOrInline(
                    item.RecordLayouts, e,
                    NamespaceReusable + "RecordLayoutReference", id => GetRecordLayout(id),
                    NamespacePhysicalDataProductProprietary + "RecordLayout", x => GetRecordLayout(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Conceptual

        /// <summary>
        /// Stub lookup for RepresentedVariable, protected. Within this class it is called from
        /// variables and from represented variable groups and schemes.
        /// </summary>
        protected RepresentedVariable GetRepresentedVariable(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariable item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariable { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public RepresentedVariable GetRepresentedVariable(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariable(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Virtual. Fills a RepresentedVariable from a universe user attribute, optional references
        /// and one of four value representations.
        /// </summary>
        internal virtual void Populate(XElement element, RepresentedVariable item)
        {
            // Generic population method based on the information model, where data is structured about
            // the raw, auto-generated model.

            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                // A Universe given as a URN user attribute is resolved here and consumed. A
                // UniverseReference element read later replaces it.
                if (userAttribute.Key.Value == "extension:Universe")
                {
                    IdentifierTriple universeReference = ParseItemUrn(userAttribute.Value.Value);
                    item.Universe = GetUniverse(universeReference);
                }
                else
                    item.UserAttributes.Add(userAttribute);
            }

            // name
            PopulateInternationalString(element, NamespaceLogical + "RepresentedVariableName", item.ItemName);

            // Label
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);

            // Description
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // ConceptualVariableReference
            XElement referenceElement = element.Element(NamespaceReusable + "ConceptualVariableReference");
            // Each reference below is optional, and a missing one leaves its property unchanged.
            IdentifierTriple reference = GetReference(referenceElement);
            if (reference != null)
                item.ConceptualVariable = GetConceptualVariable(reference);

            // UniverseReference
            referenceElement = element.Element(NamespaceReusable + "UniverseReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.Universe = GetUniverse(reference);

            // Concept
            referenceElement = element.Element(NamespaceReusable + "ConceptReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.Concept = GetConcept(reference);

            // CategorySchemeReference
            referenceElement = element.Element(NamespaceReusable + "CategorySchemeReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.CategoryScheme = GetCategoryScheme(reference);

            // CodeDomain
            referenceElement = element.Element(NamespaceReusable + "CodeRepresentation");
            // The four representation kinds share ValueRepresentation and are read in a fixed
            // order: code, date-time, numeric, text. When several are present, the last one read
            // wins.
            if (referenceElement != null)
                item.ValueRepresentation = GetCodeDomainType(referenceElement);

            // DateTimeDomain
            referenceElement = element.Element(NamespaceReusable + "DateTimeRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetDateTimeDomainType(referenceElement);

            // NumericDomain
            referenceElement = element.Element(NamespaceReusable + "NumericRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetNumericDomainType(referenceElement);

            // TextDomain
            referenceElement = element.Element(NamespaceReusable + "TextRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetTextDomainType(referenceElement);

            item.IsPopulated = true;
        }

        /// <summary>
        /// Private stub lookup for RepresentedVariableGroup, called from schemes and from nested
        /// group references.
        /// </summary>
        private RepresentedVariableGroup GetRepresentedVariableGroup(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariableGroup item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariableGroup { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public RepresentedVariableGroup GetRepresentedVariableGroup(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariableGroup(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, RepresentedVariableGroup item)
        {
            PopulateGroupBase(element, item, NamespaceLogical, "RepresentedVariable");

            // References to variables.
            foreach (XElement e in element.Elements())
            {
                // The RepresentedVariableReference element is in the logical namespace in 3.2 and
                // in the reusable namespace otherwise.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    AddReference(item.Items, e, NamespaceLogical + "RepresentedVariableReference", id => GetRepresentedVariable(id));
                else
                    AddReference(item.Items, e, NamespaceReusable + "RepresentedVariableReference", id => GetRepresentedVariable(id));

                // No distinction between child groups and other groups in 3.2.
                AddReference(item.ChildGroups, e, NamespaceLogical + "RepresentedVariableGroupReference", id => GetRepresentedVariableGroup(id));
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Stub lookup for RepresentedVariableScheme, protected. Within this class it is called
        /// from resource packages.
        /// </summary>
        protected RepresentedVariableScheme GetRepresentedVariableScheme(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariableScheme item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariableScheme { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public RepresentedVariableScheme GetRepresentedVariableScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariableScheme(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, RepresentedVariableScheme item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, NamespaceLogical + "RepresentedVariableSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Represented Variables, either inline or referenced.
            foreach (XElement e in element.Elements())
            {
                // The same namespace switch as in groups applies to the reference form. The inline
                // RepresentedVariable element stays in the logical namespace for both versions.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    AddReferenceOrInline(
                        item.RepresentedVariables, e,
                        NamespaceLogical + "RepresentedVariableReference", id => GetRepresentedVariable(id),
                        NamespaceLogical + "RepresentedVariable", x => GetRepresentedVariable(x));
                else
                    AddReferenceOrInline(
                        item.RepresentedVariables, e,
                        NamespaceReusable + "RepresentedVariableReference", id => GetRepresentedVariable(id),
                        NamespaceLogical + "RepresentedVariable", x => GetRepresentedVariable(x));

                // Represented Variable Groups, either inline or referenced.
                AddReferenceOrInline(
                    item.RepresentedVariableGroups, e,
                    NamespaceLogical + "RepresentedVariableGroupReference", id => GetRepresentedVariableGroup(id),
                    NamespaceLogical + "RepresentedVariableGroup", x => GetRepresentedVariableGroup(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Resources

        /// <summary>
        /// Private stub lookup for ResourcePackage. Within this class it is called from the
        /// ResourcePackageReferences user attribute of subgroups.
        /// </summary>
        private ResourcePackage GetResourcePackage(IdentifierTriple triple)
        {
            if (triple == null) return null;
            ResourcePackage item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new ResourcePackage { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public ResourcePackage GetResourcePackage(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetResourcePackage(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Virtual. Fills a ResourcePackage with citation, type, abstract, funding, purpose and
        /// materials, then makes one pass over the children, accepting every supported scheme or
        /// module either inline or by reference.
        /// </summary>
        internal virtual void Populate(XElement element, ResourcePackage item)
        {
            // Generic population method based on the information model, where data is structured about
            // the raw, auto-generated model.

            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                if (userAttribute.Key.Value == "extension:CodeListReferences")
                {
                    // The attribute holds a JSON list of URNs. FromUrns turns them into triples,
                    // null ones are dropped, and each remaining triple becomes a CodeList stub in
                    // CodeSchemes.
                    foreach (var cl in Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value).FromUrns().Where(id => id != null))
                        item.CodeSchemes.Add(GetCodeList(cl));
                }
                else
                    item.UserAttributes.Add(userAttribute);
            }

            // Citation
            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);

            // TypeOfResourcePackage
            item.TypeOfResourcePackage = GetCodeValueType(element.Element(NamespaceGroup + "TypeOfResourcePackage"));

            PopulateStructuredString(element, NamespaceReusable + "Abstract", item.Abstract);

            // FundingInformation
            foreach (XElement e in element.Elements(NamespaceReusable + "FundingInformation"))
            {
                item.FundingInformations.Add(GetFundingInformation(e));
            }

            PopulateStructuredString(element, NamespaceReusable + "Purpose", item.Purpose);

            // OtherMaterial
            foreach (XElement e in element.Elements(NamespaceReusable + "OtherMaterial"))
            {
                // Each material is a new uncached object from the 3.2 reader.
                var om = GetOtherMaterial32(e);
                item.OtherMaterials.Add(om);
            }

            // References to the packaged resources. 
            foreach (var e in element.Elements())
            {
                #region Conceptualization Resources

                // A single if/else chain over child names; children with any other name are
                // ignored. Inline items are populated immediately, while references stay stubs
                // until their definitions are read.
                if (e.Name == NamespaceReusable + "ConceptualComponentReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptualComponents.Add(GetConceptualComponent(reference));
                }
                else if (e.Name == NamespaceConcept + "ConceptualComponent")
                {
                    item.ConceptualComponents.Add(GetConceptualComponent(e));
                }

                #endregion

                #region Data Collection Resources

                else if (e.Name == NamespaceReusable + "DataCollectionReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.DataCollections.Add(GetDataCollection(reference));
                }
                else if (e.Name == NamespaceDataCollection + "DataCollection")
                {
                    item.DataCollections.Add(GetDataCollection(e));
                }

                #endregion

                #region Logical Product Resources

                else if (e.Name == NamespaceReusable + "LogicalProductReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.LogicalProducts.Add(GetLogicalProduct(reference));
                }
                else if (e.Name == NamespaceLogical + "LogicalProduct")
                {
                    item.LogicalProducts.Add(GetLogicalProduct(e));
                }

                #endregion

                #region Physical Data Product Resources

                else if (e.Name == NamespaceReusable + "PhysicalDataProductReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(reference));
                }
                else if (e.Name == NamespacePhysicalDataProduct + "PhysicalDataProduct")
                {
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(e));
                }

                #endregion

                #region Physical Instance Resources

                else if (e.Name == NamespaceReusable + "PhysicalInstanceReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalInstances.Add(GetPhysicalInstance(reference));
                }
                else if (e.Name == NamespacePhysicalInstance + "PhysicalInstance")
                {
                    item.PhysicalInstances.Add(GetPhysicalInstance(e));
                }

                #endregion

                #region Physical Instance Group Resources

                else if (e.Name == NamespaceReusable + "PhysicalInstanceGroupReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(reference));
                }
                else if (e.Name == NamespacePhysicalInstance + "PhysicalInstanceGroup")
                {
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(e));
                }

                #endregion

                #region Archive Resources

                else if (e.Name == NamespaceReusable + "ArchiveReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.Archives.Add(GetArchive(reference));
                }
                else if (e.Name == NamespaceArchive + "Archive")
                {
                    item.Archives.Add(GetArchive(e));
                }

                #endregion

                #region Organization Resources

                else if (e.Name == NamespaceReusable + "OrganizationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.OrganizationSchemes.Add(GetOrganizationScheme(reference));
                }
                else if (e.Name == NamespaceArchive + "OrganizationScheme")
                {
                    item.OrganizationSchemes.Add(GetOrganizationScheme(e));
                }

                #endregion

                #region Concept Resources

                else if (e.Name == NamespaceReusable + "ConceptSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptSchemes.Add(GetConceptScheme(reference));
                }
                else if (e.Name == NamespaceConcept + "ConceptScheme")
                {
                    item.ConceptSchemes.Add(GetConceptScheme(e));
                }

                #endregion

                #region Universes

                else if (e.Name == NamespaceReusable + "UniverseSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.UniverseSchemes.Add(GetUniverseScheme(reference));
                }
                else if (e.Name == NamespaceConcept + "UniverseScheme")
                {
                    item.UniverseSchemes.Add(GetUniverseScheme(e));
                }

                #endregion

                #region ConceptualVariable Resources

                else if (e.Name == NamespaceReusable + "ConceptualVariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(reference));
                }
                else if (e.Name == NamespaceConcept + "ConceptualVariableScheme")
                {
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(e));
                }

                #endregion

                #region RepresentedVariable Resources

                else if (e.Name == NamespaceReusable + "RepresentedVariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(reference));
                }
                else if (e.Name == NamespaceLogical + "RepresentedVariableScheme")
                {
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(e));
                }

                #endregion

                #region GeographicCoverage

                else if (e.Name == NamespaceReusable + "GeographicLocationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(reference));
                }
                else if (e.Name == NamespaceConcept + "GeographicLocationScheme")
                {
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(e));
                }

                #endregion

                #region InterviewerInstructions

                else if (e.Name == NamespaceReusable + "InterviewerInstructionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "InterviewerInstructionScheme")
                {
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(e));
                }

                #endregion

                #region ControlConstruct Resources

                else if (e.Name == NamespaceReusable + "ControlConstructSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "ControlConstructScheme")
                {
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(e));
                }

                #endregion

                #region Questions

                else if (e.Name == NamespaceReusable + "QuestionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.QuestionSchemes.Add(GetQuestionScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "QuestionScheme")
                {
                    item.QuestionSchemes.Add(GetQuestionScheme(e));
                }

                #endregion

                #region Category Resources

                else if (e.Name == NamespaceReusable + "CategorySchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.CategorySchemes.Add(GetCategoryScheme(reference));
                }
                else if (e.Name == NamespaceLogical + "CategoryScheme")
                {
                    item.CategorySchemes.Add(GetCategoryScheme(e));
                }

                #endregion

                #region CodeList Resources

                else if (e.Name == NamespaceReusable + "CodeListSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.CodeListSchemes.Add(GetCodeListScheme(reference));
                }
                else if (e.Name == NamespaceLogical + "CodeListScheme")
                {
                    item.CodeListSchemes.Add(GetCodeListScheme(e));
                }

                #endregion

                #region NCube Resources

                else if (e.Name == NamespaceReusable + "NCubeSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.NCubeSchemes.Add(GetNCubeScheme(reference));
                }
                else if (e.Name == NamespaceLogical + "NCubeScheme")
                {
                    item.NCubeSchemes.Add(GetNCubeScheme(e));
                }

                #endregion

                #region VariableResources

                else if (e.Name == NamespaceReusable + "VariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.VariableSchemes.Add(GetVariableScheme(reference));
                }
                else if (e.Name == NamespaceLogical + "VariableScheme")
                {
                    item.VariableSchemes.Add(GetVariableScheme(e));
                }

                #endregion

                #region PhysicalStructure Scheme Resources

                else if (e.Name == NamespaceReusable + "PhysicalStructureSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(reference));
                }
                else if (e.Name == NamespacePhysicalDataProduct + "PhysicalStructureScheme")
                {
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(e));
                }

                #endregion

                #region RecordLayout Scheme Resources

                else if (e.Name == NamespaceReusable + "RecordLayoutSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(reference));
                }
                else if (e.Name == NamespacePhysicalDataProduct + "RecordLayoutScheme")
                {
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(e));
                }

                #endregion

                #region QualityStatement Scheme Resources

                else if (e.Name == NamespaceReusable + "QualityStatementSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(reference));
                }
                else if (e.Name == NamespaceReusable + "QualityStatementScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(e));
                }

                #endregion

                #region Quality Scheme Resources
                else if (e.Name == NamespaceReusable + "QualitySchemeReference")
                {
                    // QualityScheme, inline or referenced, is loaded through the quality statement
                    // scheme readers and stored with the quality statement schemes.
                    IdentifierTriple reference = GetReference(e);
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(reference));
                }
                else if (e.Name == NamespaceReusable + "QualityScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(e));
                }
                #endregion
                #region Instrument Scheme Resources

                else if (e.Name == NamespaceReusable + "InstrumentSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.InstrumentSchemes.Add(GetInstrumentScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "InstrumentScheme")
                {
                    item.InstrumentSchemes.Add(GetInstrumentScheme(e));
                }

                #endregion

                #region ProcessingEvent Scheme Resources

                else if (e.Name == NamespaceDataCollection + "ProcessingEventSchemeReference")
                {
                    // Processing event and processing instruction scheme references are looked up
                    // in the data collection namespace, not in the reusable namespace used by the
                    // other references.
                    IdentifierTriple reference = GetReference(e);
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "ProcessingEventScheme")
                {
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(e));
                }

                #endregion

                #region ProcessingInstruction Scheme Resources

                else if (e.Name == NamespaceDataCollection + "ProcessingInstructionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(reference));
                }
                else if (e.Name == NamespaceDataCollection + "ProcessingInstructionScheme")
                {
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(e));
                }

                #endregion

                #region ManagedRepresentation Scheme Resources

                else if (e.Name == NamespaceReusable + "ManagedRepresentationScheme")
                {
                    // Managed representation schemes may appear inline or by reference; both forms
                    // end up in the same collection.
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(e));
                }

                else if (e.Name == NamespaceReusable + "ManagedRepresentationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(reference));
                }
                #endregion
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Instrument

        /// <summary>
        /// Stub lookup for CustomSequenceActivity. Within this class it is called for inline
        /// Sequence elements and for the child sequences of until and while constructs.
        /// </summary>
        internal CustomSequenceActivity GetSequence(IdentifierTriple triple)
        {
            if (triple == null) return null;
            CustomSequenceActivity item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new CustomSequenceActivity { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public CustomSequenceActivity GetSequence(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetSequence(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a CustomSequenceActivity with its descriptive texts, parameters, bindings, aids,
        /// instruction, sequence types, child activities and execution order.
        /// </summary>
        internal void Populate(XElement element, CustomSequenceActivity item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Parameters
            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            // Bindings
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            // External Aides
            foreach (XElement e in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // As for action activities, the ExternalAid reader depends on the schema version.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(e));
                        }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(e));
                        }
            }

            // InterviewerInstructionReference
            XElement referenceElement = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (referenceElement != null)
            {
                IdentifierTriple reference = GetReference(referenceElement);
                InterviewerInstruction instruction = GetInterviewerInstruction(reference);
                item.OtherInterviewerInstruction = instruction;
            }

            // TypeOfSequence
            item.TypeOfSequence.Merge(GetCodeValueTypes(element.Elements(NamespaceDataCollection + "TypeOfSequence")));

            // ControlConstructReference
            foreach (XElement e in element.Elements(NamespaceDataCollection + "ControlConstructReference"))
            {
                // Child activities are typed references. An unknown TypeOfObject throws, and a
                // reference that resolves to nothing is skipped.
                TypedIdTriple reference = GetTypedReference(e);
                ActivityBase activity = GetControlConstruct(reference);
                if (activity != null)
                    item.Activities.Add(activity);
            }

            // ConstructSequence
            XElement constructSequenceElement = element.Element(NamespaceDataCollection + "ConstructSequence");
            if (constructSequenceElement != null)
            {
                string sequence = (string)constructSequenceElement.Element(NamespaceDataCollection + "ItemSequenceType");
                // ItemSequenceType text other than these four values, or a missing value, leaves
                // ExecutionOrder unchanged.
                if (sequence == "InOrderOfAppearance")
                    item.ExecutionOrder = SequenceExecutionOrder.InOrderOfAppearance;
                else if (sequence == "Random")
                    item.ExecutionOrder = SequenceExecutionOrder.Random;
                else if (sequence == "Rotate")
                    item.ExecutionOrder = SequenceExecutionOrder.Rotate;
                else if (sequence == "Other")
                    item.ExecutionOrder = SequenceExecutionOrder.Other;
            }

            item.IsPopulated = true;
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region SubGroup

        /// <summary>
        /// Fills a SubGroup. Extension user attributes carry related group types, resource package
        /// URNs, classification data, data formats and the item type; every other attribute is
        /// kept.
        /// </summary>
        internal void Populate(XElement element, SubGroup item)
        {
            AddVersionInfo(element, item);

            var itemUserAttributes = GetItemUserAttributes(element, item);
            foreach (var userAttribute in itemUserAttributes)
            {
                if (userAttribute.Key.Value == "extension:RelatedGroupTypes")
                {
                    // Related group types are JSON read with IdentifierConverter, with null values
                    // ignored and times taken as UTC. The result is then merged into
                    // RelatedGroupTypes.
                    var relatedGroupTypes =
                        JsonConvert.DeserializeObject<ObservableCollection<RelatedItemAnnotation>>(userAttribute.Value.Value,
                            new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                                Converters = { new IdentifierConverter() }
                            });
                    item.RelatedGroupTypes.Merge(relatedGroupTypes);
                }
                else if (userAttribute.Key.Value == "extension:ResourcePackageReferences")
                {
                    // The same URN-list handling as in ResourcePackage: URNs that give no triple
                    // are dropped, and each triple becomes a ResourcePackage stub.
                    var resourcePackageUrns = JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value);
                    var triples = resourcePackageUrns.FromUrns().Where(id => id != null);
                    foreach (var triple in triples)
                    {                        
                        item.ResourcePackages.Add(GetResourcePackage(triple));
                    }
                }
                else if (userAttribute.Key.Value == "extension:InformationClassificationType")
                {                
                    item.InformationClassificationType = userAttribute.Value;
                }
                else if (userAttribute.Key.Value == "extension:LevelOfInformationClassification")
                {
                    item.LevelOfInformationClassification = userAttribute.Value;
                }
                else if (userAttribute.Key.Value == "extension:GeneralDataFormat")
                {                    
                    // GeneralDataFormat is appended to, so several attributes with this key all
                    // survive.
                    item.GeneralDataFormat.Add(userAttribute.Value);
                }
                else if (userAttribute.Key.Value == "extension:TypeOfItem")
                {
                    item.TypeOfItem = userAttribute.Value;
                }
                else
                {
                    item.UserAttributes.Add(userAttribute);
                }
            }

            // The fields shared with other study types are read by PopulateStudyBase before the
            // study unit and subgroup children.
            PopulateStudyBase(item, element);
            foreach (var child in element.Elements())
            {
                AddReferenceOrInline(item.StudyUnits,
                    child,
                    NamespaceReusable + "StudyUnitReference", id => GetStudyUnit(id),
                    NamespaceStudyUnit + "StudyUnit", x => GetStudyUnit(x));

                // Subgroups are present in Group, but should be covered by StudyBase.
                AddReferenceOrInline(item.SubGroups,
                    child,
                    NamespaceGroup + "SubGroupReference", id => GetSubGroup(id),
                    NamespaceGroup + "SubGroup", x => GetSubGroup(x));

            }

            item.IsPopulated = true;
        }

        #endregion

        #region UniverseClass

        /// <summary>
        /// Creates a stub version of UniverseClass for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseClass</param>
        /// <returns>UniverseClass</returns>
        protected Universe GetUniverse(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            Universe item = null;
            if (ItemCache.TryGetItem<Universe>(triple, out item))
                return item;

            item = new Universe { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }

        /// <summary>
        /// Element overload for Universe. Nested SubUniverseClass elements come back through here
        /// as well.
        /// </summary>
        public Universe GetUniverse(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverse(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a Universe. Sub-universes may be nested inline, in which case they are read
        /// recursively, or given by reference.
        /// </summary>
        internal void Populate(XElement element, Universe item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceConcept + "UniverseName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // A missing isInclusive attribute reads as true.
            item.IsInclusive = (bool?)element.Attributes("isInclusive").FirstOrDefault() ?? true;

            IdentifierTriple reference = null;
            // This may break things, as potentially the concept could not be set.
            // It may be better to have a nullable here and only set the Concept if not null.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
                reference = GetReference(element.Element(NamespaceConcept + "DefiningConceptReference"));
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
                reference = GetReference(element.Element(NamespaceReusable + "DefiningConceptReference"));
            if (reference != null)
                item.DefiningConcept = GetConcept(reference);

            foreach (var child in element.Elements(NamespaceConcept + "SubUniverseClass"))
            {
                // Nested SubUniverseClass elements are full definitions. They go through the
                // element overload, so each is populated and cached in turn.
                var value = GetUniverse(child);
                if (value != null)
                    item.SubUniverses.Add(value);
            }

            foreach (var child in element.Elements(NamespaceConcept + "SubUniverseClassReference"))
            {
                var id = GetReference(child);
                // A sub-universe reference without a triple is skipped.
                if (id == null) continue;
                item.SubUniverses.Add(GetUniverse(id));
            }                        
            item.IsPopulated = true;
        }

        #endregion

        #region UniverseGroup

        /// <summary>
        /// Creates a stub version of UniverseGroup for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseGroup</param>
        /// <returns>UniverseGroup</returns>
        private UniverseGroup GetUniverseGroup(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            UniverseGroup item = null;
            if (ItemCache.TryGetItem<UniverseGroup>(triple, out item))
                return item;

            item = new UniverseGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        /// <summary>
        /// Element overload for UniverseGroup, used for inline groups inside universe schemes.
        /// </summary>
        public UniverseGroup GetUniverseGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverseGroup(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a UniverseGroup with its type, names, grouping universes, grouping concept,
        /// subjects, keywords and members.
        /// </summary>
        internal void Populate(XElement element, UniverseGroup item)
        {
            this.AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.TypeOfGroup = GetCodeValueType(element.Element(NamespaceConcept + "TypeOfUniverseGroup"));
            PopulateInternationalString(element, NamespaceConcept + "UniverseGroupName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            foreach (var child in element.Elements(NamespaceConcept + "GroupingUniverseReference"))
            {
                var universe = this.GetReference(child);
                item.Universes.Add(GetUniverse(universe));
            }

            var conceptRef = element.Element(NamespaceConcept + "GroupingConceptReference");
            var id = GetReference(conceptRef);
            if (id != null)
            {
                item.Concept = GetConcept(id);
            }
            item.Subjects.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Subject")));
            item.Keywords.Merge(GetCodeValueTypes(element.Elements(NamespaceReusable + "Keyword")));

            foreach (var child in element.Elements())
            {
                // UniverseReference children are the members (Items). They are kept apart from the
                // GroupingUniverseReference entries read above into Universes.
                if (child.Name == NamespaceReusable + "UniverseReference")
                {
                    var trip = GetReference(child);
                    item.Items.Add(GetUniverse(trip));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroupReference")
                {
                    var trip = GetReference(child);
                    item.ChildGroups.Add(GetUniverseGroup(trip));
                }
            }
            item.IsPopulated = true;
        }

        #endregion

        #region UniverseScheme

        /// <summary>
        /// Creates a stub version of UniverseScheme for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for UniverseScheme</param>
        /// <returns>UniverseScheme</returns>
        protected UniverseScheme GetUniverseScheme(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            UniverseScheme item = null;
            if (ItemCache.TryGetItem<UniverseScheme>(triple, out item))
                return item;

            item = new UniverseScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        /// <summary>
        /// Element overload for UniverseScheme, used for inline schemes in conceptual components
        /// and resource packages.
        /// </summary>
        public UniverseScheme GetUniverseScheme(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUniverseScheme(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a UniverseScheme with universes and universe groups, each inline or referenced.
        /// Universe references without a triple are skipped.
        /// </summary>
        internal void Populate(XElement element, UniverseScheme item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            PopulateInternationalString(element, NamespaceConcept + "UniverseSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (var child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "UniverseReference")
                {
                    var trip = GetReference(child);
                    if (trip == null)
                        continue;
                    item.Universes.Add(GetUniverse(trip));
                }
                else if (child.Name == NamespaceConcept + "Universe")
                {
                    item.Universes.Add(GetUniverse(child));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroupReference")
                {
                    var trip = GetReference(child);
                    item.UniverseGroups.Add(GetUniverseGroup(trip));
                }
                else if (child.Name == NamespaceConcept + "UniverseGroup")
                {
                    item.UniverseGroups.Add(GetUniverseGroup(child));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region CustomUntilActivity

        /// <summary>
        /// Creates a stub version of CustomUntilActivity for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for CustomUntilActivity</param>
        /// <returns>CustomUntilActivity</returns>
        internal CustomUntilActivity GetUntilActivity(IdentifierTriple triple)
        {
            // Stub lookup for CustomUntilActivity. Within this class it is called for inline
            // RepeatUntil constructs.
            if (triple == null)
                return null;

            CustomUntilActivity item = null;
            if (ItemCache.TryGetItem<CustomUntilActivity>(triple, out item))
                return item;

            item = new CustomUntilActivity { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public CustomUntilActivity GetUntilActivity(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetUntilActivity(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a CustomUntilActivity with its parameters, bindings, aids, instruction, texts,
        /// condition and child sequence.
        /// </summary>
        internal void Populate(XElement element, CustomUntilActivity item)
        {
            AddVersionInfo(element, item);

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(userAttribute);
            }

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));
            foreach (var child in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    item.ExternalAids.Add(GetOtherMaterial32(child));
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(child));
            }

            var conReference = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (conReference != null)
            {
                var trip = GetReference(conReference);
                var value = GetInterviewerInstruction(trip);
                item.OtherInterviewerInstruction = value;
            }
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            // UntilCondition supplies the condition's description and its source code commands. A
            // missing element leaves Condition as it was.
            PopulateCommandCodeType(element.Element(NamespaceDataCollection + "UntilCondition"), item.Condition);

            // Only a Sequence target is attached as ChildSequence. A construct of any other type
            // is read but not stored.
            var refChild = GetTypedReference(element.Element(NamespaceDataCollection + "UntilConstructReference"));
            if (refChild != null && refChild.ItemType == DdiItemType.Sequence)
            {
                item.ChildSequence = GetSequence(refChild.CompositeId);
            }
            item.IsPopulated = true;
        }

        #endregion

        #region Variable

        /// <summary>
        /// Creates a stub version of Variable for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for Variable</param>
        /// <returns>Variable</returns>
        private Variable GetVariable(IdentifierTriple triple)
        {
            // Private stub lookup for Variable. Within this class it is called from NCubes,
            // variable groups and schemes, variable statistics, logical records, source and weight
            // variable links, and as the target of variable references.
            if (triple == null)
                return null;

            Variable item = null;
            if (ItemCache.TryGetItem<Variable>(triple, out item))
                return item;

            item = new Variable { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public Variable GetVariable(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetVariable(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Fills a Variable. Positional and frequency settings come from user attributes, and the
        /// links to represented and conceptual variables, universes, concepts, unit types,
        /// questions and measurements resolve to stubs. The representation details are read from
        /// VariableRepresentation.
        /// </summary>
        internal void Populate(XElement element, Variable item)
        {
            this.AddVersionInfo(element, item);

            // Held aside rather than set directly, because they are applied only inside the
            // VariableRepresentation block below.
            bool? shouldCalculateFrequenciesForValidValues = null;
            bool? shouldCalculateFrequenciesForInvalidValues = null;

            foreach (var userAttribute in GetItemUserAttributes(element, item))
            {
                if (userAttribute.Key != null)
                {
                    // A position or width that fails to parse falls through every branch and is
                    // kept as an ordinary user attribute.
                    if (userAttribute.Key.Value == Variable.ArrayPositionKey && int.TryParse(userAttribute.Value.Value, out var arrayPosition))
                    {
                        item.ArrayPosition = arrayPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.StartPositionKey && int.TryParse(userAttribute.Value.Value, out var startPosition))
                    {
                        item.StartPosition = startPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.EndPositionKey && int.TryParse(userAttribute.Value.Value, out var endPosition))
                    {
                        item.EndPosition = endPosition;
                    }
                    else if (userAttribute.Key.Value == Variable.WidthKey && int.TryParse(userAttribute.Value.Value, out var width))
                    {
                        item.Width = width;
                    }
                    else if (userAttribute.Key.Value == Variable.StorageFormatKey)
                    {
                        item.StorageFormat = userAttribute.Value;
                    }
                    else if (userAttribute.Key.Value == Variable.ShouldCalculateFrequenciesForValidValuesKey && bool.TryParse(userAttribute.Value.Value, out var calcValid))
                    {
                        shouldCalculateFrequenciesForValidValues = calcValid;
                    }
                    else if (userAttribute.Key.Value == Variable.ShouldCalculateFrequenciesForInvalidValuesKey && bool.TryParse(userAttribute.Value.Value, out var calcInvalid))
                    {
                        shouldCalculateFrequenciesForInvalidValues = calcInvalid;
                    }
                    else
                    {
                        item.UserAttributes.Add(userAttribute);
                    }
                }
            }

            // Fallback when no valid-values flag was given: a kept FrequencyDisplay user attribute
            // whose value is All means true, and any other value means false.
            if (shouldCalculateFrequenciesForValidValues == null)
            {
                var ua = item.UserAttributes.FirstOrDefault(x => x.Key?.Value == "midus.wisc.edu:FrequencyDisplay");
                if (ua != null)
                {
                    shouldCalculateFrequenciesForValidValues = ua.Value?.Value == "All";
                }
            }

            PopulateInternationalString(element, NamespaceLogical + "VariableName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Source variables resolve to stubs, so a variable may name itself or variables
            // defined later without recursion.
            foreach (var child in element.Elements(NamespaceReusable + "SourceVariableReference"))
            {
                var trip = GetReference(child);
                if (trip == null)
                    continue;
                var value = GetVariable(trip);
                item.SourceVariables.Add(value);
            }

            // The RepresentedVariableReference namespace depends on the schema version. For any
            // other version the reference stays null and nothing is set.
            XElement reference = null;
            // This may break things, as potentially the concept could not be set.
            // It may be better to have a nullable here and only set the Concept if not null.
            if (SchemaVersion == DdiSchemaVersion.DDI32)
                reference = element.Element(NamespaceLogical + "RepresentedVariableReference");
            else if (SchemaVersion == DdiSchemaVersion.DDI33)
                reference = element.Element(NamespaceReusable + "RepresentedVariableReference");
            IdentifierTriple triple = GetReference(reference);
            if (triple != null)
                item.RepresentedVariable = GetRepresentedVariable(triple);

            // ConceptualVariable
            reference = element.Element(NamespaceReusable + "ConceptualVariableReference");

            triple = GetReference(reference);
            if (triple != null)
                item.ConceptualVariable = GetConceptualVariable(triple);

            foreach (var child in element.Elements(NamespaceReusable + "UniverseReference"))
            {
                var trip = GetReference(child);
                if (trip == null)
                    continue;
                var uni = GetUniverse(trip);
                item.Universes.Add(uni);
            }

            reference = element.Element(NamespaceReusable + "ConceptReference");

            triple = GetReference(reference);
            if (triple != null)
                item.Concept = GetConcept(triple);

            // Unit types and measurements are read only when this is a Ddi33Deserializer. The
            // pattern match gives access to its lookup methods.
            if (this is Ddi33Deserializer ddi33)
            {
                var unitTypeRef = element.Element(NamespaceReusable + "UnitTypeReference");
                var trip = GetReference(unitTypeRef);
                if (trip != null)
                    item.UnitType = ddi33.GetUnitType(trip);
            }

            foreach (var child in element.Elements(NamespaceReusable + "QuestionReference"))
            {
                var trip = GetTypedReference(child);
                if (trip == null)
                    continue;
                // QuestionReference is typed. Question item, grid and block targets go to separate
                // lists, and other types are ignored.
                if (trip.ItemType == DdiItemType.QuestionItem)
                {
                    var value = GetQuestion(trip.CompositeId);
                    item.SourceQuestions.Add(value);
                }
                if (trip.ItemType == DdiItemType.QuestionGrid)
                {
                    var value = GetQuestionGrid(trip.CompositeId);
                    item.SourceQuestionGrids.Add(value);
                }
                if (trip.ItemType == DdiItemType.QuestionBlock)
                {
                    var value = GetQuestionBlock(trip.CompositeId);
                    item.SourceQuestionBlocks.Add(value);
                }
            }

            if (this is Ddi33Deserializer ddi33a)
            {
                foreach (var child in element.Elements(NamespaceReusable + "MeasurementReference"))
                {
                    var trip = GetReference(child);
                    if (trip == null)
                        continue;
                    var value = ddi33a.GetMeasurement(trip);
                    if (value != null)
                        item.SourceMeasurements.Add(value);
                }
            }

            item.ResponseUnit = (string) element.Element(NamespaceLogical + "SourceUnit");
            item.AnalysisUnit = (string) element.Element(NamespaceReusable + "AnalysisUnit");
            // isGeographic, isTemporal and isWeight default to false when absent.
            item.IsGeographic = (bool?) element.Attribute("isGeographic") ?? false;
            item.IsTemporal = (bool?) element.Attribute("isTemporal") ?? false;
            var isWeight = (bool?) element.Attribute("isWeight") ?? false;
            item.IsWeight = isWeight;

            var representation = element.Element(NamespaceLogical + "VariableRepresentation");
            if (representation != null)
            {
                item.Role = GetCodeValueType(representation.Element(NamespaceLogical + "VariableRole"));
                var additivityElement = representation.Attribute("additivity");
                if (additivityElement != null)
                {
                    var additivity = AdditivityType.Unspecified;
                    // additivity is parsed case-sensitively. Text that does not match leaves
                    // Additivity unchanged.
                    if (Enum.TryParse(additivityElement.Value, out additivity))
                        item.Additivity = additivity;
                }

                reference = representation.Element(NamespaceReusable + "WeightVariableReference");

                triple = GetReference(reference);
                if (triple != null)
                    item.WeightVariableReference = GetVariable(triple);

                reference = representation.Element(NamespaceReusable + "ProcessingInstructionReference");
                var trip = GetTypedReference(reference);
                if (trip != null)
                {
                    // The processing instruction reference is typed and goes to either general or
                    // generation coding. Other types are ignored.
                    if (trip.ItemType == DdiItemType.GeneralInstruction)
                    {
                        item.ProcessingInstructionGeneral = GetGeneralInstructionCoding(trip.CompositeId);
                    }
                    else if (trip.ItemType == DdiItemType.GenerationInstruction)
                    {
                        item.ProcessingInstructionGeneration = GetGenerationInstructionCoding(trip.CompositeId);
                    }
                }

                reference = representation.Element(NamespaceLogical + "ImputationReference");

                triple = GetReference(reference);
                // Imputation uses the general instruction coding lookup, the same one as the
                // general processing instruction.
                if (triple != null)
                    item.Imputation = GetGeneralInstructionCoding(triple);

                // Note that only one of these elements will be present.
                var codeRepresentationElement = representation.Element(NamespaceReusable + "CodeRepresentation");
                // Each representation kind has its own property here, unlike the single
                // ValueRepresentation on RepresentedVariable.
                if (codeRepresentationElement != null)
                {
                    item.CodeRepresentation = GetCodeDomainType(codeRepresentationElement);
                }

                var dateTimeRepresentationElement = representation.Element(NamespaceReusable + "DateTimeRepresentation");
                if (dateTimeRepresentationElement != null)
                {
                    item.DateTimeRepresentation = GetDateTimeDomainType(dateTimeRepresentationElement);
                }

                var numericRepresentationElement = representation.Element(NamespaceReusable + "NumericRepresentation");
                if (numericRepresentationElement != null)
                {
                    item.NumericRepresentation = GetNumericDomainType(numericRepresentationElement);
                    // The variable's isWeight flag is copied onto its numeric representation.
                    item.NumericRepresentation.IsWeight = isWeight;
                }

                var textRepresentationElement = representation.Element(NamespaceReusable + "TextRepresentation");
                if (textRepresentationElement != null)
                {
                    item.TextRepresentation = GetTextDomainType(textRepresentationElement);
                }

                var missingValuesRef = representation.Element(NamespaceLogical + "MissingValuesReference");

                triple = GetReference(missingValuesRef);
                if (triple != null)
                    item.MissingValues = GetManagedMissingValuesRepresentation(triple);

                item.MeasurementUnit = (string) representation.Element(NamespaceReusable + "MeasurementUnit");
                var ams = (string) representation.Element(NamespaceReusable + "AggregationMethod");
                var am = AggregationMethodType.Unspecified;
                // AggregationMethod is set only when the text parses as an AggregationMethodType.
                if (Enum.TryParse(ams, out am))
                    item.AggregationMethod = am;
                // These flags are applied only inside the VariableRepresentation block. A variable
                // without one keeps its defaults even when the attributes were present.
                if (shouldCalculateFrequenciesForValidValues != null)
                    item.ShouldCalculateFrequenciesForValidValues = shouldCalculateFrequenciesForValidValues.Value;
                if (shouldCalculateFrequenciesForInvalidValues != null)
                    item.ShouldCalculateFrequenciesForInvalidValues = shouldCalculateFrequenciesForInvalidValues.Value;
            }

            // When no MeasurementUnit element gave a value, the unit is taken from
            // ActiveRepresentation, if it has one.
            if (string.IsNullOrWhiteSpace(item.MeasurementUnit))
            {
                item.MeasurementUnit = item?.ActiveRepresentation?.MeasurementUnit?.Value;
            }

            item.IsPopulated = true;
        }
        #endregion

        #region VariableGroup

        /// <summary>
        /// Creates a stub version of VariableGroup for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for VariableGroup</param>
        /// <returns>VariableGroup</returns>
        private VariableGroup GetVariableGroup(IdentifierTriple triple)
        {
            // Private stub lookup for VariableGroup. Within this class it is called from physical
            // instances, variable schemes and nested group references.
            if (triple == null)
                return null;

            VariableGroup item = null;
            if (ItemCache.TryGetItem<VariableGroup>(triple, out item))
                return item;

            item = new VariableGroup { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }
        public VariableGroup GetVariableGroup(XElement element)
        {
            var triple = GetVersionInfo(element);
            var item = GetVariableGroup(triple);
            if (item.IsPopulated)
                return item;

            // Suspend events so we don't send notification events when all
            // of the properties are just set, and instead send one notification
            // event at the end of the population.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }
        /// <summary>
        /// Groups hold references only, to variables and to child groups.
        /// </summary>
        internal void Populate(XElement element, VariableGroup item)
        {
            this.PopulateGroupBase(element, item, NamespaceLogical, "Variable");

            foreach (var child in element.Elements())
            {
                this.AddReference(item.Items,
                    child,
                    NamespaceReusable + "VariableReference", id => GetVariable(id));

                this.AddReference(item.ChildGroups,
                    child,
                    NamespaceLogical + "VariableGroupReference", id => GetVariableGroup(id));
            }
            item.IsPopulated = true;
        }

        #endregion

        #region VariableScheme

        /// <summary>
        /// Creates a stub version of VariableScheme for id and adds it to cache.
        /// If there is already an item in the cache, it is returned, ignoring
        /// the provided version.
        /// </summary>
        /// <param name="triple">IdentifierTriple for VariableScheme</param>
        /// <returns>VariableScheme</returns>
        protected VariableScheme GetVariableScheme(IdentifierTriple triple)
        {
            // Stub lookup for VariableScheme, protected. Within this class it is called from
            // logical records and resource packages.
            if (triple == null)
                return null;

            VariableScheme item = null;
            if (ItemCache.TryGetItem<VariableScheme>(triple, out item))
                return item;

            item = new VariableScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;
            return item;
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Variable Scheme

        #region Properties

        public VariableScheme GetVariableScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetVariableScheme(versionInfo);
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
        /// Fills a VariableScheme with variables and variable groups. References without a triple
        /// are skipped; inline definitions are always added.
        /// </summary>
        internal void Populate(XElement element, VariableScheme item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            PopulateInternationalString(element, NamespaceLogical + "VariableSchemeName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (XElement child in element.Elements())
            {
                if (child.Name == NamespaceReusable + "VariableReference")
                {
                    var triple = GetReference(child);
                    if (triple != null)
                        item.Variables.Add(GetVariable(triple));
                }
                else if (child.Name == NamespaceLogical + "Variable")
                {
                    item.Variables.Add(GetVariable(child));
                }
                else if (child.Name == NamespaceLogical + "VariableGroupReference")
                {
                    var triple = GetReference(child);
                    if (triple != null)
                        item.VariableGroups.Add(GetVariableGroup(triple));
                }
                else if (child.Name == NamespaceLogical + "VariableGroup")
                {
                    item.VariableGroups.Add(GetVariableGroup(child));
                }
            }

            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Variable Scheme

        #region Variable Statistics

        #region Properties

        /// <summary>
        /// Private stub lookup for VariableStatistic, called from the statistical summary of
        /// physical instances.
        /// </summary>
        private VariableStatistic GetVariableStatistics(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            VariableStatistic item;
            if (ItemCache.TryGetItem<VariableStatistic>(triple, out item))
                return item;

            item = new VariableStatistic() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public VariableStatistic GetVariableStatistics(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetVariableStatistics(versionInfo);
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
        /// Converts element text under the XmlConvert rules that the explicit double cast uses:
        /// invariant culture, with INF, -INF and NaN accepted, so 1.5 parses and 1,5 does not. A
        /// null element gives null without logging. Any other failure is logged and returns null,
        /// leaving callers to choose their own fallback.
        /// </summary>
        private double? GetDoubleSafe(System.Xml.Linq.XElement element)
        {
            if (element == null) return null;
            try
            {
                return (double)element;
            }
            catch
            {
                Logger.Instance.Log.Warn("Failed to convert double: " + (string)element);
                return null;
            }
        }

        /// <summary>
        /// The attribute version of the same conversion, used for numeric interval attributes.
        /// </summary>
        private double? GetDoubleSafe(System.Xml.Linq.XAttribute element)
        {
            if (element == null) return null;
            try
            {
                return (double)element;
            }
            catch
            {
                Logger.Instance.Log.Warn("Failed to convert double: " + (string)element);
                return null;
            }
        }

        /// <summary>
        /// Fills a VariableStatistic with its variable links, total responses, summary statistics
        /// and per-category statistics.
        /// </summary>
        internal void Populate(System.Xml.Linq.XElement element, VariableStatistic item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            // GetReference(null) and GetVariable(null) both return null, so a missing reference
            // leaves VariableReference null.
            item.VariableReference = GetVariable(GetReference(element.Element(NamespaceReusable + "VariableReference")));
            item.TotalResponses = (long?)element.Element(NamespacePhysicalInstance + "TotalResponses");
            item.WeightVariable = GetVariable(GetReference(element.Element(NamespaceReusable + "WeightVariableReference")));

            foreach (var ele in element.Elements(NamespacePhysicalInstance + "SummaryStatistic"))
            {
                var sss = new SummaryStatistic();
                sss.SummaryStatisticType = GetCodeValueType(ele.Element(NamespacePhysicalInstance + "TypeOfSummaryStatistic"));
                // StatisticDouble is preferred over Statistic when both are present.
                var statEle = ele.Element(NamespacePhysicalInstance + "StatisticDouble");
                if (statEle == null) statEle = ele.Element(NamespacePhysicalInstance + "Statistic");
                if (statEle != null)
                {
                    // Unreadable statistic text becomes NaN. A statistic with neither element
                    // keeps the default Value and IsWeighted, and is still added.
                    sss.Value = GetDoubleSafe(statEle) ?? double.NaN;
                    sss.IsWeighted = (bool?)statEle.Attribute("isWeighted") ?? false;
                }
                item.SummaryStatistics.Add(sss);
            }

            foreach (var ele in element.Elements(NamespacePhysicalInstance + "UnfilteredCategoryStatistics"))
            {
                foreach (var ele2 in ele.Elements(NamespacePhysicalInstance + "VariableCategory"))
                {
                    var cs = new CategoryStatistics();
                    cs.CategoryValue = (string)ele2.Element(NamespacePhysicalInstance + "CategoryValue").With(x => x.Element(NamespaceReusable + "Value"));
                    foreach (var ele3 in ele2.Elements(NamespacePhysicalInstance + "CategoryStatistic"))
                    {
                        var stat = new CategoryStatistic();
                        stat.CategoryStatisticType = GetCodeValueType(ele3.Element(NamespacePhysicalInstance + "TypeOfCategoryStatistic"));
                        var statEle = ele3.Element(NamespacePhysicalInstance + "StatisticDouble");
                        if (statEle == null) statEle = ele3.Element(NamespacePhysicalInstance + "Statistic");
                        if (statEle != null)
                        {
                            stat.Value = GetDoubleSafe(statEle) ?? double.NaN;
                            stat.IsWeighted = (bool?)statEle.Attribute("isWeighted") ?? false;
                        }
                        cs.Statistics.Add(stat);
                    }
                    item.UnfilteredCategoryStatistics.Add(cs);
                }
            }

            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Variable Statistics

        #region Custom While Activty

        #region Properties

        /// <summary>
        /// Stub lookup for CustomWhileActivity. Within this class it is called for inline
        /// RepeatWhile constructs.
        /// </summary>
        internal CustomWhileActivity GetWhileActivity(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            CustomWhileActivity item;
            if (ItemCache.TryGetItem<CustomWhileActivity>(triple, out item))
                return item;

            item = new CustomWhileActivity() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public CustomWhileActivity GetWhileActivity(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetWhileActivity(versionInfo);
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
        /// Fills a CustomWhileActivity the same way as the until construct, with WhileCondition and
        /// WhileConstructReference in place of the until elements.
        /// </summary>
        internal void Populate(XElement element, CustomWhileActivity item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            item.InParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));
            item.Bindings.Merge(GetBindings(element.Elements(NamespaceReusable + "Binding")));

            foreach (var external in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(external));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(external));
                }
            }

            var i = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
            if (i != null)
            {
                var id = GetReference(i);
                var obj = GetInterviewerInstruction(id);
                item.OtherInterviewerInstruction = obj;
            }

            // Name and Description
            PopulateInternationalString(element, NamespaceDataCollection + "ConstructName", item.ItemName);

            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Condition
            PopulateCommandCodeType(element.Element(NamespaceDataCollection + "WhileCondition"), item.Condition);

            // Construct Reference
            var seqElement = GetTypedReference(element.Element(NamespaceDataCollection + "WhileConstructReference"));
            // As with the until construct, only a Sequence target is attached.
            if (seqElement.ItemType == DdiItemType.Sequence)
            {
                item.ChildSequence = GetSequence(seqElement.CompositeId);
            }

            item.IsPopulated = true;
        }

        #endregion Properties

        #endregion Custom While Activity
        #region Weighting Methodology
        #region Properties

        /// <summary>
        /// Stub lookup for WeightingMethodology, protected.
        /// </summary>
        protected WeightingMethodology GetWeightingMethodology(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            WeightingMethodology item;
            if (ItemCache.TryGetItem<WeightingMethodology>(triple, out item))
                return item;

            item = new WeightingMethodology() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }

        public WeightingMethodology GetWeightingMethodology(System.Xml.Linq.XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = this.GetWeightingMethodology(versionInfo);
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
        /// Fills a WeightingMethodology with its description and type code only.
        /// </summary>
        internal void Populate(XElement element, WeightingMethodology item)
        {
            AddVersionInfo(element, item);

            // User Attributes
            foreach (var ua in GetItemUserAttributes(element, item))
            {
                item.UserAttributes.Add(ua);
            }

            // Decriptions
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            // Weighting Type
            item.TypeOfWeightingMethodology = GetCodeValueType(element.Element(NamespaceDataCollection + "TypeOfWeightingMethodology"));
            item.IsPopulated = true;
        }

        #endregion Properties
        #endregion Weighting Methodology
        #region Information Classification
        #region Properties

        /// <summary>
        /// Stub lookup for InformationClassification. Within this class it is called from 3.3
        /// physical instances.
        /// </summary>
        internal InformationClassification GetInformationClassification(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            InformationClassification item;
            if (ItemCache.TryGetItem<InformationClassification>(triple, out item))
                return item;

            item = new InformationClassification() { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = item;

            return item;
        }
        #endregion
        #endregion
        #region Representation

        #region Roster Type

        /// <summary>
        /// Builds a QuestionRoster. The base value, iteration value and minimum default to 1 when
        /// absent, while a missing maximumAllowed stays null.
        /// </summary>
        private QuestionRoster GetRosterType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new QuestionRoster();
            obj.FirstValue = (int?)element.Attribute("baseCodeValue") ?? 1;
            obj.IterationValue = (int?)element.Attribute("codeIterationValue") ?? 1;
            obj.MinimumRequired = (int?)element.Attribute("minimumRequired") ?? 1;
            obj.MaximumAllowed = (int?)element.Attribute("maximumAllowed");
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            return obj;
        }

        #endregion Roster Type

        /// <summary>
        /// Turns the response domain children of parent into ResponseDomain objects, in document
        /// order. Mixed domains recurse into their wrapper children and add their results directly,
        /// so one child element may contribute several entries. A null parent gives an empty list.
        /// </summary>
        protected System.Collections.Generic.List<ResponseDomain> GetRepresentationType(System.Xml.Linq.XElement parent)
        {
            var list = new System.Collections.Generic.List<ResponseDomain>();
            if (parent == null)
                return list;

            foreach (var element in parent.Elements())
            {
                ResponseDomain obj = null;
                if (element.Name == NamespaceDataCollection + "TextDomain")
                {
                    obj = GetTextDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "CodeDomain")
                {
                    obj = GetCodeDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "NumericDomain")
                {
                    obj = GetNumericDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "DateTimeDomain")
                {
                    obj = GetDateTimeDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "RankingDomain")
                {
                    obj = GetRankingDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "ScaleDomain")
                {
                    obj = GetScaleDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "NominalDomain")
                {
                    obj = GetNominalDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "DistributionDomain")
                {
                    obj = GetDistributionDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "CategoryDomain")
                {
                    obj = GetCategoryDomainType(element);
                }
                else if (element.Name == NamespaceDataCollection + "ResponseText")
                {
                    var resp = new ResponseText();
                    // ResponseText is read through PopulateDynamicText from parent by element
                    // name, not from this element directly.
                    PopulateDynamicText(parent, NamespaceDataCollection + "ResponseText", resp.Text);
                    obj = resp;
                }
                else if (element.Name == NamespaceDataCollection + "StructuredMixedResponseDomain")
                {
                    foreach (var child in element.Elements())
                    {
                        if (child.Name == NamespaceDataCollection + "ResponseDomainInMixed")
                        {
                            // The wrapper holds one domain element. Recursion reads it and keeps
                            // only the first result; attachment codes and domain-specific values
                            // are then added to that result.
                            var obj2 = System.Linq.Enumerable.FirstOrDefault<ResponseDomain>(GetRepresentationType(child));

                            if (obj2 != null)
                            {
                                list.Add(obj2);

                                var attachments = child.Element(NamespaceDataCollection + "AttachmentLocation");
                                if (attachments != null)
                                {
                                    foreach (var aele in attachments.Elements(NamespaceReusable + "CodeReference"))
                                    {
                                        var id = GetReference(aele);
                                        if (id != null)
                                            obj2.AttachedToCodes.Add(id);
                                    }

                                    foreach (var aele in attachments.Elements(NamespaceDataCollection + "DomainSpecificValue"))
                                    {
                                        var att = new DomainSpecificValue();
                                        att.AttachmentDomain = (int?)aele.Attribute("attachmentDomain");
                                        var vals = System.Linq.Enumerable.Select(aele.Elements(NamespaceReusable + "Value"), x => x.Value);
                                        att.Values = new System.Collections.ObjectModel.ObservableCollection<string>(vals);

                                        // AttachedToValues may be null on a newly built domain,
                                        // and is created on first use.
                                        if (obj2.AttachedToValues == null)
                                            obj2.AttachedToValues = new System.Collections.ObjectModel.ObservableCollection<DomainSpecificValue>();

                                        obj2.AttachedToValues.Add(att);
                                    }

                                }
                            }
                        }
                        else if (child.Name == NamespaceDataCollection + "ResponseTextSet")
                        {
                            var obj2 = System.Linq.Enumerable.FirstOrDefault<ResponseDomain>(GetRepresentationType(child)) as ResponseText;
                            list.Add(obj2);
                        }
                    }
                }
                else if (element.Name == NamespaceDataCollection + "StructuredMixedGridResponseDomain")
                {
                    foreach (var child in element.Elements())
                    {
                        // For grid domains, the grid attachments are attached to the first domain
                        // returned, and every returned domain is added to the list.
                        if (child.Name == NamespaceDataCollection + "GridResponseDomain" ||
                            child.Name == NamespaceDataCollection + "GridResponseDomainInMixed")
                        {
                            var added = GetRepresentationType(child);
                            var obj2 = System.Linq.Enumerable.FirstOrDefault(added);
                            if (obj2 != null)
                            {
                                foreach (var att in child.Elements(NamespaceDataCollection + "GridAttachment"))
                                {
                                    obj2.GridAttachments.Add(GetQuestionGridAttachment(att));
                                }

                                list.Merge(added);
                            }
                        }
                        else if (child.Name == NamespaceDataCollection + "NoDataByDefinition")
                        {
                            var obj2 = new NoDataByDefinition();
                            obj2.GridAttachments.Add(GetQuestionGridAttachment(child));
                            list.Add(obj2);
                        }
                    }
                }
                // The mixed branches leave obj null after adding their own entries, so nothing
                // more is added for them.
                if (obj != null)
                    list.Add(obj);
            }
            return list;
        }

        /// <summary>
        /// Builds an uncached QuestionGridAttachment from its cell coordinate definitions.
        /// </summary>
        private QuestionGridAttachment GetQuestionGridAttachment(XElement element)
        {
            var item = new QuestionGridAttachment();

            foreach (var cca in element.Elements(NamespaceDataCollection + "CellCoordinatesAsDefined"))
            {
                var cc = new CellCoordinatesAsDefined();
                item.CellCoordinatesAsDefined.Add(cc);

                foreach (var sd in cca.Elements(NamespaceDataCollection + "SelectDimension"))
                {
                    var sdim = new SelectDimension();
                    cc.SelectDimensions.Add(sdim);

                    var rank = 0;
                    // A rank that is not an integer leaves Rank at its default.
                    if (int.TryParse((string)sd.Attribute("rank"), out rank))
                    {
                        sdim.Rank = rank;
                    }

                    // allValues counts only when it is exactly the text true; 1 or True read as
                    // false.
                    sdim.AllValues = (string)sd.Attribute("allValues") == "true";
                    sdim.SpecificValue = (string)sd.Attribute("specificValue");
                    sdim.RangeMinimum = (string)sd.Attribute("rangeMinimum");
                    sdim.RangeMaximum = (string)sd.Attribute("rangeMaximum");
                }
            }

            return item;
        }

        /// <summary>
        /// Each domain reader below has the same shape: base representation fields, its own
        /// attributes and elements, label and description, then only the first OutParameter.
        /// </summary>
        private RankingDomain GetRankingDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new RankingDomain();
            AddBaseRepresentation(element, obj);
            var re = element.Element(NamespaceReusable + "RankingRange");
            if (re != null)
            {
                obj.MaximumUseOfSingleValue = (int?)re.Attribute("maximumRepetitionOfSingleValue");
                obj.RangeUnit = (string)re.Element(NamespaceReusable + "RangeUnit");
                obj.Minimum = (int?)re.Element(NamespaceReusable + "MinimumValue");
                obj.Maximum = (int?)re.Element(NamespaceReusable + "MaximumValue");
            }
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private ScaleDomain GetScaleDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new ScaleDomain();
            AddBaseRepresentation(element, obj);
            var ele = element.Element(NamespaceReusable + "ScaleDimension");
            if (ele != null)
            {
                var num = ele.Element(NamespaceReusable + "NumberRange");
                if (num != null)
                {
                    // Low and High are nullable decimals, and a missing NumberRange leaves both
                    // unset.
                    obj.Low = (decimal?)num.Element(NamespaceReusable + "Low");
                    obj.High = (decimal?)num.Element(NamespaceReusable + "High");
                }

                foreach (var anchor in ele.Elements(NamespaceReusable + "Anchor"))
                {
                    var anc = new Anchor();
                    anc.Value = (decimal?)anchor.Attribute("value");
                    anc.Category = this.GetCategory(GetReference(anchor.Element(NamespaceReusable + "CategoryReference")));
                    obj.Anchors.Add(anc);
                }

                // Mark
                var mark = ele.Element(NamespaceReusable + "MarkedIncrement");
                if (mark != null)
                {
                    obj.MarkedIncrement = (decimal?)mark.Attribute("increment");
                }

                // Increment
                var val = ele.Element(NamespaceReusable + "ValueIncrement");
                if (val != null)
                {
                    obj.ValueIncrement = (decimal?)val.Attribute("increment");
                }
            }

            obj.DisplayLayout = GetCodeValueType(element.Element(NamespaceReusable + "DisplayLayout"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private NominalDomain GetNominalDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new NominalDomain();
            AddBaseRepresentation(element, obj);
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private DistributionDomain GetDistributionDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new DistributionDomain();
            AddBaseRepresentation(element, obj);
            obj.DecimalPositions = (int?)element.Attribute("decimalPositions");
            // A missing DistributionValue becomes 0.
            obj.DistributionValue = (decimal?)element.Element(NamespaceReusable + "DistributionValue") ?? 0m;
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private CategoryDomain GetCategoryDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new CategoryDomain();
            AddBaseRepresentation(element, obj);
            // A missing CategorySchemeReference gives a null CategoryScheme.
            obj.CategoryScheme = GetCategoryScheme(GetReference(element.Element(NamespaceReusable + "CategorySchemeReference")));
            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        private DateTimeDomain GetDateTimeDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new DateTimeDomain();
            AddBaseRepresentation(element, obj);
            obj.DateFormat = (string)element.Element(NamespaceReusable + "DateFieldFormat");
            obj.DateTimeType = GetCodeValueType(element.Element(NamespaceReusable + "DateTypeCode"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        /// <summary>
        /// Same range and type reading as the managed numeric representation, here on an unmanaged
        /// domain.
        /// </summary>
        private NumericDomain GetNumericDomainType(System.Xml.Linq.XElement element)
        {
            if (element == null)
                return null;

            var obj = new NumericDomain();
            AddBaseRepresentation(element, obj);
            obj.Scale = (int?)element.Attribute("scale");
            obj.DecimalPositions = (int?)element.Attribute("decimalPositions");
            obj.Interval = this.GetDoubleSafe(element.Attribute("interval"));

            obj.Low = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").FirstOrDefault();
            obj.InclusiveLow = ((bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "Low").Attributes("isInclusive").FirstOrDefault()) ?? false;
            obj.High = (decimal?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").FirstOrDefault();
            obj.InclusiveHigh = ((bool?)element.Elements(NamespaceReusable + "NumberRange").Elements(NamespaceReusable + "High").Attributes("isInclusive").FirstOrDefault()) ?? false;

            obj.NumericType = GetCodeValueType(element.Element(NamespaceReusable + "NumericTypeCode"));

            //Labels
            PopulateStructuredString(element, NamespaceReusable + "Label", obj.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", obj.Description);

            //OutParameter
            obj.OutParameter = System.Linq.Enumerable.FirstOrDefault<Parameter>(GetParameters(element.Elements(NamespaceReusable + "OutParameter")));

            return obj;
        }

        #endregion Representation
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Builds an uncached LogicalRecord. It is identifiable but not cached, and its variable,
        /// scheme and NCube links resolve to stubs.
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
            AddIdentifiableInfo(element, result);

            var i = GetItemUserAttributes(element, result);
            foreach (var j in i)
            {
                result.UserAttributes.Add(j);
            }

            result.HasLocator = (bool?)element.Attribute("hasLocator") ?? false;

            PopulateInternationalString(element, NamespaceLogical + "LogicalRecordName", result.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", result.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", result.Description);

            XElement valueElement = element.Element(NamespaceLogical + "VariableValueReference");
            if (valueElement != null)
            {
                result.LocatorVariableValue = new VariableValue();
                XElement varElement = valueElement.Element(NamespaceReusable + "VariableReference");
                if (varElement != null)
                {
                    result.LocatorVariableValue.Variable = GetVariable(varElement);
                }
                var valueElements = valueElement.Elements(NamespaceLogical + "RelatedValue");
                foreach (var rvElement in valueElements)
                {
                    // Each RelatedValue overwrites the previous value and comparison type, so the
                    // last one wins.
                    result.LocatorVariableValue.Value = (string)(rvElement);
                    var type = (string?)rvElement.Attribute("type");
                    if (type != null)
                    {
                        result.LocatorVariableValue.EqualityType = type.ToEnum<ComparisonType>();
                    }
                }
            }

            // Reused for the VariablesInRecord and NCubesInRecord containers.
            XElement? containerElement;

            // Read case identification variables
            var caseIdentifications = element.Elements(NamespaceLogical + "CaseIdentification").Elements(NamespaceLogical + "FixedIdentifier").Elements(NamespaceReusable + "VariableReference");
            // Case identifier variables come from every VariableReference under
            // CaseIdentification/FixedIdentifier.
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
                foreach (var uId in elements)
                {
                    if (uId.Name == NamespaceReusable + "NCubeReference")
                    {
                        IdentifierTriple varTriple = GetReference(uId);
                        if (varTriple != null)
                        {
                            // NCubeInRecord holds a single cube, so with several references the
                            // last one wins.
                            result.NCubeInRecord = GetNCube(varTriple);
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Fills the topical, spatial and temporal parts of the given Coverage from a Coverage
        /// element. A null element or a null Coverage leaves everything unchanged.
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
                    // Each bounding box edge is NaN when missing or unreadable.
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

                // 3.2 stores countries as plain Country text and levels under TopLevelReference
                // and LowestLevelReference. 3.3 uses CountryCode code values and prefers the
                // GeographicLevelName of HighestLevelReference or LowestLevelReference.
                if (this.SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    foreach (XElement e in valueElement.Elements(NamespaceReusable + "Country"))
                    {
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
                        // The best-language level name is used only when it is not blank.
                        // Otherwise the TopLevelReference form is tried instead.
                        if (!String.IsNullOrWhiteSpace(hName.Best))
                        {
                            item.SpatialCoverage.HighestLevel = hName.Best;
                        }
                    }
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
                    // Each ReferenceDate becomes a date specification.
                    item.TemporalCoverage.Dates.Add(GetDateType(dElement));
                }
            }
        }
        /// <summary>
        /// A SimpleDate wins and ends the method. Otherwise a StartDate makes a range with an
        /// optional EndDate. With neither, or with only an EndDate, item is left unchanged. Dates
        /// are kept as text, not parsed.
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
        /// A frequency is a date specification plus an IntendedFrequency code.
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

        /// <summary>
        /// A null element leaves the condition unchanged. Otherwise its description is read, and
        /// each Command becomes a source code expression appended to the condition.
        /// </summary>
        internal void PopulateCommandCodeType(XElement element, Condition result)
        {
            if (element == null)
            {
                return;
            }
            var commandElements = element.Elements(NamespaceReusable + "Command");

            PopulateStructuredString(element, NamespaceReusable + "Description", result.Description);

            foreach (var commandElement in commandElements)
            {
                result.SourceCodeExpressions.Add(GetCommandType(commandElement));
            }
        }

        /// <summary>
        /// Appends one SourceCode per Command child of element; a null element adds nothing.
        /// </summary>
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
        /// <summary>
        /// Language and code text are read as strings, and the command's parameters and bindings
        /// are merged in.
        /// </summary>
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
        /// Lazy: elements are read only when the caller enumerates, and each material is a new
        /// uncached object.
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

        /// <summary>
        /// Virtual. Builds a new OtherMaterial on every call, unlike GetOtherMaterial33, which
        /// caches by triple. PopulatedEmbededFromParent marks the material as read from its parent
        /// element.
        /// </summary>
        public virtual OtherMaterial GetOtherMaterial32(XElement element)
        {
            if (element == null)
            {
                return null;
            }
            var item = new OtherMaterial();

            AddIdentifiableInfo(element, item);
            item.PopulatedEmbededFromParent = true;

            item.MaterialType = GetCodeValueType(element.Element(NamespaceReusable + "TypeOfMaterial"));
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);
            PopulateCitationType(element.Element(NamespaceReusable + "Citation"), item.DublinCoreMetadata);
            var uriRef = (string?)element.Element(NamespaceReusable + "ExternalURLReference");
            if (uriRef != null)
            {
                Uri uri = null;
                // URL and URN strings that fail to parse as URIs are dropped.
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
        /// Fills Dublin Core fields from a Citation element. A null element leaves them unchanged.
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
                c.Affiliation = e.Element(NamespaceReusable + "CreatorName")?.Attribute("affiliation")?.Value;

                // Creators, publishers and contributors may reference an Organization or an
                // Individual. Any other typed reference is ignored, and an unknown TypeOfObject
                // throws.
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

            var dateString = (string?)(element.Elements(NamespaceReusable + "PublicationDate").Elements(NamespaceReusable + "SimpleDate").FirstOrDefault());
            DateTime date;
            // PublicationDate is read only from SimpleDate. It is parsed with the invariant
            // culture and taken as UTC; unreadable text is ignored.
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
            // license is read only for 3.3; the other Dublin Core terms are read for both
            // versions.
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
        /// Copies each element with the given name into the multilingual string by language. A
        /// missing xml:lang falls back to MultilingualString.CurrentCulture, or to en when that is
        /// blank. The code is then normalized, and a repeated language overwrites the earlier text.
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

                cultureCode = NormalizeCultureCode(cultureCode);
                string? val = (string?)e;
                if (cultureCode != null && val != null)
                {
                    item[cultureCode] = val;
                }
            }
        }
        /// <summary>
        /// Reads UserAttributePair children into a list, dropping pairs with blank keys, and
        /// consumes the keys that map to model properties. Returns a mutable List, so callers can
        /// remove further keys.
        /// </summary>
        protected List<UserAttribute> GetItemUserAttributes(XElement element, IHasCustomFields item)
        {
            var uaElements = element.Elements(NamespaceReusable + "UserAttributePair");
            var uaPairs = uaElements.Select(x => GetUserAttribute(x)).Where(kv => !CodeValue.IsNullOrWhiteSpace(kv.Key));

            var result = uaPairs.ToList();

            // Example: with keys CustomField, Foo, ThumbnailImage, at i 0 the custom field is
            // removed and i goes back to -1. Foo is then at 0 and kept, and ThumbnailImage at 1 is
            // removed, leaving [Foo].
            for (int i = 0; i < result.Count; i++)
            {
                if (result[i].Key.Value == "extension:CustomField")
                {
                    // A custom field whose JSON fails to parse is still removed, without being
                    // added anywhere.
                    var field = GetCustomField((string?)result[i].Value.Value);
                    if (field != null)
                    {
                        item.CustomFields.Add(field);
                    }
                    result.RemoveAt(i);
                    i--;
                }
                else
                {
                    // The image and successor keys apply only to versionable items. On other items
                    // they stay in the returned list.
                    var itemAsVersionable = item as IVersionable;
                    if (itemAsVersionable != null)
                    {
                        if (result[i].Key.Value == "extension:ThumbnailImage")
                        {
                            Uri uri;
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
                                // An untyped successor URN is given the current item's own type.
                                itemAsVersionable.SucceededBy = new TypedIdTriple(sbid, itemAsVersionable.ItemType);
                            }
                            result.RemoveAt(i);
                            i--;
                        }
                        else if (result[i].Key.Value == "extension:TypedSucceededBy")
                        {
                            TypedIdTriple sbTriple = default(TypedIdTriple);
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
        /// Any exception, including malformed JSON, gives null.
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

        /// <summary>
        /// Builds the item's triple from ID, Version and Agency, or parses the URN when there is no
        /// Agency element. A missing or non-GUID ID gives a newly generated identifier, and a
        /// missing Version gives 0.
        /// </summary>
        protected IdentifierTriple GetVersionInfo(XElement element)
        {
            var itemId = GetItemId(element, null);
            var versionId = GetItemVersion(element);
            var agencyId = GetItemAgency(element);

            if (agencyId == null)
            {
                return ParseItemUrn((string?)element.Element(NamespaceReusable + "URN"));
            }

            return new IdentifierTriple(itemId, versionId, agencyId);
        }
        /// <summary>
        /// Lazy: one triple per element, with references read only as the caller enumerates.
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
        /// Same as GetVersionInfo, but a null element gives null.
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
        /// <summary>
        /// Adds the DDI item type named by TypeOfObject to the reference. Text the lookup does not
        /// recognise throws InvalidOperationException.
        /// </summary>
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
        /// ID, agency and user IDs for items without versions. A non-GUID ID is replaced, and its
        /// text is recorded as a source user ID on the item.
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

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        /// <summary>
        /// Shared by every Populate: identity, version, published flag, user IDs, version date,
        /// responsibility, rationale, BasedOn and, for 3.3, related material references.
        /// </summary>
        protected void AddVersionInfo(XElement element, IVersionable item)
        {
            item.Identifier = GetItemId(element, item);
            item.Version = GetItemVersion(element);
            item.AgencyId = GetItemAgency(element);
            // isPublished defaults to false.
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
            // GetVersionDateAttribute already returns UTC. A missing or unreadable date leaves
            // VersionDate unchanged.
            if (versionDateAttribute != null)
                item.VersionDate = DateTime.SpecifyKind(versionDateAttribute.Value, DateTimeKind.Utc);

            item.VersionResponsibility = (string)element.Element(NamespaceReusable + "VersionResponsibility");

            var versionRationaleElement = element.Element(NamespaceReusable + "VersionRationale");
            PopulateInternationalString(versionRationaleElement, NamespaceReusable + "RationaleDescription", item.VersionRationale);

            item.BasedOn = GetBasedOn(element.Element(NamespaceReusable + "BasedOnObject"));

            if (SchemaVersion == DdiSchemaVersion.DDI33)
            {
                foreach (var refEl in element.Elements(NamespaceReusable + "RelatedOtherMaterialReference"))
                {
                    var reference = GetReference(refEl);
                    // Related materials resolve to cached 3.3 stubs.
                    if (reference != null)
                        item.OtherMaterials.Add(GetOtherMaterial33(reference));
                }
            }
        }

        /// <summary>
        /// BasedOn holds typed references, a rationale description and a code. A missing element
        /// gives null.
        /// </summary>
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
            // Guid.TryParse accepts the hyphenated, braced and parenthesised forms as well as the
            // bare 32-digit form.
            if (Guid.TryParse(id, out guid))
                return guid;

            Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("id is not a uuid: " + id);
            guid = IdentifierService.GetNewIdentifier();
            if (item != null)
            {
                var userId = new UserId("renbetra:sourceId", id);
                item.UserIds.AddUserId(userId);
            }

            return guid;
        }

        /// <summary>
        /// Keeps only the text before the first dot, so 3.2.1 becomes 3. A leading dot, as in .5,
        /// is not cut; that text fails to parse and gives 0. Any text that is not a number gives 0
        /// and logs a warning.
        /// </summary>
        internal static long ParseVersionString(string s)
        {
            var dot = s.IndexOf('.');
            if (dot > 0)
                s = s.Substring(0, dot); // Renbetra supports semantic version strings at item level (1.0.0.3 for example)

            var version = 0L;
            if (long.TryParse(s, out version))
                return version;

            Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("version is not a long: " + s);
            return version;
        }

        /// <summary>
        /// A missing Version element means version 0.
        /// </summary>
        private long GetItemVersion(XElement element)
        {
            var versionString = (string)element.Element(NamespaceReusable + "Version");
            if (versionString == null)
                return 0;

            return ParseVersionString(versionString);
        }

        /// <summary>
        /// Agency strings repeat across many items, and string.Intern makes equal ones share a
        /// single instance. A missing element returns null, which the triple builders treat as a
        /// URN-only identity.
        /// </summary>
        private string? GetItemAgency(XElement element)
        {
            var agency = (string?)element.Element(NamespaceReusable + "Agency");
            if (agency == null)
                return agency;
            agency = string.Intern(agency);

            return agency;
        }

        /// <summary>
        /// An empty or missing versionDate gives null. Parsing uses the invariant culture and
        /// treats text without an offset as UTC. Text with an offset is shifted to UTC, so +02:00
        /// moves two hours back.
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

            Ixvoria.Renbetra.Model.Utility.Logger.Instance.Log.Warn("versionDate is not a DateTime: " + s);
            return null;
        }

        /// <summary>
        /// Key may be null when AttributeKey is missing. Value is never null: an empty CodeValue is
        /// used when AttributeValue is missing.
        /// </summary>
        internal UserAttribute GetUserAttribute(XElement element)
        {
            UserAttribute userAttribute = new UserAttribute();
            userAttribute.Key = GetCodeValueType(element.Element(NamespaceReusable + "AttributeKey"));
            userAttribute.Value = GetCodeValueType(element.Element(NamespaceReusable + "AttributeValue"));
            if (userAttribute.Value is null)
                userAttribute.Value = new CodeValue();
            return userAttribute;
        }

        /// <summary>
        /// Lazy; yields one code value per element, with nothing for a null sequence.
        /// </summary>
        protected IEnumerable<CodeValue> GetCodeValueTypes(IEnumerable<XElement> elements)
        {
            if (elements is null)
                yield break;

            foreach (var element in elements)
                yield return GetCodeValueType(element);
        }

        /// <summary>
        /// Virtual. Copies the element text and its code list attributes; missing attributes are
        /// null.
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

        /// <summary>
        /// A UserID needs both typeOfUserID and text to be yielded; the version attribute is
        /// optional.
        /// </summary>
        private IEnumerable<UserId> GetUserIds(XElement element)
        {
            foreach (var e in element.Elements(NamespaceReusable + "UserID"))
            {
                var type = (string)e.Attribute("typeOfUserID");
                var version = (string)e.Attribute("userIDVersion");
                var value = (string)e;
                if (type != null && value != null)
                {
                    var userId = new UserId(type, value);
                    if (version != null)
                        userId.Version = version;
                    yield return userId;
                }
            }
        }

        /// <summary>
        /// Reads an enum from an attribute holding a one-character prefix before a number: R3 gives
        /// 3. A missing attribute, a single character or a non-number gives the enum member with
        /// value 0.
        /// </summary>
        private T GetSillyGroupRelationshipFromAttribute<T>(XElement element, string attributeName)
        {
            var attribute = element.Attribute(attributeName);
            if (attribute != null)
            {
                int value = 0;
                if (attribute.Value.Length > 1 && Int32.TryParse(attribute.Value.Substring(1), out value))
                    return (T)Enum.ToObject(typeof(T), value);
            }
            return (T)Enum.ToObject(typeof(T), 0);
        }

        /// <summary>
        /// Cached stub lookup for OtherMaterial. It is called for 3.3 material references and for
        /// related material references.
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
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate33(element, item);
            item.ResumePropertyEvents();
            return item;
        }

        /// <summary>
        /// Fills a 3.3 OtherMaterial with version info, user attributes, type, description,
        /// citation, URL and URN references, MIME type and size.
        /// </summary>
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
            // A missing element leaves null.
            item.SizeInBytes = (long?)element.Element(NamespaceReusable + "SizeInBytes");

            item.IsPopulated = true; // done!
        }
        /// <summary>
        /// The separator that ConvertUrnToCompositeId splits URN text on.
        /// </summary>
        internal static char[] ColonSeperator = { ':' };

        static private char[] bcp47TagSeparator = { '-' };
        /// <summary>
        /// Thin wrapper that passes the element straight to GetUserAttribute.
        /// </summary>
        UserAttribute GetUserAttributeFromElement(XElement x)
        {
            return GetUserAttribute(x);
        }
    }
}
