namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// How a Pre-Publish Review row should be grouped within its dataset: the row
/// group a check renders under, not a finding's own group.
/// </summary>
public enum CurationCheckGroup {
  /// <summary>Variable labels.</summary>
  VariableLabels,
  /// <summary>Value labels.</summary>
  ValueLabels,
  /// <summary>Text quality.</summary>
  TextQuality,
  /// <summary>Structure.</summary>
  Structure,
  /// <summary>Data.</summary>
  Data
}
