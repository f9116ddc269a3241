/*
 * Code-behind for a Blazor component that lists a CSV source profile's columns in a grid, filters
 * them by name, and lets the user open one column's details and set a per-column kind override.
 * OnParametersSet caches the filtered list and rebuilds it only when the Profile reference or the
 * Filter text changes. Overrides go straight into the shared Options.ColumnOverrides dictionary,
 * keyed by source index.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Renbetra.Data;
using ZentaNex.Blazor.Helpers;

namespace ZentaNex.Blazor.Components.Import;

public partial class CsvColumnsView : ComponentBase
{
    private const int LabelPreviewRows = 12;

	private CsvSourceProfile? appliedProfile;
	private CsvColumnProfile? selected;
	private string appliedFilter = string.Empty;
	
	[Parameter]
	public required CsvImportOptions Options { get; set; }

	[Parameter]
	public required CsvSourceProfile Profile { get; set; }

	[Parameter]
	public string Filter { get; set; } = string.Empty;

	private IQueryable<CsvColumnProfile> FilteredColumns { get; set; } = Array.Empty<CsvColumnProfile>().AsQueryable();

	/// <summary>
	/// With a column selected, the grid collapses to two tracks, leaving room for the detail panel.
	/// </summary>
	private string GridColumns => this.selected is null
		? "minmax(0, 1.3fr) minmax(0, 1.4fr) minmax(0, 1.8fr) minmax(0, 0.55fr) minmax(0, 0.55fr) 176px"
		: "minmax(0, 1fr) 176px";

	protected override void OnParametersSet()
	{
		// This is a reference check, so a new profile instance with identical content still counts
		// as changed.
		var profileChanged = !ReferenceEquals(this.appliedProfile, this.Profile);
		if (profileChanged)
		{
			this.appliedProfile = this.Profile;
			// Re-derive the selection so the detail panel tracks the same
			// column across regenerations, matching by source rather than by
			// instance.
			this.selected = this.Profile.Columns.FirstOrDefault(column => column.SourceIndex == this.selected?.SourceIndex);
		}

		// Returning early here skips refiltering when neither input has changed since the last
		// pass.
		if (!profileChanged && string.Equals(this.appliedFilter, this.Filter, StringComparison.Ordinal))
		{
			return;
		}

		this.appliedFilter = this.Filter;
		IEnumerable<CsvColumnProfile> columns = this.Profile.Columns;
		if (!string.IsNullOrWhiteSpace(this.Filter))
		{
			var filter = this.Filter.Trim();
			columns = columns.Where(column =>
				column.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
				column.OriginalName.Contains(filter, StringComparison.OrdinalIgnoreCase));
		}

		// ToList fixes the result as a snapshot, so the grid does not rerun the Where filter each
		// time it queries.
		this.FilteredColumns = columns.ToList().AsQueryable();
	}

	private void OnRowClicked(FluentDataGridRow<CsvColumnProfile> row)
	{
		if (row.Item is null)
		{
			return;
		}

		// Clicking the open row again closes the detail panel.
		this.selected = ReferenceEquals(this.selected, row.Item) ? null : row.Item;
	}

	private string RowClass(CsvColumnProfile column)
	{
		// Matching by SourceIndex keeps the highlight in step with how the selection is
		// re-derived.
		return this.selected is not null && column.SourceIndex == this.selected.SourceIndex
			? "dlg-csv-row-selected"
			: string.Empty;
	}

	private bool HasOverride(CsvColumnProfile column) => this.ChosenKind(column) != CsvColumnKind.Auto;

	private CsvColumnKind ChosenKind(CsvColumnProfile column) => this.Options.ColumnOverrides.GetValueOrDefault(column.SourceIndex);

	private CsvKindPreview? ChosenPreview(CsvColumnProfile column)
	{
		var chosen = this.ChosenKind(column);
		// If no option matches the chosen kind, the Auto preview is used; null is returned if
		// neither exists.
		return column.Options.FirstOrDefault(option => option.Kind == chosen)
			   ?? column.Options.FirstOrDefault(option => option.Kind == CsvColumnKind.Auto);
	}

	private void OnOverrideChanged(CsvColumnProfile column, string value)
	{
		// An unparseable value falls back to Auto, which clears any override.
		var kind = Enum.TryParse<CsvColumnKind>(value, out var parsed) ? parsed : CsvColumnKind.Auto;
		this.SetOverride(column, kind);
	}

	private void SetOverride(CsvColumnProfile column, CsvColumnKind kind)
	{
		// Auto removes the entry, so the dictionary holds only explicit overrides.
		if (kind == CsvColumnKind.Auto)
		{
			this.Options.ColumnOverrides.Remove(column.SourceIndex);
		}
		else
		{
			this.Options.ColumnOverrides[column.SourceIndex] = kind;
		}
	}
}
