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

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Contains logic for deserilizing DDI 3.2 into the Model object.
    /// </summary>
    public partial class Ddi32Deserializer : Ddi32Base
    {
        private ItemCache itemCache;
        private object itemCacheLock = new object();

        /// <summary>
        /// Construct an instance of Ddi32Deserializer.
        /// </summary>
        public Ddi32Deserializer()
        {
            Set32Namespaces();
        }

        /// <summary>
        /// Construct an instance of Ddi32Deserializer, with the specified cache.
        /// </summary>
        public Ddi32Deserializer(ItemCache itemCache)
            : this()
        {
            if (itemCache == null)
                throw new ArgumentNullException("itemCache");

            this.itemCache = itemCache;
        }

        /// <summary>
        /// Cache for object loaded.
        /// </summary>
        public ItemCache ItemCache
        {
            get
            {
                // Thread safe, see https://msdn.microsoft.com/en-us/library/ff650316.aspx
                if (itemCache == null)
                {
                    // This is double-checked locking, so that concurrent first reads create only
                    // one cache. The setter does not take the lock.
                    lock (itemCacheLock)
                    {
                        if (itemCache == null)
                        {
                            itemCache = new ItemCache();
                            Thread.MemoryBarrier();
                        }
                    }
                }
                return itemCache;
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException("value");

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
            HarmonizationResult result = new HarmonizationResult();

            // Check if the DDI schema versions matches the format provided
            if (SchemaVersion == DdiSchemaVersion.DDI32)
            {
                if (format != DdiFileFormat.Ddi32 && format != DdiFileFormat.Ddi32Fragment)
                {
                    result.AddError("The XML Document does not use DDI version 3.2.");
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
            IEnumerable<XElement> maintainableItems = root.XPathSelectElements("//*[@isMaintainable]", nsManager);
            IEnumerable<XElement> identifiableItems = root.XPathSelectElements("//*[@isIdentifiable]", nsManager);
            IEnumerable<XElement> references = root.XPathSelectElements("//*[@isReference]", nsManager);
            // These maps live only for this one call. The same non-GUID ID seen twice in a
            // document gets the same GUID, and a new call starts with empty maps.
            Dictionary<string, Guid> mapped = new Dictionary<string, Guid>();
            Dictionary<Guid, string> mappedReverse = new Dictionary<Guid, string>();
            // Maintainables are rewritten first, then versionables, then identifiables, so that an
            // item with 'Maintainable' scope can find its parent's original ID through
            // mappedReverse and get an ID like "parent.child". If this order changes, a child can
            // be processed before its parent has a mapping, and it ends up keyed on the parent's
            // GUID instead of its source ID.
            RewriteIdentification(mapped, mappedReverse, maintainableItems, result, DdiSeparatedIdentificationType.Maintainable, format, identifierService);
            RewriteIdentification(mapped, mappedReverse, versionableItems, result, DdiSeparatedIdentificationType.Versionable, format, identifierService);
            RewriteIdentification(mapped, mappedReverse, identifiableItems, result, DdiSeparatedIdentificationType.Identifiable, format, identifierService);
            // References run last because they need every mapping from the three passes above. A
            // reference to an ID that never showed up as an item is reported as an error, not
            // invented.
            RewriteReference(mapped, mappedReverse, references, result);

            // Success is set only from the error count. A document that collected errors can still
            // be partly rewritten in place, because every pass edits the XDocument directly.
            result.Success = result.Errors.Count == 0;

            return result;
        }

        /// <summary>
        /// Parse the specified XML File, creating objects from the markup.
        /// </summary>
        /// <param name="doc">The XML Document representing a DDI Fragment file.</param>
        public FragmentInstance LoadFragments(XDocument doc)
        {
            FragmentInstance instance = new FragmentInstance();

            try
            {
                var fragmentInstance = doc.Elements(NamespaceInstance + "FragmentInstance").FirstOrDefault();
                if (fragmentInstance == null)
                    throw new InvalidOperationException("Fragment file must begin with a FragmentInstance.");

                DdiItemFormatter formatter = new DdiItemFormatter();

                List<IdentifierTriple> topLevelReferences = new List<IdentifierTriple>();
                // TopLevelReference children are collected apart from the rest. Every other child
                // is parsed as an item and cleared as not dirty, because it was just loaded and
                // not edited.
                foreach (var item in fragmentInstance.Elements())
                {
                    if (item.Name == NamespaceInstance + "TopLevelReference")
                    {
                        IdentifierTriple triple = GetReference(item);
                        topLevelReferences.Add(triple);
                        continue;
                    }

                    IVersionable versionable;
                    if (SchemaVersion == DdiSchemaVersion.DDI33)
                    {
                        // A 3.3 schema uses the 3.3-specific formatter overload only when this
                        // instance really is a Ddi33Deserializer. Otherwise it falls back to the
                        // 3.2 path.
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
                    versionable.IsDirty = false;
                    instance.Items.Add(versionable);
                }

                // Sort the instance into items and top level items
                foreach (var item in instance.Items)
                {
                    // An item is top level only if its CompositeId matches a TopLevelReference.
                    // The match depends on IdentifierTriple equality, so agency, ID and version
                    // all have to agree.
                    if (topLevelReferences.Contains(item.CompositeId))
                        instance.TopLevelItems.Add(item);
                }

                return instance;
            }
            catch (Exception ex)
            {
                Logger.Instance.Log.Warn("Could not load the file or XML fragments for DDI validation.", ex);
                // Every failure, including a missing FragmentInstance root, is logged and then
                // wrapped in InvalidOperationException with the inner message added.
                throw new InvalidOperationException("Fragment file could not be loaded correctly, ensure Designer is the latest version. " + ex.Message, ex);
            }
        }

        private bool ConvertUrnToCompositeId(XElement urnElement, HarmonizationResult result)
        {
            // Detect deprecated urns, without the version
            string typeOfIdentifier = (string)urnElement.Attribute("typeOfIdentifier") ?? "Canonical";
            
            // Empty segments are dropped, so "urn:ddi::id:1" counts as 4 parts and fails the
            // Canonical check. An example of a Canonical URN is "urn:ddi:agency:id:1", which
            // splits into 5 parts, with agency, id and version at indexes 2 to 4.
            string[] urnSeperators = urnElement.Value.Split(ColonSeperator, StringSplitOptions.RemoveEmptyEntries);

            // A typeOfIdentifier value other than Canonical or Deprecated passes both checks,
            // leaving agency, ID and version null. The new elements are then added with empty
            // values.
            if (typeOfIdentifier == "Canonical")
            {
                if (urnSeperators.Length != 5)
                { // Urn is urn:ddi:agency:id:version
                    result.AddError("A Canonical URN must have 5 parts, urn:ddi:agency:id:version", urnElement);
                    return false;
                }
            }

            // <DataCollection urn="urn:ddi:ddi.da:ddiws_test:5">
            if (typeOfIdentifier == "Deprecated")
            {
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
                // An 8-part deprecated URN joins parts 4 and 6 with a dot. This makes the same
                // "maintainable.item" key that RewriteIdentification builds for child IDs, so
                // references made this way can match those mapped IDs.
                if (urnSeperators.Length == 8)
                {
                    agency = urnSeperators[2];
                    identifier = urnSeperators[4] + "." + urnSeperators[6];
                    version = urnSeperators[7];
                }

                if (urnSeperators.Length == 6)
                {
                    agency = urnSeperators[2];
                    identifier = urnSeperators[4];
                    version = urnSeperators[5];
                }
            }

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

            // Each AddAfterSelf call puts its element right after the URN, so the calls run in
            // reverse. The result is the order URN, Agency, ID, Version.
            urnElement.AddAfterSelf(versionElement);
            urnElement.AddAfterSelf(identifierElement);
            urnElement.AddAfterSelf(agencyElement);

            return true;
        }

        private void RewriteReference(Dictionary<string, Guid> mapped, Dictionary<Guid, string> mappedReverse, IEnumerable<XElement> references, HarmonizationResult result)
        {
            foreach (XElement reference in references)
            {
                XElement urn = reference.Element(NamespaceReusable + "URN");

                // Missing the agency id, meaning we're dealing with a urn
                XElement agency = reference.Element(NamespaceReusable + "Agency");
                // This assumes a reference with no Agency element always has a URN. If both are
                // missing, the URN conversion is handed null.
                if (agency == null)
                {
                    // Load urn into componentized id
                    if (!ConvertUrnToCompositeId(urn, result))
                        continue;

                    // agency is now inline
                    agency = reference.Element(NamespaceReusable + "Agency");
                }
                // The URN is removed in every case once the reference is componentized. After that
                // the Agency, ID and Version elements are all that describe the reference.
                if (urn != null && urn.Parent != null)
                    urn.Remove();

                XElement identifier = reference.Element(NamespaceReusable + "ID");
                string identifierString = (string)identifier;
                string version = (string)reference.Element(NamespaceReusable + "Version");

                // "1.0" and "1.0.0" become "1" here, before the general rule below. The general
                // rule would give the same result, but this step also sets the local value.
                if (version == "1.0.0" || version == "1.0")
                {
                    reference.Element(NamespaceReusable + "Version").Value = "1";
                    version = "1";
                }

                // Remove minor version from DdiReference version
                long longVersion = 1;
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
                if (!Guid.TryParse(identifierString, out check))
                {
                    if (mapped.ContainsKey(identifierString))
                    {
                        identifier.Value = mapped[identifierString].ToString();
                    }
                    else
                    {

                        // Search for a maintainable ID as the parent of the identifier reference
                        string parentId = (string)reference.Elements(NamespaceReusable + "MaintainableObject").Elements(NamespaceReusable + "MaintainableID").FirstOrDefault();
                        if (mapped.ContainsKey(parentId + "." + identifierString))
                        {
                            identifier.Value = mapped[parentId + "." + identifierString].ToString();
                        }
                        else
                        {
                            result.AddError("Reference to unknown item id: " + identifierString, reference);
                        }
                    }
                }
            }
        }

        private void RewriteIdentification(Dictionary<string, Guid> mapped, Dictionary<Guid, string> mappedReverse, IEnumerable<XElement> items, HarmonizationResult result, DdiSeparatedIdentificationType seperateIdClass, DdiFileFormat fileFormat, IIdentifierService identifierService = null)
        {
            foreach (XElement item in items)
            {
                bool resolveAttribute = false;

                string scopeOfUniqueness = (string)item.Attribute("scopeOfUniqueness") ?? "Agency";
                // A maintainable must be unique within its agency. Entries that break this rule,
                // or fragment files with any other scope, are reported and left unchanged.
                if (seperateIdClass == DdiSeparatedIdentificationType.Maintainable && scopeOfUniqueness != "Agency")
                {
                    result.AddError("A <maintainableID> element can only have 'scopeOfUniqueness' equal to 'Agency'", item);
                    continue;
                }

                else if (fileFormat == DdiFileFormat.Ddi32Fragment && scopeOfUniqueness != "Agency")
                {
                    result.AddError("DDI Fragment files must have 'scopeOfUniqueness' equal to 'Agency'", item);
                    continue;
                }

                XElement urn = item.Element(NamespaceReusable + "URN");

                // Missing the agency id, meaning we're dealing with a urn
                XElement agency = item.Element(NamespaceReusable + "Agency");
                if (agency == null)
                {
                    // Convert urn to a componentized Ddi reference.
                    if (!ConvertUrnToCompositeId(urn, result))
                        continue;

                    // agency is now inline
                    agency = item.Element(NamespaceReusable + "Agency");
                }

                string agencyId = (string)agency;

                // Use the default design agency if the provided agency is null or whitespace
                if (string.IsNullOrWhiteSpace(agencyId))
                {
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
                    version.Value = "1";
                    versionValue = "1";

                    if (urn != null && urn.Parent != null)
                        urn.Remove();

                    resolveAttribute = true;
                }

                // Check for composite identifier during an MaintainableID or VersionableId parse
                if (seperateIdClass != DdiSeparatedIdentificationType.Maintainable && scopeOfUniqueness == "Maintainable")
                {
                    // An identifier that already has a dot is taken as already qualified by its
                    // parent, so it is not prefixed again.
                    if (identifier.Contains("."))
                    {
                        scopeOfUniqueness = "Agency";
                    }
                    else
                    {
                        // Load the parent, and append it to the front of the ID.
                        XElement current = item.Parent;
                        while (current != null)
                        {
                            if ((bool?)current.Attribute("isMaintainable") == true)
                            {
                                string parentIdentifier = (string)current.Element(NamespaceReusable + "ID");
                                Guid parentGuid;
                                if (Guid.TryParse(parentIdentifier, out parentGuid))
                                {
                                    if (mappedReverse.ContainsKey(parentGuid))
                                    {
                                        parentIdentifier = mappedReverse[parentGuid];
                                    }
                                }

                                identifier = parentIdentifier + "." + identifier;
                                scopeOfUniqueness = "Agency";
                                break;
                            }
                            current = current.Parent;
                        }
                    }
                }

                Guid check = Guid.Empty;
                bool identifierIsGuid = Guid.TryParse(identifier, out check);
                if (!identifierIsGuid)
                {
                    // The first time an identifier is seen, a GUID is minted from the agency and
                    // the source ID. Later items with the same key reuse that GUID, so duplicates
                    // in a document all resolve to one GUID.
                    if (!mapped.TryGetValue(identifier, out check))
                    {
                        if (identifierService != null)
                        {
                            check = identifierService.GetNewIdentifier(agencyId, identifier);
                        }
                        else
                        {
                            check = IdentifierService.GetNewIdentifier(agencyId, identifier);
                        }

                        mapped[identifier] = check;
                        mappedReverse[check] = identifier;
                    }

                    // The ID element gets the GUID, but the local identifier keeps its source
                    // form, which may be qualified. That form is stored below as the sourceId user
                    // ID.
                    item.Element(NamespaceReusable + "ID").Value = check.ToString();
                    if (urn != null && urn.Parent != null)
                        urn.Remove();

                    resolveAttribute = true;
                }

                // Remove minor version from Ddi version.
                long longVersion = 1;
                // versionValue is the value read before any rewrite, except that "1.0" and "1.0.0"
                // were already turned into "1" above. A version of "2.1" is written as 2 and is
                // recorded in the user ID as "2.1".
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
                    UserId oldId = new UserId("renbetra:sourceId", identifier);
                    if (!versionIsLong)
                    {
                        oldId.Version = versionValue;
                    }
                    XElement uid = Ddi32Serializer.GetUserIdType(oldId, SchemaVersion);
                    version = item.Element(NamespaceReusable + "Version");
                    version.AddAfterSelf(uid);
                }

                // ItemsRenamed counts each item that was changed in any way, including an agency
                // default or a version normalization, and not only those whose ID was swapped.
                if (resolveAttribute)
                {
                    result.ItemsRenamed++;
                }
            }
        }

        internal ActionActivity GetActionActivity(IdentifierTriple triple)
        {
            if (triple == null)
                return null;

            ActionActivity instance;
            // The cache is keyed on the triple. A placeholder that is not yet populated goes in
            // first, so that later references to the same triple, including cyclic ones, all share
            // one instance.
            if (ItemCache.TryGetItem(triple, out instance))
            {
                return instance;
            }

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
            IdentifierTriple triple = GetVersionInfo(element);
            ActionActivity item = GetActionActivity(triple);
            // Items are populated only once. A second element with the same triple returns the
            // existing item and its contents are ignored.
            if (item.IsPopulated) return item;

            // Property events are held back so that filling in the item does not raise change
            // notifications for each field.
            item.SuspendPropertyEvents();

            Populate(element, item);

            item.ResumePropertyEvents();
            return item;
        }

        internal void Populate(XElement element, ActionActivity item)
        {
            AddVersionInfo(element, item);
            foreach (UserAttribute att in GetItemUserAttributes(element, item))
            {
                // Two reserved user attribute keys are turned into typed properties and are not
                // kept as plain user attributes. The scope attribute must hold a JSON object of
                // string pairs.
                if (att.Key != null && att.Key.Value == ActionActivity.EditCheckPromptKey)
                {
                    item.EditCheckPrompt.FromJson(att.Value.Value);
                }
                else if (att.Key != null && att.Key.Value == ActionActivity.OutParameterTypeScopeKey)
                {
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
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

            foreach (XElement externalAid in element.Elements(NamespaceDataCollection + "ExternalAid"))
            {
                // DDI 3.2 keeps the external aid inline as OtherMaterial. DDI 3.3 wraps it,
                // holding either a reference or an inline item.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(externalAid));
                }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(externalAid));
                }
            }

            // OtherInterviewerInstruction
            XElement ii = element.Element(NamespaceDataCollection + "InterviewerInstructionReference");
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

        protected OtherMaterial GetOtherMaterialsFromWrapper(XElement wrapper)
        {
            if (wrapper == null) return null;

            OtherMaterial other = null;

            // When a wrapper has more than one child, the last one read wins. A reference that
            // cannot be resolved is skipped without replacing an earlier one.
            foreach (XElement child in wrapper.Elements())
            {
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
            }

            return other;
        }

        protected IEnumerable<OtherMaterial> GetOtherMaterialsFromWrappers(IEnumerable<XElement> wrappers)
        {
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

                    if (other != null)
                    {
                        yield return other;
                    }
                }
            }

            yield break;
        }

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
            IdentifierTriple triple = GetVersionInfo(element);
            Archive item = GetArchive(triple);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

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
                if (holding != null) item.ArchiveSpecifics.Add(holding);
            }

            foreach (XElement child in element.Elements())
            {
                // Each child is checked against both the reference name and the inline name, so
                // organization schemes are added in document order, however they are written.
                AddReferenceOrInline(item.OrganizationSchemes, child, NamespaceReusable + "OrganizationSchemeReference", id => GetOrganizationScheme(id), NamespaceArchive + "OrganizationScheme", x => GetOrganizationScheme(x));
            }

            // Lifecycle Event
            XElement lifecycleInformation = element.Element(NamespaceReusable + "LifecycleInformation");
            if (lifecycleInformation != null)
            {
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

        private HoldingInformation GetHoldingInformation(XElement element)
        {
            if (element == null)
                return null;

            HoldingInformation instance = new HoldingInformation();

            TypedIdTriple orgRef = GetTypedReference(element.Element(NamespaceArchive + "ArchiveOrganizationReference"));
            if (orgRef != null)
            {
                // The archive organization can point to either an Organization or an Individual. A
                // reference of any other type is ignored.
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
                instance.FundingInformations.Add(GetFundingInformation(child));
            }

            foreach (IdentifierTriple triple in GetReferences(element.Elements(NamespaceReusable + "QualityStatementReference")))
            {
                QualityStatement statement = GetQualityStatement(triple);
                instance.QualityStatements.Add(statement);
            }

            PopulateCoverage(element.Element(NamespaceReusable + "Coverage"), instance.Coverage);

            return instance;
        }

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
                permission.IsRequired = (bool?)child.Attribute("isRequired");
                permission.FormNumber = (string)child.Element(NamespaceArchive + "FormNumber");

                Uri uri;
                // The URI is optional. A value that is missing or cannot be parsed leaves Uri
                // unset and does not throw.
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
                // XmlConvert accepts only "true", "false", "1" or "0" here. Any other value
                // throws, and it is not treated as false.
                item.IsMissing = XmlConvert.ToBoolean(missingAttribute.Value);
            }

            // Description
            PopulateInternationalString(element, NamespaceLogical + "CategoryName", item.ItemName);
            PopulateStructuredString(element, NamespaceReusable + "Label", item.Label);
            PopulateStructuredString(element, NamespaceReusable + "Description", item.Description);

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
                PopulateCommandCodeCommands(generation, item.GenerationCommand);
                item.GenerationMaterials.Merge(GetOtherMaterials32(generation.Elements(NamespaceReusable + "OtherMaterial")));
            }

            // Negate the need for further computation
            item.IsPopulated = true;
        }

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
