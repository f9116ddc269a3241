using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Renbetra.Data.CommandContracts.Curation
{
    /// <summary>
    /// A closed set of repairs the target system can NAME
    /// (<see cref="ActionLabel"/>) and APPLY, with the finding's evidence as
    /// input, so it cannot do more than it says.
    /// <para>
    /// Serialised as JSON for the apply command, with the closed set
    /// discriminated by a <c>$fix</c> type name. The simple <c>$fix</c> names
    /// are the command's wire format and must match how the host reads them.
    /// </para>
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "$fix")]
    [JsonDerivedType(typeof(SetVariableLabelFix), "set-variable-label")]
    [JsonDerivedType(typeof(AddValueLabelFix), "add-value-label")]
    [JsonDerivedType(typeof(ReplaceFieldTextFix), "replace-field-text")]
    [JsonDerivedType(typeof(ReplaceWordFix), "replace-word")]
    [JsonDerivedType(typeof(AddToDictionaryFix), "add-to-dictionary")]
    [JsonDerivedType(typeof(MarkIdentifierVariableFix), "mark-identifier-variable")]
    [JsonDerivedType(typeof(MarkValueAsMissingFix), "mark-value-as-missing")]
    public abstract record CurationFix
    {
        /// <summary>
        /// The button text, naming exactly what the fix will do. A curator reads this before
        /// applying, so it must describe this one command and nothing more.
        /// </summary>
        public required string ActionLabel { get; init; }

        /// <summary>Renders as the lead, default Apply-all action.</summary>
        public bool IsPrimary { get; init; }

        /// <summary>
        /// Needs a value supplied (<see cref="InputPrompt"/>) before it can
        /// run.
        /// </summary>
        public bool RequiresInput { get; init; }

        /// <summary>
        /// The question put to the curator when RequiresInput is set. It is nullable because fixes
        /// that take no input have no prompt.
        /// </summary>
        public string? InputPrompt { get; init; }

        /// <summary>Detail-pane heading above the evidence list.</summary>
        public string? Title { get; init; }
    }

    /// <summary>Set a variable's label to a text.</summary>
    public sealed record SetVariableLabelFix : CurationFix
    {
        /// <summary>Column's stable id.</summary>
        public required Guid ColumnId { get; init; }
        /// <summary>
        /// The language the label is written in. Together with ColumnId it picks out which label
        /// the fix sets.
        /// </summary>
        public required string Language { get; init; }
        /// <summary>
        /// Null when <see cref="CurationFix.RequiresInput"/> and not yet ready:
        /// the curator fills it in before apply.
        /// </summary>
        public string? ProposedLabel { get; init; }
    }
}
