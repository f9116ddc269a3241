using System.ComponentModel.DataAnnotations;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The profile variant a DCAT export targets.</summary>
public enum DcatProfile {
  /// <summary>W3C Data Catalog Vocabulary version 3.</summary>
  [Display(Name = "DCAT 3")]
  Dcat3,
  /// <summary>DCAT Application Profile for European metadata, version 3.0.1.</summary>
  [Display(Name = "DCAT-AP 3.0.1")]
  DcatAp,
  /// <summary>DCAT-US Schema version 3.0.</summary>
  [Display(Name = "DCAT-US 3.0")]
  DcatUs,
  /// <summary>HealthDCAT-AP Release 8.</summary>
  [Display(Name = "HealthDCAT-AP Release 8")]
  HealthDcatAp
}
