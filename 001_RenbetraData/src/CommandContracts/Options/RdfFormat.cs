using System.ComponentModel.DataAnnotations;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The RDF serialization an RDF export format writes.</summary>
public enum RdfFormat {
  /// <summary>JSON-LD.</summary>
  [Display(Name = "JSON-LD")]
  JsonLd,
  /// <summary>Turtle.</summary>
  [Display(Name = "Turtle")]
  Turtle
}
