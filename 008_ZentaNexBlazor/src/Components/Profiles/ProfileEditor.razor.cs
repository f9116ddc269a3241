/*
 * A Blazor component that edits a session's draft profile one shape at a time: it lists the
 * shape's properties grouped by topic, filters them, and handles selection, reordering, adding,
 * duplicating and removing. Edits change the list that Draft.GetPropertyList returns for the
 * current shape and then call Session.NotifyChanged. The component attaches to the session's
 * Changed event whenever a new Session reference arrives, and detaches on dispose. The change
 * handler re-checks the selection and re-renders. View state (_shape, _selected, _showDetails,
 * _filter) is reset for a new session, a shape switch or a jump to an issue.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Profiles;

public partial class ProfileEditor : ComponentBase, IDisposable
{
    [Parameter, EditorRequired]
    public ProfileEditorSession Session { get; set; } = null!;

    [Parameter]
    public ProfileEditorLayout Layout { get; set; }

    [Inject]
    public required IDialogService DialogService { get; set; }

    /// <summary>
    /// Holds the session the handler is attached to, so a different Session reference can be
    /// detected and the old one detached.
    /// </summary>
    private ProfileEditorSession? _subscribed;
    private ProfileShape _shape = ProfileShape.Dataset;
    private DcTapProperty? _selected;
    private bool _showColumns = true;
    private string _filter = string.Empty;
    /// <summary>
    /// While this is set and nothing is selected, KeepSelectionValid leaves the selection empty.
    /// </summary>
    private bool _showDetails;
    private bool _showOtherShapes;

    private DcTap Draft => Session.Draft;
    private List<DcTapProperty> ShapeProperties => Draft.GetPropertyList(_shape);
    /// <summary>
    /// Reordering needs an editable session and a blank or whitespace-only filter.
    /// </summary>
    private bool CanReorder => !Session.IsReadOnly && string.IsNullOrWhiteSpace(_filter);

    private IEnumerable<ProfileIssue> ProfileLevelIssues =>
        Session.Issues.Where(issue => issue.Shape == default);

    private IReadOnlyList<ProfileShape> VisibleShapes
    {
        get
        {
            // An empty profile still offers its default shape.
            var empty = ProfileShapes.Populated(Draft).Count == 0;
            // A shape is shown if the toggle is on, if it has properties, if it is the current
            // shape outside the details view, or if it is Dataset while the profile is empty.
            return ProfileShapes.All.Where(shape =>
                _showOtherShapes
                || Draft.GetPropertyList(shape).Count > 0
                || (shape == _shape && !_showDetails)
                || (empty && shape == ProfileShape.Dataset)
            ).ToList();
        }
    }

    /// <summary>
    /// Zero whenever _showOtherShapes is set, since VisibleShapes then keeps every shape.
    /// </summary>
    private int HiddenShapeCount => ProfileShapes.All.Count - VisibleShapes.Count;

    /// <summary>
    /// Only a count of exactly one takes the singular, so zero reads "0 properties".
    /// </summary>
    private string ShapeSummary => ShapeProperties.Count switch
    {
        1 => "1 property, grouped by topic",
        var count => $"{count} properties, grouped by topic"
    };

    private List<TopicGroup> Groups
    {
        get
        {
            // Trimming lets a whitespace-only filter show everything, which matches the CanReorder
            // check.
            var filter = _filter.Trim();
            var groups = new List<TopicGroup>();
            foreach (var property in ShapeProperties)
            {
                if (filter.Length > 0 && !MatchesFilter(property, filter))
                {
                    continue;
                }
                // A property whose topic has no text to select in the primary language is grouped
                // under "No topic".
                var name = LanguageText.Select(property.Topic, Session.PrimaryLanguage) ?? "No topic";
                // Topic names merge case-insensitively, so "Access" and "access" share one group
                // named by the first spelling seen. Groups follow first appearance, and items keep
                // list order.
                var group = groups.FirstOrDefault(existing => string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase));
                if (group is null)
                {
                    group = new TopicGroup(name, new List<DcTapProperty>());
                    groups.Add(group);
                }
                group.Items.Add(property);
            }
            return groups;
        }
    }

    protected override void OnParametersSet()
    {
        // Only a new session reference resets the view, so re-renders with the same session keep
        // the user's shape, filter and selection.
        if (!ReferenceEquals(_subscribed, Session))
        {
            _subscribed?.Changed -= OnSessionChanged;
            _subscribed = Session;
            Session.Changed += OnSessionChanged;
            var populated = ProfileShapes.Populated(Session.Draft);
            // Opens on the first populated shape, or on Dataset when none has properties.
            _shape = populated.Count > 0 ? populated[0] : ProfileShape.Dataset;
            // New sessions and empty profiles open in the details view.
            _showDetails = Session.IsNew || populated.Count == 0;
            _filter = string.Empty;
            _selected = ShapeProperties.FirstOrDefault();
        }
        // Runs on every parameter set, so a selected property that has left the list is replaced.
        KeepSelectionValid();
    }

    /// <summary>
    /// InvokeAsync runs the update on the renderer's context, in case Changed is raised from
    /// another thread.
    /// </summary>
    private void OnSessionChanged() => InvokeAsync(() =>
    {
        KeepSelectionValid();
        StateHasChanged();
    });

    private void KeepSelectionValid()
    {
        // A selection no longer found in the current list moves to the first property, or to null
        // if the list is empty.
        if (_selected is not null && !ShapeProperties.Contains(_selected))
        {
            _selected = ShapeProperties.FirstOrDefault();
        }
        else if (_selected is null && !_showDetails)
        {
            // Outside the details view, an empty selection is filled whenever the list has a
            // property.
            _selected = ShapeProperties.FirstOrDefault();
        }
    }

    private void SelectShape(ProfileShape shape)
    {
        // Picking any shape, even the current one, leaves the details view. Filter and selection
        // reset only on a real shape change.
        _showDetails = false;
        if (shape != _shape)
        {
            _shape = shape;
            _filter = string.Empty;
            _selected = ShapeProperties.FirstOrDefault();
        }
    }

    private void ShowDetails() => _showDetails = true;

    private void Select(DcTapProperty property) => _selected = property;

    private void SelectIssue(ProfileIssue issue)
    {
        // Profile-level issues have no property to jump to.
        if (issue.Shape == default)
        {
            return;
        }
        var properties = Draft.GetPropertyList(issue.Shape);
        // An index outside the list leaves the view unchanged.
        if (issue.PropertyIndex >= 0 && issue.PropertyIndex < properties.Count)
        {
            _showDetails = false;
            _shape = issue.Shape;
            _filter = string.Empty;
            _selected = properties[issue.PropertyIndex];
        }
    }

    private bool ShapeHasIssue(ProfileShape shape) => Session.Issues.Any(issue => issue.Shape == shape);

    private string ShapeDotClass(ProfileShape shape) =>
        Session.Issues.Any(issue => issue.Shape == shape
            && issue.Severity == ProfileIssueSeverity.Blocking)
            ? "pe-dot-danger" : "pe-dot-warning";

    private IReadOnlyList<ProfileIssue> IssuesFor(DcTapProperty property)
    {
        // Issues address properties by position in the shape list; a property not in the list gets
        // -1.
        var index = ShapeProperties.IndexOf(property);
        return Session.Issues.Where(issue => issue.Shape == _shape && issue.PropertyIndex == index).ToList();
    }

    private bool MatchesFilter(DcTapProperty property, string filter)
    {
        // Labels match under current-culture case-insensitive rules. The IRI matches in full or in
        // its compact form from Namespaces.CompactUrl.
        return property.PropertyLabel.Values.Any(label => label.Contains(filter, StringComparison.CurrentCultureIgnoreCase))
            || (property.PropertyId is { } iri
                && (iri.Contains(filter, StringComparison.OrdinalIgnoreCase)
                    || Namespaces.CompactUrl(iri).Contains(filter, StringComparison.OrdinalIgnoreCase)));
    }

    private Task ReorderAsync(TopicGroup group, FluentSortableListEventArgs args)
    {
        if (args is null || args.OldIndex == args.NewIndex
            || args.OldIndex < 0 || args.OldIndex >= group.Items.Count
            || args.NewIndex < 0 || args.NewIndex >= group.Items.Count)
        {
            return Task.CompletedTask;
        }
        // Moving within a topic moves the property; the grouping is a view of the list.
        var moved = group.Items[args.OldIndex];
        // Example: list [A,X,B,Y,C] with group [A,B,C]. Dragging A from 0 to 2 removes A, finds C
        // at 3, and inserts after it: [X,B,Y,C,A]. Dragging C from 2 to 0 inserts before A:
        // [C,A,X,B,Y].
        var target = group.Items[args.NewIndex];
        var all = ShapeProperties;
        all.Remove(moved);
        var index = all.IndexOf(target);
        all.Insert(args.NewIndex > args.OldIndex ? index + 1 : index, moved);
        Session.NotifyChanged();
        return Task.CompletedTask;
    }

    private async Task AddPropertyAsync()
    {
        var parameters = new AddProfilePropertyDialog.Request
        {
            Shape = _shape,
            Editing = Draft,
            Terms = Session.Terms,
            Language = Session.PrimaryLanguage
        };
        var result = await DialogService.ShowDialogAsync<AddProfilePropertyDialog>(
            new DialogOptions
            {
                Class = "pe-dialog",
                Modal = true,
                Width = "620px",
                Height = "560px",
                Parameters = { ["Content"] = parameters }
            });

        // A cancelled dialog, or one that returns no DcTapProperty, leaves the draft unchanged.
        if (result.Cancelled || result.GetValue<DcTapProperty>() is not { } property)
        {
            return;
        }

        // The filter is cleared so the new property is visible once it is selected.
        _filter = string.Empty;
        ProfileTermCatalog.InsertIntoTopic(ShapeProperties, property, Session.PrimaryLanguage);
        _selected = property;
        Session.NotifyChanged();
    }

    private void DuplicateSelected()
    {
        if (_selected is null)
        {
            return;
        }
        var list = ShapeProperties;
        // The clone goes directly after the original and becomes the selection.
        var copy = _selected.Clone();
        list.Insert(list.IndexOf(_selected) + 1, copy);
        _selected = copy;
        Session.NotifyChanged();
    }

    private void RemoveSelected()
    {
        if (_selected is null)
        {
            return;
        }
        var list = ShapeProperties;
        var index = list.IndexOf(_selected);
        list.RemoveAt(index);
        // Selection moves to the property that took the removed index, or to the previous one if
        // the last was removed. Removing index 2 of three selects index 1, and removing the only
        // property clears it.
        _selected = list.Count == 0 ? null : list[Math.Min(index, list.Count - 1)];
        Session.NotifyChanged();
    }

    public void Dispose()
    {
        // Detaching stops the session from calling back into a disposed component.
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnSessionChanged;
        }
    }

    // Topic groups, in list order, for grouped views. The list remains the
    // authority: a group is a view over contiguous or interleaved rows.
    private sealed record TopicGroup(string Name, List<DcTapProperty> Items);
}
