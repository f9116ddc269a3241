using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Category Group

        internal void Populate(XElement element, CategoryGroup item)
        {
            // The group base is read with the logical namespace and the "Category" name prefix
            // before the members are added.
            this.PopulateGroupBase(element, item, NamespaceLogical, "Category");

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                // The defining category is a single value, so when it appears more than once, the
                // last reference wins.
                if (xe.Name == this.NamespaceLogical + "DefiningCategoryReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    item.DefiningCategory = GetCategory(triple);
                }
                else if (xe.Name == this.NamespaceReusable + "CategoryReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    // Members are cached instances. The same category referenced twice is added
                    // twice, as the same object.
                    item.Items.Add(GetCategory(triple));
                }
                else if (xe.Name == this.NamespaceLogical + "CategoryGroupReference")
                {
                    IdentifierTriple triple = GetReference(xe);
                    // Child groups resolve through the same cache, so a group can appear as a
                    // child of several parents and still be one instance.
                    item.ChildGroups.Add(GetCategoryGroup(triple));
                }
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Category Scheme

        /// <summary>
        /// Returns the cached instance for the identifier, or creates and caches an empty
        /// placeholder. A null identifier yields null and nothing is cached, so callers may receive
        /// null for a missing reference.
        /// </summary>
        protected CategoryScheme GetCategoryScheme(IdentifierTriple triple)
        {
            if (triple == null)
            {
                return null;
            }

            // Check the cache.
            CategoryScheme item;
            // Every reference to the same identifier resolves through this cache, so a scheme
            // mentioned before its definition is read becomes a placeholder with IsPopulated
            // false. When the definition arrives later, that same instance is filled in place, so
            // everything that already points to it sees the full content.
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
            // The identifier comes from the element's own version info. The same identifier used
            // by a reference elsewhere therefore maps to this instance.
            IdentifierTriple triple = GetVersionInfo(element);
            CategoryScheme item = GetCategoryScheme(triple);
            // Once an item is populated, any later element with the same identifier is ignored and
            // the first definition read wins. A placeholder created only from a reference is still
            // unpopulated, so it gets filled here.
            if (item.IsPopulated == true)
            {
                return item;
            }

            // Property events are held back while many properties and collections are filled, so
            // listeners get no per-field change notifications during the bulk load.
            // ResumePropertyEvents is reached only when Populate returns normally.
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();
            return item;
        }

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
                // An inline Category is read through the element overload, which fills the cached
                // instance. A reference adds the cached, possibly unpopulated, instance.
                AddReferenceOrInline<Category>(item.Categories, xe, this.NamespaceReusable + "CategoryReference", (id) => GetCategory(id), this.NamespaceLogical + "Category", (x) => GetCategory(x));
                AddReferenceOrInline<CategoryGroup>(item.CategoryGroups, xe, this.NamespaceLogical + "CategoryGroupReference", (id) => GetCategoryGroup(id), this.NamespaceLogical + "CategoryGroup", (x) => GetCategoryGroup(x));
            }


            // The flag is set only after every child is attached. Before that point, a lookup of
            // this identifier returns the item with IsPopulated still false.
            item.IsPopulated = true;
        }

        #endregion

        #region Code List

        /// <summary>
        /// Same cache-or-placeholder rule as the other identifier lookups. One CodeList instance
        /// exists per identifier for the lifetime of ItemCache.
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

            // The category scheme is a reference only. When it yields no identifier,
            // GetCategoryScheme returns null and the code list keeps a null scheme.
            item.CategoryScheme = GetCategoryScheme(this.GetReference(element.Element(this.NamespaceReusable + "CategorySchemeReference")));

            // All levels are added before any codes, whatever order they appear in within the
            // document. Relative order among the levels is kept, and so is relative order among
            // the codes.
            foreach (XElement xLevel in element.Elements(this.NamespaceLogical + "Level"))
            {
                Level level = GetLevel(xLevel);
                item.Levels.Add(level);
            }

            foreach (XElement xCode in element.Elements(this.NamespaceLogical + "Code"))
            {
                Code code = GetLogicalCode(xCode);
                item.Codes.Add(code);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Levels have no identifier and are not cached. Each call builds a new Level owned only by
        /// the code list being populated.
        /// </summary>
        private Level GetLevel(XElement element)
        {
            Level level = new Level();

            // A missing or non-integer levelNumber, such as "2a", leaves LevelNumber at its
            // default instead of failing the load. For example, "3" gives 3.
            XAttribute xAttributeLevelNumber = element.Attribute("levelNumber");
            if (xAttributeLevelNumber != null)
            {
                int levelNumber = 0;
                if (int.TryParse(xAttributeLevelNumber.Value, out levelNumber))
                {
                    level.LevelNumber = levelNumber;
                }
            }

            PopulateInternationalString(element, this.NamespaceLogical + "LevelName", level.Name);
            PopulateStructuredString(element, this.NamespaceReusable + "Description", level.Description);

            RelationshipType relationshipType;
            // A missing CategoryRelationship element casts to a null string, which Enum.TryParse
            // rejects, so RelationshipType keeps its default. A text that names no enum member
            // also keeps the default, and without the ignore-case overload the match is
            // case-sensitive.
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
            AddIdentifiableInfo(element, code);
            foreach (UserAttribute userAttribute in GetItemUserAttributes(element, code))
            {
                code.UserAttributes.Add(userAttribute);
            }
            
            XNamespace reusable = this.NamespaceReusable;

            // A missing Value element casts to null, so Value stays null rather than failing.
            code.Value = (string)element.Element(reusable + "Value");

            IdentifierTriple categoryReference = GetReference(element.Element(reusable + "CategoryReference"));
            // The category is shared through the cache. Many codes, including codes in other
            // lists, can point to the same Category instance, which may still be an unpopulated
            // placeholder here.
            code.Category = GetCategory(categoryReference);

            foreach (XElement xCode in element.Elements(this.NamespaceLogical + "Code"))
            {
                Code childCode = GetLogicalCode(xCode);
                // The parent link is set before the child is added. The child is fully built,
                // grandchildren included, by the time it joins ChildCodes.
                childCode.ParentCode = code;
                code.ChildCodes.Add(childCode);
            }

            return code;
        }

        #endregion

        #region CodeListGroup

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

        internal void Populate(XElement element, CodeListGroup item)
        {
            // The group base is read with the logical namespace and the "CodeList" name prefix.
            this.PopulateGroupBase(element, item, NamespaceLogical, "CodeList");

            // Add the items in the group.
            foreach (XElement xe in element.Elements())
            {
                // Groups accept only references, never inline definitions, so every member comes
                // from the cache.
                AddReference(item.Items, xe, this.NamespaceReusable + "CodeListReference", (id) => GetCodeList(id));
                AddReference(item.ChildGroups, xe, this.NamespaceLogical + "CodeListGroupReference", (id) => GetCodeListGroup(id));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Code List Scheme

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
                // Inline code lists and references can be mixed. A code list referenced here and
                // defined inline elsewhere is the same instance.
                AddReferenceOrInline<CodeList>(item.CodeLists, xe, this.NamespaceReusable + "CodeListReference", (id) => GetCodeList(id), this.NamespaceLogical + "CodeList", (x) => GetCodeList(x));
                AddReferenceOrInline<CodeListGroup>(item.CodeListGroups, xe, this.NamespaceLogical + "CodeListGroupReference", (id) => GetCodeListGroup(id), this.NamespaceLogical + "CodeListGroup", (x) => GetCodeListGroup(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Concept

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
                Tuple<MultilingualString, CodeValue> label = GetLabel(xLabel);
                // A label with no type code counts as an ordinary label and is merged into Label.
                // A label typed "Synonym" becomes a separate synonym entry. Labels with any other
                // type code are not kept.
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

            // A missing isCharacteristic attribute means false. The explicit bool? conversion
            // accepts "true", "false", "1" and "0", and it throws a FormatException for other
            // text, which aborts this concept's population.
            item.IsCharacteristic = (bool?)element.Attribute("isCharacteristic") ?? false;

            // Only the referenced concept of each SimilarConcept is kept. An entry whose reference
            // yields no identifier is skipped rather than adding null.
            foreach (XElement xSimilar in element.Elements(this.NamespaceConcept + "SimilarConcept"))
            {
                IdentifierTriple reference = this.GetReference(xSimilar.Element(this.NamespaceConcept + "SimilarConceptReference"));
                string xDifference = (string)xSimilar.Element(this.NamespaceReusable + "Difference");
                if (reference != null)
                {
                    // The similar concept is resolved through the cache, so it may be an
                    // unpopulated placeholder until its own definition is read.
                    item.TypeOf.Add(GetConcept(reference));
                }
            }

            // Each superclass reference adds a cached Concept. References that yield no identifier
            // are skipped.
            foreach (XElement xeSubclass in element.Elements(this.NamespaceConcept + "SubclassOfReference"))
            {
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

        internal void Populate(XElement element, ConceptGroup item)
        {
            // The group base is read with the concept namespace and the "Concept" name prefix, so
            // the group's name element is looked up under that namespace.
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

        internal void Populate(XElement element, ControlConstructGroup item)
        {
            // The group base is read with the data collection namespace and the "ControlConstruct"
            // name prefix.
            this.PopulateGroupBase(element, item, this.NamespaceDataCollection, "ControlConstruct");

            // Items
            foreach (XElement xElement in element.Elements())
            {
                // Control construct references are typed, because the same reference element can
                // point to sequences, questions, conditions, loops and other construct kinds. A
                // reference that resolves to no construct is dropped rather than added as null.
                if (xElement.Name == this.NamespaceDataCollection + "ControlConstructReference")
                {
                    TypedIdTriple triple = this.GetTypedReference(xElement);
                    ActivityBase item2 = this.GetControlConstruct(triple);
                    if (item2 != null)
                    {
                        item.Items.Add(item2);
                    }
                }

                // This runs for every child element, not in an else branch. It adds a child group
                // only when the element name matches the group reference name.
                AddReference(item.ChildGroups, xElement, this.NamespaceDataCollection + "ControlConstructGroupReference", (id) => GetControlConstructGroup(id));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Control Construct Scheme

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
        /// The method is virtual, so a derived deserializer can replace how a control construct
        /// scheme is read.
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

                // Group handling runs for every child in addition to the construct checks. A group
                // may be given either by reference or inline.
                AddReferenceOrInline<ControlConstructGroup>(item.ControlConstructGroups, xe, this.NamespaceDataCollection + "ControlConstructGroupReference", (id) => GetControlConstructGroup(id), this.NamespaceDataCollection + "ControlConstructGroup", (x) => GetControlConstructGroup(x));
            }
            item.IsPopulated = true;
        }

        #endregion 

        #region Conceptual Component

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
            // Coverage is looked up as a single element. When several are present, Element returns
            // only the first.
            PopulateCoverage(element.Element(this.NamespaceReusable + "Coverage"), item.Coverage);

            // Other materials are not cached. Each element produces its own entry, in document
            // order.
            foreach (XElement xeSupp in element.Elements(this.NamespaceReusable + "OtherMaterial"))
            {
                item.OtherMaterials.Add(GetOtherMaterial32(xeSupp));
            }

            #endregion

            // Concept schemes, universe schemes and conceptual variable schemes may each come as a
            // reference or inline. Each list keeps document order, and the inline form populates
            // the same cached instance that a reference would return.
            foreach (XElement xeConceptScheme in element.Elements())
            {
                if (xeConceptScheme.Name == this.NamespaceReusable + "ConceptSchemeReference")
                {
                    IdentifierTriple reference = GetReference(xeConceptScheme);
                    // A reference that yields no identifier makes GetConceptScheme return null,
                    // and that null is added to the list as it is.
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
        /// Same cache-or-placeholder rule as the other identifier lookups, applied to conceptual
        /// variables.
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
