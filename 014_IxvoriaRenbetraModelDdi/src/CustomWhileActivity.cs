using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Xml.Serialization;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// A <RepeatWhile> construct effectively says "repeat this series of steps,
  /// while this condition is true".(After the first step, I think the 
  /// description might be misleading. The steps listed directly under <RepeatUntil>
  /// from available examples look like a <Sequence> to me, and seem to be part 
  /// of the definition of the loop, with the exception of the first <Sequence> 
  /// being an initial prerequisite for the loop.)
  /// </summary>
  public class CustomWhileActivity : CompositeWithSingleChildActivityBase, IVisitable
  {
    #region Type
    #endregion


    #region DI
    #endregion


    #region Properties
    #region Type
    public override Guid ItemType
    {
      // This identifies the item as the RepeatWhile kind for child-type checks.
      get { return DdiItemType.RepeatWhile; }
    }
    #endregion


    #region Condition
    /// <summary>
    /// [1..n]
    /// </summary>
    Condition _Condition = new Condition();
    public Condition Condition
    {
      get { return _Condition; }
      set
      {
        // Header is derived from Condition, so both are notified when Condition changes.
        if (Object.Equals(_Condition, value))
          return;
        _Condition = value;
        this.RaisePropertyChanged("Header");
        this.RaisePropertyChanged("Condition");
      }
    }
    #endregion
    #endregion


    #region Constructors
    public CustomWhileActivity()
    {
      // Header is refreshed only from the Condition created here. A Condition assigned later is
      // watched only through WatchProperties.
      if (!VersionableBase.DisableChangeTracking)
      {
        this.Condition.PropertyChanged += (s, e) =>
          {
            OnPropertyChanged("Header");
          };
      }
    }
    #endregion


    #region Methods

    public override string Header
    {
      get
      {
        // A null condition gives an empty header, not DisplayLabel.
        if (this.Condition == null)
          return string.Empty;
        string s = this.Condition.ToString();
        // Blank condition text falls back to DisplayLabel.
        if (!string.IsNullOrWhiteSpace(s))
          return s;

        // Use display label
        return DisplayLabel;
      }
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

      // Changes inside the condition mark this activity as changed.
      WatchProperty(this.Condition, "Condition");

      base.WatchProperties();
    } // WatchProperties()
    #endregion
  }
} // namespace Ixvoria.Renbetra.Model.Ddi
