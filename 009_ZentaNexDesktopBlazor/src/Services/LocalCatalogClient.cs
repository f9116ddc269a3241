using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The desktop catalog: the open document's entities (<see cref="LocalEntityStore"/>) and the
/// user's library (<see cref="LibraryService"/>). There is one organization and one record, so
/// their ids are not used; entities the user creates go into the library.
/// </summary>
public class LocalCatalogClient(LocalEntityStore store, LibraryService library, MetadataContext context) : ICatalogClient
{
    public Task<List<EntityResponse>> ListEntitiesAsync(
        Guid orgId, IReadOnlyCollection<string> shapeUris,
        string? search = null, CancellationToken cancellationToken = default)
    {
        var entities = AllEntities()
            .Where(entity => shapeUris.Contains(entity.ShapeUri) && Matches(entity, search))
            .OrderBy(entity => entity.GetDisplayLabel(context), StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        return Task.FromResult(entities);
    }

    public Task<EntityResponse> CreateOrgEntityAsync(
        Guid orgId, CreateEntityRequest request, CancellationToken cancellationToken = default)
    {
        var now = DateTime.UtcNow;
        var entity = new EntityResponse
        {
            Id = Guid.NewGuid(),
            ShapeUri = request.ShapeUri,
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            Properties = request.Properties
                .Select(update => new EntityProperty { Etag = update.Etag ?? Guid.NewGuid().ToString("N"), Value = update.Value, CreatedAt = now, UpdatedAt = now })
                .ToList()
        };
        library.Add(entity);
        return Task.FromResult(entity);
    }

    public Task<SearchMetadataEntitiesResponse> SearchMetadataEntitiesAsync(
        Guid orgId, SearchMetadataEntitiesRequest request, CancellationToken cancellationToken = default)
    {
        var query = request.Query == "*" ? null : request.Query;
        var hits = AllEntities()
            .Where(entity => (request.ShapeUris.Count == 0 || request.ShapeUris.Contains(entity.ShapeUri))
                && (request.EntityIds.Count == 0 || request.EntityIds.Contains(entity.Id.ToString()))
                && Matches(entity, query))
            .ToList();
        var perPage = request.PerPage == 0 ? hits.Count : request.PerPage;
        return Task.FromResult(new SearchMetadataEntitiesResponse
        {
            Hits = hits.Skip((request.Page - 1) * perPage).Take(perPage).Select(entity => new SearchMetadataEntityHit
            {
                Id = entity.Id,
                OrganizationId = orgId,
                CatalogRecordId = Guid.Empty,
                ShapeUri = entity.ShapeUri,
                CreatedAt = entity.CreatedAt,
                UpdatedAt = entity.UpdatedAt,
                Name = entity.IsDataColumn() ? entity.GetName(context) : entity.GetDisplayLabel(context),
                Label = entity.GetFirstLabel(context),
                Description = entity.GetDescription(context)?.Values.FirstOrDefault()
            }).ToList(),
            Facets = [],
            Found = hits.Count,
            OutOf = hits.Count,
            Page = request.Page
        });
    }

    public Task<SearchMetadataEntitiesResponse> SearchMetadataEntitiesAsync(
        Guid orgId, Guid recordId, SearchMetadataEntitiesRequest request,
        CancellationToken cancellationToken = default) =>
        SearchMetadataEntitiesAsync(orgId, request, cancellationToken);

    public Task<EntityResponse> GetEntityByIdAsync(
        Guid organizationId, Guid catalogRecordId, Guid id, CancellationToken cancellationToken = default) =>
        Task.FromResult(Find(id) ?? throw new KeyNotFoundException($"Entity {id} was not found."));

    public Task<List<EntityResponse>> GetEntitiesByIdsAsync(
        Guid organizationId, Guid catalogRecordId, IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(ids.Select(Find).OfType<EntityResponse>().ToList());

    public Task<SearchDataColumnsResponse> SearchDataColumnsAsync(
        Guid orgId, Guid recordId, Guid frameId, SearchDataColumnsRequest request,
        CancellationToken cancellationToken = default)
    {
        // The frame's columns are the data columns it references; the order is the file's.
        var referenced = store.GetById(frameId)?.Properties
            .SelectMany(property => property.Value is PropertyEntityReferenceCollection references
                ? references.Values?.Select(reference => reference.Value) ?? []
                : [])
            .OfType<Guid>()
            .ToHashSet();
        var query = request.Query == "*" ? null : request.Query;
        var columns = store.GetByShapeUri(EntityShapeUris.DataColumnShapeUri)
            .Where(column => referenced is not { Count: > 0 } || referenced.Contains(column.Id))
            .Where(column => column.GetIsFlaggedMissingValues(context) == request.FlagColumnsOnly)
            .Where(column => Matches(column, query))
            .Select(column => Summarize(column, recordId, frameId))
            .ToList();
        var groupCounts = columns.GroupBy(column => column.MeasureGroup.ToString())
            .ToDictionary(group => group.Key, group => group.Count());
        if (request.MeasureGroup is { } measureGroup)
        {
            columns = columns.Where(column => column.MeasureGroup == measureGroup).ToList();
        }

        IEnumerable<DataColumnSummary> sorted = request.SortBy switch
        {
            "name_asc" => columns.OrderBy(column => column.Name, StringComparer.CurrentCultureIgnoreCase),
            "missing_desc" => columns.OrderByDescending(column => column.InvalidCount ?? 0).ThenBy(column => column.Index),
            _ => columns.OrderBy(column => column.Index)
        };
        return Task.FromResult(new SearchDataColumnsResponse
        {
            Hits = sorted.Skip(request.Offset).Take(request.PerPage).ToList(),
            Found = columns.Count,
            GroupCounts = groupCounts
        });
    }

    private DataColumnSummary Summarize(EntityResponse column, Guid recordId, Guid frameId)
    {
        var valueLabelsId = column.GetValueLabelsIdentifier(context);
        var valueLabelCount = column.GetInt32(context, "https://datadocumentation.org/ns/datadoc#valueLabelCount");
        var measure = MeasureTaxonomy.Derive(column, context, valueLabelCount);
        var statistics = column.GetSummaryStatistics(context);
        return new DataColumnSummary
        {
            Id = column.Id,
            Name = column.GetName(context),
            Label = column.GetFirstLabel(context),
            Measure = measure,
            MeasureGroup = MeasureTaxonomy.Group(measure),
            Index = column.GetIndex(context),
            ValidCount = statistics?.ValidCount,
            InvalidCount = statistics?.InvalidCount,
            ValueLabelsSetId = valueLabelsId,
            CatalogRecordId = recordId,
            DataFrameId = frameId
        };
    }

    private IEnumerable<EntityResponse> AllEntities()
    {
        var local = store.GetAll();
        var ids = local.Select(entity => entity.Id).ToHashSet();
        return local.Concat(library.GetAll().Where(entity => !ids.Contains(entity.Id)));
    }

    private EntityResponse? Find(Guid id) =>
        store.GetById(id) ?? library.GetAll().FirstOrDefault(entity => entity.Id == id);

    private bool Matches(EntityResponse entity, string? search) =>
        string.IsNullOrWhiteSpace(search)
        || entity.GetDisplayLabel(context).Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase)
        || (entity.IsDataColumn() && entity.GetName(context).Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase))
        || (entity.GetFirstLabel(context)?.Contains(search.Trim(), StringComparison.CurrentCultureIgnoreCase) ?? false);
}
