using System.Text.Json;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data;
using Renbetra.Data.Metadata;
using Renbetra.Figures;
using Serilog;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Per-document store for the analysis items (figures and workbooks) in a single Blazor circuit.
/// Working copies live here in memory until the document is saved, at which point
/// <see cref="SerializeOrNull"/> produces the custom-metadata payload.
/// </summary>
public sealed class AnalysisStateStore
{
    public const string MetadataKey = "datadoc-analysis";
    public const int CurrentVersion = 1;

    public AnalysisState State { get; private set; } = new();

    /// <summary>True once the document's analysis state has been read (or confirmed absent).</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>True when the saved state could not be parsed; editing and overwrite-on-save are disabled.</summary>
    public bool IsReadOnly { get; private set; }

    /// <summary>Human-readable warning describing why the state was not loaded.</summary>
    public string? LoadWarning { get; private set; }

    public event EventHandler? Changed;

    public async Task LoadAsync(string parquetFileName)
    {
        string? json;
        try
        {
            // The metadata read runs on the thread pool so the circuit stays responsive while the
            // file is read.
            json = await Task.Run(() => RenbetraParquetMetadata.ReadValueAsync(parquetFileName, MetadataKey));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not read analysis state from {ParquetFileName}", parquetFileName);
            // A failed read leaves nothing to preserve, so the state is read-only and empty.
            // IsLoaded is still set so the UI can show the warning.
            State = new AnalysisState();
            _preservedJson = null;
            IsReadOnly = true;
            LoadWarning = "Figures and workbooks could not be read from the file. Reopen the document to retry.";
            IsLoaded = true;
            Changed?.Invoke(this, EventArgs.Empty);
            return;
        }

        LoadJson(json);
    }

    /// <summary>Loads the document's analysis state from its stored JSON payload.</summary>
    public void LoadJson(string? json)
    {
        // Every field is reset before parsing, so a failed parse never leaves items from a
        // previously loaded document behind.
        State = new AnalysisState();
        _preservedJson = null;
        IsReadOnly = false;
        LoadWarning = null;
        IsLoaded = true;

        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                var parsed = JsonSerializer.Deserialize<AnalysisState>(json, MetapropertySerialization.JsonOptions)
                             ?? throw new JsonException("The analysis state is null.");

                // Any version other than CurrentVersion, newer or older, goes through the
                // read-only preserve path rather than being partly loaded.
                if (parsed.Version != CurrentVersion)
                    throw new JsonException($"Analysis state version {parsed.Version} is not supported by this build.");

                // Items without an entity are dropped here, which lets ReferencedGeoJsonFileIds
                // and callers read item.Entity without null checks. A null Items list becomes
                // empty.
                parsed.Items = (parsed.Items ?? []).Where(item => item?.Entity is not null).ToList();
                State = parsed;
            }
            catch (JsonException ex)
            {
                // Keep the raw text so SerializeOrNull can write it back unchanged; saving must
                // not drop data this build cannot read.
                _preservedJson = json;
                IsReadOnly = true;
                LoadWarning = "Figures and workbooks could not be loaded and will be preserved when saving. " + ex.Message;
                Log.Warning(ex, "Could not parse analysis state");
            }
        }

        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// JSON payload to add to the parquet's custom metadata, or null when the document has no
    /// analysis items — in which case any existing entry should be removed at save time.
    /// </summary>
    public string? SerializeOrNull()
    {
        // Read-only state returns the preserved payload even when items look empty. After a read
        // failure in LoadAsync it is null, so the save removes nothing only if the caller treats
        // null the same way.
        if (IsReadOnly)
            return _preservedJson;

        // No items yields null rather than an empty state, so the save removes the metadata entry
        // instead of writing an empty list.
        if (State.Items.Count == 0)
            return null;

        return JsonSerializer.Serialize(State, MetapropertySerialization.JsonOptions);
    }

    /// <summary>Clears all analysis state; called when a new dataset replaces the document.</summary>
    public void Reset()
    {
        State = new AnalysisState();
        // Unlike LoadJson, this marks the state as not loaded, since no document has been read
        // yet.
        IsLoaded = false;
        IsReadOnly = false;
        LoadWarning = null;
        _preservedJson = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // JSON that failed to parse on load, written back verbatim so analysis data is never lost.
    private string? _preservedJson;

    private void EnsureWritable()
    {
        if (IsReadOnly)
            throw new InvalidOperationException(LoadWarning ?? "The analysis state is read-only.");
    }

    public AnalysisItem AddFigure() => AddFigure(definition: null, "Untitled figure");

    /// <param name="definition">Optional initial figure definition (e.g. a histogram of a picked column).</param>
    public AnalysisItem AddFigure(FigureDefinition? definition, string label)
    {
        // Adding is blocked while read-only; otherwise a later save would emit the preserved JSON
        // and silently discard the new item.
        EnsureWritable();

        var entity = CreateEntity("https://datadocumentation.org/ns/datadoc#Figure", label);
        if (definition is not null)
        {
            var prop = new PropertyFigureDefinition("https://datadocumentation.org/ns/datadoc#definition") { Value = definition };
            entity.Properties.Add(new EntityProperty { Etag = string.Empty, UserEditable = true, Value = prop });
        }

        var item = new AnalysisItem
        {
            Id = entity.Id,
            Kind = AnalysisItemKind.Figure,
            ModifiedAt = DateTimeOffset.UtcNow,
            Entity = entity,
        };

        State.Items.Add(item);
        Changed?.Invoke(this, EventArgs.Empty);
        return item;
    }

    public AnalysisItem AddWorkbook()
    {
        EnsureWritable();

        var entity = CreateEntity("https://datadocumentation.org/ns/datadoc#Workbook", "Untitled workbook");
        var prop = new PropertyWorkbookDefinition("https://datadocumentation.org/ns/datadoc#definition")
        {
            Value = WorkbookDefinition.CreateSeed("Untitled workbook"),
        };
        entity.Properties.Add(new EntityProperty { Etag = string.Empty, UserEditable = true, Value = prop });

        var item = new AnalysisItem
        {
            Id = entity.Id,
            Kind = AnalysisItemKind.Workbook,
            ModifiedAt = DateTimeOffset.UtcNow,
            Entity = entity,
        };

        State.Items.Add(item);
        Changed?.Invoke(this, EventArgs.Empty);
        return item;
    }

    public AnalysisItem? GetById(Guid itemId) => State.Items.FirstOrDefault(item => item.Id == itemId);

    /// <summary>
    /// Ids of staged GeoJSON files referenced by any figure in the state — both the item's
    /// primary figure entity and child figures (small multiples).
    /// </summary>
    public HashSet<Guid> ReferencedGeoJsonFileIds()
    {
        var ids = new HashSet<Guid>();
        foreach (var item in State.Items)
        {
            // The primary entity is checked together with the child panels, so a GeoJSON file used
            // only by one small-multiple panel still counts as referenced.
            var figures = item.ChildFigures.Prepend(item.Entity);
            foreach (var fig in figures)
                foreach (var prop in fig.Properties.Select(p => p.Value).OfType<PropertyFigureDefinition>())
                    if (prop.Value?.GeoJsonFileId is { } geoJsonFileId)
                        ids.Add(geoJsonFileId);
        }
        return ids;
    }

    /// <summary>
    /// Remove skips EnsureWritable, and Changed fires only when something was actually removed.
    /// </summary>
    public void Remove(Guid itemId)
    {
        if (State.Items.RemoveAll(item => item.Id == itemId) > 0)
            Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An unknown id is ignored with no event.
    /// </summary>
    public void Touch(Guid itemId)
    {
        var item = GetById(itemId);
        if (item is null)
            return;

        item.ModifiedAt = DateTimeOffset.UtcNow;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private static EntityResponse CreateEntity(string shapeUri, string label)
    {
        var now = DateTime.UtcNow;
        var labelProp = new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label")
        {
            Values = new Dictionary<string, string> { ["en"] = label },
        };

        return new EntityResponse
        {
            Id = Guid.CreateVersion7(),
            ShapeUri = shapeUri,
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            Properties =
            [
                new EntityProperty
                {
                    CreatedAt = now,
                    UpdatedAt = now,
                    Etag = string.Empty,
                    UserEditable = true,
                    Value = labelProp,
                },
            ],
        };
    }
}

/// <summary>The analysis items attached to a document, persisted as one JSON blob.</summary>
public sealed class AnalysisState
{
    public int Version { get; set; } = AnalysisStateStore.CurrentVersion;

    public List<AnalysisItem> Items { get; set; } = [];
}

/// <summary>
/// One saved analysis output — a figure or a workbook, persisted with its entity.
/// </summary>
public sealed class AnalysisItem
{
    public Guid Id { get; set; }

    public AnalysisItemKind Kind { get; set; }

    public DateTimeOffset ModifiedAt { get; set; }

    public required EntityResponse Entity { get; set; }

    /// <summary>
    /// Child figures for composite items — small-multiple panels produced by grouping a column
    /// (e.g. one map panel per election year). Empty for ordinary single-figure items.
    /// </summary>
    public List<EntityResponse> ChildFigures { get; set; } = [];
}
