namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// The product edition the installed code entitles this instance to, as declared by the
/// build that produced it. An instance never changes its own edition at run time -
/// switching one is an install or update event, not a setting.
/// </summary>
public enum DatasetsEdition {
  /// <summary>
  /// A single investigator on their own machine.
  /// </summary>
  Personal,

  /// <summary>
  /// A single institution's production install.
  /// </summary>
  Professional,

  /// <summary>
  /// A multi-workstation deployment within one organization.
  /// </summary>
  Enterprise
}
