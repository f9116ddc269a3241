using System;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

using System.ComponentModel.DataAnnotations;


namespace Ixvoria.Renbetra.Model.Ddi {
/// <summary>
/// Name of an Individual, in a DDI compatible structure.
/// </summary>
    /// <remarks>Parts: Prefix, First, Middle, Last, and Suffix.
    /// </remarks>
public class IndividualName : NotificationObject
    {

  private DateSpecification effectivePeriod;
  private string prefix;
  private string first;
  private string middle;
  private string last;
  private string suffix;
  private CodeValue typeOfName;
  private bool? isPreferred;
  private bool? isFormal;
  private Ixvoria.Renbetra.Model.Utility.MultilingualString fullName = new Ixvoria.Renbetra.Model.Utility.MultilingualString();
  private Ixvoria.Renbetra.Model.Utility.MultilingualString abbreviation = new Ixvoria.Renbetra.Model.Utility.MultilingualString();

/// <summary>
/// A prefix in a name. For example: Ms. 
/// </summary>
    
  [CodeMapping("Prefix", "7.1.4.1.50.0.1")]
  public string Prefix {
    get {
      return prefix;
    }
    set {
      // Equal values return early so no change notification fires; comparison is ordinal, so a
      // change only in letter case still counts as a change.
      if (String.Equals(prefix, value, StringComparison.Ordinal)) {
        return;
      } else {
        prefix = value;
        this.RaisePropertyChanged("Prefix");
      }
    }
  }

/// <summary>
/// The first name of an opject or person.
/// </summary>
    
  [CodeMapping("First", "7.1.4.1.50.0.2")]
  public string First {
    get {
      return first;
    }
    set {
      if (String.Equals(first, value, StringComparison.Ordinal)) {
        return;
      } else {
        first = value;
        this.RaisePropertyChanged("First");
      }
    }
  }

/// <summary>
/// The middle name of an object or person.
/// </summary>
    
  [CodeMapping("Middle", "7.1.4.1.50.0.3")]
  public string Middle {
    get {
      return middle;
    }
    set {
      if (String.Equals(middle, value, StringComparison.Ordinal)) {
        return;
      } else {
        middle = value;
        this.RaisePropertyChanged("Middle");
      }
    }
  }

/// <summary>
/// The last name of an object or person.
/// </summary>
    
  [CodeMapping("Last", "7.1.4.1.50.0.4")]
  public string Last {
    get {
      return last;
    }
    set {
      if (String.Equals(last, value, StringComparison.Ordinal)) {
        return;
      } else {
        last = value;
        // DisplayLabel is computed from Last, so listeners bound to it are told first; Last is the
        // only name part that refreshes the label.
        this.RaisePropertyChanged("DisplayLabel");
        this.RaisePropertyChanged("Last");
      }
    }
  }

/// <summary>
/// The suffix of a name. For example: Ph.D 
/// </summary>
    
  [CodeMapping("Suffix", "7.1.4.1.50.0.5")]
  public string Suffix {
    get {
      return suffix;
    }
    set {
      if (String.Equals(suffix, value, StringComparison.Ordinal)) {
        return;
      } else {
        suffix = value;
        this.RaisePropertyChanged("Suffix");
      }
    }
  }

/// <summary>
/// The full name of an object or person.
/// </summary>
    
  [IndentWhenLong()]
  [CodeMapping("FullName.String::Content", "7.1.4.1.50.0.6.1.1.1.1")]
  public Ixvoria.Renbetra.Model.Utility.MultilingualString FullName {
    get {
      return fullName;
    }
    set {
      // object.Equals treats two nulls as equal and otherwise uses the type's own Equals, so an
      // equal but distinct instance is not stored and raises nothing.
      if (object.Equals(fullName, value)) {
        return;
      } else {
        fullName = value;
        this.RaisePropertyChanged("FullName");
      }
    }
  }

/// <summary>
/// The period of time the use of a name or other text is valid.
/// </summary>
    
  [CodeMapping("EffectivePeriod", "7.1.4.1.50.0.7")]
  public DateSpecification EffectivePeriod {
    get {
      return this.effectivePeriod;
    }
    set {
      if (object.Equals(this.effectivePeriod, value)) {
        return;
      } else {
        this.effectivePeriod = value;
        this.RaisePropertyChanged("EffectivePeriod");
        // The new period is watched only after the field is set, since the getter reads the field;
        // the previous period is not unwatched here.
        this.WatchProperty(EffectivePeriod, "EffectivePeriod");
      }
    }
  }

/// <summary>
/// An abbreviated form of the full name of an object or person.
/// </summary>
    
  [IndentWhenLong()]
  [CodeMapping("Abbreviation.String::Content", "7.1.4.1.50.0.8.1.1.1.1")]
  public Ixvoria.Renbetra.Model.Utility.MultilingualString Abbreviation {
    get {
      return abbreviation;
    }
    set {
      if (object.Equals(abbreviation, value)) {
        return;
      } else {
        abbreviation = value;
        this.RaisePropertyChanged("Abbreviation");
      }
    }
  }

/// <summary>
/// The type of name present., for example, legal name, alternate name, native name, etc.
/// </summary>
    
  [CodeMapping("TypeOfName", "7.1.4.1.50.0.9")]
  public CodeValue TypeOfName {
    get {
      return typeOfName;
    }
    set {
      if (object.Equals(typeOfName, value)) {
        return;
      } else {
        typeOfName = value;
        this.RaisePropertyChanged("TypeOfName");
      }
    }
  }

/// <summary>
/// Indicates that the name is the preferred form of the name.
/// </summary>
    
  [CodeMapping("IsPreferred", "7.1.4.1.50.0.10")]
  public bool? IsPreferred {
    get {
      return isPreferred;
    }
    set {
      // Nullable.Equals treats null as a third state, so going from false to null is a change and
      // raises a notification.
      if (Nullable.Equals(isPreferred, value)) {
        return;
      } else {
        isPreferred = value;
        this.RaisePropertyChanged("IsPreferred");
      }
    }
  }

/// <summary>
/// Indicates that the use of the name is in a formal context.
/// </summary>
    
  [CodeMapping("IsFormal", "7.1.4.1.50.0.11")]
  public bool? IsFormal {
    get {
      return isFormal;
    }
    set {
      if (Nullable.Equals(isFormal, value)) {
        return;
      } else {
        isFormal = value;
        this.RaisePropertyChanged("IsFormal");
      }
    }
  }


    
        /// <summary>
        /// Read-only label taken from Last alone; it is null whenever Last is null, even if other
        /// parts are set.
        /// </summary>
        public string DisplayLabel {
            get {
                return Last;
            }
        }

        protected override void WatchProperties() {

            // When change tracking is globally disabled, nothing is watched, including what the
            // base class would watch.
            if (!VersionableBase.DisableChangeTracking) {
                // EffectivePeriod may be null here; the setter re-watches it whenever it is
                // replaced later.
                WatchProperty(EffectivePeriod, "EffectivePeriod");
                WatchProperty(Abbreviation, "Abbreviation");
                WatchProperty(FullName, "FullName");
                base.WatchProperties();
            }
        }

        public IndividualName() {
        }

    }
}
