namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// What kind of edit surface a pulldown navigation target opens. Declared
/// on the fix, not guessed from the context's entity type: a value-label
/// set is addressed by its set's own type, which the tree node behind a
/// navigation request does not carry, so guessing from the context alone
/// would open the wrong page.
/// </summary>
public enum CurationNavigationKind
{
  /// <summary>A variable's editor, with its label tab.</summary>
  Variable,
  /// <summary>A value-label set's editor, with its values tab.</summary>
  ValueLabelSet,
  /// <summary>The dataset's metadata editor.</summary>
  DatasetMetadata
}
