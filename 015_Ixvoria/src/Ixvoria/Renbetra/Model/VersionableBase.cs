using System;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Base class for versionable objects.
    /// </summary>
    public abstract class VersionableBase : IdentifiableBase, IVersionable, IVisitable
    {
        /// <summary>
        /// Gets the item type guid.
        /// </summary>
        /// <value>The item type.</value>
        [Display(GroupName = "Basic", Order = 0)]
        public abstract Guid ItemType { get; }

        /// <summary>
        /// Accepts a versionable visitor.
        /// </summary>
        /// <param name="visitor">The visitor.</param>
        public void Accept(IVersionableVisitor visitor)
        {
            // Visits this item and, when it is populated, its children depth-first. The order of
            // checks matters. An item already registered returns at once. An item already on the
            // visitor's depth is a loop, so it is logged and skipped. The item is registered only
            // after EndVisitItem, so during its own subtree HaveVisited cannot stop a cycle.
            if (visitor == null)
            {
                throw new ArgumentNullException("visitor");
            }
            if (visitor.HaveVisited(this))
            {
                return;
            }

            // Loop detection needs the depth kept by VersionableVisitorBase. Any other
            // IVersionableVisitor relies on HaveVisited alone, which stays false for this item
            // until its whole subtree is done.
            var vbv = visitor as VersionableVisitorBase;
            if (vbv != null && vbv.depth.Contains(this))
            {
                Logger.Instance.Log.Debug(string.Format("VB1023 {0} '{1}' : {2} : contains loops and references itself",
                                                ItemFormatPool.Instance.GetLabelForItemType(ItemType), this.DisplayLabel, this.CompositeId));
                return;
            }

            visitor.BeginVisitItem(this);

            // An unpopulated item is still begun and ended, but its children are not walked. A
            // partly loaded graph is therefore visited only as far as it is loaded.
            if (this.IsPopulated)
            {
                foreach (IVersionable child in this.GetChildren())
                {
                    // Null entries in the child collection are skipped rather than visited.
                    if (child != null)
                    {
                        child.Accept(visitor);
                    }
                }
            }
            visitor.EndVisitItem(this);

            visitor.RegisterVisit(this);
        }

        /// <summary>
        /// Gets or sets a value indicating whether [is dirty].
        /// </summary>
        /// <value><c>true</c> if [is dirty]; otherwise, <c>false</c>.</value>
        [UIHint("skip")]
        public virtual bool IsDirty
        {
            get
            {
                return IsDirtyField;
            }
            set
            {
                if (IsDirtyField == value)
                {
                    return;
                }
                // The field is set before the event is raised, so listeners, including the change
                // tracker, read the new value. The tracker ignores "IsDirty", so raising it does
                // not re-enter this setter.
                IsDirtyField = value;
                RaisePropertyChanged("IsDirty");

                // Becoming dirty clears IsPublished. Clearing IsDirty never sets IsPublished back,
                // so an edited item stays unpublished until it is published again.
                if (value && IsPublished)
                {
                    IsPublished = false;
                }
            }
        }

        private bool IsDirtyField = false;

        private bool IsPublishedField = false;

        [UIHint("skip")]
        /// <summary>
        /// Gets or sets a value indicating whether this instance is published.
        /// </summary>
        /// <value><c>true</c> if this instance is published; otherwise, <c>false</c>.</value>
        public bool IsPublished
        {
            get
            {
                return this.IsPublishedField;
            }
            set
            {
                if (this.IsPublishedField == value) { return; }
                this.IsPublishedField = value;
                this.RaisePropertyChanged("IsPublished");
            }
        }

        /// <summary>
        /// Defaults to true, so algorithms that dereference children do so unless an item sets this
        /// to false.
        /// </summary>
        private bool ChildrenDereferencedField = true;

        /// <summary>
        /// Gets or sets a value indicating whether this instance has dereferenced children.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance has dereferenced children; otherwise, <c>false</c>.
        /// </value>
        /// <remarks>What are dereferenced children? Some transport protocols, e.g. Json, don't
        /// maintain references once deserialized. The result is that the same item is represented by 
        /// multiple instances. Consider item A, where A's child is B. Both A and B are VersionableBase descendants.
        /// Once serialized in Json, the information that A.Child == B is lost. When deserialized, the result is
        /// A.Child == Bprime. Although A.Child and Bprime are the same logical entity, they contain different data.
        /// 
        /// When ChildrenDereferenced is true, algorithms that must ensure that references are preserved, e.g. the <see cref="ModelExtensions.DiffToDelta(VersionableBase, VersionableBase)" />,
        /// will attempt to dereference the child, e.g. traverse to find the object referenced by A.Child. In the example above, the object would be Bprime, so
        /// that the reference to A.Child works.
        /// </remarks>
        [UIHint("skip")]
        public bool ChildrenDereferenced
        {
            get
            {
                return ChildrenDereferencedField;
            }
            set
            {
                if (ChildrenDereferencedField == value)
                {
                    return;
                }
                ChildrenDereferencedField = value;
                OnPropertyChanged("ChildrenDereferenced");
            }
        }

        /// <summary>
        /// Defaults to true. Only an item explicitly marked unpopulated has its children skipped by
        /// Accept.
        /// </summary>
        private bool IsPopulatedField = true;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is populated.
        /// </summary>
        /// <value><c>true</c> if this instance is populated; otherwise, <c>false</c>.</value>
        /// <remarks>
        /// Concrete references like A.Child == Bprime are useful, but require that the fully concrete form be loaded into memory. 
        /// In large graphs, this might be undesirable. 
        /// </remarks>
        [UIHint("skip")]
        public bool IsPopulated
        {
            get
            {
                return IsPopulatedField;
            }
            set
            {
                if (IsPopulatedField == value)
                {
                    return;
                }
                IsPopulatedField = value;
                this.OnPropertyChanged("IsPopulated");
            }
        }


        /// <summary>
        /// New items start at version 1.
        /// </summary>
        private long VersionField = 1;

        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        /// <value>
        /// The version.
        /// </value>
        [Display(GroupName = "Version", Order = 1000)]
        public long Version
        {
            get
            {
                return VersionField;
            }
            set
            {
                if (VersionField == value)
                {
                    return;
                }
                VersionField = value; 
                // CompositeId is computed from Version, so listeners bound to it are told as well.
                // Neither name marks the item dirty.
                this.RaisePropertyChanged("CompositeId");
                OnPropertyChanged("Version");
            }
        }

        /// <summary>
        /// Defaults to the UTC time of construction. Setting it does not mark the item dirty.
        /// </summary>
        private DateTime VersionDateField = DateTime.UtcNow;
        /// <summary>
        /// Gets or sets the version date.
        /// </summary>
        /// <value>
        /// The version date.
        /// </value>
        [Display(GroupName = "Version", Order = 1001)]
        public DateTime VersionDate
        {
            get
            {
                return VersionDateField;
            }
            set
            {
                // DateTime.Equals compares ticks only, so two values with the same ticks but a
                // different Kind count as unchanged.
                if (DateTime.Equals(VersionDateField, value))
                {
                    return;
                }
                VersionDateField = value;
                OnPropertyChanged("VersionDate");
            }
        }

        string versionResponsibility;
        /// <summary>
        /// Gets or sets the version responsibility.
        /// </summary>
        /// <value>
        /// The version responsibility.
        /// </value>
        [Display(GroupName = "Version", Order = 1002)]
        public string VersionResponsibility
        {
            get
            {
                return versionResponsibility;
            }
            set
            {
                // Ordinal comparison: a change only in letter case still counts as a change.
                if (string.Equals(versionResponsibility, value, StringComparison.Ordinal))
                {
                    return;
                }
                versionResponsibility = value;
                OnPropertyChanged("VersionResponsibility");
            }
        }

        MultilingualString versionRationale = new MultilingualString();
        /// <summary>
        /// Gets or sets the version rationale.
        /// </summary>
        /// <value>
        /// The version rationale.
        /// </value>
        [Display(GroupName = "Version", Order = 1003)]
        public MultilingualString VersionRationale
        {
            get
            {
                return versionRationale;
            }
            set
            {
                if (object.Equals(versionRationale, value))
                {
                    return;
                }
                versionRationale = value;
                OnPropertyChanged("VersionRationale");
            }
        }

        /// <summary>
        /// The collection is never replaced, only its contents change. WatchProperties watches this
        /// same instance.
        /// </summary>
        ObservableCollection<OtherMaterial> otherMaterialField = new ObservableCollection<OtherMaterial>();
        /// <summary>
        /// Gets the other materials.
        /// </summary>
        /// <value>
        /// The other materials.
        /// </value>
        public ObservableCollection<OtherMaterial> OtherMaterials
        {
            get
            {
                return this.otherMaterialField;
            }
        }


        /// <summary>
        /// Gets or sets the item from which this one is derived.
        /// </summary>
        /// <value>
        /// The based on.
        /// </value>
        public BasedOn BasedOn
        {
            get
            {
                return basedOn;
            }
            set
            {
                if (Object.Equals(this.basedOn, value)) { return; }
                this.basedOn = value;
                this.RaisePropertyChanged("BasedOn");
            }
        }

        TypedIdTriple successor;
        /// <summary>
        /// Gets or sets the successor.
        /// </summary>
        /// <value>
        /// The successor.
        /// </value>
        public TypedIdTriple SucceededBy
        {
            get
            {
                return successor;
            }
            set
            {
                if (this.successor == value)
                {
                    return;
                }
                this.successor = value;
                this.RaisePropertyChanged("SucceededBy");
            }
        }

        /// <summary>
        /// Gets the composite id.
        /// </summary>
        /// <value>
        /// The composite id.
        /// </value>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [UIHint("skip")]
        public IdentifierTriple CompositeId
        {
            get
            {
                // Built anew on each read, so it always reflects the current Identifier, Version
                // and AgencyId.
                return new IdentifierTriple(this.Identifier, this.Version, this.AgencyId);
            }
            set
            {
                if (this.CompositeId == value) { return; }
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                this.Identifier = value.Item1;
                // Version is assigned through its property so that its notifications fire.
                Version = value.Item2;
                this.AgencyId = value.Item3;
                this.OnPropertyChanged("CompositeId");
            }
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="VersionableBase"/> class.
        /// </summary>
        protected VersionableBase()
        {
            // Assigned before the change handler is attached, so this assignment cannot mark a new
            // item dirty.
            this.AgencyId = IdentifiableBase.DefaultAgencyId;
            // DisableChangeTracking is read once here. Items created while it is true never get
            // the handler, even after it is turned back off.
            if (!VersionableBase.DisableChangeTracking)
            {
                this.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(VersionableBase_PropertyChanged);
            }
        }


        /// <summary>
        /// Gets the children.
        /// </summary>
        /// <returns></returns>
        public override ChildItemCollection GetChildren()
        {
            // Adds this item's own children to those gathered by the base class. It also sets the
            // parent, so log messages can name it.
            var children = base.GetChildren();
            children.Parent = this;

            foreach (var material in this.OtherMaterials)
            {
                children.Add(material);
            }
            if(this.SucceededBy != null)
            {
                // The successor is recorded as a reference by id and type, not as a child item, so
                // Accept does not walk into it.
                children.NonConcreteReferences.Add(this.SucceededBy);
            }
            return children;
        }

        void VersionableBase_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Bookkeeping properties (version details, ids, population, publication and the dirty flag itself)
            // leave the item clean. Any other property change marks it dirty.
            if (e.PropertyName != "IsDirty" && e.PropertyName != "Version" && e.PropertyName != "CompositeId"
                && e.PropertyName != "VersionResponsibility" && e.PropertyName != "VersionDate"
                && e.PropertyName != "AgencyId" && e.PropertyName != "IsPopulated" && e.PropertyName != "IsPublished")
            {
                IsDirty = true;
            }
        }

        /// <summary>
        /// Removes a child item from all of its possible child collections.
        /// </summary>
        /// <param name="itemToRemove">The item to remove.</param>
        /// <returns></returns>
        public static bool RemoveChildHelper(IVersionable itemToRemove, params System.Collections.IList[] lists)
        {
            // Returns true when at least one list held an entry with the item's composite id.
            // Entries are matched by id, not by instance.
            if (itemToRemove == null)
            {
                throw new ArgumentNullException("itemToRemove");
            }

            return RemoveChildHelper(itemToRemove.CompositeId, lists) > 0;
        }


        /// <summary>
        /// Adds a child item. The base accepts other materials; a derived type adds the children it
        /// holds and leaves the rest to this method, which rejects them.
        /// </summary>
        /// <param name="child">The child.</param>
        public virtual void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            var material = child as OtherMaterial;
            if (material == null)
            {
                throw new InvalidOperationException("Unsupported child type " + child.ItemType);
            }
            this.OtherMaterials.Add(material);
        }


        /// <summary>
        /// Replaces a child item.
        /// </summary>
        /// <param name="toReplace">To replace.</param>
        /// <param name="child">The child.</param>
        /// <returns></returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // Other materials are searched only when the new child is an OtherMaterial. The result
            // counts replacements across the base lists and this one.
            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == OtherMaterial.OtherMaterialItemType)
            {
                replaced += this.OtherMaterials.ReplaceChild(toReplace, child);
            }

            return replaced;
        }


        /// <summary>
        /// Removes a child item.
        /// </summary>
        /// <param name="child">The child.</param>
        /// <returns></returns>
        public override int RemoveChild(Utility.IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // The result is the total number of entries removed, so 0 means the id was found
            // nowhere.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, this.OtherMaterials);
        }


        /// <summary>
        /// Gets the child types accepted.
        /// </summary>
        /// <value>
        /// The child types accepted.
        /// </value>
        public virtual Collection<Guid> ChildTypesAccepted
        {
            // Returns a new empty collection on every read, so adding to it changes nothing. It
            // lists accepted types only when a derived type overrides it.
            get { return new Collection<Guid>(); }
        }


        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.GetType().Name + " id=" + this.CompositeId.ToString();
        }

        protected override void WatchProperties()
        {
            // Checked at call time, unlike the constructor's check.
            if (DisableChangeTracking) { return; }

            this.WatchProperty(this.VersionRationale, "VersionRationale");
            this.PropagateChildChanges(this.CustomFields, "CustomFields");
            this.PropagateChildChanges(this.UserAttributes, "UserAttributes");
            this.WatchCollection(this.OtherMaterials, "OtherMaterials");
            this.WatchProperty(this.BasedOn, "BasedOn");
            this.PropagateChildChanges(this.Attachments, "Attachments");

            base.WatchProperties();
        }

        /// <summary>
        /// Attachments contained by this item.
        /// </summary>
        /// <value>The attachments.</value>
        /// <remarks>
        /// Attachments are items (e.g. uploaded documents) that are referenced by but not strictly part of metadata. When attaching documents, be sure to set the corresponding metadata item's IsDirty flag.
        /// Attachments should be retrieved via a web or file service and uploaded via web or file service. Serialization of attachments is only recommended for files attached to ingest requests. Storage of attachments
        /// in an end-user operational context is not recommended because it is difficult to control file size and this can cause memory and bandwidth issues.
        /// </remarks>
        public virtual ObservableCollection<Attachment> Attachments
        {
            get
            {
                // Built fresh from OtherMaterials on each read, so adding to the returned
                // collection attaches nothing to the item.
                var attachments = new ObservableCollection<Attachment>();
                foreach (var material in this.OtherMaterials)
                {
                    // Only absolute URLs with the repository scheme become attachments. Relative
                    // URLs and URLs with any other scheme are left out.
                    if (material.UrlReference != null && material.UrlReference.IsAbsoluteUri && material.UrlReference.Scheme == Attachment.RepositoryScheme)
                    {
                        Attachment att = new Attachment() { Location = material.UrlReference, AttachmentType = Attachment.AttachmentTypeOtherMaterial };
                        attachments.Add(att);
                    }
                }
                return attachments;
            }
        }

        BasedOn basedOn;

        private Uri ThumbnailImageUriField;
        /// <summary>
        /// Gets or sets the thumbnail image URI.
        /// </summary>
        /// <value>
        /// The thumbnail image URI.
        /// </value>
        public Uri ThumbnailImageUri
        {
            get
            {
                return ThumbnailImageUriField;
            }
            set
            {
                // Uri's == compares values, so assigning an equal Uri raises no event.
                if (ThumbnailImageUriField == value)
                {
                    return;
                }
                ThumbnailImageUriField = value;
                RaisePropertyChanged("ThumbnailImageUri");
            }
        }

        private Uri BannerImageUriField;
        /// <summary>
        /// Gets or sets the banner image URI.
        /// </summary>
        /// <value>
        /// The banner image URI.
        /// </value>
        public Uri BannerImageUri
        {
            get
            {
                return BannerImageUriField;
            }
            set
            {
                if (BannerImageUriField == value)
                {
                    return;
                }
                BannerImageUriField = value;
                RaisePropertyChanged("BannerImageUri");
            }
        }


        /// <summary>
        /// Gets the display label.
        /// </summary>
        /// <value>
        /// The display label.
        /// </value>
        [NoDiff]
        public virtual string DisplayLabel
        {
            // Empty unless a derived type overrides it.
            get { return string.Empty; }
        }
    }
}
