/*
 * Holds a JSON object's "dataset" string and "description" map; the map starts empty, so JSON
 * without "description" leaves it empty, not null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

internal sealed class SourceDatasetSerialization
{
    [JsonProperty("dataset")]
    public string? Dataset { get; set; }

    [JsonProperty("description")]
    public Dictionary<string, string> Description { get; set; } = new Dictionary<string, string>();
}
