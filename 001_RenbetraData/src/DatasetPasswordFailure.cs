namespace Renbetra.Data;

/// <summary>
/// Why, relative to the password the caller supplied, a file could not be read.
/// Lets a front end word the reason without peering into driver state, and report
/// first contact with a protected file distinctly from a wrong guess.
/// </summary>
public enum DatasetPasswordFailure
{
  /// <summary>
  /// No password was supplied, or the one supplied was not among those offered.
  /// The normal reason to prompt.
  /// </summary>
  Required,

  /// <summary>
  /// A password was supplied and rejected - the file is protected, and it is not
  /// the one offered. The reason to re-prompt rather than explain.
  /// </summary>
  Rejected
}
