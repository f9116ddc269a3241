/*
 * Declares five presence areas, numbered 0 to 4 in declaration order.
 */
namespace Renbetra.Catalog.Domain;

public enum RecordPresenceArea
{
    Record,
    Files,
    Curation,
    Status,
    Settings
}
