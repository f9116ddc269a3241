/*
 * Contract that builds a comparison tree from a root item and compares the fields of node pairs,
 * with a separate method for the two root items.
 */
using Ixvoria.Renbetra.Model;

namespace Renbetra.Comparison;

public interface ILogicalTreeProvider
{
    ComparisonTree Build(IVersionable rootItem);

    void CompareFields(ChangeNode node, ComparisonNode oldNode, ComparisonNode newNode);

    void CompareRootFields(ChangeNode root, IVersionable oldItem, IVersionable newItem);
}
