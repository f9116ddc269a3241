using System;
using System.ComponentModel;
using Ixvoria.Renbetra.Model;
using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// The minimum criteria for a command that operates on a VersionableItem.
    /// </summary>
    public interface IVersionableCommand : IGenericCommand
    {
        /// <summary>
        /// Determines if this command will ever be applicable to a context.
        /// </summary>
        /// <remarks>
        /// This can be a quick check to prevent adding menu items to 
        /// a context menu for an item that the command is never going to
        /// run against.
        /// </remarks>
        /// <param name="context"></param>
        /// <returns></returns>
        bool CanEverExecute(VersionableCommandContext context);

        /// <summary>
        /// Determines if this command can be executed against an item and
        /// node context. Usually executed more than once to determine if 
        /// an item and node is capable of being currently executed.
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        bool CanExecute(VersionableCommandContext context);

        /// <summary>
        /// A way to filter commands. Is the command time consuming?
        /// </summary>
        bool IsLongRunning { get; }

        /// <summary>
        /// Should the command be options to be run in task mode
        /// </summary>
        bool IncludeInTaskMode { get; }

        /// <summary>
        /// For commands that need an item to not be in the included types
        /// list of a node to be executable.
        /// </summary>
        Collection<Guid> SupportedTypes { get; }


        /// <summary>
        /// Called before executing the command allows for any setup a command 
        /// might need to do.
        /// </summary>
        /// <param name="context"></param>
        void PreExecute(VersionableCommandContext context);

        /// <summary>
        /// Runs the actual command. Note that save will likely be called immediately
        /// after this method is complete - don't call save() yourself.
        /// </summary>
        /// <param name="context"></param>
        void Execute(VersionableCommandContext context);


        /// <summary>
        /// Called after executing the command to allow for any cleanup.
        /// </summary>
        /// <param name="context"></param>
        void PostExecute(VersionableCommandContext context);

        /// <summary>
        /// Optional information to store across pre and post execute calls.
        /// </summary>
        object Parameter { get; }

        /// <summary>
        /// Optional information that will be passed along to 
        /// the undo or redo list so that the user understands what 
        /// has changed.
        /// </summary>
        CommandResult Result { get; }

        /// <summary>
        /// To report progress
        /// </summary>
        event ProgressChangedEventHandler ProgressChanged;

        /// <summary>
        /// Mark this command as featured in it's category.
        /// </summary>
        bool IsFeatured { get; }
    }
}
