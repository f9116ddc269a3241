/*
 * Loads property values onto an entity and replaces whatever it held. Both methods reset built-in
 * properties and clear extensions first. Each property is then offered to the entity as built-in,
 * and a clone is kept as an extension when the entity declines it.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Metadata;

public static class MetadataEntityPropertyApplicator
{
    public static void ApplyBuiltInAndExtensionProperties(
        Entity entity,
        IReadOnlyList<MetapropertyBase> builtInProperties,
        IReadOnlyList<MetapropertyBase> extensionProperties)
    {
        entity.ResetBuiltInProperties();
        entity.ExtensionProperties.Clear();

        foreach (var property in builtInProperties)
        {
            ApplyProperty(entity, property);
        }

        // Extension properties are cloned as a whole without first being offered as built-in.
        entity.ExtensionProperties.AddRange(extensionProperties.Select(MetapropertySerialization.Clone));
    }

    public static void ApplyEntityResponseProperties(
        Entity entity,
        IEnumerable<MetapropertyBase> properties)
    {
        entity.ResetBuiltInProperties();
        entity.ExtensionProperties.Clear();

        foreach (var property in properties)
        {
            ApplyProperty(entity, property);
        }
    }

    private static void ApplyProperty(Entity entity, MetapropertyBase property)
    {
        if (!entity.TryApplyBuiltInProperty(property))
        {
            // Cloning keeps the entity from sharing an instance with the caller's list.
            entity.ExtensionProperties.Add(MetapropertySerialization.Clone(property));
        }
    }
}
