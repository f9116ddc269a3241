using System;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The four registration categories an <see cref="IExportFormat"/> declares itself
/// against. Each picks its own output directory and its own per-tab Advanced options
/// page.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportFormatKind {
  /// <summary>A downloadable data file (SAS, SPSS, Stata, CSV, Excel, Parquet, Arrow, ...).</summary>
  Data,
  /// <summary>A human-readable data dictionary (PDF, HTML, Excel, CSV, Markdown).</summary>
  DataDictionary,
  /// <summary>A standards-based metadata serialization (DDI, CSVW, JSON-LD, ...).</summary>
  Metadata,
  /// <summary>A deposit bundle combining other formats.</summary>
  Package
}

/// <summary>
/// The per-dataset or per-project Advanced opt-in bits an export format declares
/// and an ExportItem carries.
/// </summary>
[Flags]
public enum ExportInputs {
  /// <summary>An opt-out format, taking <see cref="Description"/> and <see cref="Structure"/> by default.</summary>
  None = 0,
  /// <summary>The format uses the item's classification and geographic metadata.</summary>
  Description = 1,
  /// <summary>The format uses the item's labelled schema.</summary>
  Structure = 2,
  /// <summary>The format writes the item's data values, in addition to its descriptive metadata.</summary>
  Data = 4,
  /// <summary>The format participates in the design-project profiles framework. Meaningless on
  /// a dataset-level item.</summary>
  Profiles = 8,
  /// <summary>The format has a Document settings section on its Options page - the paper size,
  /// layout style, remove table notes and spacing defaults.</summary>
  DocumentSettings = 16
}

/// <summary>The severity of one line of an <see cref="IExportIssueSource"/> report.</summary>
public enum ExportIssueLevel {
  /// <summary>A standard, or a convention every search around the library presupposes, requires this.</summary>
  Required,
  /// <summary>The export is better for it; nothing refuses without it.</summary>
  Recommended,
  /// <summary>A structural fact about the export, not a criticism of the source.</summary>
  Note
}

/// <summary>Which layers of an item an export format takes.</summary>
[Flags]
public enum ExportLevels {
  /// <summary>The export takes nothing of an item.</summary>
  None = 0,
  /// <summary>The item's data files.</summary>
  DataFile = 1,
  /// <summary>The item's dataset metadata.</summary>
  Dataset = 2,
  /// <summary>The item's record metadata.</summary>
  Record = 4,
  /// <summary>The file, the dataset, and the record metadata.</summary>
  All = DataFile | Dataset | Record
}

/// <summary>
/// How an export format offers a versioned series. Declared on the format, because
/// whether a format could serve each version as its own output is a property of the
/// format rather than of the series - a flat CDIF document has no way to hold more
/// than one version's items, so offering it that mode would fail once the user
/// produced it rather than before.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ExportSeriesMode {
  /// <summary>The format can serve every version of the series as its own output, as well as the series as a whole.</summary>
  AsAWhole,
  /// <summary>The format can serve each version as its own output, but not the series as a whole.</summary>
  Nested,
  /// <summary>The format serves neither, and the picker offers the series as a whole anyway, narrowed to the
  /// latest version along the version chain.</summary>
  NotOffered
}

/// <summary>The JSON-LD flavour an export writes.</summary>
public enum JsonLdFlavor {
  /// <summary>A schema.org Dataset document.</summary>
  [Display(Name = "Schema.org Dataset")]
  SchemaOrg,
  /// <summary>A Croissant dataset document.</summary>
  [Display(Name = "Croissant")]
  Croissant,
  /// <summary>A CDIF discovery fragment - the one flavour whose outermost object is not a Dataset.</summary>
  [Display(Name = "CDIF Discovery")]
  Cdif
}
