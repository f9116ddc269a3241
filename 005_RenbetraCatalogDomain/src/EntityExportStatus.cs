/*
 * Declares four export states; the attached converter writes them to JSON by name.
 */
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum EntityExportStatus
{
    Queued,
    Creating,
    Ready,
    Failed
}
