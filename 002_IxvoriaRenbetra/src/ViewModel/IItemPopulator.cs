using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>An interface for item populator.</summary>
    public interface IItemPopulator
    {
        /// <summary>Gets the type of the item.</summary>
        /// <value>The type of the item.</value>
        Guid ItemType { get; }

        /// <summary>Populates the item.</summary>
        /// <param name="item">The item.</param>
        /// <param name="client">The client.</param>
        /// <returns>Null if it fails, else a List&lt;UnfoundChild&gt;</returns>
        List<UnfoundChild> PopulateItem(IVersionable item, RepositoryClientBase client);

        /// <summary>Name of the populate local.</summary>
        /// <param name="item">The item.</param>
        /// <returns>The Local.</returns>
        List<UnfoundChild> PopulateLocalItem(IVersionable item);
    }
}
