/*
 * A named, described modifier that says which item types it supports and modifies one item,
 * returning a bool.
 */
using System;

namespace Ixvoria.Renbetra.Model.Workflow
{
    public interface IItemModifier
    {
        string Name { get; }

        string Description { get; }

        bool SupportsItem(Guid itemType);

        bool ModifyItem(IVersionable item);
    }
}
