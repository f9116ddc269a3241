using System;
using System.Collections.Generic;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Commands.Export;

/// <summary>
/// A variable: one column of a data file.
/// </summary>
public sealed class VariableRecord
{
    /// <summary>
    /// Identifier of the variable.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>
    /// Column name; empty rather than null when unset.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Free-text label, multilingual.</summary>
    public Dictionary<string, string> Label { get; init; } = new();

    /// <summary>Free-text description, multilingual.</summary>
    public Dictionary<string, string> Description { get; init; } = new();

    /// <summary>Free-text concept, multilingual.</summary>
    public Dictionary<string, string> Concept { get; init; } = new();

    /// <summary>The data type.</summary>
    public DataType DataType { get; init; }

    /// <summary>Order within the column layout.</summary>
    public int Index { get; init; }

    /// <summary>Whether the column may hold nulls.</summary>
    public bool? Nullable { get; init; }

    /// <summary>
    /// Level of measurement; null when not recorded.
    /// </summary>
    public LevelOfMeasurement? LevelOfMeasurement { get; init; }
    /// <summary>
    /// Role of the variable; null when not recorded.
    /// </summary>
    public VariableRole? Role { get; init; }
    /// <summary>
    /// Geographic role; null for columns without one.
    /// </summary>
    public GeographicRole? GeographicRole { get; init; }

    /// <summary>Unit of the data ("years", "kg", "&#181;mol/L").</summary>
    public string? Unit { get; init; }

    /// <summary>The code list of the variable, where it has one.</summary>
    public Guid? CodeListId { get; init; }

    /// <summary>The missing-values code list, or null if there is none.</summary>
    public Guid? MissingValuesCodeListId { get; init; }

    /// <summary>
    /// Summary statistics computed across the variable's full distribution.
    /// </summary>
    public SummaryStatistics? Statistics { get; init; }
}
