using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Edits;
using GeoJSON.Text.Feature;

namespace ZentaNex.Blazor.Services
{
    /// <summary>
    ///     Builds <see cref="IEditCommand"/>s that change metadata properties on an <see cref="EntityResponse"/>.
    ///     The caller applies a command with <see cref="IEditCommand.Execute"/> and takes it back with
    ///     <see cref="IEditCommand.Revert"/>.
    /// </summary>
    public interface IEditMetadataPropertyService
    {
        /// <summary>
        ///     Edits a single-valued string property.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value.</param>
        IEditCommand EditPropertyString(EntityResponse entity, PropertyString property, string value);

        /// <summary>
        ///     Edits a single-valued boolean property.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyBool(EntityResponse entity, PropertyBool property, bool? value);

        /// <summary>
        ///     Replaces the whole per-language map of a language-string property.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="values">The complete set of values, keyed by language.</param>
        IEditCommand EditPropertyLangStringCollection(
            EntityResponse entity, PropertyLangStringCollection property, Dictionary<string, string> values);

        /// <summary>
        ///     Edits a single-valued <see cref="PropertyUrl"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyUrl(EntityResponse entity, PropertyUrl property, string? value);


        /// <summary>
        ///     Edits a single-valued <see cref="PropertyDateTimeOffset"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyDateTimeOffset(EntityResponse entity, PropertyDateTimeOffset property, DateTimeOffset? value);

        /// <summary>
        ///     Edits a single-valued <see cref="PropertyInt32"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyInt32(EntityResponse entity, PropertyInt32 property, int? value);

        /// <summary>
        ///     Edits a single-valued <see cref="PropertyInt64"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyInt64(EntityResponse entity, PropertyInt64 property, long? value);

        /// <summary>
        ///     Edits a single-valued <see cref="PropertyEntityReference"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The referenced entity; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyEntityReference(EntityResponse entity, PropertyEntityReference property, EntityResponse? value);

        /// <summary>
        ///     Edits a repeatable <see cref="PropertyEntityReferenceCollection"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The referenced entities.</param>
        IEditCommand EditPropertyEntityReferenceCollection(EntityResponse entity, PropertyEntityReferenceCollection property, List<EntityResponse> value);

        /// <summary>
        ///     Edits a single-valued ISO 8601 property.
        ///     For DateTimeOffset properties, use <see cref="EditPropertyDateTimeOffset"/> instead.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property.</param>
        /// <param name="value">The new value; <c>null</c> clears the stored value.</param>
        IEditCommand EditPropertyIso8601(EntityResponse entity, PropertyIso8601 property, Iso8601TemporalExpression? value);

        /// <summary>
        ///     Edits a single-valued <see cref="PropertyGeo"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property to edit.</param>
        /// <param name="value">The new GeoJSON feature (pass <see langword="null"/> to clear).</param>
        IEditCommand EditPropertyGeo(EntityResponse entity, PropertyGeo property, Feature? value);

        /// <summary>
        ///     Edits a repeatable <see cref="PropertyGeoCollection"/>.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property to edit.</param>
        /// <param name="value">The List of GeoJSON features</param>
        IEditCommand EditPropertyGeoCollection(EntityResponse entity, PropertyGeoCollection property, List<Feature> value);

        /// <summary>
        ///     Stores a property again without applying a new value.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property to re-store.</param>
        IEditCommand ResaveProperty(EntityResponse entity, MetapropertyBase property);

        /// <summary>
        ///     Edits a metadata property by applying its value through the supplied action.
        /// </summary>
        /// <param name="entity">The entity whose property is being edited.</param>
        /// <param name="property">The property the value lives on.</param>
        /// <param name="applyValue">Puts the value on the property.</param>
        IEditCommand EditPropertyValue(EntityResponse entity, MetapropertyBase property, Action applyValue);
    }
}
