/*
 * Declares two member kinds, which JSON writes by name rather than number.
 */
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

[JsonConverter(typeof(JsonStringEnumConverter<TeamMemberKind>))]
public enum TeamMemberKind
{
    User,
    Team
}
