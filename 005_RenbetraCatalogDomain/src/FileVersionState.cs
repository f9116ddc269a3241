using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// Workflow state for a logical catalog file and its current version. The version state records both
/// the byte phase and whether a fresh processing pipeline has been handed off for those bytes.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<FileVersionState>))]
public enum FileVersionState
{
    /// <summary>
    /// Values are explicit so the stored numbers survive reordering, but JSON carries the names.
    /// </summary>
    Uploading = 0,
    Processing = 1,
    Ready = 2,
    Failed = 3
}
