namespace Renbetra.Reporting.Typst.Structure;

/// <summary>
/// Display kind for a node in the survey tree.
/// </summary>
public enum SurveyItemKind
{
    /// <summary>
    /// Structural sequence.
    /// </summary>
    Section,

    /// <summary>
    /// Roster or table of ask/response rows.
    /// </summary>
    Roster,

    /// <summary>
    /// Leaf question (one cell of a roster or a standalone question item).
    /// </summary>
    Question,

    /// <summary>
    /// Calculated or hidden item.
    /// </summary>
    Computation,

    /// <summary>
    /// Edit check.
    /// </summary>
    EditCheck,

    /// <summary>
    /// Pass-through text inside a structure.
    /// </summary>
    Statement,

    /// <summary>
    /// Note text.
    /// </summary>
    Note
}
