using Renbetra.Figures;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// A GeoJSON file offered as a figure's geography in the dialog's file picker.
/// </summary>
public sealed record FigureGeoJsonPick(Guid FileId, string Name);

/// <summary>
/// The data a figure is drawn from: a frame and/or a file, with a display name.
/// </summary>
public sealed class FigureDataSourceInfo
{
    /// <summary>
    /// Either id may be null; which combination a host returns is up to the implementation.
    /// </summary>
    public Guid? FrameId { get; init; }

    public Guid? FileId { get; init; }

    public string Name { get; init; }
}

public interface IFigureDataService
{
    Task<FigureDataSourceInfo> LoadDataSourceAsync(Guid orgId, Guid recordId, Guid fileEntityId, CancellationToken cancellationToken = default);

    Task<FigureComputeResult> ComputeAsync(Guid orgId, Guid recordId, Guid fileId, FigureComputeRequest request, CancellationToken cancellationToken = default);

    Task<string> LoadGeoJsonTextAsync(Guid orgId, Guid recordId, Guid fileEntityId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Whether <see cref="PickLocalGeoJsonAsync"/> is available in this host. False by default.
    /// </summary>
    bool CanPickLocalGeoJson => false;

    /// <summary>
    /// Lets the user pick a local GeoJSON file. By default returns null.
    /// </summary>
    Task<FigureGeoJsonPick?> PickLocalGeoJsonAsync(CancellationToken cancellationToken = default) => Task.FromResult<FigureGeoJsonPick?>(null);
}
