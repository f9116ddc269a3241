using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Renbetra.Data.Metadata;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>Desktop dataset-scoped value label sets via <see cref="DataFileService"/> and <see cref="LibraryService"/>.</summary>
/// <remarks>
/// Wires <see cref="IValueLabelSetHost"/> to local file state: <see cref="DataFileService"/> for the open dataset
/// cache and catalog client, <see cref="LibraryService"/> for promotion into the local library, and
/// <see cref="ShellMenuCoordinator"/> / navigation for opening sets in their library editor.
/// </remarks>
public sealed class DesktopValueLabelSetHost : IValueLabelSetHost
{
    /// <summary>
    /// The host holds no state of its own; it forwards to these scoped services.
    /// </summary>
    private readonly DataFileService dataFileService;
    private readonly LibraryService libraryService;
    private readonly EditService editService;
    private readonly IEditMetadataPropertyService edits;
    private readonly ShellMenuCoordinator menuCoordinator;
    private readonly MetadataContext metadataContext;

    /// <summary>Creates a desktop host using the same services as other local dataset editors.</summary>
    /// <param name="dataFileService">Open file state and local catalog client.</param>
    /// <param name="libraryService">Promotion target for set copies.</param>
    /// <param name="editService">Undo/redo wrapper for dataframe property edits.</param>
    /// <param name="edits">Local property updates refreshed in the UI.</param>
    /// <param name="menuCoordinator">Shell navigation to library pages.</param>
    /// <param name="metadataContext">Metadata context used to resolve set labels.</param>
    public DesktopValueLabelSetHost(
        DataFileService dataFileService,
        LibraryService libraryService,
        EditService editService,
        IEditMetadataPropertyService edits,
        ShellMenuCoordinator menuCoordinator,
        MetadataContext metadataContext)
    {
        this.dataFileService = dataFileService;
        this.libraryService = libraryService;
        this.editService = editService;
        this.edits = edits;
        this.menuCoordinator = menuCoordinator;
        this.metadataContext = metadataContext;
    }

    /// <summary>Scope label shown in the value label set card beside the media type.</summary>
    public string ScopeName => "file";

    /// <summary>Desktop always has a writable library.</summary>
    public bool HasLibrary => true;

    /// <summary>
    /// Persists a new dataset-scoped value label set.
    /// </summary>
    /// <param name="orgId">Unused placeholder; the file session is local.</param>
    /// <param name="recordId">Unused placeholder; the dataset catalog record is implied by the open file.</param>
    /// <param name="frame">Frame that will reference the new set.</param>
    /// <param name="set">Complete set entity including value-label children.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The response cached in memory for immediate Blazor rendering.</returns>
    public Task<EntityResponse> AddSetAsync(
        Guid orgId,
        Guid recordId,
        DataFrameContext frame,
        EntityResponse set,
        CancellationToken cancellationToken = default)
    {
        // The set is stored first so the reference added below never points to a missing entity.
        dataFileService.AddValueLabelSet(set);
        var frameResponse = frame.Frame;
        // The frame keeps its value label sets in one reference collection property, found by its
        // URI.
        var valueLabelReferences = frameResponse.Properties
            .Select(property => property.Value)
            .OfType<PropertyEntityReferenceCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#valueLabels");
        // A frame with no such property gets an empty one added before the edit, so the edit has a
        // target.
        if (valueLabelReferences is null)
        {
            valueLabelReferences = new PropertyEntityReferenceCollection("https://datadocumentation.org/ns/datadoc#valueLabels")
            {
                Values = []
            };
            frameResponse.Properties.Add(new EntityProperty
            {
                Etag = string.Empty,
                UserEditable = true,
                Value = valueLabelReferences
            });
        }

        // A local copy is captured so the closure refers to a non-null collection.
        var editableReferences = valueLabelReferences;
        // The change goes through the edit service so it can be undone and redone.
        editService.Execute(edits.EditPropertyValue(frameResponse, editableReferences, () =>
        {
            editableReferences.Values ??= [];
            // The duplicate check keeps a replayed edit from adding the same reference twice.
            if (!editableReferences.Values.Any(reference => reference.Value == set.Id))
            {
                editableReferences.Values.Add(new EntityRef(
                    set.Id, "https://datadocumentation.org/ns/datadoc#ValueLabels"));
            }
        }));
        // The same response is returned at once; nothing here awaits I/O.
        return Task.FromResult(set);
    }

    /// <summary>Global value label sets already stored in the open file's library.</summary>
    /// <returns>ValueLabels entities ordered by label.</returns>
    public IReadOnlyList<EntityResponse> GetLibrarySets()
        => libraryService.GetByShapeUri("https://datadocumentation.org/ns/datadoc#ValueLabels");

    /// <summary>
    /// Copies a dataset-scoped set into the library with a promoted primary label.
    /// </summary>
    /// <param name="set">Dataset-scoped set to copy.</param>
    /// <returns>A task that completes when the copy is stored.</returns>
    public Task SaveToLibraryAsync(EntityResponse set)
    {
        // The copy is labelled with the set's display name in the record's first language, or
        // English when no record or language exists.
        var label = ValueLabelSets.DisplayName(set, metadataContext);
        var record = dataFileService.CatalogRecord;
        var lang = record?.Languages?.FirstOrDefault() ?? "en";
        // Value labels are passed as a resolved lookup so the copy carries the labels themselves,
        // not references to the original set.
        var copy = ValueLabelSets.Copy(
            set,
            label,
            lang,
            set.GetValueLabelLookup(metadataContext, null),
            metadataContext);
        // The copy is a separate library entity; the dataset-scoped set stays as it is.
        libraryService.Add(copy);
        return Task.CompletedTask;
    }

    /// <summary>Opens the given library set in the shell library page and editor.</summary>
    /// <param name="setId">Value label set id to open or highlight.</param>
    /// <returns>A task that completes after navigation is requested.</returns>
    public Task OpenInLibraryAsync(Guid setId)
        => menuCoordinator.ExecuteAsync(new MenuCommand(
            MenuCommandId.LibraryOpen, "valueLabelSets", setId));
}
