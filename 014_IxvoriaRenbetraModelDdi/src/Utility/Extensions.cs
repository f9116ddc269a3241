/*
 * Extension helpers that move DDI model items between their in-memory objects, URN strings and XML
 * fragments. Three parallel fragment builders take an IVersionable, pick a serializer call by the
 * item's exact runtime type in a long if/else chain, and wrap the resulting body element in a
 * Fragment element. One builder produces XmlDocument nodes through DDIWorkflowSerializer, and two
 * produce LINQ to XML trees through Ddi32Serializer and Ddi33Serializer. GetDdiFragment goes the
 * other way, parsing a repository item's stored XML into a DdiFragment with its item element,
 * notes and other materials. Smaller helpers map URNs to and from identifier triples, gather
 * MultilingualString properties by reflection, rename dictionary keys, guard an XElement
 * projection against null and strip tag-like text from strings; a serializer or deserializer is
 * built per call unless the caller passes one in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Xml;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    public static class Extensions
    {

        /// <summary>
        /// Lazy regex: '.*?' stops at the first '&gt;' after each '&lt;', so "&lt;b&gt;x&lt;/b&gt;"
        /// yields two separate matches rather than one spanning the whole string. No RegexOptions
        /// are given, so '.' does not match a newline, and a tag whose text contains a line break
        /// is not matched and stays in the output.
        /// </summary>
        private const string HTML_TAG_PATTERN = "<.*?>";

        /// <summary>
        /// Runs evaluator only when the element exists, so chained lookups such as
        /// el.Element(x).With(e =&gt; e.Value) need no separate null checks. Because TResult is
        /// unconstrained, TResult? on a value type is just TResult, so a missing element gives that
        /// type's default, for example 0 for int or false for bool, not null; for reference types
        /// it gives null.
        /// </summary>
        public static TResult? With<TResult>(this XElement? element, Func<XElement, TResult> evaluator)
        {
            if (element == null)
            {
                return default;
            }
            return evaluator(element);
        }


        /// <summary>
        /// Lazily maps each URN string to an IdentifierTriple with Ddi32Deserializer.ParseItemUrn,
        /// keeping input order and duplicates one for one. Being an iterator, it parses nothing
        /// until enumeration, so a null sequence fails at the first MoveNext rather than at the
        /// call, and enumerating the result twice parses every URN twice.
        /// </summary>
        public static IEnumerable<IdentifierTriple> FromUrns(this IEnumerable<string> urns)
        {
            foreach (string urn in urns)
            {
                // Parsing happens per element as the caller enumerates; wrapping the result in
                // ToList() fixes the parsed values and makes any parse error surface at once
                // instead of part-way through a later loop.
                yield return Ddi32Deserializer.ParseItemUrn(urn);
            }
        }

        /// <summary>
        /// Inverse of FromUrns for identifier triples: each triple is formatted by
        /// Ddi32Serializer.GetItemUrn, lazily and in input order, so the same deferred-execution
        /// rules apply.
        /// </summary>
        public static IEnumerable<string> ToUrns(this IEnumerable<IdentifierTriple> items)
        {
            foreach (IdentifierTriple item in items)
            {
                yield return Ddi32Serializer.GetItemUrn(item);
            }
        }

        /// <summary>
        /// Single-item form of the triple overload of ToUrns; unlike the iterators, it formats
        /// immediately when called.
        /// </summary>
        public static string ToUrn(this IdentifierTriple identifier)
        {
            return Ddi32Serializer.GetItemUrn(identifier);
        }


        /// <summary>
        /// Overload picked by the static element type of the sequence: for IVersionable items it
        /// formats each item's CompositeId, while a sequence of IdentifierTriple binds to the
        /// overload above.
        /// </summary>
        public static IEnumerable<string> ToUrns(this IEnumerable<IVersionable> items)
        {
            foreach (IVersionable item in items)
            {
                // CompositeId is read at enumeration time, so if items change between building
                // this sequence and walking it, the identifiers current at enumeration are the
                // ones formatted.
                yield return Ddi32Serializer.GetItemUrn(item.CompositeId);
            }
        }

        /// <summary>
        /// Collects the MultilingualString properties of the item and, for a DataCollection, of
        /// each of its collection events and processing events, into one new flat list in that
        /// order. Only properties directly on each object are read: strings nested inside child
        /// objects or inside collections are not visited.
        /// </summary>
        public static Collection<MultilingualString> GetMultilingualStrings(this IVersionable item)
        {
            Collection<MultilingualString> results = new();
            // With two arguments this call binds to the private reflection helper below, not back
            // to this extension, so there is no recursion.
            GetMultilingualStrings(item, results);

            // Data Collections can have sub-events
            if (item is DataCollection dataCollection)
            {
                // 'is' also matches types derived from DataCollection, unlike the exact-type
                // comparisons in the fragment builders; each event is passed as object and scanned
                // by the same reflection helper, so the events' own strings land after the
                // DataCollection's.
                foreach (CollectionEvent collectionEvent in dataCollection.CollectionEvents)
                {
                    GetMultilingualStrings(collectionEvent, results);
                }
                foreach (ProcessingEvent processingEvent in dataCollection.ProcessingEvents)
                {
                    // Processing events are read only after every collection event, so their
                    // strings always come last in the result.
                    GetMultilingualStrings(processingEvent, results);
                }
            }

            return results;
        }

        /// <summary>
        /// Reflection worker: GetProperties() with no binding flags returns the public instance and
        /// static properties of the runtime type, inherited ones included. Non-public properties
        /// are never read.
        /// </summary>
        private static void GetMultilingualStrings(object item, Collection<MultilingualString> results)
        {
            System.Type type = item.GetType();
            System.Reflection.PropertyInfo[] properties = type.GetProperties();
            foreach (System.Reflection.PropertyInfo property in properties)
            {
                // Exact Type equality: a property declared as a subclass of MultilingualString, or
                // as object, is skipped, while a MultilingualString? property in a
                // nullable-annotated context still matches because nullable reference annotations
                // do not change the runtime type.
                if (property.PropertyType == typeof(MultilingualString))
                {
                    // No index arguments are passed, so an indexer of this type would make
                    // GetValue throw. The ! only silences the compiler, so an unset property adds
                    // a null entry and callers iterating the result see that null.
                    MultilingualString? str = (MultilingualString?)property.GetValue(item, null);
                    results.Add(str!);
                }
            }
        }

        /// <summary>
        /// Moves the value stored under fromKey to toKey and reports whether fromKey was present.
        /// If toKey already exists its value is replaced: {a:1, b:2} renamed from a to b becomes
        /// {b:1} and returns true. A key renamed to itself is removed and re-added, leaving the
        /// same content and returning true; a null fromKey makes ContainsKey throw
        /// ArgumentNullException.
        /// </summary>
        public static bool RenameKeyIfExists<TKey, TValue>(
            this Dictionary<TKey, TValue> dictionary, TKey fromKey, TKey toKey)
        {

            // A missing fromKey returns false and leaves the dictionary untouched, including any
            // entry already under toKey.
            if (dictionary.ContainsKey(fromKey))
            {
                TValue value = dictionary[fromKey];
                dictionary.Remove(fromKey);
                // Indexer assignment rather than Add, so an existing toKey is overwritten instead
                // of throwing ArgumentException.
                dictionary[toKey] = value;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Turns a stored repository item into a DdiFragment. The stored XML is either a Fragment
        /// wrapper whose first child is the item element, followed by Note and OtherMaterial
        /// siblings, or the bare item element on its own. Passing a deserializer lets callers reuse
        /// one across many items; otherwise a new one is built per call.
        /// </summary>
        public static DdiFragment GetDdiFragment(this RepositoryItem item, DDIWorkflowDeserializer? deserializer = null)
        {
            // IsNullOrEmpty rejects null and "" but not whitespace-only text, which reaches
            // LoadXml and fails there with XmlException, as does any malformed XML.
            if (String.IsNullOrEmpty(item.Item))
            {
                throw new ArgumentException("The Repository Item's XML serialization is missing", "item");
            }

            // ??= creates a deserializer only when none was passed; a caller-supplied instance is
            // used as it is.
            deserializer ??= new DDIWorkflowDeserializer();
            // The result starts empty; the branches below decide ItemElement and Notes, and only
            // the Fragment branch assigns OtherMaterials.
            DdiFragment result = new();

            XmlDocument doc = new();
            // The text is parsed into a fresh XmlDocument, so ItemElement belongs to that
            // document; inserting it into another XmlDocument requires ImportNode.
            doc.LoadXml(item.Item);

            // LoadXml throws when there is no root element, so after a successful load
            // DocumentElement is set and the ! hides no null.
            XmlElement root = doc.DocumentElement!;
            // Only the local name is compared, so a Fragment element in any namespace, or in none,
            // takes this branch.
            if (root.LocalName == "Fragment")
            {
                // New collections owned by the result receive the notes and materials parsed from
                // the XML; the repository item's own notes are folded in afterwards by the Merge
                // call.
                result.Notes = new Collection<Note>();
                result.OtherMaterials = new Collection<OtherMaterial>();

                // Only direct children are scanned, again matched by local name; any child other
                // than Note or OtherMaterial, including the item element itself, is passed over by
                // this loop.
                foreach (XmlNode node in root.ChildNodes)
                {
                    if ("Note" == node.LocalName)
                    {
                        // Notes and other materials are converted by the deserializer and appended
                        // in document order.
                        result.Notes.Add(deserializer.GetNoteType(node));
                    }
                    else if ("OtherMaterial" == node.LocalName)
                    {
                        result.OtherMaterials.Add(deserializer.GetOtherMaterial(node));
                    }
                }

                // The item is taken as the Fragment's first child node, so the stored form must
                // put the item element before any Note, OtherMaterial, comment or processing
                // instruction. FirstChild is a node, not necessarily an element, and the ! only
                // quiets the compiler: an empty Fragment leaves null here.
                result.ItemElement = root.FirstChild!;

                // Merge any database notes into the fragment
                result.Notes.Merge(item.Notes);
            }
            else
            {
                // Bare-element case: the root is the item itself, the repository item's Notes
                // collection is used as the same reference, so changes made through the fragment
                // show up on the item, and OtherMaterials is not assigned.
                result.ItemElement = root;
                result.Notes = item.Notes;
            }

            return result;
        }


        /// <summary>
        /// Builds an unattached ddi Fragment element for the XmlDocument serializer: the item's
        /// serialized body first, then one Note element per note the serializer collected, then one
        /// element per annotation kept, and finally ddi and r namespace declarations. Every node is
        /// created through doc, so a caller that passes its own doc can append the result there
        /// directly; this method never inserts the fragment into the document.
        /// </summary>
        public static XmlElement GetDdiFragmentRepresentation(this IVersionable item,
            DDIWorkflowSerializer? serializer = null,
            XmlDocument? doc = null)
        {
            // GetType gives the concrete runtime type and each branch compares it with ==, so a
            // subclass of a listed type matches no branch and reaches the final throw; a new model
            // type needs its own branch here.
            Type type = item.GetType();

            // Both defaults are created per call when omitted. With a fresh document the returned
            // element belongs to a document the caller never sees, so it can be read, but
            // appending it into another XmlDocument needs ImportNode.
            serializer ??= new DDIWorkflowSerializer();
            doc ??= new XmlDocument();

            // This is used for all Items that need a Fragment, which is all Versionable items.
            Collection<Note> childNotes = new();
            // Starts as the item's own OtherMaterials; container branches below set it to null so
            // their annotations are not written as fragment children, and every other branch keeps
            // them.
            Collection<OtherMaterial>? childAnnotations = item.OtherMaterials;
            // Create a Fragment
            XmlElement fragment = doc.CreateElement("ddi", "Fragment", serializer.NamespaceInstance);

            // Every listed type assigns body, and SubGroup is the only type let through without a
            // branch, leaving body null. childNotes stays empty unless a serializer method that
            // receives it as third argument adds notes, which are then written as sibling Note
            // elements after the body.
            XmlElement? body = null;
            if (type == typeof(DdiInstance))
            {
                // The container types, this one together with StudyUnit, Group, ResourcePackage,
                // DataCollection, LogicalProduct, PhysicalInstance, PhysicalProduct and
                // ConceptualComponent, clear childAnnotations and pass no childNotes, so their
                // fragments hold only the body element.
                DdiInstance instance = (DdiInstance)item;
                childAnnotations = null;
                // Each serializer method receives the same doc, because the later AppendChild
                // calls require nodes created by the fragment's own document.
                body = serializer.GetDdiInstanceType(instance, doc);
            }
            else if (type == typeof(StudyUnit))
            {
                StudyUnit su = (StudyUnit)item;
                childAnnotations = null;
                body = serializer.GetStudyUnitType(su, doc);
            }
            else if (type == typeof(Group))
            {
                Group group = (Group)item;
                childAnnotations = null;
                body = serializer.GetGroupType(group, doc);
            }
            else if (type == typeof(ResourcePackage))
            {
                ResourcePackage rp = (ResourcePackage)item;
                childAnnotations = null;
                body = serializer.GetResourcePackageType(rp, doc);
            }
            else if (type == typeof(OrganizationScheme))
            {
                OrganizationScheme organizationScheme = (OrganizationScheme)item;
                body = serializer.GetOrganizationSchemeType(organizationScheme, doc, childNotes);
            }
            else if (type == typeof(Organization))
            {
                Organization org = (Organization)item;
                body = serializer.GetOrganizationType(org, doc, childNotes);
            }
            else if (type == typeof(ConceptScheme))
            {
                ConceptScheme cs = (ConceptScheme)item;
                body = serializer.GetConceptSchemeType(cs, doc, childNotes);
            }
            else if (type == typeof(Concept))
            {
                Concept concept = (Concept)item;
                body = serializer.GetConceptType(concept, doc, childNotes);
            }
            else if (type == typeof(UniverseScheme))
            {
                UniverseScheme us = (UniverseScheme)item;
                body = serializer.GetUniverseSchemeType(us, doc, childNotes);
            }
            else if (type == typeof(Universe))
            {
                Universe u = (Universe)item;
                body = serializer.GetUniverseType(u, doc, childNotes);
            }
            else if (type == typeof(InterviewerInstructionScheme))
            {
                InterviewerInstructionScheme instructionScheme = (InterviewerInstructionScheme)item;
                // The interviewer instruction scheme and instruction calls receive no childNotes,
                // so these items never add Note siblings to the fragment, though their annotations
                // are still written.
                body = serializer.GetInterviewerInstructionSchemeType(instructionScheme, doc);
            }
            else if (type == typeof(InterviewerInstruction))
            {
                InterviewerInstruction instruction = (InterviewerInstruction)item;
                body = serializer.GetInstructionType(instruction, doc);
            }
            else if (type == typeof(ControlConstructScheme))
            {
                ControlConstructScheme scheme = (ControlConstructScheme)item;
                body = serializer.GetControlConstructSchemeType(scheme, doc, childNotes);
            }
            else if (type == typeof(ActionActivity))
            {
                ActionActivity action = (ActionActivity)item;
                // Each activity type maps to its own construct method, such as computation item,
                // if-then-else, loop, repeat-until, repeat-while or sequence; among the activities
                // only the computation, sequence and statement calls receive childNotes.
                body = serializer.GetComputationItemType(action, doc, childNotes);
            }
            else if (type == typeof(CustomIfElseActivity))
            {
                CustomIfElseActivity action = (CustomIfElseActivity)item;
                body = serializer.GetIfThenElseType(action, doc);
            }
            else if (type == typeof(CustomLoopActivity))
            {
                CustomLoopActivity action = (CustomLoopActivity)item;
                body = serializer.GetLoopType(action, doc);
            }
            else if (type == typeof(QuestionActivity))
            {
                QuestionActivity action = (QuestionActivity)item;
                body = serializer.GetQuestionConstructType(action, doc);
            }
            else if (type == typeof(CustomUntilActivity))
            {
                CustomUntilActivity action = (CustomUntilActivity)item;
                body = serializer.GetRepeatUntilType(action, doc);
            }
            else if (type == typeof(CustomWhileActivity))
            {
                CustomWhileActivity action = (CustomWhileActivity)item;
                body = serializer.GetRepeatWhileType(action, doc);
            }
            else if (type == typeof(CustomSequenceActivity))
            {
                CustomSequenceActivity action = (CustomSequenceActivity)item;
                body = serializer.GetSequenceType(action, doc, childNotes);
            }
            else if (type == typeof(StatementActivity))
            {
                StatementActivity action = (StatementActivity)item;
                body = serializer.GetStatementItemType(action, doc, childNotes);
            }
            else if (type == typeof(QuestionScheme))
            {
                QuestionScheme qs = (QuestionScheme)item;
                body = serializer.GetQuestionSchemeType(qs, doc, childNotes);
            }
            else if (type == typeof(Question))
            {
                Question question = (Question)item;
                body = serializer.GetQuestionItemType(question, doc, childNotes);
            }
            else if (type == typeof(CategoryScheme))
            {
                CategoryScheme cs = (CategoryScheme)item;
                // The category and code list calls take no childNotes, so only the annotations can
                // follow their body.
                body = serializer.GetCategorySchemeType(cs, doc);
            }
            else if (type == typeof(Category))
            {
                Category category = (Category)item;
                body = serializer.GetCategoryType(category, doc);
            }
            else if (type == typeof(CodeList))
            {
                CodeList cs = (CodeList)item;
                body = serializer.GetCodeSchemeType(cs, doc);
            }
            else if (type == typeof(Instrument))
            {
                Instrument instrument = (Instrument)item;
                body = serializer.GetInstrumentType(instrument, doc, childNotes);
            }
            else if (type == typeof(DataCollection))
            {
                DataCollection collection = (DataCollection)item;
                childAnnotations = null;
                body = serializer.GetDataCollectionType(collection, doc);
            }
            else if (type == typeof(LogicalProduct))
            {
                LogicalProduct product = (LogicalProduct)item;
                childAnnotations = null;
                body = serializer.GetLogicalProductType(product, doc);
            }
            else if (type == typeof(VariableScheme))
            {
                VariableScheme vs = (VariableScheme)item;
                body = serializer.GetVariableSchemeType(vs, doc, childNotes);
            }
            else if (type == typeof(Variable))
            {
                Variable v = (Variable)item;
                body = serializer.GetVariableType(v, doc, childNotes);
            }
            else if (type == typeof(VariableGroup))
            {
                VariableGroup g = (VariableGroup)item;
                // VariableGroup, unlike VariableScheme and Variable, gets no childNotes list, so
                // only its annotations can follow its body.
                body = serializer.GetVariableGroupType(g, doc);
            }
            else if (type == typeof(DataRelationship))
            {
                DataRelationship r = (DataRelationship)item;
                body = serializer.GetDataRelationshipType(r, doc, childNotes);
            }
            else if (type == typeof(LogicalRecord))
            {
                // LogicalRecord and RecordRelationship are rejected with InvalidOperationException
                // instead of being serialized on their own.
                throw new InvalidOperationException("LogicalRecord is not a Versionable item.");
            }
            else if (type == typeof(RecordRelationship))
            {
                throw new InvalidOperationException("RecordRelationship is not a Versionable item.");
            }
            else if (type == typeof(PhysicalInstance))
            {
                PhysicalInstance instance = (PhysicalInstance)item;
                childAnnotations = null;
                body = serializer.GetPhysicalInstanceType(instance, doc);
            }
            else if (type == typeof(PhysicalProduct))
            {
                PhysicalProduct product = (PhysicalProduct)item;
                childAnnotations = null;
                body = serializer.GetPhysicalDataProductType(product, doc);
            }
            else if (type == typeof(PhysicalStructureScheme))
            {
                PhysicalStructureScheme scheme = (PhysicalStructureScheme)item;
                // The physical structure and record layout types receive no childNotes and keep
                // their OtherMaterials.
                body = serializer.GetPhysicalStructureSchemeType(scheme, doc);
            }
            else if (type == typeof(RecordLayoutScheme))
            {
                RecordLayoutScheme scheme = (RecordLayoutScheme)item;
                body = serializer.GetRecordLayoutSchemeType(scheme, doc);
            }
            else if (type == typeof(RecordLayout))
            {
                RecordLayout layout = (RecordLayout)item;
                body = serializer.GetRecordLayoutType(layout, doc);
            }
            else if (type == typeof(PhysicalStructure))
            {
                PhysicalStructure structure = (PhysicalStructure)item;
                body = serializer.GetPhysicalStructureType(structure, doc);
            }
            else if (type == typeof(ConceptualComponent))
            {
                ConceptualComponent cc = (ConceptualComponent)item;
                childAnnotations = null;
                body = serializer.GetConceptualComponentType(cc, doc);
            }
            else if (type == typeof(QualityStatement))
            {
                QualityStatement qualityStatement = (QualityStatement)item;
                // The quality statement, scheme and standard calls receive childNotes and keep
                // their annotations.
                body = serializer.GetQualityStatementType(qualityStatement, doc, childNotes);
            }
            else if (type == typeof(QualityStatementScheme))
            {
                QualityStatementScheme qualityStatementScheme = (QualityStatementScheme)item;
                body = serializer.GetQualityStatementSchemeType(qualityStatementScheme, doc, childNotes);
            }
            else if (type == typeof(QualityStandard))
            {
                QualityStandard qualityStandard = (QualityStandard)item;
                body = serializer.GetQualityStandardType(qualityStandard, doc, childNotes);
            }
            else if (type == typeof(Archive))
            {
                Archive archive = (Archive)item;
                // Archive keeps its annotations in this builder, whereas
                // GetDdi32FragmentRepresentation clears them for Archive.
                body = serializer.GetArchive(archive, doc);
            }
            else if (type != typeof(SubGroup))
            {
                // Any unlisted type throws except SubGroup, which falls through with a null body;
                // its fragment then holds only its OtherMaterials, since nothing filled
                // childNotes.
                throw new InvalidOperationException("Unknown item of type " + type.FullName);
            }

            // The serializer's namespace pass runs on the body alone, before the body is appended
            // to the fragment.
            if (body != null)
            {
                serializer.AddUsedNamespaces(body);
                // AppendChild throws if body was created by a different XmlDocument, so each
                // serializer method above must build its nodes through the doc it was given.
                fragment.AppendChild(body);
            }

            // Notes follow the body in the order the serializer added them; the Count check only
            // skips an empty loop.
            if (childNotes.Count > 0)
            {
                foreach (Note childNote in childNotes)
                {
                    // Each note is serialized through the same doc, so it can be appended without
                    // importing.
                    fragment.AppendChild(serializer.GetNoteType(childNote, doc));
                }
            }

            // A null childAnnotations covers both the cleared container case and an item whose
            // OtherMaterials is itself null.
            if (childAnnotations != null && childAnnotations.Count > 0)
            {
                foreach (OtherMaterial childAnnotation in childAnnotations)
                {
                    // The element name and the "d" argument are passed to the serializer as
                    // literal strings for every annotation.
                    fragment.AppendChild(
                        serializer.GetOtherMaterialType(childAnnotation, doc, "OtherMaterial", "d"));
                }
            }

            // Namespace declarations are added last, once every child is in place.
            serializer.AddNamespace(fragment, "ddi");
            serializer.AddNamespace(fragment, "r");

            // The fragment has no parent; even with a caller-supplied doc, the caller still has to
            // append it where it belongs.
            return fragment;
        }


        /// <summary>
        /// LINQ to XML builder using Ddi32Serializer: it creates a Fragment in NamespaceInstance32,
        /// adds the body chosen by exact runtime type, then appends the item's OtherMaterials in
        /// the reusable namespace unless the branch cleared them. Unlisted and derived types throw,
        /// and the result is a detached XElement with no Note children.
        /// </summary>
        public static XElement GetDdi32FragmentRepresentation(this IVersionable item,
            Ddi32Serializer? serializer = null)
        {
            Type type = item.GetType();

            // A new Ddi32Serializer is made per call unless one is passed, in which case whatever
            // settings that instance carries are reused.
            serializer ??= new Ddi32Serializer();

            // This is used for all Items that need a Fragment, which is all Versionable items.
            Collection<OtherMaterial>? childAnnotations = item.OtherMaterials;

            // Create a Fragment
            XElement fragment =
                new(Ddi32Base.NamespaceInstance32 + "Fragment");
            // Declaring the r prefix on the fragment lets descendants in the reusable namespace
            // serialize with that prefix taken from this attribute.
            fragment.Add(new XAttribute(XNamespace.Xmlns + "r", Ddi32Base.NamespaceReusable32));

            XElement? body = null;
            if (type == typeof(DdiInstance))
            {
                DdiInstance instance = (DdiInstance)item;
                // The branches clearing childAnnotations here are DdiInstance, StudyUnit,
                // SubGroup, Group, ResourcePackage, DataCollection, LogicalProduct,
                // PhysicalInstance, PhysicalProduct, ConceptualComponent and Archive; all other
                // serialized types get their OtherMaterials appended after the body.
                childAnnotations = null;
                // Serialize is overloaded, and the overload is picked at compile time from each
                // branch's cast type, so the cast, not the runtime type, decides which method
                // runs.
                body = serializer.Serialize(instance);
            }
            else if (type == typeof(StudyUnit))
            {
                StudyUnit su = (StudyUnit)item;
                childAnnotations = null;
                body = serializer.Serialize(su);
            }
            else if (type == typeof(SubGroup))
            {
                // SubGroup gets its own branch here, while GetDdiFragmentRepresentation lets it
                // through with no body.
                SubGroup sgroup = (SubGroup)item;
                childAnnotations = null;
                body = serializer.Serialize(sgroup);
            }
            else if (type == typeof(Group))
            {
                Group group = (Group)item;
                childAnnotations = null;
                // Group is the only call in this chain given a second argument, passed as null.
                body = serializer.Serialize(group, null);
            }
            else if (type == typeof(ResourcePackage))
            {
                ResourcePackage rp = (ResourcePackage)item;
                childAnnotations = null;
                body = serializer.Serialize(rp);
            }
            else if (type == typeof(OrganizationScheme))
            {
                OrganizationScheme organizationScheme = (OrganizationScheme)item;
                body = serializer.Serialize(organizationScheme);
            }
            else if (type == typeof(Organization))
            {
                Organization org = (Organization)item;
                body = serializer.Serialize(org);
            }
            else if (type == typeof(ConceptScheme))
            {
                ConceptScheme cs = (ConceptScheme)item;
                body = serializer.Serialize(cs);
            }
            else if (type == typeof(Concept))
            {
                Concept concept = (Concept)item;
                body = serializer.Serialize(concept);
            }
            else if (type == typeof(UniverseScheme))
            {
                UniverseScheme us = (UniverseScheme)item;
                body = serializer.Serialize(us);
            }
            else if (type == typeof(Universe))
            {
                Universe u = (Universe)item;
                body = serializer.Serialize(u);
            }
            else if (type == typeof(InterviewerInstructionScheme))
            {
                InterviewerInstructionScheme instructionScheme = (InterviewerInstructionScheme)item;
                body = serializer.Serialize(instructionScheme);
            }
            else if (type == typeof(InterviewerInstruction))
            {
                InterviewerInstruction instruction = (InterviewerInstruction)item;
                body = serializer.Serialize(instruction);
            }
            else if (type == typeof(ControlConstructScheme))
            {
                ControlConstructScheme scheme = (ControlConstructScheme)item;
                body = serializer.Serialize(scheme);
            }
            else if (type == typeof(ActionActivity))
            {
                ActionActivity action = (ActionActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(CustomIfElseActivity))
            {
                CustomIfElseActivity action = (CustomIfElseActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(CustomLoopActivity))
            {
                CustomLoopActivity action = (CustomLoopActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(QuestionActivity))
            {
                QuestionActivity action = (QuestionActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(CustomUntilActivity))
            {
                CustomUntilActivity action = (CustomUntilActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(CustomWhileActivity))
            {
                CustomWhileActivity action = (CustomWhileActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(CustomSequenceActivity))
            {
                CustomSequenceActivity action = (CustomSequenceActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(StatementActivity))
            {
                StatementActivity action = (StatementActivity)item;
                body = serializer.Serialize(action);
            }
            else if (type == typeof(QuestionScheme))
            {
                QuestionScheme qs = (QuestionScheme)item;
                body = serializer.Serialize(qs);
            }
            else if (type == typeof(Question))
            {
                Question question = (Question)item;
                body = serializer.Serialize(question);
            }
            else if (type == typeof(CategoryScheme))
            {
                CategoryScheme cs = (CategoryScheme)item;
                body = serializer.Serialize(cs);
            }
            else if (type == typeof(Category))
            {
                Category category = (Category)item;
                body = serializer.Serialize(category);
            }
            else if (type == typeof(CodeList))
            {
                CodeList cs = (CodeList)item;
                body = serializer.Serialize(cs);
            }
            else if (type == typeof(Instrument))
            {
                Instrument instrument = (Instrument)item;
                body = serializer.Serialize(instrument);
            }
            else if (type == typeof(DataCollection))
            {
                DataCollection collection = (DataCollection)item;
                childAnnotations = null;
                body = serializer.Serialize(collection);
            }
            else if (type == typeof(LogicalProduct))
            {
                LogicalProduct product = (LogicalProduct)item;
                childAnnotations = null;
                body = serializer.Serialize(product);
            }
            else if (type == typeof(VariableScheme))
            {
                VariableScheme vs = (VariableScheme)item;
                body = serializer.Serialize(vs);
            }
            else if (type == typeof(Variable))
            {
                Variable v = (Variable)item;
                body = serializer.Serialize(v);
            }
            else if (type == typeof(VariableGroup))
            {
                VariableGroup g = (VariableGroup)item;
                body = serializer.Serialize(g);
            }
            else if (type == typeof(DataRelationship))
            {
                DataRelationship r = (DataRelationship)item;
                body = serializer.Serialize(r);
            }
            else if (type == typeof(LogicalRecord))
            {
                // The same two non-versionable types are rejected as in the XmlDocument builder,
                // with differently worded messages.
                throw new InvalidOperationException("Logical Record is not versionable");
            }
            else if (type == typeof(RecordRelationship))
            {
                throw new InvalidOperationException("Record Relationship is not versionable");
            }
            else if (type == typeof(PhysicalInstance))
            {
                PhysicalInstance instance = (PhysicalInstance)item;
                body = serializer.Serialize(instance);
                // Clearing after the Serialize call has the same effect as clearing before it,
                // since childAnnotations is read only after the chain ends.
                childAnnotations = null;
            }
            else if (type == typeof(PhysicalProduct))
            {
                PhysicalProduct product = (PhysicalProduct)item;
                childAnnotations = null;
                body = serializer.Serialize(product);
            }
            else if (type == typeof(PhysicalStructureScheme))
            {
                PhysicalStructureScheme scheme = (PhysicalStructureScheme)item;
                body = serializer.Serialize(scheme);
            }
            else if (type == typeof(RecordLayoutScheme))
            {
                RecordLayoutScheme scheme = (RecordLayoutScheme)item;
                body = serializer.Serialize(scheme);
            }
            else if (type == typeof(RecordLayout))
            {
                RecordLayout layout = (RecordLayout)item;
                body = serializer.Serialize(layout);
            }
            else if (type == typeof(PhysicalStructure))
            {
                PhysicalStructure structure = (PhysicalStructure)item;
                body = serializer.Serialize(structure);
            }
            else if (type == typeof(ConceptualComponent))
            {
                ConceptualComponent cc = (ConceptualComponent)item;
                childAnnotations = null;
                body = serializer.Serialize(cc);
            }
            else if (type == typeof(QualityStatement))
            {
                QualityStatement qualityStatement = (QualityStatement)item;
                body = serializer.Serialize(qualityStatement);
            }
            else if (type == typeof(QualityStatementScheme))
            {
                QualityStatementScheme qualityStatementScheme = (QualityStatementScheme)item;
                body = serializer.Serialize(qualityStatementScheme);
            }
            else if (type == typeof(QualityStandard))
            {
                QualityStandard qualityStandard = (QualityStandard)item;
                body = serializer.Serialize(qualityStandard);
            }
            else if (type == typeof(ConceptualVariableScheme))
            {
                // Most types from here on, Archive aside, have no branch in
                // GetDdiFragmentRepresentation, which throws for them.
                ConceptualVariableScheme conceptualVariableScheme = (ConceptualVariableScheme)item;
                body = serializer.Serialize(conceptualVariableScheme);
            }
            else if (type == typeof(RepresentedVariableScheme))
            {
                RepresentedVariableScheme representedVariableScheme = (RepresentedVariableScheme)item;
                body = serializer.Serialize(representedVariableScheme);
            }
            else if (type == typeof(CodeListScheme))
            {
                CodeListScheme codeListScheme = (CodeListScheme)item;
                body = serializer.Serialize(codeListScheme);
            }
            else if (type == typeof(NCubeScheme))
            {
                NCubeScheme nCubeScheme = (NCubeScheme)item;
                body = serializer.Serialize(nCubeScheme);
            }
            else if (type == typeof(InstrumentScheme))
            {
                InstrumentScheme instrumentScheme = (InstrumentScheme)item;
                body = serializer.Serialize(instrumentScheme);
            }
            else if (type == typeof(InstructionGroup))
            {
                InstructionGroup instrumentScheme = (InstructionGroup)item;
                body = serializer.Serialize(instrumentScheme);
            }
            else if (type == typeof(ConceptualVariable))
            {
                ConceptualVariable conceptualVariable = (ConceptualVariable)item;
                body = serializer.Serialize(conceptualVariable);
            }
            else if (type == typeof(RepresentedVariable))
            {
                RepresentedVariable representedVariable = (RepresentedVariable)item;
                body = serializer.Serialize(representedVariable);
            }
            else if (type == typeof(NCube))
            {
                NCube nCube = (NCube)item;
                body = serializer.Serialize(nCube);
            }
            else if (type == typeof(QuestionGrid))
            {
                QuestionGrid questionBlock = (QuestionGrid)item;
                body = serializer.Serialize(questionBlock);
            }
            else if (type == typeof(QuestionBlock))
            {
                QuestionBlock questionBlock = (QuestionBlock)item;
                body = serializer.Serialize(questionBlock);
            }
            else if (type == typeof(OrganizationGroup))
            {
                OrganizationGroup organizationGroup = (OrganizationGroup)item;
                body = serializer.Serialize(organizationGroup);
            }
            else if (type == typeof(UniverseGroup))
            {
                UniverseGroup universeGroup = (UniverseGroup)item;
                body = serializer.Serialize(universeGroup);
            }
            else if (type == typeof(ConceptGroup))
            {
                ConceptGroup conceptGroup = (ConceptGroup)item;
                body = serializer.Serialize(conceptGroup);
            }
            else if (type == typeof(ConceptualVariableGroup))
            {
                ConceptualVariableGroup conceptualVariableGroup = (ConceptualVariableGroup)item;
                body = serializer.Serialize(conceptualVariableGroup);
            }
            else if (type == typeof(InstrumentGroup))
            {
                InstrumentGroup instrumentGroup = (InstrumentGroup)item;
                body = serializer.Serialize(instrumentGroup);
            }
            else if (type == typeof(ControlConstructGroup))
            {
                ControlConstructGroup controlConstructGroup = (ControlConstructGroup)item;
                body = serializer.Serialize(controlConstructGroup);
            }
            else if (type == typeof(QuestionGroup))
            {
                QuestionGroup questionGroup = (QuestionGroup)item;
                body = serializer.Serialize(questionGroup);
            }
            else if (type == typeof(CategoryGroup))
            {
                CategoryGroup categoryGroup = (CategoryGroup)item;
                body = serializer.Serialize(categoryGroup);
            }
            else if (type == typeof(CodeListGroup))
            {
                CodeListGroup codeListGroup = (CodeListGroup)item;
                body = serializer.Serialize(codeListGroup);
            }
            else if (type == typeof(NCubeGroup))
            {
                NCubeGroup nCubeGroup = (NCubeGroup)item;
                body = serializer.Serialize(nCubeGroup);
            }
            else if (type == typeof(RepresentedVariableGroup))
            {
                RepresentedVariableGroup representedVariableGroup = (RepresentedVariableGroup)item;
                body = serializer.Serialize(representedVariableGroup);
            }
            else if (type == typeof(QualityStatementGroup))
            {
                QualityStatementGroup qualityStatementGroup = (QualityStatementGroup)item;
                body = serializer.Serialize(qualityStatementGroup);
            }
            else if (type == typeof(Archive))
            {
                body = serializer.Serialize((Archive)item);
                childAnnotations = null;
            }
            else if (type == typeof(VariableStatistic))
            {
                body = serializer.Serialize((VariableStatistic)item);
            }
            else if (type == typeof(DataCollectionMethodology))
            {
                body = serializer.Serialize((DataCollectionMethodology)item);
            }
            else if (type == typeof(ProcessingEvent))
            {
                body = serializer.Serialize((ProcessingEvent)item);
            }
            else if (type == typeof(ProcessingEventScheme))
            {
                body = serializer.Serialize((ProcessingEventScheme)item);
            }
            else if (type == typeof(ProcessingEventGroup))
            {
                body = serializer.Serialize((ProcessingEventGroup)item);
            }
            else if (type == typeof(GeneralInstructionCoding))
            {
                body = serializer.Serialize((GeneralInstructionCoding)item);
            }
            else if (type == typeof(GenerationInstructionCoding))
            {
                body = serializer.Serialize((GenerationInstructionCoding)item);
            }
            else if (type == typeof(ProcessingInstructionScheme))
            {
                body = serializer.Serialize((ProcessingInstructionScheme)item);
            }
            else if (type == typeof(ProcessingInstructionGroup))
            {
                body = serializer.Serialize((ProcessingInstructionGroup)item);
            }
            else if (type == typeof(ManagedMissingValuesRepresentation))
            {
                body = serializer.Serialize((ManagedMissingValuesRepresentation)item);
            }
            else if (type == typeof(ManagedDateTimeRepresentation))
            {
                body = serializer.Serialize((ManagedDateTimeRepresentation)item);
            }
            else if (type == typeof(ManagedNumericRepresentation))
            {
                body = serializer.Serialize((ManagedNumericRepresentation)item);
            }
            else if (type == typeof(ManagedScaleRepresentation))
            {
                body = serializer.Serialize((ManagedScaleRepresentation)item);
            }
            else if (type == typeof(ManagedTextRepresentation))
            {
                body = serializer.Serialize((ManagedTextRepresentation)item);
            }
            else if (type == typeof(ManagedRepresentationGroup))
            {
                body = serializer.Serialize((ManagedRepresentationGroup)item);
            }
            else if (type == typeof(ManagedRepresentationScheme))
            {
                body = serializer.Serialize((ManagedRepresentationScheme)item);
            }
            else if (type == typeof(Individual))
            {
                body = serializer.Serialize((Individual)item);
            }
            else if (type == typeof(GeographicLocation))
            {
                body = serializer.Serialize((GeographicLocation)item);
            }
            else if (type == typeof(GeographicLocationScheme))
            {
                body = serializer.Serialize((GeographicLocationScheme)item);
            }
            else
            {
                // There is no SubGroup exception in this chain: every runtime type not listed,
                // derived types included, throws.
                throw new InvalidOperationException("Unknown item of type " + type.FullName);
            }

            // Each branch that does not throw assigns body, so this check only guards against a
            // null result; XElement.Add would ignore null content anyway.
            if (body != null)
            {
                fragment.Add(body);
            }

            // No notes for 3.2

            if (childAnnotations != null && childAnnotations.Count > 0)
            {
                // Annotations are appended after the body in collection order; each call gets the
                // element name in the reusable namespace, the annotation and the owning item.
                foreach (OtherMaterial childAnnotation in childAnnotations)
                {
                    fragment.Add(serializer.GetOtherMaterialType(Ddi32Base.NamespaceReusable32 + "OtherMaterial",
                        childAnnotation,
                        item));
                }
            }

            // The returned element has no parent, so adding it to another tree attaches this
            // instance rather than a copy.
            return fragment;
        }


        /// <summary>
        /// LINQ to XML builder using Ddi33Serializer: a Fragment in NamespaceInstance33 with an
        /// xmlns:r declaration for NamespaceReusable33, both read from Ddi32Base, holding only the
        /// body. It handles every type handled by GetDdi32FragmentRepresentation plus
        /// PhysicalInstanceGroup and the classification, unit type, other material, measurement,
        /// information classification and weighting methodology types. The item's OtherMaterials
        /// are never read, so nothing follows the body.
        /// </summary>
        public static XElement GetDdi33FragmentRepresentation(this IVersionable item,
            Ddi33Serializer? serializer = null)
        {
            Type type = item.GetType();

            // The parameter's static type is Ddi33Serializer, so the uncast calls below resolve
            // against its overloads, including Serialize33.
            serializer ??= new Ddi33Serializer();

            // Create a Fragment
            XElement fragment =
                new(Ddi32Base.NamespaceInstance33 + "Fragment");
            fragment.Add(new XAttribute(XNamespace.Xmlns + "r", Ddi32Base.NamespaceReusable33));

            XElement? body = null;
            if (type == typeof(DdiInstance))
            {
                DdiInstance instance = (DdiInstance)item;
                // Casting to Ddi32Serializer makes overload resolution use the overloads available
                // on Ddi32Serializer: a same-signature overload that Ddi33Serializer hides with
                // new would be skipped, while a virtual override still runs. Removing or adding a
                // cast can therefore change which method serializes the item.
                body = ((Ddi32Serializer)serializer).Serialize(instance);
            }
            else if (type == typeof(StudyUnit))
            {
                StudyUnit su = (StudyUnit)item;
                body = ((Ddi32Serializer)serializer).Serialize(su);
            }
            else if (type == typeof(SubGroup))
            {
                SubGroup sgroup = (SubGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(sgroup);
            }
            else if (type == typeof(Group))
            {
                Group group = (Group)item;
                // Group, like the uncast calls further down, binds against Ddi33Serializer's own
                // overload set, and again takes null as its second argument.
                body = serializer.Serialize(group, null);
            }
            else if (type == typeof(ResourcePackage))
            {
                ResourcePackage rp = (ResourcePackage)item;
                body = ((Ddi32Serializer)serializer).Serialize(rp);
            }
            else if (type == typeof(OrganizationScheme))
            {
                OrganizationScheme organizationScheme = (OrganizationScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(organizationScheme);
            }
            else if (type == typeof(Organization))
            {
                Organization org = (Organization)item;
                body = ((Ddi32Serializer)serializer).Serialize(org);
            }
            else if (type == typeof(Individual))
            {
                Individual individual = (Individual)item;
                body = ((Ddi32Serializer)serializer).Serialize(individual);
            }
            else if (type == typeof(ConceptScheme))
            {
                ConceptScheme cs = (ConceptScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(cs);
            }
            else if (type == typeof(Concept))
            {
                Concept concept = (Concept)item;
                body = ((Ddi32Serializer)serializer).Serialize(concept);
            }
            else if (type == typeof(UniverseScheme))
            {
                UniverseScheme us = (UniverseScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(us);
            }
            else if (type == typeof(Universe))
            {
                Universe u = (Universe)item;
                body = ((Ddi32Serializer)serializer).Serialize(u);
            }
            else if (type == typeof(InterviewerInstructionScheme))
            {
                InterviewerInstructionScheme instructionScheme = (InterviewerInstructionScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(instructionScheme);
            }
            else if (type == typeof(InterviewerInstruction))
            {
                InterviewerInstruction instruction = (InterviewerInstruction)item;
                body = ((Ddi32Serializer)serializer).Serialize(instruction);
            }
            else if (type == typeof(ControlConstructScheme))
            {
                ControlConstructScheme scheme = (ControlConstructScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(scheme);
            }
            else if (type == typeof(ActionActivity))
            {
                ActionActivity action = (ActionActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(CustomIfElseActivity))
            {
                CustomIfElseActivity action = (CustomIfElseActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(CustomLoopActivity))
            {
                CustomLoopActivity action = (CustomLoopActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(QuestionActivity))
            {
                QuestionActivity action = (QuestionActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(CustomUntilActivity))
            {
                CustomUntilActivity action = (CustomUntilActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(CustomWhileActivity))
            {
                CustomWhileActivity action = (CustomWhileActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(CustomSequenceActivity))
            {
                CustomSequenceActivity action = (CustomSequenceActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(StatementActivity))
            {
                StatementActivity action = (StatementActivity)item;
                body = ((Ddi32Serializer)serializer).Serialize(action);
            }
            else if (type == typeof(QuestionScheme))
            {
                QuestionScheme qs = (QuestionScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(qs);
            }
            else if (type == typeof(Question))
            {
                Question question = (Question)item;
                body = ((Ddi32Serializer)serializer).Serialize(question);
            }
            else if (type == typeof(CategoryScheme))
            {
                CategoryScheme cs = (CategoryScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(cs);
            }
            else if (type == typeof(Category))
            {
                Category category = (Category)item;
                body = ((Ddi32Serializer)serializer).Serialize(category);
            }
            else if (type == typeof(CodeList))
            {
                CodeList cs = (CodeList)item;
                body = ((Ddi32Serializer)serializer).Serialize(cs);
            }
            else if (type == typeof(Instrument))
            {
                Instrument instrument = (Instrument)item;
                body = ((Ddi32Serializer)serializer).Serialize(instrument);
            }
            else if (type == typeof(DataCollection))
            {
                DataCollection collection = (DataCollection)item;
                body = ((Ddi32Serializer)serializer).Serialize(collection);
            }
            else if (type == typeof(LogicalProduct))
            {
                LogicalProduct product = (LogicalProduct)item;
                body = ((Ddi32Serializer)serializer).Serialize(product);
            }
            else if (type == typeof(VariableScheme))
            {
                VariableScheme vs = (VariableScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(vs);
            }
            else if (type == typeof(Variable))
            {
                Variable v = (Variable)item;
                body = ((Ddi32Serializer)serializer).Serialize(v);
            }
            else if (type == typeof(VariableGroup))
            {
                VariableGroup g = (VariableGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(g);
            }
            else if (type == typeof(DataRelationship))
            {
                DataRelationship r = (DataRelationship)item;
                body = ((Ddi32Serializer)serializer).Serialize(r);
            }
            else if (type == typeof(LogicalRecord))
            {
                // The same non-versionable types are rejected here as in the other two builders.
                throw new InvalidOperationException("Logical Record is not versionable");
            }
            else if (type == typeof(RecordRelationship))
            {
                throw new InvalidOperationException("Record Relationship is not versionable");
            }
            else if (type == typeof(PhysicalInstance))
            {
                PhysicalInstance instance = (PhysicalInstance)item;
                body = ((Ddi32Serializer)serializer).Serialize(instance);
            }
            else if (type == typeof(PhysicalInstanceGroup))
            {
                PhysicalInstanceGroup instanceGroup = (PhysicalInstanceGroup)item;
                // PhysicalInstanceGroup, like OtherMaterial further down, goes through Serialize33
                // rather than a Serialize overload.
                body = serializer.Serialize33(instanceGroup);
            }
            else if (type == typeof(PhysicalProduct))
            {
                PhysicalProduct product = (PhysicalProduct)item;
                body = ((Ddi32Serializer)serializer).Serialize(product);
            }
            else if (type == typeof(PhysicalStructureScheme))
            {
                PhysicalStructureScheme scheme = (PhysicalStructureScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(scheme);
            }
            else if (type == typeof(RecordLayoutScheme))
            {
                RecordLayoutScheme scheme = (RecordLayoutScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(scheme);
            }
            else if (type == typeof(RecordLayout))
            {
                RecordLayout layout = (RecordLayout)item;
                body = ((Ddi32Serializer)serializer).Serialize(layout);
            }
            else if (type == typeof(PhysicalStructure))
            {
                PhysicalStructure structure = (PhysicalStructure)item;
                body = ((Ddi32Serializer)serializer).Serialize(structure);
            }
            else if (type == typeof(ConceptualComponent))
            {
                ConceptualComponent cc = (ConceptualComponent)item;
                body = ((Ddi32Serializer)serializer).Serialize(cc);
            }
            else if (type == typeof(QualityStatement))
            {
                QualityStatement qualityStatement = (QualityStatement)item;
                body = ((Ddi32Serializer)serializer).Serialize(qualityStatement);
            }
            else if (type == typeof(QualityStatementScheme))
            {
                QualityStatementScheme qualityStatementScheme = (QualityStatementScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(qualityStatementScheme);
            }
            else if (type == typeof(QualityStandard))
            {
                QualityStandard qualityStandard = (QualityStandard)item;
                body = ((Ddi32Serializer)serializer).Serialize(qualityStandard);
            }
            else if (type == typeof(ConceptualVariableScheme))
            {
                ConceptualVariableScheme conceptualVariableScheme = (ConceptualVariableScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(conceptualVariableScheme);
            }
            else if (type == typeof(RepresentedVariableScheme))
            {
                RepresentedVariableScheme representedVariableScheme = (RepresentedVariableScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(representedVariableScheme);
            }
            else if (type == typeof(CodeListScheme))
            {
                CodeListScheme codeListScheme = (CodeListScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(codeListScheme);
            }
            else if (type == typeof(NCubeScheme))
            {
                NCubeScheme nCubeScheme = (NCubeScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(nCubeScheme);
            }
            else if (type == typeof(InstrumentScheme))
            {
                InstrumentScheme instrumentScheme = (InstrumentScheme)item;
                body = ((Ddi32Serializer)serializer).Serialize(instrumentScheme);
            }
            else if (type == typeof(InstructionGroup))
            {
                InstructionGroup instrumentScheme = (InstructionGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(instrumentScheme);
            }
            else if (type == typeof(ConceptualVariable))
            {
                ConceptualVariable conceptualVariable = (ConceptualVariable)item;
                body = ((Ddi32Serializer)serializer).Serialize(conceptualVariable);
            }
            else if (type == typeof(RepresentedVariable))
            {
                RepresentedVariable representedVariable = (RepresentedVariable)item;
                body = ((Ddi32Serializer)serializer).Serialize(representedVariable);
            }
            else if (type == typeof(NCube))
            {
                NCube nCube = (NCube)item;
                body = ((Ddi32Serializer)serializer).Serialize(nCube);
            }
            else if (type == typeof(QuestionGrid))
            {
                QuestionGrid questionGrid = (QuestionGrid)item;
                body = ((Ddi32Serializer)serializer).Serialize(questionGrid);
            }
            else if (type == typeof(QuestionBlock))
            {
                QuestionBlock questionBlock = (QuestionBlock)item;
                body = ((Ddi32Serializer)serializer).Serialize(questionBlock);
            }
            else if (type == typeof(OrganizationGroup))
            {
                OrganizationGroup organizationGroup = (OrganizationGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(organizationGroup);
            }
            else if (type == typeof(UniverseGroup))
            {
                UniverseGroup universeGroup = (UniverseGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(universeGroup);
            }
            else if (type == typeof(ConceptGroup))
            {
                ConceptGroup conceptGroup = (ConceptGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(conceptGroup);
            }
            else if (type == typeof(ConceptualVariableGroup))
            {
                ConceptualVariableGroup conceptualVariableGroup = (ConceptualVariableGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(conceptualVariableGroup);
            }
            else if (type == typeof(InstrumentGroup))
            {
                InstrumentGroup instrumentGroup = (InstrumentGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(instrumentGroup);
            }
            else if (type == typeof(ControlConstructGroup))
            {
                ControlConstructGroup controlConstructGroup = (ControlConstructGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(controlConstructGroup);
            }
            else if (type == typeof(QuestionGroup))
            {
                QuestionGroup questionGroup = (QuestionGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(questionGroup);
            }
            else if (type == typeof(CategoryGroup))
            {
                CategoryGroup categoryGroup = (CategoryGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(categoryGroup);
            }
            else if (type == typeof(CodeListGroup))
            {
                CodeListGroup codeListGroup = (CodeListGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(codeListGroup);
            }
            else if (type == typeof(NCubeGroup))
            {
                NCubeGroup nCubeGroup = (NCubeGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(nCubeGroup);
            }
            else if (type == typeof(RepresentedVariableGroup))
            {
                RepresentedVariableGroup representedVariableGroup = (RepresentedVariableGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(representedVariableGroup);
            }
            else if (type == typeof(QualityStatementGroup))
            {
                QualityStatementGroup qualityStatementGroup = (QualityStatementGroup)item;
                body = ((Ddi32Serializer)serializer).Serialize(qualityStatementGroup);
            }
            else if (type == typeof(Archive))
            {
                body = ((Ddi32Serializer)serializer).Serialize((Archive)item);
            }
            else if (type == typeof(VariableStatistic))
            {
                body = ((Ddi32Serializer)serializer).Serialize((VariableStatistic)item);
            }
            else if (type == typeof(DataCollectionMethodology))
            {
                body = ((Ddi32Serializer)serializer).Serialize((DataCollectionMethodology)item);
            }
            else if (type == typeof(ProcessingEvent))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ProcessingEvent)item);
            }
            else if (type == typeof(ProcessingEventScheme))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ProcessingEventScheme)item);
            }
            else if (type == typeof(ProcessingEventGroup))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ProcessingEventGroup)item);
            }
            else if (type == typeof(GeneralInstructionCoding))
            {
                body = ((Ddi32Serializer)serializer).Serialize((GeneralInstructionCoding)item);
            }
            else if (type == typeof(GenerationInstructionCoding))
            {
                body = ((Ddi32Serializer)serializer).Serialize((GenerationInstructionCoding)item);
            }
            else if (type == typeof(ProcessingInstructionScheme))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ProcessingInstructionScheme)item);
            }
            else if (type == typeof(ProcessingInstructionGroup))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ProcessingInstructionGroup)item);
            }
            else if (type == typeof(ManagedMissingValuesRepresentation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedMissingValuesRepresentation)item);
            }
            else if (type == typeof(ManagedDateTimeRepresentation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedDateTimeRepresentation)item);
            }
            else if (type == typeof(ManagedNumericRepresentation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedNumericRepresentation)item);
            }
            else if (type == typeof(ManagedScaleRepresentation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedScaleRepresentation)item);
            }
            else if (type == typeof(ManagedTextRepresentation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedTextRepresentation)item);
            }
            else if (type == typeof(ManagedRepresentationGroup))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedRepresentationGroup)item);
            }
            else if (type == typeof(ManagedRepresentationScheme))
            {
                body = ((Ddi32Serializer)serializer).Serialize((ManagedRepresentationScheme)item);
            }
            else if (type == typeof(ClassificationCorrespondenceTable))
            {
                // The classification, unit type, other material and measurement types, and
                // InformationClassification, are serialized without the cast, so they use
                // overloads reachable through Ddi33Serializer; WeightingMethodology and the
                // geographic types return to the cast form.
                body = serializer.Serialize((ClassificationCorrespondenceTable)item);
            }
            else if (type == typeof(ClassificationFamily))
            {
                body = serializer.Serialize((ClassificationFamily)item);
            }
            else if (type == typeof(ClassificationIndex))
            {
                body = serializer.Serialize((ClassificationIndex)item);
            }
            else if (type == typeof(ClassificationItem))
            {
                body = serializer.Serialize((ClassificationItem)item);
            }
            else if (type == typeof(ClassificationLevel))
            {
                body = serializer.Serialize((ClassificationLevel)item);
            }
            else if (type == typeof(ClassificationSeries))
            {
                body = serializer.Serialize((ClassificationSeries)item);
            }
            else if (type == typeof(StatisticalClassification))
            {
                body = serializer.Serialize((StatisticalClassification)item);
            }
            else if (type == typeof(UnitType))
            {
                body = serializer.Serialize((UnitType)item);
            }
            else if (type == typeof(UnitTypeGroup))
            {
                body = serializer.Serialize((UnitTypeGroup)item);
            }
            else if (type == typeof(UnitTypeScheme))
            {
                body = serializer.Serialize((UnitTypeScheme)item);
            }
            else if (type == typeof(OtherMaterial))
            {
                // Here an OtherMaterial is itself the fragment's body, which is separate from the
                // item-level OtherMaterials that GetDdi32FragmentRepresentation appends.
                body = serializer.Serialize33((OtherMaterial)item);
            }
            else if (type == typeof(OtherMaterialGroup))
            {
                body = serializer.Serialize((OtherMaterialGroup)item);
            }
            else if (type == typeof(OtherMaterialScheme))
            {
                body = serializer.Serialize((OtherMaterialScheme)item);
            }
            else if (type == typeof(Measurement))
            {
                body = serializer.Serialize((Measurement)item);
            }
            else if (type == typeof(MeasurementGroup))
            {
                body = serializer.Serialize((MeasurementGroup)item);
            }
            else if (type == typeof(MeasurementScheme))
            {
                body = serializer.Serialize((MeasurementScheme)item);
            }
            else if (type == typeof(MeasurementActivity))
            {
                body = serializer.Serialize((MeasurementActivity)item);
            }
            else if (type == typeof(InformationClassification))
            {
                body = serializer.Serialize((InformationClassification)item);
            }
            else if (type == typeof(WeightingMethodology))
            {
                // WeightingMethodology has a branch only in this builder; the other two throw for
                // it.
                body = ((Ddi32Serializer)serializer).Serialize((WeightingMethodology)item);
            }
            else if (type == typeof(GeographicLocation))
            {
                body = ((Ddi32Serializer)serializer).Serialize((GeographicLocation)item);
            }
            else if (type == typeof(GeographicLocationScheme))
            {
                body = ((Ddi32Serializer)serializer).Serialize((GeographicLocationScheme)item);
            }
            else
            {
                // Any runtime type not listed, including subclasses of listed types, throws
                // InvalidOperationException.
                throw new InvalidOperationException("Unknown item of type " + type.FullName);
            }

            // As in the other LINQ builder, a null body would leave a Fragment holding only its
            // xmlns:r attribute.
            if (body != null)
            {
                fragment.Add(body);
            }

            return fragment;
        }

        // Strips the HTML tags from the input string
        public static string StripHTML(this string inputString)
        {
            // Worked example: "<p>Hi <b>there</b></p>" has four matches and becomes "Hi there".
            // Any text from a '<' to the next '>' on the same line is removed, so "a < b > c"
            // becomes "a  c", while "1 < 2" with no later '>' is returned unchanged.
            if (string.IsNullOrEmpty(inputString))
            {
                // Null and empty both map to string.Empty, so the result is never null; calling
                // this on a null string reference is legal, because an extension method is a
                // static call.
                return string.Empty;
            }
            // Every non-overlapping match of the pattern is removed. Text outside tags, including
            // entities such as &amp;, is kept as it is.
            return Regex.Replace(inputString, HTML_TAG_PATTERN, string.Empty);
        }
    }
}
