/*
 * Lets an object accept an IVersionableVisitor, the entry point of the visitor pattern.
 */
namespace Ixvoria.Renbetra.Model.Utility
{
    public interface IVisitable
    {
        void Accept(IVersionableVisitor visitor);
    }
}
