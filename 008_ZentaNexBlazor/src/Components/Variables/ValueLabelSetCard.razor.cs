using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

#pragma warning disable BL0005 // Entity value label sets are mutable until explicitly committed.

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// One value label set and its action menu on the Labels tab. The set has a single name shown in
/// the header and a single action menu. The menu changes the set, makes a separate copy, sorts it
/// by value, saves it to or opens it in the library, and removes the set from the variable. Sorting
/// is offered only when the set can be edited here. When the set is used by other variables it is
/// locked until it is unlocked for all of them, and the copy is the way to change it independently.
/// The label values are listed below the header. For an editable set they are value text edited in
/// the value label items editor. For a record based set they are the resolved value label pairs and
/// are listed read only, with an option to make a copy.
/// </summary>
public partial class ValueLabelSetCard {

    /// <summary>
    /// The value label set shown by the card.
    /// </summary>
    [Parameter]
    public required EntityResponse Set { get; set; }

    /// <summary>
    /// The name of the variable that owns the card, used in the copy action.
    /// </summary>
    [Parameter]
    public required string OwnerName { get; set; }

    /// <summary>
    /// The configured languages handed to the label editor.
    /// </summary>
    [Parameter]
    public required List<string> Languages { get; set; }

    /// <summary>
    /// The number of records for each value, if known.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, long>? RecordCounts { get; set; }

    /// <summary>
    /// The total number of records, if known.
    /// </summary>
    [Parameter]
    public double? RecordTotal { get; set; }

    /// <summary>
    /// The accent colour handed to the label editor.
    /// </summary>
    [Parameter]
    public string? AccentColor { get; set; }

    /// <summary>
    /// True while a shared set is unlocked for editing across all its variables.
    /// </summary>
    [Parameter]
    public bool Unlocked { get; set; }

    /// <summary>
    /// Raised when the lock state changes.
    /// </summary>
    [Parameter]
    public EventCallback<bool> UnlockedChanged { get; set; }

    /// <summary>
    /// The value label pairs of a record based set, listed read only.
    /// </summary>
    [Parameter]
    public IReadOnlyDictionary<string, string>? ResolvedLabels { get; set; }

    /// <summary>
    /// True if a library is available for saving and opening the set.
    /// </summary>
    [Parameter]
    public bool HasLibrary { get; set; }

    /// <summary>
    /// Raised when the labels change.
    /// </summary>
    [Parameter]
    public EventCallback Changed { get; set; }

    /// <summary>
    /// Raised with the value to label when an unlabeled value is chosen.
    /// </summary>
    [Parameter]
    public EventCallback<string> AddUnlabeled { get; set; }

    /// <summary>
    /// Raised to change the set used by the variable.
    /// </summary>
    [Parameter]
    public EventCallback ChangeSet { get; set; }

    /// <summary>
    /// Raised to make a separate copy of the set for the variable.
    /// </summary>
    [Parameter]
    public EventCallback MakeCopy { get; set; }

    /// <summary>
    /// Raised to sort the set by value.
    /// </summary>
    [Parameter]
    public EventCallback SortByValue { get; set; }

    /// <summary>
    /// Raised to save the set to the library.
    /// </summary>
    [Parameter]
    public EventCallback SaveToLibrary { get; set; }

    /// <summary>
    /// Raised to open the set in the library.
    /// </summary>
    [Parameter]
    public EventCallback OpenInLibrary { get; set; }

    /// <summary>
    /// Raised to remove the set from the variable.
    /// </summary>
    [Parameter]
    public EventCallback Remove { get; set; }

    /// <summary>
    /// The number of other variables that use the set, or -1 when unknown.
    /// </summary>
    [Parameter]
    public int OtherUsers { get; set; } = -1;

    /// <summary>
    /// The values in the data that have no label, with their record counts.
    /// </summary>
    [Parameter]
    public IReadOnlyList<(string, long)> Unlabeled { get; set; } = Array.Empty<(string, long)>();

    /// <summary>
    /// The caption of the label editor's add action.
    /// </summary>
    [Parameter]
    public string AddLabel { get; set; } = "Add value label";

    /// <summary>
    /// The context resolves names in the display and source name properties, so it must be injected
    /// before the first render reads them.
    /// </summary>
    [Inject]
    private MetadataContext Context { get; set; } = default!;

    /// <summary>
    /// The display name of the value label set.
    /// </summary>
    private string DisplayName => ValueLabelSets.DisplayName(Set, Context);

    /// <summary>
    /// The set's own name, shown when it differs from the display name.
    /// </summary>
    private string SourceName => Set.GetName(Context);

    /// <summary>
    /// True if the set stores its labels as value text items that the inline editor can change.
    /// The records based shape has no value text items, so it is treated as read only.
    /// </summary>
    private bool HasEditableItems => ValueLabelSets.HasEditableItems(Set);

    /// <summary>
    /// True if this variable may change the set. The set must have value text items, and either no
    /// other variable uses it or it is unlocked for editing across all the variables that use it.
    /// </summary>
    private bool CanEdit => HasEditableItems && (OtherUsers == 0 || Unlocked);

    /// <summary>
    /// The Values property of the set, created when absent.
    /// </summary>
    private Renbetra.Catalog.Domain.Entities.PropertyInlineEntityCollection Items =>
        ValueLabelEditHelpers.GetOrCreateValuesProperty(Set);

    /// <summary>
    /// Records the lock state and reports it to the parent.
    /// </summary>
    private async Task SetUnlockedAsync(bool unlocked) {
        // The field is set before the callback so this render already reflects the new state even
        // if the parent does not pass the value back. The parent's next render still overwrites it
        // with whatever value the parent holds, so a parent that ignores the callback undoes the
        // change.
        Unlocked = unlocked;
        // Only the parent can unlock the other variables that share the set, so the change is
        // always reported rather than kept local. OtherUsers defaults to -1, which CanEdit treats
        // like a shared set: editing then needs Unlocked to be true, and neither the shared pill
        // nor the only-this-variable pill is shown. The Lock button appears only while Unlocked is
        // true and OtherUsers is above zero, so an unknown count never offers relocking. Sorting
        // and the unlabeled value chips follow CanEdit, so both stay hidden while a shared set is
        // locked or the set has no value text items.
        await UnlockedChanged.InvokeAsync(unlocked);
    }

}
