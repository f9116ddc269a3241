using System;
using Ixvoria.Renbetra.Model;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>An interface for versionable initializer command.</summary>
    public interface IVersionableInitializerCommand : IGenericCommand
    {
        /// <summary>Query if the given item type can ever execute.</summary>
        /// <param name="itemType">Type of the item.</param>
        /// <returns>true if it succeeds, false if it fails.</returns>
        bool CanEverExecute(Guid itemType);


        /// <summary>Executes the given item.</summary>
        /// <param name="item">The item.</param>
        void Execute(IVersionable item);
    }
}
