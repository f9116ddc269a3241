using System.Text.Json.Serialization;
using Renbetra.Catalog.Domain.Serialization;

namespace Renbetra.Catalog.Domain.Entities
{
    /// <summary>
    /// One stored value with its audit fields; every field except Value and UserEditable is filled
    /// by the API rather than by the caller.
    /// </summary>
    public class EntityProperty
    {
        /// <summary>
        /// Set by the API when an HTTP PATCH add is accepted. Not user-supplied.
        /// Immutable under Create/UpdateEntity.
        /// </summary>
        public DateTime CreatedAt { get; set; }


        /// <summary>
        /// Set by the API on every property submission. Not user-supplied.
        /// Equal to CreatedAt for single-valued properties.
        /// </summary>
        public DateTime UpdatedAt { get; set; }


        /// <summary>
        /// Trusted API-to-API reference to an AgencyUsers.Id when the property was
        /// created via the API surface. Not user-supplied.
        /// Immutable under Create/UpdateEntity.
        /// </summary>
        public Guid? CreatedByUserId { get; set; }


        /// <summary>
        /// Set by the API on every property submission. Not user-supplied.
        /// </summary>
        public Guid? UpdatedByUserId { get; set; }


        /// <summary>
        /// Uppercase hex of md5(JSON.stringify(value)). Set by the API.
        /// </summary>
        public required string Etag { get; set; }


        /// <summary>
        /// The converter picks the concrete MetapropertyBase subtype when reading JSON, because an
        /// abstract base type cannot be deserialized directly.
        /// </summary>
        [JsonConverter(typeof(MetapropertyConverter))]
        public required MetapropertyBase Value { get; set; }


        /// <summary>
        /// Whether a user may change this property through the UI. Defaults to true,
        /// preserving the editability every existing/migrated property already has.
        /// Set to false when a property is system-owned — kept coherent from Software
        /// rather than by a human q:EditMetadataRule.
        /// </summary>
        public bool UserEditable { get; init; } = true;
    }
}
