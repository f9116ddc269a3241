namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Identifies which texts should be rendered for an item's display name and label.
/// </summary>
public enum DisplayLabelType
{
    /// <summary>
    /// Render only the item name.
    /// </summary>
    NameOnly,

    /// <summary>
    /// Render only the label, falling back to name when no label exists.
    /// </summary>
    LabelOnly,

    /// <summary>
    /// Render both name and label when available.
    /// </summary>
    NameAndLabel
}
