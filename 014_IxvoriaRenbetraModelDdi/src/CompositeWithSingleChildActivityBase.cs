/*
 * Base for activities with a single child, held either inline as a CustomSequenceActivity or as an
 * identifier reference to a sequence. GetChildren reports the inline sequence when present and
 * otherwise the reference. ReplaceChild updates whichever slot matches, and RemoveChild clears
 * both slots when either matches. Because childSequence starts as a new CustomSequenceActivity,
 * the reference is reported only after ChildSequence is set to null.
 */
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Defines a single activity.
    /// </summary>
    public abstract class CompositeWithSingleChildActivityBase : ActivityBase
    {
        /// <summary>
        /// Gets or sets the CustomSequenceActivity for the child activity. This will be ignored if ChildReference is not null.
        /// </summary>
        public CustomSequenceActivity ChildSequence
        {
            get
            {
                return childSequence;
            }
            set
            {
                // Setting an Equals-equal sequence returns early without raising "ChildSequence".
                if (object.Equals(this.childSequence, value))
                {
                    return;
                }
                this.childSequence = value;
                this.RaisePropertyChanged("ChildSequence");
            }
        }

        /// <summary>
        /// Used by GetChildren only while ChildSequence is null.
        /// </summary>
        private IdentifierTriple itemReference;

        /// <summary>
        /// Gets or sets the identifier reference for the child activity.
        /// </summary>
        public IdentifierTriple ItemReference
        {
            get
            {
                return itemReference;
            }
            set
            {
                // Compared with ==, so an equal reference raises no "ItemReference" notification.
                if (this.itemReference == value)
                {
                    return;
                }

                this.itemReference = value;
                this.RaisePropertyChanged("ItemReference");
            }
        }

        /// <inheritdoc />
        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            // The inline sequence takes precedence. A set ItemReference is not reported while
            // ChildSequence is non-null.
            if (this.ChildSequence != null)
            {
                result.Add(this.ChildSequence);
            }
            else if (this.ItemReference != null)
            {
                // Only an identifier is known here, so it is recorded as a non-concrete reference
                // typed as Sequence.
                result.NonConcreteReferences.Add(
                    new TypedIdTriple(ItemReference, DdiItemType.Sequence));
            }
            return result;
        }

        /// <inheritdoc />
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.ReplaceChild(toReplace, child);

            // The inline slot is always tried, and its count is added regardless of the child's
            // type.
            count += TryReplaceChild<CustomSequenceActivity>(
                () => { return ChildSequence; },
                x => { ChildSequence = x; },
                toReplace, 
                child);

            // The reference is checked independently and takes the child's CompositeId. If both
            // slots match, count grows by 2.
            if (ItemReference != null && ItemReference == toReplace)
            {
                ItemReference = child.CompositeId;
                count++;
            }
            return count;
        }

        /// <inheritdoc />
        public override int RemoveChild(IdentifierTriple child)
        {
            if(child == null)
                throw new ArgumentNullException("child");
            int count = base.RemoveChild(child);
            // A match on either slot clears both slots, so no stale reference survives, and counts
            // one removal.
            if (ChildSequence != null && ChildSequence.CompositeId == child)
            {
                this.ChildSequence = null;
                this.ItemReference = null;
                count++;
            }
            else if (ItemReference != null && ItemReference == child)
            {
                this.ChildSequence = null;
                this.ItemReference = null;
                count++;
            }
            return count;
        }

        /// <inheritdoc />
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            base.WatchProperties();
        }

        private CustomSequenceActivity 
            childSequence = new CustomSequenceActivity();
    }
}
