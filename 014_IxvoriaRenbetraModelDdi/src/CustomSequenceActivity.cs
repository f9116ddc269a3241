/*
 * Represents a sequence activity that keeps its children either as concrete Activities objects or
 * as bare ItemReferences identifiers. GetChildren reports the concrete objects when any exist, or
 * when the base class marks the children as dereferenced. Otherwise it reports the identifiers as
 * non-concrete references. ReplaceChild and RemoveChild first apply the base class logic, then
 * walk both lists, adding every match to the count they return. AddChild accepts only ActivityBase
 * instances, and WatchProperties registers the activities, the execution-order text and the
 * sequence types for change tracking.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.XPath;

using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// The sequence construct groups actions that are to be done in sequential order.
  /// </summary>
  public class CustomSequenceActivity : ActivityBase ,IVisitable
  {
    #region Type
    /// <summary>
    /// Child name when used as an entry in the TypeOfSequence elements
    /// </summary>
    public static string TypeChildContainer = "ConditionalChildContainer";
    #endregion

    #region DI
    #endregion

    #region Properties
    public override Guid ItemType
    {
      get { return DdiItemType.Sequence; }
    }

    // ActivityReferences : IVersionable [0.n]
    // ExecutionOrder	[0..1] 
    // OtherExecutionOrder	[0..1]
    // Coverage 
    // IsContained 
    // TypeOfSequence


    #region IsContained
    bool _IsContained;
    public bool IsContained
    {
      get { return _IsContained; }
      set
      {
        if (_IsContained == value)
          return;
        _IsContained = value;
        this.RaisePropertyChanged("IsContained");
      }
    }
    #endregion

    #region Activities
    /// <summary>
    /// Getter-only collections here and below: callers change their contents, never the instances,
    /// so change-tracking subscriptions stay attached.
    /// </summary>
    ObservableCollection<ActivityBase> activities = new();
    public ObservableCollection<ActivityBase> Activities
    {
      get
      {
        return this.activities;
      }
    }
    #endregion

    #region ExecutionOrder
    SequenceExecutionOrder _ExecutionOrder;
    public SequenceExecutionOrder ExecutionOrder
    {
      get { return _ExecutionOrder; }
      set
      {
        if (_ExecutionOrder == value)
          return;
        _ExecutionOrder = value;
        this.RaisePropertyChanged("ExecutionOrder");
      }
    }
    #endregion

    #region OtherExecutionOrder
    MultilingualString otherExecutionOrder = new();
    public MultilingualString OtherExecutionOrder
    {
      get { return otherExecutionOrder; }
    }
    #endregion

    #region ActivityReferences
    /// <summary>
    /// A plain Collection raises no change notifications, which is why WatchProperties does not
    /// register it.
    /// </summary>
    Collection<IdentifierTriple> itemReferences = new();
    public Collection<IdentifierTriple> ItemReferences
    {
      get
      {
        return itemReferences;
      }
    }
    #endregion

    #region TypeOfSequence

    ObservableCollection<CodeValue> typeOfSequence = new();
    /// <summary>
    /// Type of sequence (child for collection circuitry)
    /// </summary>
    public ObservableCollection<CodeValue> TypeOfSequence
    {
      get { return typeOfSequence; }
    }
    #endregion

    #endregion

    #region Constructors

    public CustomSequenceActivity()
    {
    }

    #endregion

    #region Methods
    public override ChildItemCollection GetChildren()
    {
      var children = base.GetChildren();

      // The else belongs to this if, because the for loop is its whole body. For example, with
      // Activities empty and ChildrenDereferenced false, the references branch runs.
      if(this.Activities.Count > 0 || base.ChildrenDereferenced)
        for (int i = 0; i < this.Activities.Count; i++)
        {
          var item = this.Activities[i];
          // Null entries in Activities are skipped, not reported.
          if (item != null)
            children.Add(item);
        }
      else
      {
        // Each identifier is wrapped with Guid.Empty as its type, since only the identifier is
        // held here.
        foreach (IdentifierTriple id in this.ItemReferences)
          children.NonConcreteReferences.Add(
            new TypedIdTriple(id, Guid.Empty));
      }

      return children;
    }//GetChildren()

    public override int ReplaceChild(IdentifierTriple toReplace,
      IVersionable child)
    {
      if (child == null)
        throw new ArgumentNullException("child");

      // The base class count is the starting value, so the result covers matches at every level.
      int count = base.ReplaceChild(toReplace, child);

      for (int ConstructIndex = 0; ConstructIndex < Activities.Count; ConstructIndex++)
      {
        var ExistingConstruct = this.Activities[ConstructIndex];
        if (ExistingConstruct != null)
          if (ExistingConstruct.CompositeId == toReplace)
          {
            // A replacement that is not an ActivityBase leaves the matching activity in place and
            // uncounted, but it still replaces matching identifiers in the loop below.
            var NewActivity = child as ActivityBase;
            if (NewActivity != null)
            {
              Activities[ConstructIndex] = NewActivity;
              count++;
            }
          }
      }

      // Every matching identifier is replaced, so duplicates each add one to the count.
      for (int ReferenceIndex = 0; ReferenceIndex < this.ItemReferences.Count; ReferenceIndex++)
      {
        if (this.ItemReferences[ReferenceIndex] == toReplace)
        {
          this.ItemReferences[ReferenceIndex] = child.CompositeId;
          count++;
        }
      }

      return count;
    }//ReplaceChild

    public override int RemoveChild(IdentifierTriple child)
    {
      if (child == null)
        throw new ArgumentNullException("child");

      int count = base.RemoveChild(child);

      for (int ConstructIndex = 0; ConstructIndex < Activities.Count; ConstructIndex++)
      {
        var ExistingConstruct = this.Activities[ConstructIndex];
        if (ExistingConstruct != null)
          if (ExistingConstruct.CompositeId == child)
          {
            // Decrementing the index keeps the next element, which has just shifted into this
            // slot, from being skipped. For example, removing A from [A, A, B] removes index 0,
            // returns to index 0 and removes the second A, giving a count of 2.
            Activities.RemoveAt(ConstructIndex);
            ConstructIndex--;
            count++;
          }
      }

      for (int ConstructIndex = 0; ConstructIndex < ItemReferences.Count; ConstructIndex++)
      {
        if (ItemReferences[ConstructIndex] == child)
        {
          ItemReferences.RemoveAt(ConstructIndex);
          ConstructIndex--;
          count++;
        }
      }

      return count;
    }//RemoveChild
    
    public override Collection<Guid> ChildTypesAccepted
    {
      get
      {
        // A new collection is built on each read, so changing the returned list has no effect on
        // what the sequence accepts.
        return new Collection<Guid>()
        {
        DdiItemType.ComputationItem,
        DdiItemType.IfThenElse,
        DdiItemType.Loop,
        DdiItemType.QuestionConstruct,
        DdiItemType.MeasurementConstruct,
        DdiItemType.RepeatUntil,
        DdiItemType.RepeatWhile,
        DdiItemType.Sequence,
        DdiItemType.StatementItem,
      };
      }
    }
    public override void AddChild(IVersionable child)
    {
      // A null child or a child of any other type fails the cast and is ignored without an error.
      var toAdd = child as ActivityBase;
      if (toAdd != null)
        this.Activities.Add(toAdd);
    }
    #endregion

    #region | ------------ Change Management ------------------------------- |
    /// <summary>
    /// Specify the properties that should be tracked for changes.
    /// </summary>
    protected override void WatchProperties()
    {
      if (VersionableBase.DisableChangeTracking)
        return;

      // Activities is watched as a collection, while TypeOfSequence has changes propagated from
      // its items, and OtherExecutionOrder is watched as a single object.
      WatchCollection(this.Activities, "Activities");
      WatchProperty(this.OtherExecutionOrder, "OtherExecutionOrder");
      PropagateChildChanges(this.TypeOfSequence, "TypeOfSequence");

      base.WatchProperties();
    } // WatchProperties()
    #endregion
  }
} // namespace Ixvoria.Renbetra.Model.Ddi
