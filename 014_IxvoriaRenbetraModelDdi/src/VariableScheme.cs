/*
 * Models a scheme that holds variables and variable groups, and plugs both lists into the base
 * item-tree protocol. GetChildren lists their members after the base children. AddChild sorts a
 * new child into a list by its runtime type. ReplaceChild and RemoveChild first run the base
 * behaviour, then apply the same identifier to the lists, and add the counts together.
 * WatchProperties registers both lists for change tracking unless tracking is turned off.
 * ChildTypesAccepted names the two item types the lists can hold.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using System.Diagnostics;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class VariableScheme : DescribableBase, IVisitable
    {
        public override Guid ItemType
        {
            get { return DdiItemType.VariableScheme; }
        }

        /// <summary>
        /// Created with the object and never reassigned here, so a caller holding the Variables
        /// reference always sees the live list.
        /// </summary>
        ObservableCollection<Variable> VariablesField = new ObservableCollection<Variable>();
        public ObservableCollection<Variable> Variables
        {
            get { return this.VariablesField; }
        }

        ObservableCollection<VariableGroup> VariableGroupsField = new ObservableCollection<VariableGroup>();
        public ObservableCollection<VariableGroup> VariableGroups
        {
            get { return this.VariableGroupsField; }
        }

		public VariableScheme()
        {
        }

        /// <summary>
        /// The result is the base collection with every variable added, in list order, and then
        /// every group; empty lists add nothing.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection childItemCollection = base.GetChildren();

            foreach (Variable var in this.Variables)
            {
                childItemCollection.Add(var);
            }

            foreach (VariableGroup varGroup in this.VariableGroups)
            {
                childItemCollection.Add(varGroup);
            }

            return childItemCollection;
        }

        /// <summary>
        /// Routing uses child.ItemType, so only the list that matches that type is searched. Any
        /// other type returns only the base count.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            Debug.Assert(child != null, "'child' must not be a null reference (Nothing in Visual Basic).");
            // This check still runs in release builds, where Debug.Assert is compiled out.
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.Variable)
            {
                count += this.Variables.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.VariableGroup)
            {
                count += this.VariableGroups.ReplaceChild(toReplace, child);
            }

            return count;
        }

        public override void AddChild(IVersionable child)
        {
            Debug.Assert(child != null, "'child' must not be a null reference (Nothing in Visual Basic).");
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // Unlike ReplaceChild, this branches on the runtime type. A child that is neither a
            // Variable nor a VariableGroup is dropped without error.
            if (child is Variable)
            {
                this.Variables.Add(child as Variable);
                return;
            }
            if (child is VariableGroup)
            {
                this.VariableGroups.Add(child as VariableGroup);
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            Debug.Assert(child != null, "'child' must not be a null reference (Nothing in Visual Basic).");
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int count = base.RemoveChild(child);

            // The total is the base count plus whatever RemoveChildHelper reports for the two
            // lists together.
            return count + RemoveChildHelper(child, this.Variables, this.VariableGroups);
        }

		protected override void WatchProperties()
		{
            // Don't bother going further if this isn't tracking changes anyway.
			if (DisableChangeTracking)
			{
				return;
			}

			// Each list is registered under its public property name before the base watches its
			// own properties.
			WatchCollection(Variables, "Variables");
			WatchCollection(VariableGroups, "VariableGroups");

			base.WatchProperties();
		}

        /// <summary>
        /// This list is static and returned as-is, so every scheme shares it and callers must treat
        /// it as read-only.
        /// </summary>
        static Collection<Guid> childTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.Variable, DdiItemType.VariableGroup,
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }
    }
}
