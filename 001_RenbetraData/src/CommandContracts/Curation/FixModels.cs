using System;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// Adds a value label to a value label set.
/// </summary>
public sealed record AddValueLabelFix : CurationFix
{
    /// <summary>Gets the value label set to extend.</summary>
    public required Guid ValueLabelSetId { get; init; }

    /// <summary>Gets the new value's notation.</summary>
    public required string Notation { get; init; }

    /// <summary>Gets the new label's language.</summary>
    public required string Language { get; init; }
}

/// <summary>
/// Replaces a field's text — edit it in place, or supply text where a
/// finding asked for one.
/// </summary>
public sealed record ReplaceFieldTextFix : CurationFix
{
    /// <summary>Gets the field whose text the fix replaces.</summary>
    public required CurationFieldRef Field { get; init; }

    /// <summary>Gets the field's current text at queue time.</summary>
    public required string OldText { get; init; }

    /// <summary>Gets the replacement text.</summary>
    public required string NewText { get; init; }
}

/// <summary>
/// Replaces one word in a field's text.
/// </summary>
public sealed record ReplaceWordFix : CurationFix
{
    /// <summary>Gets the field whose text is edited.</summary>
    public required CurationFieldRef Field { get; init; }

    /// <summary>Gets the replaced word, as spelled at queue time.</summary>
    public required string OldText { get; init; }

    /// <summary>Gets the replacement word.</summary>
    public required string Word { get; init; }
}

/// <summary>
/// Adds a word to a dictionary so it is accepted from now on.
/// </summary>
public sealed record AddToDictionaryFix : CurationFix
{
    /// <summary>Gets the word, as it should be accepted from now on.</summary>
    public required string Word { get; init; }

    /// <summary>
    /// Gets a value indicating whether the word is accepted only for the
    /// file rather than the whole project.
    /// </summary>
    public bool FileScoped { get; init; }
}

/// <summary>
/// Marks a column as an identifier variable.
/// </summary>
public sealed record MarkIdentifierVariableFix : CurationFix
{
    /// <summary>Gets the column to mark.</summary>
    public required Guid ColumnId { get; init; }
}

/// <summary>
/// Marks a column value as missing.
/// </summary>
public sealed record MarkValueAsMissingFix : CurationFix
{
    /// <summary>Gets the column carrying the value.</summary>
    public required Guid ColumnId { get; init; }

    /// <summary>Gets the value label set carrying the value.</summary>
    public required Guid ValueLabelSetId { get; init; }

    /// <summary>Gets the value to mark.</summary>
    public required string Notation { get; init; }
}
