namespace Ixvoria.Renbetra.Model.Ddi
{
    using System;
    using System.ComponentModel;
    using Newtonsoft.Json;
    using Ixvoria.Renbetra.Model.Utility;

    /// <summary>
    /// Links a source record to a target record through a variable on each side; only the variables
    /// are children, and the record references are held as identifiers.
    /// </summary>
    public class RecordRelationship : IdentifiableBase, IDescribable, IVisitable
    {
        /// <summary>
        /// Gets the name of the object, a non-descriptive human readable string used to refer to the object.
        /// </summary>
        /// <remarks>This property may be null.</remarks>
        public virtual MultilingualString ItemName { get { return ItemNameField; } }

        /// <summary>
        /// Gets the label of the object, a short descriptive human readable string used to refer to the object.
        /// </summary>
        /// <remarks>This property may be null.</remarks>
        public MultilingualString Label { get { return LabelField; } }

        /// <summary>
        /// Gets the long description of the object, a human readable string used to by others to understand the purpose of the object.
        /// </summary>
        /// <remarks>This property may be null.</remarks>
        public virtual MultilingualString Description { get { return DescriptionField; } }

        /// <summary>
        /// Represents the display label used for this <see cref="IVersionable"/>.
        /// </summary>
        [NoDiff]
        public string DisplayLabel
        {
            get
            {
                // The order is label, then item name, then the user id with key
                // "Renbetra:UserAssignedId", then the empty string.
                if (!String.IsNullOrEmpty(Label.Best))
                    return Label.Best;
                if (!String.IsNullOrEmpty(ItemName.Best))
                    return ItemName.Best;
                // The lookup runs twice when the id is present, once for the null check and once
                // to read the identifier.
                if (UserIds.GetUserId("Renbetra:UserAssignedId") != null)
                    return UserIds.GetUserId("Renbetra:UserAssignedId").Identifier;
                else
                    return String.Empty;
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="RecordReference"/> reference associated with the principal record.
        /// </summary>
        public virtual IdentifierTriple SourceRecordReference
        {
            get
            {
                return sourceRecordReference;
            }
            set
            {
                // References are compared with ==, so whether two equal triples count as the same
                // depends on the operator IdentifierTriple defines.
                if (sourceRecordReference == value)
                    return;

                sourceRecordReference = value;
                RaisePropertyChanged("SourceRecordReference");
            }
        }
        /// <summary>
        /// Gets or sets the <see cref="Variable"/> used for the source record.
        /// </summary>
        public Variable SourceVariable
        {
            get { return sourceVariable; }
            set
            {
                // Object.Equals handles null on both sides, so setting null twice raises no
                // change.
                if (Object.Equals(sourceVariable, value))
                    return;

                sourceVariable = value;
                RaisePropertyChanged("SourceVariable");
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="RecordReference"/> reference associated with the target record.
        /// </summary>
        public virtual IdentifierTriple TargetRecordReference
        {
            get
            {
                return targetRecordReference;
            }
            set
            {
                if (targetRecordReference == value)
                    return;

                targetRecordReference = value;
                RaisePropertyChanged("TargetRecordReference");
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Variable"/> used for the target record.
        /// </summary>
        public Variable TargetVariable
        {
            get { return targetVariable; }
            set
            {
                if (Object.Equals(targetVariable, value))
                    return;

                targetVariable = value;
                RaisePropertyChanged("TargetVariable");
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="RecordRelationshipType"/> associated with the <see cref="RecordRelationship"/>.
        /// </summary>
        public RecordRelationshipType RelationshipType
        {
            get
            {
                return relationshipType;
            }
            set
            {
                if (relationshipType == value)
                    return;

                relationshipType = value;
                RaisePropertyChanged("RelationshipType");
            }
        }

        private IdentifierTriple sourceRecordReference;
        private Variable sourceVariable;
        private IdentifierTriple targetRecordReference;
        private Variable targetVariable;
        private MultilingualString ItemNameField = new MultilingualString();
        private MultilingualString LabelField = new MultilingualString();
        /// <summary>
        /// Only the description allows formatting; the name and label are plain strings.
        /// </summary>
        private MultilingualString DescriptionField = new MultilingualString { SupportsFormatting = true };
        private RecordRelationshipType relationshipType;

        /// <summary>
        /// Gets the child items of this instance.
        /// </summary>
        /// <returns>A collection of <see cref="IVersionable"/> items included by this instance.</returns>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            if (SourceVariable != null)
                children.Add(SourceVariable);

            if (TargetVariable != null)
                children.Add(TargetVariable);

            return children;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int itemsFound = base.RemoveChild(child);

            // Source and target are checked separately, so a variable used on both sides is
            // cleared twice and counts as two.
            if (SourceVariable != null && SourceVariable.CompositeId == child)
            {
                SourceVariable = null;
                ++itemsFound;
            }

            if (TargetVariable != null && TargetVariable.CompositeId == child)
            {
                TargetVariable = null;
                ++itemsFound;
            }

            return itemsFound;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Variable)
            {

                // Both sides are tried, so one variable used as source and target is replaced in
                // both places.
                replaced += TryReplaceChild<Variable>(() => SourceVariable, x => SourceVariable = x, toReplace, child);
                replaced += TryReplaceChild<Variable>(() => TargetVariable, x => TargetVariable = x, toReplace, child);
            }
            return replaced;
        }

        /// <summary>
        /// Only the two variables are visited; the relationship itself is not passed to the visitor
        /// here.
        /// </summary>
        public virtual void Accept(IVersionableVisitor visitor)
        {
            if (SourceVariable != null)
                SourceVariable.Accept(visitor);

            if (TargetVariable != null)
                TargetVariable.Accept(visitor);
        }

        protected override void WatchProperties()
        {
            // With tracking disabled, none of the three strings are watched and the base watchers
            // are skipped.
            if (DisableChangeTracking)
                return;

            WatchProperty(ItemName, "ItemName");
            WatchProperty(Label, "Label");
            WatchProperty(Description, "Description");
            base.WatchProperties();
        }
    }
}
