/*
 * Adds an item's identifier to a set and, for a QuestionActivity, also the identifiers of the
 * question content reachable from it. Collect creates one visited set that its three
 * CollectContent walks share, so an item reached twice is examined only once.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison;

public static class RelatedItemCollector
{
    /// <summary>
    /// Only items of these types are added and descended into; any other type stops the walk at
    /// that item.
    /// </summary>
    private static readonly HashSet<Guid> contentItemTypes = new HashSet<Guid>
    {
        DdiItemType.QuestionItem,
        DdiItemType.QuestionGrid,
        DdiItemType.QuestionBlock,
        DdiItemType.CodeList,
        DdiItemType.Category,
        DdiItemType.CategoryScheme,
        DdiItemType.StatisticalClassification,
        DdiItemType.ClassificationItem,
        DdiItemType.Instruction
    };

    public static void Collect(IVersionable item, ISet<Guid> target)
    {
        if (item == null || target == null)
        {
            return;
        }

        target.Add(item.Identifier);

        if (item is not QuestionActivity p)
        {
            return;
        }

        var visited = new HashSet<Guid>();
        CollectContent(p.Question, target, visited);
        CollectContent(p.QuestionGrid, target, visited);
        CollectContent(p.QuestionBlock, target, visited);
    }

    private static void CollectContent(IVersionable item, ISet<Guid> target, HashSet<Guid> visited)
    {
        // Marking an item visited before its type check means a non-content item is also skipped
        // on later visits, and a cycle among children cannot recurse forever.
        if (item == null || !visited.Add(item.Identifier))
        {
            return;
        }

        if (!contentItemTypes.Contains(item.ItemType))
        {
            return;
        }

        target.Add(item.Identifier);

        var children = item.GetChildren();
        if (children == null)
        {
            return;
        }

        foreach (var child in children)
        {
            CollectContent(child, target, visited);
        }
    }
}
