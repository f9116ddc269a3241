/*
 * Bundles a data frame entity with its columns, value labels and metadata context, along with an
 * optional dataset, distribution and related frames, so callers can look up entities and walk the
 * data files of a nested tree. Each positional parameter is copied into an explicit backing field,
 * and every property has an init accessor, so a `with` copy can replace any part. DataFiles yields
 * this frame first and then its additional frames, unless HasDataFile is false. DataFilesInTree
 * recurses through Members and pairs each file with the context that owns it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.Data.Metadata.EntityHelpers;

public record DataFrameContext(
    EntityResponse Frame,
    IReadOnlyList<EntityResponse> Columns,
    IReadOnlyList<EntityResponse> ValueLabels,
    MetadataContext MetadataContext
)
{
    private readonly EntityResponse? _frame = Frame;
    private readonly IReadOnlyList<EntityResponse> _columns = Columns;
    private readonly IReadOnlyList<EntityResponse> _valueLabels = ValueLabels;
    private readonly MetadataContext _metadataContext = MetadataContext;
    /// <summary>
    /// Starts as an empty map, so GetEntityById on a context built without one returns null instead
    /// of failing.
    /// </summary>
    private readonly IReadOnlyDictionary<Guid, EntityResponse> _valueLabelItemsById = new Dictionary<Guid, EntityResponse>();
    private readonly EntityResponse? _dataset;
    private readonly IReadOnlyDictionary<Guid, EntityResponse> _entitiesById = new Dictionary<Guid, EntityResponse>();
    private readonly EntityResponse? _distribution;
    private readonly bool _describesDataset;
    /// <summary>
    /// Defaults to true, so DataFiles includes this frame unless a caller sets the flag to false.
    /// </summary>
    private readonly bool _hasDataFile = true;
    private readonly IReadOnlyList<DataFrameContext> _additionalFrames = Array.Empty<DataFrameContext>();
    private readonly IReadOnlyList<DataFrameContext> _members = Array.Empty<DataFrameContext>();
    /// <summary>
    /// A single registry is built lazily on first use and shared by every context that does not set
    /// Vocabularies through init.
    /// </summary>
    private static readonly Lazy<Metadata.Vocabularies.VocabularyRegistry> BundledOnly = new(() => new Metadata.Vocabularies.VocabularyRegistry());
    private readonly Renbetra.Data.Metadata.Vocabularies.VocabularyRegistry _vocabularies = BundledOnly.Value;

    public EntityResponse? Frame { get => _frame; init => _frame = value; }
    public IReadOnlyList<EntityResponse> Columns { get => _columns; init { _columns = value; _columnsByName = null; } }
    public IReadOnlyList<EntityResponse> ValueLabels { get => _valueLabels; init => _valueLabels = value; }
    public MetadataContext MetadataContext { get => _metadataContext; init => _metadataContext = value; }

    public IReadOnlyDictionary<Guid, EntityResponse> ValueLabelItemsById { get => _valueLabelItemsById; init => _valueLabelItemsById = value; }
    public EntityResponse? Dataset { get => _dataset; init => _dataset = value; }
    public IReadOnlyDictionary<Guid, EntityResponse> EntitiesById { get => _entitiesById; init => _entitiesById = value; }
    /// <summary>
    /// A dataset, when present, takes precedence over the frame for descriptive text.
    /// </summary>
    public EntityResponse? DescriptiveEntity => Dataset ?? Frame;
    public EntityResponse? Distribution { get => _distribution; init => _distribution = value; }

    public bool DescribesDataset { get => _describesDataset; init => _describesDataset = value; }

    public bool HasDataFile { get => _hasDataFile; init => _hasDataFile = value; }
    public IReadOnlyList<DataFrameContext> AdditionalFrames { get => _additionalFrames; init => _additionalFrames = value; }

    public IEnumerable<DataFrameContext> DataFiles =>
        !HasDataFile ? [] : AdditionalFrames.Prepend(this);

    public IReadOnlyList<DataFrameContext> Members { get => _members; init => _members = value; }
    /// <summary>
    /// Example: group G with data file G and one member M whose additional frame is A yields (G,G),
    /// (M,M), (M,A), provided both G and M have HasDataFile set to true.
    /// </summary>
    public IEnumerable<(DataFrameContext Group, DataFrameContext Dataset)> DataFilesInTree =>
        DataFiles.Select(file => (this, file))
            .Concat(Members.SelectMany(member => member.DataFilesInTree));

    public Renbetra.Data.Metadata.Vocabularies.VocabularyRegistry Vocabularies { get => _vocabularies; init => _vocabularies = value; }

    public EntityResponse? GetEntityById(Guid id) =>
        EntitiesById.TryGetValue(id, out var entity) ? entity : null;

    private Dictionary<string, EntityResponse>? _columnsByName;
    /// <summary>
    /// The name index is built once on first call and cached; setting Columns through init on a copy
    /// clears the cache so the copy builds its own index.
    /// </summary>
    public EntityResponse? GetColumnByName(string name)
    {
        if (_columnsByName is null)
        {
            var map = new Dictionary<string, EntityResponse>();
            foreach (var col in this.Columns)
            {
                // TryAdd keeps the first column for a name, so a later column with the same name
                // cannot be found by this lookup.
                map.TryAdd(col.GetName(MetadataContext), col);
            }
            _columnsByName = map;
        }
        return _columnsByName.GetValueOrDefault(name);
    }

    /// <summary>
    /// Scans the list linearly and returns the first entry whose id matches, or null if none does.
    /// </summary>
    public EntityResponse? GetValueLabelsById(Guid id) =>
        this.ValueLabels.FirstOrDefault(v => v.Id == id);

    public long RecordCount => Frame.GetRecordCount(MetadataContext);

    public string FirstLabel
    {
        get
        {
            // Takes the first non-blank value of the dataset's label, or of the frame's label when
            // there is no dataset. If no such value exists, it falls back to the frame's first
            // label.
            var descriptiveLabel = DescriptiveEntity.GetLabel(MetadataContext)?.Values
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            return descriptiveLabel
                ?? Frame.GetFirstLabel(MetadataContext, "");
        }
    }
}
