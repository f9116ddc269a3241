using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Why a deposit package is being exported, offered for information rather than as a
/// constraint on any setting.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PackagePurpose {
  /// <summary>Bulk archive deposit, for example to an institutional repository.</summary>
  ArchiveDeposit,
  /// <summary>Publication through a platform, assessed for publication/programming problems
  /// and fixable minor data problems such as missing-data policies.</summary>
  Publication,
  /// <summary>A sharing copy for researchers, who have the tools to read whichever concrete
  /// file extension the package includes.</summary>
  Sharing,
  /// <summary>Another purpose not covered by the others.</summary>
  Custom
}
