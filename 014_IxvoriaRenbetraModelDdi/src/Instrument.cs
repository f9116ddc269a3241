/*
 * Models a data-collection instrument that owns a custom sequence activity as its top-level flow,
 * a type code and a list of external location URIs. The sequence is the only child this class adds
 * to the tree operations. The constructor creates it named after the instrument, ReplaceChild
 * swaps it and RemoveChild clears it by composite identifier. Attachments extends the base list
 * with one entry per location in the repository scheme.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class Instrument : DescribableBase, IVisitable
    {
        /// <summary>
        /// Null after RemoveChild; GetChildren, ReplaceChild and RemoveChild all check for that
        /// case.
        /// </summary>
        private CustomSequenceActivity sequenceField;

        private CodeValue TypeField;

        private ObservableCollection<Uri> ExternalInstrumentLocationsField = new ObservableCollection<Uri>();

        public Instrument()
        {
            // Copies the instrument's current name into the new sequence so both start with
            // matching names. Later renames of the instrument are not copied by this class.
            Sequence = new CustomSequenceActivity();
            Sequence.ItemName.Current = ItemName.Current;
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.Instrument;
            }
        }

        [UIHint(@"skip")]
        public CustomSequenceActivity Sequence
        {
            get
            {
                return sequenceField;
            }

            set
            {
                if (object.Equals(this.sequenceField, value))
                {
                    return;
                }

                sequenceField = value;
                this.RaisePropertyChanged("Sequence");
            }
        }

        [Display(GroupName = @"Basic", Order = 1000)]
        public CodeValue Type
        {
            get { return TypeField; }
            set
            {
                if (object.Equals(this.TypeField, value))
                {
                    return;
                }

                TypeField = value;
                this.RaisePropertyChanged("Type");
                // Hooks the newly stored code value so edits inside it are reported as changes to
                // Type.
                WatchProperty(this.Type, "Type");
            }
        }

        [Display(GroupName = @"Basic", Order = 1100)]
        public ObservableCollection<Uri> ExternalInstrumentLocations
        {
            get
            {
                return ExternalInstrumentLocationsField;
            }
        }

        [UIHint(@"skip")]
        public static string AttachmentTypeExternalInstrumentLocation { get { return @"ExternalInstrumentLocation"; } }

        [UIHint(@"skip")]
        public override ObservableCollection<Attachment> Attachments
        {
            get
            {
                var retval = base.Attachments;

                foreach (var externalInstrumentLocation in this.ExternalInstrumentLocations)
                {
                    // IsAbsoluteUri is tested before Scheme because Uri.Scheme throws
                    // InvalidOperationException for a relative URI. Example: with one
                    // repository-scheme location and one relative link, only the first yields an
                    // attachment.
                    if (externalInstrumentLocation != null
                      && externalInstrumentLocation.IsAbsoluteUri
                      && externalInstrumentLocation.Scheme == Attachment.RepositoryScheme)
                    {
                        var attachment = new Attachment()
                        {
                            Location = externalInstrumentLocation,
                            AttachmentType = Instrument.AttachmentTypeExternalInstrumentLocation
                        };

                        retval.Add(attachment);
                    }
                }

                return retval;
            }
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection retval = base.GetChildren();

            // Null-checked because RemoveChild can clear the sequence.
            if (this.Sequence != null)
            {
                retval.Add(this.Sequence);
            }

            return retval;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.ReplaceChild(toReplace, child);

            // Replacement needs three conditions: the new child reports the Sequence type, a
            // sequence exists, and its CompositeId equals toReplace. The cast must then succeed
            // before the count rises by one.
            if (child.ItemType == DdiItemType.Sequence && this.Sequence != null && this.Sequence.CompositeId == toReplace)
            {
                var tas = child as CustomSequenceActivity;
                if (tas != null)
                {
                    this.Sequence = tas;
                    count++;
                }
            }

            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }

            var count = base.RemoveChild(child);

            // Clearing the sequence counts as one removal on top of whatever the base removed.
            if (this.Sequence != null && this.Sequence.CompositeId == child)
            {
                this.Sequence = null;
                count++;
            }

            return count;
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) { return; }

            this.PropagateChildChanges(this.ExternalInstrumentLocations, "ExternalInstrumentLocations");
            // Attachments is recomputed on every read, so this hooks the list the getter returns
            // at this moment.
            this.PropagateChildChanges(this.Attachments, "Attachments");


            base.WatchProperties();
        }

    }
}
