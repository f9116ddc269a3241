using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.Xml.XPath;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// Workflow statements define the workflow within or between one or more 
  /// DDI Study Unit instances.They build on and refine the functionality of 
  /// the TypeOfRelationship previously available within RepositoryRelationship. 
  /// WorkflowStatements are designed to be reusable, and the modeling follows 
  /// that practice.Workflow steps and sequences can be assembled dynamically 
  /// and used in combination with other workflow statements, or made statically 
  /// on a per DDI Study Unit instance basis.
  /// </summary>
  public sealed class CustomIfElseActivity : ActivityBase, IVisitable
  {
    #region Type
    #endregion


    #region DI
    #endregion


    #region Properties
    #region Type
    /// <summary>
    /// This identifies the item as the IfThenElse kind, which is one of the kinds a sequence
    /// accepts as a child.
    /// </summary>
    public override Guid ItemType
    {
      get { return DdiItemType.IfThenElse; }
    }
    #endregion

    #region Prior Path
    /// <summary>
    /// Entries may be null. Every loop over this list skips null branches instead of failing on
    /// them.
    /// </summary>
    ObservableCollection<CustomIfElseBranchActivity> branches = new();
    /// <summary>
    /// DDI <IfThenElse><ThenConstructReference>
    /// </summary>
    public ObservableCollection<CustomIfElseBranchActivity> Branches
    {
      get { return this.branches; }
    }
    #endregion

    #region ThenConstructReference
    IdentifierTriple _ItemReference;
    public IdentifierTriple ItemReference
    {
      get { return _ItemReference; }
      set
      {
        // Assigning a reference equal to the current one raises no change notification.
        if (_ItemReference == value)
          return;
        _ItemReference = value;
        RaisePropertyChanged("ItemReference");
      }
    }
    #endregion

    #endregion


    #region Constructors
    public CustomIfElseActivity()
    {
    }
    #endregion


    #region Methods
    /// <summary>
    /// Returns the direct children, including the child sequence of each branch.
    /// </summary>
    public override ChildItemCollection GetChildren()
    {
      // Starts from the base children and appends each branch's child sequence. Branch conditions
      // and item references are not reported as children.
      var children = base.GetChildren();

      for (int i = 0; i < this.Branches.Count; i++)
      {
        CustomIfElseBranchActivity CondAssoc = this.Branches[i];
        if (CondAssoc != null)
        {
          if (CondAssoc.ChildSequence != null)
            children.Add(CondAssoc.ChildSequence);
        }
      }

      return children;
    }//GetChildren()
    
    public override int ReplaceChild(IdentifierTriple toReplace,
      IVersionable child)
    {
      if (child == null)
        throw new ArgumentNullException("child");

      // The base class replaces its own children first, and branch matches are added to that
      // count.
      int count = base.ReplaceChild(toReplace, child);

      for (
        int CondExpAssociationIndex = 0;
        CondExpAssociationIndex < Branches.Count;
        CondExpAssociationIndex++)
      {
        var association = this.Branches[CondExpAssociationIndex];
        {
          var ConditionalConstructAssoc = association;
          if (ConditionalConstructAssoc != null)
          {
            // The branch's child sequence is read and written through the getter and setter, so a
            // replacement is written back to the branch itself.
            count += VersionableBase.TryReplaceChild(
              () => { return ConditionalConstructAssoc.ChildSequence; }, // Getter
              (x) => { ConditionalConstructAssoc.ChildSequence = x; }, // Setter
              toReplace, child);

            // A matching reference is pointed at the new child's composite id, so it follows the
            // replacement and the count goes up by one.
            if (ConditionalConstructAssoc.ItemReference != null
              && ConditionalConstructAssoc.ItemReference == toReplace)
            {
              ConditionalConstructAssoc.ItemReference = child.CompositeId;
              count++;
            }
          }
        }//for each cond exp assoc
      }
      return count;
    }//ReplaceChild

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
        throw new ArgumentNullException("child");

      // The base count comes first. Each branch removed below adds one more.
      int count = base.RemoveChild(child);

      for (
        int CondExpAssociationIndex = 0;
        CondExpAssociationIndex < Branches.Count;
        CondExpAssociationIndex++)
      {
        var ConditionalBranchAssoc = this.Branches[CondExpAssociationIndex];
        {
          if (ConditionalBranchAssoc != null)
          {
            if (ConditionalBranchAssoc.ChildSequence != null
              && ConditionalBranchAssoc.ChildSequence.CompositeId == child)
            {
              // A matching sequence removes the whole branch, not just its content, so the
              // condition is dropped along with it.
              ConditionalBranchAssoc.ChildSequence = null;
              Branches.RemoveAt(CondExpAssociationIndex);
              // The index steps back after RemoveAt so the branch that shifted into this slot
              // still gets checked.
              CondExpAssociationIndex--;
              count++;
            }//if matching child construct reference
            else if (ConditionalBranchAssoc.ItemReference != null
              && ConditionalBranchAssoc.ItemReference == child)
            {
              ConditionalBranchAssoc.ItemReference = null;
              Branches.RemoveAt(CondExpAssociationIndex);
              CondExpAssociationIndex--;
              count++;
            }//else if matching reusable construct reference
          }//If ConditionalBranchAssoc was not null
        }//for exp assoc
      }

      return count;
    }//RemoveChild
    #endregion

    #region | ------------ Change Management ------------------------------- |
    /// <summary>
    /// Specify the properties that should be tracked for changes.
    /// </summary>
    protected override void WatchProperties()
    {
      if (VersionableBase.DisableChangeTracking)
        return;

      // Changes made inside any branch are pushed up under the Branches property name.
      base.PropagateChildChanges(Branches, "Branches");

      base.WatchProperties();
    } // WatchProperties()
    #endregion
  } // CustomIfElseActivity class
} // namespace Ixvoria.Renbetra.Model.Ddi
