/*
 * Turns DDI versionable items into flat search-index records and full-text extracts, and converts
 * items to and from their DDI 3.1, 3.2 and 3.3 XML forms. Each Get...Properties method walks one
 * item and tests its runtime type to decide which fields to read. It emits records tagged with the
 * caller's row id, a property name and a position counter, which private helpers share by ref.
 * GetRepresentation serializes an item. The GetItem overloads work out the XML format, unwrap a
 * "Fragment" element, dispatch on the item-type Guid to a format-specific deserializer, reattach
 * other-material data and clear the dirty flag. The class keeps no fields, so every call builds
 * and returns its own collections, and the type-metadata methods delegate to DdiItemType.
 */
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// The MEF Export attribute lets a composition container supply this class wherever an
    /// IItemFormatter import is requested. Because the class has no fields, nothing carries over
    /// from one call to the next; each method works only on its arguments and the lists it creates.
    /// </summary>
    [Export(typeof(IItemFormatter))]
    public class DdiItemFormatter : IItemFormatter
    {
        /// <summary>
        /// Builds one multilingual index record for each culture that has a value, for each text
        /// property of the item. The properties are appended in a fixed order: Dublin Core or
        /// describable text, then type-specific text, then qualifying custom fields, then the
        /// version rationale. A single position counter runs through the whole method, so positions
        /// are unique and ascending within the returned list for this row id.
        /// </summary>
        public List<AdvancedIndexMultilingualRecord> GetMultilingualProperties(IVersionable item, long rowId)
        {
            List<AdvancedIndexMultilingualRecord> texts = new List<AdvancedIndexMultilingualRecord>();
            // The counter starts at 0 and each helper advances it once per record it adds. For
            // example, a label with en-US and fr values followed by a one-culture description
            // yields positions 0, 1 and 2.
            int position = 0;

            // Items with Dublin Core metadata take their title, description and the like from that
            // metadata, so from IDescribable only the Label is added. Items without Dublin Core
            // fall to the else branch, which indexes the IDescribable description, name and label
            // instead. At most one of these two branches runs.
            if (item is IDublinCoreDescribable dcItem)
            {
                // Emits the Dublin Core fields first, so they take the lowest positions for Dublin
                // Core items.
                AddDcMultilingualString(rowId, dcItem.DublinCoreMetadata, ref position, texts);
                if (item is IDescribable dItem)
                {
                    AddMultilingualString(rowId, dItem.Label, "label", ref position, texts);
                }
            }
            else if (item is IDescribable dItem)
            {
                AddMultilingualString(rowId, dItem.Description, "description", ref position, texts);
                AddMultilingualString(rowId, dItem.ItemName, "name", ref position, texts);
                AddMultilingualString(rowId, dItem.Label, "label", ref position, texts);
            }

            // This if/else-if chain is independent of the one above, so an item can get both
            // general and type-specific records. Only the first matching type in the chain
            // contributes here.
            if (item is Organization org)
            {
                // Organization adds its name, legal name, abbreviation and description under their
                // own property names, appended after any records from the describable branch
                // above.
                AddMultilingualString(rowId, org.ItemName, "name", ref position, texts);
                AddMultilingualString(rowId, org.LegalName, "legalName", ref position, texts);
                AddMultilingualString(rowId, org.Abbreviation, "abbreviation", ref position, texts);
                AddMultilingualString(rowId, org.Description, "description", ref position, texts);
            }
            else if (item is Individual ind)
            {
                // Individuals have no single multilingual name, so one is built from their name
                // entries and indexed like any other name string.
                MultilingualString mstr = new MultilingualString();

                // Each entry becomes First, a space and Last, and the entries are joined with ",
                // ". Two entries (Ana, Diaz) and (Li, Wei) give "Ana Diaz, Li Wei". A null First
                // or Last concatenates as empty text, so a single entry with both missing gives "
                // ", which the whitespace test below rejects.
                string fullName = string.Join(", ", ind.Names.Select(x => x.First + " " + x.Last));
                if (!string.IsNullOrWhiteSpace(fullName))
                {
                    // The built name is stored under the fixed en-US culture key, whatever
                    // language the parts are in.
                    mstr["en-US"] = fullName;
                }

                // When no value was set above, the helper finds no cultures to emit, and the
                // position counter is left unchanged.
                AddMultilingualString(rowId, mstr, "name", ref position, texts);
                AddMultilingualString(rowId, ind.Description, "description", ref position, texts);
            }
            else if (item is Concept concept)
            {
                // Each synonym is a separate multilingual string, and every one of its cultures
                // becomes a record under the same "synonym" name. The positions distinguish the
                // records.
                foreach (MultilingualString syn in concept.Synonyms)
                {
                    AddMultilingualString(rowId, syn, "synonym", ref position, texts);
                }
            }
            else if (item is StudyBase studyBase)
            {
                // Study abstract and purpose are indexed only through this branch. Any other
                // StudyBase text comes from the describable or Dublin Core path above.
                AddMultilingualString(rowId, studyBase.StudyAbstract, "abstract", ref position, texts);
                AddMultilingualString(rowId, studyBase.Purpose, "purpose", ref position, texts);
            }

            // Custom fields are indexed under the string form of their DefinedTypeId rather than a
            // fixed name, so searches can target a specific field definition. A field whose
            // defined type id is null or Guid.Empty is skipped, because it would have no usable
            // property name.
            foreach (CustomField customField in item.CustomFields)
            {
                // Multilingual custom values are indexed culture by culture. A null
                // MultilingualStringValue is excluded here, before it can reach the helper's loop.
                if (customField.ValueType == CustomFieldType.MultilingualText && customField.MultilingualStringValue != null &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    AddMultilingualString(rowId, customField.MultilingualStringValue, customField.DefinedTypeId.ToString(), ref position, texts);
                }
                else if (customField.ValueType == CustomFieldType.String && !string.IsNullOrWhiteSpace(customField.StringValue) &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    // A plain string custom value is wrapped in a new multilingual string under
                    // en-US, so it takes the same record path as multilingual values. Blank or
                    // whitespace-only strings are excluded by the condition above.
                    MultilingualString mstr = new MultilingualString();
                    mstr["en-US"] = customField.StringValue;
                    AddMultilingualString(rowId, mstr, customField.DefinedTypeId.ToString(), ref position, texts);
                }
            }

            // Version rationale is added last and only when it is set and reports a value, so
            // items without one add nothing at the end of the list.
            if (item.VersionRationale != null && item.VersionRationale.HasValue)
            {
                AddMultilingualString(rowId, item.VersionRationale, "versionRationale", ref position, texts);
            }

            return texts;
        }

        /// <summary>
        /// Adds one record for each culture key that KeysWithValues returns, passing that culture
        /// and its text. Position is taken and then incremented per record, and because it is
        /// passed by ref the caller's counter moves with it. A string with no cultures adds nothing
        /// and leaves the counter as it was.
        /// </summary>
        private void AddMultilingualString(long rowId, MultilingualString mstring, string name, ref int position, List<AdvancedIndexMultilingualRecord> texts)
        {
            foreach (string culture in mstring.KeysWithValues)
            {
                AdvancedIndexMultilingualRecord record = new AdvancedIndexMultilingualRecord(rowId, name, position++, mstring[culture], culture);
                texts.Add(record);
            }
        }

        /// <summary>
        /// Emits thirteen scalar Dublin Core fields in a fixed order, then the names of creators,
        /// contributors and publishers. Role codes and affiliations are not indexed here; roles are
        /// emitted as code values by GetCodeValueProperties. The license field is named
        /// "dctermsLicense", unlike the "dc" prefix of the others, so searches must use that exact
        /// name.
        /// </summary>
        private void AddDcMultilingualString(long rowId, DublinCore item, ref int position, List<AdvancedIndexMultilingualRecord> texts)
        {
            AddMultilingualString(rowId, item.Title, "dcTitle", ref position, texts);
            AddMultilingualString(rowId, item.SubTitle, "dcSubTitle", ref position, texts);
            AddMultilingualString(rowId, item.AlternateTitle, "dcAlternateTitle", ref position, texts);
            AddMultilingualString(rowId, item.Subject, "dcSubjects", ref position, texts);
            AddMultilingualString(rowId, item.Description, "dcDescription", ref position, texts);
            AddMultilingualString(rowId, item.Type, "dcType", ref position, texts);
            AddMultilingualString(rowId, item.Format, "dcFormat", ref position, texts);
            AddMultilingualString(rowId, item.Source, "dcSource", ref position, texts);
            AddMultilingualString(rowId, item.Relation, "dcRelation", ref position, texts);
            AddMultilingualString(rowId, item.Coverage, "dcCoverage", ref position, texts);
            AddMultilingualString(rowId, item.Rights, "dcRights", ref position, texts);
            AddMultilingualString(rowId, item.AccessRights, "dcAccessRights", ref position, texts);
            AddMultilingualString(rowId, item.License, "dctermsLicense", ref position, texts);

            // Each creator, contributor and publisher name is indexed culture by culture under one
            // shared property name per list. Several people in one list therefore produce several
            // records with the same name and different positions.
            foreach (Contributor contributor in item.Creators)
            {
                AddMultilingualString(rowId, contributor.Name, "dcCreator", ref position, texts);
            }
            foreach (ContributorWithRoles contributor in item.Contributors)
            {
                AddMultilingualString(rowId, contributor.Name, "dcContributor", ref position, texts);
            }
            foreach (ContributorWithRoles contributor in item.Publishers)
            {
                AddMultilingualString(rowId, contributor.Name, "dcPublisher", ref position, texts);
            }
        }

        /// <summary>
        /// Produces numeric index records only from custom fields of type Number that hold a value
        /// and have a non-empty defined type id. The property name is the id's string form.
        /// Position counts only the records actually added, so fields that are skipped leave no
        /// gaps.
        /// </summary>
        public List<AdvancedIndexNumericRecord> GetNumericProperties(IVersionable item, long rowId)
        {
            List<AdvancedIndexNumericRecord> texts = new List<AdvancedIndexNumericRecord>();
            int position = 0;

            foreach (CustomField customField in item.CustomFields)
            {
                if (customField.ValueType == CustomFieldType.Number && customField.NumberValue.HasValue &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    // NumberValue is nullable, and HasValue was checked above, so reading .Value
                    // here cannot fail.
                    AdvancedIndexNumericRecord record = new AdvancedIndexNumericRecord(rowId, customField.DefinedTypeId.ToString(), position++, customField.NumberValue.Value);
                    texts.Add(record);
                }
            }

            return texts;
        }

        /// <summary>
        /// Produces locator records from the item's user ids and, for studies and resource
        /// packages, from grant numbers. Position counts every record added in either part, so
        /// grant-number positions continue after the user-id ones.
        /// </summary>
        public List<AdvancedIndexLocatorRecord> GetLocatorProperties(IVersionable item, long rowId)
        {
            List<AdvancedIndexLocatorRecord> locators = new List<AdvancedIndexLocatorRecord>();
            int position = 0;

            // Each user id can yield up to two records, both named by its Type: the identifier
            // first, then the version. A user id of type "doi" with identifier "10/abc" and
            // version "2" gives records at positions 0 and 1, both under "doi". A blank Type
            // yields nothing for that user id.
            foreach (UserId userId in item.UserIds)
            {
                if (!string.IsNullOrWhiteSpace(userId.Type) && !string.IsNullOrWhiteSpace(userId.Identifier))
                {
                    AdvancedIndexLocatorRecord record = new AdvancedIndexLocatorRecord(rowId, userId.Type, position++, userId.Identifier);
                    locators.Add(record);
                }

                // The version record needs only a non-blank Type and Version, so a user id with a
                // version but a blank identifier still adds this one record.
                if (!string.IsNullOrWhiteSpace(userId.Type) && !string.IsNullOrWhiteSpace(userId.Version))
                {
                    AdvancedIndexLocatorRecord record = new AdvancedIndexLocatorRecord(rowId, userId.Type, position++, userId.Version);
                    locators.Add(record);
                }
            }

            // Study and resource-package funding lists are read the same way, but through
            // different property names, so only one branch can apply to an item. Null entries and
            // blank grant numbers are skipped, and they do not consume a position.
            if (item is StudyBase studyBase)
            {
                foreach (FundingInformation fundingSource in studyBase.FundingSources)
                {
                    if (fundingSource != null && !string.IsNullOrWhiteSpace(fundingSource.GrantNumber))
                    {
                        AdvancedIndexLocatorRecord record = new AdvancedIndexLocatorRecord(rowId, "grantNumber", position++, fundingSource.GrantNumber);
                        locators.Add(record);
                    }
                }
            }
            else if (item is ResourcePackage resourcePackage)
            {
                foreach (FundingInformation fundingSource in resourcePackage.FundingInformations)
                {
                    if (fundingSource != null && !string.IsNullOrWhiteSpace(fundingSource.GrantNumber))
                    {
                        AdvancedIndexLocatorRecord record = new AdvancedIndexLocatorRecord(rowId, "grantNumber", position++, fundingSource.GrantNumber);
                        locators.Add(record);
                    }
                }
            }

            return locators;
        }

        /// <summary>
        /// Indexes only custom Boolean fields whose value is true, with the defined type id string
        /// as the name. Because false values add no record, a search for "field is true" works by
        /// presence alone.
        /// </summary>
        public List<AdvancedIndexBooleanRecord> GetBooleanProperties(IVersionable item, RepositoryItem repositoryItem, long rowId)
        {
            List<AdvancedIndexBooleanRecord> texts = new List<AdvancedIndexBooleanRecord>();
            int position = 0;

            foreach (CustomField customField in item.CustomFields)
            {
                // The comparison with true accepts only a stored true. A field that is false, or
                // has no value, adds nothing and consumes no position.
                if (customField.ValueType == CustomFieldType.Boolean && customField.BooleanValue == true &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    AdvancedIndexBooleanRecord record = new AdvancedIndexBooleanRecord(rowId, customField.DefinedTypeId.ToString(), position++, true);
                    texts.Add(record);
                }
            }

            return texts;
        }

        /// <summary>
        /// Produces timestamp records from custom DateTime fields, the item's temporal coverage,
        /// and type-specific dates. The coverage section and the type chain are separate checks, so
        /// a covered item of a listed type gets records from both. One counter runs through all
        /// three sections.
        /// </summary>
        public List<AdvancedIndexTimestampRecord> GetTimestampProperties(IVersionable item, RepositoryItem repositoryItem, long rowId)
        {
            List<AdvancedIndexTimestampRecord> timestamps = new List<AdvancedIndexTimestampRecord>();
            int position = 0;

            foreach (CustomField customField in item.CustomFields)
            {
                // DateValue is nullable, and a null value is excluded before .Value is read below.
                if (customField.ValueType == CustomFieldType.DateTime && customField.DateValue != null &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    // AddDateTimeProperties receives position by value, so the counter is advanced
                    // here in the caller with the post-increment.
                    AddDateTimeProperties(rowId, customField.DefinedTypeId.ToString(), position++, customField.DateValue.Value, timestamps);
                }
            }

            // Every item exposing coverage contributes its temporal coverage dates, named
            // "temporalCoverage". Each date specification may add one record for a single date or
            // two for a range.
            if (item is IHasCoverage hasCoverage)
            {
                foreach (DateSpecification dateSpec in hasCoverage.Coverage.TemporalCoverage.Dates)
                {
                    AddDateSpecificationProperties(rowId, "temporalCoverage", ref position, dateSpec, timestamps);
                }
            }

            // Only the first matching type in this chain adds its dates. Each helper call skips a
            // missing date without advancing the position.
            if (item is ClassificationCorrespondenceTable cct)
            {
                // The correspondence table's own floating-map date comes first, followed by a
                // validFrom and validTo pair for each map in list order.
                AddDateProperties(rowId, "floatingMap", ref position, cct.FloatingMap, timestamps);
                foreach (ClassificationMap map in cct.Maps)
                {
                    AddDateProperties(rowId, "validFrom", ref position, map.ValidFrom, timestamps);
                    AddDateProperties(rowId, "validTo", ref position, map.ValidTo, timestamps);
                }
            }
            else if (item is ClassificationIndex ci)
            {
                // The release date comes first, then a validFrom and validTo for each index entry,
                // so a release date plus two entries uses at most five positions.
                AddDateProperties(rowId, "releaseDate", ref position, ci.ReleaseDate, timestamps);
                foreach (ClassificationIndexEntry entry in ci.Entries)
                {
                    AddDateProperties(rowId, "validFrom", ref position, entry.ValidFrom, timestamps);
                    AddDateProperties(rowId, "validTo", ref position, entry.ValidTo, timestamps);
                }
            }
            else if (item is ClassificationItem classItem)
            {
                // Classification items index their validity pair first, then one "caseLawDate" per
                // case law that has a convertible date.
                AddDateProperties(rowId, "validFrom", ref position, classItem.ValidFrom, timestamps);
                AddDateProperties(rowId, "validTo", ref position, classItem.ValidTo, timestamps);

                foreach (CaseLaw caseLaw in classItem.CaseLaws)
                {
                    AddDateProperties(rowId, "caseLawDate", ref position, caseLaw.CaseLawDate, timestamps);
                }
            }
            else if (item is DataCollection dc)
            {
                // Both the collection date and the collection frequency of every event go through
                // the date-specification helper. A single date or a date range on either one is
                // indexed under the matching name.
                foreach (CollectionEvent ce in dc.CollectionEvents)
                {
                    AddDateSpecificationProperties(rowId, "dataCollectionDate", ref position, ce.DataCollectionDate, timestamps);
                    AddDateSpecificationProperties(rowId, "dataCollectionFrequency", ref position, ce.DataCollectionFrequency, timestamps);
                }
            }
            else if (item is PhysicalInstance pi)
            {
                AddDateProperties(rowId, "dataFileVersionDate", ref position, pi.DataFileVersionDate, timestamps);
            }
            else if (item is StatisticalClassification sc)
            {
                AddDateProperties(rowId, "releaseDate", ref position, sc.ReleaseDate, timestamps);
                AddDateProperties(rowId, "terminationDate", ref position, sc.TerminationDate, timestamps);
            }
            else if (item is StudyBase studyBase)
            {
                // Embargo dates can be single dates or ranges. Authorization dates are plain dates
                // and go straight to AddDateProperties.
                foreach (Embargo embargo in studyBase.Embargos)
                {
                    AddDateSpecificationProperties(rowId, "embargo", ref position, embargo.Date, timestamps);
                }
                foreach (AuthorizationSource source in studyBase.AuthorizationSources)
                {
                    AddDateProperties(rowId, "authorizationSource", ref position, source.AuthorizationDate, timestamps);
                }
            }

            return timestamps;
        }

        /// <summary>
        /// Expands a date specification: a single Date wins over a DateRange when both are set. A
        /// range adds its start and end as two records with the same name. For example, at position
        /// 4 a range gives start 4 and end 5, and the caller's counter is left at 6. A null
        /// specification adds nothing.
        /// </summary>
        private void AddDateSpecificationProperties(long rowId, string name, ref int position, DateSpecification? dateSpec, List<AdvancedIndexTimestampRecord> timestamps)
        {
            if (dateSpec == null)
                return;

            if (dateSpec.Date != null)
            {
                // Only when Date is null is the range consulted, so a set single date hides any
                // range on the same specification.
                AddDateProperties(rowId, name, ref position, dateSpec.Date, timestamps);
            }
            else if (dateSpec.DateRange != null)
            {
                // Start and end are converted separately, so a range with an open or unconvertible
                // end adds only its start record.
                AddDateProperties(rowId, name, ref position, dateSpec.DateRange.StartDate, timestamps);
                AddDateProperties(rowId, name, ref position, dateSpec.DateRange.EndDate, timestamps);
            }
        }

        /// <summary>
        /// Converts a DDI Date through GetDateTime and adds one record. Position is incremented
        /// only when a record is actually added, because both early returns happen before the
        /// increment. A null Date, or one that does not convert, leaves the counter untouched.
        /// </summary>
        private void AddDateProperties(long rowId, string name, ref int position, Date? date, List<AdvancedIndexTimestampRecord> timestamps)
        {
            if (date == null)
                return;

            DateTime? dateTime = date.GetDateTime();

            if (dateTime == null)
                return;

            AddDateTimeProperties(rowId, name, position++, dateTime.Value, timestamps);
        }

        /// <summary>
        /// Adds a single record at the given position. Position is a value parameter here, so
        /// advancing the counter is up to the caller.
        /// </summary>
        private void AddDateTimeProperties(long rowId, string name, int position, DateTime? dateTime, List<AdvancedIndexTimestampRecord> timestamps)
        {
            if (!dateTime.HasValue)
                return;

            AdvancedIndexTimestampRecord timestamp = new AdvancedIndexTimestampRecord(rowId, name, position, dateTime.Value);
            timestamps.Add(timestamp);
        }

        /// <summary>
        /// Produces code-value index records: custom vocabulary fields first, then groups, coverage
        /// and Dublin Core roles (each checked on its own), then one type-specific section chosen
        /// by an if/else-if chain that starts at Archive. Each AddCodeValueProperties call consumes
        /// exactly one position from the caller's counter, even when it adds no record or adds two
        /// (Value and OtherValue). Inside the call, the second record takes the next number
        /// locally.
        /// </summary>
        public List<AdvancedIndexCodeValueRecord> GetCodeValueProperties(IVersionable item, long rowId)
        {
            List<AdvancedIndexCodeValueRecord> cvs = new List<AdvancedIndexCodeValueRecord>();
            int position = 0;

            #region Custom Fields

            foreach (CustomField customField in item.CustomFields)
            {
                // The single-value check uses IsNullOrEmpty, so a whitespace-only value passes
                // here. AddCodeValueProperties then adds no record for it, though the position has
                // already been consumed.
                if (customField.ValueType == CustomFieldType.ControlledVocabularyValue && !string.IsNullOrEmpty(customField.StringValue) &&
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    // A new CodeValue is built from the field's plain string so that it can pass
                    // through the same record path as real code values.
                    CodeValue? codeValue = new CodeValue();
                    codeValue.Value = customField.StringValue;

                    // Code-list identity comes from the field's ControlledVocabularyId. Without
                    // one, the code value has no agency, id or version, so AddCodeValueProperties
                    // adds the record with null references.
                    if (customField.ControlledVocabularyId != null)
                    {
                        codeValue.CodeListAgency = customField.ControlledVocabularyId.AgencyId;
                        codeValue.CodeListId = customField.ControlledVocabularyId.Identifier.ToString();
                        codeValue.CodeListVersion = customField.ControlledVocabularyId.Version.ToString();
                    }

                    AddCodeValueProperties(rowId, customField.DefinedTypeId.ToString(), position++, codeValue, cvs);
                }

                else if (customField.ValueType == CustomFieldType.MultipleControlledVocabularyValues && 
                    customField.DefinedTypeId != null && customField.DefinedTypeId != Guid.Empty)
                {
                    // For multi-valued vocabulary fields, values are de-duplicated with an
                    // ordinal, case-sensitive comparison, so "A" and "a" are both kept. The set is
                    // local to this field, so the same value in two different fields is indexed
                    // under both.
                    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                    foreach (CodeValue codeValue in customField.MultipleCodeValues)
                    {
                        // Blank entries are skipped before the duplicate check, so they neither
                        // enter the set nor consume a position.
                        if (CodeValue.IsNullOrWhiteSpace(codeValue))
                            continue;

                        // HashSet.Add returns false when the value is already present, so only the
                        // first occurrence of each value is indexed and later duplicates consume
                        // no position.
                        if (!seen.Add(codeValue.Value))
                            continue; // skip duplicates

                        // A copy is made so that filling in missing code-list identity below
                        // changes only what is indexed, not the CodeValue objects held in
                        // MultipleCodeValues.
                        CodeValue? cvToAdd = new CodeValue
                        {
                            Value = codeValue.Value,
                            Language = codeValue.Language,
                            CodeListId = codeValue.CodeListId,
                            CodeListName = codeValue.CodeListName,
                            CodeListAgency = codeValue.CodeListAgency,
                            CodeListVersion = codeValue.CodeListVersion,
                            CodeListUrn = codeValue.CodeListUrn
                        };

                        // Only fall back if required identity pieces are missing.
                        if (string.IsNullOrWhiteSpace(cvToAdd.CodeListAgency) ||
                            string.IsNullOrWhiteSpace(cvToAdd.CodeListId) ||
                            string.IsNullOrWhiteSpace(cvToAdd.CodeListVersion))
                        {
                            // When any of agency, id or version is blank, all three are replaced
                            // from the field's vocabulary id, not just the missing one. An entry
                            // with agency "ab", id "cl1" and a blank version therefore gets the
                            // field's agency and id as well. Without a vocabulary id, the
                            // incomplete values are kept.
                            if (customField.ControlledVocabularyId != null)
                            {
                                cvToAdd.CodeListAgency = customField.ControlledVocabularyId.AgencyId;
                                cvToAdd.CodeListId = customField.ControlledVocabularyId.Identifier.ToString();
                                cvToAdd.CodeListVersion = customField.ControlledVocabularyId.Version.ToString();
                            }
                        }

                        AddCodeValueProperties(rowId, customField.DefinedTypeId.ToString(), position++, cvToAdd, cvs);
                    }
                }
            }

            #endregion

            #region Item: Group

            // Groups add their group type, then their keywords and subjects. This check and the
            // two that follow are separate ifs, so an item matching several interfaces gets
            // records from each before the type chain runs.
            if (item is IVersionableGroup group)
            {
                AddCodeValueProperties(rowId, "typeOfGroup", position++, group.TypeOfGroup, cvs);

                foreach (CodeValue kwCodeValue in group.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kwCodeValue, cvs);
                }

                foreach (CodeValue subjCodeValue in group.Subjects)
                {
                    AddCodeValueProperties(rowId, "subject", position++, subjCodeValue, cvs);
                }
            }
            #endregion

            #region Item: IHasCoverage

            if (item is IHasCoverage hasCoverage)
            {
                // Coverage keywords and subjects use the same names as the group ones, so a group
                // that also has coverage can index "keyword" twice, from two sources, at different
                // positions.
                foreach (CodeValue kwCodeValue in hasCoverage.Coverage.TopicalCoverage.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kwCodeValue, cvs);
                }

                foreach (CodeValue subjCodeValue in hasCoverage.Coverage.TopicalCoverage.Subjects)
                {
                    AddCodeValueProperties(rowId, "subject", position++, subjCodeValue, cvs);
                }

                foreach (CountryCode countryCode in hasCoverage.Coverage.SpatialCoverage.CountryCodes)
                {
                    // A country code holds its code as a CodeValue in Value, which is what gets
                    // indexed here.
                    AddCodeValueProperties(rowId, "countryCode", position++, countryCode.Value, cvs);
                }
            }
            #endregion

            #region IDublinCoreDescribable

            if (item is IDublinCoreDescribable dcd)
            {
                // Only contributors and publishers carry roles; creators are a plain Contributor
                // list, so no creator roles are indexed. Each role of each person is a separate
                // call and position.
                foreach (ContributorWithRoles cwr in dcd.DublinCoreMetadata.Contributors)
                {
                    foreach (CodeValue role in cwr.Roles)
                    {
                        AddCodeValueProperties(rowId, "contributorRole", position++, role, cvs);
                    }
                }

                foreach (ContributorWithRoles cwr in dcd.DublinCoreMetadata.Publishers)
                {
                    foreach (CodeValue role in cwr.Roles)
                    {
                        AddCodeValueProperties(rowId, "publisherRole", position++, role, cvs);
                    }
                }

                foreach (CodeValue lang in dcd.DublinCoreMetadata.Languages)
                {
                    AddCodeValueProperties(rowId, "language", position++, lang, cvs);
                }

                foreach (InternationalIdentifier id in dcd.DublinCoreMetadata.Identifiers)
                {
                    // For each international identifier, only its managing agency code is indexed,
                    // under "managingAgency". The identifier text is not.
                    AddCodeValueProperties(rowId, "managingAgency", position++, id.ManagingAgency, cvs);
                }
            }
            #endregion

            #region Item:Archive

            // This if begins the type-specific chain: the else-if branches that follow attach to
            // it, so only the first matching type below contributes.
            if (item is Archive archive)
            {
                // Every holding-information block repeats the coverage, funding-role and
                // access-type extraction. An archive with two blocks therefore emits each kind
                // twice, in block order.
                foreach (HoldingInformation holdingInformation in archive.ArchiveSpecifics)
                {
                    foreach (CodeValue kwCodeValue in holdingInformation.Coverage.TopicalCoverage.Keywords)
                    {
                        AddCodeValueProperties(rowId, "keyword", position++, kwCodeValue, cvs);
                    }

                    foreach (CodeValue subjCodeValue in holdingInformation.Coverage.TopicalCoverage.Subjects)
                    {
                        AddCodeValueProperties(rowId, "subject", position++, subjCodeValue, cvs);
                    }

                    foreach (CountryCode countryCode in holdingInformation.Coverage.SpatialCoverage.CountryCodes)
                    {
                        AddCodeValueProperties(rowId, "countryCode", position++, countryCode.Value, cvs);
                    }

                    foreach (FundingInformation fundingInformation in holdingInformation.FundingInformations)
                    {
                        AddCodeValueProperties(rowId, "fundingRole", position++, fundingInformation.Role, cvs);
                    }

                    foreach (Access access in holdingInformation.DefaultAccess)
                    {
                        AddCodeValueProperties(rowId, "typeOfAccess", position++, access.TypeOfAccess, cvs);
                    }
                }

                foreach (LifecycleEvent le in archive.LifecycleEvents)
                {
                    AddCodeValueProperties(rowId, "typeOfLifecycleEvent", position++, le.EventType, cvs);
                }

                // Each software entry spends two positions, package then function, even when one
                // of them is null and adds nothing.
                foreach (Software s in archive.Software)
                {
                    AddCodeValueProperties(rowId, "softwarePackage", position++, s.SoftwarePackage, cvs);
                    AddCodeValueProperties(rowId, "softwareFunction", position++, s.Function, cvs);
                }
            }
            #endregion

            #region Item: ClassificationCorrespondenceTable

            else if (item is ClassificationCorrespondenceTable ct)
            {
                AddCodeValueProperties(rowId, "relationshipMapping", position++, ct.RelationshipMapping, cvs);
            }
            #endregion

            #region Item: ClassificationLevel

            else if (item is ClassificationLevel cl)
            {
                AddCodeValueProperties(rowId, "levelCodeStructure", position++, cl.LevelCodeStructure, cvs);
                AddCodeValueProperties(rowId, "levelTypeCode", position++, cl.LevelTypeCode, cvs);
            }
            #endregion

            #region Item: ClassificationSeries

            else if (item is ClassificationSeries cs)
            {
                AddCodeValueProperties(rowId, "seriesContext", position++, cs.SeriesContext, cvs);

                foreach (CodeValue kw in cs.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kw, cvs);
                }

                foreach (CodeValue sa in cs.SubjectAreas)
                {
                    AddCodeValueProperties(rowId, "subjectArea", position++, sa, cvs);
                }
            }
            #endregion

            #region Item: ConceptualComponent

            else if (item is ConceptualComponent cc)
            {
                foreach (CodeValue kw in cc.Coverage.TopicalCoverage.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kw, cvs);
                }

                foreach (CodeValue sa in cc.Coverage.TopicalCoverage.Subjects)
                {
                    AddCodeValueProperties(rowId, "subject", position++, sa, cvs);
                }
            }
            #endregion

            #region Item: CustomSequenceActivity

            else if (item is CustomSequenceActivity csa)
            {
                foreach (CodeValue tos in csa.TypeOfSequence)
                {
                    AddCodeValueProperties(rowId, "typeOfSequence", position++, tos, cvs);
                }
            }
            #endregion

            #region Item: DataCollection

            else if (item is DataCollection dataCollection)
            {
                foreach (CollectionEvent ce in dataCollection.CollectionEvents)
                {
                    // The null-conditional operator passes null when an event has no frequency.
                    // The helper then returns at once, but the position has already been consumed
                    // by the post-increment.
                    AddCodeValueProperties(rowId, "dataCollectionFrequency", position++, ce.DataCollectionFrequency?.IntendedFrequency, cvs);

                    foreach (DataCollectionItem dci in ce.ModesOfCollection)
                    {
                        AddCodeValueProperties(rowId, "typeOfModeOfCollection", position++, dci.CodedType, cvs);
                    }

                    foreach (DataCollectionItem dci in ce.CollectionSituations)
                    {
                        AddCodeValueProperties(rowId, "typeOfCollectionSituation", position++, dci.CodedType, cvs);
                    }

                    foreach (DataCollectionItem dci in ce.ActionsToMinimizeLosses)
                    {
                        AddCodeValueProperties(rowId, "typeOfActionToMinimizeLosses", position++, dci.CodedType, cvs);
                    }

                    foreach (DataSource dataSource in ce.DataSources)
                    {
                        AddCodeValueProperties(rowId, "typeOfDataSource", position++, dataSource.SourceType, cvs);
                    }
                }
            }
            #endregion

            #region Item: DataCollectionMethodology

            else if (item is DataCollectionMethodology dcm)
            {
                // All four methodology lists hold MethodologyItem and read the same
                // TypeOfMethodology property. Only the property name tells apart which list a code
                // came from.
                foreach (MethodologyItem methodItem in dcm.Methodology)
                {
                    AddCodeValueProperties(rowId, "typeOfMethodology", position++, methodItem.TypeOfMethodology, cvs);
                }

                foreach (MethodologyItem methodItem in dcm.TimeMethod)
                {
                    AddCodeValueProperties(rowId, "typeOfTimeMethod", position++, methodItem.TypeOfMethodology, cvs);
                }

                foreach (MethodologyItem methodItem in dcm.SamplingProcedure)
                {
                    AddCodeValueProperties(rowId, "typeOfSamplingProcedure", position++, methodItem.TypeOfMethodology, cvs);
                }

                foreach (MethodologyItem methodItem in dcm.DeviationFromSampleDesign)
                {
                    AddCodeValueProperties(rowId, "typeOfDeviationFromSampleDesign", position++, methodItem.TypeOfMethodology, cvs);
                }

                foreach (Software s in dcm.Software)
                {
                    AddCodeValueProperties(rowId, "softwarePackage", position++, s.SoftwarePackage, cvs);
                    AddCodeValueProperties(rowId, "softwareFunction", position++, s.Function, cvs);
                }
            }
            #endregion

            #region Item: GenerationInstructionCoding

            else if (item is GenerationInstructionCoding gic)
            {
                // A missing Aggregation yields null through the null-conditional operator, and
                // that adds nothing while still consuming one position.
                AddCodeValueProperties(rowId, "aggregationMethod", position++, gic.Aggregation?.Method, cvs);
            }
            #endregion

            #region Item: Individual

            else if (item is Individual ind)
            {
                // Only the type of each name is indexed here. The name text itself goes through
                // the multilingual and text-extract paths.
                foreach (IndividualName name in ind.Names)
                {
                    AddCodeValueProperties(rowId, "typeOfName", position++, name.TypeOfName, cvs);
                }

                foreach (CodeValue kw in ind.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kw, cvs);
                }
            }
            #endregion

            #region Item: InformationClassification

            else if (item is InformationClassification ic)
            {
                AddCodeValueProperties(rowId, "typeOfInformationClassification", position++, ic.InformationClassificationType, cvs);
                AddCodeValueProperties(rowId, "levelOfInformationClassification", position++, ic.LevelOfInformationClassification, cvs);
            }
            #endregion

            #region Item: Instrument

            else if (item is Instrument instrument)
            {
                AddCodeValueProperties(rowId, "typeOfInstrument", position++, instrument.Type, cvs);
            }
            #endregion

            #region Item: ManagedDateTimeRepresentation

            else if (item is ManagedDateTimeRepresentation mdtr)
            {
                AddCodeValueProperties(rowId, "dateTimeType", position++, mdtr.DateTimeType, cvs);
                AddCodeValueProperties(rowId, "genericOutputFormat", position++, mdtr.GenericOutputFormat, cvs);
                AddCodeValueProperties(rowId, "recommendedDataType", position++, mdtr.RecommendedDataType, cvs);
            }
            #endregion

            #region Item: ManagedNumericRepresentation

            else if (item is ManagedNumericRepresentation mnr)
            {
                AddCodeValueProperties(rowId, "numericType", position++, mnr.NumericType, cvs);
                AddCodeValueProperties(rowId, "genericOutputFormat", position++, mnr.GenericOutputFormat, cvs);
                AddCodeValueProperties(rowId, "recommendedDataType", position++, mnr.RecommendedDataType, cvs);
            }
            #endregion

            #region Item: ManagedScaleRepresentation

            else if (item is ManagedScaleRepresentation msr)
            {
                AddCodeValueProperties(rowId, "genericOutputFormat", position++, msr.GenericOutputFormat, cvs);
                AddCodeValueProperties(rowId, "recommendedDataType", position++, msr.RecommendedDataType, cvs);
                AddCodeValueProperties(rowId, "displayLayout", position++, msr.DisplayLayout, cvs);
            }
            #endregion

            #region Item: ManagedTextRepresentation

            else if (item is ManagedTextRepresentation mtr)
            {
                AddCodeValueProperties(rowId, "genericOutputFormat", position++, mtr.GenericOutputFormat, cvs);
                AddCodeValueProperties(rowId, "recommendedDataType", position++, mtr.RecommendedDataType, cvs);
            }
            #endregion

            #region Item: Measurement

            else if (item is Measurement measurement)
            {
                AddCodeValueProperties(rowId, "typeOfMeasurement", position++, measurement.TypeOfMeasurement, cvs);

                foreach (ResponseDomain responseDomain in measurement.ResponseDomains)
                {
                    // Measurements index their own type, then each response domain in order. The
                    // shared counter is passed by ref so the domain helper can advance it.
                    AddResponseDomainProperties(rowId, cvs, ref position, responseDomain);
                }
            }
            #endregion

            #region Item: MeasurementActivity

            else if (item is MeasurementActivity ma)
            {
                AddCodeValueProperties(rowId, "analysisUnit", position++, ma.AnalysisUnit, cvs);
                AddCodeValueProperties(rowId, "responseUnit", position++, ma.ResponseUnit, cvs);
            }
            #endregion

            #region Item: NCube

            else if (item is NCube nCube)
            {
                AddCodeValueProperties(rowId, "analysisUnit", position++, nCube.AnalysisUnit, cvs);
                AddCodeValueProperties(rowId, "sourceUnit", position++, nCube.SourceUnit, cvs);
            }
            #endregion

            #region Item: Organization

            else if (item is Organization organization)
            {
                foreach (CodeValue kw in organization.Keywords)
                {
                    AddCodeValueProperties(rowId, "keyword", position++, kw, cvs);
                }
            }
            #endregion

            #region Item: OtherMaterial

            else if (item is OtherMaterial om)
            {
                AddCodeValueProperties(rowId, "materialType", position++, om.MaterialType, cvs);
            }
            #endregion

            #region Item: PhysicalInstance

            else if (item is PhysicalInstance physicalInstance)
            {
                // Processing status and the creation-software codes sit under FileStructure, which
                // may be absent. The null-conditional chain then passes null, and the position is
                // still consumed.
                AddCodeValueProperties(rowId, "processingStatus", position++, physicalInstance.FileStructure?.ProcessingStatus, cvs);
                AddCodeValueProperties(rowId, "byteOrder", position++, physicalInstance.ByteOrder, cvs);
                AddCodeValueProperties(rowId, "softwarePackage", position++, physicalInstance.FileStructure?.CreationSoftware?.SoftwarePackage, cvs);
                AddCodeValueProperties(rowId, "softwareFunction", position++, physicalInstance.FileStructure?.CreationSoftware?.Function, cvs);
                AddCodeValueProperties(rowId, "typeOfInformationClassification", position++, physicalInstance.InformationClassificationType, cvs);
                AddCodeValueProperties(rowId, "levelOfInformationClassification", position++, physicalInstance.LevelOfInformationClassification, cvs);
            }
            #endregion

            #region Item: QualityStandard

            else if (item is QualityStandard qualityStandard)
            {
                foreach (ComplianceDefinition cd in qualityStandard.Definitions)
                {
                    AddCodeValueProperties(rowId, "externalComplianceCode", position++, cd.ExternalComplianceCode, cvs);
                }
            }
            #endregion

            #region Item: QualityStatement

            else if (item is QualityStatement qualityStatement)
            {
                foreach (QualityStatementItem qs in qualityStatement.Items)
                {
                    AddCodeValueProperties(rowId, "externalComplianceCode", position++, qs.ExternalComplianceCode, cvs);
                }
            }
            #endregion 

            #region Item: Question

            else if (item is Question question)
            {
                // Questions contribute only their response-domain codes, one helper call per
                // domain. The helper advances the shared counter by ref.
                foreach (ResponseDomain responseDomain in question.ResponseDomains)
                {
                    AddResponseDomainProperties(rowId, cvs, ref position, responseDomain);
                }
            }
            else if (item is QuestionActivity qa)
            {
                AddCodeValueProperties(rowId, "analysisUnit", position++, qa.AnalysisUnit, cvs);
                AddCodeValueProperties(rowId, "responseUnit", position++, qa.ResponseUnit, cvs);
            }

            #endregion

            #region Item: QuestionGrid

            else if (item is QuestionGrid questionGrid)
            {
                foreach (ResponseDomain responseDomain in questionGrid.ResponseDomains)
                {
                    AddResponseDomainProperties(rowId, cvs, ref position, responseDomain);
                }
            }
            #endregion

            #region Item: RepresentedVariable

            else if (item is RepresentedVariable rv)
            {
                // A represented variable has a single value representation, not a list. A null
                // representation returns from the helper without consuming positions.
                AddResponseDomainProperties(rowId, cvs, ref position, rv.ValueRepresentation);
            }
            #endregion

            #region Item: ResourcePackage

            else if (item is ResourcePackage resourcePackage)
            {
                AddCodeValueProperties(rowId, "typeOfResourcePackage", position++, resourcePackage.TypeOfResourcePackage, cvs);

                foreach (FundingInformation fundingInformation in resourcePackage.FundingInformations)
                {
                    AddCodeValueProperties(rowId, "fundingRole", position++, fundingInformation.Role, cvs);
                }
            }
            #endregion

            #region Item: StudyBase

            else if (item is StudyBase studyBase)
            {
                foreach (CodeValue au in studyBase.AnalysisUnits)
                {
                    AddCodeValueProperties(rowId, "analysisUnit", position++, au, cvs);
                }

                foreach (CodeValue kod in studyBase.KindsOfData)
                {
                    AddCodeValueProperties(rowId, "kindsOfData", position++, kod, cvs);
                }
                foreach (CodeValue gdf in studyBase.GeneralDataFormat)
                {
                    AddCodeValueProperties(rowId, "generalDataFormat", position++, gdf, cvs);
                }

                // The series statement is optional. Checking it first avoids reading Abbreviations
                // from a null statement.
                if (studyBase.SeriesStatement != null)
                {
                    foreach (CodeValue abb in studyBase.SeriesStatement.Abbreviations)
                    {
                        AddCodeValueProperties(rowId, "abbreviations", position++, abb, cvs);
                    }
                }

                foreach (FundingInformation fundingInformation in studyBase.FundingSources)
                {
                    AddCodeValueProperties(rowId, "fundingRole", position++, fundingInformation.Role, cvs);
                }

                // These three single-value codes come after all list-based study codes, so their
                // positions follow the last list entry.
                AddCodeValueProperties(rowId, "typeOfItem", position++, studyBase.TypeOfItem, cvs);
                AddCodeValueProperties(rowId, "typeOfInformationClassification", position++, studyBase.InformationClassificationType, cvs);
                AddCodeValueProperties(rowId, "levelOfInformationClassification", position++, studyBase.LevelOfInformationClassification, cvs);
            }
            #endregion

            #region Item: Variable

            else if (item is Variable variable)
            {
                AddCodeValueProperties(rowId, "role", position++, variable.Role, cvs);
                AddCodeValueProperties(rowId, "storageFormat", position++, variable.StorageFormat, cvs);

                // The active representation is handled last, so its domain codes follow the role
                // and storage format.
                AddResponseDomainProperties(rowId, cvs, ref position, variable.ActiveRepresentation);
            }
            #endregion

            #region Item: WeightingMethodology

            else if (item is WeightingMethodology wm)
            {
                AddCodeValueProperties(rowId, "typeOfWeightingMethodology", position++, wm.TypeOfWeightingMethodology, cvs);
            }
            #endregion

            return cvs;
        }

        /// <summary>
        /// Builds the optional code-list references and adds up to two records: one for Value and
        /// one for OtherValue. Both records get the same name and references. The position
        /// parameter is a local copy, so an OtherValue record takes position+1 without changing the
        /// caller's counter. A null code value adds nothing.
        /// </summary>
        private void AddCodeValueProperties(long rowId, string name, int position, CodeValue? codeValue, List<AdvancedIndexCodeValueRecord> cvs)
        {
            if (codeValue == null)
                return;

            string codeValueRef = null;
            string codeValueListRef = null;

            // The full reference is joined as agency:id:version only when all three are non-null.
            // Empty strings still count, so agency "ab", id "cl1" and version "1.0" give
            // "ab:cl1:1.0", and an empty version gives "ab:cl1:".
            if (codeValue.CodeListAgency != null && codeValue.CodeListId != null && codeValue.CodeListVersion != null)
            {
                codeValueRef = $"{codeValue.CodeListAgency}:{codeValue.CodeListId}:{codeValue.CodeListVersion}";
            }

            // The list reference leaves out the version, so records from different versions of the
            // same code list share it. With agency "ab" and id "cl1", it is "ab:cl1".
            if (codeValue.CodeListAgency != null && codeValue.CodeListId != null)
            {
                codeValueListRef = codeValue.CodeListAgency + ":" + codeValue.CodeListId;
            }

            // Value and OtherValue are each indexed only when not blank, so a code value can add
            // zero, one or two records.
            if (!string.IsNullOrWhiteSpace(codeValue.Value))
            {
                AdvancedIndexCodeValueRecord cv = new AdvancedIndexCodeValueRecord(rowId, name, position++, codeValue.Value, codeValueRef, codeValueListRef);
                cvs.Add(cv);
            }

            if (!string.IsNullOrWhiteSpace(codeValue.OtherValue))
            {
                AdvancedIndexCodeValueRecord cv = new AdvancedIndexCodeValueRecord(rowId, name, position++, codeValue.OtherValue, codeValueRef, codeValueListRef);
                cvs.Add(cv);
            }
        }

        /// <summary>
        /// ToList builds a new list, so callers can change what they get back without affecting
        /// DdiItemType.ItemTypes.
        /// </summary>
        public List<Guid> SupportedItems()
        {
            return DdiItemType.ItemTypes.ToList();
        }

        public bool SupportsItem(Guid itemType)
        {
            return DdiItemType.SupportsItemType(itemType);
        }

        /// <summary>
        /// Serializes an item to an XML string in the requested format. Guid.Empty means DDI 3.3.
        /// Any format Guid other than the three known ones returns null instead of throwing. The
        /// 3.3 and 3.2 paths build an XElement fragment; the 3.1 path builds an XmlNode inside a
        /// new XmlDocument.
        /// </summary>
        public string GetRepresentation(IVersionable item, Guid format)
        {
            if (format == Guid.Empty)
            {
                format = RepositoryFormats.Ddi33;
            }

            string xmlString = null;
            if (format == RepositoryFormats.Ddi33)
            {
                // A new serializer is created on each call, so no serializer state carries over
                // between items.
                Ddi33Serializer mySerializer = new Ddi33Serializer();
                XElement fragment = item.GetDdi33FragmentRepresentation(mySerializer);
                // XElement.ToString produces indented XML by default, so the 3.2 and 3.3 output
                // contains line breaks and indentation.
                xmlString = fragment.ToString();
            }
            else if (format == RepositoryFormats.Ddi32)
            {
                Ddi32Serializer mySerializer = new Ddi32Serializer();
                XElement fragment = item.GetDdi32FragmentRepresentation(mySerializer);
                xmlString = fragment.ToString();
            }
            else if (format == RepositoryFormats.Ddi31)
            {
                DDIWorkflowSerializer mySerializer = new DDIWorkflowSerializer();
                // XmlNode objects can only be created by an owning XmlDocument, so the 3.1
                // serializer is given an empty document to create the item's nodes in.
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                System.Xml.XmlNode itemNode = item.GetDdiFragmentRepresentation(mySerializer, xmlDoc);
                // OuterXml returns the item node with its children, not the surrounding document.
                xmlString = itemNode.OuterXml;
            }

            return xmlString;
        }

        public string GetLabelForItemType(Guid itemType)
        {
            return DdiItemType.GetLabelForItemType(itemType);
        }

        public string GetPluralLabelForItemType(Guid itemType)
        {
            return DdiItemType.GetPluralLabelForItemType(itemType);
        }

        public string GetEnglishPluralLabelForItemType(Guid itemType)
        {
            return DdiItemType.GetEnglishPluralLabelForItemType(itemType);
        }

        /// <summary>
        /// Builds full-text extract rows: each row holds the item's composite id and type, a
        /// DdiStringType code stored as an int, a culture and the text. Unlike the index methods,
        /// these rows have no position, and several texts can share a string type. User ids come
        /// first, then describable or Dublin Core text, type-specific text, custom fields, joined
        /// keywords and subjects, and the version rationale.
        /// </summary>
        public Collection<ItemTextExtract> GetTextExtract(IVersionable item)
        {
            Collection<ItemTextExtract> texts = new Collection<ItemTextExtract>();

            // Each non-null user id contributes its identifier under the "invariant" culture. Type
            // and version are not extracted here.
            if (item.UserIds != null && item.UserIds.Count > 0)
            {
                foreach (UserId id in item.UserIds)
                {
                    if (id != null)
                    {
                        ItemTextExtract nItem = new ItemTextExtract();
                        nItem.CompositeId = item.CompositeId;
                        nItem.ItemType = item.ItemType;
                        nItem.StringType = (int)DdiStringType.UserId;
                        nItem.Culture = "invariant";
                        nItem.Text = id.Identifier;
                        texts.Add(nItem);
                    }
                }
            }

            // As in GetMultilingualProperties, Dublin Core items take their descriptive text from
            // the metadata and add only the IDescribable label. Other describable items go through
            // the IDescribable overload.
            if (item is IDublinCoreDescribable dcd)
            {
                AddMultilingualString(item.CompositeId, item.ItemType, dcd.DublinCoreMetadata, texts);
                if (item is IDescribable d)
                {
                    AddMultilingualString(item.CompositeId, item.ItemType, d.Label, DdiStringType.Label, texts);
                }
            }
            else if (item is IDescribable dItem)
            {
                // The item type comes first here because the IDescribable overload takes its
                // parameters in the order item type, then composite id. The other overloads take
                // composite id first.
                AddMultilingualString(item.ItemType, item.CompositeId, dItem, texts);
            }

            if (item is Organization org)
            {
                AddMultilingualString(item.CompositeId, item.ItemType, org.ItemName, DdiStringType.ItemName, texts);
                AddMultilingualString(item.CompositeId, item.ItemType, org.Description, DdiStringType.Description, texts);
            }
            else if (item is Individual person)
            {
                // Names are joined the same way as in GetMultilingualProperties ("Ana Diaz, Li
                // Wei"), but assigned through Current instead of a fixed en-US key. The value is
                // assigned even when the join is empty.
                MultilingualString mstr = new MultilingualString();
                mstr.Current = string.Join(", ", person.Names.Select(x => x.First + " " + x.Last));
                AddMultilingualString(item.CompositeId, item.ItemType, mstr, DdiStringType.ItemName, texts);
                AddMultilingualString(item.CompositeId, item.ItemType, person.Description, DdiStringType.Description, texts);
            }

            else if (item is ClassificationItem ci)
            {
                // A classification item's Value is stored as a single invariant-culture row with
                // the Abstract string type. It is added without a blank check.
                ItemTextExtract pItem = new ItemTextExtract();
                pItem.CompositeId = item.CompositeId;
                pItem.ItemType = item.ItemType;
                pItem.StringType = (int)DdiStringType.Abstract;
                pItem.Culture = "invariant";
                pItem.Text = ci.Value;
                texts.Add(pItem);
            }
            else if (item is Concept concept)
            {
                foreach (MultilingualString mstring in concept.Synonyms)
                {
                    AddMultilingualString(concept.CompositeId, concept.ItemType, mstring, DdiStringType.Synonym, texts);
                }
            }
            else if (item is StudyBase studyBase)
            {
                AddMultilingualString(studyBase.CompositeId, studyBase.ItemType, studyBase.StudyAbstract, DdiStringType.Abstract, texts);
                // Purpose is stored with the same Abstract string type as the study abstract, so
                // the two cannot be told apart by string type.
                AddMultilingualString(studyBase.CompositeId, studyBase.ItemType, studyBase.Purpose, DdiStringType.Abstract, texts);
            }

            // Unlike the index methods, the custom field's DefinedTypeId is not required here.
            // Every multilingual or non-blank string custom value becomes text under the
            // CustomFieldValue string type.
            foreach (CustomField customField in item.CustomFields)
            {
                if (customField.ValueType == CustomFieldType.MultilingualText && customField.MultilingualStringValue != null)
                {
                    AddMultilingualString(item.CompositeId, item.ItemType, customField.MultilingualStringValue, DdiStringType.CustomFieldValue, texts);
                }
                else if (customField.ValueType == CustomFieldType.String && !string.IsNullOrWhiteSpace(customField.StringValue))
                {
                    ItemTextExtract pItem = new ItemTextExtract();
                    pItem.CompositeId = item.CompositeId;
                    pItem.ItemType = item.ItemType;
                    pItem.StringType = (int)DdiStringType.CustomFieldValue;
                    pItem.Culture = "invariant";
                    pItem.Text = customField.StringValue;
                    texts.Add(pItem);
                }
            }

            // Keywords and subjects are read only from the topical coverage of the five types
            // below. Both the coverage and its topical part must report HasValue, otherwise the
            // collections stay null and nothing is added.
            ObservableCollection<CodeValue> keywords = null;
            ObservableCollection<CodeValue> subjects = null;

            if (item is StudyUnit studyUnit)
            {
                if (studyUnit.Coverage != null && studyUnit.Coverage.HasValue && studyUnit.Coverage.TopicalCoverage.HasValue)
                {
                    keywords = studyUnit.Coverage.TopicalCoverage.Keywords;
                    subjects = studyUnit.Coverage.TopicalCoverage.Subjects;
                }
            }
            else if (item is Group group)
            {
                if (group.Coverage != null && group.Coverage.HasValue && group.Coverage.TopicalCoverage.HasValue)
                {
                    keywords = group.Coverage.TopicalCoverage.Keywords;
                    subjects = group.Coverage.TopicalCoverage.Subjects;
                }
            }
            else if (item is PhysicalInstance pi)
            {
                if (pi.Coverage != null && pi.Coverage.HasValue && pi.Coverage.TopicalCoverage.HasValue)
                {
                    keywords = pi.Coverage.TopicalCoverage.Keywords;
                    subjects = pi.Coverage.TopicalCoverage.Subjects;
                }
            }
            else if (item is LogicalProduct lp)
            {
                if (lp.Coverage != null && lp.Coverage.HasValue && lp.Coverage.TopicalCoverage.HasValue)
                {
                    keywords = lp.Coverage.TopicalCoverage.Keywords;
                    subjects = lp.Coverage.TopicalCoverage.Subjects;
                }
            }
            else if (item is DataCollection dataCollection)
            {
                if (dataCollection.Coverage != null && dataCollection.Coverage.HasValue && dataCollection.Coverage.TopicalCoverage.HasValue)
                {
                    keywords = dataCollection.Coverage.TopicalCoverage.Keywords;
                    subjects = dataCollection.Coverage.TopicalCoverage.Subjects;
                }
            }

            // All keyword values are joined into one comma-separated string, so a study with
            // keywords "health" and "income" gets a single row "health, income" rather than two
            // rows.
            if (keywords != null && keywords.Count > 0)
            {
                MultilingualString mstr = new MultilingualString();
                mstr.Current = string.Join(", ", keywords.Select(x => x.Value));
                AddMultilingualString(item.CompositeId, item.ItemType, mstr, DdiStringType.Keyword, texts);
            }

            // Subjects are joined the same way and stored under the Subject string type, separate
            // from the keyword row.
            if (subjects != null && subjects.Count > 0)
            {
                MultilingualString mstr = new MultilingualString();
                mstr.Current = string.Join(", ", subjects.Select(x => x.Value));
                AddMultilingualString(item.CompositeId, item.ItemType, mstr, DdiStringType.Subject, texts);
            }

            // The version rationale is added last, as a row per culture like any other
            // multilingual text.
            AddMultilingualString(item.CompositeId, item.ItemType, item.VersionRationale, DdiStringType.VersionRationale, texts);

            return texts;
        }

        /// <summary>
        /// Dublin Core text extraction: the title is stored as ItemName, and the subtitle,
        /// alternate title, subject and description get their own string types. The other scalar
        /// fields use Invariant as the string type, though each is still split by culture. For each
        /// creator, contributor and publisher, the name is added per culture and the affiliation as
        /// one invariant row; contributors and publishers also add the Value of each role code.
        /// </summary>
        private void AddMultilingualString(IdentifierTriple triple, Guid itemType, DublinCore item, Collection<ItemTextExtract> texts)
        {
            AddMultilingualString(triple, itemType, item.Title, DdiStringType.ItemName, texts);
            AddMultilingualString(triple, itemType, item.SubTitle, DdiStringType.SubTitle, texts);
            AddMultilingualString(triple, itemType, item.AlternateTitle, DdiStringType.AlternateTitle, texts);
            AddMultilingualString(triple, itemType, item.Subject, DdiStringType.Subject, texts);
            AddMultilingualString(triple, itemType, item.Description, DdiStringType.Description, texts);
            AddMultilingualString(triple, itemType, item.Type, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.Format, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.Source, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.Relation, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.Coverage, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.Rights, DdiStringType.Invariant, texts);
            AddMultilingualString(triple, itemType, item.AccessRights, DdiStringType.Invariant, texts);

            foreach (Contributor contributor in item.Creators)
            {
                AddMultilingualString(triple, itemType, contributor.Name, DdiStringType.Invariant, texts);
                // AddString skips a blank affiliation, so a person without one adds only name
                // rows.
                AddString(triple, itemType, contributor.Affiliation, DdiStringType.Invariant, texts);
            }
            foreach (ContributorWithRoles contributor in item.Contributors)
            {
                AddMultilingualString(triple, itemType, contributor.Name, DdiStringType.Invariant, texts);
                AddString(triple, itemType, contributor.Affiliation, DdiStringType.Invariant, texts);
                foreach (CodeValue cv in contributor.Roles)
                {
                    AddString(triple, itemType, cv.Value, DdiStringType.Invariant, texts);
                }
            }
            foreach (ContributorWithRoles contributor in item.Publishers)
            {
                AddMultilingualString(triple, itemType, contributor.Name, DdiStringType.Invariant, texts);
                AddString(triple, itemType, contributor.Affiliation, DdiStringType.Invariant, texts);
                foreach (CodeValue cv in contributor.Roles)
                {
                    AddString(triple, itemType, cv.Value, DdiStringType.Invariant, texts);
                }
            }
        }

        /// <summary>
        /// Adds description, name and label for any describable item. When the item also implements
        /// ISummaryText, its summary is added as Abstract.
        /// </summary>
        private void AddMultilingualString(Guid itemType, IdentifierTriple compositeId, IDescribable item, Collection<ItemTextExtract> texts)
        {
            AddMultilingualString(compositeId, itemType, item.Description, DdiStringType.Description, texts);
            AddMultilingualString(compositeId, itemType, item.ItemName, DdiStringType.ItemName, texts);
            AddMultilingualString(compositeId, itemType, item.Label, DdiStringType.Label, texts);
            if (item is ISummaryText description)
            {
                AddMultilingualString(compositeId, itemType, description.Summary, DdiStringType.Abstract, texts);
            }
        }

        /// <summary>
        /// Public helper that adds one extract row for each culture that KeysWithValues returns,
        /// copying the culture and its text into the row. A multilingual string with no cultures
        /// adds nothing.
        /// </summary>
        public void AddMultilingualString(IdentifierTriple triple, Guid itemType, MultilingualString mstring, DdiStringType stringType, Collection<ItemTextExtract> texts)
        {
            foreach (string culture in mstring.KeysWithValues)
            {
                ItemTextExtract item = new ItemTextExtract();
                item.CompositeId = triple;
                item.ItemType = itemType;
                item.StringType = (int)stringType;
                item.Culture = culture;
                item.Text = mstring[culture];
                texts.Add(item);
            }
        }

        /// <summary>
        /// Adds a single invariant-culture row for plain text. Null, empty or whitespace-only text
        /// adds nothing.
        /// </summary>
        public void AddString(IdentifierTriple triple, Guid itemType, string str, DdiStringType stringType, Collection<ItemTextExtract> texts)
        {
            if (string.IsNullOrWhiteSpace(str))
                return;

            ItemTextExtract item = new ItemTextExtract();
            item.CompositeId = triple;
            item.ItemType = itemType;
            item.StringType = (int)stringType;
            item.Culture = "invariant";
            item.Text = str;
            texts.Add(item);
        }

        /// <summary>
        /// Parses a stored XML string into an item. The format is taken from the argument or, when
        /// empty, from the namespace text in the string. A shared ItemCache is created when none is
        /// passed. Parsing then goes to the 3.3, 3.2 or 3.1 path, and only the 3.1 path receives
        /// the supplied notes. A null representation with an empty format skips detection and ends
        /// in the "Non-DDI item format" exception.
        /// </summary>
        public IVersionable GetItem(Guid itemType, string representation, Collection<Note> itemNotes, ItemCache itemCache = null, Guid format = default(Guid))
        {
            if (format == Guid.Empty && representation != null)
            {
                // The exact instance namespaces are tested before the bare version suffixes. A
                // string holding "ddi:instance:3_3" is therefore taken as 3.3 even if ":3_1"
                // appears somewhere else in it.
                if (representation.Contains("ddi:instance:3_3"))
                {
                    format = RepositoryFormats.Ddi33;
                }
                else if (representation.Contains("ddi:instance:3_2"))
                {
                    format = RepositoryFormats.Ddi32;
                }
                else if (representation.Contains("ddi:instance:3_1"))
                {
                    format = RepositoryFormats.Ddi31;
                }
                else if (representation.Contains(":3_1"))
                {
                    format = RepositoryFormats.Ddi31;
                }
                else if (representation.Contains(":3_2"))
                {
                    format = RepositoryFormats.Ddi32;
                }
                else if (representation.Contains(":3_3"))
                {
                    format = RepositoryFormats.Ddi33;
                }
                else
                {
                    // A string matching no marker cannot be parsed without an explicit format, so
                    // this throws instead of guessing.
                    throw new InvalidOperationException("Unknown XML namespace and no DDI item format specified.");
                }
            }

            if (itemCache == null)
            {
                // The cache is assigned to whichever deserializer is created below. Passing one
                // cache into several calls lets them share it.
                itemCache = new ItemCache();
            }

            IVersionable item = null;

            if (format == RepositoryFormats.Ddi33)
            {
                // XElement.Parse throws an XmlException on malformed input, so a bad
                // representation fails before any deserializer runs.
                XElement xEl = XElement.Parse(representation);
                Ddi33Deserializer deserializer = new Ddi33Deserializer();
                deserializer.ItemCache = itemCache;
                item = GetItem(itemType, xEl, deserializer);
            }
            else if (format == RepositoryFormats.Ddi32)
            {
                XElement xEl = XElement.Parse(representation);
                Ddi32Deserializer deserializer = new Ddi32Deserializer();
                deserializer.ItemCache = itemCache;
                item = GetItem(itemType, xEl, deserializer);
            }
            else if (format == RepositoryFormats.Ddi31)
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // The 3.1 path uses XmlDocument instead of XElement because its deserializer works
                // on System.Xml nodes.
                xmlDoc.LoadXml(representation);
                System.Xml.XmlElement xEl = xmlDoc.DocumentElement;
                DDIWorkflowDeserializer deserializer = new DDIWorkflowDeserializer();
                deserializer.ItemCache = itemCache;
                item = GetItem(itemType, xEl, itemNotes, deserializer);
            }
            else
            {
                // Reached when a format was passed but matches none of the three DDI formats.
                throw new InvalidOperationException("Non-DDI item format specified.");
            }

            return item;
        }

        /// <summary>
        /// Given a fragment of versioned DDI 3.2 XML, determine the item type and return it.
        /// </summary>
        public IVersionable GetItem(XElement fragment, Ddi32Deserializer deserializer)
        {
            // Determines the item type from the local name of the fragment's first child element,
            // so the namespace prefix does not matter. It then hands the whole fragment, wrapper
            // included, to the typed overload, which unwraps it again. An empty fragment or an
            // unknown element name throws.
            XElement firstChild = fragment.Elements().FirstOrDefault();
            if (firstChild == null)
                throw new InvalidOperationException("Invalid DDI 3.2 fragment found");

            string ddiItemType = firstChild.Name.LocalName;
            Guid itemType;
            // TryGetTypeForSchemaType maps the element name to an item-type Guid and returns false
            // when the name is not known.
            bool found = DdiItemType.TryGetTypeForSchemaType(ddiItemType, out itemType);
            if (found == false)
                throw new InvalidOperationException("Unknown item type in DDI fragment: " + ddiItemType);

            return GetItem(itemType, fragment, deserializer);
        }

        /// <summary>
        /// Given a fragment of versioned DDI 3.3 XML, determine the item type and return it.
        /// </summary>
        public IVersionable GetItem(XElement fragment, Ddi33Deserializer deserializer)
        {
            // Same lookup as the 3.2 version, but it ends in the 3.3 typed overload, which
            // dispatches over the 3.3 set of item types.
            XElement firstChild = fragment.Elements().FirstOrDefault();
            if (firstChild == null)
                throw new InvalidOperationException("Invalid DDI 3.3 fragment found");

            string ddiItemType = firstChild.Name.LocalName;
            Guid itemType;
            bool found = DdiItemType.TryGetTypeForSchemaType(ddiItemType, out itemType);
            if (found == false)
                throw new InvalidOperationException("Unknown item type in DDI fragment: " + ddiItemType);

            return GetItem(itemType, fragment, deserializer);
        }

        /// <summary>
        /// Given a fragment of DDI 3.1 Workflow XML, determine the item type and return it.
        /// </summary>
        public IVersionable GetItem(System.Xml.XmlNode fragment, DDIWorkflowDeserializer deserializer)
        {
            // For 3.1, FirstChild is read directly, so it is the first child node of any kind. Its
            // local name is looked up as the schema type, and the call continues with an empty
            // note collection.
            System.Xml.XmlNode firstChild = fragment.FirstChild;
            string ddiItemType = firstChild.LocalName;
            Guid itemType;
            bool found = DdiItemType.TryGetTypeForSchemaType(ddiItemType, out itemType);
            if (found == false)
                throw new InvalidOperationException("Unknown item type in DDI fragment: " + ddiItemType);

            return GetItem(itemType, fragment, new Collection<Note>(), deserializer);
        }

        /// <summary>
        /// Given an item type and a versioned DDI 3.1 Workflow element, initialize that object.
        /// </summary>
        public IVersionable GetItem(Guid itemType, System.Xml.XmlNode element, Collection<Note> itemNotes)
        {
            // Convenience overload that creates a new 3.1 deserializer for each call, so that
            // deserializer's ItemCache is whatever a new instance starts with.
            return GetItem(itemType, element, itemNotes, new DDIWorkflowDeserializer());
        }

        /// <summary>
        /// Given an item type and a versioned DDI 3.1 Workflow element, initialize that object.
        /// </summary>
        public IVersionable GetItem(Guid itemType, System.Xml.XmlNode element, Collection<Note> notes, DDIWorkflowDeserializer deserializer)
        {
            // DDI 3.1 dispatch. Notes and other materials carried in a "Fragment" wrapper are
            // gathered first. The item is then built by the deserializer method matching the type
            // Guid, and some of those methods also receive the notes. Other materials are then
            // merged in, matching notes are applied, and IsDirty is cleared.
            IVersionable item = null;

            Collection<OtherMaterial> otherMaterials = null;
            // Notes are merged into a new collection, so notes found in the fragment are added to
            // this method's copy and not to the collection the caller passed.
            Collection<Note> itemNotes = new Collection<Note>();
            itemNotes.Merge(notes);

            System.Xml.XmlNode node = element;

            // A "Fragment" wrapper may carry Note and OtherMaterial elements alongside the item.
            // The item itself is taken to be the wrapper's first child. Without the wrapper, the
            // element is the item.
            if (element.LocalName == "Fragment")
            {
                Collection<Note> notes2 = null;
                foreach (System.Xml.XmlNode subnode in element.ChildNodes)
                {
                    if ("Note" == subnode.LocalName)
                    {
                        // Collections are created only when a matching child appears. A null
                        // otherMaterials later means there is no other-material work to do.
                        if (notes2 == null)
                            notes2 = new Collection<Note>();
                        notes2.Add(deserializer.GetNoteType(subnode));
                    }
                    else if ("OtherMaterial" == subnode.LocalName)
                    {
                        if (otherMaterials == null)
                            otherMaterials = new Collection<OtherMaterial>();
                        otherMaterials.Add(deserializer.GetOtherMaterial(subnode));
                    }
                }
                // FirstChild is used as the item node without checking its kind or name.
                node = element.FirstChild;

                itemNotes.Merge(notes2);
            }

            // tempNotes is a separate copy of the merged notes, used below to find other-material
            // custom-field notes after the deserializer methods have run with itemNotes.
            Collection<Note> tempNotes = new Collection<Note>();
            tempNotes.Merge(itemNotes);

            // Dispatch compares the type Guid against each known DdiItemType in turn, and the
            // first match builds the item. This 3.1 list is shorter than the 3.2 and 3.3 lists,
            // and some 3.1 deserializer methods take the notes while others take only the node.
            if (itemType.Equals(DdiItemType.DataCollection))
            { 
                item = deserializer.GetDataCollection(node);           
            }
            else if (itemType.Equals(DdiItemType.DdiInstance))
            { 
                item = deserializer.GetDdiInstance(node);            
            }
            else if (itemType.Equals(DdiItemType.StudyUnit))
            { 
                item = deserializer.GetStudyUnit(node);            
            }
            else if (itemType.Equals(DdiItemType.Group))
            { 
                item = deserializer.GetGroup(node);            
            }
            else if (itemType.Equals(DdiItemType.ConceptualComponent))
            {
                item = deserializer.GetConceptualComponent(node);
            }
            else if (itemType.Equals(DdiItemType.ResourcePackage))
            { 
                item = deserializer.GetResourcePackage(node);            
            }
            else if (itemType.Equals(DdiItemType.OrganizationScheme))
            { 
                item = deserializer.GetOrganizationScheme(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.Organization))
            {
                item = deserializer.GetOrganization(node, itemNotes);
            }
            else if (itemType.Equals(DdiItemType.ConceptScheme))
            {
                item = deserializer.GetConceptScheme(node, itemNotes);
            }
            else if (itemType.Equals(DdiItemType.Concept))
            { 
                item = deserializer.GetConcept(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.UniverseScheme))
            { 
                item = deserializer.GetUniverseScheme(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.Universe))
            { 
                item = deserializer.GetUniverse(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.InterviewerInstructionScheme))
            { 
                item = deserializer.GetInterviewerInstructionScheme(node);            
            }
            else if (itemType.Equals(DdiItemType.Instruction))
            { 
                item = deserializer.GetInterviewerInstruction(node);            
            }
            else if (itemType.Equals(DdiItemType.ControlConstructScheme))
            { 
                item = deserializer.GetControlConstructScheme(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.ComputationItem))
            { 
                // ComputationItem is deserialized as an action activity; the 3.2 and 3.3 paths
                // make the same mapping.
                item = deserializer.GetActionActivity(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.IfThenElse))
            { 
                item = deserializer.GetIfElseActivity(node);            
            }
            else if (itemType.Equals(DdiItemType.Loop))
            {
                item = deserializer.GetCustomLoopActivity(node);            
            }
            else if (itemType.Equals(DdiItemType.QuestionConstruct))
            { 
                item = deserializer.GetQuestionActivity(node);            
            }
            else if (itemType.Equals(DdiItemType.RepeatUntil))
            { 
                item = deserializer.GetCustomUntilActivity(node);            
            }
            else if (itemType.Equals(DdiItemType.RepeatWhile))
            { 
                item = deserializer.GetCustomWhileActivity(node);            
            }
            else if (itemType.Equals(DdiItemType.Sequence))
            { 
                item = deserializer.GetSequenceActivity(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.StatementItem))
            { 
                item = deserializer.GetStatementActivity(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.QuestionScheme))
            { 
                item = deserializer.GetQuestionScheme(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.QuestionItem))
            { 
                item = deserializer.GetQuestion(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.CategoryScheme))
            { 
                item = deserializer.GetCategoryScheme(node);            
            }
            else if (itemType.Equals(DdiItemType.Category))
            { 
                item = deserializer.GetCategory(node);            
            }
            else if (itemType.Equals(DdiItemType.CodeList))
            { 
                // The 3.1 path builds a code list through GetCodeScheme, while the 3.2 and 3.3
                // paths call GetCodeList.
                item = deserializer.GetCodeScheme(node);            
            }
            else if (itemType.Equals(DdiItemType.Instrument))
            { 
                item = deserializer.GetInstrument(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.LogicalProduct))
            { 
                item = deserializer.GetLogicalProduct(node);            
            }
            else if (itemType.Equals(DdiItemType.VariableScheme))
            { 
                item = deserializer.GetVariableScheme(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.Variable))
            { 
                item = deserializer.GetVariable(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.VariableGroup))
            { 
                item = deserializer.GetVariableGroup(node);            
            }
            else if (itemType.Equals(DdiItemType.DataRelationship))
            { 
                item = deserializer.GetDataRelationship(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.LogicalRecord))
            { 
                item = deserializer.GetLogicalRecord(node);            
            }
            else if (itemType.Equals(DdiItemType.RecordRelationship))
            { 
                item = deserializer.GetRecordRelationship(node, itemNotes);            
            }
            else if (itemType.Equals(DdiItemType.PhysicalInstance))
            { 
                item = deserializer.GetPhysicalInstance(node);            
            }
            else if (itemType.Equals(DdiItemType.PhysicalDataProduct))
            { 
                item = deserializer.GetPhysicalDataProduct(node);            
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructureScheme))
            { 
                item = deserializer.GetPhysicalStructureScheme(node);            
            }
            else if (itemType.Equals(DdiItemType.RecordLayoutScheme))
            { 
                item = deserializer.GetRecordLayoutScheme(node);            
            }
            else if (itemType.Equals(DdiItemType.RecordLayout))
            { 
                item = deserializer.GetRecordLayout(node);            
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructure))
            { 
                item = deserializer.GetPhysicalStructure(node);            
            }
            else if (itemType.Equals(DdiItemType.QualityStatementScheme))
            {
                item = deserializer.GetQualityStatementScheme(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStatement))
            {
                item = deserializer.GetQualityStatement(node, itemNotes);
            }
            else if (itemType.Equals(DdiItemType.QualityStandard))
            {
                item = deserializer.GetQualityStandard(node, itemNotes);
            }
            else if (itemType.Equals(DdiItemType.Archive))
            {
                item = deserializer.GetArchive(node, itemNotes);
            }
            else
            {
                // An item type with no 3.1 branch throws with the raw Guid in the message. The 3.2
                // and 3.3 paths try to show a label instead.
                throw new InvalidOperationException("Supplied type is not a valid Ddi Object Type: " + itemType.ToString());
            }

            if (otherMaterials != null)
            {
                // Other materials from the wrapper are merged into the item's own list after the
                // item is built, since the item does not exist before dispatch.
                item.OtherMaterials.Merge<OtherMaterial>(otherMaterials);

                foreach (Note note in tempNotes)
                {
                    // Only notes with this predicate whose ObjectId equals the new item's
                    // composite id are applied. Notes about other items in the same fragment are
                    // ignored.
                    if (note.Predicate == "renbetra:OtherMaterialCustomField" && note.ObjectId.Equals(item.CompositeId))
                    {
                        deserializer.ProcessOtherMaterialNote(otherMaterials, note);
                    }
                }
            }

            // Clearing IsDirty after all properties have been set means the returned item starts
            // out unmodified, however many setters ran during loading.
            item.IsDirty = false;

            return item;
        }

        /// <summary>
        /// Given an item type and a versioned DDI element, initialize that object.
        /// </summary>
        public IVersionable GetItem(Guid itemType, XElement element, Ddi32Deserializer deserializer)
        {
            // DDI 3.2 dispatch. OtherMaterial elements inside a "Fragment" wrapper are collected
            // as raw XElements and deserialized only after the item exists. Custom fields for
            // those materials come from user attributes, which are then removed from the item.
            // Unknown types throw, with a label when one can be found.
            IVersionable item = null;

            Collection<XElement> otherMaterials = null;

            XElement node = element;

            if (element.Name.LocalName == "Fragment")
            {
                foreach (XElement subnode in element.Elements())
                {
                    if ("OtherMaterial" == subnode.Name.LocalName)
                    {
                        if (otherMaterials == null)
                            otherMaterials = new Collection<XElement>();
                        otherMaterials.Add(subnode);
                    }
                }
                // The first child element is used as the item, and an empty wrapper throws. Unlike
                // the 3.1 path, Note children are not collected here.
                node = element.Elements().FirstOrDefault();
                if (node == null)
                    throw new InvalidOperationException("No item in DDI fragment");
            }

            // The 3.2 list adds SubGroup, the conceptual, represented and managed-representation
            // types, group types, NCube, Individual and geographic types beyond what 3.1 supports.
            if (itemType.Equals(DdiItemType.DataCollection))
            {
                item = deserializer.GetDataCollection(node);
            }
            else if (itemType.Equals(DdiItemType.DdiInstance))
            {
                item = deserializer.GetDdiInstance(node);
            }
            else if (itemType.Equals(DdiItemType.StudyUnit))
            {
                item = deserializer.GetStudyUnit(node);
            }
            else if (itemType.Equals(DdiItemType.Group))
            {
                item = deserializer.GetGroup(node);
            }
            else if (itemType.Equals(DdiItemType.SubGroup))
            {
                item = deserializer.GetSubGroup(node);
            }
            else if (itemType.Equals(DdiItemType.ConceptualComponent))
            {
                item = deserializer.GetConceptualComponent(node);
            }
            else if (itemType.Equals(DdiItemType.ResourcePackage))
            {
                item = deserializer.GetResourcePackage(node);
            }
            else if (itemType.Equals(DdiItemType.OrganizationScheme))
            {
                item = deserializer.GetOrganizationScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Organization))
            {
                item = deserializer.GetOrganization(node);
            }
            else if (itemType.Equals(DdiItemType.ConceptScheme))
            {
                item = deserializer.GetConceptScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Concept))
            {
                item = deserializer.GetConcept(node);
            }
            else if (itemType.Equals(DdiItemType.UniverseScheme))
            {
                item = deserializer.GetUniverseScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Universe))
            {
                item = deserializer.GetUniverse(node);
            }
            else if (itemType.Equals(DdiItemType.InterviewerInstructionScheme))
            {
                item = deserializer.GetInterviewerInstructionScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Instruction))
            {
                item = deserializer.GetInterviewerInstruction(node);
            }
            else if (itemType.Equals(DdiItemType.ControlConstructScheme))
            {
                item = deserializer.GetControlConstructScheme(node);
            }
            else if (itemType.Equals(DdiItemType.ComputationItem))
            {
                item = deserializer.GetActionActivity(node);
            }
            else if (itemType.Equals(DdiItemType.IfThenElse))
            {
                item = deserializer.GetIfElseActivity(node);
            }
            else if (itemType.Equals(DdiItemType.Loop))
            {
                item = deserializer.GetLoopActivity(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionConstruct))
            {
                item = deserializer.GetQuestionActivity(node);
            }
            else if (itemType.Equals(DdiItemType.RepeatUntil))
            {
                item = deserializer.GetUntilActivity(node);
            }
            else if (itemType.Equals(DdiItemType.RepeatWhile))
            {
                item = deserializer.GetWhileActivity(node);
            }
            else if (itemType.Equals(DdiItemType.Sequence))
            {
                item = deserializer.GetSequence(node);
            }
            else if (itemType.Equals(DdiItemType.StatementItem))
            {
                item = deserializer.GetStatementActivity(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionScheme))
            {
                item = deserializer.GetQuestionScheme(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionItem))
            {
                item = deserializer.GetQuestion(node);
            }
            else if (itemType.Equals(DdiItemType.CategoryScheme))
            {
                item = deserializer.GetCategoryScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Category))
            {
                item = deserializer.GetCategory(node);
            }
            else if (itemType.Equals(DdiItemType.CodeList))
            {
                item = deserializer.GetCodeList(node);
            }
            else if (itemType.Equals(DdiItemType.Instrument))
            {
                item = deserializer.GetInstrument(node);
            }
            else if (itemType.Equals(DdiItemType.LogicalProduct))
            {
                item = deserializer.GetLogicalProduct(node);
            }
            else if (itemType.Equals(DdiItemType.VariableScheme))
            {
                item = deserializer.GetVariableScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Variable))
            {
                item = deserializer.GetVariable(node);
            }
            else if (itemType.Equals(DdiItemType.VariableGroup))
            {
                item = deserializer.GetVariableGroup(node);
            }
            else if (itemType.Equals(DdiItemType.DataRelationship))
            {
                item = deserializer.GetDataRelationship(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalInstance))
            {
                item = deserializer.GetPhysicalInstance(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalDataProduct))
            {
                item = deserializer.GetPhysicalDataProduct(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructureScheme))
            {
                item = deserializer.GetPhysicalStructureScheme(node);
            }
            else if (itemType.Equals(DdiItemType.RecordLayoutScheme))
            {
                item = deserializer.GetRecordLayoutScheme(node);
            }
            else if (itemType.Equals(DdiItemType.RecordLayout))
            {
                item = deserializer.GetRecordLayout(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructure))
            {
                item = deserializer.GetPhysicalStructure(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStatementScheme))
            {
                item = deserializer.GetQualityStatementScheme(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStatement))
            {
                item = deserializer.GetQualityStatement(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStandard))
            {
                item = deserializer.GetQualityStandard(node);
            }

            else if (itemType.Equals(DdiItemType.ConceptualVariable))
                item = deserializer.GetConceptualVariable(node);
            else if (itemType.Equals(DdiItemType.ConceptualVariableScheme))
                item = deserializer.GetConceptualVariableScheme(node);

            else if (itemType.Equals(DdiItemType.RepresentedVariable))
                item = deserializer.GetRepresentedVariable(node);
            else if (itemType.Equals(DdiItemType.RepresentedVariableScheme))
                item = deserializer.GetRepresentedVariableScheme(node);


            else if (itemType.Equals(DdiItemType.NCube))
                item = deserializer.GetNCube(node);
            else if (itemType.Equals(DdiItemType.NCubeScheme))
                item = deserializer.GetNCubeScheme(node);

            else if (itemType.Equals(DdiItemType.InstrumentScheme))
                item = deserializer.GetInstrumentScheme(node);

            else if (itemType.Equals(DdiItemType.CodeListScheme))
                item = deserializer.GetCodeListScheme(node);

            else if (itemType.Equals(DdiItemType.QuestionGrid))
                item = deserializer.GetQuestionGrid(node);

            else if (itemType.Equals(DdiItemType.QuestionBlock))
                item = deserializer.GetQuestionBlock(node);

            else if (itemType.Equals(DdiItemType.OrganizationGroup))
                item = deserializer.GetOrganizationGroup(node);
            else if (itemType.Equals(DdiItemType.UniverseGroup))
                item = deserializer.GetUniverseGroup(node);
            else if (itemType.Equals(DdiItemType.ConceptGroup))
                item = deserializer.GetConceptGroup(node);
            else if (itemType.Equals(DdiItemType.ConceptualVariableGroup))
                item = deserializer.GetConceptualVariableGroup(node);
            else if (itemType.Equals(DdiItemType.InstructionGroup))
                item = deserializer.GetInterviewerInstructionGroup(node);
            else if (itemType.Equals(DdiItemType.InstrumentGroup))
                item = deserializer.GetInstrumentGroup(node);
            else if (itemType.Equals(DdiItemType.ControlConstructGroup))
                item = deserializer.GetControlConstructGroup(node);
            else if (itemType.Equals(DdiItemType.QuestionGroup))
                item = deserializer.GetQuestionGroup(node);
            else if (itemType.Equals(DdiItemType.CategoryGroup))
                item = deserializer.GetCategoryGroup(node);
            else if (itemType.Equals(DdiItemType.CodeListGroup))
                item = deserializer.GetCodeListGroup(node);
            else if (itemType.Equals(DdiItemType.NCubeGroup))
                item = deserializer.GetNCubeGroup(node);
            else if (itemType.Equals(DdiItemType.RepresentedVariableGroup))
                item = deserializer.GetRepresentedVariableGroup(node);
            else if (itemType.Equals(DdiItemType.QualityStatementGroup))
                item = deserializer.GetQualityStatementGroup(node);
            else if (itemType.Equals(DdiItemType.Archive))
                item = deserializer.GetArchive(node);
            else if (itemType.Equals(DdiItemType.VariableStatistic))
                item = deserializer.GetVariableStatistics(node);
            else if (itemType.Equals(DdiItemType.DataCollectionMethodology))
                item = deserializer.GetDataCollectionMethodology(node);
            else if (itemType.Equals(DdiItemType.ProcessingEvent))
                item = deserializer.GetProcessingEvent(node);
            else if (itemType.Equals(DdiItemType.ProcessingEventScheme))
                item = deserializer.GetProcessingEventScheme(node);
            else if (itemType.Equals(DdiItemType.ProcessingEventGroup))
                item = deserializer.GetProcessingEventGroup(node);
            else if (itemType.Equals(DdiItemType.GeneralInstruction))
                item = deserializer.GetGeneralInstructionCoding(node);
            else if (itemType.Equals(DdiItemType.GenerationInstruction))
                item = deserializer.GetGenerationInstructionCoding(node);
            else if (itemType.Equals(DdiItemType.ProcessingInstructionScheme))
                item = deserializer.GetProcessingInstructionScheme(node);
            else if (itemType.Equals(DdiItemType.ProcessingInstructionGroup))
                item = deserializer.GetProcessingInstructionGroup(node);

            else if (itemType.Equals(DdiItemType.ManagedMissingValuesRepresentation)) 
                item = deserializer.GetManagedMissingValuesRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedNumericRepresentation)) 
                item = deserializer.GetManagedNumericRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedDateTimeRepresentation)) 
                item = deserializer.GetManagedDateTimeRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedScaleRepresentation)) 
                item = deserializer.GetManagedScaleRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedTextRepresentation)) 
                item = deserializer.GetManagedTextRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedRepresentationGroup)) 
                item = deserializer.GetManagedRepresentationGroup(node);
            else if (itemType.Equals(DdiItemType.ManagedRepresentationScheme)) 
                item = deserializer.GetManagedRepresentationScheme(node);

            else if (itemType.Equals(DdiItemType.Individual))
                item = deserializer.GetIndividual(node);

            else if (itemType.Equals(DdiItemType.GeographicLocation))
                item = deserializer.GetGeographicLocation(node);
            else if (itemType.Equals(DdiItemType.GeographicLocationScheme))
                item = deserializer.GetGeographicLocationScheme(node);
            else
            {
                // The Guid string is the default message text. The label lookup is wrapped in a
                // catch-all, so a type that DdiItemType cannot label still produces this exception
                // instead of a different one.
                string itemTypeString = itemType.ToString();
                try
                {
                    itemTypeString = DdiItemType.GetLabelForItemType(itemType);
                }
                catch { }
                throw new InvalidOperationException("Supplied type is not a valid Ddi Object Type: " + itemTypeString);
            }

            if (otherMaterials != null)
            {
                // Each collected OtherMaterial element is deserialized with the 3.2-specific
                // method and appended to the item's list.
                foreach (var otherMaterial in otherMaterials)
                {
                    OtherMaterial om = deserializer.GetOtherMaterial32(otherMaterial);
                    item.OtherMaterials.Add(om);
                }
            }

            // User attributes whose key starts with "extension:OtherMaterialCustomField:" carry a
            // custom field for one of the item's other materials. Each such attribute is turned
            // into a CustomField and attached to the material whose Identifier matches the Guid in
            // the key. It is then removed from the item.
            for (int i = 0; i < item.UserAttributes.Count; i++)
            {
                UserAttribute ua = item.UserAttributes[i];
                if (ua.Key.Value.StartsWith("extension:OtherMaterialCustomField:"))
                {
                    CustomField? cf = deserializer.GetCustomField(ua.Value.Value);
                    if (cf != null)
                    {
                        // The key is split with Ddi32Deserializer.ColonSeperator, dropping empty
                        // pieces. It must give exactly three parts, and the third is parsed as the
                        // material Guid.
                        string[] parts = ua.Key.Value.Split(Ddi32Deserializer.ColonSeperator, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 3)
                        {
                            if (Guid.TryParse(parts[2], out Guid materialId))
                            {
                                // The custom field is added to every other material whose
                                // Identifier matches. When no material matches, the field is
                                // dropped.
                                foreach (OtherMaterial om in item.OtherMaterials)
                                {
                                    if (om.Identifier == materialId)
                                    {
                                        om.CustomFields.Add(cf);
                                    }
                                }
                            }
                        }
                    }

                    // The attribute is removed whether or not it could be parsed or matched.
                    // Decrementing i makes the loop look at the element that moved into this slot.
                    // With attributes [A, X, B] and X matching at index 1, removal makes i 0, the
                    // increment makes it 1, and B is examined next.
                    item.UserAttributes.RemoveAt(i);
                    i--;
                }
            }

            // IsDirty is cleared only after the attribute cleanup, since that cleanup changes the
            // item's collections too.
            item.IsDirty = false;

            return item;
        }

        /// <summary>
        /// Given an item type and a versioned DDI element, initialize that object.
        /// </summary>
        public IVersionable GetItem(Guid itemType, XElement element, Ddi33Deserializer deserializer)
        {
            // DDI 3.3 dispatch. A "Fragment" wrapper is only unwrapped to its first child element;
            // no OtherMaterial children are collected from it. Other materials reach the item
            // through the 3.3 deserializer itself, and only their custom fields are applied here
            // from user attributes.
            IVersionable? item = null;
            XElement node = element;

            if (element.Name.LocalName == "Fragment")
            {
                // An empty wrapper throws instead of passing a null node to a deserializer method.
                node = element.Elements().FirstOrDefault();
                if (node == null)
                    throw new InvalidOperationException("No item in DDI fragment");
            }

            // The 3.3 list adds PhysicalInstanceGroup, the classification, unit-type,
            // other-material, measurement, information-classification and weighting-methodology
            // types to the 3.2 set.
            if (itemType.Equals(DdiItemType.DataCollection))
            {
                item = deserializer.GetDataCollection(node);
            }
            else if (itemType.Equals(DdiItemType.DdiInstance))
            {
                item = deserializer.GetDdiInstance(node);
            }
            else if (itemType.Equals(DdiItemType.StudyUnit))
            {
                item = deserializer.GetStudyUnit(node);
            }
            else if (itemType.Equals(DdiItemType.Group))
            {
                item = deserializer.GetGroup(node);
            }
            else if (itemType.Equals(DdiItemType.SubGroup))
            {
                item = deserializer.GetSubGroup(node);
            }
            else if (itemType.Equals(DdiItemType.ConceptualComponent))
            {
                item = deserializer.GetConceptualComponent(node);
            }
            else if (itemType.Equals(DdiItemType.ResourcePackage))
            {
                item = deserializer.GetResourcePackage(node);
            }
            else if (itemType.Equals(DdiItemType.OrganizationScheme))
            {
                item = deserializer.GetOrganizationScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Organization))
            {
                item = deserializer.GetOrganization(node);
            }
            else if (itemType.Equals(DdiItemType.ConceptScheme))
            {
                item = deserializer.GetConceptScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Concept))
            {
                item = deserializer.GetConcept(node);
            }
            else if (itemType.Equals(DdiItemType.UniverseScheme))
            {
                item = deserializer.GetUniverseScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Universe))
            {
                item = deserializer.GetUniverse(node);
            }
            else if (itemType.Equals(DdiItemType.InterviewerInstructionScheme))
            {
                item = deserializer.GetInterviewerInstructionScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Instruction))
            {
                item = deserializer.GetInterviewerInstruction(node);
            }
            else if (itemType.Equals(DdiItemType.ControlConstructScheme))
            {
                item = deserializer.GetControlConstructScheme(node);
            }
            else if (itemType.Equals(DdiItemType.ComputationItem))
            {
                item = deserializer.GetActionActivity(node);
            }
            else if (itemType.Equals(DdiItemType.IfThenElse))
            {
                item = deserializer.GetIfElseActivity(node);
            }
            else if (itemType.Equals(DdiItemType.Loop))
            {
                item = deserializer.GetLoopActivity(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionConstruct))
            {
                item = deserializer.GetQuestionActivity(node);
            }
            else if (itemType.Equals(DdiItemType.RepeatUntil))
            {
                item = deserializer.GetUntilActivity(node);
            }
            else if (itemType.Equals(DdiItemType.RepeatWhile))
            {
                item = deserializer.GetWhileActivity(node);
            }
            else if (itemType.Equals(DdiItemType.Sequence))
            {
                item = deserializer.GetSequence(node);
            }
            else if (itemType.Equals(DdiItemType.StatementItem))
            {
                item = deserializer.GetStatementActivity(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionScheme))
            {
                item = deserializer.GetQuestionScheme(node);
            }
            else if (itemType.Equals(DdiItemType.QuestionItem))
            {
                item = deserializer.GetQuestion(node);
            }
            else if (itemType.Equals(DdiItemType.CategoryScheme))
            {
                item = deserializer.GetCategoryScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Category))
            {
                item = deserializer.GetCategory(node);
            }
            else if (itemType.Equals(DdiItemType.CodeList))
            {
                item = deserializer.GetCodeList(node);
            }
            else if (itemType.Equals(DdiItemType.Instrument))
            {
                item = deserializer.GetInstrument(node);
            }
            else if (itemType.Equals(DdiItemType.LogicalProduct))
            {
                item = deserializer.GetLogicalProduct(node);
            }
            else if (itemType.Equals(DdiItemType.VariableScheme))
            {
                item = deserializer.GetVariableScheme(node);
            }
            else if (itemType.Equals(DdiItemType.Variable))
            {
                item = deserializer.GetVariable(node);
            }
            else if (itemType.Equals(DdiItemType.VariableGroup))
            {
                item = deserializer.GetVariableGroup(node);
            }
            else if (itemType.Equals(DdiItemType.DataRelationship))
            {
                item = deserializer.GetDataRelationship(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalInstance))
            {
                item = deserializer.GetPhysicalInstance(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalInstanceGroup))
            {
                // PhysicalInstanceGroup has a branch only in this 3.3 dispatch, through a
                // 3.3-specific method.
                item = deserializer.GetPhysicalInstanceGroup33(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalDataProduct))
            {
                item = deserializer.GetPhysicalDataProduct(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructureScheme))
            {
                item = deserializer.GetPhysicalStructureScheme(node);
            }
            else if (itemType.Equals(DdiItemType.RecordLayoutScheme))
            {
                item = deserializer.GetRecordLayoutScheme(node);
            }
            else if (itemType.Equals(DdiItemType.RecordLayout))
            {
                item = deserializer.GetRecordLayout(node);
            }
            else if (itemType.Equals(DdiItemType.PhysicalStructure))
            {
                item = deserializer.GetPhysicalStructure(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStatementScheme))
            {
                item = deserializer.GetQualityStatementScheme(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStatement))
            {
                item = deserializer.GetQualityStatement(node);
            }
            else if (itemType.Equals(DdiItemType.QualityStandard))
            {
                item = deserializer.GetQualityStandard(node);
            }

            else if (itemType.Equals(DdiItemType.ConceptualVariable))
                item = deserializer.GetConceptualVariable(node);
            else if (itemType.Equals(DdiItemType.ConceptualVariableScheme))
                item = deserializer.GetConceptualVariableScheme(node);

            else if (itemType.Equals(DdiItemType.RepresentedVariable))
                item = deserializer.GetRepresentedVariable(node);
            else if (itemType.Equals(DdiItemType.RepresentedVariableScheme))
                item = deserializer.GetRepresentedVariableScheme(node);


            else if (itemType.Equals(DdiItemType.NCube))
                item = deserializer.GetNCube(node);
            else if (itemType.Equals(DdiItemType.NCubeScheme))
                item = deserializer.GetNCubeScheme(node);

            else if (itemType.Equals(DdiItemType.InstrumentScheme))
                item = deserializer.GetInstrumentScheme(node);

            else if (itemType.Equals(DdiItemType.CodeListScheme))
                item = deserializer.GetCodeListScheme(node);

            else if (itemType.Equals(DdiItemType.QuestionGrid))
                item = deserializer.GetQuestionGrid(node);

            else if (itemType.Equals(DdiItemType.QuestionBlock))
                item = deserializer.GetQuestionBlock(node);

            else if (itemType.Equals(DdiItemType.OrganizationGroup))
                item = deserializer.GetOrganizationGroup(node);
            else if (itemType.Equals(DdiItemType.UniverseGroup))
                item = deserializer.GetUniverseGroup(node);
            else if (itemType.Equals(DdiItemType.ConceptGroup))
                item = deserializer.GetConceptGroup(node);
            else if (itemType.Equals(DdiItemType.ConceptualVariableGroup))
                item = deserializer.GetConceptualVariableGroup(node);
            else if (itemType.Equals(DdiItemType.InstructionGroup))
                item = deserializer.GetInterviewerInstructionGroup(node);
            else if (itemType.Equals(DdiItemType.InstrumentGroup))
                item = deserializer.GetInstrumentGroup(node);
            else if (itemType.Equals(DdiItemType.ControlConstructGroup))
                item = deserializer.GetControlConstructGroup(node);
            else if (itemType.Equals(DdiItemType.QuestionGroup))
                item = deserializer.GetQuestionGroup(node);
            else if (itemType.Equals(DdiItemType.CategoryGroup))
                item = deserializer.GetCategoryGroup(node);
            else if (itemType.Equals(DdiItemType.CodeListGroup))
                item = deserializer.GetCodeListGroup(node);
            else if (itemType.Equals(DdiItemType.NCubeGroup))
                item = deserializer.GetNCubeGroup(node);
            else if (itemType.Equals(DdiItemType.RepresentedVariableGroup))
                item = deserializer.GetRepresentedVariableGroup(node);
            else if (itemType.Equals(DdiItemType.QualityStatementGroup))
                item = deserializer.GetQualityStatementGroup(node);
            else if (itemType.Equals(DdiItemType.Archive))
                item = deserializer.GetArchive(node);
            else if (itemType.Equals(DdiItemType.VariableStatistic))
                item = deserializer.GetVariableStatistics(node);
            else if (itemType.Equals(DdiItemType.DataCollectionMethodology))
                item = deserializer.GetDataCollectionMethodology(node);
            else if (itemType.Equals(DdiItemType.ProcessingEvent))
                item = deserializer.GetProcessingEvent(node);
            else if (itemType.Equals(DdiItemType.ProcessingEventScheme))
                item = deserializer.GetProcessingEventScheme(node);
            else if (itemType.Equals(DdiItemType.ProcessingEventGroup))
                item = deserializer.GetProcessingEventGroup(node);
            else if (itemType.Equals(DdiItemType.GeneralInstruction))
                item = deserializer.GetGeneralInstructionCoding(node);
            else if (itemType.Equals(DdiItemType.GenerationInstruction))
                item = deserializer.GetGenerationInstructionCoding(node);
            else if (itemType.Equals(DdiItemType.ProcessingInstructionScheme))
                item = deserializer.GetProcessingInstructionScheme(node);
            else if (itemType.Equals(DdiItemType.ProcessingInstructionGroup))
                item = deserializer.GetProcessingInstructionGroup(node);

            else if (itemType.Equals(DdiItemType.ManagedMissingValuesRepresentation)) 
                item = deserializer.GetManagedMissingValuesRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedNumericRepresentation)) 
                item = deserializer.GetManagedNumericRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedDateTimeRepresentation)) 
                item = deserializer.GetManagedDateTimeRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedScaleRepresentation)) 
                item = deserializer.GetManagedScaleRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedTextRepresentation)) 
                item = deserializer.GetManagedTextRepresentation(node);
            else if (itemType.Equals(DdiItemType.ManagedRepresentationGroup)) 
                item = deserializer.GetManagedRepresentationGroup(node);
            else if (itemType.Equals(DdiItemType.ManagedRepresentationScheme)) 
                item = deserializer.GetManagedRepresentationScheme(node);

            else if (itemType.Equals(DdiItemType.ClassificationCorrespondenceTable))
                item = deserializer.GetClassificationCorrespondenceTable(node);
            else if (itemType.Equals(DdiItemType.ClassificationFamily))
                item = deserializer.GetClassificationFamily(node);
            else if (itemType.Equals(DdiItemType.ClassificationIndex))
                item = deserializer.GetClassificationIndex(node);
            else if (itemType.Equals(DdiItemType.ClassificationItem))
                item = deserializer.GetClassificationItem(node);
            else if (itemType.Equals(DdiItemType.ClassificationLevel))
                item = deserializer.GetClassificationLevel(node);
            else if (itemType.Equals(DdiItemType.ClassificationSeries))
                item = deserializer.GetClassificationSeries(node);
            else if (itemType.Equals(DdiItemType.StatisticalClassification))
                item = deserializer.GetStatisticalClassification(node);

            else if (itemType.Equals(DdiItemType.UnitType))
                item = deserializer.GetUnitType(node);
            else if (itemType.Equals(DdiItemType.UnitTypeGroup))
                item = deserializer.GetUnitTypeGroup(node);
            else if (itemType.Equals(DdiItemType.UnitTypeScheme))
                item = deserializer.GetUnitTypeScheme(node);

            else if (itemType.Equals(DdiItemType.OtherMaterial))
                item = deserializer.GetOtherMaterial33(node);
            else if (itemType.Equals(DdiItemType.OtherMaterialGroup))
                item = deserializer.GetOtherMaterialGroup(node);
            else if (itemType.Equals(DdiItemType.OtherMaterialScheme))
                item = deserializer.GetOtherMaterialScheme(node);

            else if (itemType.Equals(DdiItemType.Individual))
                item = deserializer.GetIndividual(node);

            else if (itemType.Equals(DdiItemType.MeasurementItem))
                item = deserializer.GetMeasurement(node);
            else if (itemType.Equals(DdiItemType.MeasurementGroup))
                item = deserializer.GetMeasurementGroup(node);
            else if (itemType.Equals(DdiItemType.MeasurementScheme))
                item = deserializer.GetMeasurementScheme(node);
            else if (itemType.Equals(DdiItemType.MeasurementConstruct))
                item = deserializer.GetMeasurementActivity(node);


            else if (itemType.Equals(DdiItemType.InformationClassification))
                item = deserializer.GetInformationClassification(node);

            else if (itemType.Equals(DdiItemType.WeightingMethodology))
                item = deserializer.GetWeightingMethodology(node);

            else if (itemType.Equals(DdiItemType.GeographicLocation))
                item = deserializer.GetGeographicLocation(node);
            else if (itemType.Equals(DdiItemType.GeographicLocationScheme))
                item = deserializer.GetGeographicLocationScheme(node);
            else
            {
                // Same label fallback as the 3.2 path: a failed label lookup leaves the Guid
                // string in the message.
                string itemTypeString = itemType.ToString();
                try
                {
                    itemTypeString = DdiItemType.GetLabelForItemType(itemType);
                }
                catch { }
                throw new InvalidOperationException("Supplied type is not a valid Ddi Object Type: " + itemTypeString);
            }

            // Same extraction of other-material custom fields as the 3.2 path, again splitting
            // with the separator constant from Ddi32Deserializer. Here the materials searched are
            // those the 3.3 deserializer put on the item.
            for (int i = 0; i < item.UserAttributes.Count; i++)
            {
                UserAttribute ua = item.UserAttributes[i];
                if (ua.Key.Value.StartsWith("extension:OtherMaterialCustomField:"))
                {
                    CustomField? cf = deserializer.GetCustomField(ua.Value.Value);
                    if (cf != null)
                    {
                        // Exactly three non-empty parts are required, with a Guid third. Any other
                        // key still has its attribute removed below, and its custom field is
                        // discarded.
                        string[] parts = ua.Key.Value.Split(Ddi32Deserializer.ColonSeperator, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 3)
                        {
                            if (Guid.TryParse(parts[2], out Guid materialId))
                            {
                                foreach (OtherMaterial om in item.OtherMaterials)
                                {
                                    if (om.Identifier == materialId)
                                    {
                                        om.CustomFields.Add(cf);
                                    }
                                }
                            }
                        }
                    }

                    // Removing the attribute and decrementing i keeps the loop from skipping the
                    // next attribute, as in the 3.2 path.
                    item.UserAttributes.RemoveAt(i);
                    i--;
                }
            }

            // The item is returned unmodified, as in the other dispatch paths.
            item.IsDirty = false;

            return item;
        }

        public Guid[] GetReferencedTypes(Guid itemType)
        {
            return DdiItemType.GetReferencedTypes(itemType);
        }

        public int GetSortOrder(Guid itemType)
        {
            return DdiItemType.GetSortOrder(itemType);
        }
        public Type GetTypeForItemType(Guid itemType)
        {
            return DdiItemType.GetTypeForItemType(itemType);
        }

        /// <summary>
        /// Returns whether DdiItemType has a 16-pixel image name for the type, with the name in the
        /// out parameter.
        /// </summary>
        public bool GetImageNameForItemType16(Guid itemType, out string imageName)
        {
            return DdiItemType.TryGetImageNameForItemType16(itemType, out imageName);
        }

        /// <summary>
        /// Returns whether DdiItemType has a 32-pixel image name for the type, with the name in the
        /// out parameter.
        /// </summary>
        public bool GetImageNameForItemType32(Guid itemType, out string imageName)
        {
            return DdiItemType.TryGetImageNameForItemType32(itemType, out imageName);
        }

        /// <summary>
        /// Adds the codes common to every response domain, then the one extra code for the
        /// date-time, numeric or scale subtype. Each call consumes one position from the shared
        /// counter, passed by ref. A numeric domain starting at position 10 therefore uses 10 to
        /// 13, and the caller continues at 14. A null domain consumes nothing.
        /// </summary>
        private void AddResponseDomainProperties(long rowId, List<AdvancedIndexCodeValueRecord> cvs, ref int position, ResponseDomain domain)
        {
            if (domain == null)
                return;

            AddCodeValueProperties(rowId, "genericOutputFormat", position++, domain.GenericOutputFormat, cvs);
            AddCodeValueProperties(rowId, "recommendedDataType", position++, domain.RecommendedDataType, cvs);
            AddCodeValueProperties(rowId, "measurementUnit", position++, domain.MeasurementUnit, cvs);

            // Only the first matching subtype adds its extra code. Other domain types stop after
            // the three common codes.
            if (domain is DateTimeDomain dtd)
            {
                AddCodeValueProperties(rowId, "dateTimeType", position++, dtd.DateTimeType, cvs);
            }
            else if (domain is NumericDomain nd)
            {
                AddCodeValueProperties(rowId, "numericType", position++, nd.NumericType, cvs);
            }
            else if (domain is ScaleDomain sd)
            {
                AddCodeValueProperties(rowId, "displayLayout", position++, sd.DisplayLayout, cvs);
            }
        }
    }
}
