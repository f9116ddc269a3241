/*
 * Concrete edit commands, one per metadata property type, each writing the value held by the base
 * class into its property when executed. Scalar types assign only when the value differs, while
 * collection, reference and geo types always overwrite. A null value clears the property, except
 * for the language string collection, which becomes empty.
 */
using Renbetra.Catalog.Domain.Entities;
using GeoJSON.Text.Feature;

namespace ZentaNex.Blazor.Edits;

public class EditMetadataPropertyString : EditMetadataPropertyBase<PropertyString, string?>

{
    public EditMetadataPropertyString(EntityResponse entity, PropertyString property, string? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        // string and nullable value types compare by value here, so setting the same text or
        // number again writes nothing.
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyBool : EditMetadataPropertyBase<PropertyBool, bool?>

{
    public EditMetadataPropertyBool(EntityResponse entity, PropertyBool property, bool? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyLangStringCollection : EditMetadataPropertyBase<PropertyLangStringCollection, Dictionary<string, string>?>
{
    public EditMetadataPropertyLangStringCollection(EntityResponse entity, PropertyLangStringCollection property, Dictionary<string, string>? values)
        : base(entity, property, values)
    {
    }

    public override void Execute()
    {
        // The dictionary is copied, so later changes to the caller's dictionary do not reach the
        // property; a null value yields an empty dictionary, not null.
        property.Values = new Dictionary<string, string>(value ?? []);
    }
}

public class EditMetadataPropertyUrl : EditMetadataPropertyBase<PropertyUrl, string?>

{
    public EditMetadataPropertyUrl(EntityResponse entity, PropertyUrl property, string? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyDateTimeOffset : EditMetadataPropertyBase<PropertyDateTimeOffset, DateTimeOffset?>

{
    public EditMetadataPropertyDateTimeOffset(EntityResponse entity, PropertyDateTimeOffset property, DateTimeOffset? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyInt32 : EditMetadataPropertyBase<PropertyInt32, int?>

{
    public EditMetadataPropertyInt32(EntityResponse entity, PropertyInt32 property, int? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyInt64 : EditMetadataPropertyBase<PropertyInt64, long?>
{
    public EditMetadataPropertyInt64(EntityResponse entity, PropertyInt64 property, long? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyEntityReference : EditMetadataPropertyBase<PropertyEntityReference, EntityResponse?>
{
    public EditMetadataPropertyEntityReference(EntityResponse entity, PropertyEntityReference property, EntityResponse? value)
        : base(entity, property, value)
    {
    }
    /// <summary>
    /// The reference is stored as the target entity's Id and ShapeUri, not the entity object
    /// itself.
    /// </summary>
    public override void Execute()
    {
        // A null value clears both Value and ShapeUri together, so the two never refer to
        // different entities.
        property.Value = value?.Id;
        property.ShapeUri = value?.ShapeUri;
    }
}

public class EditMetadataPropertyEntityReferenceCollection : EditMetadataPropertyBase<PropertyEntityReferenceCollection, List<EntityResponse>?>
{
    public EditMetadataPropertyEntityReferenceCollection(EntityResponse entity, PropertyEntityReferenceCollection property, List<EntityResponse>? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        // Each entity becomes an EntityRef of its Id and ShapeUri, keeping list order; a null list
        // sets Values to null rather than to an empty list.
        property.Values = value?.Select(a => new EntityRef(a.Id, a.ShapeUri)).ToList();
    }
}

public class EditMetadataPropertyIso8601 : EditMetadataPropertyBase<PropertyIso8601, Iso8601TemporalExpression?>

{
    public EditMetadataPropertyIso8601(EntityResponse entity, PropertyIso8601 property, Iso8601TemporalExpression? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        // The comparison uses the equality that Iso8601TemporalExpression defines for !=.
        if (property.Value != value)
        {
            property.Value = value;
        }
    }
}

public class EditMetadataPropertyGeo : EditMetadataPropertyBase<PropertyGeo, Feature?>

{
    public EditMetadataPropertyGeo(EntityResponse entity, PropertyGeo property, Feature? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        // Assigned without comparison, so the property holds the same Feature instance as the
        // caller.
        property.Value = value;
    }
}

public class EditMetadataPropertyGeoCollection : EditMetadataPropertyBase<PropertyGeoCollection, List<Feature>?>

{
    public EditMetadataPropertyGeoCollection(EntityResponse entity, PropertyGeoCollection property, List<Feature>? value)
        : base(entity, property, value)
    {
    }

    public override void Execute()
    {
        // The list is stored by reference, so later changes to the caller's list show up in the
        // property.
        property.Values = value;
    }
}
