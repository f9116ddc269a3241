using System.ComponentModel.DataAnnotations;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The DDI specification version a DDI export targets.</summary>
public enum DdiVersion {
  /// <summary>DDI Lifecycle, version 3.3.</summary>
  [Display(Name = "DDI Lifecycle 3.3")]
  Ddi33,
  /// <summary>DDI Codebook, version 2.5.</summary>
  [Display(Name = "DDI Codebook 2.5")]
  Ddi25,
  /// <summary>DDI Codebook, version 2.6.</summary>
  [Display(Name = "DDI Codebook 2.6")]
  Ddi26
}
