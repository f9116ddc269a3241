/*
 * Shows a dialog for searching and picking entity references, either columns of one data frame or
 * metadata entities limited to the allowed shapes. On initialization it copies the caller's
 * preselected items and runs a first search, and changing the shape filter reruns that search. In
 * single mode, picking a row or creating a new agent closes the dialog at once with a one-item
 * list. In multiple mode, rows toggle in and out of a working list that Done returns, while Cancel
 * closes with no result.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

public partial class EntityReferencePickerDialog : ComponentBase
{
    /// <summary>
    /// Search text; empty or whitespace text is sent to the catalog as "*".
    /// </summary>
    private string _query = string.Empty;
    /// <summary>
    /// Shape URI that narrows the entity search; null searches every allowed shape.
    /// </summary>
    private string? _filter;
    private List<ResultRow> _results = new();
    /// <summary>
    /// Working selection, seeded from a copy of Content.Selected and replaced by new lists on each
    /// change, so the caller's list is not modified.
    /// </summary>
    private List<EntityReferenceItem> _selected = new();
    private bool _loading;

    [Inject]
    private MetadataContext MetadataContext { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [CascadingParameter]
    public IDialogInstance? Dialog { get; set; }

    [Parameter]
    public Model Content { get; set; } = null!;

    [Inject]
    private ICatalogClient CatalogClient { get; set; } = null!;

    /// <summary>
    /// For example, Multiple true with FieldLabel "Creator" gives "Add creator", and single mode
    /// with a blank label gives "Select reference".
    /// </summary>
    private string DialogTitle => (Content.Multiple ? "Add " : "Select ")
        + (string.IsNullOrWhiteSpace(Content.FieldLabel) ? "reference" : Content.FieldLabel.ToLowerInvariant());

    /// <summary>
    /// Person and organization creation are offered only when creation is allowed and the matching
    /// shape URI is in the allowed list.
    /// </summary>
    private bool _canCreatePerson => Content.AllowCreate && Content.AllowedShapeUris.Contains("https://datadocumentation.org/ns/datadoc#Person");
    private bool _canCreateOrg => Content.AllowCreate && Content.AllowedShapeUris.Contains("https://datadocumentation.org/ns/datadoc#Organization");

    protected override async Task OnInitializedAsync()
    {
        _selected = Content.Selected.ToList();
        await SearchAsync();
    }

    /// <summary>
    /// A data frame id switches the search to columns of that frame, up to 100 hits; otherwise it
    /// searches entities, up to 25 hits. Any exception leaves an empty result list, and the loading
    /// flag is cleared after either outcome.
    /// </summary>
    private async Task SearchAsync()
    {
        _loading = true;
        StateHasChanged();

        try
        {
            if (Content.DataFrameId is { } dataFrameId)
            {
                var columns = await CatalogClient.SearchDataColumnsAsync(
                    Content.OrgId,
                    Content.CatalogRecordId ?? Guid.Empty,
                    dataFrameId,
                    new SearchDataColumnsRequest
                    {
                        DataFrameId = dataFrameId,
                        Query = string.IsNullOrWhiteSpace(_query) ? "*" : _query,
                        MeasureGroup = Content.MeasureGroup,
                        PerPage = 100,
                    });

                // Column rows show the label, or the name when the label is blank, with "name
                // (measure)" beneath, and are flagged as columns, not people.
                _results = columns.Hits.Select(column =>
                {
                    return new ResultRow(
                        column.Id,
                        string.IsNullOrWhiteSpace(column.Label) ? column.Name : column.Label,
                        $"{column.Name} ({column.Measure})",
                        "https://datadocumentation.org/ns/datadoc#DataColumn",
                        column.Name,
                        column.Label,
                        Content.CatalogRecordId ?? Guid.Empty,
                        false,
                        true);
                }).ToList();
            }
            else
            {
                // Search metadata entity records directly so the picker can include
                // datasets, dataset series, distributions, and agents.
                var companionShapes = _filter is not null ? new List<string> { _filter } : Content.AllowedShapeUris;
                var response = await CatalogClient.SearchMetadataEntitiesAsync(
                    Content.OrgId,
                    new SearchMetadataEntitiesRequest
                    {
                        Query = string.IsNullOrWhiteSpace(_query) ? "*" : _query,
                        ShapeUris = companionShapes,
                        PerPage = 25,
                    });

                // Entity rows use DisplayName for both shown text and stored Name, with kind label
                // and person flag derived from the shape URI.
                _results = response.Hits.Select(hit => new ResultRow(
                    hit.Id,
                    DisplayName(hit),
                    EntityReferencePicker.KindLabel(hit.ShapeUri),
                    hit.ShapeUri,
                    DisplayName(hit),
                    hit.Label,
                    hit.CatalogRecordId,
                    EntityReferencePicker.IsPersonShape(hit.ShapeUri),
                    false)).ToList();
            }
        }
        catch
        {
            _results = new List<ResultRow>();
        }

        _loading = false;
        StateHasChanged();
    }

    /// <summary>
    /// Keeps the current query text, so only the shape restriction changes before searching again.
    /// </summary>
    private async Task SetFilterAsync(string? shape)
    {
        _filter = shape;
        await SearchAsync();
    }

    /// <summary>
    /// In multiple mode, rows are toggled by Id: if any selected item has that Id, every such item
    /// is removed; otherwise the new item is appended.
    /// </summary>
    private async Task ToggleAsync(ResultRow row)
    {
        var added = new EntityReferenceItem
        {
            Id = row.Id,
            Name = row.Name,
            ShapeUri = row.ShapeUri,
            CatalogRecordId = row.CatalogRecordId,
            Label = row.Label,
        };

        if (!Content.Multiple)
        {
            await Dialog!.CloseAsync(DialogResult.Ok(new List<EntityReferenceItem> { added }));
            return;
        }

        if (_selected.Any(s => s.Id == row.Id))
        {
            _selected = _selected.Where(s => s.Id != row.Id).ToList();
        }
        else
        {
            _selected = _selected.Append(added).ToList();
        }
    }

    /// <summary>
    /// AgentPicker handles creation; a null agent means nothing was created and the selection stays
    /// as it was.
    /// </summary>
    private async Task CreateNewAsync(string shapeUri)
    {
        var agent = await AgentPicker.GetNewAgent(shapeUri, Content.OrgId, DialogService, CatalogClient, MetadataContext, Content.Languages);
        if (agent is null) return;

        // The created item carries no CatalogRecordId or Label, and in multiple mode it is
        // appended without a duplicate check.
        var added = new EntityReferenceItem
        {
            Id = agent.Id,
            Name = AgentPicker.GetAgentDisplayName(agent, MetadataContext),
            ShapeUri = agent.ShapeUri,
        };

        if (!Content.Multiple)
        {
            await Dialog!.CloseAsync(DialogResult.Ok(new List<EntityReferenceItem> { added }));
            return;
        }

        _selected = _selected.Append(added).ToList();
    }

    /// <summary>
    /// Returns the working list as it stands, which may be empty.
    /// </summary>
    private async Task DoneAsync() => await Dialog!.CloseAsync(DialogResult.Ok(_selected));

    private async Task CancelAsync() => await Dialog!.CancelAsync();

    /// <summary>
    /// For example, a blank name with label "Acme" gives "Acme", and when both are blank the result
    /// is "Unnamed".
    /// </summary>
    private static string DisplayName(SearchMetadataEntityHit hit) =>
        !string.IsNullOrWhiteSpace(hit.Name) ? hit.Name
        : !string.IsNullOrWhiteSpace(hit.Label) ? hit.Label
        : "Unnamed";

    /// <summary>
    /// Maps known shape URIs to plural headings, and any other URI to "Entities".
    /// </summary>
    private static string KindLabelPlural(string shapeUri) => shapeUri switch
    {
        "https://datadocumentation.org/ns/datadoc#Person" => "People",
        "https://datadocumentation.org/ns/datadoc#Organization" => "Organizations",
        "http://www.w3.org/ns/dcat#Dataset" => "Datasets",
        "http://www.w3.org/ns/dcat#DatasetSeries" => "Dataset series",
        "http://www.w3.org/ns/dcat#Distribution" => "Files",
        _ => "Entities",
    };

    /// <summary>
    /// Primary and Secondary are display text, while Name, Label, ShapeUri and CatalogRecordId are
    /// copied into the reference item when the row is picked.
    /// </summary>
    private sealed record ResultRow(
        Guid Id,
        string Primary,
        string Secondary,
        string ShapeUri,
        string Name,
        string Label,
        Guid CatalogRecordId,
        bool IsPerson,
        bool IsColumn);

    /// <summary>
    /// Parameters supplied by whoever opens the dialog.
    /// </summary>
    public class Model
    {
        public required Guid OrgId { get; init; }
        public required bool Multiple { get; init; }
        public string? FieldLabel { get; init; }
        /// <summary>
        /// Serves both as the default shape list for entity searches and as the gate for offering
        /// person or organization creation.
        /// </summary>
        public required List<string> AllowedShapeUris { get; init; }
        public required List<EntityReferenceItem> Selected { get; init; }
        /// <summary>
        /// When set, the dialog searches data columns instead of entities, and the shape filter is
        /// ignored.
        /// </summary>
        public Guid? DataFrameId { get; init; }
        public Guid? CatalogRecordId { get; init; }
        public MeasureGroup? MeasureGroup { get; init; }
        public bool AllowCreate { get; init; } = true;
        public IReadOnlyList<string> Languages { get; init; } = Array.Empty<string>();
    }
}
