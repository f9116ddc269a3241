namespace Renbetra.Catalog.Domain;

/// <summary>
/// Built-in catalog role ids. A member with no explicit organization role holds the viewer role.
/// </summary>
public static class CatalogRole
{
    public const string OrganizationViewerId = "org_viewer";
}
