/*
 * Backs a Blazor inspector that edits one DCTAP property row, passed in as a parameter, inside a
 * profile editor session. Display values such as the compact IRI, value type, requirement level
 * and hints are recomputed from the property on every render and never cached. Each edit handler
 * writes straight to the property, usually through ProfileValueTypes or Namespaces helpers, and
 * then calls NotifyAsync. Handlers that reject their input return early without notifying.
 * Validation issues come from the session and are matched by shape, the property's index in the
 * draft, and field.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Profiles;

/// <summary>
/// The edit surface for one property: its IRI, label, topic, description, note,
/// requirement, repeatability, value type, vocabularies, link target, and the five
/// raw DCTAP columns. Reads a property value out of <see cref="Session"/> and
/// mutates it in place; the session's change event tells the enclosing model to
/// refresh.
/// </summary>
public partial class ProfilePropertyInspector : ComponentBase
{
    /// <summary>
    /// Pairs each requirement level with its visible label, listed from weakest to strongest.
    /// </summary>
    private static readonly (Requirement Requirement, string Label)[] Requirements =
    [
        (Requirement.Optional, "Optional"),
        (Requirement.Recommended, "Recommended"),
        (Requirement.Mandatory, "Mandatory"),
    ];

    /// <summary>
    /// The string is "pe-" plus 32 hex digits, cut to its first 11 characters, so the id is "pe-"
    /// followed by 8 hex digits. It is made once for each component instance.
    /// </summary>
    private readonly string _id = $"pe-{System.Guid.NewGuid():N}"[..11];

    [Parameter, EditorRequired]
    public ProfileEditorSession Session { get; set; } = null!;

    [Parameter, EditorRequired]
    public ProfileShape Shape { get; set; }

    [Parameter, EditorRequired]
    public DcTapProperty Property { get; set; } = null!;

    [Parameter]
    public bool ShowColumns { get; set; } = true;

    [Parameter]
    public EventCallback<bool> ShowColumnsChanged { get; set; }

    [Parameter]
    public EventCallback OnDuplicate { get; set; }

    [Parameter]
    public EventCallback OnRemove { get; set; }

    [Inject]
    public required VocabularyRegistry Registry { get; set; }

    [Inject]
    public required IDialogService DialogService { get; set; }

    private enum Requirement
    {
        Optional,
        Recommended,
        Mandatory,
    }

    // ---- Derived state --------------------------------------------------------

    private bool ReadOnly => Session.IsReadOnly;

    /// <summary>
    /// Classified from the property's columns on every access, so a value-type switch or a raw
    /// column edit shows up on the next render.
    /// </summary>
    private ProfileValueType ValueType => ProfileValueTypes.Classify(Property);

    /// <summary>
    /// Raw columns are editable only when no value type fits and the session is writable. Every
    /// other type writes its columns through ProfileValueTypes.
    /// </summary>
    private bool EditColumns => ValueType == ProfileValueType.Other && !ReadOnly;

    private string Compact
    {
        get
        {
            // A whitespace-only IRI counts as missing. The stored IRI is normalized before it is
            // compacted, so a bare term is compacted in its resolved form.
            if (!string.IsNullOrWhiteSpace(Property.PropertyId))
            {
                return Namespaces.CompactUrl(Namespaces.NormalizeUrl(Property.PropertyId));
            }

            return "No IRI";
        }
    }

    private ProfileShape LinkTarget
    {
        get
        {
            // A value shape that does not parse as a link target shows as Organization. The
            // property itself is left unchanged.
            if (ProfileValueTypes.TryParseLinkTarget(Property.ValueShape, out var target))
            {
                return target;
            }

            return ProfileShape.Organization;
        }
    }

    /// <summary>
    /// Mandatory is checked first, so it wins if both flags are set.
    /// </summary>
    private Requirement CurrentRequirement =>
        Property.Mandatory ? Requirement.Mandatory
        : Property.Recommended ? Requirement.Recommended
        : Requirement.Optional;

    private string RequirementHint => CurrentRequirement switch
    {
        Requirement.Mandatory => "Counted in required-field coverage. Blocks publication when empty.",
        Requirement.Recommended => "Shown with a recommended marker. Not counted as required.",
        _ => "Shown in the form without a marker.",
    };

    private string? ValueTypeHint => ValueType switch
    {
        ProfileValueType.PickList => "A short fixed list kept in the profile itself. For a shared or hierarchical list, use Vocabulary term.",
        ProfileValueType.PersonOrOrganization => "Values are people or organizations picked from the catalog, or typed as new entries.",
        ProfileValueType.Text => "One value per profile language. Shown as a tabbed text box in the form.",
        ProfileValueType.Other => "These columns describe a value the editor has no choice for. They are kept exactly as written.",
        _ => null,
    };

    /// <summary>Shows where an IRI the editor can shorten is going, so a bare term is
    /// visibly absolute while a full IRI is visibly the namespace it already names.
    /// Something the editor cannot shorten is said to stay as written, rather than
    /// implying it could be shortened if only the user tried.</summary>
    private string? ResolutionHint
    {
        get
        {
            // A blank IRI gets no hint at all.
            if (string.IsNullOrWhiteSpace(Property.PropertyId))
            {
                return null;
            }

            var entered = Property.PropertyId.Trim();
            var normalized = Namespaces.NormalizeUrl(entered);
            // The input is trimmed first, so surrounding spaces alone do not count as a change.
            // Any other difference made by normalization shows the resolved form.
            if (!string.Equals(normalized, entered, System.StringComparison.Ordinal))
            {
                return "Resolves to " + normalized;
            }

            // The IRI is already normalized at this point. If compacting changes it, a prefix is
            // registered and the short form is shown.
            if (!string.Equals(Namespaces.CompactUrl(normalized), normalized, System.StringComparison.Ordinal))
            {
                return "Shown as " + Namespaces.CompactUrl(normalized);
            }

            return "A full IRI. No prefix is registered for this namespace, so it is kept as written.";
        }
    }

    /// <summary>The raw columns, each with its label, its current value and a setter.</summary>
    private IEnumerable<(string Label, string? Value, System.Action<DcTapProperty, string?> Set)> Columns =>
    [
        ("valueNodeType", Property.ValueNodeType, (property, value) => property.ValueNodeType = value),
        ("valueDataType", Property.ValueDataType, (property, value) => property.ValueDataType = value),
        ("valueShape", Property.ValueShape, (property, value) => property.ValueShape = value),
        ("valueConstraintType", Property.ValueConstraintType, (property, value) => property.ValueConstraintType = value),
        ("valueConstraint", Property.ValueConstraint, (property, value) => property.ValueConstraint = value),
    ];

    /// <summary>
    /// The issue to report against this field, if one is keyed to this property and
    /// field.
    /// </summary>
    private ProfileIssue? IssueFor(ProfileIssueField field)
    {
        // Issues are keyed by the property's position, not by the object itself. The index is
        // therefore looked up in the draft's list for this shape each time this runs.
        var properties = Session.Draft.GetPropertyList(Shape);
        var index = properties.IndexOf(Property);

        // Only the first issue that matches shape, index and field is returned.
        return Session.Issues.FirstOrDefault(issue =>
            issue.Shape == Shape
            && issue.PropertyIndex == index
            && issue.Field == field);
    }

    /// <summary>
    /// Notification is synchronous. The completed task lets every handler share one Task-returning
    /// shape.
    /// </summary>
    private Task NotifyAsync()
    {
        Session.NotifyChanged();

        return Task.CompletedTask;
    }

    private Task SetPropertyIdAsync(string? value)
    {
        // Null, empty and whitespace input all clear the IRI to null. Anything else is stored in
        // its normalized form, not as typed.
        var entered = value?.Trim() ?? string.Empty;
        Property.PropertyId = entered.Length == 0 ? null : Namespaces.NormalizeUrl(entered);

        return NotifyAsync();
    }

    private Task SetRequirementAsync(Requirement requirement)
    {
        // Both flags are always written, so choosing Optional clears them both and the three
        // levels never overlap.
        Property.Mandatory = requirement == Requirement.Mandatory;
        Property.Recommended = requirement == Requirement.Recommended;

        return NotifyAsync();
    }

    private Task ToggleRepeatableAsync()
    {
        Property.Repeatable = !Property.Repeatable;

        return NotifyAsync();
    }

    /// <summary>
    /// Switches the value type and writes the matching columns.
    /// </summary>
    private Task SetValueTypeAsync(string? value)
    {
        // The input is ignored, with no notification, if it is not a ProfileValueType name, if it
        // names the current type, or if it is Other. Other is never applied from this handler.
        if (!System.Enum.TryParse<ProfileValueType>(value, out var next) || next == ValueType || next == ProfileValueType.Other)
        {
            return Task.CompletedTask;
        }

        ProfileValueTypes.Apply(Property, next);

        return NotifyAsync();
    }

    private Task SetTypedTextAsync(bool accepts)
    {
        ProfileValueTypes.SetAcceptsTypedText(Property, accepts);

        return NotifyAsync();
    }

    private Task RemoveVocabularyAsync(string uri)
    {
        // Drops every entry that matches the given URI exactly (ordinal comparison) and keeps the
        // rest in order.
        ProfileValueTypes.SetVocabularies(Property, Property.ConceptSchemeUris.Where(existing => !System.StringComparer.Ordinal.Equals(existing, uri)));

        return NotifyAsync();
    }

    private async Task ChooseVocabulariesAsync()
    {
        // When the property has no label in the session's primary language, the dialog falls back
        // to the compact IRI, or "No IRI".
        var request = new VocabularyChooserDialog.Request
        {
            FieldLabel = LanguageText.Select(Property.PropertyLabel, Session.PrimaryLanguage) ?? Compact,
            Selected = Property.ConceptSchemeUris,
            Language = Session.PrimaryLanguage,
        };

        var result = await DialogService.ShowDialogAsync<VocabularyChooserDialog>(new DialogOptions
        {
            Class = "pe-dialog",
            Modal = true,
            Width = "820px",
            Height = "560px",
            Parameters = { ["Content"] = request },
        });

        // A cancelled dialog, or a result that is not a List<string>, leaves the vocabularies
        // unchanged and sends no notification.
        if (result.Cancelled || result.GetValue<List<string>>() is not { } chosen)
        {
            return;
        }

        // The chosen list replaces the current vocabularies wholesale rather than being merged
        // with them.
        ProfileValueTypes.SetVocabularies(Property, chosen);
        await NotifyAsync();
    }

    private Task SetLinkTargetAsync(string? value)
    {
        // Input that is not a ProfileShape name is ignored, with no notification.
        if (!System.Enum.TryParse<ProfileShape>(value, out var target))
        {
            return Task.CompletedTask;
        }

        ProfileValueTypes.SetLinkTarget(Property, target);

        return NotifyAsync();
    }

    private Task SetColumnAsync(System.Action<DcTapProperty, string?> set, string? value)
    {
        set(Property, string.IsNullOrWhiteSpace(value) ? null : value.Trim());

        return NotifyAsync();
    }

    /// <summary>
    /// Leaves ShowColumns unchanged and asks the parent to flip it. The new value arrives when the
    /// parent re-renders with the updated parameter.
    /// </summary>
    private Task ToggleColumnsAsync() => ShowColumnsChanged.InvokeAsync(!ShowColumns);
}
