/*
 * Declares three presence states; Active is 0 and so the default.
 */
namespace Renbetra.Catalog.Domain;

public enum RecordPresenceState
{
    Active,
    Away,
    Left
}
