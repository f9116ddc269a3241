using System.ComponentModel.DataAnnotations;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The serialization a PREMIS export targets.</summary>
public enum PremisSerialization {
  /// <summary>PREMIS version 3.0, XML.</summary>
  [Display(Name = "PREMIS 3.0, XML")]
  Xml,
  /// <summary>PREMIS version 3.0 in METS, XML.</summary>
  [Display(Name = "PREMIS 3.0 in METS, XML")]
  Mets,
  /// <summary>PREMIS version 3.0, the PREMIS OWL ontology, in Turtle.</summary>
  [Display(Name = "PREMIS 3 OWL, Turtle")]
  Turtle
}
