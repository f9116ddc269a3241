/*
 * Models a physical instance of data, with Dublin Core metadata supplying its title and
 * description. It also holds coverage, source datasets, variable groups, record layouts,
 * statistics, information classifications, and file-level settings such as byte order, formats,
 * delimiter and version details. GetChildren, AddChild, ReplaceChild and RemoveChild form one
 * child-item protocol over these collections: the base class handles its own part first, and each
 * override then adds results from the collections, the Dublin Core metadata and the coverage.
 * Setters raise change notifications only when the value differs. WatchProperties hooks
 * collections and nested objects for change tracking unless DisableChangeTracking is set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System;
using System.Collections;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Class to encapsulate physical instances of data.
    /// </summary>
    public class PhysicalInstance : VersionableBase, IVisitable, IDescribable, IDublinCoreDescribable, IHasCoverage
    {
        /// <summary>
        /// Backing store for the Dublin Core metadata. Its Title feeds DisplayLabel, Label and
        /// ItemName, and its Description feeds Description, so these four properties read through
        /// to whichever instance is held here.
        /// </summary>
        private DublinCore dublinCoreMetadata = new DublinCore();

        private CodeValue informationClassificationTypeField;

        private CodeValue levelOfInformationClassificationField;

        private ObservableCollection<Fingerprint> FingerprintsField = new ObservableCollection<Fingerprint>();

        /// <summary>
        /// Starts as an empty Coverage, but the Coverage setter accepts null, which is why the
        /// child-item methods test Coverage for null before using it.
        /// </summary>
        private Coverage coverageField = new Coverage();

        private ObservableCollection<DataRelationship> DataRelationshipsField = new ObservableCollection<DataRelationship>();

        private ObservableCollection<SourceDataset> SourceDatasetsField = new ObservableCollection<SourceDataset>();

        private ObservableCollection<VariableGroup> VariableGroupsField = new ObservableCollection<VariableGroup>();

        private ObservableCollection<RecordLayout> RecordLayoutsField = new ObservableCollection<RecordLayout>();

        private ObservableCollection<DataFileIdentification> FileIdentificationsField = new ObservableCollection<DataFileIdentification>();

        private GrossFileStructure fileStructureField = new GrossFileStructure();

        private ObservableCollection<VariableStatistic> StatisticsField = new ObservableCollection<VariableStatistic>();

        private CodeValue ByteOrderField;

        /// <summary>
        /// Ordered list of formats; the entry at index 0 is also what the obsolete Format property
        /// reads and writes.
        /// </summary>
        private ObservableCollection<CodeValue> FormatsField = new ObservableCollection<CodeValue>();

        private string delimiterField;

        private string dataFileVersionNumberField;

        private Date dataFileVersionDateField = new Date();

        private string dataFileVersionTypeField;

        private MultilingualString DataFileVersionRationaleField = new MultilingualString();

        private ObservableCollection<InformationClassification> InformationClassificationsField = new ObservableCollection<InformationClassification>();

        /// <summary>
        /// Constructor.
        /// </summary>
        public PhysicalInstance()
        {
            // Hooks SourceDatasets for change propagation as soon as the object is built, when
            // change tracking is enabled; WatchProperties hooks the same collection under the same
            // condition.
            if (!DisableChangeTracking)
            {
                PropagateChildChanges(SourceDatasets, "SourceDatasets");
            }
        }

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.PhysicalInstance;

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // Starts from the base class's replacement count; the type checks below decide where
            // else the replacement may land.
            int num = base.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.PhysicalInstance)
            {
                PhysicalInstance physicalInstance = child as PhysicalInstance;
                // A PhysicalInstance child is matched here only as the Dataset of a SourceDataset,
                // so each source dataset whose dataset has the replaced composite id is repointed
                // and counted. The null-conditional chain lets entries without a dataset be passed
                // over without throwing.
                foreach (SourceDataset sourceDataset in SourceDatasets)
                {
                    if (sourceDataset?.Dataset?.CompositeId == toReplace)
                    {
                        sourceDataset.Dataset = physicalInstance;
                        num++;
                    }
                }
                // Returns the base count plus one per repointed source dataset, e.g. a base count
                // of 0 and two matching entries give 2.
                return num;
            }
            if (child.ItemType == DdiItemType.DataRelationship)
            {
                // For the collection-held types the list's own ReplaceChild result is returned by
                // itself, so the base count in num is not included.
                return ((IList<DataRelationship>)DataRelationships).ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.VariableGroup)
            {
                return ((IList<VariableGroup>)VariableGroups).ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.RecordLayout)
            {
                return ((IList<RecordLayout>)RecordLayouts).ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.VariableStatistic)
            {
                return ((IList<VariableStatistic>)Statistics).ReplaceChild(toReplace, child);
            }
            // Organizations and individuals are referenced from the Dublin Core metadata. This
            // branch does not return, so coverage below also gets to replace the same child.
            if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
            {
                num += DublinCoreMetadata.ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.InformationClassification)
            {
                return ((IList<InformationClassification>)InformationClassifications).ReplaceChild(toReplace, child);
            }
            // Every type not handled by an early return reaches coverage, which adds its own
            // replacement count when coverage is set.
            if (Coverage != null)
            {
                num += Coverage.ReplaceChild(toReplace, child);
            }
            return num;
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            // Children are gathered in a fixed order: base children, source dataset targets,
            // relationships, groups, layouts, statistics, classifications, Dublin Core references,
            // then coverage.
            ChildItemCollection children = base.GetChildren();
            foreach (SourceDataset sourceDataset in SourceDatasets)
            {
                // Source datasets with no Dataset contribute nothing.
                if (sourceDataset?.Dataset != null)
                {
                    children.Add(sourceDataset.Dataset);
                }
            }
            foreach (DataRelationship dataRelationship in DataRelationships)
            {
                children.Add(dataRelationship);
            }
            foreach (VariableGroup variableGroup in VariableGroups)
            {
                children.Add(variableGroup);
            }
            foreach (RecordLayout recordLayout in RecordLayouts)
            {
                children.Add(recordLayout);
            }
            foreach (VariableStatistic statistic in Statistics)
            {
                children.Add(statistic);
            }
            foreach (InformationClassification informationClassification in InformationClassifications)
            {
                children.Add(informationClassification);
            }
            // The Dublin Core metadata is asked for the items it references, with this instance
            // passed in.
            foreach (IVersionable child in DublinCoreMetadata.GetChildren(this))
            {
                children.Add(child);
            }
            if (Coverage != null)
            {
                // Coverage's children are merged into the collection rather than added one by one.
                children.Merge(Coverage.GetChildren());
            }
            return children;
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            // A null identifier is rejected before any collection is touched.
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            int removed = base.RemoveChild(child);
            // Walks SourceDatasets from the end so RemoveAt does not shift entries not yet
            // visited. With matches at indexes 1 and 2, index 2 is removed first, index 1 still
            // points at the right entry, and removed grows by 2.
            for (int index = SourceDatasets.Count - 1; index >= 0; index--)
            {
                if (SourceDatasets[index]?.Dataset?.CompositeId == child)
                {
                    SourceDatasets.RemoveAt(index);
                    removed++;
                }
            }
            // The helper removes matching items from each of the five listed collections and
            // returns how many it removed. The final total sums the base, source datasets, these
            // collections, Dublin Core and coverage.
            removed += IdentifiableBase.RemoveChildHelper(child, DataRelationships, VariableGroups, RecordLayouts, Statistics, InformationClassifications);
            removed += DublinCoreMetadata.RemoveChild(child);
            if (Coverage != null)
            {
                removed += Coverage.RemoveChild(child);
            }
            return removed;
        }

        /// <inheritdoc />
        public override Collection<Guid> ChildTypesAccepted => new Collection<Guid>
        {
            DdiItemType.DataRelationship, DdiItemType.VariableGroup, DdiItemType.InformationClassification
        };

        /// <inheritdoc />
        public override void AddChild(IVersionable child)
        {
            // Only the three types in ChildTypesAccepted are added. Any other child is ignored
            // without error, including record layouts and statistics, which ReplaceChild and
            // RemoveChild do handle.
            if (child.ItemType == DdiItemType.DataRelationship)
            {
                DataRelationships.Add(child as DataRelationship);
            }
            else if (child.ItemType == DdiItemType.VariableGroup)
            {
                VariableGroups.Add(child as VariableGroup);
            }
            else if (child.ItemType == DdiItemType.InformationClassification)
            {
                InformationClassifications.Add(child as InformationClassification);
            }
        }

        /// <summary>
        /// Gets the specified Dublin Core Metadata element for this DDI element.
        /// </summary>
        [UIHint("skip")]
        public DublinCore DublinCoreMetadata
        {
            get
            {
                return dublinCoreMetadata;
            }
            set
            {
                // Assigning an equal value does nothing, so no notifications are raised.
                if (!object.Equals(dublinCoreMetadata, value))
                {
                    // The four describable properties are derived from the metadata's Title and
                    // Description, so each is announced as changed along with the metadata itself.
                    dublinCoreMetadata = value;
                    ((IDescribable)this).RaisePropertyChanged("DisplayLabel");
                    ((IDescribable)this).RaisePropertyChanged("Label");
                    ((IDescribable)this).RaisePropertyChanged("Description");
                    ((IDescribable)this).RaisePropertyChanged("ItemName");
                    OnPropertyChanged("DublinCoreMetadata");
                    // The new metadata gets a handler that reports Citation as changed whenever
                    // any of its own properties changes; a null value gets no handler.
                    if (!DisableChangeTracking && dublinCoreMetadata != null)
                    {
                        DublinCoreMetadata.PropertyChanged += delegate (object s, PropertyChangedEventArgs e)
                        {
                            OnPropertyChanged("Citation");
                        };
                    }
                }
            }
        }

        /// <inheritdoc />
        [NoDiff]
        public override string DisplayLabel
        {
            get
            {
                // Uses the best available title text; with no metadata the label is an empty
                // string.
                if (dublinCoreMetadata is not null)
                {
                    return dublinCoreMetadata.Title.Best;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets or sets information classifivation type.
        /// </summary>
        public CodeValue InformationClassificationType
        {
            get
            {
                return informationClassificationTypeField;
            }
            set
            {
                if (!object.Equals(informationClassificationTypeField, value))
                {
                    informationClassificationTypeField = value;
                    ((IDescribable)this).RaisePropertyChanged("InformationClassificationType");
                    // After the notification, the new code value is watched so its own edits are
                    // reported under this property's name.
                    WatchProperty(InformationClassificationType, "InformationClassificationType");
                }
            }
        }

        /// <summary>
        /// Gets or sets information classifition.
        /// </summary>
        public CodeValue LevelOfInformationClassification
        {
            get
            {
                return levelOfInformationClassificationField;
            }
            set
            {
                if (!object.Equals(levelOfInformationClassificationField, value))
                {
                    levelOfInformationClassificationField = value;
                    ((IDescribable)this).RaisePropertyChanged("LevelOfInformationClassification");
                    // Same pattern as InformationClassificationType: store, notify, then watch the
                    // new code value.
                    WatchProperty(LevelOfInformationClassification, "LevelOfInformationClassification");
                }
            }
        }

        /// <summary>
        /// Gets the Fingerprints.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<Fingerprint> Fingerprints => FingerprintsField;

        /// <summary>
        /// The setter only raises a change notification; the coverage object is hooked for tracking
        /// in WatchProperties.
        /// </summary>
        public Coverage Coverage
        {
            get
            {
                return coverageField;
            }
            set
            {
                if (!object.Equals(coverageField, value))
                {
                    coverageField = value;
                    ((IDescribable)this).RaisePropertyChanged("Coverage");
                }
            }
        }

        /// <summary>
        /// Gets the data relationships.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<DataRelationship> DataRelationships => DataRelationshipsField;

        /// <summary>
        /// Gets the source datasets.
        /// </summary>
        public ObservableCollection<SourceDataset> SourceDatasets => SourceDatasetsField;

        /// <summary>
        /// Gets the variable groups.
        /// </summary>
        [Display(GroupName = "Variable Groups", Order = 400)]
        public ObservableCollection<VariableGroup> VariableGroups => VariableGroupsField;

        /// <summary>
        /// Gets the Record Layouts.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<RecordLayout> RecordLayouts => RecordLayoutsField;

        /// <summary>
        /// Gets the File Identification elements.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<DataFileIdentification> FileIdentifications => FileIdentificationsField;

        /// <summary>
        /// Gets or sets the file structre.
        /// </summary>
        public GrossFileStructure FileStructure
        {
            get
            {
                return fileStructureField;
            }
            set
            {
                if (!object.Equals(fileStructureField, value))
                {
                    fileStructureField = value;
                    ((IDescribable)this).RaisePropertyChanged("FileStructure");
                }
            }
        }

        /// <summary>
        /// Gets statistics.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<VariableStatistic> Statistics => StatisticsField;

        /// <summary>
        /// Gets or sets the byte order
        /// </summary>
        [UIHint("skip")]
        public CodeValue ByteOrder
        {
            get
            {
                return ByteOrderField;
            }
            set
            {
                if (!object.Equals(ByteOrderField, value))
                {
                    ByteOrderField = value;
                    ((IDescribable)this).RaisePropertyChanged("ByteOrder");
                    // The new byte order code value is watched so edits inside it surface as
                    // ByteOrder changes.
                    WatchProperty(ByteOrder, "ByteOrder");
                }
            }
        }

        /// <summary>
        /// Gets the formats.
        /// </summary>
        [UIHint("skip")]
        public ObservableCollection<CodeValue> Formats => FormatsField;

        /// <summary>
        /// Gets or sets the format of this physical instance.
        /// </summary>
        [Obsolete("Use Formats instead.")]
        [UIHint("skip")]
        [NoDiff]
        public string Format
        {
            get
            {
                // Format is a view of the first entry in Formats. It is null when the list is
                // empty, and also null when that first entry is itself null.
                if (FormatsField.Count == 0)
                {
                    return null;
                }
                return FormatsField[0]?.Value;
            }
            set
            {
                // Compares ordinally against the current first format, so assigning the same text
                // raises no notification.
                if (string.Equals(Format, value, StringComparison.Ordinal))
                {
                    return;
                }
                // A null, empty or whitespace value removes only the first entry, so later formats
                // move up. With Formats holding csv and tsv, assigning an empty string leaves tsv,
                // which Format then returns.
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (FormatsField.Count > 0)
                    {
                        FormatsField.RemoveAt(0);
                    }
                }
                else if (FormatsField.Count == 0)
                {
                    // On an empty list the value becomes the first format; otherwise index 0 is
                    // overwritten and the rest of Formats stays as it was.
                    FormatsField.Add(new CodeValue(value));
                }
                else
                {
                    FormatsField[0] = new CodeValue(value);
                }
                ((IDescribable)this).RaisePropertyChanged("Format");
            }
        }

        /// <summary>
        /// Gets or sets the deleimiter character.
        /// </summary>
        [UIHint("skip")]
        public string Delimiter
        {
            get
            {
                return delimiterField;
            }
            set
            {
                // Ordinal comparison, so a difference in letter case alone counts as a change.
                if (!string.Equals(delimiterField, value, StringComparison.Ordinal))
                {
                    delimiterField = value;
                    ((IDescribable)this).RaisePropertyChanged("Delimiter");
                }
            }
        }

        /// <summary>
        /// Gets or sets the version number.
        /// </summary>
        public string DataFileVersionNumber
        {
            get
            {
                return dataFileVersionNumberField;
            }
            set
            {
                if (!string.Equals(dataFileVersionNumberField, value, StringComparison.Ordinal))
                {
                    dataFileVersionNumberField = value;
                    ((IDescribable)this).RaisePropertyChanged("DataFileVersionNumber");
                }
            }
        }

        /// <summary>
        /// Gets or sets the date of version.
        /// </summary>
        public Date DataFileVersionDate
        {
            get
            {
                return dataFileVersionDateField;
            }
            set
            {
                // object.Equals defers to Date's own Equals, so assigning an equal but distinct
                // Date is ignored.
                if (!object.Equals(dataFileVersionDateField, value))
                {
                    dataFileVersionDateField = value;
                    ((IDescribable)this).RaisePropertyChanged("DataFileVersionDate");
                }
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        public string DataFileVersionType
        {
            get
            {
                return dataFileVersionTypeField;
            }
            set
            {
                if (!string.Equals(dataFileVersionTypeField, value, StringComparison.Ordinal))
                {
                    dataFileVersionTypeField = value;
                    ((IDescribable)this).RaisePropertyChanged("DataFileVersionType");
                }
            }
        }

        /// <summary>
        /// Gets the rationale.
        /// </summary>
        public MultilingualString DataFileVersionRationale => DataFileVersionRationaleField;

        /// <summary>
        /// Gets the information classifications
        /// </summary>
        public ObservableCollection<InformationClassification> InformationClassifications => InformationClassificationsField;

        /// <inheritdoc />
        [UIHint("skip")]
        public MultilingualString Label => dublinCoreMetadata.Title;

        /// <inheritdoc />
        [Display(GroupName = "Basic", Order = 400)]
        public MultilingualString Description => dublinCoreMetadata.Description;

        /// <inheritdoc />
        [UIHint("skip")]
        public MultilingualString ItemName => dublinCoreMetadata.Title;

        /// <summary>
        /// Find the Statistics for a specific variable.
        /// </summary>
        /// <param name="variable">The Variable.</param>
        /// <returns>The VariableStatistic, or null if it can't be found.</returns>
        public VariableStatistic FindStatisticsForVariable(Variable variable)
        {
            // Linear scan of Statistics that returns the first entry whose variable reference has
            // the same Identifier as the given variable. Statistics without a reference are
            // skipped, and null is returned when nothing matches.
            VariableStatistic variableStatistic = null;
            foreach (VariableStatistic statistic in Statistics)
            {
                // Only the Identifier property is compared, not the full composite id.
                if (statistic.VariableReference != null && ((IdentifiableBase)statistic.VariableReference).Identifier == ((IdentifiableBase)variable).Identifier)
                {
                    variableStatistic = statistic;
                    break;
                }
            }
            return variableStatistic;
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            // All registrations, including the base class's, are skipped when change tracking is
            // disabled.
            if (!DisableChangeTracking)
            {
                // Nested objects are hooked with WatchProperty, most collections with
                // WatchCollection, and the fingerprint, source dataset and file identification
                // collections with PropagateChildChanges.
                WatchProperty(DublinCoreMetadata, "DublinCoreMetadata");
                PropagateChildChanges(Fingerprints, "Fingerprints");
                WatchProperty(Coverage, "Coverage");
                WatchCollection(DataRelationships, "DataRelationships");
                PropagateChildChanges(SourceDatasets, "SourceDatasets");
                WatchCollection(VariableGroups, "VariableGroups");
                WatchCollection(RecordLayouts, "RecordLayouts");
                PropagateChildChanges(FileIdentifications, "FileIdentifications");
                WatchProperty(FileStructure, "FileStructure");
                WatchCollection(Statistics, "Statistics");
                // Label and ItemName both resolve to the metadata's Title, so the same object is
                // watched under two names.
                WatchProperty(Label, "Label");
                WatchProperty(Description, "Description");
                WatchProperty(ItemName, "ItemName");
                WatchProperty(DataFileVersionDate, "DataFileVersionDate");
                WatchCollection(Formats, "Formats");
                // The base class registers its own properties last, still inside the tracking
                // guard.
                base.WatchProperties();
            }
        }
    }
}
