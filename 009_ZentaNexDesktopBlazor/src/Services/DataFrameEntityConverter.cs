using System.Runtime.InteropServices;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Converts between the desktop dataset model and the single-dataframe helper context.
/// </summary>
public static class DataFrameEntityConverter
{
    /// <summary>
    /// Creates a dataframe helper context from a local dataset entity.
    /// </summary>
    /// <param name="dataset">The dataset entity.</param>
    /// <param name="activeProfiles">Active metadata profiles to store on the catalog record.</param>
    /// <param name="metadataContext">The metadata context used for label enrichment.</param>
    /// <returns>The helper context, catalog record, and the entity responses of the dataset graph.</returns>
    public static (DataFrameContext Context, CatalogRecord Record, List<EntityResponse> StoredResponses)
        Convert(
            DatasetEntity dataset,
            List<string> activeProfiles,
            MetadataContext metadataContext)
    {
        // Every entity reachable from the dataset becomes one response keyed by its Uuid;
        // ToDictionary throws if the graph yields the same Uuid twice.
        var graphEntities = MetadataDocumentSerializer.CollectEntities(dataset);
        var responsesById = graphEntities.ToDictionary(e => e.Uuid, CreateEntityResponse);

        // Only the first dataframe is edited; First throws when the dataset has none.
        var frame = dataset.DataFrames.First();
        var datasetResponse = responsesById[dataset.Uuid];
        var frameResponse = responsesById[frame.Uuid];
        // Column and value label responses are taken from the shared dictionary, so edits to them
        // are the same objects the returned response list holds.
        var columnResponses = frame.Columns
            .Select(c => responsesById[c.Uuid])
            .ToList();
        var valueLabelResponses = frame.ValueLabels
            .Select(v => responsesById[v.Uuid])
            .ToList();

        var context = new DataFrameContext(
            frameResponse,
            columnResponses,
            valueLabelResponses,
            metadataContext)
        {
            Dataset = datasetResponse,
            EntitiesById = responsesById
        };

        // The record is built in memory only, so the id and slug are placeholders; languages fall
        // back to English when the frame declares none.
        var record = new CatalogRecord
        {
            Id = Guid.CreateVersion7(),
            Slug = "slug",
            Languages = frame.Languages ?? ["en"],
            ActiveMetadataProfiles = activeProfiles,
            RootEntity = datasetResponse
        };

        // The returned list holds every graph response, not only the frame's, so a later sync can
        // rebuild the whole graph from it.
        return (context, record, responsesById.Values.ToList());
    }

    /// <summary>
    /// Applies editable dataframe values back onto an existing local dataset entity.
    /// </summary>
    /// <param name="context">The dataframe context containing edited values.</param>
    /// <param name="datasetResponse">The edited dataset response.</param>
    /// <param name="entity">The local dataset entity to update.</param>
    /// <param name="storedEntities">The complete known responses, including values restored from storage.</param>
    public static void SyncContextToDatasetEntity(
        DataFrameContext context,
        EntityResponse datasetResponse,
        DatasetEntity entity,
        IReadOnlyCollection<EntityResponse> storedEntities)
    {
        // Stored responses come first and the edited ones overwrite them by id, so edited values
        // win over restored ones.
        var responses = storedEntities.ToDictionary(item => item.Id);
        responses[datasetResponse.Id] = datasetResponse;
        responses[context.Frame.Id] = context.Frame;
        foreach (var response in context.Columns)
        {
            responses[response.Id] = response;
        }

        foreach (var response in context.ValueLabels)
        {
            responses[response.Id] = response;
        }

        // The graph is rebuilt from the merged responses rather than patching the local entity
        // piece by piece.
        var restoredEntities = MetadataEntityGraphHydration.CreateEntityGraph(responses.Values);
        if (!restoredEntities.TryGetValue(datasetResponse.Id, out var restored)
            || restored is not DatasetEntity dataset)
            throw new InvalidOperationException($"Dataset entity '{datasetResponse.Id}' was not restored.");

        // These ids separate the dataset's own graph from everything else that was restored.
        var graphEntityIds = MetadataDocumentSerializer.CollectEntities(dataset)
            .Select(item => item.Uuid)
            .ToHashSet();

        // Dataset properties are applied onto the existing entity so its identity is kept, while
        // frames and distributions are replaced wholesale.
        ApplyResponseToEntity(datasetResponse, entity);
        entity.DataFrames = dataset.DataFrames;
        entity.Distributions = dataset.Distributions;
        // Entities outside the dataset graph, such as library sets, are kept as related entities
        // so they survive the round trip.
        entity.RelatedEntities = restoredEntities.Values
            .Where(item => !graphEntityIds.Contains(item.Uuid))
            .ToList();
    }

    /// <summary>When the resource has exactly one table, order-0 Dublin Core title is copied on the single <see cref="DataFrameEntity.Label"/>.</summary>
    /// <param name="dataset">Dataset entity graph mutated in memory after a write.</param>
    /// <param name="datasetResponse">Resource row whose <c>dc:title</c> property should be mirrored.</param>
    /// <param name="metadataContext">Metadata context used to resolve localized property values.</param>
    public static void MirrorTitleToSingleTable(
        DatasetEntity dataset,
        EntityResponse datasetResponse,
        MetadataContext metadataContext)
    {
        // With zero or several tables there is no single table to name, so nothing changes.
        if (dataset.DataFrames.Count != 1)
        {
            return;
        }

        // The label is used when no title exists; an empty map means nothing is mirrored.
        var candidates = datasetResponse.GetTitle(metadataContext)
                         ?? datasetResponse.GetLabel(metadataContext)
                         ?? new Dictionary<string, string>();
        // Blank language entries are dropped, so a title such as {en: "Survey", de: " "} becomes
        // {en: "Survey"}.
        var title = candidates
            .Where(entry => !string.IsNullOrWhiteSpace(entry.Value))
            .ToDictionary(entry => entry.Key, entry => entry.Value);
        // An all-blank title leaves the existing table label untouched.
        if (title.Count == 0)
        {
            return;
        }

        dataset.DataFrames[0].Label = title;
    }

    private static EntityResponse CreateEntityResponse(Entity entity)
    {
        // One timestamp is shared so the entity and all its properties report the same creation
        // and update time.
        var now = DateTime.UtcNow;
        return new EntityResponse
        {
            Id = entity.Uuid,
            ShapeUri = MetadataShapeUris.GetShapeUri(entity),
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            Properties = entity.Properties
                .Select(property => new EntityProperty
                {
                    CreatedAt = now,
                    UpdatedAt = now,
                    Etag = string.Empty,
                    UserEditable = true,
                    Value = MetapropertySerialization.Clone(property)
                })
                .ToList()
        };
    }

    private static void ApplyResponseToEntity(EntityResponse response, Entity entity)
        => MetadataEntityPropertyApplicator.ApplyEntityResponseProperties(
            entity, response.Properties.Select(entityProperty => entityProperty.Value));
}
