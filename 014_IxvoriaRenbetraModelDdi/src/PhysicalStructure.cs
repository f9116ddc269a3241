/*
 * Describes one physical structure: its format code, default delimiter, decimal positions, decimal
 * and digit group separators, and its gross record structures. Each setter stores the value and
 * raises a change notification only when it differs. The Format setter also announces
 * DisplayLabel, which is built from the format's text. GetChildren, ReplaceChild and RemoveChild
 * add nothing of their own and defer to the base class after rejecting a null argument.
 */
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class PhysicalStructure : DescribableBase, IVisitable
    {
        private ObservableCollection<GrossRecordStructure> RecordStructuresField = new ObservableCollection<GrossRecordStructure>();

        /// <summary>
        /// Null until set; DisplayLabel is an empty string while this is null or blank.
        /// </summary>
        private CodeValue FormatField;

        private string defaultDelimiterField;

        /// <summary>
        /// Null means no default number of decimal positions has been given.
        /// </summary>
        private int? defaultDecimalPositionsField;

        /// <summary>
        /// Both separator fields are chars, so each holds the default char value until a separator
        /// is assigned.
        /// </summary>
        private char defaultDecimalSeparatorField;

        private char defaultDigitGroupSeparatorField;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PhysicalStructure()
        {
        }

        /// <inheritdoc />
        public override Guid ItemType => DdiItemType.PhysicalStructure;

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            // Record structures are not reported as child items; only the base class's children
            // are returned.
            return base.GetChildren();
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // Null is rejected here before the base class is called; RemoveChild below follows the
            // same rule.
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            return base.ReplaceChild(toReplace, child);
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            return base.RemoveChild(child);
        }

        /// <summary>
        /// Gets or sets the format code value.
        /// </summary>
        public CodeValue Format
        {
            get
            {
                return FormatField;
            }
            set
            {
                if (!object.Equals(FormatField, value))
                {
                    FormatField = value;
                    ((IDescribable)this).RaisePropertyChanged("DisplayLabel");
                    ((IDescribable)this).RaisePropertyChanged("Format");
                    // After the notifications, the new code value is watched so its own edits are
                    // reported as Format changes.
                    WatchProperty(Format, "Format");
                }
            }
        }

        /// <inheritdoc />
        public override string DisplayLabel
        {
            get
            {
                // Uses the format's text when it is neither null nor whitespace, otherwise an
                // empty string.
                if (!CodeValue.IsNullOrWhiteSpace(Format))
                {
                    return Format.Value;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Internal list of delimiter names, shared by all instances. The DefaultDelimiter setter
        /// in this class does not consult it and stores any string.
        /// </summary>
        internal static List<string> ValidDefaultDelimiters { get; } = new List<string>
        {
            "space",
            "tab",
            "comma",
            "semicolon",
            "colon",
            "pipe",
            "other"
        };


        /// <summary>
        /// Gets or sets the default delimiter for the data product.
        /// </summary>
        public string DefaultDelimiter
        {
            get
            {
                return defaultDelimiterField;
            }
            set
            {
                // Ordinal comparison, so only an exact text change raises the notification.
                if (!string.Equals(defaultDelimiterField, value, StringComparison.Ordinal))
                {
                    defaultDelimiterField = value;
                    ((IDescribable)this).RaisePropertyChanged("DefaultDelimiter");
                }
            }
        }

        /// <summary>
        /// Gets or sets the default number of decimal positions
        /// </summary>
        public int? DefaultDecimalPositions
        {
            get
            {
                return defaultDecimalPositionsField;
            }
            set
            {
                // Nullable.Equals treats two nulls as equal and a null against a number as
                // different, so clearing an already unset value raises nothing.
                if (!System.Nullable.Equals(defaultDecimalPositionsField, value))
                {
                    defaultDecimalPositionsField = value;
                    ((IDescribable)this).RaisePropertyChanged("DefaultDecimalPositions");
                }
            }
        }

        /// <summary>
        /// Gets or sets the default decimal separator character.
        /// </summary>
        public char DefaultDecimalSeparator
        {
            get
            {
                return defaultDecimalSeparatorField;
            }
            set
            {
                if (defaultDecimalSeparatorField != value)
                {
                    defaultDecimalSeparatorField = value;
                    ((IDescribable)this).RaisePropertyChanged("DefaultDecimalSeparator");
                }
            }
        }

        /// <summary>
        /// Gets or sets the default digit group separator.
        /// </summary>
        public char DefaultDigitGroupSeparator
        {
            get
            {
                return defaultDigitGroupSeparatorField;
            }
            set
            {
                if (defaultDigitGroupSeparatorField != value)
                {
                    defaultDigitGroupSeparatorField = value;
                    ((IDescribable)this).RaisePropertyChanged("DefaultDigitGroupSeparator");
                }
            }
        }

        /// <summary>
        /// Gets the Record Structures.
        /// </summary>
        public ObservableCollection<GrossRecordStructure> RecordStructures => RecordStructuresField;

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (!VersionableBase.DisableChangeTracking)
            {
                // Only the record structures need hooking here; Format is watched from its setter
                // instead.
                PropagateChildChanges(RecordStructures, "RecordStructures");
                base.WatchProperties();
            }
        }
    }
}
