using System;
using System.Xml.Serialization;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;
using System.ComponentModel.DataAnnotations;


namespace Ixvoria.Renbetra.Model.Ddi {
  /// <summary>
  /// A parameter of a program or data stream.
  /// </summary>
  public class Parameter : IdentifiableBase {

  private bool isArray;
  private string alias;
  private ResponseDomain valueRepresentation;
  private string defaultValue;
  private InstrumentParameterType parameterType;

  /// <summary>
  /// Whether the parameter accepts or returns a single value, or a vector of values.
  /// </summary>
    
  [CodeMapping("IsArray", "7.1.3.1.117.0.1")]
  public bool IsArray {
    get {
      return this.isArray;
    }
    set {
      // Equal values return early so no notification fires for a no-op assignment.
      if (this.isArray == value) {
        return;
      } else {
        this.isArray = value;
        this.RaisePropertyChanged("IsArray");
      }
    }
  }


  /// <summary>
  /// The name of the parameter.
  /// </summary>
    
  [CodeMapping("Name", "7.1.3.1.117.0.2")]
  public MultilingualString Name {
    get { return NameField; }
  }

    /// <summary>
    /// An alternative to the name for the parameter.
    /// </summary>
      
    [CodeMapping("Alias", "7.1.3.1.117.0.3")]
    public string Alias {
        get {
            return this.alias;
        }
        set {
            // Ordinal comparison: a change in letter case alone is a change and raises a
            // notification.
            if (String.Equals(alias, value, StringComparison.Ordinal)) {
                return;
            } else {
                alias = value;
                this.RaisePropertyChanged("Alias");
            }
        }
    }

    /// <summary>
    /// A description of the parameter.
    /// </summary>
      
  [CodeMapping("Description", "7.1.3.1.117.0.4")]
  public MultilingualString Description {
    get { return DescriptionField; }
  }

  /// <summary>
  /// The type, format, and any restrictions on the values of a parameter.
  /// </summary>
    
  [CodeMapping("ValueRepresentation", "7.1.3.1.117.0.5")]
  public ResponseDomain ValueRepresentation {
    get {
      return this.valueRepresentation;
    }
    set {
      // Equal or both-null values are ignored; a new value is stored, announced, then watched.
      if (object.Equals(this.valueRepresentation, value)) {
        return;
      } else {
        this.valueRepresentation = value;
        this.RaisePropertyChanged("ValueRepresentation");
        this.WatchProperty(ValueRepresentation, "ValueRepresentation");
      }
    }
  }

  /// <summary>
  /// A fixed value for a parameter. 
  /// </summary>
    
  [CodeMapping("DefaultValue", "7.1.3.1.117.0.6")]
  public string DefaultValue {
    get {
      return this.defaultValue;
    }
    set {
      if (String.Equals(this.defaultValue, value, StringComparison.Ordinal)) {
        return;
      } else {
        this.defaultValue = value;
        this.RaisePropertyChanged("DefaultValue");
      }
    }
  }


        /// <summary>
        /// The type, In, Out, InOut which determines the valid bindings.
        /// </summary>
  public InstrumentParameterType ParameterType {
    get {
      return this.parameterType;
    }
    set {
      if (this.parameterType == value) {
        return;
      } else {
        this.parameterType = value;
        this.RaisePropertyChanged("ParameterType");
      }
    }
  }


  private MultilingualString NameField = new MultilingualString();

  private MultilingualString DescriptionField = new MultilingualString();

        public Parameter() {
            // New parameters default to In; setting this raises a ParameterType notification
            // during construction.
            ParameterType = InstrumentParameterType.In;
        }

        /// <summary>
        /// Creates an exact clone of the Parameter.
        /// </summary>
        public Parameter Clone()
        {
            // Alias and DefaultValue are set by the initializer; the multilingual name and
            // description are copied into the clone's own instances.
            var parameter = new Parameter
            {
                Alias = this.Alias,
                DefaultValue = this.DefaultValue,
            };
            parameter.Description.Copy(this.Description);
            parameter.IsArray = this.IsArray;
            parameter.Name.Copy(this.Name);
            parameter.ParameterType = this.ParameterType;
            // ValueRepresentation is assigned by reference, so the clone and the source share one
            // ResponseDomain.
            parameter.ValueRepresentation = this.ValueRepresentation;
            // Only AgencyId is carried over; the clone keeps the Identifier given by its own
            // construction, so VersionOf may report it as unrelated.
            parameter.AgencyId = this.AgencyId;

            return parameter;
        }

        /// <summary>
        /// Return whether the other object is a version of this
        /// Constructs are versioned outside of classes
        /// </summary>
        public bool VersionOf(IdentifierTriple other)
        {
            // Identifiers must match exactly, while AgencyId is compared ignoring case; a null
            // other throws.
            return this.Identifier.Equals(other.Identifier) &&
                String.Compare(this.AgencyId, other.AgencyId, true) == 0;
        }
        /// <summary>
        /// Return whether the other object is a version of this.
        /// Constructs are versioned outside of the classes. They
        /// are wrapped in an object for referencing.
        /// </summary>
        public bool VersionOf(Parameter other)
        {
            return this.Identifier.Equals(other.Identifier) &&
                String.Compare(this.AgencyId, other.AgencyId, true) == 0;
        }

        /// <summary>
        /// Return an IdentifierTriple for the specified version of the current object
        /// </summary>
        public IdentifierTriple GetReferenceableId(long version)
        {
            return new IdentifierTriple(this.Identifier, version, this.AgencyId);
        }

        /// <summary>
        /// Return an IdentifierTriple for the current version of the current object
        /// </summary>
        public IdentifierTriple GetReferenceableId()
        {
            // Always version 1, whatever version this object actually has.
            return new IdentifierTriple(this.Identifier, 1, this.AgencyId);
        }

        public override string ToString()
        {
            // Alias wins unless it is null, empty or only whitespace; then the best available name
            // text is used.
            if (!string.IsNullOrWhiteSpace(this.Alias))
                return this.Alias;
            else
                return this.Name.Best;
        }

        public override ChildItemCollection GetChildren()
        {
            var items = base.GetChildren();
            // A null ValueRepresentation is passed as null to Merge through the conditional
            // access.
            items.Merge(this.ValueRepresentation?.GetChildren());
            return items;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // Counts from the base and from the ValueRepresentation are summed; a missing
            // ValueRepresentation adds zero.
            return base.ReplaceChild(toReplace, child) +
                   (this.ValueRepresentation != null ? this.ValueRepresentation.ReplaceChild(toReplace, child) : 0);
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            return base.RemoveChild(child) +
                   (this.ValueRepresentation != null ? this.ValueRepresentation.RemoveChild(child) : 0);
        }

        protected override void WatchProperties() {
            if (!VersionableBase.DisableChangeTracking) {
                this.WatchProperty(Name, "Name");
                this.WatchProperty(Description, "Description");
                this.WatchProperty(ValueRepresentation, "ValueRepresentation");
                base.WatchProperties();
            }
        }

    }
}
