/*
 * Contract for comparing the fields of an old and a new versionable item into a change node.
 */
using Ixvoria.Renbetra.Model;

namespace Renbetra.Comparison;

public interface IFieldComparer
{
    void Compare(ChangeNode node, IVersionable oldItem, IVersionable newItem);
}
