/*
 * Turns repository items into Solr search fields. GetDeclaredFields lists the fields an index may
 * hold. IndexItem reads values straight off a single item, choosing what to emit by which
 * interfaces and classes the item implements. IndexItemWithContext uses a repository client to
 * fetch related items, controlled-vocabulary terms and ancestors, and adds their text and
 * identities. Multilingual values from both methods pass through AddMultilingualField, which
 * writes one field per language by appending "_" and the language key to the field name, so
 * declared text fields are filled under suffixed names such as "name_en".
 */
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// This class provides method for indexing Items
    /// </summary>
    [Export(typeof(IItemIndexer))]
    public class DdiItemIndexer : IItemIndexer
    {
        /// <summary>
        /// Gets the unique ID of the item indexer.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get { return "Renbetra DDI External Indexer"; } }
        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <value>The version.</value>
        public int Version { get { return 1; } }

        /// <summary>
        /// GetDeclaredFields - This method returns List of DeclaredField objects- which encapsulate
        ///                     all fields that need to be supported in Solr to support all external indexed fields.
        /// </summary>
        /// <returns>A list of DeclaredFields</returns>
        public List<DeclaredField> GetDeclaredFields()
        {
            // Builds the full field schema in a fixed order. Each Name here must match a name
            // written by IndexItem or IndexItemWithContext, or with a language suffix added to it
            // by AddMultilingualField; renaming one side without the other breaks the link.
            List<DeclaredField> result = new List<DeclaredField>();

            DeclaredField field;

            // The first four fields identify the exact item version; versionDate alone carries
            // SearchUiWeight 1000.
            field = new DeclaredField { DisplayLabel = "Item Identity", Name = "compositeId", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.None };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Item Version", Name = "itemVersion", FieldType = CustomFieldType.Integer, IsStructured = true, SearchUiType = SearchUiFacetType.None };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Item Type", Name = "itemType", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.None };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Item Version Date", Name = "versionDate", FieldType = CustomFieldType.Date, IsStructured = true, SearchUiType = SearchUiFacetType.None, SearchUiWeight = 1000 };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Deprecated item state", Name = "deprecated", FieldType = CustomFieldType.Boolean };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Repository internal id", Name = "rowid", FieldType = CustomFieldType.Integer };
            result.Add(field);

            // DOI, uri and userIds receive the three buckets IndexItem sorts an item's user
            // identifiers into, keyed on the identifier's Type.
            field = new DeclaredField { DisplayLabel = "DOI", Name = "DOI", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Item URI", Name = "uri", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "User ID", Name = "userIds", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // Name is the only field with UseNGram set, and its DefaultWeight of 2.0 is the
            // highest in this list.
            field = new DeclaredField { DisplayLabel = "Name", Name = "name", FieldType = CustomFieldType.GeneralText, UseNGram = true, IsStructured = true, DefaultWeight = 2.0, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Label", Name = "label", FieldType =  CustomFieldType.GeneralText, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);


            field = new DeclaredField { DisplayLabel = "Description", Name = "description", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // The dc_ text fields and the dc_ list fields are filled from an item's Dublin Core
            // metadata when it implements IDublinCoreDescribable.
            field = new DeclaredField { DisplayLabel = "Title", Name = "dc_title", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Subtitle", Name = "dc_subtitle", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Subject", Name = "dc_subject", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Identifiers", Name = "dc_identifiers", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Creators", Name = "dc_creators", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Contributors", Name = "dc_contributors", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Publishers", Name = "dc_publishers", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);


            field = new DeclaredField { DisplayLabel = "Abstract", Name = "abstract", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Purpose", Name = "purpose", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // Subjects and keywords are stored as raw coded values; the _cv variants below hold
            // the resolved, multilingual category text found through the controlled vocabulary.
            field = new DeclaredField { DisplayLabel = "Subjects", Name = "subjects", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Keywords", Name = "keywords", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // subjects_cv and keywords_cv are written only by ProcessCoverageWithControlledValues,
            // which IndexItemWithContext calls for studies.
            field = new DeclaredField { DisplayLabel = "Subjects (controlled vocabulary)", Name = "subjects_cv", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Keywords (controlled vocabulary)", Name = "keywords_cv", FieldType = CustomFieldType.GeneralText, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // Question text and interview instructions use weight 0.8, while custom fields and
            // extra text use 0.5. Fields without DefaultWeight keep whatever default DeclaredField
            // supplies.
            field = new DeclaredField { DisplayLabel = "Question Text", Name = "questionText", FieldType = CustomFieldType.GeneralText, DefaultWeight = 0.8, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);



            field = new DeclaredField { DisplayLabel = "Interview Instructions", Name = "interviewInstructions", FieldType = CustomFieldType.GeneralText, DefaultWeight = 0.8, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);


            field = new DeclaredField { DisplayLabel = "Custom Fields - String", Name = "customFieldString", FieldType = CustomFieldType.String, DefaultWeight = 0.5, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Custom Fields - Multilingual String", Name = "customFieldMultilingualString", FieldType = CustomFieldType.GeneralText, DefaultWeight = 0.5, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // extraText gathers labels and names from related items in IndexItemWithContext, for
            // example the category labels of a question's code list.
            field = new DeclaredField { DisplayLabel = "Extra Related Text", Name = "extraText", FieldType = CustomFieldType.GeneralText, DefaultWeight = 0.5, SearchUiType = SearchUiFacetType.Keyword };
            result.Add(field);

            // parentIds holds full versioned identities of ancestors, and versionlessParentIds
            // holds agency:identifier pairs, so a search can match any version of a parent.
            field = new DeclaredField { DisplayLabel = "Parent Identities", Name = "parentIds", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.None };
            result.Add(field);

            field = new DeclaredField { DisplayLabel = "Parent Identities without versions", Name = "versionlessParentIds", FieldType = CustomFieldType.String, IsStructured = true, SearchUiType = SearchUiFacetType.None };
            result.Add(field);

            // A new list is built on every call, so callers may modify the result freely.
            return result;
        }

        /// <summary>
        /// IndexItem - this method returns a List of CustomFieldValue indicating what values should be stored
        ///             and under what name for a particular item. The CustomFieldValue data structure
        ///             will be used to add fields when processing the index request.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>A list of custom fields and values.</returns>
        public List<ItemIndexValue> IndexItem(IVersionable item)
        {
            // A null item yields an empty list rather than null, so callers can always iterate the
            // result.
            List<ItemIndexValue> result = new List<ItemIndexValue>();

            if (item == null)
            {
                return result;
            }

            // compositeId holds the full identity string and itemVersion holds only its version
            // number, so a version can be matched on its own.
            ItemIndexValue value = new ItemIndexValue { Name = "compositeId", StringValue = item.CompositeId.ToString() };
            result.Add(value);

            value = new ItemIndexValue { Name = "itemVersion", StringValue = item.CompositeId.Version.ToString() };
            result.Add(value);

            value = new ItemIndexValue { Name = "itemType", StringValue = item.ItemType.ToString() };
            result.Add(value);

            // The "s" format with invariant culture gives a sortable yyyy-MM-ddTHH:mm:ss text,
            // whatever the server's locale.
            value = new ItemIndexValue { Name = "versionDate", StringValue = item.VersionDate.ToString("s", CultureInfo.InvariantCulture) };
            result.Add(value);

            // Each list is created only when its first entry arrives, so a null list later means
            // "emit no field" rather than an empty field.
            List<string> dois = null;
            List<string> uris = null;
            List<string> userIds = null;

            foreach (var userId in item.UserIds)
            {
                // Type is compared ignoring case, so "doi" and "DOI" both go to dois. A null Type
                // never compares equal, so such an identifier falls through to userIds.
                if (string.Compare(userId.Type, "DOI", true) == 0)
                {
                    if (dois == null) dois = new List<string>();
                    dois.Add(userId.Identifier);
                }
                else if (string.Compare(userId.Type, "uri", true) == 0)
                {
                    if (uris == null) uris = new List<string>();
                    uris.Add(userId.Identifier);
                }
                else
                {
                    if (userIds == null) userIds = new List<string>();
                    userIds.Add(userId.Identifier);
                }
            }

            // Each bucket is added as a single multi-valued field, and only when it holds at least
            // one identifier.
            if (dois != null)
            {
                value = new ItemIndexValue { Name = "DOI", StringValues = dois };
                result.Add(value);
            }

            if (uris != null)
            {
                value = new ItemIndexValue { Name = "uri", StringValues = uris };
                result.Add(value);
            }

            if (userIds != null)
            {
                value = new ItemIndexValue { Name = "userIds", StringValues = userIds };
                result.Add(value);
            }

            // ItemName, Label and Description each become one field per language, for example
            // "label_en" and "label_fr".
            IDescribable describable = item as IDescribable;
            if (describable != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("name", describable.ItemName);
                result.AddRange(results);
                results = AddMultilingualField("label", describable.Label);
                result.AddRange(results);
                results = AddMultilingualField("description", describable.Description);
                result.AddRange(results);
            }

            // OtherMaterial descriptions are also written under description_<lang>. If the item is
            // also IDescribable, both blocks add entries with the same names.
            OtherMaterial omat = item as OtherMaterial;
            if (omat != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("description", omat.Description);
                result.AddRange(results);
            }

            // The title, subtitle and subject are multilingual. The identifier and agent lists
            // below become single multi-valued string fields, added only when non-empty.
            IDublinCoreDescribable dcItem = item as IDublinCoreDescribable;
            if (dcItem != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("dc_title", dcItem.DublinCoreMetadata.Title);
                result.AddRange(results);
                results = AddMultilingualField("dc_subtitle", dcItem.DublinCoreMetadata.SubTitle);
                result.AddRange(results);
                results = AddMultilingualField("dc_subject", dcItem.DublinCoreMetadata.Subject);
                result.AddRange(results);
                if (dcItem.DublinCoreMetadata.Identifiers.Count > 0)
                {
                    value = new ItemIndexValue { Name = "dc_identifiers", StringValues = dcItem.DublinCoreMetadata.Identifiers.Select(x => x.Identifier).ToList() };
                    result.Add(value);
                }
                if (dcItem.DublinCoreMetadata.Contributors.Count > 0)
                {
                    // Contributors and publishers are cast to Contributor to reach DisplayLabel. A
                    // cast that fails gives null here, and reading DisplayLabel from it throws.
                    value = new ItemIndexValue { Name = "dc_contributors", StringValues = dcItem.DublinCoreMetadata.Contributors.Select(x => (x as Contributor).DisplayLabel).ToList() };
                    result.Add(value);
                }

                if(dcItem.DublinCoreMetadata.Creators.Count > 0)
                {
                    value = new ItemIndexValue { Name = "dc_creators", StringValues = dcItem.DublinCoreMetadata.Creators.Select(x=>x.DisplayLabel).ToList() };
                    result.Add(value);

                }

                if (dcItem.DublinCoreMetadata.Publishers.Count > 0)
                {
                    value = new ItemIndexValue { Name = "dc_publishers", StringValues = dcItem.DublinCoreMetadata.Publishers.Select(x=>(x as Contributor).DisplayLabel).ToList() };
                    result.Add(value);
                }
               
            }

            // Organizations put their ItemName into the label_<lang> fields. The else branch is
            // reached only for items that are not Organization.
            Organization org = item as Organization;
            if (org != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("label", org.ItemName);
                result.AddRange(results);          
            }

            else
            {
                Individual individual = item as Individual;
                if (individual != null)
                {

                    // An individual has a single display label, so it is stored under the fixed
                    // English field name "label_en" rather than through AddMultilingualField.
                    result.Add(new ItemIndexValue { Name = "label_en", StringValue = individual.DisplayLabel });
                }
            }

            // Studies contribute abstract and purpose per language, plus the raw coded values of
            // their topical coverage subjects and keywords.
            StudyBase study = item as StudyBase;
            if (study != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("abstract", study.StudyAbstract);
                result.AddRange(results);
                results = AddMultilingualField("purpose", study.Purpose);
                result.AddRange(results);
                // The null and count checks mean a study without subjects adds no "subjects" field
                // at all.
                if (study.Coverage.TopicalCoverage.Subjects != null && study.Coverage.TopicalCoverage.Subjects.Count > 0)
                {
                    List<string> subjects = study.Coverage.TopicalCoverage.Subjects.Select(x => x.Value).ToList();
                    ItemIndexValue subjectValue = new ItemIndexValue { Name = "subjects", StringValues = subjects };
                    result.Add(subjectValue);
                }

                if (study.Coverage.TopicalCoverage.Keywords != null && study.Coverage.TopicalCoverage.Keywords.Count > 0)
                {
                    List<string> keywords = study.Coverage.TopicalCoverage.Keywords.Select(x => x.Value).ToList();
                    ItemIndexValue keywordsValue = new ItemIndexValue { Name = "keywords", StringValues = keywords };
                    result.Add(keywordsValue);
                }
            }

            // Custom fields are merged across the whole item: all String values go into one
            // customFieldString list, and all GeneralText values into one multilingual string.
            if (item.CustomFields.Count > 0)
            {
                List<string> stringValues = null;
                MultilingualString multilingualStrings = null;
                foreach (CustomField field in item.CustomFields)
                {
                    // Null entries in the custom field collection are skipped.
                    if (field == null) continue;
                    // Only String and GeneralText value types are indexed; any other ValueType
                    // matches no case and is dropped.
                    switch (field.ValueType)
                    {
                        case CustomFieldType.String:
                            if (stringValues == null) stringValues = new List<string>();
                            stringValues.Add(field.StringValue);
                            break;
                        case CustomFieldType.GeneralText:
                            if (multilingualStrings == null) multilingualStrings = new MultilingualString();
                            // Merging lets several GeneralText custom fields fold into one
                            // MultilingualString before it is split into per-language fields
                            // below.
                            multilingualStrings.Merge(field.MultilingualStringValue, true);
                            break;
                    }
                }

                if (stringValues != null)
                {
                    value = new ItemIndexValue { Name = "customFieldString", StringValues = stringValues };
                    result.Add(value);
                }

                if (multilingualStrings != null)
                {
                    IEnumerable<ItemIndexValue> results = AddMultilingualField("customFieldMultilingualString", multilingualStrings);
                    result.AddRange(results);
                }
            }

            // The checks form an else-if chain, so at most one of Question, QuestionGrid,
            // QuestionBlock and Measurement contributes here, tested in that order.
            Question question = item as Question;
            if (question != null)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("questionText", question.QuestionText);
                result.AddRange(results);
                results = AddMultilingualField("interviewInstructions", question.InterviewerInstructions);
                result.AddRange(results);
            }
            else
            {
                QuestionGrid grid = item as QuestionGrid;
                if (grid != null)
                {
                    IEnumerable<ItemIndexValue> results = AddMultilingualField("questionText", grid.QuestionText);
                    result.AddRange(results);
                    results = AddMultilingualField("interviewInstructions", grid.InterviewerInstructions);
                    result.AddRange(results);
                }
                else
                {
                    // Blocks and measurements have no question text, so they add only interview
                    // instructions.
                    QuestionBlock block = item as QuestionBlock;
                    if (block != null)
                    {
                        IEnumerable<ItemIndexValue> results = AddMultilingualField("interviewInstructions", block.InterviewerInstructions);
                        result.AddRange(results);
                    }
                    else
                    {
                        Measurement measure = item as Measurement;
                        if (measure != null)
                        {
                            IEnumerable<ItemIndexValue> results = AddMultilingualField("interviewInstructions", measure.InterviewerInstructions);
                            result.AddRange(results);
                        }
                    }
                }
            }
            // Fields appear in the order the blocks above run, so identity fields always come
            // first.
            return result;
        }

        /// <summary>
        /// Lazily yields one value per language entry, named fieldName + "_" + language key. The
        /// enumeration runs when a caller's AddRange consumes it, so multilingual must be non-null
        /// by then. An empty string yields nothing.
        /// </summary>
        private IEnumerable<ItemIndexValue> AddMultilingualField(string fieldName, MultilingualString multilingual)
        {
            foreach (KeyValuePair<string, string> valPair in multilingual)
            {
                string lang = valPair.Key;
                // For example, fieldName "dc_title" with entries en→"Health" and de→"Gesundheit"
                // yields dc_title_en and dc_title_de, each with its own text.
                ItemIndexValue value = new ItemIndexValue { Name = fieldName + "_" + lang, StringValue = valPair.Value };
                yield return value;
            }
        }

        /// <summary>
        /// IndexItemWithContext - this method returns a List of CustomFieldValue indicating what values should be stored
        ///             and under what name for a particular item. The CustomFieldValue data structure
        ///             will be used to add fields when processing the index request. In this method
        ///             an API client to the related repository is provided in the 
        ///             context of the indexer so that it can be used to retrieve related metadata
        ///             at index time. Example : to assist with catatlog search etc..
        /// </summary>
        /// <param name="client">The client.</param>
        /// <param name="item">The item.</param>
        /// <returns>List&lt;ItemIndexValue&gt;.</returns>
        public List<ItemIndexValue> IndexItemWithContext(RepositoryClientBase client, IVersionable item)
        {
            // As in IndexItem, a null item returns an empty list. For any other item, client must
            // be non-null, because it is called below without a check.
            List<ItemIndexValue> result = new List<ItemIndexValue>();

            if (item == null)
            {
                return result;
            }

            // Collects identities of related items so that their content can be fetched in one
            // GetItems batch call further down.
            Collection<IdentifierTriple> related = new Collection<IdentifierTriple>();

            if (item is Variable)
            {
                // Add question and question grid children for a variable
                related.Merge(item.GetChildren().Where(x => x.ItemType == DdiItemType.QuestionItem || x.ItemType == DdiItemType.QuestionGrid).Select(x => x.CompositeId));
            }

            StudyBase study = item as StudyBase;
            if (study != null)
            {
                // Add unit types for a study
                related.Merge(item.GetChildren().Where(x => x.ItemType == DdiItemType.Universe || x.ItemType == DdiItemType.Organization).Select(x => x.CompositeId));
                // Study coverage terms are resolved against their code lists here, adding
                // subjects_cv and keywords_cv values to result.
                ProcessCoverageWithControlledValues(result, study.Coverage, client);
            }

           
            Question question = item as Question;
            if (question != null)
            {
                // Code and classification identities from each code response domain are queued, so
                // their category labels end up in extraText.
                foreach (var rd in question.ResponseDomains)
                {
                    CodeDomain codeDomain = rd as CodeDomain;
                    if (codeDomain != null)
                    {
                        if (codeDomain.Codes != null)
                        {
                            related.Add(codeDomain.Codes.CompositeId);
                        }
                        if (codeDomain.Classification != null)
                        {
                            related.Add(codeDomain.Classification.CompositeId);
                        }
                    }
                }
            }

            QuestionGrid grid = item as QuestionGrid;
            if (grid != null)
            {
                foreach (var rd in grid.ResponseDomains)
                {
                    CodeDomain codeDomain = rd as CodeDomain;
                    if (codeDomain != null)
                    {
                        if (codeDomain.Codes != null)
                        {
                            related.Add(codeDomain.Codes.CompositeId);
                        }

                        if (codeDomain.Classification != null)
                        {
                            related.Add(codeDomain.Classification.CompositeId);
                        }
                    }
                }

                // Grid dimensions may carry their own code domains; each code list and
                // classification they reference is queued as well.
                foreach (QuestionGridDimension dim in grid.Dimensions)
                {
                    if (dim.CodeDomain != null && dim.CodeDomain.Codes != null)
                    {
                        related.Add(dim.CodeDomain.Codes.CompositeId);
                    }

                    if (dim.CodeDomain != null && dim.CodeDomain.Classification != null)
                    {
                        related.Add(dim.CodeDomain.Classification.CompositeId);
                    }
                }
            }

            // Concept children are queued for every item type except concept groups and schemes,
            // whose concepts are not folded into extraText.
            if (item.ItemType != DdiItemType.ConceptGroup && item.ItemType != DdiItemType.ConceptScheme)
            {
                related.Merge(item.GetChildren().Where(x => x.ItemType == DdiItemType.Concept).Select(x => x.CompositeId));
            }

            // allText gathers text from all related items across languages, and is written once as
            // extraText_<lang> after the loop.
            MultilingualString allText = new MultilingualString();
            ClassificationItem codeCategory = item as ClassificationItem;
            if (codeCategory != null)
            {
                // A classification item's own Value is stored under "en" before related text is
                // merged in.
                allText["en"] = codeCategory.Value;
            }

            // Children are not resolved (ChildReferenceProcessing.None), so each returned item
            // carries only its own content. Null entries are skipped.
            var relatedItems = client.GetItems(related, ChildReferenceProcessing.None);
            foreach (IVersionable ident in relatedItems)
            {
                if (ident == null)
                {
                    continue;
                }
                // Related questions and grids give question text and instructions under the same
                // field names IndexItem uses. Code lists, concepts, universes and organizations
                // feed allText.
                Question questionItem = ident as Question;
                if (questionItem != null)
                {
                    IEnumerable<ItemIndexValue> results = AddMultilingualField("questionText", questionItem.QuestionText);
                    result.AddRange(results);
                    results = AddMultilingualField("interviewInstructions", questionItem.InterviewerInstructions);
                    result.AddRange(results);
                }
                else
                {
                    QuestionGrid gridItem = ident as QuestionGrid;
                    if (gridItem != null)
                    {
                        IEnumerable<ItemIndexValue> results = AddMultilingualField("questionText", gridItem.QuestionText);
                        result.AddRange(results);
                        results = AddMultilingualField("interviewInstructions", gridItem.InterviewerInstructions);
                        result.AddRange(results);
                    }
                    else
                    {
                        CodeList codeListItem = ident as CodeList;
                        if (codeListItem != null)
                        {
                            // Batch get all categories in the code list.
                            Collection<IdentifierTriple> ids = codeListItem.GetChildren().Where(x => x.ItemType == DdiItemType.Category).Select(x => x.CompositeId).ToIdentifierCollection();
                            // Categories of the code list are fetched as lightweight descriptions
                            // in one call, and only their labels are merged.
                            foreach (var itemResult in client.GetRepositoryItemDescriptions(ids))
                            {
                                if (itemResult != null)
                                {
                                    allText.Merge(itemResult.Label);
                                }
                            }
                            // The code list has been handled, so the remaining type checks are
                            // skipped.
                            continue;
                        }
                        else
                        {
                            Concept concept = ident as Concept;
                            if (concept != null)
                            {
                                allText.Merge(concept.Label);
                                allText.Merge(concept.ItemName);
                            }
                            else
                            {
                                Universe universe = ident as Universe;
                                if (universe != null)
                                {
                                    allText.Merge(universe.Label);
                                    allText.Merge(universe.ItemName);
                                }
                                else
                                {
                                    Organization org = ident as Organization;
                                    if (org != null)
                                    {
                                        allText.Merge(org.ItemName);
                                        allText.Merge(org.Description);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // extraText is added only when some language has text, so an item with nothing related
            // adds no extraText fields.
            if (!allText.IsEmpty)
            {
                IEnumerable<ItemIndexValue> results = AddMultilingualField("extraText", allText);
                result.AddRange(results);
            }

            // The facet limits the ancestor search to groups, study units, physical instances,
            // instruments and statistical classifications.
            SetSearchFacet parentFacet = new SetSearchFacet();
            parentFacet.ItemTypes.Add(DdiItemType.Group);
            parentFacet.ItemTypes.Add(DdiItemType.StudyUnit);
            parentFacet.ItemTypes.Add(DdiItemType.PhysicalInstance);
            parentFacet.ItemTypes.Add(DdiItemType.Instrument);
            parentFacet.ItemTypes.Add(DdiItemType.StatisticalClassification);
            // Reverse traversal walks from the item up to the items that reference it, instead of
            // down to its children.
            parentFacet.ReverseTraversal = true;

            
            // The ancestor set is used three times: full ids, versionless ids and breadcrumb
            // descriptions.
            Collection<IdentifierTriple> ancestorIds = client.SearchTypedSet(item.CompositeId, parentFacet).ToIdentifierCollection();

            List<string> allParentIds = ancestorIds.Select(x => x.ToString()).ToList();


            // Version is dropped and duplicates are removed. For example, versions 1 and 2 of
            // group agency:abc give two parentIds entries but a single "agency:abc" here.
            List<string> versionlessParentIds = ancestorIds.Select(x => x.AgencyId + ":" + x.Identifier.ToString()).Distinct().ToList();

            // Both parent fields are always added, even when no ancestors are found, in which case
            // their lists are empty.
            result.Add(new ItemIndexValue { Name = "parentIds", StringValues = allParentIds });
            result.Add(new ItemIndexValue { Name = "versionlessParentIds", StringValues = versionlessParentIds });

            // Each ancestor description becomes a breadcrumb holding its label, type and both
            // forms of its id.
            var breadcrumbItems = client.GetRepositoryItemDescriptions(ancestorIds);

            List<object> parentItems = new List<object>();
            foreach (RepositoryItemMetadata itemBreadcrumb in breadcrumbItems)
            {
                if (itemBreadcrumb == null) continue;
                ParentBreadcrumbModel parent = new ParentBreadcrumbModel();
                parent.Label = itemBreadcrumb.Label;
                // Ancestors without a label fall back to their item name so that the breadcrumb
                // still shows readable text.
                if (parent.Label.IsEmpty)
                {
                    parent.Label = itemBreadcrumb.ItemName;
                }
                parent.ItemType = itemBreadcrumb.ItemType;
                parent.Id = itemBreadcrumb.CompositeId.ToString();
                parent.IdWithoutVersion = itemBreadcrumb.AgencyId + ":" + itemBreadcrumb.Identifier.ToString();
                parentItems.Add(parent);
            }

            // Breadcrumbs are stored as object values and added only when at least one ancestor
            // description came back.
            if (parentItems.Count > 0)
            {

                result.Add(new ItemIndexValue { Name = "breadcrumbs", ObjectValues = parentItems });
            }
      
            return result;
        }

        /// <summary>
        /// Tag any related control vocab subject and keyword terms for each group
        /// </summary>
        /// <param name="results">Results list</param>
        /// <param name="coverage">Coverage element</param>
        /// <param name="client">RepositoryClient</param>

        private void ProcessCoverageWithControlledValues(List<ItemIndexValue> results, Coverage coverage, RepositoryClientBase client)
        {
            // Now handle finding terms in control vocabs and application into solr for faceting
            if (coverage.TopicalCoverage.Subjects.Count > 0)
            {
                // All resolved subject terms are merged into one MultilingualString, so the output
                // holds one subjects_cv field per language and not one per subject.
                MultilingualString subjectFacet = new MultilingualString();
                foreach (CodeValue subject in coverage.TopicalCoverage.Subjects)
                {
                    // A term that cannot be resolved returns null and is skipped; the remaining
                    // subjects still contribute.
                    MultilingualString term = ProcessCodeValueText(subject, client);
                    if (term != null)
                    {
                        subjectFacet.Merge(term);
                    }
                }

                // Nothing is added when no subject resolved to category text.
                if (!subjectFacet.IsEmpty)
                {
                    IEnumerable<ItemIndexValue> values = AddMultilingualField("subjects_cv", subjectFacet);
                    results.AddRange(values);
                }
            }

            // Keywords follow the same steps as subjects, but write keywords_cv.
            if (coverage.TopicalCoverage.Keywords.Count > 0)
            {
                MultilingualString keywords = new MultilingualString();
                foreach (CodeValue subject in coverage.TopicalCoverage.Keywords)
                {
                    MultilingualString term = ProcessCodeValueText(subject, client);
                    if (term != null)
                    {
                        keywords.Merge(term);
                    }
                }

                if (!keywords.IsEmpty)
                {
                    IEnumerable<ItemIndexValue> values = AddMultilingualField("keywords_cv", keywords);
                    results.AddRange(values);
                }
            }
        }

        /// <summary>
        /// Resolves a coded value to the text of its category. It finds the code list from the
        /// value's agency, id and version, fetches it with directly referenced children, and
        /// matches the code whose Value equals the coded value. Returns null whenever any step
        /// finds nothing.
        /// </summary>
        private MultilingualString ProcessCodeValueText(CodeValue codeValue, RepositoryClientBase client)
        {
            // A value lacking a complete code list reference cannot be resolved, so null is
            // returned before any repository call.
            IdentifierTriple codeListTriple = GetIdFromCodeValue(codeValue);
            if (codeListTriple == null)
            {
                return null;
            }

            CodeList codeList = null;
            try
            {
                // An item that is not a CodeList turns into null through the as cast and is
                // handled by the null check below.
                codeList = client.GetItem(codeListTriple, ChildReferenceProcessing.DirectlyReferenced) as CodeList;
            }
            catch(Exception)
            {
                // A failed fetch is logged as a warning, and the term is skipped instead of
                // failing the whole indexing call.
                Logger.Instance.Log.Warn($"Could not find codelist {codeListTriple} in repository.");
                return null;
            }
            
            if (codeList == null)
            {
                return null;
            }

            // GetFlattenedCodes is searched, so codes nested at any level can match. The first
            // code with an equal Value wins.
            Code code = codeList.GetFlattenedCodes().FirstOrDefault(x => x.Value == codeValue.Value);
            // A category is used only when its Label is non-null. Its name, label and description
            // are then merged into one multilingual value.
            if (code?.Category?.Label != null)
            {
                MultilingualString value = new MultilingualString();
                value.Merge(code.Category.ItemName);
                value.Merge(code.Category.Label);
                value.Merge(code.Category.Description);

                return value;
            }
            return null;
        }

        private static IdentifierTriple GetIdFromCodeValue(CodeValue cv)
        {
            // All three parts of the reference must be non-blank. Otherwise null tells
            // ProcessCodeValueText to skip this value.
            if (string.IsNullOrWhiteSpace(cv.CodeListAgency) || string.IsNullOrWhiteSpace(cv.CodeListId) || string.IsNullOrWhiteSpace(cv.CodeListVersion))
            {
                return null;
            }

            // The parts are joined as agency:id:version, for example agency "int.example", id
            // "topics" and version "1" give "int.example:topics:1". The out value is returned
            // without checking TryParse's result.
            IdentifierTriple.TryParse($"{cv.CodeListAgency}:{cv.CodeListId}:{cv.CodeListVersion}", out IdentifierTriple codeListTriple);
            return codeListTriple;
        }

        /// <summary>
        /// check to see if an item type should be indexed.
        /// </summary>
        /// <param name="itemType">Type of the item.</param>
        /// <returns>True, if the item type supported, False otherwise.</returns>
        public bool SupportsItem(Guid itemType)
        {
            // Every item type is accepted, so this indexer is offered all items.
            return true;
        }
    }
}
