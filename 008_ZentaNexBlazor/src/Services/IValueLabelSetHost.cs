using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Services;

/// <summary>
///     What a value-label-set editor needs from the place it is open in -- the scope its results are
///     filed under and the library that keeps reusable sets.
/// </summary>
public interface IValueLabelSetHost
{
    /// <summary>Files the finished set under this host's scope.</summary>
    Task<EntityResponse> AddSetAsync(
        Guid orgId, Guid recordId, DataFrameContext frame, EntityResponse set, CancellationToken cancellationToken = default);

    /// <summary>Names the scope a new value label set starts from.</summary>
    string ScopeName { get; }

    /// <summary>
    ///     Whether this host keeps a library at all.
    /// </summary>
    bool HasLibrary { get; }

    /// <summary>The library sets.</summary>
    IReadOnlyList<EntityResponse> GetLibrarySets();

    /// <summary>Saves a set to the library.</summary>
    Task SaveToLibraryAsync(EntityResponse @set);

    /// <summary>Opens a library set.</summary>
    Task OpenInLibraryAsync(Guid setId);
}
