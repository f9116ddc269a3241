/*
 * Describes one record layout: its case-identifier variables, the variables and variable schemes
 * it holds, an optional NCube and an optional locator value. The class implements name, label and
 * description itself instead of inheriting them. GetChildren, RemoveChild and ReplaceChild each
 * start with the base and then cover the collections and the two single-valued slots. ReplaceChild
 * branches on ItemType and uses TryReplaceChild with getter and setter lambdas for the slots.
 * Accept forwards the visitor to the contained items, and WatchProperties registers the
 * descriptive strings, the locator and the three collections.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class LogicalRecord : IdentifiableBase, IDescribable, IVisitable
    {
        #region IDescribable members

        private MultilingualString ItemNameField = new MultilingualString();

        public virtual MultilingualString ItemName
        {
            get { return ItemNameField; }
        }

        private MultilingualString LabelField = new MultilingualString();

        public MultilingualString Label
        {
            get { return LabelField; }
        }

        /// <summary>
        /// Only the description allows formatting; the name and label are created with the
        /// defaults.
        /// </summary>
        private MultilingualString DescriptionField = new MultilingualString { SupportsFormatting = true };

        public virtual MultilingualString Description
        {
            get { return DescriptionField; }
        }

        /// <summary>
        /// Falls back in a fixed order: Label.Best, then ItemName.Best, then the identifier of the
        /// "Renbetra:UserAssignedId" user id, and otherwise an empty string. For example, with an
        /// empty label and an item name of "AGE", the result is "AGE".
        /// </summary>
        [NoDiff] // DisplayLabel is a summary
        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrEmpty(Label.Best))
                    return Label.Best;

                if (!string.IsNullOrEmpty(ItemName.Best))
                    return ItemName.Best;

                if (UserIds.GetUserId("Renbetra:UserAssignedId") != null)
                    return UserIds.GetUserId("Renbetra:UserAssignedId").Identifier;

                return string.Empty;
            }
        }

        #endregion

        /// <summary>
        /// These start as false and null, so a new record has no locator and no NCube.
        /// </summary>
        private bool HasLocatorField;
        private VariableValue LocatorVariableValueField;
        private NCube NCubeInRecordField;

        public bool HasLocator
        {
            get { return HasLocatorField; }
            set
            {
                if (HasLocatorField == value)
                    return;

                HasLocatorField = value;
                OnPropertyChanged("HasLocator");
            }
        }

        /// <summary>
        /// Used to model a case identifier variable that is represented through a coding scheme
        /// that is stored in another table and that will not be sorted alphabetically or numerically
        /// but in a level order.
        /// </summary>
        public VariableValue LocatorVariableValue
        {
            get { return LocatorVariableValueField; }
            set
            {
                if (object.Equals(LocatorVariableValueField, value))
                    return;

                LocatorVariableValueField = value;
                RaisePropertyChanged("LocatorVariableValue");
                // After the assignment, the new value is also handed to WatchProperty so that it
                // takes part in change tracking.
                WatchProperty(LocatorVariableValue, "LocatorVariableValue");
            }
        }

        private ObservableCollection<Variable> CaseIdentifiersField = new ObservableCollection<Variable>();
        private ObservableCollection<Variable> VariablesInRecordField = new ObservableCollection<Variable>();
        private ObservableCollection<VariableScheme> VariableSchemesInRecordField = new ObservableCollection<VariableScheme>();

        public ObservableCollection<Variable> CaseIdentifiers
        {
            get { return CaseIdentifiersField; }
        }

        public ObservableCollection<Variable> VariablesInRecord
        {
            get { return VariablesInRecordField; }
        }

        public ObservableCollection<VariableScheme> VariableSchemesInRecord
        {
            get { return VariableSchemesInRecordField; }
        }

        public NCube NCubeInRecord
        {
            get { return NCubeInRecordField; }
            set
            {
                if (object.Equals(NCubeInRecordField, value))
                    return;

                NCubeInRecordField = value;
                OnPropertyChanged("NCubeInRecord");
            }
        }

        /// <summary>
        /// Children are listed as case identifiers, then variables, then variable schemes, then the
        /// NCube. For the locator, only the Variable inside it is listed, not the VariableValue,
        /// and only when both are set. HasLocator is not consulted.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();
            foreach (var variable in CaseIdentifiers)
            {
                children.Add(variable);
            }
            foreach (var variable in VariablesInRecord)
            {
                children.Add(variable);
            }
            foreach (var variableScheme in VariableSchemesInRecord)
            {
                children.Add(variableScheme);
            }
            if (NCubeInRecord != null)
                children.Add(NCubeInRecord);

            if (LocatorVariableValue != null && LocatorVariableValue.Variable != null)
                children.Add(LocatorVariableValue.Variable);

            return children;
        }

        /// <summary>
        /// A Variable always goes into VariablesInRecord and never into CaseIdentifiers. An NCube
        /// takes over the single NCubeInRecord slot and replaces any earlier one. Other item types
        /// fall through without being added.
        /// </summary>
        public virtual void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            if (child.ItemType == DdiItemType.Variable)
            {
                var variable = child as Variable;
                if (variable != null)
                {
                    VariablesInRecord.Add(variable);
                    return;
                }
            }
            else if (child.ItemType == DdiItemType.VariableScheme)
            {
                var variableScheme = child as VariableScheme;
                if (variableScheme != null)
                {
                    VariableSchemesInRecord.Add(variableScheme);
                    return;
                }
            }
            else if (child.ItemType == DdiItemType.NCube)
            {
                NCubeInRecord = child as NCube;
                return;
            }
        }

        /// <summary>
        /// Each matching slot adds one to the count. For the locator, only its Variable is cleared,
        /// and the VariableValue object itself stays in place.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int removed = base.RemoveChild(child);

            removed += RemoveChildHelper(child, VariablesInRecord, VariableSchemesInRecord, CaseIdentifiers);

            if (LocatorVariableValue != null && LocatorVariableValue.Variable != null
                && LocatorVariableValue.Variable.CompositeId == child)
            {
                LocatorVariableValue.Variable = null;
                removed++;
            }

            if (NCubeInRecord != null && NCubeInRecord.CompositeId == child)
            {
                NCubeInRecord = null;
                removed++;
            }

            return removed;
        }

        /// <summary>
        /// Dispatch is on ItemType. A Variable is tried in CaseIdentifiers, in VariablesInRecord
        /// and in the locator, and the counts are summed, so one variable held in two of these
        /// places yields 2. TryReplaceChild receives getter and setter lambdas, which lets
        /// single-valued slots share the same replacement logic.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Variable)
            {
                replaced += CaseIdentifiers.ReplaceChild(toReplace, child);
                replaced += VariablesInRecord.ReplaceChild(toReplace, child);

                if (LocatorVariableValue != null)
                {
                    replaced += TryReplaceChild(
                        () => LocatorVariableValue.Variable,
                        x => { LocatorVariableValue.Variable = x; },
                        toReplace, child);
                }
            }
            else if (child.ItemType == DdiItemType.VariableScheme)
            {
                replaced += VariableSchemesInRecord.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.NCube)
            {
                replaced += TryReplaceChild(
                    () => NCubeInRecord,
                    x => { NCubeInRecord = x; },
                    toReplace, child);
            }
            return replaced;
        }

        /// <summary>
        /// Each call builds a new collection, so changing the result does not affect later calls.
        /// </summary>
        public virtual Collection<Guid> ChildTypesAccepted
        {
            get { return new Collection<Guid> { DdiItemType.Variable, DdiItemType.NCube }; }
        }

        /// <summary>
        /// Visits case identifiers, then variables, then variable schemes, then the NCube if one is
        /// set. The record itself and the locator value are not visited.
        /// </summary>
        public virtual void Accept(IVersionableVisitor visitor)
        {
            foreach (var cid in CaseIdentifiers)
            {
                cid.Accept(visitor);
            }

            foreach (var variable in VariablesInRecord)
            {
                variable.Accept(visitor);
            }

            foreach (var scheme in VariableSchemesInRecord)
            {
                scheme.Accept(visitor);
            }

            if (NCubeInRecord != null)
            {
                NCubeInRecord.Accept(visitor);
            }
        }

        /// <summary>
        /// Registers the descriptive strings, the locator and the three collections, unless
        /// tracking is disabled, before the base registers its own.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            WatchProperty(ItemName, "ItemName");
            WatchProperty(Label, "Label");
            WatchProperty(Description, "Description");

            WatchProperty(LocatorVariableValue, "LocatorVariableValue");

            WatchCollection(CaseIdentifiers, "CaseIdentifiers");
            WatchCollection(VariablesInRecord, "VariablesInRecord");
            WatchCollection(VariableSchemesInRecord, "VariableSchemesInRecord");

            base.WatchProperties();
        }
    }
}
