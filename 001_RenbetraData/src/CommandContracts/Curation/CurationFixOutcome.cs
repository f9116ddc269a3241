namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A fix's verdict, for the Corrections panel's per-row marker. A fix
/// declares the outcome; the panel renders the glyph and the tooltip. The
/// fix validates everything - the project defaults, the target still
/// existing, the value still holding what the check observed - and declares
/// rather than throws.
/// </summary>
public enum CurationFixOutcome
{
  /// <summary>The write succeeded.</summary>
  Applied,
  /// <summary>The target's value changed since the check observed it. Re-check and review.</summary>
  StaleValue,
  /// <summary>The addressed entity is no longer in the current graph. Re-check and review.</summary>
  TargetNotFound,
  /// <summary>The shared input validators refused the replacement value itself.</summary>
  InvalidInput
}
