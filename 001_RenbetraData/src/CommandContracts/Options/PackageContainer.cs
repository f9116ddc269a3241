using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// How a deposit package's output is laid out on disk: as plain folders, or as BagIt bags
/// per its RFC 8493 specification.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PackageContainer {
  /// <summary>Plain folders.</summary>
  Folder,
  /// <summary>RFC 8493-conformant BagIt bags.</summary>
  BagIt
}
