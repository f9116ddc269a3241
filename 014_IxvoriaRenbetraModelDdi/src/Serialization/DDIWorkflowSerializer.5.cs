using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Serilog;

using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {

        #region Data Collection

        private XmlElement GetCollectionEventType(CollectionEvent collectionEvent, XmlDocument doc)
        {
            XmlElement collectionElem = doc.CreateElement(PREFIX_DATACOLLECTION, "CollectionEvent", NamespaceDataCollection);

            var attrId = doc.CreateAttribute("id");
            attrId.Value = collectionEvent.Identifier.ToString();
            collectionElem.Attributes.Append(attrId);

            {
                // data collector organization
                foreach (var dataCollectorOrg in collectionEvent.DataCollectorOrganizations)
                {
                    // The data collector organizations are emitted as references only, one for
                    // each organization in the list.
                    collectionElem.AppendChild(GetReferenceType(PREFIX_DATACOLLECTION, "DataCollectorOrganizationReference", dataCollectorOrg, doc));
                }
            }

            {
                // data source
                foreach (var dataSource in collectionEvent.DataSources)
                {
                    XmlElement srcElem = doc.CreateElement(PREFIX_DATACOLLECTION, "DataSource", NamespaceDataCollection);
                    AddRepeatableXmlLangElement(srcElem, PREFIX_DATACOLLECTION, "SourceDescription", dataSource.Description, doc);
                    if (!CodeValue.IsNullOrWhiteSpace(dataSource.SourceType))
                    {
                        srcElem.AppendChild(GetSimpleElement(PREFIX_DATACOLLECTION, "SourceType", dataSource.SourceType.Value, doc));
                    }
                    if (dataSource.Citation != null || dataSource.Location != null)
                    {
                        var originElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Origin", NamespaceDataCollection);
                        if (dataSource.Citation != null)
                        {
                            originElem.AppendChild(this.GetCitationType(dataSource.Citation, doc));
                        }
                        if (dataSource.Location != null)
                        {
                            originElem.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "OriginLocation", dataSource.Location.ToString(), doc));
                        }
                        srcElem.AppendChild(originElem);
                    }
                    // Characteristic is written after Origin, so the child order is description,
                    // type, origin, then characteristic.
                    AddRepeatableXmlLangElement(srcElem, this.PREFIX_DATACOLLECTION, "Characteristic", dataSource.Characteristic, doc);
                    collectionElem.AppendChild(srcElem);
                }
            }

            {
                // date collection date
                if (collectionEvent.DataCollectionDate != null)
                {
                    // The date helper may return null, for example when the date holds nothing to
                    // write, so the result is checked before it is appended.
                    var e = this.GetDateSpecificationType(this.PREFIX_DATACOLLECTION, "DataCollectionDate", collectionEvent.DataCollectionDate, doc);
                    if (e != null)
                    {
                        collectionElem.AppendChild(e);
                    }
                }
                // The frequency is written only when a collection date also exists. The frequency
                // element copies its date, range and range flag from DataCollectionDate and takes
                // only the intended frequency from DataCollectionFrequency.
                if (collectionEvent.DataCollectionFrequency != null && collectionEvent.DataCollectionDate != null)
                {
                    var freq = new DataCollectionFrequency()
                    {
                        IsRange = collectionEvent.DataCollectionDate.IsRange,
                        Date = collectionEvent.DataCollectionDate.Date,
                        DateRange = collectionEvent.DataCollectionDate.DateRange,
                        IntendedFrequency = collectionEvent.DataCollectionFrequency.IntendedFrequency
                    };
                    var e = this.GetDataCollectionFrequencyType(this.PREFIX_DATACOLLECTION, "DataCollectionFrequency", freq, doc);
                    if (e != null)
                    {
                        collectionElem.AppendChild(e);
                    }
                }

                // modes of collection
                foreach (var item in collectionEvent.ModesOfCollection)
                {
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "ModeOfCollection", item.Description, doc, item.Identifier.ToString());
                }

                // situations
                foreach (var item in collectionEvent.CollectionSituations)
                {
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "CollectionSituation", item.Description, doc, item.Identifier.ToString());
                }

                // actions
                foreach (var item in collectionEvent.ActionsToMinimizeLosses)
                {
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "ActionToMinimizeLosses", item.Description, doc, item.Identifier.ToString());
                }
            }

            return collectionElem;
        }

        /// <summary>
        /// Gets a ConceptualComponent element
        /// </summary>
        /// <param name="conceptualComponent">A ConceptualComponent object</param>
        /// <param name="doc">The parent XmlDocument.</param>
        /// <returns>An XmlElement, as described in the DDI 3.x specification.</returns>
        public XmlElement GetConceptualComponentType(ConceptualComponent conceptualComponent, XmlDocument doc)
        {
            XmlElement cc = doc.CreateElement(PREFIX_CONCEPT, "ConceptualComponent", NamespaceConcept);

            this.AddVersionInformation(cc, conceptualComponent, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(cc, this.PREFIX_CONCEPT, "ConceptualComponentModuleName", conceptualComponent.ItemName, doc);
            this.AddRepeatableXmlLangElement(cc, this.PREFIX_REUSABLE, "Description", conceptualComponent.Description, doc);
            this.AddRepeatableXmlLangElement(cc, this.PREFIX_REUSABLE, "Label", conceptualComponent.Label, doc);

            // Coverage
            if (conceptualComponent.Coverage != null)
            {
                if (conceptualComponent.Coverage.HasValue)
                {
                    cc.AppendChild(this.GetCoverageType(conceptualComponent.Coverage, doc));
                }
            }

            // Other material
            foreach (var om in conceptualComponent.OtherMaterials)
            {
                cc.AppendChild(this.GetOtherMaterialType(om, doc, "OtherMaterial", PREFIX_REUSABLE));
            }

            // Concept Schemes
            Collection<XmlNode> schemes = new Collection<XmlNode>();
            Collection<Note> notes = new Collection<Note>();
            foreach (var cs in conceptualComponent.ConceptSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType(this.PREFIX_CONCEPT, "ConceptSchemeReference", cs, doc));
                }
                else
                {
                    schemes.Add(this.GetConceptSchemeType(cs, doc, notes));
                }
            }

            // Universe Schemes
            foreach (var us in conceptualComponent.UniverseSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType(this.PREFIX_CONCEPT, "UniverseSchemeReference", us, doc));
                }
                else
                {
                    schemes.Add(this.GetUniverseSchemeType(us, doc, notes));
                }
            }

            // Custom fields must be added after the scheme loops, because notes added here join
            // the same list that is written next.
            this.AddCustomFields(conceptualComponent, notes, doc);

            foreach (var note in notes)
            {
                cc.AppendChild(this.GetNoteType(note, doc));
            }

            foreach (var scheme in schemes)
            {
                cc.AppendChild(scheme);
            }

            return cc;
        }

        public XmlElement GetDataCollectionType(DataCollection dataCollection, XmlDocument doc)
        {
            XmlElement colModule = doc.CreateElement(PREFIX_DATACOLLECTION, "DataCollection", NamespaceDataCollection);

            this.AddVersionInformation(colModule, dataCollection, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_DATACOLLECTION, "DataCollectionModuleName", dataCollection.ItemName, doc);
            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_REUSABLE, "Description", dataCollection.Description, doc);
            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_REUSABLE, "Label", dataCollection.Label, doc);

            // Coverage
            if (dataCollection.Coverage != null)
            {
                if (dataCollection.Coverage.HasValue)
                {
                    colModule.AppendChild(this.GetCoverageType(dataCollection.Coverage, doc));
                }
            }

            // Other material
            foreach (var om in dataCollection.OtherMaterials)
            {
                colModule.AppendChild(this.GetOtherMaterialType(om, doc, "OtherMaterial", PREFIX_REUSABLE));
            }

            // Build collection
            // Schemes are not in a particular order in the schema for DataCollection

            Collection<XmlNode> schemes = new Collection<XmlNode>();
            Collection<Note> itemNotes = new Collection<Note>();

            // Methodology
            if (dataCollection.Methodology != null)
            {
                if (!dataCollection.Methodology.IsEmpty)
                {
                    // Method uses the version of the parent DataCollection
                    dataCollection.Methodology.Version = dataCollection.Version;

                    schemes.Add(this.GetMethodologyType(dataCollection.Methodology, doc));
                }
            }

            // Collection Events
            foreach (CollectionEvent collectionEvent in dataCollection.CollectionEvents)
            {
                schemes.Add(this.GetCollectionEventType(collectionEvent, doc));
            }

            // This collection is created empty and never filled, so the interviewer instruction
            // loop below adds no schemes.
            Collection<InterviewerInstructionScheme> iiSchemes = new Collection<InterviewerInstructionScheme>();

            // Question Schemes                    
            foreach (QuestionScheme qs in dataCollection.QuestionSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    // In concise mode only a reference is written. It uses the fixed "renbetra"
                    // prefix rather than the data collection prefix used for other references.
                    schemes.Add(this.GetReferenceType("renbetra", "QuestionSchemeReference", qs, doc));
                }
                else
                {
                    schemes.Add(this.GetQuestionSchemeType(qs, doc, itemNotes));
                }
            }

            // Control Construct Schemes
            foreach (ControlConstructScheme cs in dataCollection.ControlConstructSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "ControlConstructSchemeReference", cs, doc));
                }
                else
                {
                    schemes.Add(this.GetControlConstructSchemeType(cs, doc, itemNotes));
                }
            }

            // Interviewer Instruction Schemes
            foreach (InterviewerInstructionScheme scheme in iiSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "InterviewerInstructionSchemeReference", scheme, doc));
                }
                else
                {
                    schemes.Add(this.GetInterviewerInstructionSchemeType(scheme, doc));
                }
            }

            // Instruments
            foreach (var instrument in dataCollection.Instruments)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "InstrumentReference", instrument, doc));
                }
                else
                {
                    schemes.Add(this.GetInstrumentType(instrument, doc, itemNotes));
                }
            }

            // Processing Events
            foreach (ProcessingEvent pe in dataCollection.ProcessingEvents)
            {
                schemes.Add(this.GetProcessingType(pe, doc));
            }

            this.AddCustomFields(dataCollection, itemNotes, doc);

            foreach (var note in itemNotes)
            {
                colModule.AppendChild(this.GetNoteType(note, doc));
            }

            foreach (var scheme in schemes)
            {
                colModule.AppendChild(scheme);
            }

            return colModule;
        }

        public XmlElement GetInstrumentType(Instrument instrument, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement result = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Instrument", this.NamespaceDataCollection);

            this.AddVersionInformation(result, instrument, DdiSeparatedIdentificationType.Maintainable);

            // Custom fields go into the caller's notes list, not into this element. The caller
            // writes them at module level.
            this.AddCustomFields(instrument, notes, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_DATACOLLECTION, "InstrumentName", instrument.ItemName, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_REUSABLE, "Label", instrument.Label, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_REUSABLE, "Description", instrument.Description, doc);
            if (!CodeValue.IsNullOrWhiteSpace(instrument.Type))
            {
                result.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "Type", instrument.Type.Value, doc));
            }

            // Every instrument records the software that wrote this document, taken from
            // RevisionInfo, not any software attached to the instrument.
            result.AppendChild(this.GetSoftwareType(doc));

            foreach (var uri in instrument.ExternalInstrumentLocations)
            {
                result.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "ExternalInstrumentLocation", uri.ToString(), doc));
            }

            // Link to the question
            if (instrument.Sequence != null)
            {
                // The instrument points to its top-level control construct by reference only. The
                // sequence itself is written under the control construct schemes.
                result.AppendChild(this.GetReferenceType(PREFIX_DATACOLLECTION, "ControlConstructReference", instrument.Sequence, doc));
            }

            return result;
        }

        /// <summary>
        /// This builds a Software element from a model object. Name, description and date are
        /// written only when they are present.
        /// </summary>
        private XmlElement GetSoftwareType(Software software, XmlDocument doc)
        {
            XmlElement result = doc.CreateElement(PREFIX_REUSABLE, "Software", NamespaceReusable);
            XmlAttribute atId = doc.CreateAttribute("id");
            atId.Value = software.Identifier.ToString();
            result.Attributes.Append(atId);

            AddRepeatableXmlLangElement(result, PREFIX_REUSABLE, "Name", software.Name, doc);

            if (!CodeValue.IsNullOrWhiteSpace(software.SoftwarePackage))
            {
                result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "SoftwarePackage", software.SoftwarePackage.Value, doc));
            }

            if (!string.IsNullOrWhiteSpace(software.Version))
            {
                result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Version", software.Version, doc));
            }
            AddRepeatableXmlLangElement(result, PREFIX_REUSABLE, "Description", software.Description, doc);

            if (software.Date != null)
            {
                var element = GetDateSpecificationType(PREFIX_REUSABLE, "Date", software.Date, doc);
                if (element != null)
                {
                    result.AppendChild(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a Software element describing the program and version that wrote the document.
        /// </summary>
        private XmlElement GetSoftwareType(XmlDocument doc)
        {
            XmlElement result = doc.CreateElement(PREFIX_REUSABLE, "Software", NamespaceReusable);
            XmlAttribute atId = doc.CreateAttribute("id");
            atId.Value = RevisionInfo.SoftwareId.ToString();
            result.Attributes.Append(atId);

            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Name", RevisionInfo.ProgramName, doc));
            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Version", RevisionInfo.RevisionString, doc));
            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Description", RevisionInfo.Description, doc));

            result.AppendChild(GetDateType(PREFIX_REUSABLE, "Date", RevisionInfo.Date, doc));

            return result;
        }

        #endregion

        #region Logical Product

        public XmlElement GetCategorySchemeType(CategoryScheme scheme, XmlDocument doc)
        {
            XmlElement catScheme = doc.CreateElement(PREFIX_LOGICAL, "CategoryScheme", this.NsManager.LookupNamespace(PREFIX_LOGICAL));

            this.AddVersionInformation(catScheme, scheme, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_LOGICAL, "CategorySchemeName", scheme.ItemName, doc);

            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_REUSABLE, "Label", scheme.Label, doc);
            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_REUSABLE, "Description", scheme.Description, doc);

            foreach (Category category in scheme.Categories)
            {
                if (this.UseConciseBoundedDescription)
                {
                    catScheme.AppendChild(this.GetReferenceType("renbetra", "CategoryReference", category, doc));
                }
                else
                {
                    catScheme.AppendChild(this.GetCategoryType(category, doc));
                }
            }

            return catScheme;
        }

        public XmlElement GetCategoryType(Category category, XmlDocument doc)
        {
            XmlElement cat = doc.CreateElement(PREFIX_LOGICAL, "Category", this.NsManager.LookupNamespace(PREFIX_LOGICAL));

            this.AddVersionInformation(cat, category);

            var isMissingAttribute = doc.CreateAttribute("missing");
            // XmlConvert writes the boolean as lowercase "true" or "false", as XML Schema
            // requires. This attribute is always present.
            isMissingAttribute.Value = System.Xml.XmlConvert.ToString(category.IsMissing);
            cat.Attributes.Append(isMissingAttribute);

            AddRepeatableXmlLangElement(cat, PREFIX_LOGICAL, "CategoryName", category.ItemName, doc);

            AddRepeatableXmlLangElement(cat, PREFIX_REUSABLE, "Label", category.Label, doc);
            AddRepeatableXmlLangElement(cat, PREFIX_REUSABLE, "Description", category.Description, doc);

            return cat;
        }

        public XmlElement GetQuestionSchemeType(QuestionScheme scheme, XmlDocument doc, Collection<Note> itemNotes)
        {
            XmlElement qs = doc.CreateElement(this.PREFIX_DATACOLLECTION, "QuestionScheme", this.NamespaceDataCollection);

            this.AddVersionInformation(qs, scheme, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(qs, this.PREFIX_DATACOLLECTION, "QuestionSchemeName", scheme.ItemName, doc);

            this.AddRepeatableXmlLangElement(qs, this.PREFIX_REUSABLE, "Label", scheme.Label, doc);
            this.AddRepeatableXmlLangElement(qs, this.PREFIX_REUSABLE, "Description", scheme.Description, doc);

            foreach (Question question in scheme.Questions)
            {
                XmlElement elem;
                if (this.UseConciseBoundedDescription)
                {
                    elem = this.GetReferenceType("renbetra", "QuestionReference", question, doc);
                }
                else
                {
                    elem = this.GetQuestionItemType(question, doc, itemNotes);
                }
                qs.AppendChild(elem);
            }


            return qs;
        }

        public XmlElement GetQuestionItemType(Question question, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement element = doc.CreateElement(this.PREFIX_DATACOLLECTION, "QuestionItem", this.NamespaceDataCollection);

            this.AddVersionInformation(element, question);

            this.AddCustomFields(question, notes, doc);
            this.AddRepeatableXmlLangElement(element, this.PREFIX_DATACOLLECTION, "QuestionItemName", question.ItemName, doc);

            // Multilingual question text
            foreach (string culture in question.QuestionText.KeysWithValues)
            {
                element.AppendChild(this.GetDynamicTextType(this.PREFIX_DATACOLLECTION, "QuestionText", culture, question.QuestionText[culture], doc));

            }

            this.AddRepeatableXmlLangElement(element, this.PREFIX_DATACOLLECTION, "QuestionIntent", question.QuestionIntent, doc);

            // This note is added for every question, even one with a single domain or none, so the
            // handling type always travels with the question.
            notes.Add(new Note(question.CompositeId, "renbetra:MultipleResponseDomainHandling", question.MultipleResponseDomainType.ToString()));
            // More than one response domain is wrapped in a single StructuredMixedResponseDomain.
            // Exactly one is written directly as a child of the question item.
            if (question.ResponseDomains.Count > 1)
            {
                var structuredElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "StructuredMixedResponseDomain", this.NamespaceDataCollection);

                foreach (ResponseDomain responseDomain in question.ResponseDomains)
                {
                    var codeDomain = responseDomain as CodeDomain;
                    // A code domain without a code scheme produces no element here, because its
                    // CodeDomain would carry no CodeSchemeReference. Every other domain type is
                    // always written.
                    if ((codeDomain == null) || (codeDomain != null && codeDomain.Codes != null))
                    {
                        structuredElem.AppendChild(this.GetRepresentationType(responseDomain, doc, false));
                    }

                    if (codeDomain != null)
                    {
                        if (codeDomain.Codes != null)
                        {
                            // Choice notes are keyed by the code scheme's identifier, as
                            // "identifier:type". This lets a question with several code domains
                            // keep each one's setting apart.
                            notes.Add(new Note(question.CompositeId, "renbetra:MultipleChoiceType", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.MultipleChoiceType.ToString()));
                            if (codeDomain.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
                            {
                                if (codeDomain.SelectUpTo != null)
                                {
                                    if (codeDomain.SelectUpTo.HasValue)
                                    {
                                        // SelectUpTo is recorded only for SelectUpToN domains that
                                        // have a value. The note uses the same "identifier:count"
                                        // form as the choice-type note.
                                        notes.Add(new Note(question.CompositeId, "renbetra:SelectUpTo", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.SelectUpTo.Value.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }

                element.AppendChild(structuredElem);
            }
            else if (question.ResponseDomains.Count == 0)
            {
                // this is not something you'd normally want to do but Renbetra does it
                var textDomain = new TextDomain() { Regex = "DeleteMe" };
                element.AppendChild(this.GetRepresentationType(textDomain, doc, false));
            }
            else
            {
                var codeDomain = question.ResponseDomains[0] as CodeDomain;
                // This is the same rule as in the mixed case. A lone code domain whose Codes is
                // null adds no representation, so the question item then has no response domain
                // element at all.
                if ((codeDomain == null) || (codeDomain != null && codeDomain.Codes != null))
                {
                    element.AppendChild(this.GetRepresentationType(question.ResponseDomains[0], doc, false));
                }

                if (codeDomain != null)
                {
                    if (codeDomain.Codes != null)
                    {
                        notes.Add(new Note(question.CompositeId, "renbetra:MultipleChoiceType", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.MultipleChoiceType.ToString()));
                        if (codeDomain.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
                        {
                            if (codeDomain.SelectUpTo != null)
                            {
                                if (codeDomain.SelectUpTo.HasValue)
                                {
                                    notes.Add(new Note(question.CompositeId, "renbetra:SelectUpTo", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.SelectUpTo.Value.ToString()));
                                }
                            }
                        }
                    }
                }
            }

            foreach (var concept in question.Concepts)
            {
                var conceptReference = this.GetReferenceType(this.PREFIX_DATACOLLECTION, "ConceptReference", concept, doc);
                element.AppendChild(conceptReference);
            }

            // Tiny durations round to zero under the three-decimal format, so anything below one
            // millisecond is left out rather than written as "0.000". For example, 12.3456 seconds
            // is written as "12.346".
            if (question.EstimatedTime.TotalSeconds >= 0.001)
            {
                notes.Add(new Note(question.CompositeId, "renbetra:QuestionEstimatedTime", question.EstimatedTime.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)));
            }

            if (question.InterviewerInstructions.HasValue)
            {
                notes.Add(new Note(question.CompositeId, "extension:QuestionInstruction", question.InterviewerInstructions.ToString31Serialization()));
            }

            foreach (var om in question.ExternalAids)
            {
                element.AppendChild(this.GetOtherMaterialType(om, doc, "ExternalAid", PREFIX_DATACOLLECTION));
            }

            return element;
        }

        private void AddCommonRepresentationType(ResponseDomain responseDomain, XmlElement domain, XmlDocument doc, bool isRepresentation)
        {
            // Missing values
            string missingValue = default(string);
            // Several missing values are joined with single spaces into one attribute, forming an
            // XML list. For example, ["-9","-8"] gives "-9 -8". An empty list writes no attribute.
            if (responseDomain.MissingValues.Count == 1)
            {
                missingValue = responseDomain.MissingValues[0];
            }
            else if (responseDomain.MissingValues.Count > 1)
            {
                missingValue = responseDomain.MissingValues[0];
                for (int i = 1; i < responseDomain.MissingValues.Count; i++)
                {
                    missingValue = missingValue + " " + responseDomain.MissingValues[i];
                }
            }

            if (!string.IsNullOrEmpty(missingValue))
            {
                XmlAttribute attrMV = doc.CreateAttribute("missingValue");
                attrMV.Value = missingValue;
                domain.Attributes.Append(attrMV);
            }

            // Blank is missing value
            XmlAttribute attrIsBlank = doc.CreateAttribute("blankIsMissingValue");
            attrIsBlank.Value = XmlConvert.ToString(responseDomain.BlankIsMissingValue);
            domain.Attributes.Append(attrIsBlank);

            // Hierarchy
            if (responseDomain.ClassificationLevel != CategoryRelation.NoRelation)
            {
                XmlAttribute attrType = doc.CreateAttribute("classificationLevel");
                // The enum member's name is written as it stands. It is omitted only for
                // NoRelation.
                attrType.Value = Enum.GetName(typeof(CategoryRelation), responseDomain.ClassificationLevel);
                domain.Attributes.Append(attrType);
            }

            // Labels and descriptions are written only for standalone domains. A text domain takes
            // its Label from the reusable namespace, and every other domain takes it from the data
            // collection namespace.
            if (!isRepresentation)
            {
                //Skip these if it's being used in a Question Response Domain.
                if (responseDomain is TextDomain)
                {
                    AddRepeatableXmlLangElement(domain, this.PREFIX_REUSABLE, "Label", responseDomain.Label, doc);
                }
                else
                {
                    AddRepeatableXmlLangElement(domain, this.PREFIX_DATACOLLECTION, "Label", responseDomain.Label, doc);
                }
                this.AddRepeatableXmlLangElement(domain, this.PREFIX_REUSABLE, "Description", responseDomain.Description, doc);
            }
        }

        //Wrapper for backward compatibility.
        private XmlElement GetRepresentationType(ResponseDomain responseDomain, XmlDocument doc, bool isRepresentation)
        {
            return this.GetRepresentationType(responseDomain, doc, "Domain", PREFIX_DATACOLLECTION, this.NamespaceDataCollection, isRepresentation);
        }

        //This method is for DDI 3.2 support, allowing us to reuse in either direction, such as these same ResponseDomains into Studies or eventually RepresentationSchemes.
        private XmlElement GetRepresentationType(ResponseDomain responseDomain, XmlDocument doc, string elementSuffix, string namespacePrefix, string namespaceURI, bool isRepresentation)
        {
            if (responseDomain is TextDomain)
            {
                var td = responseDomain as TextDomain;
                var domain = doc.CreateElement(namespacePrefix, "Text" + elementSuffix, namespaceURI);

                if (td.MaxLength.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("maxLength");
                    attrWidth.Value = XmlConvert.ToString(td.MaxLength.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (td.MinLength.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("minLength");
                    attrWidth.Value = XmlConvert.ToString(td.MinLength.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (!string.IsNullOrEmpty(td.Regex))
                {
                    XmlAttribute attrRegex = doc.CreateAttribute("regExp");
                    attrRegex.Value = td.Regex;
                    domain.Attributes.Append(attrRegex);
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is CodeDomain)
            {
                var cd = responseDomain as CodeDomain;
                var domain = doc.CreateElement(namespacePrefix, "Code" + elementSuffix, namespaceURI);

                // Reference to code list
                if (cd.Codes != null)
                {
                    // The reference is written with the fixed "r" prefix rather than
                    // PREFIX_REUSABLE.
                    domain.AppendChild(GetReferenceType("r", "CodeSchemeReference", cd.Codes, doc));
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is NumericDomain)
            {
                var nd = responseDomain as NumericDomain;
                var domain = doc.CreateElement(namespacePrefix, "Numeric" + elementSuffix, namespaceURI);

                // Type                   
                var attrType = doc.CreateAttribute("type");
                domain.Attributes.Append(attrType);

                if (nd.NumericType != null)
                {
                    attrType.Value = nd.NumericType.Value;
                }

                if (nd.Scale.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("scale");
                    attrWidth.Value = XmlConvert.ToString(nd.Scale.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (nd.DecimalPositions.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("decimalPositions");
                    attrWidth.Value = XmlConvert.ToString(nd.DecimalPositions.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (nd.Interval.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("interval");
                    attrWidth.Value = XmlConvert.ToString(nd.Interval.Value);
                    domain.Attributes.Append(attrWidth);
                }

                // Range
                if (nd.Low.HasValue || nd.High.HasValue)
                {
                    domain.AppendChild(GetNumberRangeType(PREFIX_REUSABLE, "NumberRange", nd.Low, nd.High, doc));
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is DateTimeDomain)
            {
                var dd = responseDomain as DateTimeDomain;

                var domain = doc.CreateElement(namespacePrefix, "DateTime" + elementSuffix, namespaceURI);

                if (dd.DateTimeType != null)
                {
                    var attrType = doc.CreateAttribute("type");
                    attrType.Value = dd.DateTimeType.Value;
                    domain.Attributes.Append(attrType);
                }

                if (!string.IsNullOrEmpty(dd.DateFormat))
                {
                    var attrFormat = doc.CreateAttribute("format");
                    attrFormat.Value = dd.DateFormat;
                    domain.Attributes.Append(attrFormat);
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is ResponseText)
            {
                var dd = responseDomain as ResponseText;

                var domain = doc.CreateElement(PREFIX_DATACOLLECTION, "ResponseText", NamespaceDataCollection);

                // With several audiences, each culture gets a div holder. A LiteralText is kept
                // only when that holder has at least one child.
                if (dd.Text.HasMultipleAudiences)
                {
                    foreach (var culture in dd.Text.KeysWithValuesInAnyAudience)
                    {
                        var literalTextElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "LiteralText", this.NamespaceDataCollection);

                        var textElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Text", this.NamespaceDataCollection);
                        literalTextElem.AppendChild(textElem);

                        this.AddXmlLangAttribute(textElem, culture, doc);

                        var divCount = 0;
                        var textValueElem = this.GetMultipleAudiencesDiv(dd.Text, culture, doc);
                        divCount = textValueElem.ChildNodes.Count;

                        textElem.AppendChild(textValueElem);

                        if (divCount > 0)
                        {
                            domain.AppendChild(literalTextElem);
                        }
                    }
                }
                else
                {
                    foreach (var culture in dd.Text.KeysWithValues)
                    {
                        var literalTextElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "LiteralText", this.NamespaceDataCollection);

                        var textElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Text", this.NamespaceDataCollection);
                        literalTextElem.AppendChild(textElem);

                        this.AddXmlLangAttribute(textElem, culture, doc);

                        // Blank or whitespace texts are skipped. Their LiteralText is built but
                        // never attached.
                        if (!string.IsNullOrWhiteSpace(dd.Text[culture]))
                        {
                            textElem.AppendChild(doc.CreateTextNode(dd.Text[culture]));

                            domain.AppendChild(literalTextElem);
                        }
                    }
                }

                return domain;
            }
            else
            {
                // Any response domain subtype not handled above stops serialization here rather
                // than being skipped.
                throw new InvalidOperationException("Unknown response domain");
            }
        }

        private void AddXmlLangAttribute(XmlElement element, string culture, XmlDocument doc)
        {
            // A null or empty culture leaves the element without xml:lang instead of writing an
            // empty attribute.
            if (!string.IsNullOrEmpty(culture))
            {
                var attrXmlLang = doc.CreateAttribute("xml:lang");
                attrXmlLang.Value = culture;
                element.Attributes.Append(attrXmlLang);
            }
        }

        #endregion
    }
}
