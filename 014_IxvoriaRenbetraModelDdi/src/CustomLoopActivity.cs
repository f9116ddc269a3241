/*
 * Holds the settings of a loop activity: three Condition objects (initial value, loop condition
 * and step value), optional iteration counts, a roster display style and a multilingual roster
 * label. Each setter stores a new value and raises a change notification only when the value
 * actually differs. The constructor hooks the Condition so that edits inside it also refresh
 * Header. Header shows the condition text and falls back to DisplayLabel. WatchProperties
 * registers the Condition objects and the label for change tracking, unless tracking is switched
 * off globally.
 */
using System;
using System.Xml.XPath;

using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// A <RepeatUntil> construct executes the different steps in the order the 
  /// steps are specified until the condition expressed in the
  /// <TerminatingCondition> is met. In a loop construct, the first loop condition must 
  /// be without conditions.
  /// Source: http://www.ddialliance.org/Specification/DDI-Lifecycle/3.3/XMLSchema/FieldLevelDocumentation/Fragment/RepeatUntil.html
  /// </summary>
  public class CustomLoopActivity : CompositeWithSingleChildActivityBase, IVisitable
  {
    #region Type
    /// <summary>
    /// Prefixed key names, one for each extension setting that this class exposes as a property.
    /// They are plain public static fields, so any code can reassign them.
    /// </summary>
    public static string IterationCountTypeKey = "extension:IterationCountType";
    public static string FixedIterationCountKey = "extension:FixedIterationCount";
    public static string MaximumIterationsAllowedKey = "extension:MaxmumIterationsAllowed";
    public static string RosterMemberLabelKey = "extension:RosterMemberLabel";
    public static string RosterDisplayStyleKey = "extension:RosterDisplayStyle";
    #endregion

    #region DI
    #endregion

    #region Properties
    public override Guid ItemType
    {
      get { return DdiItemType.Loop; }
    }

    // InitialValue 
    // Condition 
    // StepValue 
    // IterationCountType 
    // FixedIterationCount 
    // MaximumIterationsAllowed 
    // RosterMemberLabel 
    // RosterDisplayStyle 

    #region InitialValue
    /// <summary>
    /// [0..1]
    /// </summary>
    Condition _InitialValue = new Condition();
    public Condition InitialValue
    {
      get { return _InitialValue; }
      set
      {
        // Object.Equals treats two nulls, or the same instance, as equal, so assigning the current
        // value raises no event.
        if (Object.Equals(_InitialValue, value))
          return;
        _InitialValue = value;
        this.RaisePropertyChanged("InitialValue");
      }
    }
    #endregion

    #region Condition
    /// <summary>
    /// [0..1]
    /// </summary>
    Condition _Condition = new Condition();
    public Condition Condition
    {
      get { return _Condition; }
      set
      {
        if (Object.Equals(_Condition, value))
          return;
        _Condition = value;
        // Header is raised as well as Condition because Header is computed from the condition
        // text.
        this.RaisePropertyChanged("Header");
        this.RaisePropertyChanged("Condition");
      }
    }
    #endregion

    #region StepValue
    /// <summary>
    /// [0..1]
    /// </summary>
    Condition _StepValue = new Condition();
    public Condition StepValue
    {
      get { return _StepValue; }
      set
      {
        if (Object.Equals(_StepValue, value))
          return;
        _StepValue = value;
        this.RaisePropertyChanged("StepValue");
      }
    }
    #endregion

    #region IterationCountType
    /// <summary>
    /// [0..1]
    /// </summary>
    IterationCountType? _IterationCountType;
    public IterationCountType? IterationCountType
    {
      get { return _IterationCountType; }
      set
      {
        // Lifted nullable comparison: null == null is true, so clearing an already cleared value
        // raises nothing, while null against 3 counts as a change.
        if (_IterationCountType == value)
          return;
        _IterationCountType = value;
        this.RaisePropertyChanged("IterationCountType");
      }
    }
    #endregion

    #region FixedIterationCount
    /// <summary>
    /// [0..1]
    /// </summary>
    int? _FixedIterationCount;
    public int? FixedIterationCount
    {
      get { return _FixedIterationCount; }
      set
      {
        if (_FixedIterationCount == value)
          return;
        _FixedIterationCount = value;
        this.RaisePropertyChanged("FixedIterationCount");
      }
    }
    #endregion

    #region MaximumIterationsAllowed
    /// <summary>
    /// [0..1]
    /// </summary>
    int? _MaximumIterationsAllowed;
    public int? MaximumIterationsAllowed
    {
      get { return _MaximumIterationsAllowed; }
      set
      {
        if (_MaximumIterationsAllowed == value)
          return;
        _MaximumIterationsAllowed = value;
        this.RaisePropertyChanged("MaximumIterationsAllowed");
      }
    }
    #endregion

    #region RosterMemberLabel
    /// <summary>
    /// Getter-only, so the label instance is never replaced and the WatchProperty registration in
    /// WatchProperties keeps pointing at the live object.
    /// </summary>
    public MultilingualString RosterMemberLabel { get; } = new ();
    #endregion

    #region RosterDisplayStyle
    /// <summary>
    /// [0..1]
    /// </summary>
    RosterDisplayStyle? _RosterDisplayStyle;
    public RosterDisplayStyle? RosterDisplayStyle
    {
      get { return _RosterDisplayStyle; }
      set
      {
        if (_RosterDisplayStyle == value)
          return;
        _RosterDisplayStyle = value;
        this.RaisePropertyChanged("RosterDisplayStyle");
      }
    }
    #endregion
    #endregion

    #region Constructors
    public CustomLoopActivity()
    {
      RegisterPropertyChangeHack();
    }

    void RegisterPropertyChangeHack()
    {
      // Checked once, at construction, so an object built while tracking is disabled never gets
      // this handler, even if tracking is turned on later.
      if (!VersionableBase.DisableChangeTracking)
      {
        // Relays any property change inside the condition as a Header change, so bound UI
        // refreshes when the condition text is edited in place.
        this.Condition.PropertyChanged += (s, e) =>
        {
          OnPropertyChanged("Header");
        };
      }
    }
    #endregion

    public override string Header
    {
      get
      {
        // A null Condition, possible after the setter is given null, yields an empty header rather
        // than an exception.
        if (this.Condition == null)
          return string.Empty;

        string ValueName = this.Condition.ToString();
        // For example, a condition whose ToString returns "" or "  " makes the header fall back to
        // DisplayLabel.
        if (string.IsNullOrWhiteSpace(ValueName))
          return DisplayLabel;

        return ValueName;
      }
    }

    #region | ------------ Change Management ------------------------------- |
    /// <summary>
    /// Specify the properties that should be tracked for changes.
    /// </summary>
    protected override void WatchProperties()
    {
      // Returning here also skips base.WatchProperties, so nothing in the hierarchy is watched
      // when tracking is disabled.
      if (VersionableBase.DisableChangeTracking)
        return;

      WatchProperty(this.InitialValue, "InitialValue");
      WatchProperty(this.Condition, "Condition");
      WatchProperty(this.StepValue, "StepValue");
      WatchProperty(this.RosterMemberLabel, "RosterMemberLabel");

      base.WatchProperties();
    } // WatchProperties()
    #endregion
  }
} // namespace Ixvoria.Renbetra.Model.Ddi
