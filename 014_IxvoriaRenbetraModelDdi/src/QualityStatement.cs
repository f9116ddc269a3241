using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a QualityStatement, as defined in DDI 3.4 Quality Profile Module.
    /// </summary>
    public class QualityStatement : DescribableBase
    {
        private ObservableCollection<QualityStatementItem> ItemsField = new ObservableCollection<QualityStatementItem>();

        ///   <summary>
        /// A reference to quality standards by which to describe conformance of a statistical product
        /// to that standard.
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public OtherMaterial StandardUsed
        {
            get
            {
                return StandardUsedField;
            }
            set
            {
                // Assigning the same instance (or an equal one) raises no notifications and adds
                // no further change handler.
                if (object.Equals(StandardUsedField, value))
                {
                    return;
                }

                StandardUsedField = value;
                // Attachments is derived from StandardUsed, so it is raised here to make bindings
                // re-read the computed list.
                RaisePropertyChanged("Attachments");
                OnPropertyChanged("StandardUsed");

                // Watch for when the StandardUsed changes so we can update Attachments.
                if (StandardUsedField != null && !DisableChangeTracking)
                {
                    // Each non-null value assigned here gets a new handler, and a previous value's
                    // handler is never detached, so changes to an old StandardUsed keep raising
                    // StandardUsed.
                    StandardUsed.PropertyChanged += (s, e) => OnPropertyChanged("StandardUsed");
                }
            }
        }

        private OtherMaterial StandardUsedField;

        /// <summary>
        /// Attachment type "ExternalStandardDefinition".
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public static string AttachmentTypeExternalStandardDefinition
        {
            get { return "ExternalStandardDefinition"; }
        }

        /// <summary>
        /// Override the Attachments collection to include the repository material of the standard used.
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public override System.Collections.ObjectModel.ObservableCollection<Attachment> Attachments
        {
            get
            {
                // The standard attachment is appended to whatever base.Attachments returns, so
                // each read can add one more entry if the base returns a shared collection.
                var stdList = base.Attachments;

                // Only an absolute URI with the repository scheme becomes an attachment; relative
                // URIs or other schemes such as http are left out.
                if (StandardUsed != null && StandardUsed.UrlReference != null && StandardUsed.UrlReference.IsAbsoluteUri
                        && StandardUsed.UrlReference.Scheme == Attachment.RepositoryScheme)
                {
                    Attachment standardAttachment = new Attachment()
                    {
                        Location = this.StandardUsed.UrlReference,
                        AttachmentType = QualityStatement.AttachmentTypeExternalStandardDefinition,
                    };

                    stdList.Add(standardAttachment);
                }

                return stdList;
            }
        }

        /// <summary>
        /// Gets or sets the items for the quality statement.
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public ObservableCollection<QualityStatementItem> Items
        {
            get
            {
                return ItemsField;
            }

            set
            {
                // Compares against the current collection, so assigning the same collection raises
                // nothing.
                if (object.Equals(Items, value))
                {
                    return;
                }

                ItemsField = value;
                RaisePropertyChanged("Items");
            }
        }

        private MultilingualString OtherQualityStatementField = new MultilingualString();

        /// <summary>
        ///   <para>Gets the qualitative Description of any compliance criteria not currently captured in
        /// the controlled vocabulary of Quality Statement Model.</para>
        ///   <para>Corresponds to the DDI 3.3 element OtherQualityStatement.</para>
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public MultilingualString OtherQualityStatement
        {
            get { return OtherQualityStatementField; }
        }

        private ObservableCollection<IdentifierTriple> GatheredQualityConceptIdsField = new ObservableCollection<IdentifierTriple>();
        /// <summary>
        ///   <para>Gets the list of Concepts that this Quality Statement regards as representable in a Statistical Model.</para>
        /// <para>This information is broken out from the compliance requirements, because items that are
        /// not represented in a statistical product to be tracked using this quality system are
        /// important for understanding the compliance mesaure.</para> 
        ///   <para>Corresponds to DDI 3.3 structure GatheredQualityConcept.</para>
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public ObservableCollection<IdentifierTriple> GatheredQualityConceptIds
        {
            get { return GatheredQualityConceptIdsField; }
        }

        private ObservableCollection<IdentifierTriple> IncludedStatisticalConceptIdsField = new ObservableCollection<IdentifierTriple>();
        /// <summary>
        ///   <para>Gets a list of Statistical Concepts that are broken out by this input.</para>
        /// <para>This relationship allows developers to understand the role of a given statistical model
        /// from a data quality perspective.</para>
        ///   <para>Corresponds to DDI 3.3 element IncludedStatisticalConcept.</para>
        /// </summary>
        [System.ComponentModel.DataAnnotations.UIHint("skip")]
        public ObservableCollection<IdentifierTriple> IncludedStatisticalConceptIds
        {
            get { return IncludedStatisticalConceptIdsField; }
        }

        /// <summary>
        /// Instantiates a new QualityStatement.
        /// </summary>
        public QualityStatement()
            : base()
        { }

        /// <summary>
        /// Returns a list of children within this instance.
        /// </summary>
        public override Ixvoria.Renbetra.Model.Utility.ChildItemCollection GetChildren()
        {
            // Children are gathered in a fixed order: base children, StandardUsed, Standard, then
            // one compliance concept for each item that has one.
            var children = base.GetChildren();

            // Get attached material if there is one.
            if (StandardUsed != null)
            {
                children.Add(StandardUsed);
            }

            if (Standard != null)
            {
                children.Add(Standard); 
            }

            // Get specific concepts if there are any.
            foreach (var qsi in Items)
            {
                // Items without a compliance concept contribute nothing.
                if (qsi.ComplianceConcept != null)
                {
                    children.Add(qsi.ComplianceConcept);
                }
            }


            return children;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            // The count sums every match, so one identifier matching both StandardUsed and several
            // items' concepts gives a result above one.
            int rc = base.RemoveChild(child);

            foreach (var item in Items)
            {
                if (item.ComplianceConcept != null && item.ComplianceConcept.CompositeId == child)
                {
                    // The item stays in Items with an empty concept rather than being removed.
                    item.ComplianceConcept = null;
                    rc++;
                }
            }

            if (StandardUsed != null && StandardUsed.CompositeId == child)
            {
                StandardUsed = null;
                rc++;
            }

            if (Standard != null && Standard.CompositeId == child)
            {
                Standard = null;
                rc++;
            }
           
            return rc;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");
            int rc = base.ReplaceChild(toReplace, child);

            // The replacement's item type picks which slot is searched, so a Concept can only
            // replace compliance concepts, never StandardUsed or Standard.
            if (child.ItemType == DdiItemType.Concept)
            {
                foreach (var item in this.Items)
                {
                    // Each item is tried separately; every item whose concept matches toReplace is
                    // replaced and counted.
                    rc += TryReplaceChild<Concept>(
                        () => item.ComplianceConcept,
                        (x) => item.ComplianceConcept = x,
                        toReplace,
                        child);
                }
            }

            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                rc += TryReplaceChild<OtherMaterial>(
                    () => StandardUsed,
                    (x) => StandardUsed = x,
                    toReplace,
                    child);
            }
  
            if (child.ItemType == DdiItemType.QualityStandard)
            {
                rc += TryReplaceChild<QualityStandard>(
                    ()=>Standard,
                    (x)=>Standard = x,
                    toReplace,
                    child);
            }
            
            return rc;
        }
        
        public override void AddChild(IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            // Only concepts are accepted, each wrapped in a new item; other child types are
            // ignored without error.
            if (child is Concept)
            {
                var newItem = new QualityStatementItem() { ComplianceConcept = child as Concept };
                Items.Add(newItem);
            }
        }

        /// <summary>
        /// Returns the item type that is represented.
        /// </summary>
        public override Guid ItemType
        {
            get { return DdiItemType.QualityStatement; }
        }

        private QualityStandard StandardField;
        /// <summary>
        /// Operationalizes some methodological quality standard. This implementation views the quality standard as independent of the institutional use case in which the standard has been applied.
        /// </summary>
        public QualityStandard Standard
        {
            get
            {
                return StandardField;
            }
            set
            {
                if (object.Equals(StandardField, value))
                {
                    return;
                }

                StandardField = value;
                RaisePropertyChanged("Standard");
            }
        }

        protected override void WatchProperties()
        {
            // When change tracking is off, nothing is watched, including the base class
            // properties.
            if (DisableChangeTracking)
                return;

            // Attachments is read through the overridden getter, so the watched collection
            // includes the standard attachment when StandardUsed qualifies at this point.
            base.PropagateChildChanges(Attachments, "Attachments");
            this.PropagateChildChanges(Items, "Items");
            WatchProperty(this.OtherQualityStatement, "OtherQualityStatement");
            PropagateChildChanges(GatheredQualityConceptIds, "GatheredQualityConceptIds");
            PropagateChildChanges(IncludedStatisticalConceptIds, "IncludedStatisticalConceptIds");

            base.WatchProperties();
        }
    }
}
