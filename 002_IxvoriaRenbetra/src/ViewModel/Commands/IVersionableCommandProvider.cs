using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;


namespace Ixvoria.Renbetra.ViewModel.Commands
{
    /// <summary>
    /// Provides a set of instances that implement 
    /// IVersionableCommand to be inserted into the
    /// navigation context menu.
    /// </summary>
    /// <remarks>
    /// This interface differs from the command that
    /// uses an instrument to run an instance repeatedly
    /// because classes implementing this interface 
    /// usually don't maintain any state. This allows for
    /// creating groups of related commands without creating 
    /// a lot of classes.
    /// </remarks>
    public interface IVersionableCommandProvider 
    {
        /// <summary>
        /// Returns commands for one item type, so a single provider can offer related commands
        /// without a class for each.
        /// </summary>
        Collection<IVersionableCommand> GetCommands(Guid itemType);
    }
}
