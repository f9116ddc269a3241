/*
 * Models a quality standard from three parts: an optional concept scheme, an OtherMaterial entry
 * that points to an external definition, and a list of ComplianceDefinition entries. Each
 * ComplianceDefinition pairs a Concept, an external code and requirement text. GetChildren,
 * RemoveChild and ReplaceChild all work on the same three places, which are the concept scheme,
 * each definition's concept and the other material. Among them they report, clear or swap matching
 * items and count each change. AddChild only accepts a concept scheme. The Attachments getter adds
 * an entry for the other material when its URL uses the repository scheme. ComplianceDefinition
 * takes its label from its concept and raises changes for the label and the concept together.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class QualityStandard : DescribableBase, IDescribable
    {
        /// <summary>
        /// Both fields start null. The constructor then assigns OtherMaterial through its property
        /// so the setter logic runs.
        /// </summary>
        private OtherMaterial OtherMaterialField;
        private ConceptScheme ConceptSchemeField;

        public OtherMaterial OtherMaterial
        {
            get
            {
                return OtherMaterialField;
            }
            set
            {
                // An equal value raises nothing and adds no handler.
                if (Object.Equals(this.OtherMaterialField, value))
                {
                    return;
                }

                this.OtherMaterialField = value;
                // Raises "Attachments" because the Attachments getter builds an entry from
                // OtherMaterial's URL.
                this.RaisePropertyChanged("Attachments");

                if (this.OtherMaterial != null)
                {
                    // The relay handler is added only if change tracking is on at the moment of
                    // assignment. After that, any property change on the material is reported as
                    // an "OtherMaterial" change on this object.
                    if (!VersionableBase.DisableChangeTracking)
                    {
                        this.OtherMaterial.PropertyChanged += (s, e) =>
                        {
                            this.OnPropertyChanged("OtherMaterial");
                        };
                    }
                }

                // Raised even when the new value is null, so listeners also learn that the
                // material was cleared.
                this.OnPropertyChanged("OtherMaterial");
            }
        }

        /// <summary>
        /// Type tag given to the attachment that the Attachments getter creates from OtherMaterial.
        /// </summary>
        public static string AttachmentTypeExternalStandardDefinition
        {
            get { return "ExternalStandardDefinition"; }
        }

        public override ObservableCollection<Attachment> Attachments
        {
            get
            {

                // Starts from the collection that base.Attachments returns and adds to it
                // directly.
                var attachments = base.Attachments;

                // IsAbsoluteUri is checked before Scheme because Uri.Scheme throws on a relative
                // URI. For example, a relative URL or one with a different scheme adds no
                // attachment.
                if (this.OtherMaterial != null && this.OtherMaterial.UrlReference != null &&
                    this.OtherMaterial.UrlReference.IsAbsoluteUri &&
                    this.OtherMaterial.UrlReference.Scheme == Attachment.RepositoryScheme)
                {
                    var attachment = new Attachment { Location = this.OtherMaterial.UrlReference, AttachmentType = AttachmentTypeExternalStandardDefinition };
                    attachments.Add(attachment);
                }

                return attachments;
            }
        }
        /// <summary>
        /// Get-only and created at construction, so callers add definitions to this one collection.
        /// </summary>
        public ObservableCollection<ComplianceDefinition> Definitions { get; } = new ObservableCollection<ComplianceDefinition>();

        public ConceptScheme ConceptScheme
        {
            get { return ConceptSchemeField; }
            set
            {
                if (Object.Equals(ConceptSchemeField, value))
                {
                    return;
                }
                ConceptSchemeField = value;
                OnPropertyChanged("ConceptScheme");
            }
        }
        /// <summary>
        /// Assigning through the property raises the OtherMaterial notifications and, when tracking
        /// is on, adds the relay handler.
        /// </summary>
        public QualityStandard() : base()
        {
            OtherMaterial = new OtherMaterial();
        }
        public override System.Guid ItemType
        {
            get
            {
                return DdiItemType.QualityStandard;
            }
        }

        /// <summary>
        /// Children come in this order: base items, the concept scheme if set, each non-null
        /// compliance concept, then the other material. A definition with no concept adds nothing.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            if (this.ConceptScheme != null)
            {
                children.Add(this.ConceptScheme);
            }

            foreach (var definition in this.Definitions)
            {
                if (definition.ComplianceConcept != null)
                {
                    children.Add(definition.ComplianceConcept);
                }
            }

            if (this.OtherMaterial != null)
            {
                children.Add(this.OtherMaterial);
            }

            return children;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // Every slot is checked without stopping early. For example, an identifier matching
            // the concept of two definitions clears both and adds 2 to the base count.
            int removed = base.RemoveChild(child);

            if (this.ConceptScheme != null && this.ConceptScheme.CompositeId == child)
            {
                this.ConceptScheme = null;
                removed++;
            }
            if (this.OtherMaterial != null && this.OtherMaterial.CompositeId == child)
            {
                this.OtherMaterial = null;
                removed++;
            }

            foreach (var definition in this.Definitions)
            {
                if (definition.ComplianceConcept != null && definition.ComplianceConcept.CompositeId == child)
                {
                    definition.ComplianceConcept = null;
                    removed++;
                }
            }

            return removed;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            int replaced = base.ReplaceChild(toReplace, child);

            // Passes a getter and a setter for ConceptScheme to TryReplaceChild and adds the count
            // it returns.
            if (child.ItemType == DdiItemType.ConceptScheme)
            {
                replaced += VersionableBase.TryReplaceChild<ConceptScheme>(
                    () => this.ConceptScheme,
                    x => this.ConceptScheme = x,
                    toReplace, child);
            }
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                replaced += VersionableBase.TryReplaceChild<OtherMaterial>(
                    () => this.OtherMaterial,
                    x => this.OtherMaterial = x,
                    toReplace, child);
            }
            // Every definition whose concept identifier equals toReplace gets the new child and
            // adds one to the count. If the child is not actually a Concept object, the as cast
            // puts null there.
            if (child.ItemType == DdiItemType.Concept)
            {
                foreach (var definition in this.Definitions)
                {
                    if (definition.ComplianceConcept != null && definition.ComplianceConcept.CompositeId == toReplace)
                    {
                        definition.ComplianceConcept = child as Concept;
                        replaced++;
                    }
                }
            }

            return replaced;
        }

        /// <summary>
        /// Adds a child to a group.
        /// </summary>
        /// <param name="child">An <see cref="IVersionable"/> object.</param>
        /// <exception cref="ArgumentNullException">Child argument is null.</exception>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // Only a concept scheme is attached. Any other child returns without change or
            // exception, since there is no accepted-type list here.
            if (child is ConceptScheme)
            {
                this.ConceptScheme = child as ConceptScheme;
                return;
            }
        }
        /// <summary>
        /// Remove a child.
        /// </summary>
        /// <returns>Whether a child was removed.</returns>
        public bool RemoveChild(IVersionable child)
        {
            // This IVersionable overload compares the child's CompositeId and stops at the first
            // match, checking the concept scheme, then the other material, then the definitions.
            // For example, if the scheme and a definition share the identifier, only the scheme is
            // cleared.
            if (this.ConceptScheme != null && this.ConceptScheme.CompositeId == child.CompositeId)
            {
                this.ConceptScheme = null;
                return true;
            }
            if (this.OtherMaterial != null && this.OtherMaterial.CompositeId == child.CompositeId)
            {
                this.OtherMaterial = null;
                return true;
            }

            foreach (var definition in this.Definitions)
            {
                if (definition.ComplianceConcept != null && definition.ComplianceConcept.CompositeId == child.CompositeId)
                {
                    definition.ComplianceConcept = null;
                    return true;
                }
            }

            // False means no slot held the identifier, so nothing changed.
            return false;
        }

        /// <summary>
        /// Override the default behavior to watch properties under this object.
        /// </summary>
        protected override void WatchProperties()
        {
            // Don't watch unless change tracking is on.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Reads the Attachments getter at this moment, so the watched collection includes any
            // entry built from OtherMaterial.
            this.PropagateChildChanges(this.Attachments, "Attachments");
            this.PropagateChildChanges(this.Definitions, "Definitions");

            base.WatchProperties();
        }
    }
    /// <summary>
    /// A compliance entry is a plain notifying object, not a versionable item. Its concept reaches
    /// the item tree only through QualityStandard's child methods.
    /// </summary>
    public class ComplianceDefinition : NotificationObject
    {
        private Concept complianceConcept;
        private CodeValue externalComplianceCode;

        public Concept ComplianceConcept
        {
            get
            {
                return this.complianceConcept;
            }
            set
            {
                if (Object.Equals(this.complianceConcept, value))
                {
                    return;
                }

                this.complianceConcept = value;
                // DisplayLabel is derived from the concept, so both names are raised on each
                // change.
                this.RaisePropertyChanged("DisplayLabel");
                this.RaisePropertyChanged("ComplianceConcept");
            }
        }

        public CodeValue ExternalComplianceCode
        {
            get
            {
                return this.externalComplianceCode;
            }
            set
            {
                if (Object.Equals(this.externalComplianceCode, value))
                {
                    return;
                }

                this.externalComplianceCode = value;
                this.RaisePropertyChanged("ExternalComplianceCode");
            }
        }

        public string DisplayLabel
        {
            get
            {
                if (this.ComplianceConcept != null)
                {
                    return this.ComplianceConcept.DisplayLabel;
                }

                // With no concept the label is empty, and ToString returns the same value.
                return String.Empty;
            }
        }

        public override string ToString()
        {
            return this.DisplayLabel;
        }

        /// <summary>
        /// Get-only, so the requirement text is edited in place on one instance.
        /// </summary>
        public MultilingualString ComplianceRequirements { get; } = new MultilingualString();

        /// <summary>
        /// Override the default behavior to watch properties under this object.
        /// </summary>
        protected override void WatchProperties()
        {
            // Don't watch unless change tracking is on.
            if (VersionableBase.DisableChangeTracking)
            {
                return;
            }

            // Watches the concept, code and requirement instances held at the time of this call.
            this.WatchProperty(this.ComplianceConcept, "ComplianceConcept");
            this.WatchProperty(this.ExternalComplianceCode, "ExternalComplianceCode");
            this.WatchProperty(this.ComplianceRequirements, "ComplianceRequirements");

            base.WatchProperties();
        }
    }
}
