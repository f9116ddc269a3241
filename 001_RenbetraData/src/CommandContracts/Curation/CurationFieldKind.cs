namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// Names which attribute on a context's entity a fix targets. Collapses
/// the per-field-kind variants into one <see cref="ICurationCheckFix"/> per
/// check - "correct the spelling" is one fix for a dataset label, a variable
/// name, a variable label, or a value label, parameterized by
/// which of these to write.
/// </summary>
public enum CurationFieldKind
{
  /// <summary>The checked dataset's label.</summary>
  DatasetLabel,
  /// <summary>The checked dataset's description.</summary>
  DatasetDescription,
  /// <summary>The checked variable's label.</summary>
  VariableLabel,
  /// <summary>The value-label set's name.</summary>
  ValueLabelSetName,
  /// <summary>One value label's text.</summary>
  ValueLabelText
}
