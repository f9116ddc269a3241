/*
 * Maps between entity types, shape URIs and profile shape names. GetShapeUri looks up the exact
 * runtime type in TypeToShapeUri, and CreateEntity maps a URI back to a new entity. Those two
 * tables must list the same pairs for a serialized graph to load again.
 * TryGetShapeUriForProfileShape turns a profile shape name into a URI by joining a namespace
 * constant with a local name.
 */
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Metadata;

public static class MetadataShapeUris
{
    public static string GetShapeUri(Entity entity)
        => GetShapeUri(entity.GetType());

    /// <summary>
    /// The lookup is by exact type, so a subclass of a registered type throws unless that subclass
    /// is listed itself.
    /// </summary>
    public static string GetShapeUri(Type entityType)
    {
        if (TypeToShapeUri.TryGetValue(entityType, out var shapeUri))
        {
            return shapeUri;
        }

        throw new InvalidOperationException($"No metadata shape URI is registered for {entityType.FullName}.");
    }

    public static bool TryGetShapeUriForProfileShape(string shapeName, out string shapeUri)
    {
        shapeUri = string.Empty;
        // Parsing ignores case, so "datacolumn" gives ProfileShape.DataColumn and then
        // DataDocNamespace + "DataColumn". Enum.TryParse also accepts numeric strings.
        if (string.IsNullOrWhiteSpace(shapeName)
            || !Enum.TryParse<ProfileShape>(shapeName, ignoreCase: true, out var profileShape))
        {
            return false;
        }

        // An enum value with no case here falls to null, and the method returns false with
        // shapeUri left as the empty string set above.
        var uri = profileShape switch
        {
            ProfileShape.Package => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "Package",
            ProfileShape.Dataset => Renbetra.Data.Metadata.Namespaces.DcatNamespace + "Dataset",
            ProfileShape.DatasetSeries => Renbetra.Data.Metadata.Namespaces.DcatNamespace + "DatasetSeries",
            ProfileShape.Distribution => Renbetra.Data.Metadata.Namespaces.DcatNamespace + "Distribution",
            ProfileShape.DataFrame => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "DataFrame",
            ProfileShape.Figure => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "Figure",
            ProfileShape.DataColumn => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "DataColumn",
            ProfileShape.ValueLabels => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "ValueLabels",
            ProfileShape.ValueLabel => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "ValueLabel",
            ProfileShape.Person => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "Person",
            ProfileShape.Organization => Renbetra.Data.Metadata.Namespaces.DataDocNamespace + "Organization",
            _ => null
        };

        if (uri is null)
        {
            return false;
        }

        shapeUri = uri;
        return true;
    }

    public static Entity CreateEntity(string shapeUri)
    {
        // Matching is an exact ordinal comparison on the full URI, so a compact form such as
        // "dcat:Dataset" must be expanded with Namespaces.NormalizeUrl first.
        return shapeUri switch
        {
            "http://www.w3.org/ns/dcat#DatasetSeries" => new DatasetSeriesEntity(),
            "http://www.w3.org/ns/dcat#Dataset" => new DatasetEntity(),
            "http://www.w3.org/ns/dcat#Distribution" => new DistributionEntity(),
            "https://datadocumentation.org/ns/datadoc#DataFrame" => new DataFrameEntity(),
            "https://datadocumentation.org/ns/datadoc#DataColumn" => new DataColumn(string.Empty),
            "https://datadocumentation.org/ns/datadoc#ValueLabels" => new ValueLabels(default(Catalog.Domain.DataType)),
            "https://datadocumentation.org/ns/datadoc#ValueLabel" => new ValueLabel(default(Catalog.Domain.DataType)),
            "https://datadocumentation.org/ns/datadoc#Person" => new Person(),
            "https://datadocumentation.org/ns/datadoc#Organization" => new Organization(),
            _ => throw new InvalidOperationException($"No metadata entity type is registered for shape URI '{shapeUri}'.")
        };
    }

    /// <summary>
    /// Every type here must also appear in CreateEntity with the same URI, since Serialize writes
    /// these values and Deserialize reads them back through that switch.
    /// </summary>
    private static readonly IReadOnlyDictionary<Type, string> TypeToShapeUri = new Dictionary<Type, string>
    {
        [typeof(DatasetSeriesEntity)] = "http://www.w3.org/ns/dcat#DatasetSeries",
        [typeof(DatasetEntity)] = "http://www.w3.org/ns/dcat#Dataset",
        [typeof(DistributionEntity)] = "http://www.w3.org/ns/dcat#Distribution",
        [typeof(DataFrameEntity)] = "https://datadocumentation.org/ns/datadoc#DataFrame",
        [typeof(DataColumn)] = "https://datadocumentation.org/ns/datadoc#DataColumn",
        [typeof(ValueLabels)] = "https://datadocumentation.org/ns/datadoc#ValueLabels",
        [typeof(ValueLabel)] = "https://datadocumentation.org/ns/datadoc#ValueLabel",
        [typeof(Person)] = "https://datadocumentation.org/ns/datadoc#Person",
        [typeof(Organization)] = "https://datadocumentation.org/ns/datadoc#Organization",
    };
}
