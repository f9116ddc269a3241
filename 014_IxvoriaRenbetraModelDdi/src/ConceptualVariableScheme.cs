/*
 * Holds conceptual variables and conceptual variable groups in two observable lists and maps the
 * base class's child-item operations onto them. ReplaceChild picks a list by the child's ItemType
 * and AddChild picks one by runtime type. Both RemoveChild overloads pass the two lists to
 * RemoveChildHelper. Derived classes can swap either list through a protected setter, which raises
 * a change notification.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
	public class ConceptualVariableScheme : DescribableBase
	{
        private ObservableCollection<ConceptualVariable> conceptualVariables = new ObservableCollection<ConceptualVariable>();
        public ObservableCollection<ConceptualVariable> ConceptualVariables
        {
            get
            {
                return this.conceptualVariables;
            }
            // Protected, so only this class and derived classes can swap the list; assigning an
            // equal list is ignored and raises nothing.
            protected set
            {
                if (object.Equals(this.conceptualVariables, value))
                {
                    return;
                }

                this.conceptualVariables = value;
                this.RaisePropertyChanged("ConceptualVariables");
            }
        }
			
        private ObservableCollection<ConceptualVariableGroup> conceptualVariableGroups = new ObservableCollection<ConceptualVariableGroup>();
        public ObservableCollection<ConceptualVariableGroup> ConceptualVariableGroups
        {
            get
            {
                return this.conceptualVariableGroups;
            }
            protected set
            {
                if (object.Equals(this.conceptualVariableGroups, value))
                {
                    return;
                }

                this.conceptualVariableGroups = value;
                this.RaisePropertyChanged("ConceptualVariableGroups");
            }
        }
			
		/// <summary>
		/// Variables come before groups in the result, after the base children.
		/// </summary>
		public override ChildItemCollection GetChildren()
		{
			var result = base.GetChildren();
			foreach (var item in ConceptualVariables)
			{
				result.Add(item);
			}
			foreach (var item in ConceptualVariableGroups)
			{
				result.Add(item);
			}
			return result;
		}

		public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
		{
	        if (child == null)
	        {
		        throw new ArgumentNullException("child");
	        }

	        int count = base.ReplaceChild(toReplace, child);

	        // Each ItemType check routes to one list, and its count is added to the base count.
	        if (child.ItemType == DdiItemType.ConceptualVariable)
	        {
		        count += ConceptualVariables.ReplaceChild(toReplace, child);
	        }

	        if (child.ItemType == DdiItemType.ConceptualVariableGroup)
	        {
		        count += ConceptualVariableGroups.ReplaceChild(toReplace, child);
	        }

	        return count;
		}

		/// <summary>
		/// No ChildTypesAccepted check here; an item that is neither type is not added and raises
		/// no error.
		/// </summary>
		public override void AddChild(IVersionable child)
		{
	        if (child == null)
	        {
		        throw new ArgumentNullException("child");
	        }

	        if (child is ConceptualVariable)
	        {
		        ConceptualVariables.Add(child as ConceptualVariable);
		        return;
	        }

	        if (child is ConceptualVariableGroup)
	        {
		        ConceptualVariableGroups.Add(child as ConceptualVariableGroup);
		        return;
	        }
		}
		
		/// <summary>
		/// Overload taking the item itself: unlike the IdentifierTriple overload, it does not call
		/// the base class, has no null check of its own, and returns the helper's bool.
		/// </summary>
		public bool RemoveChild(IVersionable child)
		{
		    return RemoveChildHelper(child, ConceptualVariables, ConceptualVariableGroups);
		}

		public override int RemoveChild(IdentifierTriple child)
		{
			if (child == null)
			{
				throw new ArgumentNullException("child");
			}

			// Sum of the base removals and the removals from both lists.
			return base.RemoveChild(child) + RemoveChildHelper(child, ConceptualVariables, ConceptualVariableGroups);
		}
		
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.ConceptualVariable, DdiItemType.ConceptualVariableGroup
        };
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return ConceptualVariableScheme.childTypesAccepted;
            }
        }
		
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.ConceptualVariableScheme;
            }
        }

		/// <summary>
		/// Both lists are registered before the base properties, and nothing is watched when
		/// tracking is disabled.
		/// </summary>
		protected override void WatchProperties()
		{
			if (DisableChangeTracking)
			{
				return;
			}

			WatchCollection(this.ConceptualVariables, "ConceptualVariables");
			WatchCollection(this.ConceptualVariableGroups, "ConceptualVariableGroups");

			base.WatchProperties();

		}
	}
}
