/*
 * Visitor contract: tracks visits with HaveVisited and RegisterVisit, and offers begin and end
 * callbacks around an item.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public interface IVersionableVisitor
    {
        bool HaveVisited(IVersionable item);

        void RegisterVisit(IVersionable item);

        void BeginVisitItem(IVersionable item);

        void EndVisitItem(IVersionable item);
    }
}
