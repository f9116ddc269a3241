/*
 * Immutable result types for missing-value conversion toward a WriterMissingTarget: one
 * MissingValueColumnReport per column, with its field indexes, source column, name and mappings,
 * gathered into a MissingValueConversionReport along with any issues and a CanWrite flag.
 */
using System;
using System.Collections.Generic;

namespace Renbetra.Sasquatch;

/// <summary>
/// PrimaryFieldIndex is -1 when the issue is not given a field index.
/// </summary>
public sealed record MissingValueConversionIssue(
    string Code,
    string Message,
    int PrimaryFieldIndex = -1);

public sealed class MissingValueColumnReport
{
    internal MissingValueColumnReport(
        int primary,
        int companion,
        int source,
        string name,
        bool containsSystemMissing,
        bool keepSeparate,
        MissingValueMapping[] mappings)
    {
        PrimaryFieldIndex = primary;
        CompanionFieldIndex = companion;
        SourceColumnIndex = source;
        Name = name;
        ContainsSystemMissing = containsSystemMissing;
        KeepSeparate = keepSeparate;
        // Array.AsReadOnly wraps the array rather than copying it, so later writes to the passed
        // array show through Mappings.
        Mappings = Array.AsReadOnly(mappings);
    }

    public int PrimaryFieldIndex { get; }

    public int CompanionFieldIndex { get; }

    public int SourceColumnIndex { get; }

    public string Name { get; }

    public bool ContainsSystemMissing { get; }

    public bool KeepSeparate { get; }

    public IReadOnlyList<MissingValueMapping> Mappings { get; }
}

public sealed class MissingValueConversionReport
{
    internal MissingValueConversionReport(
        WriterMissingTarget target,
        MissingValueColumnReport[] columns,
        MissingValueConversionIssue[] issues,
        bool canWrite)
    {
        Target = target;
        // Columns and Issues wrap the given arrays without copying them.
        Columns = Array.AsReadOnly(columns);
        Issues = Array.AsReadOnly(issues);
        CanWrite = canWrite;
    }

    public WriterMissingTarget Target { get; }

    public IReadOnlyList<MissingValueColumnReport> Columns { get; }

    public IReadOnlyList<MissingValueConversionIssue> Issues { get; }

    public bool CanWrite { get; }

    /// <summary>
    /// One shared instance with the Sas target, no columns, no issues and CanWrite set to true.
    /// </summary>
    public static MissingValueConversionReport Empty { get; } = new(
        WriterMissingTarget.Sas,
        [],
        [],
        true);
}
