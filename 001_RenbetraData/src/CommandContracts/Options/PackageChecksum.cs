using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The digest a deposit package's check file names and verifies its files with. Named for
/// the algorithm family BagIt means by its own word - the manifest file is
/// <c>manifest-sha512.txt</c> - which is also how it is shown.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PackageChecksum {
  /// <summary>SHA-256.</summary>
  Sha256,
  /// <summary>SHA-512.</summary>
  Sha512
}
