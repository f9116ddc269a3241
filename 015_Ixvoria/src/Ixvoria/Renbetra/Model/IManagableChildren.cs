/*
 * Contract for an object that can remove a child versionable item and returns a bool.
 */
namespace Ixvoria.Renbetra.Model
{
    public interface IManagableChildren
    {
        bool RemoveChild(IVersionable child);
    }
}
