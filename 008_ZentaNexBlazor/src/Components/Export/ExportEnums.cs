/*
 * Two enums: the stages of an export, from `Checking` to `Done` or `Failed`, and three severity
 * levels.
 */
namespace ZentaNex.Blazor.Components.Export;

public enum ExportPhase
{
    Checking,
    PrepareFailed,
    Blocked,
    NoTarget,
    Ready,
    Writing,
    Done,
    Failed
}

public enum ExportSeverity
{
    Block,
    Change,
    Note
}
