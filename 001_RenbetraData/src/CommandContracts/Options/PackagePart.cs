using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The formats a deposit package's Options page offers for its data and metadata parts -
/// answered by <see cref="IPackageFormatSource"/> from what the item's shape actually has,
/// and always with <c>False</c> for any name it does not recognise.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PackagePart {
  /// <summary>Exact or close-to-it Parquet data - published as many times as the item has formats.</summary>
  ParquetData,
  /// <summary>Any CSV dialect.</summary>
  CsvData,
  /// <summary>The CSVW metadata document that describes a CSV.</summary>
  Csvw,
  /// <summary>SPSS .sav.</summary>
  SpssData,
  /// <summary>Stata .dta (any version).</summary>
  StataData,
  /// <summary>SAS .sas7bdat.</summary>
  SasData,
  /// <summary>Excel .xlsx.</summary>
  ExcelData,
  /// <summary>A data dictionary as PDF.</summary>
  PdfDictionary,
  /// <summary>A data dictionary as HTML.</summary>
  HtmlDictionary,
  /// <summary>A data dictionary as Excel.</summary>
  ExcelDictionary,
  /// <summary>A data dictionary as CSV.</summary>
  CsvDictionary,

  /// <summary>DDI Codebook.</summary>
  DdiCodebook,

  /// <summary>DDI Lifecycle.</summary>
  DdiLifecycle,

  /// <summary>schema.org JSON-LD.</summary>
  SchemaOrg,

  /// <summary>DataCite XML.</summary>
  DataCite,
  /// <summary>DCAT-AP JSON-LD.</summary>
  DcatAp,
  /// <summary>PREMIS XML.</summary>
  Premis,
  /// <summary>PREMIS RDF.</summary>
  PremisRdf,
  /// <summary>The Frictionless datapackage descriptor.</summary>
  Frictionless,
  /// <summary>An auto-generated README, when the profile's resolved metadata lacks one.</summary>
  Readme,
  /// <summary>The METS profile's XML instance - its own structure map and file groups.</summary>
  Mets,
  /// <summary>The RO-Crate profile's own metadata document.</summary>
  RoCrate
}
