using System.Xml.Serialization;
using Ixvoria.Renbetra.Model.Utility;


namespace Ixvoria.Renbetra.Model.Ddi {
  /// <summary>
  /// Links an output of one parameter to an input of another, by reference, with each side's
  /// parameter type copied at creation.
  /// </summary>
  public class Binding {

    public Binding() {
    }
    
    /// <summary>
    /// Both ends reference version 1 of their parameters.
    /// </summary>
    public Binding(Parameter source, Parameter target) : this(source, 1L, target, 1L) { }

    public Binding (Parameter source, long sourceVersion, Parameter target, long targetVersion) {
      // The types are snapshots; changing a parameter's ParameterType later does not update this
      // binding. A null source or target throws here.
      this.SourceParameter = source.GetReferenceableId(sourceVersion);
      this.SourceType = source.ParameterType;
      this.TargetParameter = target.GetReferenceableId(targetVersion);
      this.TargetType = target.ParameterType;
    }

    /// <summary>
    /// A reference to the parameter that is the source input for the target.
    /// </summary>
    [CodeMapping("SourceParameter", "7.1.3.1.116.1.1")]
    public IdentifierTriple SourceParameter {
      get;
      set;
    }

    /// <summary>
    /// The type of parameter that the current source is connected from. In, Out, or InOut
    /// </summary>
    [CodeMapping("SourceType", "7.1.3.1.116.1.2")]
    public InstrumentParameterType SourceType {
      get;
      set;
    }

    /// <summary>
    /// A reference to the parameter that is target parameter receiving the source input.
    /// </summary>
    [CodeMapping("TargetParameter", "7.1.3.1.116.1.3")]
    public IdentifierTriple TargetParameter {
      get;
      set;
    }

    /// <summary>
    /// The type of parameter that the current target is connected to. In, Out, or InOut
    /// </summary>
    [CodeMapping("TargetType", "7.1.3.1.116.1.4")]
    public InstrumentParameterType TargetType {
      get;
      set;
    }
  }
}
