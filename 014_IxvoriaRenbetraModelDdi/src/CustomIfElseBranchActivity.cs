using System;
using System.Linq;
using System.Xml.XPath;

using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
  /// <summary>
  /// Under each <IfThenElse> node are <BranchCondExpressionAssociations> each 
  /// containing one <BranchCondExpression> and one of <BranchCodeConstructs> or
  /// <ThenConstructReferences>. The association contains both so the 
  /// <BranchCondExpression> can evaluate to true if the <ThenConstructReference>
  /// is resolved by a reference expecting a single <BranchCondExpression>. This
  /// spec contains two identical implementations of the BranchCondExpressionAssociation
  /// so that the multiple BranchCondExpressionAssociation elements can be implemented
  /// as a collection for ease of use. It also seems like a bad idea for one 
  /// class to have the ChildSequence and a collection of ChildSequences.
  /// </summary>
  public sealed class CustomIfElseBranchActivity : NotificationObject
  {
    #region Type
    #endregion

    #region DI
    #endregion

    #region Properties
    #region Type
    /// <summary>
    /// Always Guid.Empty, because a branch is not a stand-alone item kind.
    /// </summary>
    public Guid ItemType
    {
      get { return Guid.Empty; }
    }
    #endregion

    #region BranchCondExpression
    Condition _Condition = new Condition();
    public Condition Condition
    {
      get { return _Condition; }
      set
      {
        // Header and DisplayLabel are derived from the condition, so both are notified along with
        // Condition itself.
        if (Object.Equals(_Condition, value))
          return;
        _Condition = value;
        this.RaisePropertyChanged("Header");
        this.RaisePropertyChanged("DisplayLabel");
        this.RaisePropertyChanged("Condition");
      }
    }
    #endregion

    #region BranchCodeConstructs
    /// <summary>
    /// A complete set of instructions for execution; executable code construct
    /// </summary>
    CustomSequenceActivity childSequence = new CustomSequenceActivity();
    public CustomSequenceActivity ChildSequence
    {
      get { return childSequence; }
      set
      {
        if (Object.Equals(childSequence, value))
          return;
        childSequence = value;
        RaisePropertyChanged("ChildSequence");


        // A handler is attached to each new sequence. Handlers on a replaced sequence are never
        // detached, so that old object keeps raising ChildSequence here if it changes later.
        if ((childSequence != null) && !VersionableBase.DisableChangeTracking)
          childSequence.PropertyChanged += (s, e) =>
            {
              OnPropertyChanged("ChildSequence");
            };
      }
    }

    #endregion

    #region ThenConstructReference
    IdentifierTriple _ItemReference;
    public IdentifierTriple ItemReference
    {
      get { return _ItemReference; }
      set
      {
        if (_ItemReference == value)
          return;
        _ItemReference = value;
        RaisePropertyChanged("ItemReference");
      }
    }
    #endregion

    #region DisplayLabel

    /// <summary>
    /// For use as ListBoxItem.Content. The synopsis of the first source code
    /// expression, the condition text, or "Branch".
    /// </summary>
    public string Header
    {
      get
      {
        // With a null condition the header is empty, and the "Branch" fallback is not used.
        if (this.Condition == null)
          return string.Empty;

        // Use the first source code expression
        SourceCode ProgramCode = this.Condition.SourceCodeExpressions.FirstOrDefault();
        // A non-blank synopsis of the first source code expression takes priority over the
        // condition's text.
        if(ProgramCode != null)
        {
          string FirstCommand = ProgramCode.GetSynopsis();
          if(!string.IsNullOrWhiteSpace(FirstCommand))
            return FirstCommand;
        }

        string ValueName = this.Condition.ToString();
        // Falls back to "Branch" so a list item never shows an empty label when a condition
        // exists.
        if (string.IsNullOrWhiteSpace(ValueName))
          return "Branch";

        return ValueName;
      }
    }

    public string DisplayLabel
    {
      get { return Header; }
    }
    #endregion


    #endregion

    #region Constructors
    public CustomIfElseBranchActivity()
    {
      // These handlers are attached only to the objects created at construction. A Condition
      // assigned later gets no Header handler from here.
      if (!VersionableBase.DisableChangeTracking)
      {
        this.Condition.PropertyChanged += (s, e) =>
          {
            OnPropertyChanged("Header");
          };

        ChildSequence.PropertyChanged += (s, e) =>
          {
            OnPropertyChanged("ChildSequence");
          };
      }
    }
    #endregion

    #region Methods

    #endregion

    #region | ------------ Change Management ------------------------------- |

    /// <summary>
    /// Specify the properties that should be tracked for changes.
    /// </summary>
    protected override void WatchProperties()
    {
      if (VersionableBase.DisableChangeTracking)
        return;

      WatchProperty(this.Condition, "Condition");

      base.WatchProperties();
    } // WatchProperties()
    #endregion
  }
} // namespace Ixvoria.Renbetra.Model.Ddi
