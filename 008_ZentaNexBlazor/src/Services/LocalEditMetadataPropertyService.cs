/*
 * Maps each kind of metadata property edit to an IEditCommand by building the matching
 * EditMetadataProperty command from the entity, the property and the new value; the service keeps
 * no state and leaves the edit itself to whoever runs the returned command.
 */
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Edits;
using GeoJSON.Text.Feature;

namespace ZentaNex.Blazor.Services
{
    public class LocalEditMetadataPropertyService : IEditMetadataPropertyService
    {
        /// <summary>
        /// Each typed method passes its three arguments straight through. The nullable parameters
        /// let callers pass null as the value, while the Url, Iso8601, Geo and the two collection
        /// methods declare non-nullable values.
        /// </summary>
        public IEditCommand EditPropertyString(EntityResponse entity, PropertyString property, string? value)
            => new EditMetadataPropertyString(entity, property, value);

        public IEditCommand EditPropertyBool(EntityResponse entity, PropertyBool property, bool? value)
            => new EditMetadataPropertyBool(entity, property, value);

        public IEditCommand EditPropertyLangStringCollection(EntityResponse entity, PropertyLangStringCollection property, Dictionary<string, string> values)
            => new EditMetadataPropertyLangStringCollection(entity, property, values);

        public IEditCommand EditPropertyUrl(EntityResponse entity, PropertyUrl property, string value)
            => new EditMetadataPropertyUrl(entity, property, value);

        public IEditCommand EditPropertyDateTimeOffset(EntityResponse entity, PropertyDateTimeOffset property, DateTimeOffset? value)
            => new EditMetadataPropertyDateTimeOffset(entity, property, value);

        public IEditCommand EditPropertyInt32(EntityResponse entity, PropertyInt32 property, int? value)
            => new EditMetadataPropertyInt32(entity, property, value);

        public IEditCommand EditPropertyInt64(EntityResponse entity, PropertyInt64 property, long? value)
            => new EditMetadataPropertyInt64(entity, property, value);

        public IEditCommand EditPropertyEntityReference(EntityResponse entity, PropertyEntityReference property, EntityResponse? value)
            => new EditMetadataPropertyEntityReference(entity, property, value);

        public IEditCommand EditPropertyEntityReferenceCollection(EntityResponse entity, PropertyEntityReferenceCollection property, List<EntityResponse>? value)
            => new EditMetadataPropertyEntityReferenceCollection(entity, property, value);

        public IEditCommand EditPropertyIso8601(EntityResponse entity, PropertyIso8601 property, Iso8601TemporalExpression value)
            => new EditMetadataPropertyIso8601(entity, property, value);

        public IEditCommand EditPropertyGeo(EntityResponse entity, PropertyGeo property, Feature value)
            => new EditMetadataPropertyGeo(entity, property, value);

        public IEditCommand EditPropertyGeoCollection(EntityResponse entity, PropertyGeoCollection property, List<Feature> value)
            => new EditMetadataPropertyGeoCollection(entity, property, value);

        /// <summary>
        /// Returns a NoOpEditCommand whatever the entity and property are, so a resave request
        /// still yields a command rather than null.
        /// </summary>
        public IEditCommand ResaveProperty(EntityResponse entity, MetapropertyBase property) => new NoOpEditCommand();

        /// <summary>
        /// Entity and property are ignored, and the GenericEditCommand wraps only applyValue, so
        /// the caller's delegate must already capture everything the edit needs.
        /// </summary>
        public IEditCommand EditPropertyValue(EntityResponse entity, MetapropertyBase property, Action applyValue)
            => new GenericEditCommand(applyValue);
    }
}
