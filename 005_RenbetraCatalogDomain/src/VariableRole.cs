/*
 * Declares five variable roles, serialized by name through the generic string-enum converter.
 */
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

[JsonConverter(typeof(JsonStringEnumConverter<VariableRole>))]
public enum VariableRole
{
    Identifier,
    Measure,
    Weight,
    Dimension,
    Attribute,
}
