/*
 * Base for edits that write one value into one metadata property, holding the property and the new
 * value for subclasses to apply in Execute.
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Edits;

public abstract class EditMetadataPropertyBase<PROPERTY_TYPE, VALUE_TYPE> : IEditCommand
    where PROPERTY_TYPE : MetapropertyBase
{
    private readonly EntityResponse entity;
    protected readonly PROPERTY_TYPE property;
    protected readonly VALUE_TYPE value;

    /// <summary>
    /// Each subclass decides how value reaches property, such as a plain assignment, a copy or a
    /// projection.
    /// </summary>
    public abstract void Execute();

    protected EditMetadataPropertyBase(EntityResponse entity, PROPERTY_TYPE property, VALUE_TYPE value)
    {
        this.entity = entity;
        this.property = property;
        this.value = value;
    }

    public void Revert()
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Produces a history label such as "EditMetadataProperty {uri} to 42".
    /// </summary>
    public override string ToString()
    {
        return $"EditMetadataProperty {property.Uri} to {value}";
    }
}
