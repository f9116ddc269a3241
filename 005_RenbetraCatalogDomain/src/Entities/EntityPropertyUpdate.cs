/*
 * Update payload for one property: a new Value, read and written through MetapropertyConverter,
 * plus an optional Etag.
 */
using System.Text.Json.Serialization;
using Renbetra.Catalog.Domain.Serialization;

namespace Renbetra.Catalog.Domain.Entities
{
    public class EntityPropertyUpdate
    {
        public string? Etag { get; set; }


        [JsonConverter(typeof(MetapropertyConverter))]
        public required MetapropertyBase Value { get; set; }
    }
}
