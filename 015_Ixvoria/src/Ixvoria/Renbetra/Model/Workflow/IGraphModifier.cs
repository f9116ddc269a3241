/*
 * A named, described modifier whose ModifyGraph takes a versionable item and returns a bool.
 */
namespace Ixvoria.Renbetra.Model.Workflow
{
    public interface IGraphModifier
    {
        string Name { get; }

        string Description { get; }

        bool ModifyGraph(IVersionable item);
    }
}
