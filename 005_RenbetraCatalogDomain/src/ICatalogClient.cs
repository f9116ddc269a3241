using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// The live-catalog client contract that the deposited-script runtime binds to.
/// </summary>
public interface ICatalogClient
{
    /// <summary>
    /// Lists Entities in an organization filtered to the Entities whose ShapeUri is
    /// any of the given values, with an optional free-text search.
    /// </summary>
    Task<List<EntityResponse>> ListEntitiesAsync(
        Guid orgId, IReadOnlyCollection<string> shapeUris, 
        string? search = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates an Entity in an organization.
    /// </summary>
    Task<EntityResponse> CreateOrgEntityAsync(
        Guid orgId, CreateEntityRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches an organization's metadata entities.
    /// </summary>
    Task<SearchMetadataEntitiesResponse> SearchMetadataEntitiesAsync(
        Guid orgId, SearchMetadataEntitiesRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches the metadata entities of a record.
    /// </summary>
    Task<SearchMetadataEntitiesResponse> SearchMetadataEntitiesAsync(
        Guid orgId, Guid recordId, SearchMetadataEntitiesRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves a single Entity by its ID from a record.
    /// </summary>
    Task<EntityResponse> GetEntityByIdAsync(
        Guid organizationId, Guid catalogRecordId, Guid id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves multiple Entities by their IDs in a single request. IDs that do not
    /// identify an Entity within the record are silently omitted.
    /// </summary>
    Task<List<EntityResponse>> GetEntitiesByIdsAsync(
        Guid organizationId, Guid catalogRecordId, IReadOnlyCollection<Guid> ids,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches the variables (columns) of a single data frame.
    /// </summary>
    Task<SearchDataColumnsResponse> SearchDataColumnsAsync(
        Guid orgId, Guid recordId, Guid frameId, SearchDataColumnsRequest request,
        CancellationToken cancellationToken = default);
}
