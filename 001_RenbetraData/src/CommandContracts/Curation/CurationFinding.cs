using System.Collections.Generic;

namespace Renbetra.Data.CommandContracts.Curation
{
    /// <summary>
    /// The unit of work in the curation queue: one suspect location, the
    /// evidence behind it, where to go to see more, and what to do about it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// One shape serves every check because each check supplies its own
    /// <see cref="Body"/> and <see cref="Context"/>; <see cref="CheckId"/>
    /// says which check produced the finding.
    /// </para>
    /// <para>
    /// A fix is a <see cref="CurationFix"/> the target system can NAME and
    /// apply in one command, so it cannot silently do more. Checks that have
    /// no confident fix yet set <see cref="Fixes"/> to empty and carry
    /// guidance in <see cref="FixNote"/> rather than guessing.
    /// </para>
    /// </remarks>
    public sealed record CurationFinding
    {
        /// <summary>
        /// Stable across runs for the same finding. Acknowledgements and
        /// dismissals key on this, so it must NOT embed volatile values
        /// (entity ids, column order). Typical form:
        /// <c>{checkId}:{location}:{discriminator}</c>.
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// Identifies the check that produced this finding. Body, Context and Fixes are all shaped
        /// by that check, so it is part of the typical Id form and must stay the same across runs
        /// for the same check.
        /// </summary>
        public required int CheckId { get; init; }

        /// <summary>
        /// Where the problem lives: the column name, <c>Title (column)</c> for a
        /// value or category, or the level name. The queue groups on this.
        /// </summary>
        public required string Location { get; init; }

        /// <summary>
        /// One line for the queue list, the finding's own message.
        /// </summary>
        public required string Summary { get; init; }

        /// <summary>
        /// The full explanation shown in the detail pane. May extend to several
        /// paragraphs and carry the complete evidence (a capped list of examples,
        /// a "and N more" count).
        /// </summary>
        public required string Body { get; init; }

        /// <summary>
        /// The specific piece of the problem <b>within</b> <see cref="Body"/>,
        /// shown bold and coloured so a curator can see which part of what the
        /// rule says was tripped rather than scan for it. Optional: a body that
        /// IS the single reported value (a value that is not a number) has
        /// nothing more specific to call out. Empty renders nothing.
        /// </summary>
        public string BodyHighlight { get; init; } = "";

        /// <summary>
        /// Why <see cref="Fixes"/> is empty when it is: the guidance for a
        /// check with no confident repair yet. Empty when the check
        /// IS fixable, and the presenter then shows the buttons instead.
        /// </summary>
        public string FixNote { get; init; } = "";

        /// <summary>
        /// Reference panel sections shown alongside the evidence. Rendered between
        /// the body and the fix affordance regardless of check, so every category in
        /// the UI renders context the same way.
        /// </summary>
        public IReadOnlyList<CurationContextSection> Context { get; init; } = [];

        /// <summary>
        /// Ordered targets the curator may preview before mutating anything. The
        /// first is the default.
        /// </summary>
        public IReadOnlyList<CurationNavigationTarget> NavigationTargets { get; init; } = [];

        /// <summary>
        /// The auto-fix actions on offer, ordered as they should appear,
        /// <see cref="CurationFix.IsPrimary"/> marking the one that leads and is
        /// the Apply-all default. Empty (with <see cref="FixNote"/> explaining)
        /// for a check with no confident repair.
        /// Checks with a repair carry a <see cref="CurationFix"/>, and a
        /// check with several repairs offers several buttons.
        /// <see cref="SetVariableLabelFix"/> sets a variable's label.
        /// </summary>
        public IReadOnlyList<CurationFix> Fixes { get; init; } = [];
    }

    /// <summary>
    /// One titled section of reference context displayed in the finding
    /// detail pane (values, categories, levels).
    /// </summary>
    public sealed record CurationContextSection(
        string Title,
        IReadOnlyList<CurationContextEntry> Entries,
        int OmittedCount = 0);

    /// <summary>
    /// One row of a context section. Term is the value, category or level name, and Text is its
    /// description. IsSubject marks the row the finding is about, so a presenter can pick it out
    /// from its neighbours in the same section.
    /// </summary>
    public sealed record CurationContextEntry(string Term, string Text, bool IsSubject = false);
}
