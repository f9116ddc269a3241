using System;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// A summarized entry for a single data column from data catalog search.
/// </summary>
public sealed record DataColumnSummary
{
    /// <summary>
    /// The ID of the CatalogEntry for the DataColumn.
    /// </summary>
    public required Guid Id { get; init; }

    /// <summary>
    /// The column name.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The column label.
    /// </summary>
    public string? Label { get; init; }

    /// <summary>
    /// The measure scale type.
    /// </summary>
    public Measure Measure { get; init; }

    /// <summary>
    /// The measure group type.
    /// </summary>
    public MeasureGroup MeasureGroup { get; init; }

    /// <summary>
    /// The one-based column order (ordinal) in the data frame.
    /// </summary>
    public int Index { get; init; }

    /// <summary>
    /// The number of valid values.
    /// </summary>
    public long? ValidCount { get; init; }

    /// <summary>
    /// The number of invalid values.
    /// </summary>
    public long? InvalidCount { get; init; }

    /// <summary>
    /// The ID of the CatalogEntry for the ValueLabelsSet.
    /// </summary>
    public Guid? ValueLabelsSetId { get; init; }

    /// <summary>
    /// The ID of the CatalogRecord.
    /// </summary>
    public Guid CatalogRecordId { get; init; }

    /// <summary>
    /// The ID of the DataFrame
    /// </summary>
    public Guid? DataFrameId { get; init; }
}
