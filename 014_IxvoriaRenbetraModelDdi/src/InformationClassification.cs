/*
 * Describes how a body of information is classified and handled. It holds a classification type
 * and level as code values, an owning agency, five multilingual rule texts (handling, encryption,
 * storage, disposal and transfer) and a list of policy materials. Only the agency and the policy
 * materials act as versionable children: GetChildren lists them, the add, replace and remove
 * operations route organizations to Agency and other materials to AuthorizedPolicySource, and
 * ChildTypesAccepted names just those two types. The rule strings are created once and hooked in
 * WatchProperties. The two code values are hooked by their setters each time they are assigned.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class InformationClassification : DescribableBase, IVisitable
    {
        /// <summary>
        /// Set only through InformationClassificationType, whose setter also hooks each newly
        /// assigned value for change tracking.
        /// </summary>
        private Ixvoria.Renbetra.Model.CodeValue informationClassificationTypeField;

        private Ixvoria.Renbetra.Model.CodeValue levelOfInformationClassificationField;

        /// <summary>
        /// The single organization child. Null means no agency; RemoveChild resets it to null and
        /// AddChild overwrites it.
        /// </summary>
        private Organization agencyField;

        /// <summary>
        /// The five rule strings are allocated up front and have no setters, so their getters never
        /// return null and callers edit them in place.
        /// </summary>
        private MultilingualString DataHandlingPersonnelRulesField = new MultilingualString();

        private MultilingualString DataEncryptionRulesField = new MultilingualString();

        private MultilingualString DataStorageRulesField = new MultilingualString();

        private MultilingualString DisposalRulesField = new MultilingualString();

        private MultilingualString DataTransferRulesField = new MultilingualString();

        /// <summary>
        /// The multi-valued child list. It is included in GetChildren, searched by ReplaceChild and
        /// RemoveChild, and filled by AddChild.
        /// </summary>
        private ObservableCollection<Ixvoria.Renbetra.Model.OtherMaterial> authorizedPolicySourceField = new ObservableCollection<Ixvoria.Renbetra.Model.OtherMaterial>();

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.InformationClassification;
            }
        }

        /// <summary>
        /// Type of Information Classification. Sensitive data is noted here. CV: [Public data, Non-public data, Personal data, Private data, Personal identifying data, Confidential data]
        /// </summary>
        public Ixvoria.Renbetra.Model.CodeValue InformationClassificationType
        {
            get
            {
                return this.informationClassificationTypeField;
            }

            set
            {
                if (object.Equals(this.informationClassificationTypeField, value))
                {
                    return;
                }

                this.informationClassificationTypeField = value;
                this.RaisePropertyChanged("InformationClassificationType");
                // Runs only after the new value is stored and the event is raised, so edits inside
                // the new code value are reported under this property's name. It is skipped when
                // the same value is assigned again.
                WatchProperty(this.InformationClassificationType, "InformationClassificationType");
            }
        }

        /// <summary>
        /// Level of Information Classification. Possible values are  [,High, Normal, Low]
        /// </summary>
        public Ixvoria.Renbetra.Model.CodeValue LevelOfInformationClassification
        {
            get
            {
                return this.levelOfInformationClassificationField;
            }

            set
            {
                if (object.Equals(this.levelOfInformationClassificationField, value))
                {
                    return;
                }

                this.levelOfInformationClassificationField = value;
                this.RaisePropertyChanged("LevelOfInformationClassification");
                // Same hook as for the type code. WatchProperties does not cover either code
                // value, so this setter is where they get tracked.
                WatchProperty(this.LevelOfInformationClassification, "LevelOfInformationClassification");
            }
        }

        public Organization Agency
        {
            get
            {
                return this.agencyField;
            }

            set
            {
                if (object.Equals(this.agencyField, value))
                {
                    return;
                }

                this.agencyField = value;
                this.RaisePropertyChanged("Agency");
            }
        }

        /// <summary>
        /// String. Data handling by employees, contractors and others
        /// </summary>
        public MultilingualString DataHandlingPersonnelRules
        {
            get
            {
                return this.DataHandlingPersonnelRulesField;
            }
        }

        /// <summary>
        /// String. Describes encryption rules.
        /// </summary>
        public MultilingualString DataEncryptionRules
        {
            get
            {
                return this.DataEncryptionRulesField;
            }
        }

        /// <summary>
        /// String. Describes data Storage rules.
        /// </summary>
        public MultilingualString DataStorageRules
        {
            get
            {
                return this.DataStorageRulesField;
            }
        }

        /// <summary>
        /// String. Describes data disposal rules.
        /// </summary>
        public MultilingualString DisposalRules
        {
            get
            {
                return this.DisposalRulesField;
            }
        }

        /// <summary>
        /// String. Describes data transfer rules.
        /// </summary>
        public MultilingualString DataTransferRules
        {
            get
            {
                return this.DataTransferRulesField;
            }
        }

        /// <summary>
        /// Used to point to other policy material - access policy, data upload policy, backup policy, etc. Other Material (Zero to Many)
        /// </summary>
        public ObservableCollection<Ixvoria.Renbetra.Model.OtherMaterial> AuthorizedPolicySource
        {
            get
            {
                return this.authorizedPolicySourceField;
            }
        }

        public override ChildItemCollection GetChildren()
        {
            // Appends every policy material after the base children, then the agency last, and
            // only when one is set.
            ChildItemCollection retval = base.GetChildren();

            foreach (var item in this.AuthorizedPolicySource)
            {
                retval.Add(item);
            }

            if (this.Agency != null)
            {
                retval.Add(this.Agency);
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
            count += this.AuthorizedPolicySource.ReplaceChild(toReplace, child);
            // TryReplaceChild receives a getter and a setter for Agency so it can read and
            // overwrite this single-valued property. Its result is added to the base and list
            // counts.
            count += TryReplaceChild(() => Agency, x => Agency = x, toReplace, child);

            return count;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }

            int count = base.RemoveChild(child);
            count += RemoveChildHelper(child, new System.Collections.IList[] { this.AuthorizedPolicySource });

            // Agency is matched against the identifier through its CompositeId. A match clears it
            // and counts as one removal.
            if (this.Agency != null && this.Agency.CompositeId == child)
            {
                this.Agency = null;
                ++count;
            }

            return count;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // An organization child replaces any existing agency rather than adding a second one.
            // Types other than the two checked here are not stored and are not passed to the base.
            if (child.ItemType == DdiItemType.Organization)
            {
                this.Agency = child as Organization;
            }
            // A separate if rather than else-if. A child carries one ItemType, so at most one
            // branch applies.
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                var e = child as OtherMaterial;

                if (e != null)
                {
                    this.AuthorizedPolicySource.Add(e);
                }
            }
        }
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                // Builds a new collection on every read, so changing the returned list does not
                // affect later reads.
                return new Collection<Guid>() { DdiItemType.Organization, DdiItemType.OtherMaterial };
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) { return; }

            // Agency may be null here. The two code values are left out, since their setters hook
            // them on assignment.
            this.WatchProperty(this.Agency, "Agency");
            this.WatchProperty(this.DataHandlingPersonnelRules, "DataHandlingPersonnelRules");
            this.WatchProperty(this.DataEncryptionRules, "DataEncryptionRules");
            this.WatchProperty(this.DataStorageRules, "DataStorageRules");
            this.WatchProperty(this.DisposalRules, "DisposalRules");
            this.WatchProperty(this.DataTransferRules, "DataTransferRules");
            WatchCollection(this.AuthorizedPolicySource, "AuthorizedPolicySource");

            base.WatchProperties();
        }
    }
}
