using System.ComponentModel.DataAnnotations;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The output format for a DataCite exporter: the DataCite Metadata Schema
/// 4.6 XML document, or the JSON object used in the REST API's
/// attributes.
/// </summary>
public enum DataCiteFormat {
  /// <summary>The DataCite Metadata Schema XML document.</summary>
  [Display(Name = "XML (Metadata Schema 4.6)")]
  Xml,
  /// <summary>The JSON object used in the DataCite REST API's attributes.</summary>
  [Display(Name = "JSON (REST API attributes)")]
  Json
}
