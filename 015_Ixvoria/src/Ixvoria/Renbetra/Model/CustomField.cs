/*
 * Holds one typed field value: ValueType selects which of the many value stores (string,
 * multilingual string, URI, date, date specifications, code values, related item ids, number,
 * boolean) is active, and HasValue, DisplayLabel and ToString each switch on it to read only that
 * store. Setters return early on equal values and otherwise raise notifications for the property
 * and for the derived HasValue or DisplayLabel. For MultipleDescribedRelationship,
 * MultipleRelatedItemIdsValue and MultipleMultilingualStringValue act as parallel lists where
 * entry i of one pairs with entry i of the other. Collection-change handlers copy each add,
 * remove, move or reset from one list onto the other, and a shared flag stops the copied change
 * from echoing back. A second flag, set between the OnDeserializing and OnDeserialized callbacks,
 * pauses that syncing while loading; the lists are then padded to equal length once at the end.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.Serialization;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model
{
    public class CustomField : NotificationObject
    {
        /// <summary>
        /// Re-entrancy guard that is true while one parallel list is being changed to match the
        /// other. Both handlers and NormalizeDescribedRelationshipCollections return at once when
        /// it is set, so a copied insert does not fire a copy back into the list it came from.
        /// </summary>
        private bool isSynchronizingDescribedRelationshipCollections;
        /// <summary>
        /// True only between the OnDeserializing and OnDeserialized callbacks. While it is set,
        /// list syncing and normalization are skipped, so the partly loaded lists are not padded
        /// with placeholders.
        /// </summary>
        private bool isDeserializingCustomField;

        /// <summary>
        /// The title of the field
        /// </summary>
        private MultilingualString title = new MultilingualString();
        /// <summary>
        /// There is no setter, so callers edit the returned MultilingualString in place; the
        /// instance is watched in WatchProperties under the name "Title".
        /// </summary>
        public MultilingualString Title
        {
            get { return this.title; }
        }

        /// <summary>
        /// The description of the field.
        /// </summary>
        private MultilingualString description = new MultilingualString();
        public MultilingualString Description
        {
            get { return this.description; }
        }

        private CustomFieldType ValueTypeField;
        /// <summary>
        /// The active type decides which store HasValue, DisplayLabel and ToString read, so both
        /// derived properties are notified before the type's own notification.
        /// </summary>
        public CustomFieldType ValueType
        {
            get { return this.ValueTypeField; }
            set
            {
                if ((this.ValueTypeField == value))
                {
                    return;
                }
                this.ValueTypeField = value;
                this.RaisePropertyChanged("HasValue");
                this.RaisePropertyChanged("DisplayLabel");

                // Switching to this type pads the two parallel lists at once. For example, with 3
                // ids and 1 description, two empty descriptions are appended, so later handlers
                // can copy changes by index.
                if (value == CustomFieldType.MultipleDescribedRelationship)
                {
                    this.NormalizeDescribedRelationshipCollections();
                }

                this.OnPropertyChanged("ValueType");
            }
        }

        private Nullable<Guid> DefinedTypeIdField;
        /// <summary>
        /// Nullable Equals treats null to null as no change. HasDefinedType is notified as well
        /// because it is derived from this value.
        /// </summary>
        public Nullable<Guid> DefinedTypeId
        {
            get { return this.DefinedTypeIdField; }
            set
            {
                if ((DefinedTypeId.Equals(value) == true))
                {
                    return;
                }
                this.DefinedTypeIdField = value;
                this.OnPropertyChanged("DefinedTypeId");
                RaisePropertyChanged("HasDefinedType");
            }
        }

        /// <summary>
        /// True only when the store selected by ValueType holds something usable; the other stores
        /// are ignored, so a leftover StringValue does not count for a Number field.
        /// </summary>
        public bool HasValue
        {
            get
            {
                switch (ValueType)
                {
                    case CustomFieldType.String:
                        // For the String type a NumberValue also counts. For example, StringValue
                        // null with NumberValue 5 gives true.
                        return !String.IsNullOrEmpty(this.StringValue) || this.NumberValue.HasValue;

                    case CustomFieldType.MultilingualString:
                        return this.MultilingualStringValue.HasValue;

                    case CustomFieldType.Uri:
                        return this.UriValue != null;

                    case CustomFieldType.Date:
                        return this.DateValue.HasValue;

                    case CustomFieldType.DateSpecification:
                        // The setter can store null, so null is checked before IsEmpty.
                        return this.DateSpecificationValue != null && this.DateSpecificationValue.IsEmpty == false;

                    case CustomFieldType.MultipleDateSpecification:
                        // Null and empty entries are skipped. For example, a list of [null, empty]
                        // gives false, while an empty list gives false as well.
                        return this.MultipleDateSpecificationsValue.Any(x => x != null && x.IsEmpty == false);

                    case CustomFieldType.ControlledVocabulary:
                        return !String.IsNullOrEmpty(StringValue);

                    case CustomFieldType.MultiSelectControlledVocabulary:
                        return this.MultipleCodeValues.Any(x => !CodeValue.IsNullOrWhiteSpace(x));

                    // Single and described relationships share this check, so a description
                    // without an id does not count as a value.
                    case CustomFieldType.Relationship:
                    case CustomFieldType.DescribedRelationship:
                        return this.RelatedItemIdValue != null;

                    case CustomFieldType.MultipleRelationship:
                        return this.MultipleRelatedItemIdsValue != null && this.MultipleRelatedItemIdsValue.Any(x => x != null);

                    // Only the ids count. Described entries whose ids are all null, or a list that
                    // is still null, give false.
                    case CustomFieldType.MultipleDescribedRelationship:
                        return this.MultipleRelatedItemIdsValue != null
                            && this.MultipleRelatedItemIdsValue.Any(x => x != null);

                    case CustomFieldType.Number:
                        return this.NumberValue.HasValue;

                    case CustomFieldType.Boolean:
                        return this.BooleanValue.HasValue;

                    // Any type not listed here reports no value.
                    default:
                        return false;
                }
            }
        }

        private TypedIdTriple controlledVocabularyId;
        public TypedIdTriple ControlledVocabularyId
        {
            get { return this.controlledVocabularyId; }
            set
            {
                if ((controlledVocabularyId == value))
                {
                    return;
                }
                this.controlledVocabularyId = value;
                this.OnPropertyChanged("ControlledVocabularyId");
            }
        }

        private Guid RelationshipTargetTypeField;
        public Guid RelationshipTargetType
        {
            get { return this.RelationshipTargetTypeField; }
            set
            {
                if ((this.RelationshipTargetTypeField == value))
                {
                    return;
                }
                this.RelationshipTargetTypeField = value;
                this.OnPropertyChanged("RelationshipTargetType");
            }
        }

        private string stringValue;
        /// <summary>
        /// Ordinal comparison means a change in case alone counts as a change. DisplayLabel is
        /// notified because it can fall back to this string.
        /// </summary>
        public string StringValue
        {
            get { return this.stringValue; }
            set
            {
                if (String.Equals(this.stringValue, value, StringComparison.Ordinal))
                {
                    return;
                }
                this.stringValue = value;
                this.RaisePropertyChanged("HasValue");
                this.OnPropertyChanged("StringValue");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        private Uri uriValue;
        public Uri UriValue
        {
            get { return this.uriValue; }
            set
            {
                if ((uriValue == value))
                {
                    return;
                }
                this.uriValue = value;
                this.RaisePropertyChanged("HasValue");
                this.OnPropertyChanged("UriValue");
            }
        }
        private Nullable<DateTime> dateValue;
        public Nullable<DateTime> DateValue
        {
            get { return this.dateValue; }
            set
            {
                if ((dateValue.Equals(value) == true))
                {
                    return;
                }
                this.dateValue = value;
                this.RaisePropertyChanged("HasValue");
                this.OnPropertyChanged("DateValue");
            }
        }

        /// <summary>
        /// Starts non-null and is watched from the constructor, so edits made inside it are
        /// reported before it is ever replaced.
        /// </summary>
        private DateSpecification dateSpecificationValue = new DateSpecification();

        /// <summary>
        /// Object.Equals uses DateSpecification's own Equals if it overrides one. A new instance is
        /// passed to WatchProperty so that changes inside it are reported as
        /// DateSpecificationValue.
        /// </summary>
        public DateSpecification DateSpecificationValue
        {
            get { return dateSpecificationValue; }
            set
            {
                if (Object.Equals(dateSpecificationValue, value))
                {
                    return;
                }
                dateSpecificationValue = value;
                this.RaisePropertyChanged("HasValue");
                WatchProperty(dateSpecificationValue, "DateSpecificationValue");
                this.OnPropertyChanged("DateSpecificationValue"); 
            }
        }

        private readonly ObservableCollection<DateSpecification> multipleDateSpecificationsValue =
            new ObservableCollection<DateSpecification>();

        public ObservableCollection<DateSpecification> MultipleDateSpecificationsValue
        {
            get { return multipleDateSpecificationsValue; }
        }

        /// <summary>
        /// Follows the ShouldSerializeX naming pattern honoured by serializers such as
        /// XmlSerializer and Json.NET, so the value is written only when the field's type is
        /// DateSpecification.
        /// </summary>
        public bool ShouldSerializeDateSpecificationValue()
        {
            return this.ValueType == CustomFieldType.DateSpecification;
        }

        /// <summary>
        /// The list is written only for the MultipleDateSpecification type.
        /// </summary>
        public bool ShouldSerializeMultipleDateSpecificationsValue()
        {
            return this.ValueType == CustomFieldType.MultipleDateSpecification;
        }

        /// <summary>
        /// Read-only field: callers add and remove codes on this one instance, which the
        /// constructor hooks for change propagation.
        /// </summary>
        private readonly ObservableCollection<CodeValue> multipleCodeValues = new ObservableCollection<CodeValue>();

        public ObservableCollection<CodeValue> MultipleCodeValues
        {
            get { return multipleCodeValues; }
        }

        /// <summary>
        /// The codes are written only for the MultiSelectControlledVocabulary type.
        /// </summary>
        public bool ShouldSerializeMultipleCodeValues()
        {
            return this.ValueType == CustomFieldType.MultiSelectControlledVocabulary;
        }

        private TypedIdTriple RelatedItemIdValueField;
        public TypedIdTriple RelatedItemIdValue
        {
            get { return this.RelatedItemIdValueField; }
            set
            {
                if ((RelatedItemIdValueField == value))
                {
                    return;
                }
                this.RelatedItemIdValueField = value;
                this.RaisePropertyChanged("HasValue");
                this.OnPropertyChanged("RelatedItemIdValue");
            }
        }

        /// <summary>
        /// Not created by the constructor. It stays null until it is assigned or until
        /// EnsureMultipleRelatedItemIdsValue creates it, which is why readers check it for null.
        /// </summary>
        private ObservableCollection<TypedIdTriple> MultipleRelatedItemIdsValueField;

        /// <summary>
        /// Assigning the same instance only refreshes HasValue, which helps after in-place edits. A
        /// new instance moves the CollectionChanged handler from the old list to the new one, so
        /// only the current list drives syncing.
        /// </summary>
        public ObservableCollection<TypedIdTriple> MultipleRelatedItemIdsValue
        {
            get { return this.MultipleRelatedItemIdsValueField; }
            set
            {
                if (ReferenceEquals(this.MultipleRelatedItemIdsValueField, value))
                {
                    this.RaisePropertyChanged("HasValue");
                    return;
                }

                if (this.MultipleRelatedItemIdsValueField != null)
                {
                    this.MultipleRelatedItemIdsValueField.CollectionChanged -=
                        this.MultipleRelatedItemIdsValue_CollectionChanged;
                }

                this.MultipleRelatedItemIdsValueField = value;

                if (this.MultipleRelatedItemIdsValueField != null)
                {
                    this.MultipleRelatedItemIdsValueField.CollectionChanged +=
                        this.MultipleRelatedItemIdsValue_CollectionChanged;

                    this.PropagateChildChanges(
                        this.MultipleRelatedItemIdsValueField,
                        "MultipleRelatedItemIdsValue");
                }

                // During loading, normalization is deferred to OnDeserializedCustomField, which
                // runs once when the whole object is read.
                if (!this.isDeserializingCustomField
                    && this.ValueType == CustomFieldType.MultipleDescribedRelationship)
                {
                    this.NormalizeDescribedRelationshipCollections();
                }

                this.OnPropertyChanged("MultipleRelatedItemIdsValue");
                this.RaisePropertyChanged("HasValue");
            }
        }

        /// <summary>
        /// Descriptions paired by index with MultipleRelatedItemIdsValue for the
        /// MultipleDescribedRelationship type. The list is read-only, so the handler the
        /// constructor attaches stays valid for the object's lifetime.
        /// </summary>
        private readonly ObservableCollection<MultilingualString> multipleMultilingualStringValue =
            new ObservableCollection<MultilingualString>();

        public ObservableCollection<MultilingualString> MultipleMultilingualStringValue
        {
            get { return multipleMultilingualStringValue; }
        }

        /// <summary>
        /// The descriptions are written only for the type that pairs them with ids.
        /// </summary>
        public bool ShouldSerializeMultipleMultilingualStringValue()
        {
            return this.ValueType == CustomFieldType.MultipleDescribedRelationship;
        }

        /// <summary>
        /// Serves as the value for the MultilingualString type and as the description for the
        /// single DescribedRelationship type in ToString.
        /// </summary>
        private MultilingualString multilingualStringValue = new MultilingualString();
        public MultilingualString MultilingualStringValue
        {
            get { return this.multilingualStringValue; }
        }

        private Nullable<Decimal> numberValue;
        public Nullable<Decimal> NumberValue
        {
            get { return this.numberValue; }
            set
            {
                if ((numberValue.Equals(value) == true))
                {
                    return;
                }
                this.numberValue = value;
                this.RaisePropertyChanged("HasValue");
                this.OnPropertyChanged("NumberValue");
            }
        }

        private Nullable<Boolean> booleanValue;
        /// <summary>
        /// DisplayLabel is notified because, for the Boolean type, the label shows this value.
        /// </summary>
        public Nullable<Boolean> BooleanValue
        {
            get { return this.booleanValue; }
            set
            {
                if ((booleanValue.Equals(value) == true))
                {
                    return;
                }
                this.booleanValue = value;
                this.OnPropertyChanged("BooleanValue");
                this.OnPropertyChanged("HasValue");
                this.OnPropertyChanged("DisplayLabel");
            }
        }

        /// <summary>
        /// Hooks the child objects that exist from the start. The related-id list is not hooked
        /// here because it starts null and its setter attaches the handler when a list is assigned.
        /// </summary>
        public CustomField()
        {
            WatchProperty(this.MultilingualStringValue, "MultilingualStringValue");
            WatchProperty(this.DateSpecificationValue, "DateSpecificationValue");
            this.PropagateChildChanges(this.MultipleDateSpecificationsValue, "MultipleDateSpecificationsValue");
            this.PropagateChildChanges(this.MultipleCodeValues, "MultipleCodeValues");
            this.MultipleMultilingualStringValue.CollectionChanged +=
                this.MultipleMultilingualStringValue_CollectionChanged;

            this.PropagateChildChanges(
                this.MultipleMultilingualStringValue,
                "MultipleMultilingualStringValue");
        }

        /// <summary>
        /// The serializer calls this before it fills any members, so the syncing guarded by the
        /// flag stays off while the lists are loaded.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializingCustomField(StreamingContext context)
        {
            this.isDeserializingCustomField = true;
        }

        /// <summary>
        /// Clears the flag first; NormalizeDescribedRelationshipCollections returns early while the
        /// flag is set, so the order matters.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedCustomField(StreamingContext context)
        {
            this.isDeserializingCustomField = false;

            if (this.ValueType == CustomFieldType.MultipleDescribedRelationship)
            {
                this.NormalizeDescribedRelationshipCollections();
            }
        }

        /// <summary>
        /// Copies a change in the id list onto the description list, inserting a new empty
        /// MultilingualString for each added id so that the indexes stay aligned. The change is
        /// ignored for other types, while a copy is in progress, and during loading.
        /// </summary>
        private void MultipleRelatedItemIdsValue_CollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if (this.ValueType != CustomFieldType.MultipleDescribedRelationship
                || this.isSynchronizingDescribedRelationshipCollections
                    || this.isDeserializingCustomField)
            {
                return;
            }

            this.isSynchronizingDescribedRelationshipCollections = true;

            try
            {
                // For example, inserting one id at index 2 inserts a blank description at index 2.
                MirrorCollectionChange(
                    e,
                    this.MultipleMultilingualStringValue,
                    () => new MultilingualString());
            }
            finally
            {
                this.isSynchronizingDescribedRelationshipCollections = false;
            }
        }

        /// <summary>
        /// Copies a change in the description list onto the id list, in the other direction from
        /// MultipleRelatedItemIdsValue_CollectionChanged.
        /// </summary>
        private void MultipleMultilingualStringValue_CollectionChanged(
            object sender,
            NotifyCollectionChangedEventArgs e)
        {
            if (this.ValueType != CustomFieldType.MultipleDescribedRelationship
                || this.isSynchronizingDescribedRelationshipCollections
                    || this.isDeserializingCustomField)
            {
                return;
            }

            this.isSynchronizingDescribedRelationshipCollections = true;

            try
            {
                // NewStartingIndex is -1 for removes and resets, and NewItems is then null, so the
                // count is 0. EnsureNonNullDescriptions treats the negative start as a scan of the
                // whole list.
                this.EnsureNonNullDescriptions(
                    e.NewStartingIndex,
                    e.NewItems?.Count ?? 0);

                // The id list may still be null. Creating it goes through the setter, whose call
                // to NormalizeDescribedRelationshipCollections returns at once because the flag is
                // already set.
                this.EnsureMultipleRelatedItemIdsValue();

                // Added ids are null placeholders; each one counts as no value until a real id is
                // assigned.
                MirrorCollectionChange(
                    e,
                    this.MultipleRelatedItemIdsValue,
                    () => null);
            }
            finally
            {
                this.isSynchronizingDescribedRelationshipCollections = false;
            }
        }

        /// <summary>
        /// Assigns through the property rather than the field so that the new list gets its
        /// CollectionChanged handler.
        /// </summary>
        private void EnsureMultipleRelatedItemIdsValue()
        {
            if (this.MultipleRelatedItemIdsValue == null)
            {
                this.MultipleRelatedItemIdsValue =
                    new ObservableCollection<TypedIdTriple>();
            }
        }

        /// <summary>
        /// Pads the shorter list to the length of the longer one and never trims. For example, with
        /// 1 id and 3 descriptions, two null ids are appended. The appends do not trigger copying
        /// because the flag is set.
        /// </summary>
        private void NormalizeDescribedRelationshipCollections()
        {
            if (this.isSynchronizingDescribedRelationshipCollections || isDeserializingCustomField)
            {
                return;
            }

            this.isSynchronizingDescribedRelationshipCollections = true;

            try
            {
                this.EnsureMultipleRelatedItemIdsValue();

                int count = Math.Max(
                    this.MultipleRelatedItemIdsValue.Count,
                    this.MultipleMultilingualStringValue.Count);

                while (this.MultipleRelatedItemIdsValue.Count < count)
                {
                    this.MultipleRelatedItemIdsValue.Add(null);
                }

                while (this.MultipleMultilingualStringValue.Count < count)
                {
                    this.MultipleMultilingualStringValue.Add(new MultilingualString());
                }

                // Padding does not remove null descriptions that already exist, so the whole list
                // is scanned afterwards.
                this.EnsureNonNullDescriptions(
                    0,
                    this.MultipleMultilingualStringValue.Count);
            }
            finally
            {
                this.isSynchronizingDescribedRelationshipCollections = false;
            }
        }

        /// <summary>
        /// A negative start means the whole list. The end is clamped to the list length: for
        /// example, start 4 and count 3 on a list of 5 checks index 4 only.
        /// </summary>
        private void EnsureNonNullDescriptions(
            int startIndex,
            int count)
        {
            if (startIndex < 0)
            {
                startIndex = 0;
                count = this.MultipleMultilingualStringValue.Count;
            }

            int end = Math.Min(
                startIndex + count,
                this.MultipleMultilingualStringValue.Count);

            for (int i = startIndex; i < end; i++)
            {
                if (this.MultipleMultilingualStringValue[i] == null)
                {
                    // Writing through the indexer raises a Replace event on this list; the handler
                    // returns early because every caller has set the sync flag.
                    this.MultipleMultilingualStringValue[i] =
                        new MultilingualString();
                }
            }
        }

        /// <summary>
        /// Applies the same positional action to the target, creating placeholder items through
        /// createItem instead of copying, since the two lists hold different item types. A Replace
        /// action has no case here and leaves the target unchanged.
        /// </summary>
        private static void MirrorCollectionChange<T>(
            NotifyCollectionChangedEventArgs e,
            ObservableCollection<T> target,
            Func<T> createItem)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    {
                        // A negative start index means the position is unknown, so items are
                        // appended. Each insert is clamped to target.Count, so a shorter target
                        // gets an append instead of an exception. For example, start 1 with two
                        // new items inserts at 1 and then at 2.
                        int insertIndex = e.NewStartingIndex >= 0
                            ? e.NewStartingIndex
                            : target.Count;

                        foreach (var item in e.NewItems)
                        {
                            target.Insert(
                                Math.Min(insertIndex++, target.Count),
                                createItem());
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Remove:
                    {
                        // The same index is removed once per old item because later items shift
                        // down; for example, removing 2 items from index 3 removes target[3]
                        // twice. Indexes outside the target are skipped.
                        int removeIndex = e.OldStartingIndex;

                        foreach (var item in e.OldItems)
                        {
                            if (removeIndex >= 0 &&
                                removeIndex < target.Count)
                            {
                                target.RemoveAt(removeIndex);
                            }
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Move:
                    {
                        // Only single-item moves whose two indexes both fall inside the target are
                        // copied; other moves leave the target as it is.
                        if (e.OldItems.Count == 1
                            && e.OldStartingIndex >= 0
                            && e.OldStartingIndex < target.Count
                            && e.NewStartingIndex >= 0
                            && e.NewStartingIndex < target.Count)
                        {
                            target.Move(
                                e.OldStartingIndex,
                                e.NewStartingIndex);
                        }

                        break;
                    }

                case NotifyCollectionChangedAction.Reset:
                    {
                        // Clearing one list clears the other, which keeps both lists at length
                        // zero.
                        target.Clear();
                        break;
                    }
            }
        }

        /// <summary>
        /// Copies into the existing MultilingualStringValue instead of replacing it, so the watcher
        /// attached by this() stays on the object that holds the value.
        /// </summary>
        public CustomField(
                    Guid definedTypeId,
                    string fieldTitle,
                    MultilingualString value)
            : this()
        {
            this.DefinedTypeId = definedTypeId;
            this.ValueType = CustomFieldType.MultilingualString;
            this.Title.Current = fieldTitle;
            this.MultilingualStringValue.Copy(value);
        }

        /// <summary>
        /// Picks the first available label in this order: the title, then a non-blank string, then
        /// a non-empty multilingual string, then a set boolean, then the literal "Annotation". For
        /// example, a Boolean field with no title and the value false shows "False".
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (this.Title.IsEmpty == false)
                {
                    return this.Title.Best;
                }

                if (this.ValueType == CustomFieldType.String
                    && !String.IsNullOrWhiteSpace(this.StringValue))
                {
                    return this.StringValue;
                }

                if (this.ValueType == CustomFieldType.MultilingualString
                    && !this.MultilingualStringValue.IsEmpty)
                {
                    return this.MultilingualStringValue.Best;
                }

                if (this.ValueType == CustomFieldType.Boolean)
                {
                    if (this.BooleanValue.HasValue)
                    {
                        return this.BooleanValue.ToString();
                    }
                }

                return "Annotation";
            }
        }

        /// <summary>
        /// Gives the active value as text, or null when it is empty. Dates use the round-trip "o"
        /// format, and lists are joined with ", ".
        /// </summary>
        public override string ToString()
        {
            switch (ValueType)
            {
                case CustomFieldType.String:
                    return this.StringValue;

                case CustomFieldType.MultilingualString:
                    if (!this.MultilingualStringValue.HasValue)
                    {
                        return null;
                    }

                    return this.MultilingualStringValue.ToJson();

                case CustomFieldType.Uri:
                    if (this.UriValue == null)
                    {
                        return null;
                    }

                    return this.UriValue.ToString();

                case CustomFieldType.Date:
                    if (!this.DateValue.HasValue)
                    {
                        return null;
                    }

                    return this.DateValue.Value.ToString("o");

                case CustomFieldType.DateSpecification:
                    if (this.DateSpecificationValue == null
                        || this.DateSpecificationValue.IsEmpty)
                    {
                        return null;
                    }

                    return this.DateSpecificationValue.ToString();

                case CustomFieldType.MultipleDateSpecification:
                    var dates = this.MultipleDateSpecificationsValue
                        .Where(x => x != null && x.IsEmpty == false)
                        .Select(x => x.ToString());

                    if (!dates.Any())
                    {
                        return null;
                    }

                    return String.Join(", ", dates);

                case CustomFieldType.ControlledVocabulary:
                    return this.StringValue;

                case CustomFieldType.MultiSelectControlledVocabulary:
                    // Duplicate codes are removed with ordinal comparison; for example, codes "a",
                    // "a" and "b" give "a, b".
                    var values = this.MultipleCodeValues
                        .Where(x => !CodeValue.IsNullOrWhiteSpace(x))
                        .Select(x => x.Value)
                        .Distinct(StringComparer.Ordinal);

                    if (!values.Any())
                    {
                        return null;
                    }

                    return String.Join(", ", values);

                case CustomFieldType.Relationship:
                    return this.RelatedItemIdValue?.ToString();

                case CustomFieldType.DescribedRelationship:
                    return FormatDescribedRelationship(
                        this.RelatedItemIdValue,
                        this.MultilingualStringValue);

                case CustomFieldType.MultipleRelationship:
                    if (this.MultipleRelatedItemIdsValue == null
                        || !this.MultipleRelatedItemIdsValue.Any(x => x != null))
                    {
                        return null;
                    }

                    return String.Join(
                        ", ",
                        this.MultipleRelatedItemIdsValue.Where(x => x != null).Select(x => x.ToString()));

                case CustomFieldType.MultipleDescribedRelationship:
                    if (this.MultipleRelatedItemIdsValue == null)
                    {
                        return null;
                    }

                    // Pairs ids with descriptions by index; where the description list is shorter,
                    // an id is shown alone. Null ids yield null and are filtered out.
                    var descriptions = this.MultipleRelatedItemIdsValue
                        .Select((x, i) => FormatDescribedRelationship(
                            x,
                            i < this.MultipleMultilingualStringValue.Count
                                ? this.MultipleMultilingualStringValue[i]
                                : null))
                        .Where(x => !String.IsNullOrWhiteSpace(x));

                    if (!descriptions.Any())
                    {
                        return null;
                    }

                    return String.Join(", ", descriptions);

                case CustomFieldType.Number:
                    if (!this.NumberValue.HasValue)
                    {
                        return null;
                    }

                    // decimal.ToString() without arguments formats with the current culture.
                    return this.NumberValue.Value.ToString();

                case CustomFieldType.Boolean:
                    return this.BooleanValue?.ToString();

                default:
                    return null;
            }
        }

        /// <summary>
        /// A null id gives null, which callers filter out. A missing or empty description gives the
        /// id alone; otherwise the result is "id: description", using the description's Best text.
        /// </summary>
        private static string FormatDescribedRelationship(
            TypedIdTriple id,
            MultilingualString description)
        {
            if (id == null)
            {
                return null;
            }

            if (description == null || !description.HasValue)
            {
                return id.ToString();
            }

            return $"{id}: {description.Best}";
        }

        /// <summary>
        /// Attaches change watching to every child object and collection, unless change tracking is
        /// switched off globally; the base class runs last.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking == true)
            {
                return;
            }

            WatchProperty(Title, "Title");
            WatchProperty(Description, "Description");
            PropagateChildChanges(MultipleRelatedItemIdsValue, "MultipleRelatedItemIdsValue");
            WatchProperty(MultilingualStringValue, "MultilingualStringValue");
            PropagateChildChanges(MultipleMultilingualStringValue, "MultipleMultilingualStringValue");
            WatchProperty(DateSpecificationValue, "DateSpecificationValue");
            PropagateChildChanges(MultipleDateSpecificationsValue, "MultipleDateSpecificationsValue");
            PropagateChildChanges(MultipleCodeValues, "MultipleCodeValues");
            base.WatchProperties();
        }

        /// <summary>
        /// Every CustomFieldType value in enum declaration order, read once by the static
        /// initializer and shared by all callers.
        /// </summary>
        public static Array ValueTypes
        {
            get
            {
                return valueTypes;
            }
        }

        private static Array valueTypes = Enum.GetValues(typeof(CustomFieldType));

        /// <summary>
        /// Both null and Guid.Empty count as no defined type.
        /// </summary>
        public bool HasDefinedType
        {
            get
            {
                if (this.DefinedTypeId.HasValue == false)
                {
                    return false;
                }
                if (this.DefinedTypeId.Value == Guid.Empty)
                {
                    return false;
                }
                return true;
            }
        }
    }
}
