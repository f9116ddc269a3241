using System;
using System.Collections.Generic;
using Renbetra.Catalog.Domain;

namespace ZentaNex.Commands.Export;

/// <summary>
/// A code list — the categorical universe underlying a <see cref="VariableRecord"/>.
/// </summary>
public sealed class CodeListRecord
{
    /// <summary>
    /// Matched against VariableRecord.CodeListId by StructuralRecord.GetCodeList.
    /// </summary>
    public Guid Id { get; init; }

    /// <summary>Human-readable name.</summary>
    public string? Name { get; init; }

    /// <summary>Free-text label, multilingual.</summary>
    public Dictionary<string, string> Label { get; init; } = new();

    /// <summary>The data type of the codes' notations.</summary>
    public DataType NotationType { get; init; }

    /// <summary>
    /// The allowed codes; missing-value codes are set apart by CodeRecord.IsMissing.
    /// </summary>
    public List<CodeRecord> Codes { get; init; } = new();
}
