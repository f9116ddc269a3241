/*
 * Contract for an indexer that says which item type GUIDs it supports and turns a versionable item
 * into index values, with or without a repository client. It also reports its declared fields,
 * name and version.
 */
using System;
using System.Collections.Generic;

namespace Ixvoria.Renbetra.Model
{
    public interface IItemIndexer
    {
        bool SupportsItem(Guid itemType);

        string Name { get; }

        int Version { get; }

        List<ItemIndexValue> IndexItem(IVersionable item);

        List<ItemIndexValue> IndexItemWithContext(Ixvoria.Renbetra.Model.Repository.RepositoryClientBase client, IVersionable item);

        List<DeclaredField> GetDeclaredFields();
    }
}
