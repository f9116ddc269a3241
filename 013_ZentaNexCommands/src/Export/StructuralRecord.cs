using System;
using System.Collections.Generic;
using System.Linq;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Structural metadata about a data file: its column layout and code lists.
/// </summary>
public sealed class StructuralRecord
{
    /// <summary>Identifier of this data file.</summary>
    public Guid FrameId { get; init; }

    /// <summary>Label by language-tag.</summary>
    public Dictionary<string, string> FrameLabel { get; init; } = new();

    /// <summary>
    /// Description by language-tag, reduced through the export language like the label.
    /// </summary>
    public Dictionary<string, string> FrameDescription { get; init; } = new();

    /// <summary>The number of records.</summary>
    public long RecordCount { get; init; }

    /// <summary>The data file's name.</summary>
    public string? FileName { get; init; }

    /// <summary>The data file's MIME type.</summary>
    public string? FileType { get; init; }

    /// <summary>The data file's size in bytes.</summary>
    public long? FileSize { get; init; }

    /// <summary>Languages of the dataset.</summary>
    public List<string> Languages { get; init; } = new();

    /// <summary>
    /// Variables in the column layout of the data file.
    /// </summary>
    public List<VariableRecord> Variables { get; init; } = new();

    /// <summary>Missing-reason columns.</summary>
    public List<VariableRecord> MissingReasonColumns { get; init; } = new();

    /// <summary>Code lists attached to this data file.</summary>
    public List<CodeListRecord> CodeLists { get; init; } = new();

    /// <summary>Resolves a variable's <see cref="VariableRecord.CodeListId"/> to its <see cref="CodeListRecord"/>.</summary>
    public CodeListRecord? GetCodeList(Guid? id) =>
        id is { } value ? CodeLists.FirstOrDefault(list => list.Id == value) : null;
}
