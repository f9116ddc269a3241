/*
 * Immutable records carry export status, blockers with optional settings fixes, and the check,
 * write and overwrite state of a dataset export.
 */
using Renbetra.Data.CommandContracts;
using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Blazor.Components.Export;

public sealed record ExportStatus(
    ExportPhase Phase,
    bool CanExport,
    string Text);

/// <summary>
/// Apply receives the export settings it acts on.
/// </summary>
public sealed record ExportFix(
    string Label,
    Action<DatasetExportSettings> Apply);

/// <summary>
/// Column and Fix may each be null.
/// </summary>
public sealed record ExportBlocker(
    int? Column,
    string Name,
    string Code,
    string Message,
    ExportFix? Fix);

public sealed record ExportState(
    bool Checking,
    DatasetExportReport? Report,
    Exception? PrepareError,
    bool Writing,
    bool Done,
    Exception? WriteError,
    string? TargetFileName,
    bool TargetExists,
    bool Overwrite);
