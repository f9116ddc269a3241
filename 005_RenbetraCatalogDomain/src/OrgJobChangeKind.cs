/*
 * Declares three job change kinds, numbered 0 to 2 in order.
 */
namespace Renbetra.Catalog.Domain;

public enum OrgJobChangeKind
{
    Progress,
    Lifecycle,
    Details,
}
