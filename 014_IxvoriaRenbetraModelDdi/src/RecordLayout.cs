/*
 * Describes one record layout: an optional physical structure, a list of data items, a header
 * flag, a character set and an array base. Each setter raises change notifications only when the
 * value actually changes. The label, display label and summary all derive from the physical
 * structure's Format. Assigning a structure copies its format into Label and, while tracking is
 * on, subscribes so that later format changes keep Label in step. Child operations treat the
 * structure and each data item's Variable as children. RemoveChild clears those references rather
 * than removing data items from the list.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    using System;
    using System.Collections.ObjectModel;
    using Newtonsoft.Json;
    using Ixvoria.Renbetra.Model.Utility;

    /// <summary>
    /// Represents a record layout using this <see cref="IVersionable"/> object.
    /// </summary>
    public class RecordLayout : DescribableBase, IVisitable, ISummaryText
    {
        public override Guid ItemType { get { return DdiItemType.RecordLayout; } }

        /// <summary>
        /// Gets or sets the <see cref="PhysicalStructure"/> associated with the record.
        /// </summary>
        public PhysicalStructure PhysicalStructure
        {
            get { return PhysicalStructureField; }
            set
            {
                // Object.Equals handles null on either side. Assigning the same or an equal
                // structure returns early and raises nothing.
                if (Object.Equals(PhysicalStructureField, value))
                    return;

                PhysicalStructureField = value;
                // DisplayLabel and Summary are computed from the structure and have no setters, so
                // their changes are announced here.
                RaisePropertyChanged("DisplayLabel");
                // Update summary text
                RaisePropertyChanged("Summary");
                OnPropertyChanged("PhysicalStructure");

                // Set label
                if (PhysicalStructure != null && !CodeValue.IsNullOrWhiteSpace(PhysicalStructure.Format))
                {
                    // Label is copied only when the format is not blank. Assigning null, or a
                    // structure with a blank format, leaves Label holding its previous text.
                    Label.Current = PhysicalStructure.Format.Value;
                    
                    if (!DisableChangeTracking)
                        PhysicalStructure.PropertyChanged += (s, e) => 
                        {
                            if (e.PropertyName == "Format" && PhysicalStructure != null)
                                Label.Current = PhysicalStructure.Format.Value;
                        };
                }

            }
        }
        /// <summary>
        /// A null value means there is no structure, which makes DisplayLabel fall back to fixed
        /// text and Summary empty.
        /// </summary>
        private PhysicalStructure PhysicalStructureField;
        /// <summary>
        /// Gets the data items of the record.
        /// </summary>
        public ObservableCollection<DataItem> DataItems
        {
            get { return DataItemsField; }
        }
        /// <summary>
        /// Has no setter, so edits happen in place on the collection that WatchProperties
        /// registers.
        /// </summary>
        private ObservableCollection<DataItem> DataItemsField = new ObservableCollection<DataItem>();

        /// <summary>
        /// Gets or sets a flag indicating whether the first row is a header.
        /// </summary>
        public bool IsFirstRowHeader
        {
            get { return IsFirstRowHeaderField; }
            set
            {
                if (IsFirstRowHeaderField == value)
                    return;

                IsFirstRowHeaderField = value;
                RaisePropertyChanged("IsFirstRowHeader");
            }
        }

        private bool IsFirstRowHeaderField;

        /// <summary>
        /// Gets or sets the character set.
        /// </summary>
        public CodeValue CharacterSet
        {
            get { return CharacterSetField; }
            set
            {
                if (Object.Equals(CharacterSetField, value))
                    return;

                CharacterSetField = value;
                RaisePropertyChanged("CharacterSet");
            }
        }

        private CodeValue CharacterSetField;

        /// <summary>
        /// Gets or sets the array base for the data file. Typically 0 or 1.
        /// </summary>
        public int ArrayBase
        {
            // The value is stored as given, with no range check. An unset layout reads 0.
            get { return ArrayBaseField; }
            set
            {
                if (ArrayBaseField == value)
                    return;

                ArrayBaseField = value;
                RaisePropertyChanged("ArrayBase");
            }
        }

        private int ArrayBaseField;

        /// <summary>
        /// Gets the child items of this instance.
        /// </summary>
        /// <returns>A collection of <see cref="IVersionable"/> items included by this instance.</returns>
        public override ChildItemCollection GetChildren()
        {
            // Only each data item's Variable becomes a child, not the DataItem itself, and items
            // without a variable are skipped. For example, a structure plus three data items, one
            // of them without a variable, adds three children after the base ones.
            var children = base.GetChildren();

            if (PhysicalStructure != null)
                children.Add(PhysicalStructure);

            foreach (var item in DataItems)
            {
                if (item.Variable != null)
                    children.Add(item.Variable);
            }

            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            // The setter delegate assigns through the PhysicalStructure property, so a replacement
            // also updates Label and raises the DisplayLabel and Summary notifications.
            if (child.ItemType == DdiItemType.PhysicalStructure)
                replaced += TryReplaceChild<PhysicalStructure>(() => PhysicalStructure, x => PhysicalStructure = x, toReplace, child);

            if (child.ItemType == DdiItemType.Variable)
            {
                // Every data item gets its own replacement attempt, so all variable references in
                // the list are covered and null entries are skipped.
                foreach (DataItem item in DataItems)
                {
                    if (item != null)
                        replaced += TryReplaceChild<Variable>(() => item.Variable, x => item.Variable = x, toReplace, child);
                }
            }
            return replaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int itemsFound = base.RemoveChild(child);

            // Clearing goes through the property setter, which raises notifications but leaves
            // Label with its last copied text. For example, a matching structure and two data
            // items referencing the same variable add 3 to the count.
            if (PhysicalStructure != null && PhysicalStructure.CompositeId == child)
            {
                PhysicalStructure = null;
                ++itemsFound;
            }

            foreach (DataItem item in DataItems)
            {
                if (item != null && item.Variable != null && item.Variable.CompositeId == child)
                {
                    // The DataItem stays in DataItems; only its variable reference is cleared.
                    item.Variable = null;
                    ++itemsFound;
                }
            }

            return itemsFound;
        }

        /// <summary>
        /// Represents the display label used for this <see cref="IVersionable"/>.
        /// </summary>
        public override string DisplayLabel
        {
            get
            {
                // Returns the fixed text "Record Layout" when there is no structure or its format
                // is blank.
                if (PhysicalStructure != null && !CodeValue.IsNullOrWhiteSpace(PhysicalStructure.Format))
                    return PhysicalStructure.Format.Value;

                return "Record Layout";
            }
        }

        /// <summary>
        /// Gets the summary text for this instance.
        /// </summary>
        public MultilingualString Summary
        {
            get
            {
                // A new MultilingualString is built on every call, so edits to a returned value do
                // not persist.
                if (PhysicalStructure != null && !CodeValue.IsNullOrWhiteSpace(PhysicalStructure.Format))
                    return new MultilingualString() { Current = PhysicalStructure.Format.Value };

                return new MultilingualString();
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            PropagateChildChanges(DataItems, "DataItems");
            WatchProperty(Summary, "Summary");

            base.WatchProperties();
        }
    }
}
