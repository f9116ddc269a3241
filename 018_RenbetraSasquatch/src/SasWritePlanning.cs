namespace Renbetra.Sasquatch;

/// <summary>Caller-approved metadata for one SAS column.</summary>
public sealed class SasWriteColumnDefinition {
    /// <summary>Gets the declared byte width of a fixed character column.</summary>
    public int? StringWidth { get; init; }
    /// <summary>Gets the SAS column name.</summary>
    public string? Name { get; init; }
    /// <summary>Gets the SAS column label.</summary>
    public string? Label { get; init; }
    /// <summary>Gets the output format name.</summary>
    public string? Format { get; init; }
    /// <summary>Gets the output format width.</summary>
    public int? FormatWidth { get; init; }
    /// <summary>Gets the output format decimal precision.</summary>
    public int? FormatDecimals { get; init; }
    /// <summary>Gets the input-format name.</summary>
    public string? Informat { get; init; }
    /// <summary>Gets the declared input-format width.</summary>
    public int? InformatWidth { get; init; }
    /// <summary>Gets the declared input-format decimal precision.</summary>
    public int? InformatDecimals { get; init; }
    /// <summary>Gets a validated SAS7BCAT value-label declaration.</summary>
    public SasCatalogWriteFormat? ValueLabels { get; init; }
}

/// <summary>Caller-approved metadata for a written SAS dataset.</summary>
public sealed class SasWriteDefinition {
    /// <summary>Gets the SAS dataset name.</summary>
    public string? Name { get; init; }
    /// <summary>Gets the SAS dataset label.</summary>
    public string? Label { get; init; }
    /// <summary>Gets the dataset creation timestamp.</summary>
    public DateTime? Created { get; init; }
    /// <summary>Gets the dataset modification timestamp.</summary>
    public DateTime? Modified { get; init; }
    /// <summary>Gets column definitions keyed by logical column ordinal.</summary>
    public IReadOnlyDictionary<int, SasWriteColumnDefinition> Columns { get; init; } = new Dictionary<int, SasWriteColumnDefinition>();
}
