using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using ZentaNex.Blazor.Helpers;

namespace ZentaNex.Blazor.Components.Variables;

public partial class ValueLabelSetPickerDialog
{
    [Parameter]
    public Model Content { get; set; } = null!;

    [CascadingParameter]
    public IDialogInstance Dialog { get; set; } = null!;

    [Inject]
    private MetadataContext Context { get; set; } = null!;

    private string _query = string.Empty;
    private ValueLabelSetCandidate? _selected;
    private List<ValueLabelSetCandidate>? _candidates;
    private int _omittedCount;
    private bool _loadFailed;

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Any failure while awaiting the candidates only sets the flag, and the candidates
            // stay null. Groups then yields nothing.
            var list = await Content.Candidates;
            _candidates = list.Candidates;
            _omittedCount = list.OmittedCount;
        }
        catch (Exception)
        {
            _loadFailed = true;
        }
    }

    /// <summary>
    /// The style is only emitted when an accent is given.
    /// </summary>
    private string? AccentStyle => Content.AccentColor is { } color ? $"--metaform-vl-bar: {color};" : null;

    private double RecordTotal => Content.RecordCounts.Values.Sum();

    private int Coverage(ValueLabelSetCandidate candidate)
        => ValueLabelSets.Coverage(candidate.Labels, Content.DataNotations);

    private List<(string Title, bool IsLibrary, List<ValueLabelSetCandidate> Items)> Groups
    {
        get
        {
            // This is null until loading finishes, and it stays null after a failed load.
            if (_candidates is null)
                return [];

            // Within a group, the sets that label the most of the variable's values come first.
            var matching = _candidates
                .Where(candidate => candidate.Set.Id != Content.CurrentSetId)
                .Where(Matches)
                .OrderByDescending(Coverage)
                .ThenBy(candidate => ValueLabelSets.DisplayName(candidate.Set, Context),
                    StringComparer.CurrentCultureIgnoreCase);

            // The scope group is always present, even when empty. The variable's current set has
            // already been left out of both groups.
            List<(string Title, bool IsLibrary, List<ValueLabelSetCandidate> Items)> groups =
            [
                ($"In this {Content.ScopeName}", false, matching.Where(candidate => !candidate.IsLibrary).ToList()),
            ];

            // This checks every candidate, not just those the query matched. So the Library
            // heading stays, possibly empty, while a search hides all Library sets, and it only
            // disappears when there are none at all.
            if (_candidates.Any(candidate => candidate.IsLibrary))
                groups.Add(("Library", true, matching.Where(candidate => candidate.IsLibrary).ToList()));

            return groups;
        }
    }

    private bool Matches(ValueLabelSetCandidate candidate)
    {
        // An empty or whitespace-only query matches every set.
        if (string.IsNullOrWhiteSpace(_query))
            return true;

        var query = _query.Trim();

        // A set matches on its display name or on the text of any of its labels, ignoring case.
        return ValueLabelSets.DisplayName(candidate.Set, Context).Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || candidate.Labels.Values.Any(label => label.Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    private string Subtitle(ValueLabelSetCandidate candidate)
    {
        // Only exactly one counts as singular, so zero reads "0 labels".
        var labels = $"{candidate.Labels.Count} {(candidate.Labels.Count == 1 ? "label" : "labels")}";

        return candidate.Users > 0
            ? $"{labels}, used by {candidate.Users} {(candidate.Users == 1 ? "variable" : "variables")}"
            : labels;
    }

    private string UsageText(ValueLabelSetCandidate candidate) => candidate.Users switch
    {
        0 => $"Not used by any variable in this {Content.ScopeName} yet.",
        1 => $"Used by 1 variable in this {Content.ScopeName}.",
        var count => $"Used by {count} variables in this {Content.ScopeName}.",
    };

    private string BarWidth(long count)
    {
        double total = RecordTotal;
        // A zero total gives a zero width rather than dividing by zero, and the clamp keeps the
        // bar within 0 to 100 percent. For example, 30 records out of 120 gives 0.25, which
        // renders as "25%".
        double fraction = total > 0 ? Math.Clamp(count / total, 0, 1) : 0;

        // Invariant culture keeps the decimal point a dot whatever the user's culture, so the CSS
        // width stays valid. For example, one third renders as "33.33%".
        return (fraction * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
    }

    private async Task CloseAsync(bool copy)
    {
        // With nothing selected the dialog stays open and no result is returned.
        if (_selected is null)
            return;

        await Dialog.CloseAsync(DialogResult.Ok(new Result(_selected.Set, _selected.IsLibrary, copy)));
    }

    private async Task CancelAsync() => await Dialog.CancelAsync();

    /// <summary>
    /// One value label set this scope already has, or one in the Library, annotated for a person choosing.
    /// </summary>
    /// <param name="Set">The set. Never <see langword="null" />.</param>
    /// <param name="IsLibrary">Whether the set lives in the Library rather than this project.</param>
    /// <param name="Users">How many variables in the scope use the set.</param>
    /// <param name="Labels">Each notation in the set together with its text, in the set's own order.</param>
    public sealed record ValueLabelSetCandidate(
        EntityResponse Set,
        bool IsLibrary,
        int Users,
        IReadOnlyDictionary<string, string> Labels);

    /// <summary>
    /// The value label sets a scope offers, together with what there is to say about how useful each is.
    /// </summary>
    /// <param name="Candidates">The sets, capped to what is worth ranking.</param>
    /// <param name="OmittedCount">How many sets the cap left out. Zero when nothing was left out.</param>
    public sealed record CandidateList(List<ValueLabelSetCandidate> Candidates, int OmittedCount);

    /// <param name="Set">The chosen set. Never <see langword="null" />.</param>
    /// <param name="IsLibrary">Whether the set lives in the Library rather than this project.</param>
    /// <param name="Copy">Whether to copy the set rather than link to it; a Library set is always copied.</param>
    public sealed record Result(EntityResponse Set, bool IsLibrary, bool Copy);

    /// <summary>The input.</summary>
    public sealed class Model
    {
        /// <summary>The value label sets in this scope, and those in the Library.</summary>
        public required Task<CandidateList> Candidates { get; init; }

        /// <summary>The notation of each of the variable's values.</summary>
        public required IReadOnlyList<string> DataNotations { get; init; }

        /// <summary>Records per value in the data, by notation.</summary>
        public required IReadOnlyDictionary<string, long> RecordCounts { get; init; }

        /// <summary>The set this variable already uses, if any.</summary>
        public Guid? CurrentSetId { get; init; }

        /// <summary>
        /// The label accent to show the preview in, as a CSS custom property the preview's own bar colour reads.
        /// </summary>
        public string? AccentColor { get; init; }

        /// <summary>The variable the work is for. Never <see langword="null" />.</summary>
        public required string VariableName { get; init; }

        /// <summary>The word for what is being worked on, for example "file" or "questionnaire".</summary>
        public required string ScopeName { get; init; }
    }
}
