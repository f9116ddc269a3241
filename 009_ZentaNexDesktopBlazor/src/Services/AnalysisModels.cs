/*
 * Enumerations shared by analysis services: item kinds, save outcomes, file-opening phases and
 * curation run states. Only AnalysisItemKind carries a JSON converter, so it is written as the
 * strings "figure" and "workbook".
 */
using System.Text.Json.Serialization;

namespace ZentaNex.DesktopBlazor.Services;

[JsonConverter(typeof(JsonStringEnumConverter<AnalysisItemKind>))]
public enum AnalysisItemKind
{
    [JsonStringEnumMemberName("figure")]
    Figure,
    [JsonStringEnumMemberName("workbook")]
    Workbook
}

public enum DocumentSaveOutcome
{
    Saved,
    NoDocument,
    Busy,
    Failed
}

public enum FileOpeningPhase
{
    ReadingMetadata,
    AwaitingImportChoices,
    ConvertingData,
    PreparingVariables
}

public enum CurationRunResult
{
    NotStarted,
    Completed,
    Cancelled,
    Failed
}

public enum CurationTestRunState
{
    NotRun,
    Completed,
    Failed
}

public enum CurationRunActivityKind
{
    Info,
    CheckStarted,
    CheckPassed,
    CheckFindings,
    CheckFailed,
    CancelRequested
}
