namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The layout the PDF data dictionary exporter emits. <see cref="Monograph"/>
/// behaves as before this setting existed.
/// </summary>
public enum DocumentStyle {
  /// <summary>The classic continuous-paragraph-flow monograph, the default.</summary>
  Monograph,
  /// <summary>A labelled-box-per-item layout suited to item-by-item reference.</summary>
  Registry
}
